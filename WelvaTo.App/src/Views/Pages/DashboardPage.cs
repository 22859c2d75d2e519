/*
 * A WPF page built in code that shows the connection status, four count cards, a compact storage
 * tile and a lifecycle image. The constructor builds the visual tree first. It then starts a load
 * that fetches connection info on a worker thread and fills the status line and cards through the
 * Dispatcher. After that it starts a second, unawaited load for the storage tile, which uses
 * cached capacity data or probes every server. The refresh button clears both caches and reruns
 * the same path. The fields keep the controls whose content those loads later replace.
 */
using WelvaTo.Core;
using WelvaTo.Core.EVBENOR;
using WelvaTo.Core.Storage;
using Serilog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WelvaTo.App.Views.Pages;

public class DashboardPage : Page
{
    /// <summary>
    /// Container for the count cards or the error hint. Both ShowEvbenorInfo and ShowNoEvbenorInfo
    /// clear it before adding, so repeated loads replace its content rather than stacking it.
    /// </summary>
    private StackPanel _evbenorInfo = new();
    /// <summary>
    /// Replaced in BuildUI before any load runs. Each load first resets it to the connecting text
    /// and then colours it by outcome.
    /// </summary>
    private TextBlock  _evbenorStatus = new();
    /// <summary>
    /// Holds the panel returned by RefreshButtonFactory, which is handed back to UpdateAgeLabel
    /// after every load, whether it succeeds or fails.
    /// </summary>
    private StackPanel _refreshArea = new();
    /// <summary>
    /// The tile's Border stays in the tree for the page's lifetime. Only its Child is swapped, from
    /// the loading TextBlock to the rendered grid.
    /// </summary>
    private Border _storageKachel = new();

    public DashboardPage()
    {
        Background = (Brush)Application.Current.Resources["BackgroundBrush"];
        // BuildUI has to run before the load starts, because the load writes into the fields that
        // BuildUI assigns.
        Content = BuildUI();
        // Not awaited, so the constructor returns at once. ReloadDashboardAsync catches its own
        // exceptions, so a failed load does not go unobserved.
        LoadEvbenorDataAsync();
    }

    private UIElement BuildUI()
    {
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var root   = new StackPanel { Margin = new Thickness(32, 28, 32, 32) };

        // ── Titel mit Refresh-Button ─────────────────────────────────────────
        var titleArea = new StackPanel { Margin = new Thickness(0, 0, 0, 24) };
        // The star column gives the title all remaining width, and the auto column keeps the
        // refresh area at its natural size on the right.
        var titleRow = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titleText = new TextBlock
        {
            FontSize = 26, FontWeight = FontWeights.Bold,
            Foreground = (Brush)Application.Current.Resources["OnBackgroundBrush"],
            VerticalAlignment = VerticalAlignment.Center
        };
        titleText.Inlines.Add(new Run("EVBENOR Forge "));
        titleText.Inlines.Add(new Run("Dashboard") { Foreground = (Brush)Application.Current.Resources["PrimaryBrush"] });
        Grid.SetColumn(titleText, 0);
        titleRow.Children.Add(titleText);

        // Refresh-Button (zentralisierter Factory)
        _refreshArea = Controls.RefreshButtonFactory.CreateWithAge(() =>
        {
            // Both caches are cleared before the reload so that the connection info is fetched
            // again. It also makes LoadStorageKachelAsync miss its cache and probe the servers
            // again; without the second call the tile would keep the old capacity.
            EvbenorDataCache.InvalidateAll();
            StorageDataCache.Invalidate();
            // Fire-and-forget. The click handler returns while the reload runs, and failures are
            // handled inside ReloadDashboardAsync.
            _ = ReloadDashboardAsync();
        }, L.Get("Dashboard_Refresh_Tooltip"));

        Grid.SetColumn(_refreshArea, 1);
        titleRow.Children.Add(_refreshArea);

        titleArea.Children.Add(titleRow);

        _evbenorStatus = new TextBlock
        {
            FontSize = 13,
            Foreground = (Brush)Application.Current.Resources["MutedBrush"],
            Text = L.Get("Dashboard_Status_Connecting")
        };
        titleArea.Children.Add(_evbenorStatus);
        root.Children.Add(titleArea);

        // Added empty here and filled once the connection info arrives.
        root.Children.Add(_evbenorInfo);
        root.Children.Add(new Border { Height = 8 });

        // Kompakte Storage-Kachel (Ampel + kompakter Balken oben, Details darunter)
        _storageKachel = BuildStorageKachelShell();
        // Shows a loading text until LoadStorageKachelAsync replaces its content.
        root.Children.Add(_storageKachel);

        root.Children.Add(new Border { Height = 16 });
        root.Children.Add(MakeSectionTitle(L.Get("Dashboard_Lifecycle_Title")));
        root.Children.Add(MakeLifecycleCard());

        scroll.Content = root;
        return scroll;
    }

