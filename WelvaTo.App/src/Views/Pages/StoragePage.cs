/*
 * Shows storage capacity per farm server and volume, and below that, for each store, the companion
 * files that have no vDisk, with a delete button. The constructor builds the control tree once and
 * hooks a one-shot Loaded handler that runs LoadAsync; the refresh button runs LoadAsync with
 * force, which clears both caches first. LoadAsync reads the farm info and checks reachability. It
 * takes capacity from StorageDataCache, or collects it and writes it back, renders the server
 * cards, and then awaits the orphan scan. The server and orphan panels are rebuilt from scratch on
 * every load, and _status carries the loading, result or error text.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Serilog;
using WelvaTo.Core.Compare;
using WelvaTo.Core.EVBENOR;
using WelvaTo.Core.Storage;

namespace WelvaTo.App.Views.Pages;

/// <summary>
/// Storage per EVBENOR server and volume (fill level, stores, vDisk count) and, per store, the
/// companion files whose vDisk is gone, with their cleanup. Shares the capacity data with the
/// dashboard tile through <see cref="StorageDataCache"/>.
/// </summary>
public class StoragePage : Page
{
    private readonly StackPanel _servers = new();
    private readonly StackPanel _orphans = new();
    private readonly TextBlock _status = new();
    /// <summary>
    /// Replaced in BuildUI by the factory's panel, which UpdateAgeLabel expects; the initial
    /// instance is never shown.
    /// </summary>
    private StackPanel _refreshArea = new();

    public StoragePage()
    {
        Background = Res("BackgroundBrush");
        Content = BuildUI();
        // Loaded when first shown: by then the Dashboard's start-up collection has usually filled
        // the storage cache, so the servers are not queried twice.
        RoutedEventHandler? firstLoad = null;
        // The handler unsubscribes itself before loading, so showing the page again later does not
        // reload it. It is declared as null first so the lambda can refer to itself. false keeps
        // the cached data.
        firstLoad = (_, _) => { Loaded -= firstLoad; _ = LoadAsync(false); };
        Loaded += firstLoad;
    }

    private UIElement BuildUI()
    {
        var root = new StackPanel { Margin = new Thickness(32, 28, 32, 32) };
        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = new TextBlock { FontSize = 26, FontWeight = FontWeights.Bold };
        Helpers.TwoTone.ApplyHeading(title, "PageHead_Storage");
        head.Children.Add(title);
        // The refresh button passes force = true, so both caches are dropped before the reload.
        _refreshArea = Controls.RefreshButtonFactory.CreateWithAge(() => _ = LoadAsync(true), L.Get("Dashboard_Refresh_Tooltip"));
        Grid.SetColumn(_refreshArea, 1);
        head.Children.Add(_refreshArea);
        root.Children.Add(head);
        _status.FontSize = 13;
        _status.Foreground = Res("MutedBrush");
        _status.Margin = new Thickness(0, 4, 0, 20);
        root.Children.Add(_status);
        root.Children.Add(_servers);
        root.Children.Add(new TextBlock { Text = L.Get("Storage_Orphans_Title"), FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Res("OnBackgroundBrush"), Margin = new Thickness(0, 20, 0, 8) });
        root.Children.Add(_orphans);
        return new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = root };
    }

    /// <summary>
    /// Any exception in this sequence ends in the catch below: only the status text changes, and
    /// the server and orphan cards from the previous load stay on screen.
    /// </summary>
    private async Task LoadAsync(bool force)
    {
        _status.Text = L.Get("Dashboard_Storage_Loading");
        try
        {
            if (force)
            {
                // Both caches are invalidated before they are read, so the Get calls below have to
                // collect fresh data.
                EvbenorDataCache.InvalidateAll();
                StorageDataCache.Invalidate();
            }
            // Run on the thread pool so the synchronous cache read does not block the UI thread.
            var info = await Task.Run(() => EvbenorDataCache.Get(false));
            var fqdns = DashboardPage.ServerFqdns(info);
            // Reachability is checked on every load, even when capacity comes from the cache, so
            // the online/offline labels reflect the current state.
            var reach = await EvbenorServerReachabilityChecker.CheckAllAsync(fqdns);
            var (capacity, worst, _) = StorageDataCache.Get();
            // The cache is empty on first use or after a forced refresh. Collecting here and
            // calling Update lets the dashboard tile reuse the same capacity and worst-case
            // server.
            if (capacity is null)
            {
                capacity = await StorageVolumeCollector.CollectAllAsync(fqdns, reach, info.Stores);
                worst = StorageServerStatusLogic.DetermineWorstCaseServer(capacity);
                StorageDataCache.Update(capacity, worst);
            }
            var states = StorageServerStatusLogic.BuildStates(fqdns, reach, worst, capacity);
            ShowServers(states, capacity);
            // An empty capacity list shows the no-data text instead of the farm summary.
            _status.Text = capacity.Count == 0 ? L.Get("Dashboard_Storage_NoData") : info.Summary;
            Controls.RefreshButtonFactory.UpdateAgeLabel(_refreshArea);
            // The orphan scan runs last, so the server cards are visible while the stores are
            // still being scanned.
            await ShowOrphansAsync(info.Stores);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Storage page: loading failed");
            _status.Text = L.Get("Dashboard_Storage_Unavailable");
        }
    }

    /// <summary>
    /// Draws one card per server state. Capacity is matched by FQDN, ignoring case; a server
    /// without a capacity entry gets only its heading.
    /// </summary>
    private void ShowServers(IReadOnlyList<EvbenorServerUiState> states, IReadOnlyList<EvbenorServerCapacity> capacity)
    {
        _servers.Children.Clear();
        foreach (var st in states)
        {
            var panel = new StackPanel();
            var head = new TextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Res("OnSurfaceBrush") };
            head.Inlines.Add(new System.Windows.Documents.Run(st.Role + "  " + st.ShortName));
            head.Inlines.Add(new System.Windows.Documents.Run("  " + (st.IsOnline ? L.Get("Storage_Online") : L.Get("Storage_Offline")))
            {
                Foreground = st.IsOnline ? Res("SuccessBrush") : Res("ErrorBrush"), FontWeight = FontWeights.Normal,
            });
            panel.Children.Add(head);
            var cap = capacity.FirstOrDefault(c => string.Equals(c.Fqdn, st.Fqdn, StringComparison.OrdinalIgnoreCase));
            foreach (var v in cap?.Volumes ?? Array.Empty<EvbenorVolumeCapacity>())
                panel.Children.Add(BuildVolume(v));
            // Critical takes precedence over worst case for the border colour; every other server
            // gets the default border.
            _servers.Children.Add(Card(panel, st.IsCritical ? Res("ErrorBrush") : st.IsWorstCase ? Res("PrimaryBrush") : Res("BorderBrush")));
        }
    }

    /// <summary>
    /// Describes one volume: NAS volumes are named by UNC path, local ones by drive letter.
    /// </summary>
    private UIElement BuildVolume(EvbenorVolumeCapacity v)
    {
        var sp = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        var name = v.IsNas ? v.UncPath : v.DriveLetter;
        string text;
        // Sizes are shown only when free space is known and the total is positive; otherwise the
        // no-capacity text is used.
        if (v.FreeAvailable && v.TotalBytes > 0)
            text = $"{name}   {GrowthDeltaCalculator.FormatBytesHuman(v.FreeBytes)} {L.Get("Storage_Free")}  /  {GrowthDeltaCalculator.FormatBytesHuman(v.TotalBytes)}  ({v.FillPercent.ToString("F0", CultureInfo.InvariantCulture)}%)";
        else
            text = $"{name}   {L.Get("Dashboard_Storage_NasNoCapacity")}";
        sp.Children.Add(new TextBlock { Text = text, Foreground = Res("OnSurfaceBrush"), FontSize = 12 });
        // A negative FillPercent means the fill is unknown, so no bar is drawn.
        if (v.FillPercent >= 0)
        {
            // Red maps to the error brush, Yellow to the primary brush, and any other status to
            // the success brush.
            var color = StorageServerStatusLogic.ClassifyFill(v.FillPercent) switch
            {
                AmpelStatus.Red => Res("ErrorBrush"),
                AmpelStatus.Yellow => Res("PrimaryBrush"),
                _ => Res("SuccessBrush"),
            };
            sp.Children.Add(new ProgressBar { Minimum = 0, Maximum = 100, Value = v.FillPercent, Height = 6, Margin = new Thickness(0, 4, 0, 4), Foreground = color, Background = Res("SurfaceVariantBrush"), BorderThickness = new Thickness(0) });
        }
        foreach (var s in v.Stores)
            sp.Children.Add(new TextBlock
            {
                Text = $"    {s.StoreName}  ({s.StorePath})   {string.Format(L.Get("Storage_StoreLine"), s.VDiskCount, GrowthDeltaCalculator.FormatBytesHuman(s.TotalBytes))}",
                Foreground = Res("MutedBrush"), FontSize = 11,
            });
        return sp;
    }

    /// <summary>Lists, per store, the companion files (inventory, storage, seal log) left without
    /// their vDisk. Deleting needs a confirmation; only a successful scan is handed to the cleaner.</summary>
    private async Task ShowOrphansAsync(IReadOnlyList<EvbenorStore> stores)
    {
        // The cards replace the list only when every store is scanned, so a rescan that starts
        // while another runs does not list a store twice.
        var cards = new List<UIElement>();
        foreach (var store in stores)
        {
            var path = store.EffectivePath;
            // A store without an effective path gets no card at all.
            if (string.IsNullOrEmpty(path)) continue;
            var scan = await Task.Run(() =>
            {
                // Only bare file names are passed to FindOrphans. Any exception while listing or
                // matching marks that one store as failed, and the other stores are still scanned.
                try { return (Ok: true, Sets: OrphanCleanup.FindOrphans(Directory.GetFiles(path).Select(f => Path.GetFileName(f)))); }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Storage page: scanning {Path} failed", path);
                    return (Ok: false, Sets: (IReadOnlyList<OrphanSet>)Array.Empty<OrphanSet>());
                }
            });
            var row = new StackPanel();
            row.Children.Add(new TextBlock { Text = store.StoreName + "  (" + path + ")", FontWeight = FontWeights.SemiBold, Foreground = Res("OnSurfaceBrush") });
            if (!scan.Ok)
            {
                row.Children.Add(new TextBlock { Text = L.Get("Storage_Orphans_ScanFailed"), Foreground = Res("ErrorBrush"), FontSize = 12 });
            }
            else if (scan.Sets.Count == 0)
            {
                row.Children.Add(new TextBlock { Text = L.Get("Storage_Orphans_None"), Foreground = Res("MutedBrush"), FontSize = 12 });
            }
            else
            {
                foreach (var set in scan.Sets)
                    row.Children.Add(new TextBlock { Text = "    " + string.Join(", ", set.Files), Foreground = Res("MutedBrush"), FontSize = 12 });
                var btn = new Button
                {
                    Content = string.Format(L.Get("Storage_Orphans_Delete"), scan.Sets.Count),
                    Style = (Style)Application.Current.Resources["ButtonPrimary"],
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 8, 0, 0),
                };
                // Captures the list shown on screen, so the click deletes exactly the sets the
                // user saw.
                var sets = scan.Sets;
                btn.Click += async (_, _) =>
                {
                    if (ForgeDialog.Show(string.Format(L.Get("Storage_Orphans_Confirm"), sets.Count, path),
                            L.Get("Storage_Orphans_Title"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                        return;
                    await Task.Run(() => OrphanCleaner.DeleteOrphans(path, sets, scanSucceeded: true));
                    // After deleting, every store is rescanned and the whole orphan list is
                    // rebuilt, not just this card.
                    await ShowOrphansAsync(stores);
                };
                row.Children.Add(btn);
            }
            cards.Add(Card(row, Res("BorderBrush")));
        }
        _orphans.Children.Clear();
        foreach (var card in cards) _orphans.Children.Add(card);
    }

    /// <summary>
    /// Common card style; only the border brush varies between callers.
    /// </summary>
    private static Border Card(UIElement child, Brush border) => new()
    {
        Background = Res("SurfaceBrush"),
        BorderBrush = border,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(12),
        Padding = new Thickness(16, 12, 16, 12),
        Margin = new Thickness(0, 0, 0, 12),
        Child = child,
    };

    /// <summary>
    /// Looks keys up in the application-level resources, so every key used here must exist there
    /// and hold a Brush.
    /// </summary>
    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];
}
