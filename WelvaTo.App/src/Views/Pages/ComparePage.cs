/*
 * Lets the user pick a store and two of its saved inventories, compares them and shows the
 * differences as one report. The constructor builds the controls and starts loading stores in the
 * background. Choosing a store fills both inventory lists, and the button builds the report.
 * _stores and the store combo are filled together in the same order, so a combo index is also an
 * index into _stores. The report is Markdown-style text (a ## title, ### sections with counts, -
 * bullets) handed to the output renderer, which fills the result panel.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Serilog;
using WelvaTo.Core.Compare;
using WelvaTo.Core.EVBENOR;
using WelvaTo.Core.Imaging;

namespace WelvaTo.App.Views.Pages;

/// <summary>
/// Compares two saved inventories of a store (the <c>&lt;disk&gt;.inventory.json</c> files the
/// imaging job writes): software, hotfixes, services, Citrix components, security warnings and
/// the growth between the two.
/// </summary>
public class ComparePage : Page
{
    private readonly ComboBox _cmbStore = new() { Width = 240 };
    private readonly ComboBox _cmbA = new() { Width = 280 };
    private readonly ComboBox _cmbB = new() { Width = 280 };
    private readonly StackPanel _result = new();
    private readonly InventoryRepository _repo = new();
    /// <summary>
    /// Kept in the same order as _cmbStore's items; SelectedStorePath relies on that to map the
    /// selected index back to a store.
    /// </summary>
    private List<EvbenorStore> _stores = new();

    public ComparePage()
    {
        Background = Res("BackgroundBrush");
        Content = BuildUI();
        // Not awaited; LoadStoresAsync catches its own failures and shows them in the result
        // panel.
        _ = LoadStoresAsync();
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is not true) return;
            if (_cmbStore.Items.Count == 0) _ = LoadStoresAsync();
            else LoadInventories();
        };
    }

    private UIElement BuildUI()
    {
        var root = new StackPanel { Margin = new Thickness(32, 28, 32, 32) };
        var title = new TextBlock { FontSize = 26, FontWeight = FontWeights.Bold };
        Helpers.TwoTone.ApplyHeading(title, "PageHead_Compare");
        root.Children.Add(title);
        root.Children.Add(new TextBlock { Text = L.Get("Compare_Desc"), FontSize = 13, Foreground = Res("MutedBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 18) });

        var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 16) };
        row.Children.Add(Labeled(L.Get("Compare_Store_Label"), _cmbStore));
        row.Children.Add(Labeled(L.Get("Compare_A_Label"), _cmbA));
        row.Children.Add(Labeled(L.Get("Compare_B_Label"), _cmbB));
        var btn = new Button
        {
            Content = L.Get("Compare_Btn_Run"),
            Style = (Style)Application.Current.Resources["ButtonPrimary"],
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        btn.Click += (_, _) => RunCompare();
        row.Children.Add(btn);
        root.Children.Add(row);
        // This also fires when LoadStoresAsync selects the first store, which is what fills A and
        // B after loading.
        _cmbStore.SelectionChanged += (_, _) => LoadInventories();

        root.Children.Add(new Border
        {
            Background = Res("SurfaceBrush"), BorderBrush = Res("BorderBrush"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(18, 14, 18, 14), Child = _result,
        });
        return new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = root };
    }

    private async Task LoadStoresAsync()
    {
        try
        {
            // The cache read runs on a pool thread; the await resumes on the UI thread, so the
            // combo can be changed below.
            var info = await Task.Run(() => EvbenorDataCache.Get(false));
            _stores = info.Stores;
            // If a store was selected, clearing fires SelectionChanged with no selection;
            // SelectedStorePath is then null and LoadInventories only empties A and B.
            _cmbStore.Items.Clear();
            foreach (var s in _stores) _cmbStore.Items.Add(s.StoreName);
            if (_cmbStore.Items.Count > 0) _cmbStore.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Compare: loading stores failed");
            Show(L.Get("Imaging_Error_StoresNotLoaded"));
        }
    }

    /// <summary>
    /// Null when nothing is selected or the index falls outside _stores, e.g. index 2 with two
    /// stores loaded.
    /// </summary>
    private string? SelectedStorePath =>
        _cmbStore.SelectedIndex >= 0 && _cmbStore.SelectedIndex < _stores.Count ? _stores[_cmbStore.SelectedIndex].EffectivePath : null;

    private void LoadInventories()
    {
        _cmbA.Items.Clear();
        _cmbB.Items.Clear();
        var path = SelectedStorePath;
        if (path is null) return;
        List<string> names;
        // Newest first by the date parsed from each name. A name without a parseable date gets
        // DateTime.MinValue and sorts last, and the stable sort keeps such names in repository
        // order. A listing failure is logged and leaves both lists empty.
        try { names = _repo.FindInventories(path).OrderByDescending(n => VDiskNameBuilder.TryParseVDiskDate(n, out var d) ? d : DateTime.MinValue).ToList(); }
        catch (Exception ex) { Log.Warning(ex, "Compare: listing inventories in {Path} failed", path); names = new(); }
        foreach (var n in names) { _cmbA.Items.Add(n); _cmbB.Items.Add(n); }
        // Newest run by the name's date first: B is the newer run, A the one before it.
        if (names.Count > 1) { _cmbA.SelectedIndex = 1; _cmbB.SelectedIndex = 0; }
        // With fewer than two inventories a hint is shown; otherwise the empty text clears any
        // earlier report.
        Show(names.Count < 2 ? L.Get("Compare_NeedTwo") : "");
    }

    private void RunCompare()
    {
        var path = SelectedStorePath;
        if (path is null || _cmbA.SelectedItem is not string a || _cmbB.SelectedItem is not string b) { Show(L.Get("Compare_NeedTwo")); return; }
        var invA = _repo.Load(path, a);
        var invB = _repo.Load(path, b);
        // A null from Load for either name stops with a message instead of a report.
        if (invA is null || invB is null) { Show(L.Get("Analysis_NoInventory")); return; }

        var r = new InventoryCompareEngine().Compare(invA, invB);
        var sb = new StringBuilder();
        sb.AppendLine($"## {a} \u2192 {b}");
        sb.AppendLine(string.Format(L.Get("Compare_TotalChanges"), r.TotalChanges));
        sb.AppendLine();
        Section(sb, L.Get("Compare_Sec_AddedSoftware"), r.AddedSoftware.Select(s => $"{s.Name} {s.Version}"));
        Section(sb, L.Get("Compare_Sec_RemovedSoftware"), r.RemovedSoftware.Select(s => $"{s.Name} {s.Version}"));
        Section(sb, L.Get("Compare_Sec_UpdatedSoftware"), r.UpdatedSoftware.Select(s => $"{s.Name}: {s.VersionA} \u2192 {s.VersionB}"));
        Section(sb, L.Get("Compare_Sec_AddedHotfixes"), r.AddedHotfixes.Select(h => $"{h.HotFixID} {h.Description}"));
        Section(sb, L.Get("Compare_Sec_RemovedHotfixes"), r.RemovedHotfixes.Select(h => $"{h.HotFixID} {h.Description}"));
        Section(sb, L.Get("Compare_Sec_Services"), r.ChangedServices.Select(s => $"{s.DisplayName}: {s.StartTypeA}/{s.StatusA} \u2192 {s.StartTypeB}/{s.StatusB}"));
        // The component section exists only when the engine returns component changes. Each of the
        // three flags adds one line, and with none set Section writes nothing.
        if (r.CitrixChanges is { } c)
        {
            var lines = new List<string>();
            if (c.VDAChanged) lines.Add($"VDA: {c.VDAVersionA} \u2192 {c.VDAVersionB}");
            if (c.EVBENORChanged) lines.Add($"EVBENOR: {c.EVBENORVersionA} \u2192 {c.EVBENORVersionB}");
            if (c.FSLogixChanged) lines.Add($"FSLogix: {c.FSLogixVersionA} \u2192 {c.FSLogixVersionB}");
            Section(sb, L.Get("Compare_Sec_Components"), lines);
        }
        Section(sb, L.Get("Compare_Sec_Security"), r.SecurityWarnings.Select(w => $"{w.Severity} {w.Component}: {w.Message} {w.Recommended}"));
        var growth = GrowthDeltaCalculator.Compute(invA, invB);
        // Growth is shown only when Compute returns a result with HasData. Each delta is nullable
        // and adds its line only when present.
        if (growth is { HasData: true })
        {
            var lines = new List<string>();
            if (growth.StoreFileSizeDeltaBytes is long f) lines.Add(L.Get("Compare_Growth_File") + " " + GrowthDeltaCalculator.FormatBytesHuman(f));
            if (growth.InternalUsedDeltaBytes is long u) lines.Add(L.Get("Compare_Growth_Used") + " " + GrowthDeltaCalculator.FormatBytesHuman(u));
            Section(sb, L.Get("Compare_Sec_Growth"), lines);
        }
        // RenderInto adds to the panel, so the old report or hint is removed first.
        _result.Children.Clear();
        Controls.AiOutputRenderer.RenderInto(_result, sb.ToString());
    }

    /// <summary>
    /// Lines are materialised once so they can be counted, and an empty list writes nothing. For
    /// example, lines "x" and "y" under heading H give "### H (2)", "- x", "- y" and a blank line.
    /// </summary>
    private static void Section(StringBuilder sb, string heading, IEnumerable<string> lines)
    {
        var list = lines.ToList();
        if (list.Count == 0) return;
        sb.AppendLine($"### {heading} ({list.Count})");
        foreach (var l in list) sb.AppendLine("- " + l);
        sb.AppendLine();
    }

    /// <summary>
    /// Replaces whatever the result panel shows with one muted, wrapping line; an empty text leaves
    /// it blank.
    /// </summary>
    private void Show(string text)
    {
        _result.Children.Clear();
        _result.Children.Add(new TextBlock { Text = text, Foreground = Res("MutedBrush"), TextWrapping = TextWrapping.Wrap });
    }

    private static UIElement Labeled(string label, FrameworkElement control)
    {
        var sp = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
        sp.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = Res("MutedBrush"), Margin = new Thickness(0, 0, 0, 4) });
        sp.Children.Add(control);
        return sp;
    }

    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];
}