    // ── EVBENOR-Verbindungsinfo ───────────────────────────────────────────────

    private async Task LoadEvbenorDataAsync()
    {
        // Initial load and refresh share one path, so first display and refresh behave the same.
        await ReloadDashboardAsync();
    }

    /// <summary>
    /// Lädt die Dashboard-Daten komplett nach (z.B. beim Klick auf den Refresh-Button).
    /// Greift nur die Caches frischer ab — UI bleibt aktiv.
    /// </summary>
    private async Task ReloadDashboardAsync()
    {
        // Each UI change goes through Dispatcher.Invoke so it runs on the page's thread, whichever
        // thread the surrounding code is on.
        Dispatcher.Invoke(() =>
        {
            _evbenorStatus.Text = L.Get("Dashboard_Status_Connecting");
            _evbenorStatus.Foreground = (Brush)Application.Current.Resources["MutedBrush"];
        });

        try
        {
            // Task.Run keeps the cache fetch, which may contact the backend, off the UI thread.
            var info = await Task.Run(() => EvbenorDataCache.Get(false));
            Dispatcher.Invoke(() =>
            {
                // The checks are ordered: an unavailable result wins over dev mode. If both flags
                // are set, only the summary is shown, in the error colour.
                if (info.IsEvbenorUnavailable)
                {
                    _evbenorStatus.Text = info.Summary;
                    _evbenorStatus.Foreground = (Brush)Application.Current.Resources["ErrorBrush"];
                }
                else if (info.IsDevMode)
                {
                    _evbenorStatus.Text = L.Get("Dashboard_Status_DevMode") + info.Summary;
                    _evbenorStatus.Foreground = (Brush)Application.Current.Resources["MutedBrush"];
                }
                else
                {
                    _evbenorStatus.Text = L.Get("Dashboard_Status_Connected") + info.Summary;
                    _evbenorStatus.Foreground = (Brush)Application.Current.Resources["SuccessBrush"];
                }

                // Runs even when the result is flagged unavailable, so the cards show whatever
                // counts the result carries.
                ShowEvbenorInfo(info, info.Disks);
                Controls.RefreshButtonFactory.UpdateAgeLabel(_refreshArea);
            });

            // The storage tile starts loading only after the connection info succeeded, because it
            // needs the server list and stores. On the error path it is never called, so the tile
            // keeps its current content.
            _ = LoadStorageKachelAsync(info);
        }
        catch (Exception ex)
        {
            // Any exception from the fetch or from the UI updates above ends here. The status line
            // shows the exception message after the localized prefix.
            Log.Error(ex, "Dashboard: loading EVBENOR data failed");
            Dispatcher.Invoke(() =>
            {
                _evbenorStatus.Text = L.Get("Dashboard_Status_Error") + ex.Message;
                _evbenorStatus.Foreground = (Brush)Application.Current.Resources["ErrorBrush"];
                // Replaces the cards with a bordered hint so that no stale counts from an earlier
                // load remain.
                ShowNoEvbenorInfo();
                Controls.RefreshButtonFactory.UpdateAgeLabel(_refreshArea);
            });
        }
    }

