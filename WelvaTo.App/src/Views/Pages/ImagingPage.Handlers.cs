/*
 * Manages the imaging page's job list and its start actions. Targets picked from directory search
 * are saved in settings with a persistent position. They are shown as rows sorted by that position
 * and checked for readiness in the background. A single start or a 'Start all' batch first passes
 * a license gate, validation and an optional parallel-load confirmation. It then places jobs on
 * EVBENOR servers through the load tracker, registers them on the progress board and with the
 * feedback listener, and tracks volume free-space budgets. Each start path gives back what it
 * reserved in a finally block: tracked load, budgets, active targets, batch locks and cancellation
 * sources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Serilog;
using WelvaTo.Core;
using WelvaTo.Core.AD;
using WelvaTo.Core.Help;
using WelvaTo.Core.Imaging;
using WelvaTo.Core.EVBENOR;
using WelvaTo.Licensing;
using WelvaTo.App.Services;

namespace WelvaTo.App.Views.Pages
{
    public sealed partial class ImagingPage : Page
    {
        /// <summary>
        /// Turns a directory search hit into a job row. It closes the search popup and rejects an
        /// FQDN already in saved settings, compared case-insensitively. It then persists the
        /// target, adds its row, and runs a readiness check off the UI thread whose result is
        /// written back to the row.
        /// </summary>
        private void AddJobFromAdComputer(AdComputer ac)
        {
            _popupAdResults.IsOpen = false;
            _txtAdSearch.Text = "";
            _lblError.Visibility = Visibility.Collapsed;

            // Rows need the store map to build their store choices, so nothing is added until
            // stores have loaded. The error label stays visible until the next add clears it.
            if (_storeMap.Count == 0)
            {
                _lblError.Text = L.Get("Imaging_Error_StoresNotLoaded");
                _lblError.Visibility = Visibility.Visible;
                return;
            }

            // Settings are loaded fresh here rather than taken from _settings, so a target saved
            // since the page loaded is still caught as a duplicate.
            var current = SettingsManager.Load();
            bool alreadyExists = current.SavedTargets?.Any(s =>
                string.Equals(s.Fqdn, ac.Fqdn, StringComparison.OrdinalIgnoreCase)) == true;

            if (alreadyExists)
            {
                ForgeDialog.Show(
                    string.Format(L.Get("Imaging_Dlg_DupTarget_Msg"), ac.Fqdn),
                    L.Get("Imaging_Dlg_DupTarget_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // A null fallback store becomes an empty name. AddJobInternal then falls back again to
            // _settings.FallbackStoreName.
            var storeName = current.FallbackStoreName ?? "";

            // New targets are placed at the end of the list (persistent position).
            int newPos = UpsertSavedTarget(ac.Fqdn, ac.HostName, storeName);

            AddJobInternal(ac.Fqdn, ac.HostName, storeName, newPos);

            // Show running check in the row
            var row = FindRowByFqdn(ac.Fqdn);
            if (row != null)
            {
                row.SetStatus(L.Get("Imaging_Status_Checking"), PageStyles.Muted);
            }

            // Fire-and-forget: DNS resolution and the readiness probe run on the thread pool so
            // the UI stays responsive. When IPv4 resolution yields null, the FQDN itself is passed
            // as the address.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                var ip = HostnameResolver.ResolveIPv4(ac.Fqdn) ?? ac.Fqdn;
                var check = await EvaluateMtReadinessAsync(
                    ac.Fqdn, ip, CancellationToken.None);

                // Row updates must run on the UI thread, so the result is marshalled back through
                // the Dispatcher. The row is looked up by FQDN there instead of being held by
                // reference.
                await Dispatcher.InvokeAsync(() =>
                {
                    ApplyReadinessToRow(ac.Fqdn, check.Ready, check.OnlineSmbClosed,
                        check.Note, check.Topic);
                });
            });
        }

        /// <summary>
        /// Removes a row after confirmation. The order is UI first (job list, panel, list state),
        /// then the persisted saved target, then the readiness cache entry. A later re-add of the
        /// same FQDN therefore starts with a fresh check.
        /// </summary>
        private void RemoveJob(ImagingJobRow row)
        {
            var fqdn = row.TargetFqdn;

            // A job may never be removed while it is imaging or in a running 'Start all' batch
            if (row.Running || row.IsBatchLocked)
            {
                ForgeDialog.Show(
                    string.Format(L.Get("Imaging_Dlg_RemoveMT_RunningMsg"), fqdn),
                    L.Get("Dlg_RemoveMT_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var r = ForgeDialog.Show(
                string.Format(L.Get("Imaging_Dlg_RemoveMT_Msg"), fqdn),
                L.Get("Dlg_RemoveMT_Title"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (r != MessageBoxResult.Yes) return;

            // _jobs and the panel children are kept in step. A row whose RowBorder was never built
            // is removed only from the list.
            _jobs.Remove(row);
            if (row.RowBorder != null)
            {
                _jobPanel.Children.Remove(row.RowBorder);
            }
            UpdateListState();

            RemoveSavedTarget(fqdn);

            // Invalidate the MT readiness cache on MT removal
            MtReachabilityCache.Remove(fqdn);
        }

        /// <summary>
        /// Creates or refreshes the saved target for an FQDN inside _savedTargetsLock, so
        /// concurrent load-modify-save cycles in this process cannot interleave. An existing entry
        /// keeps its position; only a missing position (zero or less) is replaced by the next free
        /// one. Returns the position used, which becomes the row's sort key.
        /// </summary>
        private static int UpsertSavedTarget(string fqdn, string hostName, string storeName)
        {
            lock (_savedTargetsLock)
            {
                var cur = SettingsManager.Load();
                cur.SavedTargets ??= new List<SavedTarget>();

                var existing = cur.SavedTargets.FirstOrDefault(t =>
                    string.Equals(t.Fqdn, fqdn, StringComparison.OrdinalIgnoreCase));

                int pos;
                if (existing != null)
                {
                    existing.HostName = hostName;
                    existing.StoreName = storeName;
                    existing.LastUsed = DateTime.UtcNow;
                    if (existing.Position <= 0)
                        existing.Position = NextFreePosition(cur.SavedTargets);
                    pos = existing.Position;
                }
                else
                {
                    pos = NextFreePosition(cur.SavedTargets);
                    cur.SavedTargets.Add(new SavedTarget
                    {
                        Fqdn = fqdn,
                        HostName = hostName,
                        StoreName = storeName,
                        LastUsed = DateTime.UtcNow,
                        Position = pos
                    });
                }

                // Positions above 9 are still saved and returned. Only a warning is logged,
                // because position-based script filters address targets by a single digit.
                if (pos > 9)
                    Serilog.Log.Warning("SavedTarget {Fqdn}: position {Pos} exceeds the %MT<digit>% filter range (1-9) - position-based script filters cannot address this target", fqdn, pos);

                SettingsManager.Save(cur);
                return pos;
            }
        }

        /// <summary>
        /// Returns the smallest positive position not yet taken, so gaps left by removed targets
        /// are reused first. Example: positions 1, 2, 4 plus an entry at 0 give used = {1, 2, 4},
        /// and the loop stops at 3. An empty list gives 1.
        /// </summary>
        private static int NextFreePosition(List<SavedTarget> targets)
        {
            var used = new HashSet<int>(targets.Where(t => t.Position > 0).Select(t => t.Position));
            int pos = 1;
            while (used.Contains(pos)) pos++;
            return pos;
        }

        /// <summary>
        /// Deletes every saved entry matching the FQDN case-insensitively. Settings are saved only
        /// when something was actually removed, so removing an unsaved target does not rewrite
        /// them.
        /// </summary>
        private static void RemoveSavedTarget(string fqdn)
        {
            lock (_savedTargetsLock)
            {
                var cur = SettingsManager.Load();
                if (cur.SavedTargets == null) return;
                if (cur.SavedTargets.RemoveAll(t =>
                    string.Equals(t.Fqdn, fqdn, StringComparison.OrdinalIgnoreCase)) > 0)
                {
                    SettingsManager.Save(cur);
                }
            }
        }

        /// <summary>
        /// Builds a job row wired to this page's remove, start and cancel handlers and to its store
        /// and selection events. It then inserts the row so rows stay sorted by position.
        /// </summary>
        private void AddJobInternal(string fqdn, string hostName, string preferredStore, int position)
        {
            // An empty preferred store falls back to the page's current settings.
            var store = string.IsNullOrEmpty(preferredStore) ? _settings.FallbackStoreName : preferredStore;

            var row = new ImagingJobRow(_storeMap, store, RemoveJob, StartSingleJob, OnJobCancel);
            row.HostName = hostName;
            row.StoreChanged += OnStoreChanged;
            row.SelectionChanged += OnRowSelectionChanged;
            var uiRow = row.BuildRow();

            row.FqdnBox.Text = fqdn;
            row.SetPosition(position);

            // Insert the row at the position in position order
            var ins = _jobs.FindIndex(j => j.Position > position);
            // ins is the first row with a larger position, so equal positions go after the
            // existing ones. Example: rows at 1, 3, 5 and a new row at 4 give ins = 2, before the
            // row at 5; a new row at 7 finds none (-1) and is appended. The same index is used for
            // _jobs and the panel, which relies on both holding the same rows in the same order.
            if (ins < 0)
            {
                _jobs.Add(row);
                _jobPanel.Children.Add(uiRow);
            }
            else
            {
                _jobs.Insert(ins, row);
                _jobPanel.Children.Insert(ins, uiRow);
            }

            UpdateListState();
        }

        // License gate for imaging. An invalid license blocks both single and batch imaging,
        // and a per-farm (G) binding additionally requires the farm GUID to match the locally
        // detected EVBENOR farm. Without a valid license the trial page is offered.
        private async System.Threading.Tasks.Task<bool> LicenseAllowsImagingAsync()
        {
            var licenses = new LicenseManager();
            var info = licenses.GetCurrentLicense();
            // Both checks must pass: the stored license must be valid, and the startup activation
            // check must report no error.
            if (!info.IsValid || licenses.CheckStartup() != ActivationError.None)
            {
                Log(L.Get("Log_LicenseRequired"));
                // Answering Yes only opens the trial page; imaging is still refused for this
                // click.
                if (ForgeDialog.Show(
                        L.Get("License_Gate_Imaging"),
                        L.Get("License_Block_Title"),
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    LicensePage.OpenUrl(LicensePage.TrialUrl);
                }
                return false;
            }

            if (info.Binding == "G")
            {
                // Only farm-bound licenses query the farm. Any other binding is allowed once the
                // validity checks have passed.
                var farm = await _evbenor.GetFarmInfoAsync(false);
                if (farm == null)
                {
                    Log(L.Get("Log_LicenseFarmUnknown"));
                    ForgeDialog.Show(
                        L.Get("License_Gate_FarmUnknown"),
                        L.Get("License_Block_Title"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return false;
                }
                // The GUID comparison is case-insensitive. A missing license farm GUID is shown as
                // '-' in the message.
                if (!string.Equals(info.FarmGuid, farm.FarmGuid, StringComparison.OrdinalIgnoreCase))
                {
                    Log(L.Get("Log_LicenseWrongFarm"));
                    ForgeDialog.Show(
                        string.Format(L.Get("License_Gate_WrongFarmFmt"), farm.FarmName, info.FarmGuid ?? "-"),
                        L.Get("License_Block_Title"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Starts one row's imaging and is handed to each row as its start callback. Early exits
        /// only log, set status or notify, and nothing is acquired before the try block. The order
        /// is: license, batch lock and Running checks, validation, settings reload, credential
        /// gate, store resolution, optional parallel-load confirmation, then a second Running check
        /// before the flag is set.
        /// </summary>
        private async void StartSingleJob(ImagingJobRow job)
        {
            if (!await LicenseAllowsImagingAsync()) return;

            // A batch-locked row belongs to a running batch; the refusal is only logged, with no
            // dialog.
            if (job.IsBatchLocked)
            {
                Log($"[{job.TargetFqdn}] Part of a running 'Start all' batch - single start is blocked until its job finishes.");
                return;
            }
            if (job.Running) return;

            // Validation errors are logged and shown on the row, and the job never reaches
            // placement.
            var error = job.Validate();
            if (error != null)
            {
                Log(string.Format(L.Get("Imaging_Log_GenericError"), error));
                job.SetStatus(L.Get("Imaging_Status_Error"), PageStyles.Error);
                return;
            }

            // Read the latest settings at click time
            _settings = SettingsManager.Load();

            // Gate at 'Start': the imaging account must be configured.
            if (string.IsNullOrWhiteSpace(_settings.ImagingUser))
            {
                Log(L.Get("Log_ImagingUserMissing"));
                NotificationCenter.Add(
                    WelvaTo.Core.Help.HelpTopic.CredentialsMissing,
                    NotificationSeverity.Error,
                    "");
                return;
            }

            // The disk name is refreshed and rebuilt at click time rather than reused from when
            // the row was created.
            job.RefreshDiskName();
            job.DiskName = job.BuildDiskName();

            // When the selected store is no longer in the map, job.Store keeps its previous value.
            if (_storeMap.TryGetValue(job.SelectedStore, out var ps))
            {
                job.Store = ps;
            }

            // Takes the larger of registered active targets and rows marked Running, since the two
            // are updated at different moments. The confirmation is asked for the load including
            // this job. Example: 2 active targets and 3 running rows ask about 4 parallel jobs.
            var snapshotActive = Math.Max(_activeTargets.Count, _jobs.Count(j => j.Running));
            if (HasRunningJobs && !await ConfirmParallelLoadAsync(snapshotActive + 1))
            {
                return;
            }

            // Re-check after async load prediction so a second click cannot start a duplicate image run.
            if (job.Running || job.IsBatchLocked)
            {
                return;
            }

            // Guard flag set synchronously on the UI thread: prevents the same job from being started twice.
            job.Running = true;
            job.IsAborting = false;
            job.JobId = Guid.NewGuid();

            // The token source is stored on the row so other handlers can reach it while the job
            // runs. The finally block disposes it and clears the reference.
            var cts = new CancellationTokenSource();
            job.Cts = cts;

            // These flags record what was actually acquired inside the worker task, so the finally
            // block releases only those. They are set on a thread-pool thread and read after the
            // await completes.
            bool listenerOk = false;
            bool singleBudgetSet = false;
            bool singleLoadTracked = false;
            string singleVolumeKey = "";

            try
            {
                job.SetStatus(L.Get("Imaging_Status_PreFlight"), PageStyles.Primary);
                Log($"[{job.TargetFqdn}] {L.Get("Log_SinglePlayPreparing")}");

                await Task.Run(async () =>
                {
                    // Placement sets ImagingTargetEvbenor and SlotOnTarget, which the progress
                    // board assignment below reads.
                    singleLoadTracked = await PlaceSingleJobAsync(job);

                    // Hand the job to the progress board
                    _progressBoard.Assign(
                        job.JobId,
                        job.ImagingTargetEvbenor,
                        job.SlotOnTarget,
                        job.Store?.StoreName ?? "");

                    Log(string.Format(L.Get("Log_StartingImaging"), job.TargetFqdn));
                    // The listener result is checked only after the worker task finishes. By then
                    // placement, the board entry and the budget have already been taken, and the
                    // finally block returns them.
                    listenerOk = await EnsureFeedbackListenerAsync();

                    // Volume batch budget: begin tracking free space of the store's volume
                    var budgetVolumeKey = TryBeginVolumeBudget(job.Store);
                    if (budgetVolumeKey != null)
                    {
                        singleVolumeKey = budgetVolumeKey;
                        singleBudgetSet = true;
                    }
                });

                // Returning here still runs the finally block.
                if (!listenerOk)
                {
                    job.SetStatus(L.Get("Imaging_Status_SecureChannelFailed"), PageStyles.Error);
                    return;
                }

                // Duplicate prevention: register the running target
                AddActiveTarget(job.TargetFqdn);
                // The active target is registered only after the listener is up and just before
                // imaging starts. It is removed again in finally.
                await Task.Run(() => RunImagingJobAsync(job, cts.Token));
            }
            finally
            {
                // Cleanup mirrors acquisition. Load is released only if placement tracked it (a
                // shared UNC placement does not), and the budget only if one began. Running is
                // cleared last, so the row cannot be restarted while cleanup is still in progress.
                // The feedback port update is not awaited.
                if (singleLoadTracked)
                {
                    _loadTracker.Release(job.ImagingTargetEvbenor, job.EstimatedUsedBytes);
                }
                _progressBoard.Remove(job.JobId);
                RemoveActiveTarget(job.TargetFqdn);

                // Return the volume budget
                if (singleBudgetSet)
                {
                    VolumeBatchBudget.Instance.EndBatch(singleVolumeKey);
                }

                cts.Dispose();
                job.Cts = null;
                job.IsAborting = false;
                job.Running = false;

                _ = ApplyFeedbackPortAsync();
            }
        }

        /// <summary>
        /// Starts every selected row that is neither running nor batch-locked as one batch. Rows
        /// failing validation are marked with the error and left out. The rest are locked, routed
        /// together across the farm, and run in parallel under one cancellation token registered in
        /// _batchCtsList.
        /// </summary>
        private async void StartAll_Click(object sender, RoutedEventArgs e)
        {
            if (!await LicenseAllowsImagingAsync()) return;

            _settings = SettingsManager.Load();

            // A missing imaging account is only logged for a batch start; the batch proceeds.
            if (string.IsNullOrWhiteSpace(_settings.ImagingUser))
            {
                Log(L.Get("Log_NoImagingUserHint"));
            }

            var validJobs = new List<ImagingJobRow>();
            foreach (var job in _jobs)
            {
                if (job.IsSelected && !job.Running && !job.IsBatchLocked)
                {
                    var error = job.Validate();
                    if (error != null)
                    {
                        job.SetStatus(L.Get("Imaging_Status_Error") + ": " + error, PageStyles.Error);
                    }
                    else
                    {
                        job.DiskName = job.BuildDiskName(); // Final check before start
                        if (_storeMap.TryGetValue(job.SelectedStore, out var ps))
                        {
                            job.Store = ps;
                        }
                        validJobs.Add(job);
                    }
                }
            }

            if (validJobs.Count == 0) return;

            // The confirmation threshold counts all parallel work. One job with nothing running
            // skips the dialog, while one job plus one running job (1 + 1 = 2) asks.
            var batchActive = Math.Max(_activeTargets.Count, _jobs.Count(j => j.Running));
            if (validJobs.Count + batchActive >= 2 && !await ConfirmParallelLoadAsync(validJobs.Count + batchActive))
            {
                return;
            }

            // Final guard: a row that became Running/locked during the MT readiness check
            // or while the confirmation dialog was open must not be part of the batch.
            validJobs.RemoveAll(r => r.Running || r.IsBatchLocked);
            if (validJobs.Count == 0) return;

            // The locked set is fixed here, so finally unlocks exactly these rows whatever later
            // happens to validJobs.
            var lockedRows = new HashSet<ImagingJobRow>(validJobs);

            var batchCts = new CancellationTokenSource();
            var batchToken = batchCts.Token;
            bool listenerOk = false;
            var batchBudgetKeys = new List<string>();
            bool routingDone = false; // Fixed targets reserved at load tracking
            bool jobLoopStarted = false; // Jobs release their own load after this point

            try
            {
                // The batch counter and the row locks are set before any await, so other starts
                // see the batch at once. The finally block reverses each of them.
                _activeBatches++;
                lock (_batchCtsLock)
                {
                    _batchCtsList.Add(batchCts);
                }
                // Freeze the scope selection for the whole batch
                foreach (var job in validJobs) job.SetBatchLock(true);
                RefreshRunState();

                Log(string.Format(L.Get("Log_StartingJobs"), validJobs.Count));

                // Refresh disk names (timestamp included) before the batch starts
                foreach (var job in validJobs)
                {
                    job.RefreshDiskName();
                }

                Log(L.Get("Log_DeterminingDistribution"));

                foreach (var job in validJobs)
                {
                    job.SetStatus(L.Get("Imaging_Status_Routing"), PageStyles.Primary);
                }

                var prepSw = System.Diagnostics.Stopwatch.StartNew();

                // Routing, board setup, listener start and budget registration run off the UI
                // thread. The result reports whether the batch token was cancelled during this
                // preparation.
                var prepAborted = await Task.Run(async () =>
                {
                    var routeFarmCache = _evbenor.CreateFarmCache();
                    await AssignImagingRoutingAsync(validJobs, routeFarmCache);
                    // Set as soon as routing returns, because routing may already have reserved
                    // load that finally must release if the jobs never run.
                    routingDone = true;

                    // Initialize progress board from routing decisions
                    foreach (var job in validJobs)
                    {
                        _progressBoard.Assign(
                            job.JobId,
                            job.ImagingTargetEvbenor,
                            job.SlotOnTarget,
                            job.Store?.StoreName ?? "");
                    }

                    listenerOk = await EnsureFeedbackListenerAsync();
                    // Volume budgets are registered only when the feedback listener is up.
                    if (listenerOk)
                    {
                        batchBudgetKeys = RegisterVolumeBudgets(validJobs);
                    }

                    return AbortBatchIfRequested(batchToken, validJobs);
                }, CancellationToken.None);

                Serilog.Log.Debug("Batch prep off-UI: {Jobs} jobs in {Ms} ms (aborted={Aborted})",
                    validJobs.Count, prepSw.ElapsedMilliseconds, prepAborted);

                // An early abort returns before jobLoopStarted is set, so finally releases the
                // load reserved by routing.
                if (prepAborted) return;

                jobLoopStarted = true;
                // From here each job releases its own load, so finally skips the routing release.
                // All jobs run concurrently, and the batch waits for every one of them.
                await Task.WhenAll(validJobs.Select(job => RunBatchJobAsync(job, batchToken)).ToList());

                Log(L.Get("Log_AllJobsDone"));
            }
            finally
            {
                // Return the batch budgets (not every single job)
                foreach (var key in batchBudgetKeys)
                    VolumeBatchBudget.Instance.EndBatch(key);

                // Routing has already reserved load on the tracker, but no job has run yet, so
                // nothing else will release it; shared UNC jobs reserved no load and are skipped
                // here.
                if (routingDone && !jobLoopStarted)
                {
                    foreach (var job in validJobs)
                    {
                        if (!job.StoreIsSharedUnc)
                        {
                            _loadTracker.Release(job.ImagingTargetEvbenor, job.EstimatedUsedBytes);
                        }
                    }
                }

                lock (_batchCtsLock) { _batchCtsList.Remove(batchCts); }
                batchCts.Dispose();

                _activeBatches--;

                // Unfreeze the scope selections and recompute the whole-run state
                foreach (var job in lockedRows) job.SetBatchLock(false);
                // Run state is recomputed only after the counter is decremented and the rows are
                // unlocked, so it reflects that this batch has ended.
                RefreshRunState();

                _ = ApplyFeedbackPortAsync();
            }
        }

        // Volume budget: returns the volume key if budget was set, otherwise null
        private static string? TryBeginVolumeBudget(EvbenorStore? store)
        {
            // Three cases return null before any budget begins: no volume key, a store that is not
            // a local volume (including a null store), and a path too short for a drive prefix.
            var volKey = VolumeBatchBudget.ResolveVolumeKey(store);
            if (string.IsNullOrEmpty(volKey)) return null;

            if (store?.IsLocalVolume != true)
            {
                Serilog.Log.Debug("Batch budget: NAS volume, no budget check: {Vol}", volKey);
                return null;
            }

            try
            {
                var p = store?.Path ?? "";
                // The first two characters serve as the drive, e.g. 'D:\Images' gives 'D:'. The
                // logged GB value divides by 1,073,741,824, so 53,687,091,200 free bytes show as
                // 50.0.
                var drvId = p.Length >= 2 ? p.Substring(0, 2) : "";
                if (string.IsNullOrEmpty(drvId)) return null;

                var freeBytes = new DriveInfo(drvId).AvailableFreeSpace;
                VolumeBatchBudget.Instance.BeginBatch(volKey, freeBytes);
                Serilog.Log.Debug("Batch budget: volume {Vol} -> {Free:F1} GB free", volKey, freeBytes / 1_073_741_824.0);
                return volKey;
            }
            catch (Exception dex)
            {
                Serilog.Log.Warning("Batch budget: DriveInfo volume {Vol} failed: {Err}", volKey, dex.Message);
                return null;
            }
        }

        // Abort check right before the jobs start
        private bool AbortBatchIfRequested(CancellationToken batchToken, List<ImagingJobRow> validJobs)
        {
            if (!batchToken.IsCancellationRequested)
                return false;

            Log(L.Get("Log_BatchAbortedBeforeStart"));
            foreach (var job in validJobs)
            {
                job.SetStatus(L.Get("Imaging_Status_Ready"), PageStyles.Ok);
            }
            return true;
        }

        // Single-Play placement: picks the EVBENOR server that images the job
        private async Task<bool> PlaceSingleJobAsync(ImagingJobRow job) // returns true = load was tracked, caller must Release
        {
            var host = Environment.MachineName;

            // UNC targets are backed by a share that every EVBENOR reads - placement on the
            // local host is always correct
            job.StoreIsSharedUnc = IsSharedUncStore(job.Store);
            // Slot 0 and a false result mean no load is reserved, so the caller never releases
            // anything for this job.
            if (job.StoreIsSharedUnc)
            {
                job.ImagingTargetEvbenor = host;
                job.SlotOnTarget = 0;
                return false;
            }

            // Without sync to all servers the job is imaged on the local host
            if (!job.SyncToAllServers)
            {
                job.ImagingTargetEvbenor = host;
                job.SlotOnTarget = _loadTracker.AssignFixedTarget(host, job.EstimatedUsedBytes);
                return true;
            }

            List<string> remotes;
            try
            {
                    // Server names are cut to their first DNS label, e.g. 'srv2.example.local'
                    // becomes 'srv2'. The host itself is dropped, so remotes holds only other
                    // machines.
                    var fi = await Task.Run(() => EvbenorDataCache.Get(false));
                    remotes = fi.Servers
                        .Select(s => (s.ServerName ?? "").Split('.')[0])
                        .Where(s => !s.Equals(host, StringComparison.OrdinalIgnoreCase))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
            }
            catch (Exception listEx)
            {
                Serilog.Log.Warning(listEx, "Single-Play: server list unavailable - imaging on host");
                job.ImagingTargetEvbenor = host;
                job.SlotOnTarget = _loadTracker.AssignFixedTarget(host, job.EstimatedUsedBytes);
                return true;
            }

            var (user, pwd) = _settings.GetStoreCredentials();
            var targetStoreName = job.Store?.StoreName ?? "";

            var placeFarmCache = _evbenor.CreateFarmCache();

            // Prefer a ready remote server that does not already hold the imaging store
            bool idleFirst(string server) => !_loadTracker.WouldCreateDuplicateStore(targetStoreName, server, server);

            // A remote is tried in this first pass only if assigning the store there would not
            // duplicate one the tracker already holds. Readiness is probed one candidate at a
            // time, in list order.
            foreach (var cand in remotes.Where(idleFirst))
            {
                var (ready, _) = await _evbenor.CheckRemoteEvbenorReadyAsync(
                    cand, user, pwd, targetStoreName, CancellationToken.None, placeFarmCache);
                if (ready)
                {
                    job.ImagingTargetEvbenor = cand;
                    job.SlotOnTarget = _loadTracker.AssignFixedTarget(cand, job.EstimatedUsedBytes);
                    return true;
                }
            }

            // No ready server found - fall back to host
            if (_loadTracker.CountFor(host) == 0)
            {
                job.ImagingTargetEvbenor = host;
                job.SlotOnTarget = _loadTracker.AssignFixedTarget(host, job.EstimatedUsedBytes);
                if (remotes.Count > 0)
                    Log($"[{job.TargetFqdn}] All remote EVBENOR busy - imaging on free host");
                return true;
            }

            // All servers (incl. host) are busy - queue on a server ordered by its running work,
            // then by list position.
            var candidates = remotes
                .Select((s, i) => (server: s, pos: i, isHost: false))
                .Concat(new[] { (server: host, pos: remotes.Count, isHost: true) })
                .OrderBy(x => _evbenor.GetActiveJobServers().TryGetValue(x.server, out var a) ? a.TimeOnServerSeconds : 0L)
                .ThenBy(x => x.pos)
                .ToList();

            foreach (var (server, _, isHost) in candidates)
            {
                // The host needs no readiness probe. Remotes are probed again because this pass
                // also includes servers skipped in the first pass for a duplicate store.
                bool ok = isHost;
                if (!ok)
                {
                    var (r, _) = await _evbenor.CheckRemoteEvbenorReadyAsync(
                        server, user, pwd, targetStoreName, CancellationToken.None, placeFarmCache);
                    ok = r;
                }
                if (!ok) continue;

                job.ImagingTargetEvbenor = server;
                job.SlotOnTarget = _loadTracker.AssignFixedTarget(server, job.EstimatedUsedBytes);
                // The slot is zero-based, so the log shows slot + 1.
                Log($"[{job.TargetFqdn}] All EVBENOR busy - queuing on {server} behind running disk (slot {job.SlotOnTarget + 1})");
                return true;
            }

            job.ImagingTargetEvbenor = host;
            job.SlotOnTarget = _loadTracker.AssignFixedTarget(host, job.EstimatedUsedBytes);
            Log($"[{job.TargetFqdn}] No remote EVBENOR reachable - imaging on host");
            return true;
        }

        // Batch distribution: servers of the farm (API) parallel placement.
        // On failure the jobs fall back to the local host.
        private async Task AssignImagingRoutingAsync(List<ImagingJobRow> jobs, EvbenorFarmCache? farmCache = null)
        {
            var host = Environment.MachineName;

            // Every job is first reset to the host with slot 0 and gets its UNC flag. Shared UNC
            // jobs keep that placement and reserve no load; only localJobs go through the tracker.
            foreach (var job in jobs)
            {
                job.ImagingTargetEvbenor = host;
                job.SlotOnTarget = 0;
                job.StoreIsSharedUnc = IsSharedUncStore(job.Store);
            }

            var localJobs = jobs.Where(j => !j.StoreIsSharedUnc).ToList();

            List<string> servers;
            try
            {
                var names = await _evbenor.GetServerNamesAsync(farmCache);
                // Names are cut to their first DNS label, blanks are dropped and duplicates are
                // merged case-insensitively.
                servers = names
                    .Select(s => s.Split('.')[0])
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (Exception serverEx)
            {
                Serilog.Log.Warning(serverEx, "Routing: server list query failed - fallback all-host");
                Log("Routing: server list unavailable - imaging all jobs on host");
                FallbackHostTracked(localJobs, host);
                LogRoutingSummary(jobs);
                return;
            }

            // With one server or none there is nothing to distribute, so all local jobs go on the
            // host with tracked load.
            if (servers.Count <= 1)
            {
                Log("Routing: single EVBENOR server - no distribution (all on host)");
                FallbackHostTracked(localJobs, host);
                LogRoutingSummary(jobs);
                return;
            }

            // Only shared UNC jobs remain, so there is nothing to route or track.
            if (localJobs.Count == 0)
            {
                LogRoutingSummary(jobs);
                return;
            }

            var remotes = servers
                .Where(s => !s.Equals(host, StringComparison.OrdinalIgnoreCase))
                .ToList();

            var storeNames = localJobs
                .Select(j => j.Store?.StoreName ?? "")
                .Where(s => !string.IsNullOrWhiteSpace(s));

            // The local jobs' store names are checked against the remote servers. If that check
            // fails, all local jobs go on the host.
            if (!await IsDistributionTopologyOkAsync(storeNames, remotes, farmCache))
            {
                FallbackHostTracked(localJobs, host);
                LogRoutingSummary(jobs);
                return;
            }

            // Each RoutingJob carries its index into localJobs, which is how the tracker's
            // assignments are matched back to rows below. AssignBatch receives the full server
            // list plus the host name.
            var routingJobs = localJobs
                .Select((j, i) => new RoutingJob(i, j.SyncToAllServers, j.EstimatedUsedBytes))
                .ToList();

            var assignments = _loadTracker.AssignBatch(servers, host, routingJobs);
            for (int i = 0; i < localJobs.Count; i++)
            {
                var assign = assignments.First(a => a.JobIndex == i);
                localJobs[i].ImagingTargetEvbenor = assign.TargetServer;
                localJobs[i].SlotOnTarget = assign.SlotOnTarget;
            }
            LogRoutingSummary(jobs);
        }

        // Place all local jobs on the host with tracked load
        private void FallbackHostTracked(List<ImagingJobRow> localJobs, string host)
        {
            // Uses AssignFixedHost, not the AssignFixedTarget used by single placement. Each job's
            // slot comes from the tracker in list order.
            foreach (var job in localJobs)
            {
                job.ImagingTargetEvbenor = host;
                job.SlotOnTarget = _loadTracker.AssignFixedHost(host, job.EstimatedUsedBytes);
            }
        }
    }
}
