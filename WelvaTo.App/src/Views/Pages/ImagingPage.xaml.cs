/*
 * Runs the imaging page's job table, feedback listener and target readiness checks. Header
 * building and the select-all, count and Start/Cancel refreshes keep the page's controls in step
 * with the `_jobs` rows. `EnsureFeedbackListenerAsync` binds, rebinds or moves the agent feedback
 * listener to the configured port. It does this behind `_listenerGate`, and
 * `ApplyFeedbackPortAsync` reloads settings before calling it. Saved targets are restored in Pos.
 * order and store choices are written back. `RefreshAllMtsAsync` then runs one background sweep
 * that checks EVBENOR reachability and SMB port 445 per target and marshals each result to its row
 * through the dispatcher. Store loading and the AD computer search fill the remaining UI.
 */
using System.Diagnostics;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WelvaTo.App.Services;
using WelvaTo.Core;
using WelvaTo.Core.Diagnostics;
using WelvaTo.Core.Help;
using WelvaTo.Core.EVBENOR;
using WelvaTo.Core.SingleInstance;

namespace WelvaTo.App.Views.Pages;

public sealed partial class ImagingPage : Page
{
    /// <summary>The job table's columns, shared by the header row and every job row so each cell sits under its heading.</summary>
    internal static void AddJobColumns(Grid grid)
    {
        // Four fixed and five star columns. The fixed ones take 56+60+40+40+40 = 236 px, and the
        // star columns split what is left in the ratio 3 : 2 : 2.5 : 1.5 (sum 9). So FQDN gets 3/9
        // of the remainder and Status 1.5/9.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) }); // Pos.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) }); // FQDN
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) }); // Store
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.5, GridUnitType.Star) }); // vDisk-Name
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star) }); // Status
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });  // Sync
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });  // Logs
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });  // Delete
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });  // Reset
    }

    private UIElement BuildColumnHeaders()
    {
        // The translucent grey background over the theme gives the header row a band without
        // needing a theme brush.
        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(40, 128, 128, 128)),
            Margin = new Thickness(10, 4, 10, 4),
            Padding = new Thickness(6, 0, 6, 0),
            Height = 26,
        };

        var grid = new Grid();
        // Header and rows must use this same method, or header labels drift out of line with the
        // cells below them.
        AddJobColumns(grid);

        // Nine labels for the nine columns. Index 0 is replaced by the select-all checkbox panel,
        // index 5 is the Sync heading, and the last three icon columns (Logs, Delete, Reset) have
        // no text.
        string[] labels = ["Pos.", "FQDN", "Store", "vDisk-Name", "Status", L.Get("Imaging_Col_Sync"), "", "", ""];
        for (int i = 0; i < labels.Length; i++)
        {
            if (i == 0)
            {
                // The header hosts the page's single `_chkSelectAll` field, so
                // `UpdateSelectAllState` can later set its three-state value directly.
                _chkSelectAll.VerticalAlignment = VerticalAlignment.Center;
                _chkSelectAll.Margin = new Thickness(0, 0, 4, 0);
                _chkSelectAll.ToolTip = L.Get("Imaging_SelectAll_Tooltip");
                _chkSelectAll.Click += SelectAll_Click;
                var chkPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(6, 0, 0, 0),
                };
                chkPanel.Children.Add(_chkSelectAll);
                chkPanel.Children.Add(new TextBlock
                {
                    Text = "Pos.",
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Foreground = Res("MutedBrush"),
                    VerticalAlignment = VerticalAlignment.Center,
                });
                Grid.SetColumn(chkPanel, 0);
                grid.Children.Add(chkPanel);
                // Column 0 is done. Skip the generic TextBlock so "Pos." is not added a second
                // time.
                continue;
            }

            var tb = new TextBlock
            {
                Text = labels[i],
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Foreground = Res("MutedBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = i == 5 ? HorizontalAlignment.Center : HorizontalAlignment.Left,
                Margin = i == 5 ? new Thickness(0) : new Thickness(6, 0, 0, 0),
            };
            Grid.SetColumn(tb, i);
            grid.Children.Add(tb);
        }

        border.Child = grid;
        return border;
    }

    /// <summary>
    /// Call after rows are added or removed: it updates the target count, shows the empty hint only
    /// at zero rows, and recomputes the checkbox and buttons.
    /// </summary>
    private void UpdateListState()
    {
        _lblCount.Text = string.Format(L.Get("Imaging_Targets_Count"), _jobs.Count);
        _lblEmpty.Visibility = _jobs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateSelectAllState();
        RefreshRunState();
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        // Toggle only rows whose checkbox is enabled
        List<ImagingJobRow> selectable = _jobs.Where(j => j.SelectBox.IsEnabled).ToList();
        // If every enabled row is already selected the click deselects them. Otherwise it selects
        // them all. Example: 3 enabled rows with 2 checked gives select = true and all 3 checked;
        // all 3 checked gives select = false. With no enabled rows nothing changes.
        bool select = !(selectable.Count > 0 && selectable.All(j => j.IsSelected));
        // While the flag is set, any `OnRowSelectionChanged` call made by the checkbox changes
        // returns early, so the header and buttons are recomputed once after the loop instead of
        // once per row.
        _suppressSelectAll = true;
        foreach (ImagingJobRow j in selectable)
        {
            j.SelectBox.IsChecked = select;
        }
        _suppressSelectAll = false;
        // `UpdateSelectAllState` looks at every row, not only the enabled ones. An unchecked
        // disabled row therefore leaves the header indeterminate even after select-all.
        UpdateSelectAllState();
        RefreshRunState();
    }

    private void OnRowSelectionChanged(ImagingJobRow row)
    {
        // Set only during `SelectAll_Click`'s bulk toggle, which refreshes the state itself when
        // it finishes.
        if (_suppressSelectAll)
        {
            return;
        }
        UpdateSelectAllState();
        RefreshRunState();
    }

    private void UpdateSelectAllState()
    {
        // Three-state mapping: all rows selected gives true, some gives null (indeterminate), and
        // none or an empty list gives false.
        void Apply()
        {
            if (_jobs.Count == 0)
            {
                _chkSelectAll.IsChecked = false;
                return;
            }
            if (_jobs.All(j => j.IsSelected))
            {
                _chkSelectAll.IsChecked = true;
            }
            else if (_jobs.Any(j => j.IsSelected))
            {
                _chkSelectAll.IsChecked = null;
            }
            else
            {
                _chkSelectAll.IsChecked = false;
            }
        }

        // May be called from background work. Dispatcher.Invoke runs Apply synchronously on the UI
        // thread and waits for it.
        if (Dispatcher.CheckAccess())
        {
            Apply();
        }
        else
        {
            Dispatcher.Invoke(Apply);
        }
    }

    private void RefreshRunState()
    {
        void Apply()
        {
            // Start needs at least one selected row that is neither running nor locked by a batch.
            // Cancel needs at least one active target or batch.
            _btnStart.IsEnabled = _jobs.Any(j => j.IsSelected && !j.Running && !j.IsBatchLocked);
            _btnCancel.IsEnabled = _activeTargets.Count > 0 || _activeBatches > 0;
        }

        if (Dispatcher.CheckAccess())
        {
            Apply();
        }
        else
        {
            Dispatcher.Invoke(Apply);
        }

        // Publishing happens on the calling thread after the button update and is not marshalled
        // to the dispatcher.
        ImagingStatePublisher.Publish(HasRunningJobs, _activeTargets.Count);
    }

    /// <summary>
    /// Makes sure the feedback listener is bound to the configured port
    /// </summary>
    public async Task<bool> EnsureFeedbackListenerAsync()
    {
        // Reads the cached `_settings`, not the file. `ApplyFeedbackPortAsync` reloads settings
        // first so a newly saved port is seen here.
        int fbPort = _settings.FeedbackListenerPort;  // use configured port
        // The gate serialises every change to `_feedbackListener`. `DropListenerLocked` depends on
        // it being held, and the finally block releases it on every path.
        await _listenerGate.WaitAsync();
        try
        {
            // Never bind a reserved port. Keep a still-working listener rather than tearing it down.
            if (PortGuard.ReservedReason(fbPort) is { } reserved)
            {
                // A true result here means a listener is still serving, not that it is on the
                // configured port.
                if (_feedbackListener?.IsListening == true)
                {
                    Serilog.Log.Warning("Configured feedback port {Port} is reserved ({Reason}) - keeping bound port {Bound}",
                        fbPort, reserved, _feedbackListener.Port);
                    return true;
                }
                Serilog.Log.Error("Configured feedback port {Port} is reserved ({Reason}) - refusing to bind", fbPort, reserved);
                NotificationCenter.Add(HelpTopic.FeedbackListenerFailed, NotificationSeverity.Error, $"Port {fbPort} ({reserved})");
                return false;
            }

            // Listener died now - drop it and fall through to the (re)bind below
            if (_feedbackListener is not null && !_feedbackListener.IsListening)
            {
                Serilog.Log.Warning("Feedback listener on port {Port} is no longer listening - rebinding", _feedbackListener.Port);
                // Clearing the field makes the null branch below create a new listener on the
                // configured port.
                DropListenerLocked();
            }
            // An idle live listener adopts a changed port; while jobs run it keeps its port.
            if (_feedbackListener is not null && _feedbackListener.Port != fbPort && !HasRunningJobs)
            {
                await EnsureFirewallRuleBestEffortAsync(fbPort);
                // The new listener is started before the old one is dropped, so a failed start
                // leaves the old port in service.
                var adopt = new AgentFeedbackListener(fbPort);
                try
                {
                    adopt.Start();
                    Serilog.Log.Information("Feedback port adopted {Old} -> {New} (idle)",
                        _feedbackListener.Port, fbPort);
                    DropListenerLocked();
                    _feedbackListener = adopt;
                }
                catch (Exception fbEx)
                {
                    adopt.Dispose();
                    Serilog.Log.Error(fbEx, "Feedback port adoption to {Port} failed - keeping old port {Old}",
                        fbPort, _feedbackListener.Port);
                    Log(string.Format(L.Get("Log_TcpListenerFailed"), fbPort, fbEx.Message));
                    NotificationCenter.Add(HelpTopic.FeedbackListenerFailed, NotificationSeverity.Error, $"Port {fbPort}");
                }
                // Returns true even when adoption failed, because the old listener is still bound.
                // The caller detects the mismatch by comparing ports.
                return true;
            }
            if (_feedbackListener is null)
            {
                await EnsureFirewallRuleBestEffortAsync(fbPort);
                // brief retry
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    // Up to three bind attempts one second apart. Each failed listener is disposed
                    // before the next attempt, and the third failure is rethrown to the outer
                    // catch, which returns false.
                    var listener = new AgentFeedbackListener(fbPort);
                    try
                    {
                        listener.Start();
                        _feedbackListener = listener;
                        break;
                    }
                    catch (Exception ex)
                    {
                        listener.Dispose();
                        if (attempt == 3)
                        {
                            throw;
                        }
                        Serilog.Log.Warning(ex, "Feedback listener bind attempt {Attempt}/3 on port {Port} failed - retrying", attempt, fbPort);
                        await Task.Delay(1000);
                    }
                }
                Serilog.Log.Information("Feedback listener bound on port {Port} (listening={Listening})",
                    fbPort, _feedbackListener?.IsListening ?? false);
            }
            else if (_feedbackListener.Port != fbPort)
            {
                // Reached when a live listener is on another port while jobs run. It is kept so
                // running jobs stay on the port they were given.
                Serilog.Log.Warning("Feedback listener already bound on port {Bound}, settings say {Cfg} - job uses {Bound}",
                    _feedbackListener.Port, fbPort, _feedbackListener.Port);
            }
            return true;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Feedback listener bind failed on port {Port}", fbPort);
            Log(string.Format(L.Get("Log_TcpListenerFailed"), fbPort, ex.Message));
            NotificationCenter.Add(HelpTopic.FeedbackListenerFailed, NotificationSeverity.Error, $"Port {fbPort}");
            return false;
        }
        finally
        {
            _listenerGate.Release();
        }
    }

    /// <summary>Disposes the current listener. Call only while _listenerGate is held.</summary>
    private void DropListenerLocked()
    {
        // Stop and Dispose are wrapped separately so a throwing Stop still lets Dispose run. The
        // field is cleared either way.
        try { _feedbackListener?.Stop(); } catch { /* best-effort shutdown */ }
        try { _feedbackListener?.Dispose(); } catch { /* best-effort shutdown */ }
        _feedbackListener = null;
    }

    /// <summary>Creates the firewall rule for the feedback port, non-blocking</summary>
    private async Task EnsureFirewallRuleBestEffortAsync(int port)
    {
        try
        {
            // Failures are logged and swallowed, so a failed firewall step never stops the bind
            // attempt that follows.
            await EnsureFeedbackFirewallRuleAsync(port);
        }
        catch (Exception fwEx)
        {
            Serilog.Log.Warning(fwEx, "Feedback firewall rule check failed (non-blocking)");
            Log(string.Format(L.Get("Log_FwFeedbackNote"), fwEx.Message));
        }
    }

    /// <summary>
    /// Applies a saved "Feedback agent port" change
    /// </summary>
    public async Task<(bool Ok, int Bound, bool Queued)> ApplyFeedbackPortAsync()
    {
        // During a run nothing is rebound. The result reports the live port, or the saved port if
        // there is no listener, with Queued set to true.
        if (HasRunningJobs)
        {
            // Run still in progress - keep the bound port, apply when idle.
            int queuedPort = _feedbackListener?.Port ?? SettingsManager.Load().FeedbackListenerPort;
            return (true, queuedPort, true);
        }

        // Reloaded so `EnsureFeedbackListenerAsync` reads the newly saved port from `_settings`.
        _settings = SettingsManager.Load();
        int cfg = _settings.FeedbackListenerPort;
        bool ok = await EnsureFeedbackListenerAsync();
        int bound = _feedbackListener?.Port ?? cfg;
        // Bound port differs from the configured one: queued while jobs run, failure when idle.
        if (ok && bound != cfg)
        {
            return HasRunningJobs
                ? (true, bound, true)               // adoption refused mid-run -> Restart
                : (false, bound, false);            // genuine idle bind failure (port in use/reserved/privileged) -> red
        }
        return (ok, bound, false);
    }

    /// <summary>True while a Start_Imaging batch or a single job is active.</summary>
    public bool HasRunningJobs => _activeBatches > 0 || _jobs.Any(j => j.Running);

    /// <summary>Cancels all still-running jobs uniformly - batch jobs + single jobs.</summary>
    public void CancelAllRunningJobs() => CancelAllJobs();

    /// <summary>
    /// Cancels all still-running jobs - single (per row) as well as batch (_batchCtsList).
    /// </summary>
    private void CancelAllJobs()
    {
        // Batch jobs: cancel their tokens.
        lock (_batchCtsLock)
        {
            // The list is copied under the lock and each token is cancelled. A source that is
            // already disposed is skipped.
            foreach (var cts in _batchCtsList.ToList())
            {
                try { cts.Cancel(); } catch (ObjectDisposedException) { /* just shut down */ }
            }
        }
        // Single jobs: same path as the row Cancel button.
        foreach (ImagingJobRow row in _jobs.ToList())
        {
            // Rows already aborting are left alone, so `OnJobCancel` is not repeated for them.
            if (row.Running && !row.IsAborting)
            {
                OnJobCancel(row);
            }
        }
    }

    /// <summary>
    /// Matches FQDNs case-insensitively and returns the first row found, or null.
    /// </summary>
    private ImagingJobRow? FindRowByFqdn(string fqdn) =>
        _jobs.FirstOrDefault(r => string.Equals(r.TargetFqdn, fqdn, StringComparison.OrdinalIgnoreCase));

    private void LoadSavedTargets(AppSettings settings)
    {
        if (settings.SavedTargets is null || settings.SavedTargets.Count == 0)
        {
            return;
        } // no targets

        // Restore saved Pos.: keep a valid saved position (>=1, unique); everything that
        // is <=0 or collides gets the lowest free one
        bool fixedPos = false;
        // Two passes. First, each saved position that is positive and unused is kept, with the
        // first occurrence winning. Second, every other target takes the lowest free number.
        // Example: positions [2, 2, 0, 5] become [2, 1, 3, 5].
        var used = new HashSet<int>();
        var keep = new HashSet<SavedTarget>();
        foreach (SavedTarget st in settings.SavedTargets)
        {
            if (st.Position > 0 && used.Add(st.Position))
            {
                keep.Add(st);
            }
        }
        foreach (SavedTarget st in settings.SavedTargets)
        {
            if (keep.Contains(st))
            {
                continue;
            }
            int pos = 1;
            while (used.Contains(pos))
            {
                pos++;
            }

            st.Position = pos;
            used.Add(pos);
            fixedPos = true;
        }
        if (fixedPos)
        {
            // Writes back only when a position was reassigned, so a clean list causes no save.
            SettingsManager.Save(settings);
        }

        // Rows are created in ascending Pos. order. A missing host name is derived from the FQDN.
        foreach (SavedTarget t in settings.SavedTargets.OrderBy(t => t.Position))
        {
            string hostName = string.IsNullOrEmpty(t.HostName)
                ? Core.Imaging.VDiskNameBuilder.ExtractHostName(t.Fqdn)
                : t.HostName;
            AddJobInternal(t.Fqdn, hostName, t.StoreName, t.Position);
        }
    }

    /// <summary>Persists the selected store in the saved target (so it survives a restart).</summary>
    private void OnStoreChanged(ImagingJobRow row)
    {
        // Load, change and save run under one lock, so two store changes made at once cannot
        // overwrite each other's saved file. A row with no saved target is not persisted.
        lock (_savedTargetsLock) // atomic load -> change -> save
        {
            AppSettings s = SettingsManager.Load();
            SavedTarget? saved = s.SavedTargets?.FirstOrDefault(t => string.Equals(t.Fqdn, row.TargetFqdn, StringComparison.OrdinalIgnoreCase));
            if (saved is not null)
            {
                saved.StoreName = row.SelectedStore;
                SettingsManager.Save(s);
            }
        }
    }

    /// <summary>
    /// Keep the settings and refresh MT status
    /// </summary>
    public void OnSettingsSaved()
    {
        _settings = SettingsManager.Load();
        // Starts a new status sweep so the reloaded settings, such as the SMB rule mode, take
        // effect.
        RefreshAllMtsAsync();
    }

    /// <summary>
    /// Synchronous: sets every local row to "checking" and dispatches ONE background sweep
    /// for EVBENOR + SMB. Local state change only, no EVBENOR COM call on the UI thread.
    /// </summary>
    private void RefreshAllMtsAsync()
    {
        _settings = SettingsManager.Load();

        var fqdns = new List<string>();
        foreach (ImagingJobRow row in _jobs)
        {
            // Running, batch-locked and empty rows keep their current status and are not checked.
            if (row.Running || row.IsBatchLocked || string.IsNullOrEmpty(row.TargetFqdn))
            {
                continue;
            }

            fqdns.Add(row.TargetFqdn);
            row.SetStatus(L.Get("Imaging_Status_Checking"), PageStyles.Muted);
            row.SetSubStatus(null, PageStyles.Muted); // so an old sub status doesn't linger on the refreshed MT
        }

        // No eligible rows means no background sweep is started.
        if (fqdns.Count == 0)
        {
            return;
        }

        // Fire-and-forget sweep. The targets are checked one after another, and each result
        // reaches its row through Dispatcher.Invoke.
        _ = Task.Run(async () =>
        {
            AppSettings settings = SettingsManager.Load();
            _settings = settings;
            // The first target with a cached IP starts the SMB IP collection without awaiting it.
            // Later Permanent-mode evaluations then await that same cached task.
            bool refreshSmbRuleCache = true;

            foreach (string fqdn in fqdns)
            {
                try
                {
                    // Without a cached IP the target counts as not reachable and goes to the else
                    // branch.
                    bool evbenorOk = _evbenorIpCache.TryGet(fqdn, out string? ip);

                    bool smbReady = false;
                    if (evbenorOk && ip is not null)
                    {
                        if (refreshSmbRuleCache)
                        {
                            CollectSmbRemoteIpsAsync();
                            refreshSmbRuleCache = false;
                        }

                        (bool ready, bool onlineSmbClosed, string? note, HelpTopic topic) = await EvaluateMtReadinessAsync(fqdn, ip, _refreshLifetimeCts.Token);
                        smbReady = ready;
                        Dispatcher.Invoke(() => ApplyReadinessToRow(fqdn, ready, onlineSmbClosed, note, topic));
                        continue;
                    }
                    else
                    {
                        // A specific troubleshooting topic from `_evbenor` wins. Otherwise the
                        // not-online topic depends on whether ActiveEvbenorOnly is set and the
                        // target is connected.
                        bool active = settings.ActiveEvbenorOnly && _evbenor.IsConnected(fqdn);
                        HelpTopic topic = _evbenor.GetTroubleshootingTopic(fqdn) ?? AdJoinChecks.TopicIfNotOnline(fqdn,
                                          active ? EvbenorNotOnlineKind.ActiveVersion : EvbenorNotOnlineKind.EvbenorTarget);
                        Dispatcher.Invoke(() => ApplyReadinessToRow(fqdn, smbReady, false, null, topic));
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "MT refresh failed for {Fqdn}", fqdn);
                    // A failure marks only this target as not ready with the WinRmNotConfigured
                    // topic. The loop continues with the next FQDN.
                    Dispatcher.Invoke(() => ApplyReadinessToRow(fqdn, false, false, null, HelpTopic.WinRmNotConfigured));
                }
            }
        });
    }

    private void ApplyReadinessToRow(string fqdn, bool ready, bool onlineSmbClosed, string? note, HelpTopic topic)
    {
        // The row may have been removed since the sweep began. A late result for it is dropped.
        ImagingJobRow? row = FindRowByFqdn(fqdn);
        if (row is null)
        {
            return;
        }

        if (ready)
        {
            row.SetStatus(L.Get("Imaging_Status_Ready"), PageStyles.Ok);
            row.SetSubStatus(note, PageStyles.Muted);
            // Removing the FQDN lets a later outage raise a new notification.
            _notifiedUnreachable.Remove(fqdn); // reachable again - allow a future re-notification
            return;
        }

        if (onlineSmbClosed)
        {
            row.SetStatus(L.Get("Imaging_Status_OnlineSmbClosed"), PageStyles.Warning);
            row.SetSubStatus(null, PageStyles.Muted);
            // `_notifiedUnreachable.Add` returns false for an FQDN already notified, so each
            // target raises at most one notification until it is ready again.
            if (topic != HelpTopic.None && _notifiedUnreachable.Add(fqdn))
            {
                NotificationCenter.Add(topic, NotificationSeverity.Action, fqdn);
            }
        }
        else
        {
            // Offline or no IP: the row shows the waiting state.
            row.SetStatus(L.Get("Imaging_Status_Waiting"), PageStyles.Warning);
            row.SetSubStatus(null, PageStyles.Muted);
            if (topic != HelpTopic.None && _notifiedUnreachable.Add(fqdn))
            {
                NotificationCenter.Add(topic, NotificationSeverity.Action, fqdn);
            }
        }
    }

    /// <summary>
    /// SMB remote IPs for the firewall rule - cached for 60 seconds, one collection in flight at a time.
    /// A faulted collection is started again.
    /// </summary>
    private Task<(HashSet<string> Ips, List<string> RemoteFiltered)> CollectSmbRemoteIpsAsync()
    {
        lock (_smbIpLock)
        {
            // A new collection starts when there is none, when the last one faulted or was
            // cancelled, or when it finished and was started more than 60 s ago. A running task is
            // never replaced, so concurrent callers share it. Example: started at t=0, done at
            // t=5, called at t=61 starts a new one.
            bool stale = _smbIpTask is null
                         || (_smbIpTask.IsCompleted && !_smbIpTask.IsCompletedSuccessfully)
                         || (_smbIpTask.IsCompleted && DateTime.UtcNow - _smbIpTaskUtc > TimeSpan.FromSeconds(60));
            if (stale)
            {
                _smbIpTaskUtc = DateTime.UtcNow;
                _smbIpTask = CollectSmbRemoteIpsCoreAsync();
            }
            return _smbIpTask;
        }
    }

    private async Task<(HashSet<string> Ips, List<string> RemoteFiltered)> CollectSmbRemoteIpsCoreAsync()
    {
        // The case-insensitive set removes duplicates between local addresses and server
        // addresses.
        var ipSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Local host addresses. A DNS failure is logged and the server list is still
            // collected.
            foreach (IPAddress ip in Dns.GetHostAddresses(Environment.MachineName))
            {
                ipSet.Add(ip.ToString());
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning("SMB-Regel-IPs: lokale Adressen nicht ermittelbar: {Msg}", ex.Message);
        }

        try
        {
            // Blank server IPs are skipped. If the server list fails, the rule covers only the
            // local addresses.
            foreach (EvbenorServer server in await _evbenor.GetServersAsync())
            {
                foreach (string ip in server.Ips)
                {
                    if (!string.IsNullOrWhiteSpace(ip))
                    {
                        ipSet.Add(ip);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning("SMB-Regel-IPs: EVBENOR-Server-Liste nicht ermittelbar, Regel deckt nur den lokalen Host ab: {Msg}", ex.Message);
        }

        // Reserved/internal addresses never reach the firewall script.
        return (ipSet, RemoteAddressFilter.Filter(ipSet));
    }

    /// <summary>SMB readiness of a EVBENOR-reachable target per the firewall-rule mode.
    /// Ready = SMB open -> install. OnlineSmbClosed = online, port 445 closed -> rule-mode
    /// handling (create / temporary / offer). Else -> keep polling.</summary>
    private async Task<(bool Ready, bool OnlineSmbClosed, string? Note, HelpTopic Topic)> EvaluateMtReadinessAsync(
        string fqdn, string ipv4, CancellationToken ct = default)
    {
        // Each evaluation uses its own checker, which is also used for the port recheck after the
        // rule is created.
        var r = new ReachabilityChecker();
        var readiness = await r.CheckReadinessAsync(fqdn, ipv4, ct);

        // Tuple fields are checked in order: the Ready flag means ready, a false Responding flag
        // means offline, and everything else goes to the rule-mode handling below.
        if (readiness.Ready)
        {
            return (true, false, null, HelpTopic.None);
        }

        if (!readiness.Responding)
        {
            return (false, false, null, HelpTopic.WinRmNotConfigured); // offline / join missing
        }

        // Port 445 is closed - rule-mode handling
        SmbFirewallRuleMode mode = _settings.SmbFirewallRule;
        switch (mode)
        {
            case SmbFirewallRuleMode.Disabled:
                return (false, true, L.Get("Imaging_Sub_SmbDisabled"),
                    HelpTopic.SmbBlocked);
            case SmbFirewallRuleMode.Temporary:
                // Temporary mode reports ready with a note, without checking the port again here.
                return (true, false, L.Get("Imaging_Sub_SmbTempOpen"),
                    HelpTopic.None);
            case SmbFirewallRuleMode.Permanent:
                // Awaits the shared cached collection, and only its filtered list is sent to the
                // remote rule.
                var (_, remoteFilteredIps) = await CollectSmbRemoteIpsAsync();
                Serilog.Log.Debug("[{Fqdn}] Perm readiness: SMB closed, creating/updating rule ({Count} IPs)", fqdn, remoteFilteredIps.Count);
                (bool createOk, string createDetail) = await EvbenorService.ApplyPermanentSmbRuleAsync(fqdn,
                    _settings.ImagingUser, _settings.ImagingPassword, remoteFilteredIps);
                Serilog.Log.Debug("[{Fqdn}] Perm rule creation: ruleOk={Ok} detail={Detail}", fqdn, createOk, createDetail);
                if (!createOk)
                {
                    return (false, true, string.Format(L.Get("Imaging_Sub_SmbRuleFailed"), createDetail),
                        HelpTopic.SmbBlocked);
                }
                // Rule in place - recheck the port.
                bool afterRule = await r.CheckPortAsync(ipv4, 445, ct);
                Serilog.Log.Debug("[{Fqdn}] SMB after rule creation: {Ok}", fqdn, afterRule);
                return afterRule
                    ? (true, false, null, HelpTopic.None)
                    : (false, true, L.Get("Imaging_Sub_SmbStillClosed"), HelpTopic.SmbBlocked);
            default:
                // Any other mode value is reported as online with SMB closed and carries no note.
                return (false, true, null, HelpTopic.SmbBlocked);
        }
    }

    private async Task LoadEvbenorDataAsync()
    {
        try
        {
            _settings = SettingsManager.Load();

            // Initialisation and the store query run before switching to the UI thread. The map,
            // the rows and the sweep are then set up in one dispatcher call.
            await _evbenor.InitializeAsync();
            List<EvbenorStore> stores = await _evbenor.GetStoresAsync();

            Dispatcher.Invoke(() =>
            {
                // The store map is filled before `LoadSavedTargets` creates rows, and the sweep
                // starts only after the rows exist.
                _storeMap.Clear();
                foreach (EvbenorStore s in stores)
                {
                    _storeMap[s.StoreName] = s;
                }

                if (_evbenor.IsDevMode)
                {
                    Log(string.Format(L.Get("Log_EvbenorDevMode"), stores.Count));
                }
                else
                {
                    Log(string.Format(L.Get("Log_EvbenorConnected"), stores.Count));
                }

                // Load saved targets
                LoadSavedTargets(_settings);
                RefreshAllMtsAsync();
            });
        }
        catch (Exception ex)
        {
            // On failure only a log line is written, so no saved targets are restored.
            Dispatcher.Invoke(() => Log(string.Format(L.Get("Imaging_Log_EvbenorLoadError"), ex.Message)));
        }
    }

    /// <summary>
    /// Reloads EVBENOR stores and reassigns each row's saved store.
    /// </summary>
    private async Task ReloadEvbenorStoresAsync()
    {
        try
        {
            await _evbenor.InitializeAsync();
            List<EvbenorStore> stores = await _evbenor.GetStoresAsync();
            // Settings are read fresh, so each row gets the store last saved for it. A row with no
            // saved entry passes null to `RefreshStores`.
            AppSettings settings = SettingsManager.Load();

            Dispatcher.Invoke(() =>
            {
                _storeMap.Clear();
                foreach (EvbenorStore s in stores)
                {
                    _storeMap[s.StoreName] = s;
                }

                if (_evbenor.IsDevMode)
                {
                    Log(string.Format(L.Get("Log_EvbenorDevMode"), stores.Count));
                }
                else
                {
                    Log(string.Format(L.Get("Log_EvbenorConnected"), stores.Count));
                }

                // Assign the selected store per row from settings.json
                foreach (ImagingJobRow row in _jobs)
                {
                    string? storeName = settings.SavedTargets?.FirstOrDefault(t => string.Equals(t.Fqdn, row.TargetFqdn, StringComparison.OrdinalIgnoreCase))?.StoreName;
                    row.RefreshStores(storeName);
                }
            });
        }
        catch (Exception ex)
        {
            Dispatcher.Invoke(() => Log(string.Format(L.Get("Imaging_Log_EvbenorLoadError"), ex.Message)));
        }
    }

    private async void AdSearch_Click(object sender, RoutedEventArgs e)
    {
        string term = _txtAdSearch.Text.Trim();
        // Terms shorter than two characters show the same no-results message, and no search is
        // run.
        if (term.Length < 2)
        {
            _lblError.Text = L.Get("Imaging_Error_NoAdResults");
            _lblError.Visibility = Visibility.Visible;
            return;
        }

        _lblError.Visibility = Visibility.Collapsed;
        // The directory search runs off the UI thread. The await resumes on the UI thread, so the
        // list can be updated directly.
        IReadOnlyList<Core.AD.AdComputer> results = await Task.Run(() => Core.AD.AdComputerSearch.Search(term));

        _lstAdResults.Items.Clear();
        if (results.Count == 0)
        {
            _lblError.Text = L.Get("Imaging_Error_NoAdResults");
            _lblError.Visibility = Visibility.Visible;
            return;
        }

        foreach (Core.AD.AdComputer c in results)
        {
            // Items show "host  fqdn  [ou]", with the OU part left out when it is null. Tag keeps
            // the AdComputer object with the item.
            var item = new ListBoxItem
            {
                Content = c.HostName + "  " + c.Fqdn + (c.Ou != null ? "  [" + c.Ou + "]" : ""),
                Tag = c,
                Foreground = Res("OnBackgroundBrush"),
                Padding = new Thickness(8, 6, 8, 6),
            };
            _lstAdResults.Items.Add(item);
        }
        // The popup opens only when at least one result was found.
        _popupAdResults.IsOpen = true;
    }
}