    private void ShowEvbenorInfo(EvbenorConnectionInfo info, List<EvbenorDisk> disks)
    {
        // Cleared first so that a refresh does not add a second row of cards.
        _evbenorInfo.Children.Clear();

        // Four fixed columns, one for each card added below, in the order added.
        var stats = new UniformGrid { Columns = 4 };

        // The count and the comma-joined site names. An empty list gives "0" and an empty
        // subtitle.
        stats.Children.Add(MakeStatCard(L.Get("Dashboard_Stat_Sites"),
            info.Sites.Count.ToString(),
            string.Join(", ", info.Sites.Select(s => s.SiteName)),
            "PrimaryBrush"));

        stats.Children.Add(MakeStatCard(L.Get("Dashboard_Stat_Servers"),
            info.Servers.Count.ToString(),
            L.Get("Dashboard_Stat_Servers_Sub"),
            "SuccessBrush"));

        stats.Children.Add(MakeStatCard(L.Get("Dashboard_Stat_Stores"),
            info.Stores.Count.ToString(),
            string.Join(", ", info.Stores.Select(s => s.StoreName)),
            "InfoBrush"));

        // Uses the disks list passed in, which the caller takes from info.Disks.
        stats.Children.Add(MakeStatCard(L.Get("Dashboard_Stat_Disks"),
            disks.Count.ToString(),
            L.Get("Dashboard_Stat_Disks_Sub"),
            "MutedBrush"));

        _evbenorInfo.Children.Add(stats);
        _evbenorInfo.Children.Add(new Border { Height = 20 });
    }

