/*
 * Shows the imaging history as a monospaced list, newest first, with the selected run's error and
 * log below it, and removes runs whose vDisk file has gone. Reload rebuilds the list each time the
 * page becomes visible and after a removal. Each list item carries its history entry in Tag, which
 * ShowLog reads. The cleanup reads the stores and probes every run's file off the UI thread, asks
 * for confirmation, removes the orphaned entries one by one and reloads.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Serilog;
using WelvaTo.Core.EVBENOR;
using WelvaTo.Core.History;

namespace WelvaTo.App.Views.Pages;

/// <summary>
/// The imaging history (newest first) with the log of the selected run, and the removal of runs
/// whose vDisk no longer exists in its store.
/// </summary>
public class HistoryPage : Page
{
    private readonly HistoryRepository _repo = new();
    private readonly ListBox _list = new();
    private readonly StackPanel _log = new();
    private readonly TextBlock _status = new();

    public HistoryPage()
    {
        Background = Res("BackgroundBrush");
        Content = BuildUI();
        // The Imaging page writes new runs; the list is re-read whenever the page is shown.
        IsVisibleChanged += (_, e) => { if (e.NewValue is true) Reload(); };
    }

    private UIElement BuildUI()
    {
        var root = new Grid { Margin = new Thickness(32, 28, 32, 24) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // The list and the log share the height left under the header in a 1 : 1.4 ratio.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.4, GridUnitType.Star) });

        var head = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        var title = new TextBlock { FontSize = 26, FontWeight = FontWeights.Bold };
        Helpers.TwoTone.ApplyHeading(title, "PageHead_History");
        head.Children.Add(title);
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        var btnCleanup = new Button
        {
            Content = L.Get("History_Btn_RemoveOrphaned"),
            Background = Brushes.Transparent, Foreground = Res("PrimaryBrush"), BorderBrush = Res("BorderBrush"),
            Padding = new Thickness(12, 5, 12, 5), Cursor = System.Windows.Input.Cursors.Hand,
        };
        // Awaited inside the handler; RemoveOrphanedAsync catches its own failures and shows them
        // in _status.
        btnCleanup.Click += async (_, _) => await RemoveOrphanedAsync();
        bar.Children.Add(btnCleanup);
        _status.Foreground = Res("MutedBrush");
        _status.VerticalAlignment = VerticalAlignment.Center;
        _status.Margin = new Thickness(12, 0, 0, 0);
        bar.Children.Add(_status);
        head.Children.Add(bar);
        Grid.SetRow(head, 0);
        root.Children.Add(head);

        _list.Background = Res("SurfaceBrush");
        _list.Foreground = Res("OnSurfaceBrush");
        _list.BorderBrush = Res("BorderBrush");
        _list.FontFamily = Controls.LogPalette.MonoFont;
        // Reload clears the items, which drops the selection; ShowLog then gets null and leaves
        // the log empty.
        _list.SelectionChanged += (_, _) => ShowLog(_list.SelectedItem as ListBoxItem);
        Grid.SetRow(_list, 1);
        root.Children.Add(_list);

        var logBorder = new Border
        {
            Background = Res("SurfaceBrush"), BorderBrush = Res("BorderBrush"), BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(8),
            Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _log },
        };
        Grid.SetRow(logBorder, 2);
        root.Children.Add(logBorder);
        return root;
    }

    private void Reload()
    {
        _list.Items.Clear();
        _log.Children.Clear();
        var entries = _repo.Load().OrderByDescending(e => e.StartedAt).ToList();
        foreach (var e in entries)
        {
            // The padding widths line up columns in the monospaced font: the vDisk name is padded
            // to 32 characters and the FQDN to 28, and longer values push later columns right. F0
            // rounds the minutes, e.g. 12.6 shows as "13 min".
            var line = $"{e.StartedAt.ToLocalTime():yyyy-MM-dd HH:mm}  {(e.Success ? "\u2713" : "\u2717")}  {e.VDiskName,-32}  {e.TargetFqdn,-28}  {e.StoreName}  {e.DurationMinutes:F0} min";
            _list.Items.Add(new ListBoxItem
            {
                Content = line, Tag = e,
                Foreground = e.Success ? Res("OnSurfaceBrush") : Res("ErrorBrush"),
            });
        }
        // Cleared when there are entries, which also removes an earlier cleanup message.
        _status.Text = entries.Count == 0 ? L.Get("History_Empty") : "";
    }

    private void ShowLog(ListBoxItem? item)
    {
        _log.Children.Clear();
        if (item?.Tag is not ImagingHistoryEntry e) return;
        // The error text appears above the log only for a failed run that has one.
        if (!e.Success && !string.IsNullOrEmpty(e.ErrorMessage))
            _log.Children.Add(new TextBlock { Text = e.ErrorMessage, Foreground = Res("ErrorBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        Controls.LogRenderer.RenderInto(_log, e.LogText);
    }

    /// <summary>Runs whose vDisk file is gone from its store are removed from the history; a run
    /// whose store can't be checked stays.</summary>
    private async Task RemoveOrphanedAsync()
    {
        try
        {
            var stores = (await Task.Run(() => EvbenorDataCache.Get(false))).Stores;
            var all = _repo.Load();
            // Probing touches the file system, so it runs on a pool thread; SelectOrphaned decides
            // per entry from the presence Probe returns.
            var orphaned = await Task.Run(() => HistoryOrphanCleanup.SelectOrphaned(all, e => Probe(e, stores)));
            // With nothing to remove, no dialog is shown.
            if (orphaned.Count == 0) { _status.Text = L.Get("History_NoOrphaned"); return; }
            if (ForgeDialog.Show(string.Format(L.Get("History_RemoveOrphaned_Confirm"), orphaned.Count),
                    L.Get("History_Btn_RemoveOrphaned"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // Entries are matched by vDisk name and start time. If a removal throws, the entries
            // removed before it stay removed and the catch below reports the error.
            foreach (var e in orphaned) _repo.RemoveEntry(e.VDiskName, e.StartedAt);
            Reload();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "History: removing orphaned runs failed");
            _status.Text = ex.Message;
        }
    }

    /// <summary>
    /// Finds the run's store by name, ignoring case, and checks for "&lt;name&gt;.vhdx" in its
    /// path. No matching store, an empty name, a missing store directory or any exception gives
    /// Unknown, never Absent.
    /// </summary>
    private static VDiskPresence Probe(ImagingHistoryEntry e, IReadOnlyList<EvbenorStore> stores)
    {
        var store = stores.FirstOrDefault(s => string.Equals(s.StoreName, e.StoreName, StringComparison.OrdinalIgnoreCase));
        if (store is null || string.IsNullOrEmpty(e.VDiskName)) return VDiskPresence.Unknown;
        try
        {
            // A store path that can't be reached is Unknown, so its runs are not counted as
            // orphaned.
            if (!Directory.Exists(store.EffectivePath)) return VDiskPresence.Unknown;
            return File.Exists(Path.Combine(store.EffectivePath, e.VDiskName + ".vhdx")) ? VDiskPresence.Present : VDiskPresence.Absent;
        }
        catch { return VDiskPresence.Unknown; }
    }

    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];
}
