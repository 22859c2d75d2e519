using System.Diagnostics;

namespace MelnoNia.Agent;

/// <summary>
/// Runs one imaging job on the master target, as the scheduled task the App registers starts it:
/// feedback channel, pre-sealing script, sealing, inventory, disk analysis, imaging wizard and its
/// log, result, post-sealing script and undo of the sealing.
/// </summary>
internal static class Program
{
    /// <summary>The imaging wizard's log, read from the wizard's folder after it exits.</summary>
    internal const string WizardLogName = "ImagingWizard.log";

    /// <summary>
    /// Roots of shares connected during this job, compared case-insensitively so each root is
    /// connected only once; every entry is cancelled at the end of RunAsync.
    /// </summary>
    private static readonly HashSet<string> _shares = new(StringComparer.OrdinalIgnoreCase);

    private static async Task<int> Main(string[] args)
    {
        var o = AgentOptions.Parse(args);
        // A scheduled task has no console: with --debug-log everything goes to a file beside the exe.
        if (o.DebugLog)
        {
            // Appends across runs and flushes every line, so the file keeps what was written even
            // if the task is ended abruptly.
            var writer = new StreamWriter(Path.Combine(AppContext.BaseDirectory, "MelnoNia.Agent.log"), append: true) { AutoFlush = true };
            Console.SetOut(writer);
            Console.SetError(writer);
        }
        return await RunAsync(o);
    }

