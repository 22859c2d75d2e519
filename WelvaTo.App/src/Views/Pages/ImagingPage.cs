#pragma warning disable CS4014
#pragma warning disable CS8618 // Non-nullable field uninitialized (controls assigned by BuildUI)
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WelvaTo.Core;
using WelvaTo.Core.AD;
using WelvaTo.Core.Help;
using WelvaTo.Core.Imaging;
using WelvaTo.Core.Logging;
using WelvaTo.Core.EVBENOR;
using WelvaTo.App.Services;
using WelvaTo.App.Views.Controls;
using Serilog;
using Microsoft.Win32;

namespace WelvaTo.App.Views.Pages;

public sealed partial class ImagingPage : Page
{
    // ── Page state ────────────────────────────────────────────────────────────
    // The page the settings view talks to (feedback port, saved settings); set by the constructor.
    public static ImagingPage? Current { get; private set; }

    // Lead before a predecessor's estimated end at which the next slot on the same EVBENOR may start.
    private const int StaggerLeadMinutes = 10;
    // Lower bound of the wait for the agent's result.
    private const int MinDoneTimeoutMinutes = 120;
    private const int MaxVisibleLogRows = LogRenderer.MaxRows;

    private AppSettings _settings;
    private readonly EvbenorService _evbenor = new();
    private AgentFeedbackListener? _feedbackListener;
    private readonly SemaphoreSlim _listenerGate = new(1, 1);
    private readonly List<ImagingJobRow> _jobs = new();
    private readonly ImagingLoadTracker _loadTracker = new();
    private readonly ImagingProgressBoard _progressBoard = new();
    private readonly Dictionary<string, EvbenorStore> _storeMap = new(StringComparer.OrdinalIgnoreCase);
    private readonly EvbenorIpCache _evbenorIpCache = new();
    private readonly CancellationTokenSource _refreshLifetimeCts = new();

    private readonly HashSet<string> _activeTargets = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _allKnownTargets = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _notifiedUnreachable = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _filterDisplayToFqdn = new(StringComparer.OrdinalIgnoreCase);
    private string? _activeFilter;
    private int _activeBatches;
    private bool _suppressSelectAll;
    private bool _autoScroll = true;
    private bool _emailHintNotified;

    private readonly object _batchCtsLock = new();
    private readonly List<CancellationTokenSource> _batchCtsList = new();
    private readonly object _logQueueLock = new();
    private readonly List<string> _pendingLogLines = new();
    private readonly List<string> _allLogLines = new();
    private DispatcherTimer? _logFlushTimer;
    private DispatcherTimer? _copyFbTimer;
    private FrameworkElement? _pulsingIcon;
    private readonly object _smbIpLock = new();
    private Task<(HashSet<string> Ips, List<string> RemoteFiltered)>? _smbIpTask;
    private DateTime _smbIpTaskUtc;
    private readonly object _storeImportGatesLock = new();
    private readonly Dictionary<string, SemaphoreSlim> _storeImportGates = new(StringComparer.OrdinalIgnoreCase);