    private void ShowNoEvbenorInfo()
    {
        _evbenorInfo.Children.Clear();
        var hint = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(32, 244, 67, 54)),
            BorderBrush = (Brush)Application.Current.Resources["ErrorBrush"],
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 0, 20)
        };
        hint.Child = new TextBlock
        {
            Text = L.Get("Dashboard_EvbenorNoSnapin"),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.Resources["ErrorBrush"]
        };
        _evbenorInfo.Children.Add(hint);
    }

    // ── Stat-Karte ────────────────────────────────────────────────────────

    private static Border MakeStatCard(string label, string value, string sub, string colorKey)
    {
        Brush valBrush;
        // If the lookup or the cast throws, the value text falls back to OnBackgroundBrush.
        try { valBrush = (Brush)Application.Current.Resources[colorKey]; }
        catch { valBrush = (Brush)Application.Current.Resources["OnBackgroundBrush"]; }

        // The right margin spaces the cards apart inside the UniformGrid.
        var border = new Border
        {
            Background      = (Brush)Application.Current.Resources["SurfaceBrush"],
            BorderBrush     = (Brush)Application.Current.Resources["BorderBrush"],
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(12),
            Padding         = new Thickness(16, 10, 16, 10),
            Margin          = new Thickness(0, 0, 12, 0)
        };

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text       = label,
            FontSize   = 11,
            Foreground = (Brush)Application.Current.Resources["MutedBrush"],
            Margin     = new Thickness(0, 0, 0, 3)
        });
        panel.Children.Add(new TextBlock
        {
            Text       = value,
            FontSize   = 23,
            FontWeight = FontWeights.Bold,
            Foreground = valBrush
        });
        panel.Children.Add(new TextBlock
        {
            Text       = sub,
            FontSize   = 11,
            Foreground = (Brush)Application.Current.Resources["MutedBrush"],
            Margin     = new Thickness(0, 2, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });

        border.Child = panel;
        return border;
    }

    // ── Hilfsmethoden ─────────────────────────────────────────────────────

    private static TextBlock MakeSectionTitle(string t) =>
        new()
        {
            Text = t, FontSize = 14, FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)Application.Current.Resources["OnBackgroundBrush"],
            Margin = new Thickness(0, 0, 0, 16)
        };

    private static Border MakeLifecycleCard()
    {
        // Uniform stretch scales the image to the card width and keeps its aspect ratio.
        var img = new Image
        {
            Stretch             = System.Windows.Media.Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment   = VerticalAlignment.Top
        };
        try
        {
            var lang  = SettingsManager.Load().Language;
            // Only the exact value "en" selects the English image. Any other language value,
            // including null, gets the default file.
            var fname = lang == "en" ? "/Assets/evbenor-forge-zyklus_en.png" : "/Assets/evbenor-forge-zyklus.png";
            var uri   = new Uri(fname, UriKind.Relative);
            // GetResourceStream returns null when the packed resource is missing. That case only
            // logs a warning, and the card stays empty.
            var info  = Application.GetResourceStream(uri);
            if (info != null)
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.StreamSource   = info.Stream;
                // OnLoad decodes the whole stream during EndInit, so the bitmap does not depend on
                // the stream afterwards. Freeze then makes it read-only and usable across threads.
                bmp.CacheOption    = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                img.Source = bmp;
            }
            else Serilog.Log.Warning("Lifecycle image: resource not found at /Assets/evbenor-forge-zyklus.png");
        }
        catch (Exception ex) { Serilog.Log.Warning(ex, "Lifecycle image could not be loaded"); }

        // Built even when loading failed, so the section always has its card; only the image may
        // be blank.
        var card = new Border
        {
            Background      = (Brush)Application.Current.Resources["SurfaceBrush"],
            BorderBrush     = (Brush)Application.Current.Resources["BorderBrush"],
            BorderThickness = new Thickness(1),
            CornerRadius    = new System.Windows.CornerRadius(12),
            Padding         = new Thickness(12)
        };
        card.Child = img;
        return card;
    }

    // ----------------------------------------------------------------------
    //  Kompakte Storage-Kachel: wird asynchron gefüllt
    // ----------------------------------------------------------------------

    /// <summary>
    /// Leere Kachel, die direkt nach Verbindung im Dashboard angezeigt wird.
    /// Storage-Daten werden parallel asynchron geladen und ersetzen danach den Inhalt.
    /// </summary>
    private Border BuildStorageKachelShell()
    {
        var border = new Border
        {
            Background = (Brush)Application.Current.Resources["SurfaceBrush"],
            BorderBrush = (Brush)Application.Current.Resources["BorderBrush"],
            BorderThickness = new Thickness(1),
            CornerRadius = new System.Windows.CornerRadius(12),
            Padding = new Thickness(16, 12, 16, 12),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        // A click anywhere on the tile, the "Details" text included because the event bubbles,
        // opens a new StoragePage. If the page is not hosted in a navigation container,
        // NavigationService is null and nothing happens.
        border.MouseLeftButtonUp += (_, _) => NavigationService?.Navigate(new StoragePage());
        // Placeholder TextBlock. The error path in LoadStorageKachelAsync rewrites its text only
        // while it is still the tile's child.
        border.Child = new TextBlock
        {
            Text = L.Get("Dashboard_Storage_Loading"),
            FontSize = 12,
            Foreground = (Brush)Application.Current.Resources["MutedBrush"],
            VerticalAlignment = VerticalAlignment.Center
        };
        return border;
    }

    /// <summary>
    /// Builds each server's FQDN with the local DNS suffix, drops empty results and removes
    /// duplicates case-insensitively. For example, "SRV1.corp.local" and "srv1.CORP.local" collapse
    /// to the first one.
    /// </summary>
    internal static List<string> ServerFqdns(EvbenorConnectionInfo info)
    {
        var localSuffix = EvbenorService.GetLocalDnsSuffix();
        return info.Servers
            .Select(s => s.Fqdn(localSuffix))
            .Where(f => !string.IsNullOrEmpty(f))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private async Task LoadStorageKachelAsync(EvbenorConnectionInfo info)
    {
        try
        {
            // On a cache hit the tile renders at once and no server is probed. The third tuple
            // element is ignored.
            var (cached, cachedWorst, _) = StorageDataCache.Get();
            if (cached != null)
            {
                Dispatcher.Invoke(() => RefreshStorageKachelUi(cached, cachedWorst));
                return;
            }

            var fqdns = ServerFqdns(info);

            // Reachability is checked first, and its result goes into the collector together with
            // the stores.
            var reach = await EvbenorServerReachabilityChecker.CheckAllAsync(fqdns);
            var capacity = await StorageVolumeCollector.CollectAllAsync(fqdns, reach, info.Stores);

            // The cache is updated before the UI, so the next load, or a refresh that skipped
            // invalidation, reuses this result.
            var worst = StorageServerStatusLogic.DetermineWorstCaseServer(capacity);
            StorageDataCache.Update(capacity, worst);
            Dispatcher.Invoke(() => RefreshStorageKachelUi(capacity, worst));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Dashboard: loading storage tile failed");
            Dispatcher.Invoke(() =>
            {
                // Only the placeholder is rewritten. If a grid is already shown, the tile keeps it
                // unchanged.
                if (_storageKachel.Child is TextBlock tb) tb.Text = L.Get("Dashboard_Storage_Unavailable");
            });
        }
    }

    private void RefreshStorageKachelUi(IReadOnlyList<EvbenorServerCapacity> capacity, string worstCaseFqdn)
    {
        // Looks up the worst-case server by case-insensitive FQDN. If none matches, it falls back
        // to the first server; an empty list leaves it null.
        var worstServer = capacity.FirstOrDefault(s => string.Equals(s.Fqdn, worstCaseFqdn, StringComparison.OrdinalIgnoreCase))
                          ?? capacity.FirstOrDefault();

        var grid = new Grid();
        // Three columns: the indicator and name, a bar area that takes the remaining width, and
        // the "Details" label.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var leftPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 24, 0)
        };

        // The defaults are Green and -1. A worstFill of -1 means no measurable volume was found.
        AmpelStatus ampel = AmpelStatus.Green;
        double worstFill = -1;
        Color ampelColor;
        if (worstServer != null)
        {
            // The tile rates a server by its local volume with the fewest free bytes; NAS volumes
            // and volumes whose free space could not be read are left out, so a server with only
            // such volumes keeps worstFill at -1 and shows the NAS hint instead of a bar.
            var vol = worstServer.Volumes
                .Where(v => !v.IsNas && v.FreeAvailable)
                .OrderBy(v => v.FreeBytes)
                .FirstOrDefault();
            if (vol != null)
            {
                worstFill = vol.FillPercent;
                ampel = StorageServerStatusLogic.ClassifyFill(worstFill);
            }
        }
        // Any status other than Red or Yellow maps to green. A server without a measurable volume
        // therefore keeps the green dot.
        ampelColor = ampel switch
        {
            AmpelStatus.Red => Color.FromRgb(0xEF, 0x44, 0x44),
            AmpelStatus.Yellow => Color.FromRgb(0xF5, 0xA6, 0x23),
            _ => Color.FromRgb(0x22, 0xC5, 0x5E)
        };

        // The dot is grey only when there is no server at all. Otherwise it takes the status
        // colour.
        leftPanel.Children.Add(new Ellipse
        {
            Width = 12, Height = 12,
            Fill = new SolidColorBrush(worstServer == null ? Color.FromRgb(0x60, 0x60, 0x70) : ampelColor),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        });

        var textPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        textPanel.Children.Add(new TextBlock
        {
            Text = "Storage",
            FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)Application.Current.Resources["OnSurfaceBrush"]
        });
        // Shows a dash when no server was found.
        textPanel.Children.Add(new TextBlock
        {
            Text = worstServer?.ShortName ?? "—",
            FontSize = 11,
            Foreground = (Brush)Application.Current.Resources["MutedBrush"]
        });
        leftPanel.Children.Add(textPanel);
        Grid.SetColumn(leftPanel, 0);
        grid.Children.Add(leftPanel);

        var midPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0)
        };
        // The bar is drawn only when a local volume gave a fill value. The else branch covers the
        // no-data and NAS-only cases.
        if (worstServer != null && worstFill >= 0)
        {
            // Clamped so that star widths are never negative. For example, a fill of 72.5 gives
            // columns of 72.5* and 27.5*, and a fill above 100 gives a free width of 0 and a fully
            // used bar.
            var used = Math.Max(0, worstFill);
            var free = Math.Max(0, 100 - worstFill);

            var bar = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(used, GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(free, GridUnitType.Star) });

            var usedRect = new Border
            {
                Height = 6,
                CornerRadius = new CornerRadius(3),
                Background = new SolidColorBrush(ampelColor)
            };
            Grid.SetColumn(usedRect, 0);
            bar.Children.Add(usedRect);

            var freeRect = new Border
            {
                Height = 6,
                CornerRadius = new CornerRadius(3),
                Background = (Brush)Application.Current.Resources["BorderBrush"]
            };
            Grid.SetColumn(freeRect, 1);
            bar.Children.Add(freeRect);

            midPanel.Children.Add(bar);

            // Repeats the selection used for worstFill, so the text below describes the same
            // volume as the bar.
            var primary = worstServer.Volumes
                .Where(v => !v.IsNas && v.FreeAvailable)
                .OrderBy(v => v.FreeBytes)
                .FirstOrDefault();
            if (primary != null)
            {
                var freeStr = FormatBytes(primary.FreeBytes);
                var totalStr = FormatBytes(primary.TotalBytes);
                // Free and total come from FormatBytes, and the fill is rounded with F0 in the
                // invariant culture. For example, a fill of 75.6 shows as "(76%)".
                midPanel.Children.Add(new TextBlock
                {
                    Text = $"{freeStr} {L.Get("Storage_Free")}  /  {totalStr}  ({worstFill.ToString("F0", CultureInfo.InvariantCulture)}%)",
                    FontSize = 11,
                    Foreground = (Brush)Application.Current.Resources["MutedBrush"]
                });
            }
        }
        else
        {
            // A null server means nothing was collected. A server that has only NAS volumes, or
            // only volumes with unreadable free space, gets the NAS text.
            midPanel.Children.Add(new TextBlock
            {
                Text = worstServer == null
                    ? L.Get("Dashboard_Storage_NoData")
                    : L.Get("Dashboard_Storage_NasNoCapacity"),
                FontSize = 11,
                Foreground = (Brush)Application.Current.Resources["MutedBrush"]
            });
        }
        Grid.SetColumn(midPanel, 1);
        grid.Children.Add(midPanel);

        // Only a visual cue. The click is handled by the tile border's handler when the event
        // bubbles up.
        var detailsHint = new TextBlock
        {
            Text = "Details",
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)Application.Current.Resources["PrimaryBrush"],
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        Grid.SetColumn(detailsHint, 2);
        grid.Children.Add(detailsHint);

        // Replacing the Child removes the placeholder. After that, the error path in
        // LoadStorageKachelAsync leaves the tile untouched.
        _storageKachel.Child = grid;
    }

    /// <summary>
    /// Uses binary units and returns "0 GB" for zero or negative input, switching to TB at 1024 GB.
    /// For example, 1,649,267,441,664 bytes is 1536 GB and gives "1.5 TB", and 536,870,912 bytes
    /// gives "0.5 GB". The invariant culture keeps a dot as the decimal separator.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes <= 0) return "0 GB";
        double gb = bytes / (1024.0 * 1024 * 1024);
        if (gb >= 1024) return (gb / 1024).ToString("F1", CultureInfo.InvariantCulture) + " TB";
        return gb.ToString("F1", CultureInfo.InvariantCulture) + " GB";
    }
}
