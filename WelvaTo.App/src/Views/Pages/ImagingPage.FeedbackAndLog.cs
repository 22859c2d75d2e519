/*
 * Runs the agent side of an imaging job and the page's live log. Messages from the agent arrive in
 * HandleFeedbackMessage. It completes the job's connection and result TaskCompletionSources,
 * writes inventory and storage payloads beside the image, and posts status and log output to the
 * UI dispatcher. WaitForDoneAsync awaits that result against a deadline based on disk size, and
 * polls the remote scheduled task in the meantime. Log lines from any thread are queued under
 * _logQueueLock; a 200 ms DispatcherTimer on the UI thread drains them into _allLogLines and
 * renders the rows that pass the filter into _logStack, trimmed to MaxVisibleLogRows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WelvaTo.App.Services;
using WelvaTo.App.Views;
using WelvaTo.Core;
using WelvaTo.Core.Imaging;
using WelvaTo.Core.Logging;
using WelvaTo.Core.Notifications;
using WelvaTo.Core.EVBENOR;
using WelvaTo.Core.Help;
using Serilog;

namespace WelvaTo.App.Views.Pages;

public sealed partial class ImagingPage : Page
{
    /// <summary>
    /// Scales the wait for the agent's "done" message with the used disk size
    /// and the configured link speed, bounded to 120–480 minutes.
    /// </summary>
    private int ComputeDoneTimeoutMinutes(long usedBytes)
    {
        // A size of zero or less means nothing is known about the disk, so the shortest wait is
        // used instead of computing one.
        if (usedBytes <= 0)
            return MinDoneTimeoutMinutes;

        // Maps the configured link speed to an assumed throughput in MB/s. Only 1 and 25 are
        // matched; any other value, 10 for example, gets 53.
        int mbPerSecond = _settings.NetworkSpeedGbps switch
        {
            1 => 30,
            25 => 65,
            _ => 53,
        };

        // Three times the raw transfer time plus a 30-minute base. Example: 100 GiB at 53 MB/s is
        // 102,400 / 53 / 60 ≈ 32.2 min, × 3 = 96.6, + 30 = 126.6, rounded up to 127, which the
        // clamp keeps between MinDoneTimeoutMinutes and 480.
        double minutes = usedBytes / 1_048_576.0 / mbPerSecond / 60.0 * 3.0 + 30.0;
        // Ceiling runs before the clamp, so a result of 120.1 minutes becomes 121 rather than
        // being cut down to the minimum. A very large disk, such as 2 TiB at 30 MB/s, computes to
        // well over 480 and is capped there.
        return Math.Clamp((int)Math.Ceiling(minutes), MinDoneTimeoutMinutes, 480);
    }

    /// <summary>
    /// Reads the remote scheduled task's state. Returns "GONE" when the task
    /// no longer exists and "UNREACHABLE" when the query failed.
    /// </summary>
    private async Task<string> QueryScheduledTaskStateAsync(string resolvedTarget, string taskName, CancellationToken ct)
    {
        // Any failure, including a cancelled token, is folded into "UNREACHABLE". WaitForDoneAsync
        // treats that value as "keep waiting".
        try
        {
            // The task name is passed through EscapePs before it goes between single quotes in the
            // script. Every path of the script prints exactly one line that starts with "STATE:".
            string script = "$t = Get-ScheduledTask -TaskName '" + EscapePs(taskName) +
                            "' -ErrorAction SilentlyContinue; if ($t) { Write-Output ('STATE:' + $t.State) } else { Write-Output 'STATE:GONE' }";
            // BuildRemoteScript wraps the snippet so that it runs against the resolved target host
            // rather than locally.
            string output = await RunPowerShellAndGetOutputAsync(BuildRemoteScript(resolvedTarget, script), ct);
            // Splitting on '\n' and then trimming also strips the '\r' of Windows line endings, so
            // "STATE:Running\r" still yields "Running".
            foreach (string rawLine in output.Split('\n', StringSplitOptions.None))
            {
                string line = rawLine.Trim();
                // The first "STATE:" line wins. Removing the six-character prefix turns
                // "STATE:Ready" into "Ready" and "STATE:GONE" into "GONE".
                if (line.StartsWith("STATE:"))
                    return line.Substring(6).Trim();
            }
            // The remote call returned, but no line carried the marker.
            return "UNREACHABLE";
        }
        catch
        {
            return "UNREACHABLE";
        }
    }

    /// <summary>
    /// Sends a failure notice with the job's share of the live log attached. It does nothing when
    /// mail is disabled or no SMTP host is configured.
    /// </summary>
    private async Task SendImagingFailureMailAsync(string target, string diskName, DateTime jobStartTime)
    {
        NotificationConfig config = _settings.Notifications;
        // The config check sits outside the try, so only the send itself is guarded.
        if (!config.EmailEnabled || string.IsNullOrEmpty(config.Smtp.Host))
            return;

        try
        {
            // jobStartTime is subtracted from DateTime.UtcNow, so callers must pass a UTC time. A
            // local time would skew the minutes by the zone offset.
            double elapsedMinutes = (DateTime.UtcNow - jobStartTime).TotalMinutes;
            // The log line announces the mail before it is sent. If the send then fails, the catch
            // below adds the error text after it.
            Log("[" + target + "] " + string.Format(L.Get("Log_EmailSendingTo"), config.EmailRecipients));

            // The notifier is disposed when the method returns, whether or not the send succeeded.
            using var notifier = new NotificationService(config, _settings.Proxy);
            // The timestamp uses local time in a pattern chosen per language, formatted with the
            // invariant culture.
            string timestamp = DateTime.Now.ToString(
                EmailRenderer.TimestampFormat(_settings.Language), CultureInfo.InvariantCulture);
            // The body shows the elapsed time as whole minutes ("F0" rounds 42.6 to "43"). The
            // final argument attaches the job's log lines taken from the live log.
            var message = new NotificationMessage(
                NotificationEvent.ImagingFailure,
                string.Format(L.Get("Mail_Subject_Failed"), diskName),
                string.Format(L.Get("Mail_Body_FailedDetails"), diskName, target, elapsedMinutes.ToString("F0"), timestamp),
                _settings.Language,
                diskName,
                target,
                null,
                null,
                null,
                null,
                GetCurrentLog(diskName, target));
            // The send is given no cancellation token, so a page or job cancel does not stop it.
            await notifier.SendAsync(message, default);
        }
        catch (Exception ex)
        {
            // Send failures are only logged. The inner exception's message is logged as well, when
            // one exists.
            Log("[" + target + "] " + string.Format(L.Get("Log_EmailError"), ex.Message));
            if (ex.InnerException != null)
                Log("[" + target + "] " + string.Format(L.Get("Log_EmailInnerError"), ex.InnerException.Message));
        }
    }

    /// <summary>
    /// Appends a timestamped line to the hidden per-disk seal/unseal log in
    /// the store. Never throws.
    /// </summary>
    private static void AppendStoreLog(string storePath, string diskName, string line)
    {
        try
        {
            // One log file per disk, named after the disk, in the store folder.
            string logPath = System.IO.Path.Combine(storePath, diskName + ".seal-unseal.log");
            // The Hidden flag is cleared before the append and set again afterwards. That way the
            // file ends up hidden whether it was new or already existed.
            if (File.Exists(logPath))
            {
                FileAttributes attributes = File.GetAttributes(logPath);
                if ((attributes & FileAttributes.Hidden) != 0)
                    File.SetAttributes(logPath, attributes & ~FileAttributes.Hidden);
            }

            // Each entry carries a full local date and time, unlike the live log's time-only
            // stamps.
            File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line + Environment.NewLine);

            try
            {
                // If re-hiding fails, the appended line is still kept; the file just stays
                // visible.
                File.SetAttributes(logPath, File.GetAttributes(logPath) | FileAttributes.Hidden);
            }
            catch
            {
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns the live-log lines that belong to one job, after flushing the
    /// pending queue on the UI thread.
    /// </summary>
    private string GetCurrentLog(string diskName, string target)
    {
        // Any failure, including a failed dispatcher call, produces an empty log instead of an
        // exception.
        try
        {
            // Dispatcher.Invoke blocks the calling thread until the UI thread has flushed and
            // copied the lines. Both _pendingLogLines draining and _allLogLines reads stay on the
            // UI thread. Called from the UI thread, the lambda runs inline.
            string[] lines = Dispatcher.Invoke(() =>
            {
                try
                {
                    // Flushing first moves lines that are still queued into _allLogLines, so the
                    // most recent messages make it into the mail. A rendering error is ignored
                    // because draining has already archived the lines.
                    FlushPendingLogLines();
                }
                catch
                {
                }
                return _allLogLines.ToArray();
            });
            // The copied array is filtered off the UI thread, down to the lines for this disk and
            // target.
            return LiveLogFilter.ExtractJobLog(lines, diskName, target);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Feedback handler registered per job with the listener. The inventory and storage payloads
    /// are written beside the image, in the store path of the job's row.
    /// </summary>
    private void OnAgentFeedback(string target, string resolvedTarget, string storeName, string imagingEvbenor,
        string diskName, string verifiedBootTime, ImagingJobRow job, TaskCompletionSource connectedTcs,
        TaskCompletionSource<(bool Success, string Message)> tcpTcs, FeedbackMessage m)
    {
        // Only the row, the two completion sources, the row's store path and the disk name go on
        // to the handler. A row without a store passes an empty path.
        HandleFeedbackMessage(m, job, tcpTcs, connectedTcs, job.Store?.EffectivePath ?? "", diskName);
    }

    /// <summary>
    /// Waits for the agent's result (done, error or cancelled) for at most
    /// <see cref="ComputeDoneTimeoutMinutes"/>. Once a minute the scheduled task's state is read, so
    /// an agent that ended without a result fails the job at once. A cancel returns "cancelled".
    /// </summary>
    private async Task<(bool Success, string Message)> WaitForDoneAsync(ImagingJobRow job, Guid jobId,
        long estimatedUsedBytes, CancellationToken ct, TaskCompletionSource<(bool Success, string Message)> tcpTcs)
    {
        // The raw FQDN labels the log lines, while the resolved name is used for the remote task
        // queries.
        string target = job.TargetFqdn;
        string resolvedTarget = HostnameResolver.ResolveBestName(target);
        int timeoutMinutes = ComputeDoneTimeoutMinutes(estimatedUsedBytes);
        var deadline = DateTime.UtcNow.AddMinutes(timeoutMinutes);
        Serilog.Log.Debug("[{Target}] Waiting for agent result of job {JobId} (max {Minutes} min)", target, jobId, timeoutMinutes);

        // Each pass waits up to a minute. A 127-minute limit therefore allows roughly 127 polls,
        // fewer when the remote queries take time.
        while (DateTime.UtcNow < deadline)
        {
            // WhenAny does not throw when the delay is cancelled; the cancelled delay simply
            // finishes the wait. The checks below then decide the outcome.
            await Task.WhenAny(tcpTcs.Task, Task.Delay(TimeSpan.FromMinutes(1), ct));
            // The result is checked before cancellation, so a result that arrives together with a
            // cancel is still reported. Reading Result here does not block because the task has
            // completed.
            if (tcpTcs.Task.IsCompleted) return tcpTcs.Task.Result;
            if (ct.IsCancellationRequested) return (false, "cancelled");

            // The task name is unique per run and older tasks are removed at the end of their run,
            // so the prefix finds this run's task. A failed query keeps waiting.
            string state = await QueryScheduledTaskStateAsync(resolvedTarget, "MelnoNiaImaging_*", ct);
            // States are matched with Contains rather than equality. If the wildcard matches
            // several tasks, PowerShell joins their states with spaces, and Contains still finds
            // "Running" or "Queued" among them. Any other state, such as "Ready" or "GONE", counts
            // as ended.
            if (state == "UNREACHABLE" || state.Contains("Running") || state.Contains("Queued")) continue;

            // The task has ended; a result sent right before the agent exited may still be on its way.
            await Task.WhenAny(tcpTcs.Task, Task.Delay(TimeSpan.FromSeconds(15), ct));
            if (tcpTcs.Task.IsCompleted) return tcpTcs.Task.Result;
            if (ct.IsCancellationRequested) return (false, "cancelled");
            Log("[" + target + "] Agent task ended without a result (state " + state + ")");
            // The job fails without waiting out the remaining deadline.
            return (false, L.Get("Imaging_Status_TaskFailed"));
        }

        // Given up: the agent is told to stop, so it does not go on writing into the store.
        _feedbackListener?.SendCancel(jobId);
        Log("[" + target + "] No agent result within " + timeoutMinutes + " min - reporting as failure");
        // A timeout also raises a notification entry tied to the timeout help topic, on top of the
        // log line.
        NotificationCenter.Add(HelpTopic.ImagingTimeout, NotificationSeverity.Error, target);
        return (false, L.Get("Imaging_Status_Error"));
    }

    /// <summary>
    /// Dispatches one agent message by its State. The result source is completed with TrySetResult,
    /// so a repeated or late done, error or cancelled message cannot overwrite the first result.
    /// While the row is aborting, log and status output is suppressed, but results and payload
    /// files are still recorded. A break and a return both end the method, since nothing follows
    /// the switch.
    /// </summary>
    private void HandleFeedbackMessage(
        FeedbackMessage msg,
        ImagingJobRow job,
        TaskCompletionSource<(bool, string)> tcpTcs,
        TaskCompletionSource connectedTcs,
        string storePath,
        string diskName)
    {
        // Any message proves the agent reached the listener, whatever its state, unknown states
        // included. TrySetResult makes repeated calls harmless.
        connectedTcs.TrySetResult();

        switch (msg.State)
        {
            case "started":
                if (job.IsAborting)
                    break;
                // UI work is posted with BeginInvoke, so the handler returns without waiting for
                // the UI thread.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Log("[" + job.TargetFqdn + "] " + L.Get("Log_AgentTcpConnected"));
                    Log("[" + job.TargetFqdn + "] " + L.Get("Log_AgentSealing"));
                }));
                return;

            case "running":
            {
                // Progress is flagged as received even while aborting, before the abort check.
                job.TcpProgressReceived = true;
                if (job.IsAborting)
                    break;

                // The message and percent are copied into locals, and the posted lambda reads
                // those copies.
                string runMsg = msg.Message ?? "";
                int runPct = msg.Percent;
                // The progress board is updated right away, outside the dispatcher call.
                _progressBoard.UpdatePercent(job.JobId, runPct);
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // "Disk: " messages become the row's status and are kept in TcpDiskInfo. They
                    // are written to the log only once, together with the imaging-start line
                    // below.
                    if (!string.IsNullOrEmpty(runMsg) && runMsg.StartsWith("Disk: "))
                    {
                        job.TcpDiskInfo = runMsg;
                        job.SetStatus(runMsg, PageStyles.Primary);
                        return;
                    }

                    // The initialization message is logged as it is, and it skips the percent
                    // handling below.
                    if (runMsg == "Imaging initialization ...")
                    {
                        Log("[" + job.TargetFqdn + "] " + runMsg);
                        job.SetStatus(runMsg, PageStyles.Primary);
                        return;
                    }

                    // If the message is empty, a status is made from the number alone, for example
                    // "Imaging 40%".
                    string status = !string.IsNullOrEmpty(runMsg) ? runMsg : "Imaging " + runPct + "%";
                    job.SetStatus(status, PageStyles.Primary);

                    // The first message that contains "% (" marks the start of real imaging. The
                    // start line and the stored disk info are logged once per row, tracked by
                    // TcpImagingStartLogged.
                    if (!job.TcpImagingStartLogged && runMsg.Contains("% ("))
                    {
                        job.TcpImagingStartLogged = true;
                        Log("[" + job.TargetFqdn + "] " + L.Get("Log_ImagingStarting"));
                        if (!string.IsNullOrEmpty(job.TcpDiskInfo))
                            Log("[" + job.TargetFqdn + "] " + job.TcpDiskInfo);
                    }

                    // Only multiples of 5 reach the log, including 0. If the same percent arrives
                    // twice, it is logged twice.
                    if (runPct % 5 == 0)
                        Log("[" + job.TargetFqdn + "] " + status);
                }));
                return;
            }

            case "inventory":
                // A message without a payload is dropped, and no file is written.
                if (!msg.Payload.HasValue)
                    break;
                // The inventory file is written before the abort check, so it is saved even for a
                // job being cancelled.
                PersistInventory(storePath, diskName, msg.Payload.Value);
                if (job.IsAborting)
                    break;
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Log("[" + job.TargetFqdn + "] " + L.Get("Log_AgentInventoryTcp"));
                }));
                return;

            case "storage":
                if (!msg.Payload.HasValue)
                    break;
                // Storage data is saved without any log line, aborting or not.
                PersistStorage(storePath, diskName, msg.Payload.Value);
                return;

            case "done":
                // Success carries a null message; the caller gets only the true flag.
                tcpTcs.TrySetResult((true, null!));
                if (job.IsAborting)
                    break;
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Log("[" + job.TargetFqdn + "] " + string.Format(L.Get("Log_AgentTcpDone"), msg.Message ?? "OK"));
                }));
                return;

            case "cancelled":
                // A cancelled message updates the row's status even while it is aborting, because
                // it has no abort check.
                tcpTcs.TrySetResult((false, "cancelled"));
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    job.SetStatus(L.Get("Imaging_Status_Cancelled"), PageStyles.Muted);
                }));
                return;

            case "error":
            {
                // The raw message goes through HexCodeResolver for the job result, while the log
                // line below shows the unresolved text.
                string error = HexCodeResolver.Resolve(msg.Message ?? "");
                tcpTcs.TrySetResult((false, error));
                if (!job.IsAborting)
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Log("[" + job.TargetFqdn + "] " + string.Format(L.Get("Log_AgentTcpError"), msg.Message ?? ""));
                    }));
                }
                break;
            }
        }
    }

    /// <summary>
    /// Cancels a job once. IsAborting is set before anything else, so feedback that arrives during
    /// the cancel already sees the abort and stays quiet in the log.
    /// </summary>
    private void OnJobCancel(ImagingJobRow job)
    {
        if (job.IsAborting)
            return;

        job.IsAborting = true;
        Log(string.Format(L.Get("Log_CancellingImaging"), job.TargetFqdn));

        // An empty JobId means the job never got an id, so there is nothing to cancel remotely.
        if (_feedbackListener != null && job.JobId != Guid.Empty)
            _feedbackListener.SendCancel(job.JobId);

        // Cancelling the row's token source stops its local work, if the row has one.
        job.Cts?.Cancel();
    }

    private static void PersistInventory(string storePath, string diskName, JsonElement payload)
    {
        try
        {
            // The payload's raw JSON text is stored unchanged, as a hidden file named after the
            // disk.
            WriteHiddenFile(System.IO.Path.Combine(storePath, diskName + ".inventory.json"), payload.GetRawText());
        }
        catch (Exception ex)
        {
            // Write failures become a Serilog warning and never reach the feedback handler.
            Serilog.Log.Warning(ex, "PersistInventory failed for {DiskName}", diskName);
        }
    }

    private static void PersistStorage(string storePath, string diskName, JsonElement payload)
    {
        try
        {
            WriteHiddenFile(System.IO.Path.Combine(storePath, diskName + ".storage.json"), payload.GetRawText());
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "PersistStorage failed for {DiskName}", diskName);
        }
    }

    /// <summary>
    /// Writes the content and then marks the file hidden. Write errors reach the caller, but a
    /// failure to set the attribute is ignored. Encoding.UTF8 puts a byte order mark at the start
    /// of the file.
    /// </summary>
    private static void WriteHiddenFile(string path, string content)
    {
        File.WriteAllText(path, content, Encoding.UTF8);
        try
        {
            File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Makes sure the local inbound TCP rule for the feedback port exists and
    /// points at <paramref name="port"/>; creates or updates it otherwise.
    /// </summary>
    private async Task EnsureFeedbackFirewallRuleAsync(int port)
    {
        try
        {
            // The port goes into the script as plain digits; PowerShell compares it as text with
            // the rule's current port.
            string portText = port.ToString();
            // Prints EXISTS when the named rule already allows this port, UPDATED after changing
            // its port, and CREATED after adding a new rule. This allows inbound TCP on the domain
            // and private profiles only.
            string script =
                "$r = Get-NetFirewallRule -Name 'MelnoNia Exchange' -ErrorAction SilentlyContinue; " +
                "if ($r) { " +
                "  $pf = $r | Get-NetFirewallPortFilter -ErrorAction SilentlyContinue; " +
                "  if (\"$($pf.LocalPort)\" -eq '" + portText + "') { Write-Output 'EXISTS' } " +
                "  else { $r | Set-NetFirewallRule -LocalPort " + portText + " -ErrorAction SilentlyContinue; " +
                "         Write-Output 'UPDATED' } " +
                "} else { " +
                "New-NetFirewallRule -Name 'MelnoNia Exchange' -DisplayName 'MelnoNia Exchange' -Direction Inbound -Protocol TCP -LocalPort " + portText +
                " -Action Allow -Profile Domain,Private -ErrorAction SilentlyContinue | Out-Null; Write-Output 'CREATED' }";

            // The script runs on the local machine, not through BuildRemoteScript, and it cannot
            // be cancelled.
            string output = await RunPowerShellAndGetOutputAsync(script, CancellationToken.None);
            // EXISTS falls through both checks, so an unchanged rule produces no log line.
            if (output.Contains("CREATED"))
            {
                Log(string.Format(L.Get("Log_FwFeedbackCreated"), port));
                return;
            }
            if (output.Contains("UPDATED"))
                Log(string.Format(L.Get("Log_FwFeedbackUpdated"), port));
        }
        catch (Exception ex)
        {
            // Failures are logged as a note and do not stop the caller.
            Log(string.Format(L.Get("Log_FwFeedbackNote"), ex.Message));
        }
    }

    private static string ShortHostname(string fqdn)
    {
        // Null and empty input come back unchanged.
        if (string.IsNullOrEmpty(fqdn))
            return fqdn;

        int dot = fqdn.IndexOf('.');
        // Takes the label before the first dot and upper-cases it: "host1.corp.local" gives
        // "HOST1". If the name has no dot, or starts with one (dot at 0), the whole string is
        // upper-cased.
        return (dot > 0 ? fqdn.Substring(0, dot) : fqdn).ToUpperInvariant();
    }

    private static string ShortUser(string qualifiedUser)
    {
        if (qualifiedUser.Contains('@'))
            return qualifiedUser.Substring(0, qualifiedUser.IndexOf('@'));

        // Down-level form keeps the text after the last backslash: "CORP\jdoe" gives "jdoe". A
        // name with neither separator is returned as it is.
        int backslash = qualifiedUser.LastIndexOf('\\');
        if (backslash < 0)
            return qualifiedUser;

        return qualifiedUser.Substring(backslash + 1);
    }

    private static string FormatSyncReport(EvbenorSyncReport r)
    {
        // Builds one part for each non-empty server group. For example, 2 synced and 1 failed
        // server give two parts joined by "; ", and the skipped group is left out.
        var parts = new List<string>();
        if (r.SyncedServers.Count > 0)
            parts.Add(string.Format(L.Get("Imaging_Sync_PartOk"), r.SyncedServers.Count, string.Join(", ", r.SyncedServers)));
        if (r.SkippedServers.Count > 0)
            parts.Add(string.Format(L.Get("Imaging_Sync_PartShared"), r.SkippedServers.Count, string.Join(", ", r.SkippedServers)));
        if (r.FailedServers.Count > 0)
            parts.Add(string.Format(L.Get("Imaging_Sync_PartFailed"), r.FailedServers.Count, string.Join(", ", r.FailedServers.Keys)));

        return parts.Count != 0 ? string.Join("; ", parts) : L.Get("Imaging_Sync_None");
    }

    // --- Logging ------------------------------------------------------------

    /// <summary>
    /// Queues one timestamped line for the live log panel. Safe to call from
    /// any thread; the UI is updated by the flush timer.
    /// </summary>
    private void Log(string message)
    {
        // The stamp is always eight characters ("HH:mm:ss") followed by two spaces. BuildLogEntry
        // relies on this exact layout.
        string line = DateTime.Now.ToString("HH:mm:ss") + "  " + message;
        // The lock lets background threads add lines while the UI thread drains them.
        lock (_logQueueLock)
        {
            _pendingLogLines.Add(line);
        }

        // On the UI thread the timer is started directly; from any other thread the start is
        // posted to the dispatcher, because DispatcherTimer must be touched on the UI thread.
        if (Dispatcher.CheckAccess())
        {
            EnsureLogFlushTimer();
            return;
        }

        Dispatcher.InvokeAsync(EnsureLogFlushTimer);
    }

    /// <summary>
    /// Starts the DispatcherTimer once per page. The timer is reused across
    /// flushes — stopping it when there is nothing to do avoids the
    /// 200 ms wakeup while the imaging tab idles.
    /// </summary>
    private void EnsureLogFlushTimer()
    {
        if (_logFlushTimer == null)
        {
            _logFlushTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            // The Tick handler is attached only when the timer is created, so restarts never add a
            // second handler.
            _logFlushTimer.Tick += (_, _) => FlushPendingLogLines();
        }
        // Start on a timer that is already running has no effect, so every Log call can call this.
        _logFlushTimer.Start();
    }

    /// <summary>
    /// Copies and clears the pending buffer under the lock so the
    /// background producers can keep enqueueing while the UI thread
    /// renders the batch. The taken lines also land in the in-memory
    /// archive so <c>RebuildLogBox</c> can re-render under a different
    /// filter without losing them.
    /// </summary>
    private List<string> DrainPendingLogLines()
    {
        List<string> taken;
        // Copying under the lock keeps the producers blocked only for the copy, never for
        // rendering.
        lock (_logQueueLock)
        {
            if (_pendingLogLines.Count == 0)
                return new List<string>();

            taken = new List<string>(_pendingLogLines);
            _pendingLogLines.Clear();
        }

        // _allLogLines is changed outside the lock, so this method must run on the UI thread, as
        // it does from the flush timer, from GetCurrentLog's Invoke and from RebuildLogBox.
        _allLogLines.AddRange(taken);
        return taken;
    }

    /// <summary>
    /// Renders the drained lines that pass the filter into the stack, drops
    /// anything past <see cref="MaxVisibleLogRows"/> from the top, syncs the
    /// activity pulse to the last row, and ticks auto-scroll. Stops the timer
    /// when nothing was pending.
    /// </summary>
    private void FlushPendingLogLines()
    {
        // An empty drain stops the timer. The next Log call starts it again.
        List<string> lines = DrainPendingLogLines();
        if (lines.Count == 0)
        {
            _logFlushTimer?.Stop();
            return;
        }

        // Lines hidden by the filter are still archived by the drain, so changing the filter can
        // bring them back.
        foreach (string line in lines)
        {
            if (LinePassesFilter(line))
                _logStack.Children.Add(BuildLogEntry(line));
        }

        // Oldest rows are removed from the top. With a limit of 500 and 503 children, three are
        // removed.
        while (_logStack.Children.Count > MaxVisibleLogRows)
            _logStack.Children.RemoveAt(0);

        UpdateActivityPulse();

        // Only scrolls when auto-scroll is on, so a user reading older rows is not pulled down.
        if (_autoScroll)
            _logScroll.ScrollToBottom();
    }

    private void UpdateActivityPulse()
    {
        // Only the last row can pulse. Its Tag holds an icon only for Action rows, because
        // BuildLogRow leaves the Tag null for other rows and phase headers set none, which stops
        // the pulse.
        var lastRow = _logStack.Children.Count > 0
            ? _logStack.Children[_logStack.Children.Count - 1] as Border
            : null;
        SetActivityPulse(lastRow?.Tag as FrameworkElement);
    }

    /// <summary>
    /// Keeps a single repeating opacity animation on the live action
    /// row's icon.
    /// </summary>
    private void SetActivityPulse(FrameworkElement? icon)
    {
        // Passing the icon that already pulses does nothing, so its running animation is not
        // restarted.
        if (ReferenceEquals(_pulsingIcon, icon))
            return;

        if (_pulsingIcon != null)
        {
            // Passing null removes the animation, and the opacity is reset to 1 so the old icon is
            // not left dimmed.
            _pulsingIcon.BeginAnimation(UIElement.OpacityProperty, null);
            _pulsingIcon.Opacity = 1;
        }

        _pulsingIcon = icon;
        if (icon == null)
            return;

        // Fades from 1 down to 0.25 in 600 ms and back, so one full cycle takes 1.2 s and repeats
        // until the icon is replaced.
        var pulse = new DoubleAnimation(1, 0.25, TimeSpan.FromMilliseconds(600))
        {
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
        };
        icon.BeginAnimation(UIElement.OpacityProperty, pulse);
    }

    /// <summary>
    /// Single source filter-decision. Reads <c>_activeFilter</c> and
    /// <c>_allKnownTargets</c>.
    /// </summary>
    private bool LinePassesFilter(string line)
    {
        // Flushing and RebuildLogBox both filter through this one decision about filter and
        // targets.
        return LiveLogFilter.LinePassesFilter(line, _activeFilter, _allKnownTargets);
    }

    /// <summary>
    /// Full log-panel rebuild from <c>_allLogLines</c>. Pending lines are
    /// drained into the archive first, then only the matching tail (at most
    /// <see cref="MaxVisibleLogRows"/>) is rendered. Timing is written to the
    /// debug log once layout has settled.
    /// </summary>
    private void RebuildLogBox()
    {
        // The stopwatch keeps running after the method returns; the delayed debug entry reads it
        // again.
        var sw = Stopwatch.StartNew();
        // Draining first puts queued lines in the archive so the rebuild includes them.
        DrainPendingLogLines();
        _logStack.Children.Clear();

        // Only the newest matching lines, up to MaxVisibleLogRows, are taken, so rebuild cost is
        // bounded by the limit rather than the archive size.
        List<string> visible = LiveLogFilter.SelectVisibleTail(_allLogLines, _activeFilter, _allKnownTargets, MaxVisibleLogRows);
        foreach (string line in visible)
            _logStack.Children.Add(BuildLogEntry(line));

        UpdateActivityPulse();
        // Unlike a flush, a rebuild always jumps to the bottom, whatever the auto-scroll setting.
        _logScroll.ScrollToBottom();

        long buildMs = sw.ElapsedMilliseconds;
        int rowCount = visible.Count;
        int totalLines = _allLogLines.Count;
        string filterLabel = _activeFilter ?? "all";
        // ContextIdle runs after layout and render, so the second time also covers layout. A null
        // filter is logged as "all".
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
        {
            Serilog.Log.Debug(
                "RebuildLogBox: {Rows} rows of {Total} lines, build {BuildMs} ms, incl. layout {TotalMs} ms (filter={Filter})",
                rowCount, totalLines, buildMs, sw.ElapsedMilliseconds, filterLabel);
        }));
    }

    /// <summary>
    /// Any severity without its own case, including future ones, is shown as Info.
    /// </summary>
    private static LogSev DetectSev(string msg) => LogSeverityDetector.Detect(msg) switch
    {
        LogSeverity.Ok => LogSev.Ok,
        LogSeverity.Action => LogSev.Action,
        LogSeverity.Warn => LogSev.Warn,
        LogSeverity.Error => LogSev.Error,
        _ => LogSev.Info,
    };

    private UIElement BuildLogEntry(string rawLine)
    {
        // Splits a Log line such as "09:15:02  [HOST1] Imaging 40%" into the time "09:15:02",
        // skips the two spaces, and takes the body from index 10. Lines shorter than 10 characters
        // get an empty body.
        string time = rawLine.Length >= 8 ? rawLine.Substring(0, 8) : rawLine;
        string body = rawLine.Length >= 10 ? rawLine.Substring(10) : "";
        string? host = null;
        string message = body;

        // A leading "[...]" is taken as the host tag and removed from the message. close > 1 needs
        // at least one character inside, so "[]" stays in the message.
        if (body.StartsWith("[", StringComparison.Ordinal))
        {
            int close = body.IndexOf(']');
            if (close > 1)
            {
                host = VDiskNameBuilder.ExtractHostName(body.Substring(1, close - 1));
                message = body.Substring(close + 1).TrimStart();
            }
        }

        // The phase-header prefix is the text of the start template before its "{0}" placeholder,
        // trimmed. If the template has no placeholder, all of it is used.
        string startTemplate = L.Get("Log_StartingImaging");
        int placeholder = startTemplate.IndexOf("{0}", StringComparison.Ordinal);
        string startPrefix = (placeholder >= 0 ? startTemplate.Substring(0, placeholder) : startTemplate).Trim();

        // Only lines without a host tag whose text starts with that prefix, ignoring case, become
        // headers. An empty prefix turns this check off.
        if (host == null && startPrefix.Length > 0 && message.StartsWith(startPrefix, StringComparison.OrdinalIgnoreCase))
            return BuildPhaseHeader(time, message);

        return BuildLogRow(time, host, message, DetectSev(message));
    }

    private UIElement BuildLogLegend()
    {
        var sp = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0),
        };
        // One legend item is added per severity, in the order Ok, Info, Action, Warn, Error.
        AddLegendItem(sp, LogSev.Ok, L.Get("Imaging_Log_Leg_Ok"), 86, 180, 233);
        AddLegendItem(sp, LogSev.Info, L.Get("Imaging_Log_Leg_Info"), 144, 144, 160);
        AddLegendItem(sp, LogSev.Action, L.Get("Imaging_Log_Leg_Action"), 230, 159, 0);
        AddLegendItem(sp, LogSev.Warn, L.Get("Imaging_Log_Leg_Warn"), 240, 228, 66);
        AddLegendItem(sp, LogSev.Error, L.Get("Imaging_Log_Leg_Error"), 225, 87, 89);
        return sp;
    }

    /// <summary>
    /// Builds a full-width "IMAGING A NEW TARGET" phase header — accent strip,
    /// play glyph, bold title, right-aligned timestamp. Visually louder
    /// than an ordinary log row so each new target's block stands apart.
    /// </summary>
    private UIElement BuildPhaseHeader(string time, string msg)
    {
        var border = new Border
        {
            Margin = new Thickness(8, 10, 12, 4),
            Padding = new Thickness(12, 7, 12, 7),
            CornerRadius = new CornerRadius(6),
            Background = _logPhaseHeaderBg,
            BorderThickness = new Thickness(3, 0, 0, 0),
            BorderBrush = Res("PrimaryBrush"),
        };

        // Auto, star, auto columns: the glyph and the timestamp take their natural width, and the
        // title fills the rest and wraps.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var glyph = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M8 5v14l11-7z"),
            Fill = Res("PrimaryBrush"),
            Width = 13,
            Height = 13,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };
        Grid.SetColumn(glyph, 0);
        grid.Children.Add(glyph);

        var title = new TextBlock
        {
            Text = msg,
            FontFamily = _logUiFont,
            FontWeight = FontWeights.Bold,
            FontSize = 13,
            Foreground = Res("OnBackgroundBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetColumn(title, 1);
        grid.Children.Add(title);

        var timestamp = new TextBlock
        {
            Text = time,
            FontFamily = _logMonoFont,
            FontSize = 11,
            Foreground = Res("MutedBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(timestamp, 2);
        grid.Children.Add(timestamp);

        border.Child = grid;
        return border;
    }

    /// <summary>
    /// Builds a full-width message row: fixed 70-px monospace timestamp,
    /// fixed 22-px severity-glyph slot, fixed 118-px host chip slot, and a
    /// star-sized message. Because every row is one <c>Grid</c> with shared
    /// column definitions, the leading glyphs and host chips land at a single
    /// vertical axis regardless of the label width. Message colour encodes
    /// severity.
    /// </summary>
    private UIElement BuildLogRow(string time, string? host, string msg, LogSev sev)
    {
        // Action rows whose message IsRunningStep matches get the reload icon in place of the
        // usual Action icon.
        var (accent, foreground, icon) = SevVisual(sev);
        if (sev == LogSev.Action && IsRunningStep(msg))
            icon = SevReload(Rgb(230, 159, 0));

        var row = new Border
        {
            BorderThickness = new Thickness(3, 0, 0, 0),
            BorderBrush = accent,
            Padding = new Thickness(11, 2, 14, 2),
        };
        // Only Error and Warn rows get a tinted background; all other rows stay transparent.
        row.Background = sev switch
        {
            LogSev.Error => WelvaTo.App.Views.Controls.LogPalette.ErrorRowBg,
            LogSev.Warn => WelvaTo.App.Views.Controls.LogPalette.WarnRowBg,
            _ => Brushes.Transparent,
        };
        // The icon is stored in the Tag only for Action rows. UpdateActivityPulse reads it to
        // pulse the last row.
        row.Tag = sev == LogSev.Action ? icon : null;

        var grid = new Grid();
        // The columns have fixed widths, so the glyph, chip and message columns line up across
        // rows that are built separately.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var timeText = new TextBlock
        {
            Text = time,
            FontFamily = _logMonoFont,
            FontSize = 12,
            Foreground = _logTimeBrush,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 0, 0),
        };
        Grid.SetColumn(timeText, 0);
        grid.Children.Add(timeText);

        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.Margin = new Thickness(0, 1, 0, 0);
        Grid.SetColumn(icon, 1);
        grid.Children.Add(icon);

        // Without a host, the chip column stays empty but keeps its 118 px width, so messages
        // still start in the same place.
        if (host != null)
        {
            var chip = new Border
            {
                Background = _logChipBg,
                BorderBrush = _logChipBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(7, 1, 7, 1),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 8, 0),
                Child = new TextBlock
                {
                    Text = host,
                    FontFamily = _logMonoFont,
                    FontSize = 11,
                    Foreground = _logChipText,
                },
            };
            Grid.SetColumn(chip, 2);
            grid.Children.Add(chip);
        }

        var messageText = new TextBlock
        {
            Text = msg,
            FontFamily = _logMonoFont,
            FontSize = 12.5,
            Foreground = foreground,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(messageText, 3);
        grid.Children.Add(messageText);

        row.Child = grid;
        return row;
    }
}