    // ── Controls ─────────────────────────────────────────────────────────────
    private readonly ComboBox _cmbLogFilter = new() { Width = 160, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly CheckBox _chkSelectAll = new();
    private readonly StackPanel _logStack = new();
    private readonly ScrollViewer _logScroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly StackPanel _jobPanel = new();
    private readonly TextBlock _lblError = new() { FontSize = 12, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _lblCount = new() { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _lblEmpty = new() { FontSize = 13, Margin = new Thickness(16, 12, 16, 12), Text = "—" };
    private Button _btnStart;
    private Button _btnCancel;
    private readonly TextBox _txtAdSearch = new() { Width = 320 };
    private readonly ListBox _lstAdResults = new() { MaxHeight = 260, MinWidth = 320 };
    private readonly Popup _popupAdResults = new() { Placement = PlacementMode.Bottom, StaysOpen = false };
    private StackPanel _refreshArea;

    public ImagingPage()
    {
        _settings = SettingsManager.Load();
        Background = Res("BackgroundBrush");
        Content = BuildUI();
        IsVisibleChanged += OnIsVisibleChanged;
        UpdateFilterDropdown();
        UpdateListState();
        Current = this;
        // Running imaging writes count like sync streams in the sync's volume gate.
        SyncLegScheduler.Instance.ImagingWriterCount = CountWritersOn;
        // The EVBENOR calls may block, so the load runs on the thread pool; it hands its UI work to
        // the dispatcher and logs its own errors.
        _ = Task.Run(LoadEvbenorDataAsync);
    }

    private UIElement BuildUI()
    {
        var root = new Grid { Margin = new Thickness(32, 28, 32, 24) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });                      // title
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });                      // AD search
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });                      // column headers
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // targets
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });                      // start / cancel
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // live log

        // Title with the refresh button: reloads the stores and re-checks every idle target.
        var titleRow = new Grid { Margin = new Thickness(0, 0, 0, 16) };
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = new TextBlock { FontSize = 26, FontWeight = FontWeights.Bold, Foreground = Res("OnBackgroundBrush"), VerticalAlignment = VerticalAlignment.Center };
        title.Inlines.Add(new System.Windows.Documents.Run("EVBENOR Forge "));
        title.Inlines.Add(new System.Windows.Documents.Run("Imaging") { Foreground = Res("PrimaryBrush") });
        titleRow.Children.Add(title);
        _refreshArea = RefreshButtonFactory.CreateWithAge(() =>
        {
            _ = Task.Run(ReloadEvbenorStoresAsync);
            RefreshAllMtsAsync();
        }, L.Get("Dashboard_Refresh_Tooltip"));
        Grid.SetColumn(_refreshArea, 1);
        titleRow.Children.Add(_refreshArea);
        Grid.SetRow(titleRow, 0);
        root.Children.Add(titleRow);

        // AD search: Enter or the search button lists matching computers; picking one adds it.
        ApplyTextBoxStyle(_txtAdSearch);
        _txtAdSearch.ToolTip = "Active Directory";
        _txtAdSearch.KeyDown += (s, e) => { if (e.Key == Key.Enter) AdSearch_Click(s, e); };
        var btnSearch = MakeLogToolButton("M10 4a6 6 0 1 0 0 12a6 6 0 1 0 0-12z M15 15l5 5", "Active Directory");
        btnSearch.Click += AdSearch_Click;
        _lstAdResults.Background = Res("SurfaceVariantBrush");
        _lstAdResults.BorderBrush = Res("BorderBrush");
        // A click on a result or Enter on the selected one adds it; moving through the list does not.
        _lstAdResults.MouseLeftButtonUp += (_, e) =>
        {
            if (e.OriginalSource is DependencyObject d
                && ItemsControl.ContainerFromElement(_lstAdResults, d) is ListBoxItem { Tag: AdComputer ac })
                AddJobFromAdComputer(ac);
        };
        _lstAdResults.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && _lstAdResults.SelectedItem is ListBoxItem { Tag: AdComputer ac }) AddJobFromAdComputer(ac);
        };
        _popupAdResults.PlacementTarget = _txtAdSearch;
        _popupAdResults.Child = _lstAdResults;
        _lblError.Foreground = Res("ErrorBrush");
        var searchRow = new StackPanel { Orientation = Orientation.Horizontal };
        searchRow.Children.Add(_txtAdSearch);
        searchRow.Children.Add(btnSearch);
        searchRow.Children.Add(_popupAdResults);
        var searchArea = new StackPanel { Margin = new Thickness(10, 0, 10, 8) };
        searchArea.Children.Add(searchRow);
        searchArea.Children.Add(_lblError);
        Grid.SetRow(searchArea, 1);
        root.Children.Add(searchArea);

        var headers = BuildColumnHeaders();
        Grid.SetRow(headers, 2);
        root.Children.Add(headers);

        _lblEmpty.Foreground = Res("MutedBrush");
        var listContent = new StackPanel();
        listContent.Children.Add(_jobPanel);
        listContent.Children.Add(_lblEmpty);
        var listScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = listContent };
        Grid.SetRow(listScroll, 3);
        root.Children.Add(listScroll);

        // Count on the left; Start (the selected rows as one batch) and Cancel (every running job) on the right.
        _lblCount.Foreground = Res("MutedBrush");
        _btnStart = MakeButton("Start", true);
        _btnStart.Click += StartAll_Click;
        _btnCancel = MakeButton(L.Get("Dlg_Btn_Cancel"), false);
        _btnCancel.Margin = new Thickness(8, 0, 0, 0);
        _btnCancel.Click += (_, _) => CancelAllJobs();
        var actionRow = new Grid { Margin = new Thickness(10, 10, 10, 10) };
        actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        actionRow.Children.Add(_lblCount);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(_btnStart);
        buttons.Children.Add(_btnCancel);
        Grid.SetColumn(buttons, 1);
        actionRow.Children.Add(buttons);
        Grid.SetRow(actionRow, 4);
        root.Children.Add(actionRow);

        // Live log: legend, host filter and copy button above the rows.
        ApplyComboStyle(_cmbLogFilter);
        var copyButton = MakeLogToolButton("M9 9h11v11H9z M5 15V5a2 2 0 0 1 2-2h8", L.Get("Imaging_Log_Copy"));
        copyButton.Click += (_, _) =>
        {
            FlushPendingLogLines();
            try
            {
                Clipboard.SetText(string.Join(Environment.NewLine, _allLogLines.Where(LinePassesFilter)));
                ShowCopiedFeedback(copyButton);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Copying the imaging log failed");
            }
        };
        var logHeader = new Grid { Margin = new Thickness(12, 8, 8, 8) };
        logHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        logHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        logHeader.Children.Add(BuildLogLegend());
        var logTools = new StackPanel { Orientation = Orientation.Horizontal };
        logTools.Children.Add(_cmbLogFilter);
        logTools.Children.Add(copyButton);
        Grid.SetColumn(logTools, 1);
        logHeader.Children.Add(logTools);

        // Auto-scroll follows new lines only while the view is at the bottom.
        _logScroll.Content = _logStack;
        _logScroll.ScrollChanged += (_, e) =>
        {
            if (e.ExtentHeightChange == 0)
                _autoScroll = _logScroll.VerticalOffset >= _logScroll.ScrollableHeight - 2;
        };
        var logGrid = new Grid();
        logGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        logGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        logGrid.Children.Add(logHeader);
        Grid.SetRow(_logScroll, 1);
        logGrid.Children.Add(_logScroll);
        var logCard = new Border
        {
            Background = Res("SurfaceBrush"),
            BorderBrush = Res("BorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(10, 0, 10, 0),
            Child = logGrid,
        };
        Grid.SetRow(logCard, 5);
        root.Children.Add(logCard);
        return root;
    }

    /// <summary>
    /// IPv4 address per target for the readiness sweep. A resolved address is kept for the page's
    /// lifetime; a name that does not resolve is tried again on the next sweep.
    /// </summary>
    private sealed class EvbenorIpCache
    {
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _ips = new(StringComparer.OrdinalIgnoreCase);

        public bool TryGet(string fqdn, out string? ip)
        {
            if (_ips.TryGetValue(fqdn, out var known))
            {
                ip = known;
                return true;
            }
            ip = HostnameResolver.ResolveIPv4(fqdn);
            if (ip is null) return false;
            _ips[fqdn] = ip;
            return true;
        }
    }

    // ── Log entry builders ────────────────────────────────────────────────────
    // Build the icon + label of a legend entry and add it to the legend's panel.
    private enum LogSev { Info, Ok, Action, Warn, Error }

    private static void AddLegendItem(StackPanel sp, LogSev sev, string label, byte r, byte g, byte b)
    {
        // Action entries use a dot in the label colour; the other severities use their standard
        // icon.
        FrameworkElement icon = sev == LogSev.Action ? SevDot(Rgb(r, g, b)) : SevVisual(sev).Item3;
        icon.Width             = 13;
        icon.Height            = 13;
        icon.VerticalAlignment = VerticalAlignment.Center;

        var lab = new TextBlock { Text = label, FontSize = 11.5, Margin = new Thickness(7,0,0,0),
            Foreground = new SolidColorBrush(Color.FromRgb(r, g, b)), VerticalAlignment = VerticalAlignment.Center };

        var prefix = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0,0,22,0),
            VerticalAlignment = VerticalAlignment.Center };
        prefix.Children.Add(icon);
        prefix.Children.Add(lab);
        sp.Children.Add(prefix);
    }

    // Load-check lines: one per EVBENOR server with its active device count and stream load.
    private async Task AppendServerLoadLinesAsync(List<string> lines)
    {
        // The server list and device counts are fetched in parallel; the null cache means no
        // shared farm cache is used.
        var serversTask = _evbenor.GetServerNamesAsync(farmCache: null);
        var devicesTask = _evbenor.GetActiveDeviceCountsAsync();
        await Task.WhenAll(serversTask, devicesTask);
        var servers = serversTask.Result;
        var devices = devicesTask.Result;
        var (user, pwd) = _settings.GetStoreCredentials();
        var loads = await Task.WhenAll(servers.Select(async pv =>
        {
            // For example, "evbenor01.corp.local" becomes "EVBENOR01". This is the key used to look up the
            // device count, which is 0 when missing.
            var host = pv.Split('.')[0].ToUpperInvariant(); // EVBENOR server name = first hostname segment
            int ops = await _evbenor.GetStreamLoadAsync(pv, user, pwd);
            return (host, ops);
        }));
        foreach (var (host, ops) in loads)
        {
            int dev = devices.GetValueOrDefault(host);
            // A negative stream load means the load could not be measured.
            string opsText = ops < 0 ? L.Get("Dlg_LoadWarn_NotMeasurable") : string.Format(L.Get("Dlg_LoadWarn_Ops"), ops);
            lines.Add(string.Format(L.Get("Dlg_LoadWarn_ServerLine"), host, dev, opsText));
            Serilog.Log.Information("Load check {Server}: activeDevices={Dev} streamOps={Ops}", host, dev, ops);
        }
    }

    // Re-evaluates readiness of the given targets in parallel, then refreshes the age label.
    private async Task RefreshTargetReadinessAsync(List<string> fqdns)
    {
        await Task.WhenAll(fqdns.Select(async fqdn =>
        {
            // When resolution fails, the name itself is used as the address.
            string address = HostnameResolver.ResolveIPv4(fqdn) ?? fqdn;
            var (ready, onlineSmbClosed, note, topic) = await EvaluateMtReadinessAsync(fqdn, address, CancellationToken.None);
            // Row updates go through the Dispatcher because the evaluations run off the UI thread.
            await Dispatcher.InvokeAsync(() => ApplyReadinessToRow(fqdn, ready, onlineSmbClosed, note, topic));
        }));
        await Dispatcher.InvokeAsync(() => RefreshButtonFactory.UpdateAgeLabel(_refreshArea));
    }

    private void LogForTarget(string target, string msg) => Log($"[{target}] {msg}");

    private void LogPullingVdisk(string target, string imagingEvbenor) =>
        LogForTarget(target, string.Format(L.Get("Log_PullingVDisk"), imagingEvbenor));

    private async Task<(bool Ok, DateTime RebootDeadline, string VerifiedBootTime)> RebootAndConfirmAsync(
        ImagingJobRow job, string target, string resolvedTarget, string storePath, string diskName,
        ReachabilityChecker reachChecker, bool forced, CancellationToken ct)
    {
        var (ok, deadline, bootTime) = await RebootAndVerifyAsync(job, target, resolvedTarget, storePath, diskName, reachChecker, forced, ct);
        if (!ok) return (false, deadline, bootTime);
        LogForTarget(target, L.Get("Log_RebootComplete"));
        return (true, deadline, bootTime);
    }

    // Reboot step of the imaging job. A cancel during the reboot ends the job as cancelled.
    private async Task<(bool Ok, DateTime RebootDeadline, string VerifiedBootTime)> ExecuteRebootAsync(string target,
        string resolvedTarget, string storePath, string diskName, ImagingJobRow job, CancellationToken ct, bool forced = false)
    {
        var result = await RebootAndConfirmAsync(job, target, resolvedTarget, storePath, diskName,
            new ReachabilityChecker(), forced, ct);
        if (!result.Ok) ct.ThrowIfCancellationRequested();
        return result;
    }

    // A store on a share that every EVBENOR reads (not a local volume of one server).
    private static bool IsSharedUncStore(EvbenorStore? store) =>
        store != null && store.AccessKind == StoreAccessKind.SharedUnc;

    // Batch preparation: size estimates, routing, Defender check, feedback listener and volume budgets.
    // Abort is true when the batch must not start.
    private async Task<(bool Abort, bool RoutingDone, bool ListenerOk)> PrepareBatchAsync(
        List<ImagingJobRow> validJobs, CancellationToken batchToken, List<string> batchBudgetKeys,
        Func<ImagingJobRow, Task<long>> estimateJob)
    {
        // The farm cache is created once and handed to routing and to every Defender check, so
        // those calls share one lookup of farm data for the whole batch.
        var farmCache = _evbenor.CreateFarmCache();
        // All size estimates finish before routing starts; routing then works with every job's
        // estimate in place.
        await Task.WhenAll(validJobs.Select(estimateJob));
        // Cancellation is checked between steps. RoutingDone tells the caller whether routing
        // already ran, so it knows what to undo.
        if (AbortBatchIfRequested(batchToken, validJobs)) return (true, false, false);

        await AssignImagingRoutingAsync(validJobs, farmCache);
        if (AbortBatchIfRequested(batchToken, validJobs)) return (true, true, false);

        try
        {
            // Each store is checked once, compared without case. Jobs with no selected store are
            // skipped.
            var checkedStores = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The banner line is written only once per batch, while every affected server still
            // gets its own notification.
            bool warned = false;
            foreach (var job in validJobs)
            {
                if (string.IsNullOrEmpty(job.SelectedStore) || !checkedStores.Add(job.SelectedStore)) continue;
                foreach (var server in await _evbenor.CheckDefenderExclusionsAsync(job.SelectedStore, null, null, farmCache))
                {
                    if (!warned)
                    {
                        Log("WARNING: Windows Defender real-time protection is active!");
                        warned = true;
                    }
                    NotificationCenter.Add(HelpTopic.DefenderRealtimeActive, NotificationSeverity.Action, $"{server} / {job.SelectedStore}");
                }
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Defender pre-flight check failed");
        }
        if (AbortBatchIfRequested(batchToken, validJobs)) return (true, true, false);

        bool listenerOk = await EnsureFeedbackListenerAsync();
        // Without the feedback listener no job can start, so every job is marked failed and the
        // batch aborts.
        if (!listenerOk)
        {
            foreach (var job in validJobs)
                job.SetStatus(L.Get("Imaging_Status_SecureChannelFailed"), PageStyles.Error);
            return (true, true, false);
        }

        // Keys are gathered in the caller's list so the caller can end these budgets after the
        // batch, including when a later step throws.
        batchBudgetKeys.AddRange(RegisterVolumeBudgets(validJobs));
        return (false, true, true);
    }

    // One budget per volume: jobs whose stores resolve to the same volume key share it. An empty
    // key gets no budget. Returns the keys whose budgets were begun.
    private List<string> RegisterVolumeBudgets(List<ImagingJobRow> jobs)
    {
        var batchBudgetKeys = new List<string>();
        var volumes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var job in jobs)
        {
            string volumeKey = VolumeBatchBudget.ResolveVolumeKey(job.Store);
            if (!string.IsNullOrEmpty(volumeKey) && volumes.Add(volumeKey))
            {
                string? budgetKey = TryBeginVolumeBudget(job.Store);
                if (budgetKey != null) batchBudgetKeys.Add(budgetKey);
            }
        }
        return batchBudgetKeys;
    }

    // Runs one job with its progress slot, cancellation source and active-target bookkeeping.
    private async Task RunTrackedJobAsync(ImagingJobRow job, HashSet<ImagingJobRow> lockedRows,
        Func<CancellationTokenSource, Task> work)
    {
        job.Running = true;
        job.IsAborting = false;
        job.JobId = Guid.NewGuid();
        _progressBoard.Assign(job.JobId, job.ImagingTargetEvbenor, job.SlotOnTarget, job.Store?.StoreName ?? "");
        var jcts = new CancellationTokenSource();
        job.Cts = jcts;
        AddActiveTarget(job.TargetFqdn);
        try
        {
            // The work runs on the thread pool, so anything that touches the UI inside it must go
            // through the Dispatcher.
            await Task.Run(() => work(jcts));
        }
        finally
        {
            // Load was reserved only for jobs not on a shared UNC store, so only those release it.
            if (!job.StoreIsSharedUnc)
                _loadTracker.Release(job.ImagingTargetEvbenor, job.EstimatedUsedBytes);
            // This cleanup runs even when the job throws or is cancelled. The order releases load,
            // the progress slot and the active target before the job is unlocked and the run state
            // is refreshed.
            _progressBoard.Remove(job.JobId);
            RemoveActiveTarget(job.TargetFqdn);
            jcts.Dispose();
            job.Cts = null;
            job.IsAborting = false;
            job.Running = false;
            job.SetBatchLock(false);
            lockedRows.Remove(job);
            RefreshRunState();
        }
    }

    // One job of a 'Start all' batch. The batch preparation put the row on the progress board under
    // its previous id; RunTrackedJobAsync gives it a new one, so the old entry is dropped first.
    private Task RunBatchJobAsync(ImagingJobRow job, CancellationToken batchToken)
    {
        _progressBoard.Remove(job.JobId);
        Log(string.Format(L.Get("Log_StartingImaging"), job.TargetFqdn));
        return RunTrackedJobAsync(job, new HashSet<ImagingJobRow> { job }, async jcts =>
        {
            // Cancelling the batch cancels the job like its own cancel button.
            using var batchCancel = batchToken.Register(() => jcts.Cancel());
            await RunJobWithOwnTokenAsync(job, jcts);
        });
    }
}
