/*
 * Gathers the imaging page's helpers for routing, sync, waiting, remote checks and reboot
 * handling. Checks whether disk distribution to remote EVBENOR servers is possible, turns sync
 * progress into throttled status and log lines, and holds jobs until a stagger slot opens or
 * replication reports green. Every remote step builds a WinRM Invoke-Command script with
 * BuildRemoteScript and runs it through RunPowerShellDetailedAsync, which starts a local
 * powershell.exe and collects its output; callers then read marker lines such as CONNECTED,
 * BOOTTIME: or SHUTDOWNRC: from that output. The only shared mutable state is the per-store import
 * gate dictionary, which is guarded by a lock. Reboot verification compares the boot time read
 * before the reboot with boot times read while polling.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WelvaTo.Core;
using WelvaTo.Core.Imaging;
using WelvaTo.Core.Logging;
using WelvaTo.Core.EVBENOR;
using WelvaTo.Core.IO;
using WelvaTo.App.Services;
using WelvaTo.Core.Help;
using WelvaTo.Core.Notifications;
using Serilog;

namespace WelvaTo.App.Views.Pages
{
    public sealed partial class ImagingPage
    {
        /// <summary>
        /// Checks each distinct store name once, compared case-insensitively, and requires every
        /// remote to be writable for every store. A failed status query or one missing remote
        /// returns false at once, and the remaining stores are not checked. With no stores, or with
        /// an empty remote list, the method returns true.
        /// </summary>
        private async Task<bool> IsDistributionTopologyOkAsync(IEnumerable<string> storeNames, List<string> remotes, EvbenorFarmCache? farmCache = null)
        {
            string localHost = Environment.MachineName;
            // The store credentials are read once and reused for every store query.
            var (storeUser, storePwd) = _settings.GetStoreCredentials();
            foreach (string store in storeNames.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                List<SyncTargetStatus> targets;
                try
                {
                    targets = await _evbenor.CheckSyncTargetsAsync(store, localHost, storeUser, storePwd, farmCache);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "Routing: topology check failed for store {Store}", store);
                    Log($"Routing: topology check failed for store '{store}' -> distribution disabled (all on host)");
                    // An exception while checking one store turns distribution off for the whole
                    // run instead of only for that store.
                    return false;
                }
                // A target counts as writable when WinRM answered and FreeBytes is not negative,
                // so 0 free bytes still passes. SMB must also be open, unless the firewall rule
                // setting is anything other than Disabled. Names are cut at the first dot, so
                // "evb02.x.y" becomes "evb02". A remote given as a dotted name can therefore never
                // match, while case does not matter.
                var writable = targets
                    .Where(st => st.WinRmReachable && st.FreeBytes >= 0
                                 && (st.SmbOpen || _settings.SmbFirewallRule != SmbFirewallRuleMode.Disabled))
                    .Select(st => st.Target.Split('.')[0]) // normalise FQDN/short -> short name
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (string remote in remotes)
                {
                    if (!writable.Contains(remote))
                    {
                        Log($"Routing: EVBENOR '{remote}' store '{store}' not reachable/writable -> distribution disabled (all on host)");
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Writes one routing line per job. The store name comes from the job's Store object when
        /// present, otherwise from StoreName. Shared UNC stores use a format without the imaging
        /// EVBENOR server argument.
        /// </summary>
        private void LogRoutingSummary(List<ImagingJobRow> jobs)
        {
            foreach (var job in jobs)
            {
                // For example, a job whose Store is null but whose StoreName is "Win11" logs
                // "Win11".
                string store = job.Store?.StoreName ?? job.StoreName;
                string line = job.StoreIsSharedUnc
                    ? string.Format(L.Get("Log_RoutingUncStore"), store)
                    : string.Format(L.Get("Log_RoutingStore"), store, job.ImagingTargetEvbenor);
                Log($"[{job.TargetFqdn}] {line}");
            }
        }

        /// <summary>
        /// Returns a Progress whose callback keeps state for this one job in captured locals: the
        /// last shown percent, the last logged percent, and the key and time of the last wait log
        /// line. Progress&lt;T&gt; posts each report to the synchronization context that was
        /// current when it was created.
        /// </summary>
        private IProgress<SyncCopyProgress> MakeSyncProgress(ImagingJobRow job, string target)
        {
            int last = -1;
            int lastLogged = -1;
            string? lastWaitKey = null;
            var lastWaitLog = DateTime.MinValue;
            return new Progress<SyncCopyProgress>(p =>
            {
                // Wait reports only set the queued status and maybe write a log line. They return
                // before any percent handling.
                if (p.Wait != SyncWait.None)
                {
                    // Without this reset, a target that restarts at the percent shown before the
                    // wait would keep its queued status until the percent changed.
                    last = -1; // reset ramp detection for the next data-moving target
                    job.SetStatus(L.Get("Imaging_Status_SyncQueued"), PageStyles.Primary);
                    // Any wait type other than ImagingWrite and VolumeBusy falls into the route
                    // key.
                    string key = p.Wait switch
                    {
                        SyncWait.ImagingWrite => "Log_SyncQueueImaging",
                        SyncWait.VolumeBusy   => "Log_SyncQueueVolume",
                        _                    => "Log_SyncQueueRoute"
                    };
                    // At most one line per wait type per 5 min
                    if (key != lastWaitKey || DateTime.UtcNow - lastWaitLog >= TimeSpan.FromMinutes(5))
                    {
                        lastWaitKey = key;
                        lastWaitLog = DateTime.UtcNow;
                        Log($"[{target}] {string.Format(L.Get(key), p.Source, p.Target)}");
                    }
                    return;
                }
                // Clearing the key means that after data has moved again, the next wait is logged
                // at once, even within five minutes of the last wait line.
                lastWaitKey = null;
                // A repeated percent neither updates the status nor logs anything.
                if (p.Percent == last)
                {
                    return;
                }

                last = p.Percent;
                job.SetStatus($"Sync {p.Percent}%", PageStyles.Primary);
                // A percent is logged only when it is at least 10 above the last logged value, or
                // when it is the first to reach 99 or more. With every integer reported from 0,
                // lastLogged starts at -1, so 9, 19, and so on up to 89 are logged, then 99. 100
                // after 99 is not logged.
                if (p.Percent < lastLogged + 10 && !(p.Percent >= 99 && lastLogged < 99))
                {
                    return;
                }

                lastLogged = p.Percent;
                Log($"[{target}] {string.Format(L.Get("Log_SyncProgress"), p.Source, p.Percent, p.Target)}");
            });
        }

        /// <summary>
        /// Holds a job back until the progress board reports it may start imaging (ETA with the stagger lead).
        /// Returns on user cancel; stops waiting after 45 min.
        /// </summary>
        private async Task WaitForStaggerSlotAsync(ImagingJobRow job, string target, string imagingEvbenor, CancellationToken ct)
        {
            // When the board already allows the start, the method returns without any log line or
            // status change.
            if (_progressBoard.CanStartImagingByEta(job.JobId, StaggerLeadMinutes))
            {
                return;
            }
            Log($"[{target}] {string.Format(L.Get("Log_StaggerWaiting"), imagingEvbenor, StaggerLeadMinutes)}");
            job.SetStatus(L.Get("Imaging_Status_ParallelQueued"), PageStyles.Primary);
            // The 45-minute limit counts from the moment waiting begins, not from job creation.
            var deadline = DateTime.UtcNow.AddMinutes(45);
            int tick = 0;
            while (!_progressBoard.CanStartImagingByEta(job.JobId, StaggerLeadMinutes))
            {
                // Cancellation returns without the start log line, whereas a timeout breaks out
                // and still logs the start, so the job goes on imaging.
                if (ct.IsCancellationRequested) return;
                if (DateTime.UtcNow >= deadline)
                {
                    Log($"[{target}] {L.Get("Log_StaggerTimeout")}");
                    break;
                }
                // The board is re-checked every 15 s. A cancel during the delay also ends the wait
                // quietly.
                try { await Task.Delay(TimeSpan.FromSeconds(15), ct); }
                catch (OperationCanceledException) { return; }

                // 14 ticks of 15 s give a heartbeat about every 3.5 minutes while the job is
                // blocked.
                if (++tick % 14 == 0)
                {
                    (int pct, int waitMin) = _progressBoard.BlockingPredecessorInfo(job.JobId);
                    // Negative values from BlockingPredecessorInfo are shown as 0 percent and "?"
                    // minutes.
                    Log($"[{target}] {string.Format(L.Get("Log_StaggerHeartbeat"), imagingEvbenor, pct < 0 ? 0 : pct, waitMin < 0 ? "?" : waitMin.ToString())}");
                }
            }
            Log($"[{target}] {string.Format(L.Get("Log_StaggerStart"), imagingEvbenor)}");
        }

        /// <summary>
        /// One import at a time per store: one gate per store name.
        /// </summary>
        private SemaphoreSlim GetStoreImportGate(string storeName)
        {
            // A null store name maps to the empty key, so all unnamed stores share one gate.
            string key = storeName ?? "";
            // Lookup and creation happen under one lock, so two callers racing on the same name
            // get the same semaphore.
            lock (_storeImportGatesLock)
            {
                if (!_storeImportGates.TryGetValue(key, out var gate))
                {
                    // Each gate allows one holder at a time and is never removed here, so it lives
                    // as long as the dictionary.
                    _storeImportGates[key] = gate = new SemaphoreSlim(1, 1);
                }
                return gate;
            }
        }

        /// <summary>Wait for EVBENOR to report the disk's replication on this store/site green.
        /// Returns true when green, false on timeout or cancel.</summary>
        private async Task<bool> WaitForReplicationGreenAsync(ImagingJobRow job, string target, string diskName, string storeName, string siteName, CancellationToken ct)
        {
            // The settings are floored: a poll interval of 0 becomes 5 s and a timeout of 0
            // becomes 1 minute.
            int pollSec = Math.Max(5, _settings.RepStatusPollIntervalSeconds);
            int timeoutMin = Math.Max(1, _settings.RepStatusTimeoutMinutes);
            job.SetStatus(L.Get("Imaging_Status_CheckingReplication"), PageStyles.Primary);
            Log($"[{target}] {L.Get("Log_CheckingReplication")}");
            var deadline = DateTime.UtcNow.AddMinutes(timeoutMin);
            int tick = 0;
            while (true)
            {
                if (ct.IsCancellationRequested)
                {
                    return false;
                }
                // This call has no try block, so an exception from the replication query
                // propagates to the caller instead of becoming false.
                var status = await _evbenor.GetReplicationGoodAsync(diskName, storeName, siteName);
                // Only a result of true counts. Any other result keeps the loop polling.
                if (status == true)
                {
                    Log($"[{target}] {L.Get("Log_ReplicationGreen")}");
                    return true;
                }
                // The deadline is checked after each query, so at least one query runs even when
                // the timeout is already over.
                if (DateTime.UtcNow >= deadline)
                {
                    Log($"[{target}] Replication not green within {timeoutMin} min - reporting as failure");
                    return false;
                }
                // The heartbeat appears on every 4th unsuccessful poll, for example every 20 s
                // with a 5 s interval.
                if (++tick % 4 == 0) // throttled heartbeat
                {
                    Log($"[{target}] Still waiting for replication to go green ...");
                }
                // A cancel during the delay returns false, the same as a timeout.
                try { await Task.Delay(TimeSpan.FromSeconds(pollSec), ct); }
                catch (OperationCanceledException) { return false; }
            }
        }

        /// <summary>Combines two sync reports; on a failure entry present in both, the second report wins.</summary>
        private static EvbenorSyncReport? MergeSyncReports(EvbenorSyncReport? first, EvbenorSyncReport? second)
        {
            // When either report is null, the other is returned as the same instance, not as a
            // copy.
            if (first == null)
            {
                return second;
            }
            if (second == null)
            {
                return first;
            }
            var comparer = StringComparer.OrdinalIgnoreCase;
            // SourceServer comes from the second report only.
            var merged = new EvbenorSyncReport { SourceServer = second.SourceServer };
            // Each list is unioned on its own, case-insensitively and in first-seen order, so one
            // server can end up both in SyncedServers and in FailedServers.
            foreach (string s in first.SyncedServers.Concat(second.SyncedServers).Distinct(comparer)) merged.SyncedServers.Add(s);
            foreach (string s in first.SkippedServers.Concat(second.SkippedServers).Distinct(comparer)) merged.SkippedServers.Add(s);
            // First-report failures are copied first so that equal keys from the second report
            // overwrite them.
            foreach (var kv in first.FailedServers) merged.FailedServers[kv.Key] = kv.Value;
            foreach (var kv in second.FailedServers) merged.FailedServers[kv.Key] = kv.Value; // retry wins
            foreach (string s in first.FwRulesApplied.Concat(second.FwRulesApplied).Distinct(comparer)) merged.FwRulesApplied.Add(s);
            // The merged report counts as cancelled if either input was.
            merged.Cancelled = first.Cancelled || second.Cancelled;
            return merged;
        }

        /// <summary>UNC path the AGENT uses (from the mt host) to import and dismount the disk.</summary>
        private static string BuildAgentStorePath(EvbenorStore? store, string evbenorServer)
        {
            // A null store gives an empty path, not an exception.
            if (store == null)
            {
                return "";
            }
            if (!store.IsLocalVolume)
            {
                // Shared (SMB) store: the configured UNC path is reachable from the agent host as-is.
                var unc = string.IsNullOrEmpty(store.UncPath) ? store.Path : store.UncPath;
                return (unc ?? "").TrimEnd('\\', '/');
            }
            string path = store.Path;
            // A local volume store becomes an admin share on the EVBENOR server, e.g. path
            // d:\Stores\Win11 on evbenor01 gives \\evbenor01\D$\Stores\Win11. The code assumes the path
            // starts with a drive letter and colon.
            string drive = path[0].ToString().ToUpper();
            // A bare "d:" leaves the rest empty and yields just the admin share root. Longer paths
            // keep their leading backslash, so the rest attaches directly after the dollar sign.
            string rest = path.Length > 2 ? path.Substring(2) : "";
            rest = rest.TrimEnd('\\', '/');
            return $"\\\\{evbenorServer}\\{drive}${rest}";
        }

        /// <summary>
        /// Turns null into an empty string before escaping, so every value can be embedded inside
        /// single quotes in a PowerShell script.
        /// </summary>
        private static string EscapePs(string s) => EvbenorImportBundle.EscapeSingleQuoted(s ?? "");

        /// <summary>Used bytes of C: on the mt host right before imaging, used as routing weight; 0 when the query fails.</summary>
        private async Task<long> QueryMtUsedBytesAsync(ImagingJobRow job, CancellationToken ct)
        {
            try
            {
                // Name resolution runs on the thread pool, so the caller's thread is not held
                // while it resolves.
                string resolvedTarget = await Task.Run(() => HostnameResolver.ResolveBestName(job.TargetFqdn));
                // The remote script writes one marker line, "DISKINFO:" followed by size and free
                // space of C:. ParseMtDiskUsedBytes turns that line into the used byte count.
                const string body = @"$d = Get-WmiObject Win32_LogicalDisk -Filter ""DeviceID='C:'"" | Select-Object -First 1; " +
                                    @"if ($d) { Write-Output ('DISKINFO:' + $d.Size + ':' + $d.FreeSpace) }";
                string output = await RunPowerShellAndGetOutputAsync(BuildRemoteScript(resolvedTarget, body), ct);
                long used = EvbenorService.ParseMtDiskUsedBytes(output);
                // The debug line is written only for a positive value, shown in GiB (bytes divided
                // by 1024³).
                if (used > 0)
                {
                    Serilog.Log.Debug("[{Target}] MT disk used {Gb:F1} GB (routing weight)", job.TargetFqdn, used / (1024.0 * 1024.0 * 1024.0));
                }
                return used;
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "[{Target}] MT size query (routing) failed - weight 0", job.TargetFqdn);
                return 0;
            }
        }

        /// <summary>Pre-imaging secure boot certificate check on the target: logs missing DB / KEK findings,
        /// adds hint notifications and reports whether the optional fix was applied (registry value set or task started).</summary>
        private async Task<bool> CheckSecureBootCertsAsync(ImagingJobRow job, string resolvedTarget, CancellationToken ct)
        {
            try
            {
                // The setting decides whether the probe script also tries the fix or only reports.
                bool attemptFix = _settings.FixSecureBootCertificates;
                string body = SecureBootCheck.BuildProbeScript(attemptFix);
                string output = await RunPowerShellAndGetOutputAsync(BuildRemoteScript(resolvedTarget, body), ct);
                SecureBootCheckResult result = SecureBootCheck.Parse(output);
                string t = job.TargetFqdn;

                // Only these three verdicts produce a log line and a notification. Every other
                // verdict passes silently.
                switch (result.Verdict)
                {
                    case SecureBootCertVerdict.DbMissing:
                        Log($"[{t}] {L.Get("Log_SecureBootDbMissing")}");
                        NotificationCenter.Add(HelpTopic.SecureBootCertsMissing, NotificationSeverity.Action, t);
                        break;
                    case SecureBootCertVerdict.KekUpdateBlocked:
                        Log($"[{t}] {L.Get("Log_SecureBootKekBlocked")}");
                        // Only the blocked-KEK notification carries the extra context hint after
                        // the host name.
                        NotificationCenter.Add(HelpTopic.SecureBootKekMissing, NotificationSeverity.Action, $"{t} {L.Get("Help_SecureBootKek_ContextHint")}");
                        break;
                    case SecureBootCertVerdict.KekMissing:
                        Log($"[{t}] {L.Get("Log_SecureBootKekMissing")}");
                        NotificationCenter.Add(HelpTopic.SecureBootKekMissing, NotificationSeverity.Action, t);
                        break;
                }
                // The missing-payload line is added only on top of one of the three problem
                // verdicts.
                if ((result.Verdict == SecureBootCertVerdict.DbMissing
                    || result.Verdict == SecureBootCertVerdict.KekMissing
                    || result.Verdict == SecureBootCertVerdict.KekUpdateBlocked) && result.UpdatePayloadsMissing)
                {
                    Log($"[{t}] {L.Get("Log_SecureBootPayloadsMissing")}");
                }

                // The fix counts as applied when either the registry value was set or the task was
                // started, whatever the verdict was.
                bool fixApplied = result.FixRegistrySet || result.FixTaskStarted;
                if (fixApplied)
                {
                    Log($"[{t}] {L.Get("Log_SecureBootFixApplied")}");
                }
                if (result.FixError.Length > 0)
                {
                    Log($"[{t}] {string.Format(L.Get("Log_SecureBootFixError"), result.FixError)}");
                }
                return fixApplied;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return false;
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "[{Target}] Secure boot certificate pre-check failed", job.TargetFqdn);
                return false;
            }
        }

        /// <summary>
        /// Wraps a script body in Invoke-Command against the target. Credentials are added only
        /// when both the imaging user and the password are set; otherwise the command runs as the
        /// account of the local powershell.exe. The target, user and password are escaped for
        /// single quotes, but the body is inserted as given, so callers escape anything they embed
        /// in it.
        /// </summary>
        private string BuildRemoteScript(string target, string body)
        {
            string user = _settings.ImagingUser;
            string pwd = _settings.ImagingPassword;
            string host = EscapePs(target);
            if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(pwd))
            {
                string u = EscapePs(user);
                string p = EscapePs(pwd);
                // The doubled braces in the interpolated string produce the literal braces of the
                // script block.
                return $"$pw = ConvertTo-SecureString '{p}' -AsPlainText -Force; $cred = New-Object PSCredential('{u}', $pw); Invoke-Command -ComputerName '{host}' -Credential $cred -ScriptBlock {{ {body} }}";
            }
            return $"Invoke-Command -ComputerName '{host}' -ScriptBlock {{ {body} }}";
        }

        private async Task<(bool ok, string error)> ValidateWinRMAsync(string target, CancellationToken ct)
        {
            // The check needs both exit code 0 and the CONNECTED marker in the output. The error
            // text is returned in either case.
            var (success, output, error) = await RunPowerShellDetailedAsync(BuildRemoteScript(target, "Write-Output 'CONNECTED'"), ct);
            return (success && output.Contains("CONNECTED"), error);
        }

        /// <summary>
        /// Drops the exit code, so callers judge the result only from markers in the text.
        /// </summary>
        private static async Task<string> RunPowerShellAndGetOutputAsync(string script, CancellationToken ct)
        {
            var (_, output, _) = await RunPowerShellDetailedAsync(script, ct);
            return output;
        }

        /// <summary>
        /// Returns only whether powershell.exe exited with code 0. Output is discarded.
        /// </summary>
        private static async Task<bool> RunPowerShellAsync(string script, CancellationToken ct)
        {
            var (success, _, _) = await RunPowerShellDetailedAsync(script, ct);
            return success;
        }

        private static async Task<(bool success, string output, string error)> RunPowerShellDetailedAsync(string script, CancellationToken ct)
        {
            // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces, so
            // quotes and braces in the script need no command-line quoting. A null script runs as
            // an empty command.
            string encodedScript = Convert.ToBase64String(Encoding.Unicode.GetBytes(script ?? ""));
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = $"-NoProfile -ExecutionPolicy Bypass -EncodedCommand {encodedScript}",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            var output = new StringBuilder();
            var error = new StringBuilder();
            using EventWaitHandle outputDone = new(false, EventResetMode.ManualReset);
            using EventWaitHandle errorDone = new(false, EventResetMode.ManualReset);
            // A null Data value marks the end of a stream. The handlers append every other line.
            process.OutputDataReceived += (_, e) =>
            {
                if (e.Data == null)
                {
                    outputDone.Set();
                }
                else
                {
                    output.AppendLine(e.Data);
                }
            };
            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data == null)
                {
                    errorDone.Set();
                }
                else
                {
                    error.AppendLine(e.Data);
                }
            };

            process.Start();
            // Both streams are read asynchronously, so a full pipe buffer on one stream cannot
            // stall the process while the other is being read.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            await Task.Run(() => process.WaitForExit(), ct);
            // Waiting for both end-of-stream signals after exit ensures that the last lines have
            // been appended before the builders are read.
            await Task.Run(() =>
            {
                outputDone.WaitOne();
                errorDone.WaitOne();
            }, ct);
            // Only exit code 0 counts as success. Output and error text are returned in full
            // either way.
            return (process.ExitCode == 0, output.ToString(), error.ToString());
        }

        /// <summary>
        /// Compact display for mail/report tables.
        /// Under 60 min as "X min", from 60 min as "X h Y min", with the minute part only when non-zero.
        /// </summary>
        private static string FormatMailDuration(double totalMinutes)
        {
            // Math.Round rounds halves to even: 0.5 gives 0 and 1.5 gives 2. For example, 59.6
            // rounds to 60 and returns only the one-hour text, while 125.2 becomes 125, that is 2
            // hours joined with 5 minutes.
            int minutes = (int)Math.Round(totalMinutes);
            // Values that round to 0 use the plural minutes format with 0.
            if (minutes < 60)
            {
                return minutes == 1 ? L.Get("Mail_Duration_OneMinute") : string.Format(L.Get("Mail_Duration_Minutes"), minutes);
            }
            int hours = minutes / 60;
            int rest = minutes % 60;
            string hourPart = hours == 1 ? L.Get("Mail_Duration_OneHour") : string.Format(L.Get("Mail_Duration_Hours"), hours);
            if (rest == 0)
            {
                return hourPart;
            }
            string restPart = rest == 1 ? L.Get("Mail_Duration_OneMinute") : string.Format(L.Get("Mail_Duration_Minutes"), rest);
            return string.Format(L.Get("Mail_Duration_Join"), hourPart, restPart);
        }

        /// <summary>Pre-run load check; asks for confirmation before a parallel run while the warning setting is on.
        /// Returns true to start.</summary>
        private async Task<bool> ConfirmParallelLoadAsync(int parallelJobs)
        {
            // With the warning setting off, the run starts with no checks and no dialog.
            if (!_settings.ParallelLoadWarning)
            {
                return true;
            }
            Log(L.Get("Log_LoadCheckRunning"));
            var lines = new List<string>();
            try
            {
                // Both checks run on the thread pool, and lines is filled from there before the
                // await completes.
                await Task.Run(async () =>
                {
                    // Failing to list EVBENOR processes only removes that one warning line; the NIC
                    // check still runs.
                    int mutexConsumers = 0;
                    try
                    {
                        var procs = await _evbenor.GetEvbenorProcessesAsync();
                        // Only EVBENOR processes not flagged as this program's own are counted.
                        mutexConsumers = procs.Count(p => !p.IsOwnProcess);
                        if (mutexConsumers > 0)
                        {
                            lines.Add(string.Format(L.Get("Dlg_LoadWarn_Count"), mutexConsumers));
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"[LoadCheck] GetEvbenorProcessesAsync: {ex.Message}");
                    }

                    // A threshold of 0 or less turns the NIC check off. A minimum speed of 0 is
                    // ignored. For example, a threshold of 1000 and a slowest link of 100 Mbps
                    // adds a line showing 100.
                    if (_settings.ImagingNicWarnMbps > 0)
                    {
                        double minMbps = NicLinkInspector.MinLinkSpeedMbps(_settings.ImagingTargetSubnet);
                        if (minMbps > 0 && minMbps < _settings.ImagingNicWarnMbps)
                        {
                            lines.Add(string.Format(L.Get("Dlg_LoadWarn_Nic"), (int)minMbps));
                        }
                    }
                });
                if (lines.Count > 0)
                {
                    Log(string.Format(L.Get("Log_LoadCheckResult"), string.Join(" | ", lines)));
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Load check failed - showing generic warning");
                // Lines gathered before the failure are dropped, so the dialog falls back to the
                // no-data text.
                lines.Clear();
            }
            // Confirmation every run while the setting is on, even when the local check finds nothing.
            if (lines.Count == 0)
            {
                lines.Add(L.Get("Dlg_LoadWarn_NoData"));
            }
            // The dialog shows the finding lines, then a blank line, then the body with the number
            // of parallel jobs.
            var confirm = ForgeDialog.Show(
                string.Join("\n", lines) + "\n\n" + string.Format(L.Get("Dlg_LoadWarn_Body"), parallelJobs),
                L.Get("Dlg_LoadWarn_Title"),
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);
            // Any answer other than Yes, such as closing the dialog, declines the start.
            if (confirm != System.Windows.MessageBoxResult.Yes)
            {
                Log(L.Get("Log_LoadStartDeclined"));
                return false;
            }
            return true;
        }

        /// <summary>Removes known secrets (passwords occasionally surface in native EVBENOR tool output) before log/display.</summary>
        private static string MaskSecrets(string text, params string[] secrets)
        {
            // Null or empty text returns an empty string, never null.
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            foreach (var secret in secrets)
            {
                // Empty secrets are skipped because string.Replace throws on an empty old value.
                if (!string.IsNullOrEmpty(secret))
                {
                    // Replacement is ordinal and case-sensitive and covers every occurrence. Order
                    // matters: with the secrets "abc" then "abcdef", the text "abcdef" becomes
                    // "***def".
                    text = text.Replace(secret, "***");
                }
            }
            return text;
        }

        /// <summary>
        /// Single WinRM probe returning the liveness result, the error output and the current boot time.
        /// Box off => WinRM unreachable (ok=false); box back up => boot time parseable.
        /// Used for the post-reboot verification poll.
        /// </summary>
        private async Task<(bool ok, string error, string bootTime)> ProbeWinRmAndBootTimeAsync(string resolvedTarget, CancellationToken ct)
        {
            // The boot time is formatted with the invariant culture to the minute, so baseline and
            // later reads use the same text form.
            const string body =
                "Write-Output 'CONNECTED'; " +
                "Write-Output ('BOOTTIME:' + (Get-CimInstance Win32_OperatingSystem).LastBootUpTime.ToString('yyyy-MM-dd HH:mm', [System.Globalization.CultureInfo]::InvariantCulture))";
            var (ok, output, error) = await RunPowerShellDetailedAsync(
                BuildRemoteScript(resolvedTarget, body), ct);
            // Counting as connected needs exit code 0 and the marker, while the boot time is
            // parsed from the output either way.
            bool connected = ok && output.Contains("CONNECTED");
            return (connected, error, RebootHelper.ParseBootTime(output));
        }

        /// <summary>
        /// Triggers the target reboot after a successful distribution.
        ///   1. WinRM `shutdown.exe /r /f /t 10`
        ///   2. Verify the reboot: the target must be reachable AND its LastBootUpTime (captured before
        ///      the reboot) must have advanced.
        /// Falls back to reachability only if the baseline boot-time read fails.
        /// </summary>
        private async Task<(bool ok, DateTime deadline, string pollBootTime)> RebootAndVerifyAsync(ImagingJobRow job, string target, string resolvedTarget, string storePath, string diskName, ReachabilityChecker reachChecker, bool forced, CancellationToken ct)
        {
            // Capture pre-reboot boot time as a baseline. Done before issuing the reboot so we
            // have the OLD value even if the box later permanently goes silent.
            string preRebootOutput = (await RunPowerShellDetailedAsync(
                BuildRemoteScript(resolvedTarget, "Write-Output ('BOOTTIME:' + (Get-CimInstance Win32_OperatingSystem).LastBootUpTime.ToString('yyyy-MM-dd HH:mm', [System.Globalization.CultureInfo]::InvariantCulture))"),
                ct)).output;
            // An empty baseline means that, later on, any WinRM answer is taken as a completed
            // reboot.
            string baseline = RebootHelper.ParseBootTime(preRebootOutput);
            if (baseline.Length == 0)
            {
                Log($"[{target}] {L.Get("Log_RebootBaselineFailed")}");
            }

            // /f = force shutdown even if apps are still running
            // /t 10 = 10 s delay before the actual reboot
            // 2>&1 | Out-Null keeps shutdown.exe output out of the error stream; the exit code is reported as a marker.
            string rebootOutput = (await RunPowerShellDetailedAsync(
                BuildRemoteScript(resolvedTarget, "shutdown.exe /r /f /t 10 2>&1 | Out-Null; Write-Output ('SHUTDOWNRC:' + $LASTEXITCODE)"),
                ct)).output;
            // A missing SHUTDOWNRC marker leaves the code empty and is not treated as a failure.
            // Only a non-empty value other than "0" is logged.
            string shutdownRc = RebootHelper.ParseMarker(rebootOutput, "SHUTDOWNRC:");
            if (shutdownRc.Length > 0 && shutdownRc != "0")
            {
                // Non-zero exit code is logged; verification still runs.
                Log($"[{target}] {string.Format(L.Get("Log_RebootCmdFailed"), shutdownRc)}");
                Serilog.Log.Warning("[{Target}] shutdown.exe returned {Rc} - verification continues", target, shutdownRc);
            }
            Serilog.Log.Information("[{Target}] Reboot triggered (forced={Forced}, shutdownRc={Rc})", target, forced, shutdownRc.Length > 0 ? shutdownRc : "?");

            // Give the machine time to actually start going down before we start polling.
            int rebootWaitSec = _settings.RebootTimeSec > 0 ? _settings.RebootTimeSec : 120;
            Log($"[{target}] {string.Format(L.Get("Log_WaitingForReboot"), rebootWaitSec)}");
            // Task.Delay throws OperationCanceledException on cancel, so a cancel during this wait
            // or a poll delay leaves the method by exception. The cancel check after the loop
            // covers a cancel seen at the loop condition.
            await Task.Delay(rebootWaitSec * 1000, ct);

            DateTime pollStart = DateTime.UtcNow;
            // The deadline counts from the start of polling, after the fixed wait.
            DateTime deadline = RebootHelper.ComputeRebootDeadline(pollStart, _settings.RebootReadinessTimeoutSec);
            string lastWinrmErr = "";
            bool lastPollSawOldOs = false;
            int bootProbeFailStreak = 0;
            int pollNr = 0;

            while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
            {
                pollNr++;
                ReachabilityResult reach = await reachChecker.CheckAsync(resolvedTarget, ct);

                // The old-OS marker is set only by a WinRM answer with an unchanged boot time, and
                // cleared only by an unreachable poll. WinRM failures leave it as it is.
                if (!reach.IsReachable)
                {
                    // Old OS is offline (shutting down or restarting) - reset the old-OS marker.
                    lastPollSawOldOs = false;
                }
                else
                {
                    var (connected, error, currentBoot) = await ProbeWinRmAndBootTimeAsync(resolvedTarget, ct);

                    if (connected)
                    {
                        // Distinguish old vs new OS via boot-time comparison.
                        bool rebooted = baseline.Length == 0 || RebootHelper.IsRebootVerified(baseline, currentBoot);

                        // Baseline read OK but the boot probe returned nothing 3x in a row: give up on the baseline.
                        if (!rebooted && baseline.Length > 0 && currentBoot.Length == 0)
                        {
                            // The streak counts connected polls in a row that returned no boot
                            // time. Polls where WinRM fails do not reset it, and any other
                            // connected answer does. On the third, the reboot is accepted without
                            // boot-time proof.
                            if (++bootProbeFailStreak >= 3)
                            {
                                Log($"[{target}] {L.Get("Log_RebootBaselineFailed")}");
                                rebooted = true;
                                // Clearing the baseline also makes every later connected poll
                                // pass, and it sends the success log to the fallback branch.
                                baseline = ""; // boot time not verified -> no Log_RebootVerified
                            }
                        }
                        else
                        {
                            bootProbeFailStreak = 0;
                        }

                        if (rebooted)
                        {
                            string okMsg = string.Format(L.Get("Log_RebootPingOk"), ShortHostname(resolvedTarget), pollNr);
                            Log($"[{target}] {okMsg}");
                            AppendStoreLog(storePath, diskName, okMsg + (forced ? " (forced reboot)." : ""));
                            if (baseline.Length > 0)
                            {
                                Log($"[{target}] {L.Get("Log_RebootVerified")}");
                                Serilog.Log.Information("[{Target}] Reboot verified: method={Method} pollNr={N} baseline={Baseline} current={Current}",
                                    target, reach.Method, pollNr, baseline, currentBoot);
                            }
                            else
                            {
                                Serilog.Log.Warning("[{Target}] Reboot accepted via reachability-only fallback (boot time not verifiable), pollNr={N}", target, pollNr);
                            }
                            // The returned boot time is the one read on this poll, which may be
                            // empty when the reboot was accepted without it.
                            return (true, deadline, currentBoot);
                        }

                        // WinRM answered but boot time did not change - old OS still shutting down.
                        if (currentBoot.Length > 0)
                        {
                            lastPollSawOldOs = true;
                            // pollNr % 3 == 1 logs on polls 1, 4, 7 and so on, roughly every third
                            // 10 s interval.
                            if (pollNr % 3 == 1)
                            {
                                Log($"[{target}] {L.Get("Log_WaitingActualReboot")}");
                            }
                            Serilog.Log.Debug("[{Target}] Reachable but boot time unchanged (pollNr={N}) - old OS still shutting down", target, pollNr);
                        }
                    }
                    else
                    {
                        lastWinrmErr = error;
                        if (pollNr % 3 == 1)
                        {
                            Log($"[{target}] {L.Get("Log_WaitingForRM")}");
                            Serilog.Log.Debug("[{Target}] Reach method={Method} pollNr={N} winrmErr={Err}", target, reach.Method, pollNr, lastWinrmErr);
                        }
                    }
                }

                // Each round waits 10 s after its checks, so rounds are at least 10 s apart.
                await Task.Delay(10000, ct);
            }

            if (ct.IsCancellationRequested) return (false, deadline, "");

            // Timeout: reboot not performed (old OS seen on the last answer) vs. target unreachable.
            int elapsedSec = (int)(DateTime.UtcNow - pollStart).TotalSeconds;
            // Reboot-not-performed is reported only when the last reachable WinRM answer still
            // showed the old boot time. Otherwise the target is reported as unreachable.
            if (lastPollSawOldOs)
            {
                Log($"[{target}] {L.Get("Log_RebootNotPerformed")}");
                NotificationCenter.Add(HelpTopic.RebootNotPerformed, NotificationSeverity.Error, target);
                Log($"[{target}] {string.Format(L.Get("Log_RebootTimeoutDetail"), elapsedSec, pollNr, lastWinrmErr)}");
                Serilog.Log.Information("[{Target}] Reboot NOT performed (boot time unchanged): {Elapsed}s / {Polls} attempts, shutdownRc={Rc}", target, elapsedSec, pollNr, shutdownRc);
                job.SetStatus(L.Get("Imaging_Status_RebootFailed"), PageStyles.Error);
            }
            else
            {
                Log($"[{target}] {L.Get(forced ? "Log_ForcedRebootUnreachable" : "Log_RebootUnreachable")}");
                NotificationCenter.Add(HelpTopic.TargetUnreachableAfterReboot, NotificationSeverity.Error, target);
                Log($"[{target}] {string.Format(L.Get("Log_RebootTimeoutDetail"), elapsedSec, pollNr, lastWinrmErr)}");
                Serilog.Log.Information("[{Target}] Reboot timeout: {Elapsed}s / {Polls} attempts, winrmErr={Err}", target, elapsedSec, pollNr, lastWinrmErr);
                job.SetStatus(L.Get("Imaging_Status_ConnError"), PageStyles.Error);
            }
            return (false, deadline, "");
        }

        /// <summary>Sends notification email if email reporting is enabled.</summary>
        private async Task SendNotificationAsync(NotificationEvent evt, string subject, string body, string fqdn, string diskName, string errorDetail)
        {
            try
            {
                // Settings are loaded afresh here instead of from _settings. If email is off or
                // the SMTP host or recipients are empty, the method returns with no log line.
                var settings = SettingsManager.Load();
                var config = settings.Notifications;
                if (!config.EmailEnabled || string.IsNullOrEmpty(config.Smtp.Host) || string.IsNullOrEmpty(config.EmailRecipients))
                {
                    return;
                }
                using var notifier = new NotificationService(config, settings.Proxy);
                var message = new NotificationMessage(
                    Event: evt, Subject: subject, Body: body,
                    Language: "en", VDiskName: diskName, Target: fqdn,
                    ErrorDetail: errorDetail);
                await notifier.SendAsync(message);
                Log($"[{fqdn}] {L.Get("Log_EmailSent")}");
            }
            catch (Exception ex)
            {
                // Any send failure is logged as non-critical and is not rethrown, so the job
                // outcome is not affected.
                Log($"[{fqdn}] {string.Format(L.Get("Log_EmailErrorNonCritical"), ex.Message)}");
            }
        }

        /// <summary>
        /// Checks that a hook script the agent will run exists and is a .ps1 or .cmd file. A UNC
        /// script is checked from here with the store account, which the agent also reads it with;
        /// any other path is local to the target and is checked there over WinRM.
        /// </summary>
        private async Task<(bool HasFiles, string Error)> ValidateHookScriptAsync(string roleLabel, string path,
            string resolvedTarget, string storeUser, string storePwd, string smbDomain, CancellationToken ct)
        {
            // A null path becomes empty and fails the extension check below. The extension test
            // ignores case, so "X.PS1" passes.
            string script = (path ?? "").Trim();
            string ext = Path.GetExtension(script).ToLowerInvariant();
            if (ext != ".ps1" && ext != ".cmd")
            {
                return (false, $"{roleLabel}: '{script}' is not a .ps1 or .cmd script");
            }
            try
            {
                // A path counts as UNC only when it starts with two backslashes.
                if (script.StartsWith(@"\\"))
                {
                    // The first check uses the current process's access. Only when that fails is
                    // an SMB connection opened with the store account, and the file checked again.
                    if (File.Exists(script))
                    {
                        return (true, "");
                    }
                    using var share = SmbConnection.TryConnect(script, storeUser, storePwd, out string smbError, smbDomain);
                    // A failed connect that reports an error returns that error. A null share with
                    // no error still falls through to the second existence check.
                    if (share is null && !string.IsNullOrEmpty(smbError))
                    {
                        return (false, $"{roleLabel}: '{script}' - {smbError}");
                    }
                    return File.Exists(script) ? (true, "") : (false, $"{roleLabel}: '{script}' not found");
                }
                // Other paths are checked on the target itself. Test-Path with -PathType Leaf
                // prints True only for an existing file, and the path is escaped for single
                // quotes.
                string output = await RunPowerShellAndGetOutputAsync(
                    BuildRemoteScript(resolvedTarget, $"Test-Path -LiteralPath '{EscapePs(script)}' -PathType Leaf"), ct);
                return output.Trim().Equals("True", StringComparison.OrdinalIgnoreCase)
                    ? (true, "")
                    : (false, $"{roleLabel}: '{script}' not found on {ShortHostname(resolvedTarget)}");
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so that the caller stops, while every other exception
                // becomes a failure message for this hook.
                throw;
            }
            catch (Exception ex)
            {
                return (false, $"{roleLabel}: '{script}' - {ex.Message}");
            }
        }

        /// <summary>
        /// MT token filtering + substitution for one configured hook path, per target PC.
        /// Returns ("skip", "") when the token excludes this PC, ("fail", "") when the hook files
        /// are missing (caller aborts the job), otherwise ("use", effective path).
        /// </summary>
        private async Task<(string action, string path)> ResolveHookForJobAsync(
            string roleLabel, string configuredPath, int currentPos, string netbios, string target,
            string resolvedTarget, string storeUser, string storePwd, string smbDomain, CancellationToken ct)
        {
            // The token's meaning and its position filter live in MtTokenResolver.
            var (hasToken, positions, tokenHasNumbers) = MtTokenResolver.ParseMtToken(configuredPath);
            // A filtered-out PC returns "skip" without any file check, so missing files there
            // never fail the job.
            if (hasToken && !MtTokenResolver.MtTokenApplies(positions, tokenHasNumbers, currentPos))
            {
                Log($"[{target}] {string.Format(L.Get("Log_HookMtSkippedFilter"), roleLabel, netbios, currentPos, configuredPath.Trim())}");
                return ("skip", "");
            }
            // The NetBIOS name is substituted only when the path has a token. Otherwise the
            // configured path is used unchanged.
            string effective = hasToken ? MtTokenResolver.ResolveMtToken(configuredPath, netbios) : configuredPath;
            var (hasFiles, error) = await ValidateHookScriptAsync(roleLabel, effective, resolvedTarget, storeUser, storePwd, smbDomain, ct);
            if (!hasFiles)
            {
                Log($"[{target}] {error}");
                // The notification topic depends on whether a token was used, so the help text
                // matches the kind of path that failed.
                NotificationCenter.Add(hasToken ? HelpTopic.CustomScriptMtFailed : HelpTopic.CustomScriptFailed, NotificationSeverity.Error, target);
                return ("fail", "");
            }
            // The caller receives the substituted path, already validated for this target.
            return ("use", effective);
        }
    }
}