    internal static async Task<int> RunAsync(AgentOptions o)
    {
        var mt = Environment.MachineName;
        var jobStart = DateTime.Now;
        Log($"Job {o.JobId} auf {mt}: vDisk '{o.Name}', Store '{o.Store}'");

        using var fb = new FeedbackSender { OnLog = Log };
        // A failed connection does not stop the job; it runs on and the Send calls below are still
        // made.
        if (!fb.TryConnect(o.FeedbackIp, o.FeedbackPort, o.JobId, o.FeedbackPin, o.FeedbackAuth))
            Log($"Feedback: keine Verbindung zu {o.FeedbackIp}:{o.FeedbackPort}, Agent arbeitet offline weiter");
        using var cts = new CancellationTokenSource();
        // Cancel only trips the token, which is checked before inventory and before the wizard and
        // is passed into the wizard run, so the pre-sealing script and sealing finish first.
        fb.OnCancelReceived = () => { Log("Abbruch vom Server empfangen"); cts.Cancel(); };
        // Waits up to 30 s only when connected; otherwise the credential is null for every share
        // connection and script.
        var cred = fb.IsConnected ? fb.WaitForCredential(TimeSpan.FromSeconds(30)) : null;
        Log(cred is null ? "Kein Credential empfangen" : $"Credential fuer {cred.Value.User} empfangen");
        fb.SendStarted(o.JobId, mt);

        var sealing = new SealingSteps(Log);
        // Stays 1 when the job is cancelled or throws.
        int exitCode = 1;
        try
        {
            var scriptWarnings = new List<string>();
            if (RunHookScript(o.SealingScript, o.ScriptTimeout, cred) is { } preWarning) scriptWarnings.Add(preWarning);

            sealing.Apply(o);
            if (o.HygieneDns || o.HygieneDhcp)
            {
                var hygiene = new SealingHygieneRunner(new Win32RegistryEditor())
                    .Run(o.HygieneDns, o.HygieneDhcp, SealingHygiene.ParseControlSets(o.HygieneControlSets));
                Log($"Hygiene: {hygiene.RemovedKeys.Count} Keys, {hygiene.RemovedValues.Count} Werte entfernt, {hygiene.MissingCount} nicht vorhanden, {hygiene.Warnings.Count} Warnungen");
                foreach (var w in hygiene.Warnings) Log("Hygiene-Warnung: " + w);
                if (o.SealDebug)
                    foreach (var r in hygiene.RemovedKeys.Concat(hygiene.RemovedValues)) Log("Hygiene entfernt: " + r);
            }
            cts.Token.ThrowIfCancellationRequested();

            var inv = new InventoryCollector().Collect();
            inv.VDiskName = o.Name;
            fb.SendInventory(o.JobId, mt, inv);

            var da = DiskAnalyzer.Analyze(o.Speed);
            fb.SendStorage(o.JobId, mt, BuildStorageLayout(da));
            fb.SendRunning(o.JobId, mt, 10, "Disk: " + da.Summary);
            fb.SendRunning(o.JobId, mt, 15, "Imaging initialization ...");

            // The store share is connected first, so the .scriptwarn file can be written into it.
            if (HookScript.IsUnc(o.Store)) ConnectShare(o.Store, cred);
            if (scriptWarnings.Count > 0)
                HiddenFile.Write(Path.Combine(o.Store, o.Name + ".scriptwarn"), string.Join(Environment.NewLine, scriptWarnings));
            cts.Token.ThrowIfCancellationRequested();

            // With no directory in o.Wizard, the log name resolves against the current directory.
            var wizardLog = Path.Combine(Path.GetDirectoryName(o.Wizard) ?? "", WizardLogName);
            // Taken before the wizard starts, so only a log written during this run is accepted.
            var wizardStart = DateTime.Now;
            int rc = await ImagingRunner.RunAsync(o.Wizard, o.Name, o.Store, da.UsedFormatted, da.EstimatedMinutes,
                jobStart, cts.Token, (percent, message) => fb.SendRunning(o.JobId, mt, percent, message));

            // A log not written during this run belongs to an earlier one and is not read.
            var logText = File.Exists(wizardLog) && File.GetLastWriteTime(wizardLog) >= wizardStart
                ? File.ReadAllText(wizardLog) : "";
            // The outcome comes from the wizard's log, not from rc: Success returns 0 even when rc
            // is non-zero.
            var result = ImagingWizardLogParser.Parse(logText, ImagingWizardLogParser.DefaultSuccessMarker,
                ImagingWizardLogParser.DefaultFailureMarker, ImagingWizardLogParser.DefaultBenignPatterns);
            Log($"Wizard-Log: {result.Status}");
            switch (result.Status)
            {
                case IwParseStatus.Success:
                    fb.SendDone(o.JobId, mt, "OK");
                    exitCode = 0;
                    break;
                case IwParseStatus.Failed:
                    fb.SendError(o.JobId, mt, result.Cause ?? "rc=" + rc);
                    // A failure never returns 0: rc=5 gives 5, rc=0 gives 1.
                    exitCode = rc != 0 ? rc : 1;
                    break;
                default:
                    // With no Cause, "rc=3 " trims to "rc=3".
                    fb.SendError(o.JobId, mt, $"rc={rc} {result.Cause}".Trim());
                    exitCode = rc != 0 ? rc : 1;
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            Log("Job abgebrochen");
            fb.SendCancelled(o.JobId, mt);
        }
        catch (Exception ex)
        {
            Log("Fehler: " + ex.Message);
            fb.SendError(o.JobId, mt, ex.Message);
        }

        // Runs after success, error or cancel alike; its warning is only logged, because the
        // .scriptwarn file was written before the wizard ran.
        if (RunHookScript(o.PostSealingScript, o.ScriptTimeout, cred) is { } postWarning) Log("Post-Sealing-Script: " + postWarning);
        // Sealing is undone on every path that reaches here, including cancel and error.
        sealing.Undo();
        foreach (var share in _shares) AgentSmb.Cancel(share);
        Log($"Ende, ExitCode {exitCode}");
        return exitCode;
    }

    /// <summary>
    /// The shape Core's StorageJsonParser reads: the boot disk with its C: volume.
    /// </summary>
    internal static object BuildStorageLayout(DiskAnalysis da) => new
    {
        BootDiskNumber = 0u,
        Disks = new[]
        {
            new { DiskNumber = 0u, IsBootDisk = true, Volumes = new[] { new { DriveLetter = "C:", da.TotalBytes, da.UsedBytes } } }
        }
    };

    /// <summary>
    /// Runs a pre- or post-sealing script from a local temp copy, within the timeout. Problems
    /// come back as a "NAME|REASON|1" line for the .scriptwarn file; null when it ran cleanly or no
    /// script is set.
    /// </summary>
    private static string? RunHookScript(string scriptPath, int timeoutSeconds, (string User, string Pwd)? cred)
    {
        // No configured script is not a warning.
        if (string.IsNullOrWhiteSpace(scriptPath)) return null;
        var name = Path.GetFileName(scriptPath);
        // Any exception, from substitution, copy, start or wait, becomes a warning line, so
        // callers get a result instead of an exception.
        try
        {
            // Unset environment variables are substituted as empty strings.
            var path = HookScript.SubstituteDcVars(scriptPath,
                Environment.GetEnvironmentVariable("LOGONSERVER") ?? "",
                Environment.GetEnvironmentVariable("USERDNSDOMAIN") ?? "",
                Environment.GetEnvironmentVariable("USERDOMAIN") ?? "");
            if (HookScript.Classify(path) == HookScript.Kind.Unsupported) return $"{name}|unsupported script type|1";
            // The share is connected before File.Exists, so the check runs with that connection.
            if (HookScript.IsUnc(path)) ConnectShare(path, cred);
            if (!File.Exists(path)) return $"{name}|not found|1";

            // The first 8 hex characters of a new GUID keep repeated runs from colliding in the
            // temp folder; the script runs from this local copy.
            var tmp = Path.Combine(Path.GetTempPath(), HookScript.BuildTempName(path, "MelnoNia_" + Guid.NewGuid().ToString("N")[..8]));
            File.Copy(path, tmp, overwrite: true);
            try
            {
                var (fileName, arguments) = HookScript.BuildCommand(tmp);
                var sw = Stopwatch.StartNew();
                using var proc = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = true })!;
                if (!proc.WaitForExit(TimeSpan.FromSeconds(timeoutSeconds)))
                {
                    // Kill can fail if the process exits in the meantime; the timeout warning is
                    // returned either way.
                    try { proc.Kill(entireProcessTree: true); } catch { }
                    return $"{name}|timeout after {timeoutSeconds}s|1";
                }
                Log($"{name}: ExitCode {proc.ExitCode} nach {HookScript.FormatDuration(sw.ElapsedMilliseconds)}");
                return proc.ExitCode == 0 ? null : $"{name}|exit code {proc.ExitCode}|1";
            }
            finally { try { File.Delete(tmp); } catch { } }
        }
        catch (Exception ex) { return $"{name}|{ex.Message}|1"; }
    }

    private static void ConnectShare(string path, (string User, string Pwd)? cred)
    {
        var root = AgentSmb.ExtractUncRoot(path);
        // Only successful connects are recorded, so a failed root is retried on the next call and
        // is not cancelled at the end.
        if (_shares.Contains(root)) return;
        // Failures are only logged; the caller goes on regardless.
        try
        {
            // Without a credential both arguments are null.
            int err = AgentSmb.Connect(root, cred?.Pwd!, cred?.User!);
            if (err == 0) _shares.Add(root);
            Log(err == 0 ? $"SMB: {root} verbunden" : $"SMB: {root} Fehler {err}");
        }
        catch (Exception ex) { Log($"SMB: {root}: {ex.Message}"); }
    }

    private static void Log(string message) => Console.WriteLine("[Agent] " + message);
}
