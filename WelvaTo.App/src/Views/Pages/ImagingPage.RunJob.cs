/*
 * Runs one imaging job for a single target machine from start to finish and reports the outcome
 * through the job row's status, the page log, notifications, optional mail and a history entry. A
 * long chain of pre-flight checks runs first: credentials, store, DNS, reachability, SMB and
 * firewall on both sides, store write access, WinRM, tool presence, hook scripts, capacity, sync
 * targets and name collision. Next come an optional or forced reboot, agent deployment over the
 * admin share and a scheduled task that starts the agent with a secure feedback channel. The
 * method then waits for the agent's result and may import the image, distribute it across the farm
 * and verify replicas. Local flags set along the way (imagingOk, tcpSuccess, the firewall flags,
 * connections, certificate and listener) are read by the finally block, which mails on silent
 * failures, records history, removes agent tasks and undoes temporary firewall rules.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

using WelvaTo.Core;
using WelvaTo.Core.History;
using WelvaTo.Core.IO;
using WelvaTo.Core.Notifications;
using WelvaTo.Core.EVBENOR;
using WelvaTo.Core.Imaging;
using WelvaTo.Core.Security;
using WelvaTo.Core.Help;
using WelvaTo.App.Services;
using Serilog;

namespace WelvaTo.App.Views.Pages;

public sealed partial class ImagingPage : System.Windows.Controls.Page
{
    /// <summary>
    /// Normal failures never throw: each one sets an error status on the job row and returns.
    /// Cancellation and unexpected exceptions are caught inside and turned into a status. The
    /// agent's outcome arrives through the feedback listener callback, which completes the two
    /// TaskCompletionSources created here.
    /// </summary>
    private async Task RunImagingJobAsync(ImagingJobRow job, CancellationToken ct)
    {
        // Captured in UTC and reused for the mail duration, the failure mails and the StartedAt
        // and DurationMinutes fields of the history entry.
        var jobStart = DateTime.UtcNow;

        var target     = job.TargetFqdn;
        // resolvedTarget is the name used for reachability, WinRM and every remote PowerShell
        // call. The raw target string prefixes log lines and is what notifications, mails and the
        // boot-source and session checks receive.
        var resolvedTarget = HostnameResolver.ResolveBestName(target);

        // The user must be non-blank and the password non-empty. This return happens before the
        // try block, so no failure mail, history entry, task cleanup or firewall removal follows
        // it.
        if (string.IsNullOrWhiteSpace(_settings.ImagingUser) || string.IsNullOrEmpty(_settings.ImagingPassword))
        {
            Log($"[{target}] " + L.Get("Log_ImagingPasswordMissing"));
            job.SetStatus(L.Get("Imaging_Status_CredMissing"), PageStyles.Error);
            return;
        }

        // Secure Boot certificate check: a pending fix forces a reboot before imaging.
        var secureBootFixPending = await CheckSecureBootCertsAsync(job, resolvedTarget, ct);

        // When job.Store is null, all three store values fall back to empty strings. An empty
        // storeName skips the host-provides-store check below.
        var diskName = job.DiskName;
        var storePath = job.Store?.EffectivePath ?? "";
        var storeName = job.Store?.StoreName    ?? "";
        var siteName  = job.Store?.SiteName      ?? "";
        // A random eight-character suffix keeps the task name unique per run. The pre-start stop
        // step and the cleanup in finally match on the 'MelnoNiaImaging_*' prefix, so they also
        // catch tasks left behind by earlier runs.
        var agentName = "MelnoNiaImaging_" + Guid.NewGuid().ToString("N").Substring(0, 8);

        // Store path seen by the agent on the imaging EVBENOR.
        var imagingEvbenor  = string.IsNullOrWhiteSpace(job.ImagingTargetEvbenor)
            ? Environment.MachineName
            : job.ImagingTargetEvbenor;
        // The agent writes to a store that is local to another EVBENOR only when the store is not a
        // shared UNC path and the imaging EVBENOR is not this host. That case needs the pull step
        // before the farm sync.
        var remoteImagingEvbenor = !job.StoreIsSharedUnc && !imagingEvbenor.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        // agentStorePath is the store location as the imaging EVBENOR sees it. It goes to the
        // agent as --store and is used for the name-collision check. The writability probe, the
        // warning file and the import look under storePath instead.
        var agentStorePath = BuildAgentStorePath(job.Store, imagingEvbenor);

        // One farm cache serves the sync-target check. It is replaced by a fresh instance after
        // imaging, and that new instance serves the pull, sync, alignment and verify calls. Its
        // statistics are logged in the finally block.
        var farmCache = _evbenor.CreateFarmCache();

        // result is only assigned by the import step. It stays null when auto-import is off or the
        // agent failed.
        EvbenorResult? result = null;
        var mailSyncInfo    = "";
        var tcpSuccess      = false;
        var mailSyncFailed  = false;
        // imagingOk stays false on every early return inside the try. The finally block uses that,
        // together with a non-cancelled token, to send a failure mail for jobs that stopped
        // without a final verdict.
        var imagingOk       = false;
        // firewallCreated tracks the rule added on the MT, and ownFwRuleSet tracks the rule added
        // on this host. Each decides a separate removal in the finally block.
        var firewallCreated = false;
        var ownFwRuleSet    = false;
        // serverIp starts as the target name and is replaced by the resolved IPv4 address. After
        // that it feeds the port probes, the UNC roots, this host's firewall rule and the UDP
        // egress probe.
        var serverIp        = target;
        SmbConnection? storeConnection = null;
        SmbConnection? mtConnection    = null;
        X509Certificate2? serverCert   = null;
        AgentFeedbackListener? listener = null;
        var sealingScript     = "";
        var postSealingScript = "";

        // Cluster-wide job id — shared with the agent (--job-id) so station-level script warnings
        // can be matched back to this job.
        var jobId = job.JobId != Guid.Empty ? job.JobId : Guid.NewGuid();
        // Writing the id back keeps job.JobId, the listener registration, the progress board and
        // the agent's --job-id on the same value. An id already set on the row is kept.
        job.JobId = jobId;

        // The feedback callback completes this with the agent's final result, and WaitForDoneAsync
        // receives it. Asynchronous continuations keep the awaiting code from running inline on
        // the thread that completes it.
        TaskCompletionSource<(bool Success, string Message)> tcpTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

        // The outer try exists only for its finally block, so cleanup also runs after the many
        // early returns in the inner block.
        try
        {
            // The inner try turns cancellation and any other exception into a job status. In both
            // catch branches imagingOk becomes true, so the finally block sends no second mail.
            try
            {
                job.SetStatus(L.Get("Imaging_Status_PreFlight"), PageStyles.Muted);
                Log($"[{target}] " + L.Get("Log_ReadinessCheck"));
                Log($"[{target}] " + string.Format(L.Get("Log_UsingHostname"), resolvedTarget));

                // The check runs only when a store name is known, and only a result equal to false
                // stops the job with a notification.
                if (!string.IsNullOrEmpty(storeName) && await _evbenor.HostProvidesStoreAsync(storeName) == false)
                {
                    Log($"[{target}] " + string.Format(L.Get("Log_StoreNotProvidedByHost"), storeName));
                    NotificationCenter.Add(HelpTopic.StoreNotProvidedByHost, NotificationSeverity.Error, storeName);
                    job.SetStatus(L.Get("Imaging_Status_StoreNotProvided"), PageStyles.Error);
                    return;
                }

                // Only an IPv4 address is accepted. A name that resolves to IPv6 alone fails here
                // with the DNS notification.
                var ip = HostnameResolver.ResolveIPv4(resolvedTarget);
                if (ip == null)
                {
                    Log($"[{target}] " + string.Format(L.Get("Log_NoIPv4Resolvable"), resolvedTarget));
                    NotificationCenter.Add(HelpTopic.DnsUnresolved, NotificationSeverity.Error, resolvedTarget);
                    job.SetStatus(L.Get("Imaging_Status_DnsNoIPv4"), PageStyles.Error);
                    return;
                }
                serverIp = ip;
                Log($"[{target}] " + L.Get("Log_IPv4Resolved"));

                // The reachability check uses the resolved name. The same checker instance is
                // reused later for the port 445 and 5985 probes against the IP address.
                var reachChecker = new ReachabilityChecker();
                var reach = await reachChecker.CheckAsync(resolvedTarget, ct);
                if (!reach.IsReachable)
                {
                    Log($"[{target}] " + string.Format(L.Get("Log_NotReachable"), reach.Detail));
                    job.SetStatus(L.Get("Imaging_Status_Unreachable"), PageStyles.Error);
                    return;
                }
                Log($"[{target}] " + string.Format(L.Get("Log_NetworkReachable"), ShortHostname(resolvedTarget)));

                // SMB-445 reachability of the MT: when blocked, open it with a firewall rule (if allowed).
                var smb445Open = await reachChecker.CheckPortAsync(serverIp, 445, ct);
                // Port 445 on the MT is closed. In Disabled mode the job stops. In any other mode
                // this code tries to create an inbound rule on the MT remotely.
                if (!smb445Open)
                {
                    if (_settings.SmbFirewallRule == SmbFirewallRuleMode.Disabled)
                    {
                        Log($"[{target}] " + L.Get("Log_Smb445Blocked"));
                        NotificationCenter.Add(HelpTopic.SmbBlocked, NotificationSeverity.Error, target);
                        job.SetStatus(L.Get("Imaging_Status_Port445Blocked"), PageStyles.Error);
                        return;
                    }
                    Log($"[{target}] " + L.Get("Log_FwCreating"));
                    job.SetStatus(L.Get("Imaging_Status_Firewall"), PageStyles.Primary);
                    try
                    {
                        // Two lists come back: all collected remote addresses and the subset
                        // usable as session addresses. An empty first list means no address was
                        // found at all. An empty second list with a non-empty first list logs up
                        // to eight of the addresses and stops.
                        var (remoteIps, remoteSessions) = await CollectSmbRemoteIpsAsync();
                        if (remoteIps.Count == 0)
                        {
                            Log($"[{target}] " + L.Get("Log_FwNoServerIp"));
                            job.SetStatus(L.Get("Imaging_Status_FirewallError"), PageStyles.Error);
                            return;
                        }
                        if (remoteSessions.Count == 0)
                        {
                            Log($"[{target}] " + string.Format(L.Get("Log_FwAllIPv6"),
                                remoteIps.Count, string.Join(", ", remoteIps.Take(8))));
                            job.SetStatus(L.Get("Imaging_Status_FirewallError"), PageStyles.Error);
                            return;
                        }

                        // The rule body is built from the session addresses, then wrapped by
                        // BuildRemoteScript to run on the resolved target. ParseResult combines
                        // the success flag, stdout and stderr into a created verdict and a detail
                        // text.
                        var fwBody = SmbFirewallHelper.BuildScriptBody(RemoteAddressFilter.BuildPowerShellArray(remoteSessions));
                        var (fwOk, fwOut, fwErr) = await RunPowerShellDetailedAsync(BuildRemoteScript(resolvedTarget, fwBody), ct);
                        var (created, fwDetail) = SmbFirewallHelper.ParseResult(fwOk, fwOut, fwErr);
                        if (!created)
                        {
                            Log($"[{target}] " + string.Format(L.Get("Log_FwCreateFailed"), fwDetail));
                            job.SetStatus(L.Get("Imaging_Status_FirewallError"), PageStyles.Error);
                            return;
                        }
                        // Set only after ParseResult confirms creation. The finally block then
                        // removes 'MelnoNia-SMB-In' on the MT, but only in Temporary mode.
                        firewallCreated = true;
                        Log($"[{target}] " + string.Format(L.Get("Log_FwCreated"),
                            remoteSessions.Count, _settings.SmbFirewallRule));
                        remoteSessions = null!;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception fwEx)
                    {
                        // Any non-cancellation failure while building or running the rule stops
                        // the job with the same firewall status as a failed creation. Cancellation
                        // is rethrown by the catch above and ends in the outer cancel handler.
                        Log($"[{target}] " + string.Format(L.Get("Log_FwError"), fwEx.Message));
                        job.SetStatus(L.Get("Imaging_Status_FirewallError"), PageStyles.Error);
                        return;
                    }
                }

                // These two checks run locally, on this EVBENOR host, not on the MT. They test whether
                // inbound SMB from the MT is already allowed, and whether that allowance comes
                // from this tool's own rule.
                var checkRes = await RunPowerShellDetailedAsync(SmbFirewallHelper.BuildCheckScript(), ct);
                // Item2 is the standard output of the check script, which ParseCheckResult
                // interprets.
                var checkOutput = checkRes.Item2;

                var ownCheckRes = await RunPowerShellDetailedAsync(SmbFirewallHelper.BuildOwnRuleCheckScript(), ct);
                // ownRuleSet tells whether this tool's own rule already exists on this host. It
                // decides both the branch below and whether the finally block removes the rule
                // again.
                var ownRuleSet = SmbFirewallHelper.ParseOwnRuleResult(ownCheckRes.Item2);

                // SMB counts as already open when inbound access is allowed and either the
                // allowance does not come from this tool's own rule, or rule creation is disabled.
                // Example: access is allowed only by the own rule and the mode is Temporary. That
                // case goes to the else branch and the rule is written again.
                if (SmbFirewallHelper.ParseCheckResult(checkOutput)
                    && (!ownRuleSet || _settings.SmbFirewallRule == SmbFirewallRuleMode.Disabled))
                {
                    Log($"[{target}] " + L.Get("Log_EvbenorFwAlreadyOpen"));
                }
                else
                {
                    // Blocked inbound SMB with rule creation disabled cannot be repaired here, so
                    // the job stops.
                    if (_settings.SmbFirewallRule == SmbFirewallRuleMode.Disabled)
                    {
                        Log($"[{target}] " + L.Get("Log_EvbenorFwBlocked"));
                        job.SetStatus(L.Get("Imaging_Status_EvbenorFwBlocked"), PageStyles.Error);
                        return;
                    }

                    var serverIpArray = $"@('{serverIp}')";
                    if (string.IsNullOrEmpty(serverIpArray))
                    {
                        Log($"[{target}] " + L.Get("Log_EvbenorFwNoMtIp"));
                        job.SetStatus(L.Get("Imaging_Status_EvbenorFwError"), PageStyles.Error);
                        return;
                    }
                    Log($"[{target}] " + string.Format(L.Get("Log_EvbenorFwCreating"), _settings.SmbFirewallRule, serverIpArray));

                    // Unlike the MT rule, this script runs on this host itself: it is not wrapped
                    // in BuildRemoteScript.
                    var (evbenorCreateOk, evbenorCreateOut, evbenorCreateErr) = await RunPowerShellDetailedAsync(
                        SmbFirewallHelper.BuildScriptBody(serverIpArray), ct);
                    var (evbenorCreated, evbenorDetail) = SmbFirewallHelper.ParseResult(evbenorCreateOk, evbenorCreateOut, evbenorCreateErr);
                    if (!evbenorCreated)
                    {
                        Log($"[{target}] " + string.Format(L.Get("Log_EvbenorFwCreateFailed"), evbenorDetail));
                        job.SetStatus(L.Get("Imaging_Status_EvbenorFwError"), PageStyles.Error);
                        return;
                    }
                    // Removal is recorded only when the own rule did not exist before this run. A
                    // rule already present from an earlier run is rewritten but not removed by
                    // this run's finally block.
                    ownFwRuleSet = !ownRuleSet;
                    Log($"[{target}] " + string.Format(L.Get("Log_EvbenorFwCreated"), _settings.SmbFirewallRule));
                }

                // Store access with the store credentials (T1 = EvbenorStoreUser, T2 = fallback).
                var localDomain    = EvbenorService.GetLocalDnsSuffix();
                // These store credentials are reused later for hook resolution and, when
                // EvbenorStoreUser is set, as the script credentials handed to the agent.
                var (storeUser, storePass) = _settings.GetStoreCredentials();
                var credSet        = string.IsNullOrWhiteSpace(_settings.EvbenorStoreUser) ? "T2-Fallback" : "T1-EvbenorStoreUser";

                // The condition is also true when job.Store is null, so a missing store object is
                // treated as a remote share and a connection is attempted.
                if (job.Store?.IsLocalVolume != true)
                {
                    // The job stops only when the connection is null and an error text came back.
                    // A null connection with an empty error lets the job continue without a
                    // connection object.
                    storeConnection = SmbConnection.TryConnect(storePath, storeUser, storePass, out var sErr, localDomain);
                    if (storeConnection is null && !string.IsNullOrEmpty(sErr))
                    {
                        Log($"[{target}] " + L.Get("Log_StoreConnFailed"));
                        NotificationCenter.Add(HelpTopic.StoreConnectionFailed, NotificationSeverity.Error, target);
                        Serilog.Log.Debug("[{Target}] Store SMB error: {Error}", target, sErr);
                        job.SetStatus(L.Get("Imaging_Status_SmbError"), PageStyles.Error);
                        return;
                    }
                    if (storeConnection != null)
                    {
                        // BuildWNetUser combines the local DNS suffix and the user for logging.
                        // Only a shortened form reaches the visible log, while the full name and
                        // credential set go to the debug log.
                        var qualUser = SmbConnection.BuildWNetUser(localDomain, storeUser);
                        Log($"[{target}] " + string.Format(L.Get("Log_StoreConnOk"), ShortUser(qualUser)));
                        Serilog.Log.Debug("[{Target}] Store SMB qualUser={QualUser} credSet={Satz}", target, qualUser, credSet);
                    }
                }
                else Log($"[{target}] " + L.Get("Log_LocalStore"));

                // A GUID in the name keeps parallel jobs writing probe files in the same store
                // from colliding. The write and delete together prove the store is both writable
                // and deletable.
                var testFile = Path.Combine(storePath, $"evbenor_forge_test_{Guid.NewGuid():N}.tmp");
                try
                {
                    await File.WriteAllTextAsync(testFile, "test", ct);
                    File.Delete(testFile);
                }
                catch (OperationCanceledException)
                {
                    // Job-Abbruch absichtlich: keinen Store-Fehler melden (Cancel ≠ Fehler) —
                    // Testdatei ggf. trotzdem aufräumen; die Exception propagiert zur äußeren
                    // Behandlung, die den Abbruch neutral meldet.
                    try { if (File.Exists(testFile)) File.Delete(testFile); }
                    catch { /* Bereinigung ist Best-Effort */ }
                    // Rethrown so the outer cancellation handler sets the neutral Cancelled status
                    // instead of a store error.
                    throw;
                }
                catch (Exception storeEx)
                {
                    // Schreib-/Löschprobe der Probedatei schlug fehl — meist ist der
                    // Store-Pfad nicht erreichbar oder nicht beschreibbar (Freigabe, Rechte, voll).
                    Log($"[{target}] " + string.Format(L.Get("Log_StoreNotWritable"), storeEx.Message));
                    // Reported as a store problem together with a help notification. The probe
                    // file is removed if it was left behind.
                    NotificationCenter.Add(HelpTopic.StoreNotWritable, NotificationSeverity.Error, target);
                    job.SetStatus(L.Get("Imaging_Status_StoreError"), PageStyles.Error);
                    try { if (File.Exists(testFile)) File.Delete(testFile); }
                    catch { /* Bereinigung ist Best-Effort */ }
                    return;
                }

                Log($"[{target}] " + L.Get("Log_CheckingConn"));
                // WinRM must work: the firewall rule, tool check, disk query, reboot checks, task
                // script and cleanup all go through remote PowerShell.
                var (winrmOk, winrmErr) = await ValidateWinRMAsync(resolvedTarget, ct);
                if (!winrmOk)
                {
                    Log($"[{target}] " + string.Format(L.Get("Log_WinRmConnError"), winrmErr));
                    // On a WinRM failure, a port 5985 probe picks the help topic: open port points
                    // to access denied, closed port to the port itself.
                    var port5985Open = await reachChecker.CheckPortAsync(serverIp, 5985, ct);
                    NotificationCenter.Add(port5985Open ? HelpTopic.WinRmAccessDenied : HelpTopic.WinRmPortClosed, NotificationSeverity.Error, target);
                    job.SetStatus(L.Get("Imaging_Status_ConnError"), PageStyles.Error);
                    return;
                }

                var componentCheck = await RunPowerShellAndGetOutputAsync(
                    BuildRemoteScript(resolvedTarget, $"Test-Path '{EscapePs(_settings.ImagingToolPath)}'"), ct);
                // Only an exact "false" from Test-Path stops the job. Empty output or error text
                // passes this check.
                if (componentCheck.Trim().ToLowerInvariant() == "false")
                {
                    Log($"[{target}] " + L.Get("Log_ComponentNotFound"));
                    Serilog.Log.Debug("[{Target}] ImagingWizard not found: {Path}", target, _settings.ImagingToolPath);
                    job.SetStatus(L.Get("Imaging_Status_WizardMissing"), PageStyles.Error);
                    return;
                }

                // Hook scripts (PreSealing / PostSealing) resolved per job.
                var hooksOk = true;
                // Both hooks are resolved before hooksOk is tested, so a failing pre and post
                // script are both reported in one run. The verdict "use" fills the script path
                // passed to the agent. Any other verdict besides "fail" leaves it empty.
                var position = job.Position;
                var shortName = ShortHostname(resolvedTarget);
                if (!string.IsNullOrWhiteSpace(_settings.SealingScriptPath))
                {
                    var (preVerdict, preScript) = await ResolveHookForJobAsync(L.Get("Log_PreScriptLabel"), _settings.SealingScriptPath,
                        position, shortName, target, resolvedTarget, storeUser, storePass, localDomain, ct);
                    if (preVerdict == "fail") hooksOk = false;
                    else if (preVerdict == "use") sealingScript = preScript;
                }
                if (!string.IsNullOrWhiteSpace(_settings.PostSealingScriptPath))
                {
                    var (postVerdict, postScript) = await ResolveHookForJobAsync(L.Get("Log_PostScriptLabel"), _settings.PostSealingScriptPath,
                        position, shortName, target, resolvedTarget, storeUser, storePass, localDomain, ct);
                    if (postVerdict == "fail") hooksOk = false;
                    else if (postVerdict == "use") postSealingScript = postScript;
                }
                if (!hooksOk)
                {
                    job.SetStatus(L.Get("Imaging_Status_ScriptCheckFailed"), PageStyles.Error);
                    return;
                }

                // The estimate from the job row is used when positive. Otherwise the C: drive of
                // the MT is queried. A failed or unparseable query only logs, and an estimate of
                // zero or less skips the local capacity check, the sync-target capacity checks,
                // the batch budget and the ETA.
                var estimatedUsedBytes = job.EstimatedUsedBytes;
                if (estimatedUsedBytes <= 0)
                {
                    try
                    {
                        const string diskCmd = "$d = Get-WmiObject Win32_LogicalDisk -Filter \"DeviceID='C:'\" | Select-Object -First 1; if ($d) { Write-Output ('DISKINFO:' + $d.Size + ':' + $d.FreeSpace) }";
                        var diskOut = await RunPowerShellAndGetOutputAsync(BuildRemoteScript(resolvedTarget, diskCmd), ct);
                        // ParseMtDiskUsedBytes reads the DISKINFO:size:free line written by
                        // diskCmd. The debug log shows the result in GB by dividing by 1073741824,
                        // so 53687091200 bytes show as 50.0.
                        estimatedUsedBytes = EvbenorService.ParseMtDiskUsedBytes(diskOut);
                        if (estimatedUsedBytes > 0)
                            Serilog.Log.Debug("[{Target}] MT disk used {Gb:F1} GB (VHDX estimate)",
                                target, estimatedUsedBytes / 1073741824.0);
                        else
                            Log($"[{target}] " + L.Get("Log_DiskInfoMissing"));
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception diskEx)
                    {
                        Log($"[{target}] " + string.Format(L.Get("Log_DiskQueryFailed"), diskEx.Message));
                        Serilog.Log.Warning(diskEx, "[{Target}] MT disk size query failed", target);
                    }
                }

                // Store drive free-space vs. VHDX estimate (local stores only — remote SMB shares can't be queried).
                if (job.Store?.IsLocalVolume == true && estimatedUsedBytes > 0)
                {
                    try
                    {
                        // The drive is taken as the first two characters of the store path, so
                        // "D:\Stores\Gold" gives "D:". A path shorter than two characters yields
                        // an empty string and only logs that the drive is unknown.
                        var storePath2 = job.Store?.Path ?? "";
                        var driveLetter = storePath2.Length >= 2 ? storePath2[..2] : "";
                        if (string.IsNullOrEmpty(driveLetter))
                        {
                            Log($"[{target}] " + L.Get("Log_CapacityDriveUnknown"));
                        }
                        else
                        {
                            var freeBytes = new DriveInfo(driveLetter).AvailableFreeSpace;
                            // EvaluateStoreCapacity compares the estimate with the drive's free
                            // bytes and returns the verdict, the available figure and the needed
                            // figure used in the log.
                            var (capacityOk, avail, needed, _) = EvbenorService.EvaluateStoreCapacity(estimatedUsedBytes, freeBytes);
                            var availGb = avail.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
                            // Display only. This figure is avail divided by VhdxOverheadFactor, e.g. 135.0 GB
                            // available shows as 100.0.
                            var neededGb = (avail / StoreReservationLedger.VhdxOverheadFactor).ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
                            // usedGb carries the needed figure from EvaluateStoreCapacity and
                            // fills the first placeholder of the log text.
                            var usedGb = needed.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
                            if (!capacityOk)
                            {
                                Log($"[{target}] " + string.Format(L.Get("Log_CapacityInsufficient"), usedGb, availGb, neededGb));
                                NotificationCenter.Add(HelpTopic.StoreLowSpace, NotificationSeverity.Error, target);
                                job.SetStatus(L.Get("Imaging_Status_NoDiskSpace"), PageStyles.Error);
                                return;
                            }
                            else
                            {
                                Log($"[{target}] " + L.Get("Log_CapacityOk"));
                            }
                        }
                    }
                    catch (Exception capacityEx)
                    {
                        // This catch has no separate cancellation branch. Any failure of the
                        // capacity check, including a DriveInfo error, is logged as a warning and
                        // the job continues.
                        Log($"[{target}] " + string.Format(L.Get("Log_CapacityCheckFailed"), capacityEx.Message));
                        Serilog.Log.Warning(capacityEx, "[{Target}] Store capacity check failed", target);
                    }
                }

                // Sync targets = every other active EVBENOR of the connected farm that can use the store.
                // Checks WinRM + SMB per target and the free space for this image; any failure aborts.
                if (job.SyncToAllServers)
                {
                    // The credentials are fetched again for the target checks.
                    // CheckSyncTargetsAsync receives this machine's name, and the targets it
                    // returns are the servers checked below.
                    var (syncStoreUser, syncStorePass) = _settings.GetStoreCredentials();

                    Log($"[{target}] " + L.Get("Log_CheckingSyncTargets"));
                    var syncTargets = await _evbenor.CheckSyncTargetsAsync(
                        storeName,
                        Environment.MachineName,
                        syncStoreUser,
                        syncStorePass,
                        farmCache);

                    if (syncTargets.Count > 0)
                    {
                        var allOk = true;
                        // The loop does not stop at the first problem, so every failing target is
                        // logged. When several fail, the status set by the last failing target is
                        // the one that remains.
                        foreach (var t in syncTargets)
                        {
                            // The checks run in order: WinRM first, then SMB, which is fatal only
                            // when rule creation is disabled, then capacity. Capacity is evaluated
                            // only when the image estimate is positive and the target reported a
                            // FreeBytes value of zero or more.
                            if (!t.WinRmReachable)
                            {
                                Log($"[{target}] " + string.Format(L.Get("Log_SyncTargetWinRm"), t.Target, t.Detail));
                                NotificationCenter.Add(HelpTopic.SyncTargetWinRm, NotificationSeverity.Error, t.Target);
                                job.SetStatus(L.Get("Imaging_Status_SyncUnreachable"), PageStyles.Error);
                                allOk = false;
                            }
                            else if (!t.SmbOpen && _settings.SmbFirewallRule == SmbFirewallRuleMode.Disabled)
                            {
                                Log($"[{target}] " + string.Format(L.Get("Log_SyncTargetSmbBlocked"), t.Target));
                                NotificationCenter.Add(HelpTopic.SyncTargetSmbBlocked, NotificationSeverity.Error, t.Target);
                                job.SetStatus(L.Get("Imaging_Status_SyncSmbBlocked"), PageStyles.Error);
                                allOk = false;
                            }
                            else if (estimatedUsedBytes > 0 && t.FreeBytes >= 0)
                            {
                                var (tCapOk, tAvail, tNeeded, _) = EvbenorService.EvaluateStoreCapacity(estimatedUsedBytes, t.FreeBytes);
                                if (!tCapOk)
                                {
                                    var tAvailGb = tAvail.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
                                    var tNeededGb = tNeeded.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
                                    Log($"[{target}] " + string.Format(L.Get("Log_SyncTargetNoSpace"), t.Target, tNeededGb, tAvailGb));
                                    job.SetStatus(L.Get("Imaging_Status_SyncNoDiskSpace"), PageStyles.Error);
                                    allOk = false;
                                }
                                else
                                {
                                    var tAvailGb = tAvail.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
                                    var tNeededGb = tNeeded.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
                                    Log($"[{target}] " + string.Format(L.Get("Log_SyncTargetCapOk"), t.Target, tNeededGb, tAvailGb));
                                }
                            }
                            else
                            {
                                Log($"[{target}] " + string.Format(L.Get("Log_SyncTargetOk"), t.Target));
                            }
                        }

                        // A single failing target aborts the whole job before the reboot or any
                        // change on the MT.
                        if (!allOk)
                            return;
                    }
                    else
                    {
                        Log($"[{target}] " + L.Get("Log_NoSyncServers"));
                    }
                }

                var existingVhdPath  = Path.Combine(agentStorePath, $"{diskName}.vhd");
                var existingVhdxPath = Path.Combine(agentStorePath, $"{diskName}.vhdx");

                // A .vhd or a .vhdx of the same name in the agent's store path blocks the job, so
                // an existing image is never overwritten.
                if (File.Exists(existingVhdPath) || File.Exists(existingVhdxPath))
                {
                    Log($"[{target}] " + string.Format(L.Get("Log_VDiskExists"), diskName));
                    Log($"[{target}] " + L.Get("Log_VDiskExistsHint"));
                    job.SetStatus(L.Get("Imaging_Status_NameTaken"), PageStyles.Error);
                    return;
                }

                // Returns null when the MT's boot source allows imaging. Otherwise it returns the
                // text logged as the reason.
                var streamingBlocked = await CheckMtBootSourceAsync(target, job, ct);
                if (streamingBlocked != null)
                {
                    Log($"[{target}] " + streamingBlocked);
                    job.SetStatus(L.Get("Imaging_Status_StreamingBlocked"), PageStyles.Error);
                    return;
                }

                // Returns null when sessions are no obstacle, possibly after handling them.
                // Otherwise it returns the blocking reason.
                var sessionBlocked = await CheckAndHandleSessionsAsync(target, resolvedTarget, job, ct);
                if (sessionBlocked != null)
                {
                    Log($"[{target}] " + sessionBlocked);
                    job.SetStatus(L.Get("Imaging_Status_SessionBlocked"), PageStyles.Error);
                    return;
                }

                // Its result is not evaluated here, so this check does not stop the job.
                await CheckMtStaticIpAsync(target, resolvedTarget, ct);

                Log($"[{target}] " + L.Get("Log_ReadinessCheckOk"));
                job.SetStatus(L.Get("Imaging_Status_PreFlightOk"), PageStyles.Ok);

                // Batch budget: reserve pessimistically BEFORE the reboot.
                if (estimatedUsedBytes > 0)
                {
                    // The estimated VHDX size is reserved against the store's volume key. Jobs of
                    // the same batch then see less remaining budget, and a job that no longer fits
                    // stops before its MT is rebooted.
                    var volumeKey = VolumeBatchBudget.ResolveVolumeKey(job.Store);
                    var estimatedVhdx = VolumeBatchBudget.EstimateVhdxSize(estimatedUsedBytes);
                    var budgetResult = VolumeBatchBudget.Instance.TryConsume(volumeKey, estimatedVhdx);
                    if (!budgetResult.Success)
                    {
                        // Byte figures are converted to GB by dividing by 1073741824 and formatted
                        // with the invariant culture, so the decimal point does not depend on the
                        // UI language.
                        var neededGb = (budgetResult.NeededBytes / 1073741824.0).ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
                        var usedGb = (budgetResult.ConsumedBytes / 1073741824.0).ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
                        var freeGb = (budgetResult.FreeBudget / 1073741824.0).ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
                        Log($"[{target}] " + string.Format(L.Get("Log_StoreReservationFailed"), neededGb, usedGb, freeGb));
                        job.SetStatus(L.Get("Imaging_Status_StoreReserved"), PageStyles.Error);
                        return;
                    }
                    Serilog.Log.Debug("[{Target}] Batch budget: {EstGb:F1} GB consumed, remaining {Rem:F1} GB",
                        target, estimatedVhdx / 1073741824.0, budgetResult.RemainingBudget / 1073741824.0);
                }

                // Writes the section header into the disk's log in the store. The reboot steps
                // below append to the same log.
                AppendStoreLog(storePath, diskName, $"=== Sealing: {diskName} ===");

                DateTime? rebootDeadline = null;
                var verifiedBootTime = "";
                // A completed reboot here clears secureBootFixPending, because that restart
                // already covers the Secure Boot fix and must not trigger the forced reboot below.
                if (_settings.DoReboot)
                {
                    job.SetStatus(L.Get("Imaging_Status_Rebooting"), PageStyles.Primary);
                    Log($"[{target}] " + L.Get("Log_StartingReboot"));
                    AppendStoreLog(storePath, diskName, "Reboot before imaging is being performed ...");

                    // The result carries the readiness deadline and the verified boot time. Both
                    // are used by the MT connect retry loop and the feedback callback.
                    var reboot = await ExecuteRebootAsync(target, resolvedTarget, storePath, diskName, job, ct);
                    if (!reboot.Ok)
                        return;
                    (rebootDeadline, verifiedBootTime) = (reboot.RebootDeadline, reboot.VerifiedBootTime);

                    secureBootFixPending = false;
                }

                // Pending reboot (registry markers) or pending Secure Boot fix -> forced reboot.
                const string rebootReasonScript =
                    "$r = @(); " +
                    "if (Test-Path 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsUpdate\\Auto Update\\RebootRequired') { $r += 'WindowsUpdate' }; " +
                    "if (Get-ItemProperty 'HKLM:\\SYSTEM\\CurrentControlSet\\Control\\Session Manager' -Name PendingFileRenameOperations -ErrorAction SilentlyContinue) { $r += 'PendingFileRename' }; " +
                    "if (Test-Path 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Component Based Servicing\\RebootPending') { $r += 'ServicingStack-CBS' }; " +
                    "if ($r.Count -gt 0) { Write-Output ('PENDING_REBOOT:' + ($r -join ',')) } else { Write-Output 'NO_REBOOT' }";
                var rebootReason = await RunPowerShellDetailedAsync(BuildRemoteScript(resolvedTarget, rebootReasonScript), ct);
                // A forced reboot happens when the script ran and reported PENDING_REBOOT, or when
                // a Secure Boot fix is pending even if the script failed. Example: markers
                // WindowsUpdate,PendingFileRename plus a pending fix give the reason text
                // "WindowsUpdate,PendingFileRename,SecureBootFix".
                if ((rebootReason.Item1 && rebootReason.Item2.Contains("PENDING_REBOOT")) || secureBootFixPending)
                {
                    var reasonText = rebootReason.Item1 ? RebootHelper.ParseMarker(rebootReason.Item2, "PENDING_REBOOT:") : "";
                    if (secureBootFixPending) reasonText = reasonText.Length > 0 ? $"{reasonText},SecureBootFix" : "SecureBootFix";

                    Log($"[{target}] " + L.Get("Log_ForcedRebootRequired"));
                    if (reasonText.Length > 0) Log($"[{target}] " + string.Format(L.Get("Log_RebootPendingReason"), reasonText));
                    Serilog.Log.Information("[{Target}] Pending reboot detected (reason: {Reasons}) - forcing reboot",
                        target, reasonText.Length > 0 ? reasonText : "unknown");
                    AppendStoreLog(storePath, diskName, $"Reboot mandatory (pending reboot detected{(reasonText.Length > 0 ? ": " + reasonText : "")}) ...");

                    // The forced reboot replaces any deadline and boot time from the optional
                    // reboot above. When registry markers are still set, the MT can be restarted
                    // twice in one job.
                    var reboot = await ExecuteRebootAsync(target, resolvedTarget, storePath, diskName, job, ct, forced: true);
                    if (!reboot.Ok)
                        return;
                    (rebootDeadline, verifiedBootTime) = (reboot.RebootDeadline, reboot.VerifiedBootTime);
                }

                // The admin share is addressed by IP, matching the firewall rules built from
                // serverIp.
                var uncRoot  = $@"\\{serverIp}\C$";
                var resolvedName = ShortHostname(resolvedTarget);
                Log($"[{target}] " + string.Format(L.Get("Log_Connecting"), resolvedName));
                Serilog.Log.Debug("[{Target}] MT-Connect UNC={UncRoot}", target, uncRoot);

                // The MT admin share can be a few seconds late right after the reboot even with WinRM
                // already answering. Retry within the readiness window while the failure is transient.
                var mtConnectError = "";
                // Counts attempts for the log throttling and the boot-time probe schedule.
                var connectAttempt = 0;
                while (true)
                {
                    connectAttempt++;
                    // Without a reboot there is no deadline, and the first failed attempt ends the loop.
                    mtConnection = SmbConnection.TryConnect(uncRoot, _settings.ImagingUser, _settings.ImagingPassword, out mtConnectError, localDomain);
                    // A connection, or a failure without error text, ends the loop. The latter
                    // leaves mtConnection null and the job continues without it.
                    if (mtConnection != null || string.IsNullOrEmpty(mtConnectError)) break;
                    // Retries happen only for transient errors, only after a reboot has set a
                    // deadline, and only while the job is not cancelled.
                    if (!SmbConnection.IsTransientConnectError(mtConnectError) || rebootDeadline == null || ct.IsCancellationRequested) break;
                    // The remaining readiness time in milliseconds, clamped at zero. Example:
                    // deadline 50 s away gives 50000, and the next wait is min(15000, 50000) =
                    // 15000 ms.
                    var retryMs = (int)Math.Max(0d, (rebootDeadline.Value - DateTime.UtcNow).TotalMilliseconds);
                    if (retryMs == 0) break;

                    if (connectAttempt == 1)
                        Serilog.Log.Warning("[{Target}] MT SMB connect failed after reboot, retrying within readiness budget: {Error}",
                            target, mtConnectError);
                    else
                        Serilog.Log.Debug("[{Target}] MT SMB connect attempt {N} failed: {Error}", target, connectAttempt, mtConnectError);

                    // The page log gets a line on attempts 1, 5, 9 and so on. The other attempts
                    // go only to the debug log.
                    if (connectAttempt % 4 == 1)
                        Log($"[{target}] " + string.Format(L.Get("Log_MtConnectRetry"), resolvedName, retryMs / 1000));
                    // Task.Delay throws when ct is cancelled, which ends the job through the outer
                    // cancellation handler.
                    await Task.Delay(Math.Min(15000, retryMs), ct);

                    // Soft-reboot detection: poll the target boot time periodically; a changed boot time
                    // means the target rebooted again within the readiness window.
                    if (connectAttempt % 4 != 0)
                        continue;

                    // Runs on attempts 4, 8, 12 and so on. A successful probe with a boot time is
                    // compared with the last verified boot time.
                    var (probeOk, _, probedBootTime) = await ProbeWinRmAndBootTimeAsync(resolvedTarget, ct);
                    if (probeOk && probedBootTime.Length > 0)
                    {
                        if (verifiedBootTime.Length == 0)
                        {
                            // Without a boot time from the reboot result, the first probe becomes
                            // the baseline for later comparisons.
                            verifiedBootTime = probedBootTime;
                        }
                        else if (RebootHelper.IsRebootVerified(verifiedBootTime, probedBootTime))
                        {
                            verifiedBootTime = probedBootTime;
                            Log($"[{target}] " + string.Format(L.Get("Log_SecondRebootDetected"), resolvedName));
                            Serilog.Log.Information("[{Target}] Second reboot detected during MT connect (boot time changed again)", target);
                        }
                    }
                }

                if (mtConnection == null && !string.IsNullOrEmpty(mtConnectError))
                {
                    // A cancelled job returns here without a status change. Because the token is
                    // cancelled, the finally block sends no failure mail.
                    if (ct.IsCancellationRequested) return;
                    Log($"[{target}] " + string.Format(L.Get("Log_ConnectionFailed"), resolvedName));
                    Serilog.Log.Warning("[{Target}] MT SMB error after {N} attempt(s): {Error}", target, connectAttempt, mtConnectError);
                    job.SetStatus(L.Get("Imaging_Status_MtConnError"), PageStyles.Error);
                    return;
                }
                if (mtConnection != null)
                {
                    var qualMt = SmbConnection.BuildWNetUser(localDomain, _settings.ImagingUser);
                    Serilog.Log.Debug("[{Target}] MT-SMB qualUser={QualUser}", target, qualMt);
                }

                try
                {
                    // Any MelnoNiaImaging_* task and any running MelnoNia.Agent process on the MT
                    // are stopped before deployment. Errors are ignored so that a clean MT passes.
                    await RunPowerShellAsync(BuildRemoteScript(resolvedTarget,
                        "Get-ScheduledTask -TaskName 'MelnoNiaImaging_*' -ErrorAction SilentlyContinue | Stop-ScheduledTask -ErrorAction SilentlyContinue; " +
                        "Get-Process -Name 'MelnoNia.Agent' -ErrorAction SilentlyContinue | Stop-Process -Force -ErrorAction SilentlyContinue; " +
                        "Start-Sleep -Milliseconds 500"), ct);
                }
                catch { }

                job.SetStatus(L.Get("Imaging_Status_Preparing"), PageStyles.Muted);

                var agentLocalZip  = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Agent.zip");
                var agentLocalExe  = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Agent", "MelnoNia.Agent.exe");

                // Both the zip for deployment and the unpacked exe must exist next to this
                // program. The exe is read only to get the version for comparison.
                if (!File.Exists(agentLocalZip) || !File.Exists(agentLocalExe))
                {
                    Log($"[{target}] " + L.Get("Log_ComponentNotFound"));
                    Serilog.Log.Debug("[{Target}] Agent.zip or Agent\\MelnoNia.Agent.exe not found", target);
                    job.SetStatus(L.Get("Imaging_Status_AgentMissing"), PageStyles.Error);
                    return;
                }

                var newVersion     = FileVersionInfo.GetVersionInfo(agentLocalExe).FileVersion ?? "?";
                var remoteAgentExe = Path.Combine($@"\\{serverIp}\C$\Program Files\GarsaRen\MelnoNia\", "MelnoNia.Agent.exe");

                // Deployment is skipped only when both version strings are equal. Any difference,
                // older or newer, triggers it. A local exe without a file version becomes "?" and
                // a remote one becomes "", so they never match and the agent is redeployed on
                // every run.
                var needsDeploy = true;
                if (File.Exists(remoteAgentExe))
                {
                    var installedVersion = FileVersionInfo.GetVersionInfo(remoteAgentExe).FileVersion ?? "";
                    if (installedVersion == newVersion)
                    {
                        Log($"[{target}] " + string.Format(L.Get("Log_AgentUpToDate"), newVersion));
                        needsDeploy = false;
                    }
                    else
                    {
                        Log($"[{target}] " + string.Format(L.Get("Log_AgentUpdating"), installedVersion, newVersion));
                    }
                }
                else
                {
                    Log($"[{target}] " + string.Format(L.Get("Log_AgentDeployFirst"), newVersion));
                }

                if (needsDeploy)
                {
                    var remoteZipPath = $@"\\{serverIp}\C$\Windows\Temp\MelnoNia_agent.zip";
                    var localZipPathOnMt = @"C:\Windows\Temp\MelnoNia_agent.zip";

                    // The zip is copied through the admin share, then expanded on the MT by remote
                    // PowerShell and deleted. The token only prevents the copy from starting after
                    // cancellation.
                    await Task.Run(() => File.Copy(agentLocalZip, remoteZipPath, overwrite: true), ct);

                    var extractCmd = @"New-Item -ItemType Directory -Force 'C:\Program Files\GarsaRen\MelnoNia\' | Out-Null; " +
                                      $@"Expand-Archive -Path '{localZipPathOnMt}' -DestinationPath 'C:\Program Files\GarsaRen\MelnoNia\' -Force; " +
                                      $"Remove-Item '{localZipPathOnMt}' -Force -ErrorAction SilentlyContinue";

                    await RunPowerShellAsync(BuildRemoteScript(resolvedTarget, extractCmd), ct);
                }

                // The same choice as credSet above: the store user when EvbenorStoreUser is set,
                // otherwise the imaging user. Both are qualified with the local DNS suffix.
                var useStoreUser = !string.IsNullOrWhiteSpace(_settings.EvbenorStoreUser);
                var scriptUserQual = useStoreUser
                    ? SmbConnection.BuildWNetUser(localDomain, storeUser)
                    : SmbConnection.BuildWNetUser(localDomain, _settings.ImagingUser);
                var scriptUserPass = useStoreUser ? storePass : _settings.ImagingPassword;

                // Both values are UTF-8 encoded and Base64 wrapped. They are handed only to the
                // listener registration below, not put on the agent command line.
                var userB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(scriptUserQual));
                var passB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(scriptUserPass));
                // The script credentials travel to the agent over the TLS feedback channel.
                Serilog.Log.Debug("[{Target}] Credential via TLS channel ({Kind})", target,
                    useStoreUser ? "T1-EvbenorStoreUser" : "T2-ImagingUser");

                job.SetStatus(L.Get("Imaging_Status_Starting"), PageStyles.Primary);

                Serilog.Log.Debug("[{Target}] Preparing imaging job ...", target);

                var store    = agentStorePath;
                Serilog.Log.Debug("[{Target}] Store path for agent: {Path} (evbenor={Evbenor})", target, store, imagingEvbenor);
                Serilog.Log.Debug("[{Target}] ARGS-DEBUG: store={Store} disk={Disk} sync={Sync} storeObj={StoreObj}",
                    target, store, diskName, job.SyncToAllServers, job.Store == null ? "NULL" : $"{job.Store.StoreName}/{job.Store.EffectivePath}");

                // === Feedback via mTLS ===
                // Feedback IP must be the local address toward the MT, not the first resolved A record.
                // A UDP connect picks the egress NIC without sending a packet.
                string feedbackIp = "";
                try
                {
                    // When no local address can be determined, feedbackIp stays empty and the job
                    // stops at the secure-channel check below.
                    using var probeSocket = new UdpClient();
                    probeSocket.Connect(serverIp, 80);
                    feedbackIp = ((IPEndPoint)probeSocket.Client.LocalEndPoint!).Address.ToString();
                }
                catch
                {
                    feedbackIp = "";
                }

                // The feedback callback completes this when the agent makes contact. The wait loop
                // after the task start races it against 30-second delays.
                var connectedTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

                // Secure feedback channel (pinned cert + auth nonce). No fallback.
                string secureCertPem = "";
                string secureAuth   = "";
                // The listener belongs to the page and serves all jobs. The port falls back to the
                // settings value only for the messages written when no listener exists.
                listener            = _feedbackListener;
                int    feedbackPort = listener?.Port ?? _settings.FeedbackListenerPort;

                if (listener != null && !string.IsNullOrEmpty(feedbackIp))
                {
                    // Each job gets its own server certificate. Its PEM is sent to the agent as
                    // --feedback-pin, and 32 random bytes in hex (64 characters) act as the
                    // per-job auth secret.
                    var (cert, pem) = FeedbackTls.CreateServerCert();
                    serverCert      = cert;
                    secureCertPem   = pem;
                    secureAuth      = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
                    // The registration ties the job id to the callback, certificate, credentials
                    // and secret. It is undone in the finally block, which also disposes the
                    // certificate.
                    listener.RegisterJob(jobId,
                        m => OnAgentFeedback(target, resolvedTarget, storeName, imagingEvbenor, diskName,
                                              verifiedBootTime, job, connectedTcs, tcpTcs, m),
                        cert, credUserB64: userB64, credPwdB64: passB64, authSecret: secureAuth);
                }

                // Without an active listener the agent could never report back, so the job stops
                // before any task is created on the MT.
                if (listener == null || !listener.IsListening)
                {
                    Log($"[{target}] " + string.Format(L.Get("Log_TcpListenerNotActive"), feedbackPort));
                    NotificationCenter.Add(HelpTopic.FeedbackListenerFailed, NotificationSeverity.Error, $"Port {feedbackPort}");
                    job.SetStatus(L.Get("Imaging_Status_SecureChannelFailed"), PageStyles.Error); return;
                }

                // All three values must be set, and they are only set together in the registration
                // branch above, so an empty feedbackIp is the case that lands here.
                if (string.IsNullOrEmpty(feedbackIp) || string.IsNullOrEmpty(secureCertPem) || string.IsNullOrEmpty(secureAuth))
                {
                    Log($"[{target}] " + string.Format(L.Get("Log_SecureChannelUnavailable"), feedbackPort));
                    job.SetStatus(L.Get("Imaging_Status_SecureChannelFailed"), PageStyles.Error);
                    return;
                }

                var secureArgs =
                    $"--feedback-ip {feedbackIp} --feedback-port {feedbackPort} --job-id {jobId:D}" +
                    $" --feedback-pin {secureCertPem} --feedback-auth {secureAuth}";
                // Booleans are sent as "true" or "false". Any language other than "en" is sent as
                // "de". Unresolved hook scripts are sent as empty quoted strings.
                var agentArgsInner = $"--store \"{store}\" --name \"{diskName}\" --wizard \"{_settings.ImagingToolPath}\" --speed " +
                                      $"{_settings.NetworkSpeedGbps} --disable-machine-pw-change {(_settings.DisableMachinePasswordChange ? "true" : "false")} " +
                                      $"--disable-rds-fairshare {(_settings.DisableRdsFairShare ? "true" : "false")} " +
                                      $"--set-san-policy-online {(_settings.SetSanPolicyOnlineAll ? "true" : "false")} " +
                                      $"--sealing-script \"{sealingScript.Trim()}\" --post-sealing-script \"{postSealingScript.Trim()}\" --script-timeout {_settings.ScriptTimeoutSeconds} " +
                                      $"--hygiene-dns {(_settings.SealingHygieneClearDnsRegisteredAdapters ? "true" : "false")} " +
                                      $"--hygiene-dhcp {(_settings.SealingHygieneClearDhcpCache ? "true" : "false")} " +
                                      $"--hygiene-controlsets \"{_settings.SealingHygieneControlSets}\" " +
                                      $"--cleanup true --disable-updates true --check-reboot true " +
                                      $"--lang {(_settings.Language == "en" ? "en" : "de")}{(_settings.MelnoNia_Agent_Debug_Log ? " --debug-log" : "")}{(_settings.seal_unseal_Debug ? " --seal-debug" : "")}" +
                                      $"{(secureArgs.Length > 0 ? " " + secureArgs : "")}";
                // Every value is escaped with EscapePs because it is embedded in single-quoted
                // PowerShell literals of the task script.
                var agentArgs  = EscapePs(agentArgsInner);
                var agentNameEsc = EscapePs(agentName);
                var userEscaped  = EscapePs(_settings.ImagingUser);
                var passEscaped  = EscapePs(_settings.ImagingPassword);

                // The script runs from this host and uses Invoke-Command with explicit
                // credentials. It re-registers the task under an S4U principal at the highest run
                // level, then tries to start it up to four times. Each try waits 5 s, reads the
                // state and waits another 5 s if not Running, so the worst case is about 2 + 4 ×
                // 10 = 42 s. A task that never runs is removed, and the result is written as
                // marker lines.
                var taskResetScript =
                    $"$pw = ConvertTo-SecureString '{passEscaped}' -AsPlainText -Force\r\n" +
                    $"$cred = New-Object PSCredential('{userEscaped}', $pw)\r\n" +
                    $"Invoke-Command -ComputerName '{EscapePs(resolvedTarget)}' -Credential $cred -ScriptBlock {{\r\n" +
                    $"    param($tname, $agentArgs, $tusr)\r\n" +
                    $"    $existing = Get-ScheduledTask -TaskName $tname -ErrorAction SilentlyContinue\r\n" +
                    $"    if ($existing) {{\r\n" +
                    $"        Unregister-ScheduledTask -TaskName $tname -Confirm:$false\r\n" +
                    $"    }}\r\n" +
                    $"    $action = New-ScheduledTaskAction -Execute 'C:\\Program Files\\GarsaRen\\MelnoNia\\MelnoNia.Agent.exe' -Argument $agentArgs\r\n" +
                    $"    $principal = New-ScheduledTaskPrincipal -UserId $tusr -LogonType S4U -RunLevel Highest\r\n" +
                    $"    try {{\r\n" +
                    $"        Register-ScheduledTask -TaskName $tname -Action $action -Principal $principal -ErrorAction Stop | Out-Null\r\n" +
                    $"        Write-Output 'REGISTERED'\r\n" +
                    $"    }} catch {{\r\n" +
                    $"        Write-Output \"REGISTER_ERROR:$($_.Exception.Message)\"\r\n" +
                    $"        return\r\n" +
                    $"    }}\r\n" +
                    $"    Start-Sleep -Seconds 2\r\n" +
                    $"    $state = ''\r\n" +
                    $"    $startErr = ''\r\n" +
                    $"    for ($i = 1; $i -le 4; $i++) {{\r\n" +
                    $"        try {{ Start-ScheduledTask -TaskName $tname -ErrorAction Stop }}\r\n" +
                    $"        catch {{ if (-not $startErr) {{ $startErr = $_.Exception.Message }} }}\r\n" +
                    $"        Start-Sleep -Seconds 5\r\n" +
                    $"        $state = (Get-ScheduledTask -TaskName $tname -ErrorAction SilentlyContinue).State\r\n" +
                    $"        if (\"$state\" -eq 'Running') {{ break }}\r\n" +
                    $"        Start-Sleep -Seconds 5\r\n" +
                    $"    }}\r\n" +
                    $"    $info = Get-ScheduledTaskInfo -TaskName $tname -ErrorAction SilentlyContinue\r\n" +
                    $"    if (\"$state\" -ne 'Running') {{\r\n" +
                    $"        Stop-ScheduledTask -TaskName $tname -ErrorAction SilentlyContinue\r\n" +
                    $"        Unregister-ScheduledTask -TaskName $tname -Confirm:$false -ErrorAction SilentlyContinue\r\n" +
                    $"    }}\r\n" +
                    $"    Write-Output \"STATE:$state\"\r\n" +
                    $"    Write-Output \"LASTRESULT:$($info.LastTaskResult)\"\r\n" +
                    $"    Write-Output \"LASTRUN:$($info.LastRunTime)\"\r\n" +
                    $"    if ($startErr) {{ Write-Output \"STARTERR:$startErr\" }}\r\n" +
                    $"    Write-Output 'TASK_OK'\r\n" +
                    $"}} -ArgumentList '{agentNameEsc}', '{agentArgs}', '{userEscaped}'\r\n";

                // === Stagger wait ===
                // Wait for a start slot before the agent task is registered and started.
                await WaitForStaggerSlotAsync(job, target, imagingEvbenor, ct);
                // A cancelled stagger wait returns without a status change and, because of the
                // cancelled token, without a failure mail.
                if (ct.IsCancellationRequested) return;

                var (taskResetOk, taskResetOut, taskResetErr) = await RunPowerShellDetailedAsync(taskResetScript, ct);

                // Parse the markers written by the task script.
                var stateLine = "";
                var lastResult = "";
                var startErrLine = "";
                string? registerError = null;
                // Each slice offset equals its prefix length: 6 for "STATE:", 11 for
                // "LASTRESULT:", 9 for "STARTERR:" and 15 for "REGISTER_ERROR:". When a marker
                // repeats, the last one wins.
                foreach (var line in taskResetOut.Split('\n'))
                {
                    var trimmed = line.Trim();
                    if (trimmed.StartsWith("STATE:"))       stateLine   = trimmed[6..].Trim();
                    if (trimmed.StartsWith("LASTRESULT:")) lastResult = trimmed[11..].Trim();
                    if (trimmed.StartsWith("STARTERR:"))   startErrLine = trimmed[9..].Trim();
                    if (trimmed.StartsWith("REGISTER_ERROR:")) registerError = trimmed[15..];
                }

                Serilog.Log.Debug("[{Target}] Task Raw Output: {Output}", target, taskResetOut.Trim());

                // A registration error is checked first: the script returns normally in that case,
                // so the call itself can still report success.
                if (registerError != null)
                {
                    Log($"[{target}] " + string.Format(L.Get("Log_TaskCreateFailed"), registerError));
                    NotificationCenter.Add(HelpTopic.ScheduledTaskFailed, NotificationSeverity.Error, target);
                    Serilog.Log.Error("[{Target}] Register-ScheduledTask error: {Err}", target, registerError);
                    job.SetStatus(L.Get("Imaging_Status_TaskFailed"), PageStyles.Error);
                    return;
                }
                if (!taskResetOk)
                {
                    // Call transport failure (WinRM session/I-O) — mask the plaintext and escaped password.
                    var info = MaskSecrets(taskResetErr, new[] { _settings.ImagingPassword, passEscaped });
                    if (info.Length > 200) info = info[..200];
                    Log($"[{target}] " + string.Format(L.Get("Log_TaskCreateFailed"), info));
                    Serilog.Log.Error("[{Target}] Create-task call failed (WinRM/transport): {Err}", target, info);
                    job.SetStatus(L.Get("Imaging_Status_TaskFailed"), PageStyles.Error);
                    return;
                }

                // Any state other than "Running", including an empty one, means the agent was
                // never started. The state, last result and first start error are logged.
                if (stateLine != "Running")
                {
                    // Task registered but not running after the start retries.
                    var resultInfo = string.IsNullOrEmpty(lastResult) ? "?" : lastResult;
                    if (!string.IsNullOrEmpty(startErrLine))
                        resultInfo += " / " + startErrLine;
                    Log($"[{target}] " + string.Format(L.Get("Log_TaskNotRunning"), string.IsNullOrEmpty(stateLine) ? "?" : stateLine, resultInfo));
                    NotificationCenter.Add(HelpTopic.ScheduledTaskFailed, NotificationSeverity.Error, target);
                    Serilog.Log.Warning("[{Target}] Scheduled task not running after retries: state={State} lastResult={LastResult} startErr={StartErr}", target, stateLine, lastResult, startErrLine);
                    job.SetStatus(L.Get("Imaging_Status_TaskFailed"), PageStyles.Error);
                    return;
                }

                Serilog.Log.Debug("[{Target}] Imaging job started.", target);

                // The agent runs the hook scripts on the MT itself.
                if (!string.IsNullOrWhiteSpace(_settings.SealingScriptPath))
                {
                    Log($"[{target}] " + L.Get("Log_SealingScriptRunning"));
                }

                Log($"[{target}] " + L.Get("Log_ComponentReady"));
                Serilog.Log.Debug("[{Target}] Agent details: pending reboot check -> disable auto-updates -> imaging", target);

                // === MT TCP wait ===
                bool secureContactReceived = false;
                bool taskGone = false;
                // The agent has up to 20 minutes to make secure contact, checked in 30-second
                // slices with a task state query after each slice.
                var agentWait = System.Diagnostics.Stopwatch.StartNew();
                var agentWaitMax = TimeSpan.FromMinutes(20);
                while (agentWait.Elapsed < agentWaitMax && !ct.IsCancellationRequested)
                {
                    // When ct fires, the delay task completes as cancelled and WhenAny returns it
                    // without throwing. The check right after then leaves the loop.
                    if (await Task.WhenAny(connectedTcs.Task, Task.Delay(TimeSpan.FromSeconds(30), ct)) == connectedTcs.Task) { secureContactReceived = true; break; }
                    if (ct.IsCancellationRequested) break;

                    var remoteState = await QueryScheduledTaskStateAsync(resolvedTarget, agentName, ct);
                    // "GONE" means the task no longer exists on the MT, so waiting longer cannot
                    // bring contact.
                    if (remoteState == "GONE")
                    {
                        Serilog.Log.Warning("[{Target}] Scheduled task gone before secure contact", target);
                        taskGone = true;
                        break;
                    }
                    // A task back in Ready has finished or never ran. This counts only after two
                    // minutes, so a Ready state at 1.5 minutes is still tolerated.
                    if (remoteState == "Ready" && agentWait.Elapsed > TimeSpan.FromMinutes(2))
                    {
                        Serilog.Log.Warning("[{Target}] Scheduled task idle (Ready) without secure contact", target);
                        taskGone = true;
                        break;
                    }

                    Log($"[{target}] " + string.Format(L.Get("Log_WaitingSecureContact"), (int)agentWait.Elapsed.TotalMinutes));
                }

                // Three outcomes: a listener that stopped, a task that vanished or went idle, or
                // plain silence until the limit. A cancelled job returns without a status here and
                // without a mail in the finally block.
                if (!secureContactReceived)
                {
                    if (!ct.IsCancellationRequested)
                    {
                        if (!listener.IsListening)
                        {
                            Log($"[{target}] " + string.Format(L.Get("Log_TcpListenerNotActive"), feedbackPort));
                            NotificationCenter.Add(HelpTopic.FeedbackListenerFailed, NotificationSeverity.Error, $"Port {feedbackPort}");
                            job.SetStatus(L.Get("Imaging_Status_SecureChannelFailed"), PageStyles.Error);
                        }
                        else if (taskGone)
                        {
                            Log($"[{target}] " + L.Get("Log_AgentTaskNoContact"));
                            job.SetStatus(L.Get("Imaging_Status_TaskFailed"), PageStyles.Error);
                        }
                        else
                        {
                            Log($"[{target}] " + string.Format(L.Get("Log_SecureChannelUnavailable"), feedbackPort));
                            NotificationCenter.Add(HelpTopic.Port8745NoComm, NotificationSeverity.Error, target);
                            job.SetStatus(L.Get("Imaging_Status_SecureChannelFailed"), PageStyles.Error);
                        }
                    }
                    return;
                }

                job.SetStatus(L.Get("Imaging_Status_InProgress"), PageStyles.Primary);

                Serilog.Log.Debug("[{Target}] Secure channel up - waiting for agent result over TLS", target);

                // The image is written to the target volume exactly when the store is not a shared
                // UNC path.
                _progressBoard.StartImaging(job.JobId, imagingEvbenor,
                    storeName, writesToTargetVolume: !job.StoreIsSharedUnc);

                // The wait returns success and a status text. The text "cancelled" is handled
                // separately below.
                var wait = await WaitForDoneAsync(job, jobId, estimatedUsedBytes, ct, tcpTcs);
                tcpSuccess = wait.Success;
                var failStatusText = wait.Message;

                _progressBoard.FinishImaging(job.JobId);

                // Operational script warnings: agent reports them as `NAME|REASON|APPLIES`.
                // On success the imaging stays green, but the flag travels into the completion
                // mail and the status text.
                var scriptWarned = false;
                try
                {
                    // Each line has the form NAME|REASON|APPLIES. For example, "Cleanup|timeout|1"
                    // logs the warning and sets scriptWarned, while a line without a third field
                    // "1" only logs. Blank lines are skipped.
                    var warnFile = Path.Combine(storePath, diskName + ".scriptwarn");
                    if (File.Exists(warnFile))
                    {
                        foreach (var wline in File.ReadAllLines(warnFile))
                        {
                            if (string.IsNullOrWhiteSpace(wline)) continue;
                            var wp = wline.Split('|');
                            var wName   = wp.Length > 0 ? wp[0] : "Script";
                            var wReason = wp.Length > 1 ? wp[1] : "?";
                            Log($"[{target}] " + string.Format(L.Get("Log_HookScriptWarning"), wName, wReason));
                            if (wp.Length > 2 && wp[2] == "1") scriptWarned = true;
                        }
                        try
                        {
                            // Attributes are reset first because File.Delete refuses read-only
                            // files.
                            File.SetAttributes(warnFile, FileAttributes.Normal);
                            File.Delete(warnFile);
                        }
                        catch { /* Removing the warning file is best effort */ }
                    }
                }
                catch { /* Reading is best effort */ }

                // Import and distribution happen only after a successful agent run with
                // auto-import enabled. Otherwise the job goes straight to the final verdict.
                if (tcpSuccess && _settings.AutoImportToEvbenor)
                {
                    // A fresh farm cache is used after the long imaging phase. The site is taken
                    // from the matching store, then from the first known site, and is empty when
                    // neither is found.
                    farmCache = _evbenor.CreateFarmCache();
                    siteName = "";
                    var storesForSite = await _evbenor.GetStoresAsync();
                    var matchStore = storesForSite.FirstOrDefault(s => s.StoreName.Equals(storeName, StringComparison.OrdinalIgnoreCase));
                    if (matchStore != null && !string.IsNullOrEmpty(matchStore.SiteName))
                    {
                        siteName = matchStore.SiteName;
                    }
                    else
                    {
                        var sites = await _evbenor.GetSitesAsync();
                        siteName = sites.FirstOrDefault()?.SiteName ?? "";
                    }

                    EvbenorSyncReport? syncReport = null;

                    // A shared UNC store needs no distribution, so sync happens only for stores
                    // local to a server.
                    if (job.SyncToAllServers && !job.StoreIsSharedUnc)
                    {
                        job.SetStatus(L.Get("Imaging_Status_Syncing"), PageStyles.Primary);
                        Log($"[{target}] " + L.Get("Log_SyncAccount"));
                        var (syncUser, syncPwd) = _settings.GetStoreCredentials();

                        // Rate for ETA estimation
                        int speedRate = _settings.NetworkSpeedGbps switch { 1 => 40, 25 => 90, _ => 70 };
                        // The ETA in seconds is bytes divided by speedRate million. Example:
                        // 35,000,000,000 bytes at rate 70 gives 35e9 / 70e6 = 500 seconds. An
                        // unknown estimate gives 0.
                        long nodeEstimateSeconds = estimatedUsedBytes > 0
                            ? estimatedUsedBytes / (speedRate * 1_000_000L)
                            : 0;

                        // Imaging EVBENOR is another server: pull the image to this host first so the
                        // farm fan-out below can distribute it.
                        var srcDir = job.Store?.IsLocalVolume == true ? job.Store.Path : storePath;
                        if (remoteImagingEvbenor)
                        {
                            var pullRes = await _evbenor.PullVDiskToHostAsync(diskName, storeName, imagingEvbenor, srcDir,
                                nodeEstimateSeconds, MakeSyncProgress(job, target), SyncFileSet.Vhdx,
                                syncUser, syncPwd, _settings.ReplicaVerify,
                                msg => job.SetStatus($"[{target}] {msg}"),
                                () => job.RecordProgress(),
                                farmCache, ct: ct);
                            if (!pullRes.Success)
                            {
                                Log($"[{target}] Pull failed: {pullRes.ErrorMessage}");
                                job.SetStatus(L.Get("Imaging_Status_PartialSuccess"), PageStyles.Warning);
                                // This return leaves tcpSuccess true and imagingOk false. Unless
                                // the job was cancelled, the finally block therefore sends a
                                // failure mail, while the history entry records the run as
                                // successful.
                                return;
                            }
                            Log($"[{target}] " + string.Format(L.Get("Log_PullComplete"), Environment.MachineName));
                        }

                        // The imaging EVBENOR already holds the image, so it is left out of the
                        // fan-out.
                        var syncRes = await _evbenor.SyncDiskToAllServersAsync(
                            diskName, storeName, siteName, Environment.MachineName,
                            syncUser, syncPwd, _settings.SmbFirewallRule,
                            MakeSyncProgress(job, target), _settings.NetworkSpeedGbps, SyncFileSet.Vhdx,
                            excludeServers: remoteImagingEvbenor ? new[] { imagingEvbenor } : null, farmCache, ct: ct);
                        // This first pass transfers only the Vhdx file set. Its report is merged
                        // later with the Pvp pass and supplies the failed targets for timestamp
                        // alignment.
                        syncReport = syncRes.Value;
                        syncUser = null!;        // share password survives only as short-lived locals
                        syncPwd  = null!;
                    }

                    // The .vhdx is preferred, then the .vhd. When neither exists the .vhdx path is
                    // still imported, and the import call reports the result.
                    var srcDisk = Path.Combine(storePath, $"{diskName}.vhdx");
                    var srcDiskVhd = Path.Combine(storePath, $"{diskName}.vhd");
                    string localImportPath;
                    if (File.Exists(srcDisk))
                        localImportPath = srcDisk;
                    else if (File.Exists(srcDiskVhd))
                        localImportPath = srcDiskVhd;
                    else
                    {
                        localImportPath = srcDisk;
                        Log($"[{target}] " + string.Format(L.Get("Log_VDiskNotFound"), diskName));
                        Log($"[{target}] " + L.Get("Log_ImportAnyway"));
                    }
                    Serilog.Log.Debug("[{Target}] Import path: {Path} exists={Exists}", target, localImportPath, File.Exists(localImportPath));
                    // After cancellation no import, description, sync or verification runs.
                    // imagingOk is still false, but the cancelled token keeps the finally block
                    // from sending mail.
                    if (ct.IsCancellationRequested)
                    {
                        // Weder Import, Beschreibung noch Spiegel-Abgleich.
                        return;
                    }

                    // The load-balancing choice depends only on the sync flag and whether the
                    // store is a shared UNC path. It is logged after a successful import.
                    var balanceLoad = EvbenorDiskLocatorLogic.ResolveLoadBalanced(job.SyncToAllServers, job.StoreIsSharedUnc);
                    // One gate per store name serializes imports into the same store across
                    // concurrent jobs. It is released in finally even when the import throws.
                    var gate = GetStoreImportGate(storeName);
                    await gate.WaitAsync(ct);
                    try
                    {
                        job.SetStatus(L.Get("Imaging_Status_Importing"), PageStyles.Primary);
                        Log($"[{target}] " + string.Format(L.Get("Log_ImportingIntoStore"), diskName, storeName));
                        // Write-cache options are read from freshly loaded settings at import
                        // time, not from the page's _settings instance.
                        var importSettings = SettingsManager.Load();
                        result = await _evbenor.ImportDiskAsync(localImportPath, storeName, siteName,
                            importSettings.EffectiveWriteCacheType, importSettings.SetWriteCacheType,
                            importSettings.WriteCacheSize,
                            balanceLoad);
                    }
                    finally { gate.Release(); }
                    // Import-Sonderfälle (DiskAlreadyExists / DiskFile[Not]Found) kommen bereits
                    // mit deutscher Meldung aus EvbenorService.ImportDiskAsync.
                    if (result.Success)
                    {
                        Log($"[{target}] " + string.Format(L.Get("Log_ImportOk"), diskName));
                        Log($"[{target}] " + L.Get(balanceLoad ? "Log_ImportLoadBalanced" : "Log_ImportPinned"));
                        // The description records local time and the target name.
                        await _evbenor.SetDiskDescriptionAsync(diskName, storeName, siteName, $"Erstellt am {DateTime.Now:dd.MM.yyyy HH:mm} von EVBENOR Forge auf {target}");

                        // The second pass runs after the import and carries the Pvp file set to
                        // every server, with no exclusions. Its report is merged with the first
                        // pass.
                        if (job.SyncToAllServers && !job.StoreIsSharedUnc)
                        {
                            var (reSyncUser, reSyncPwd) = _settings.GetStoreCredentials();
                            var reSyncRes = await _evbenor.SyncDiskToAllServersAsync(
                                diskName, storeName, siteName, Environment.MachineName,
                                reSyncUser, reSyncPwd, _settings.SmbFirewallRule,
                                MakeSyncProgress(job, target), _settings.NetworkSpeedGbps, SyncFileSet.Pvp,
                                excludeServers: null, farmCache, ct: ct);
                            var mergedReport = MergeSyncReports(syncReport, reSyncRes.Value);

                            if (mergedReport != null)
                            {
                                // Each firewall rule applied during sync is logged under the
                                // 'MelnoNia-SMB-In' name.
                                foreach (var rule in mergedReport.FwRulesApplied)
                                    Log($"[{target}] " + string.Format(L.Get("Log_SyncFwRule"), "MelnoNia-SMB-In", rule));

                                if (mergedReport.HasFailures)
                                {
                                    Log($"[{target}] " + string.Format(L.Get("Log_SyncReport"), FormatSyncReport(mergedReport)));
                                    job.SetStatus(L.Get("Imaging_Status_PartialSuccess"), PageStyles.Warning);
                                    mailSyncFailed = true;
                                    mailSyncInfo   = mergedReport.Summary;
                                }
                                else
                                {
                                    // With no synced and no skipped servers the mail states that
                                    // there were no other servers. Otherwise it carries the report
                                    // summary.
                                    mailSyncInfo   = mergedReport.SyncedServers.Count > 0 || mergedReport.SkippedServers.Count > 0
                                        ? mergedReport.Summary
                                        : L.Get("Mail_Sync_NoOtherServers");
                                }
                            }
                            else
                            {
                                Log($"[{target}] " + string.Format(L.Get("Log_SyncError"), reSyncRes.ErrorMessage));
                                job.SetStatus(L.Get("Imaging_Status_PartialSuccess"), PageStyles.Warning);
                                mailSyncFailed = true;
                                mailSyncInfo   = string.Format(L.Get("Mail_Sync_Failed"), reSyncRes.ErrorMessage);
                            }
                        }
                        else
                        {
                            Log($"[{target}] " + L.Get("Log_SyncDisabled"));
                            mailSyncInfo = L.Get("Mail_Sync_Skipped");
                        }

                        // Align the replica timestamps with the source so later passes do not
                        // re-pull unchanged files; failed targets are passed explicitly.
                        if (job.SyncToAllServers && !job.StoreIsSharedUnc)
                        {
                            // failedTargets comes from the first pass report only and is null when
                            // that pass produced none.
                            var alignSrcDir = job.Store?.IsLocalVolume == true ? job.Store.Path : storePath;
                            var failedTargets = syncReport?.FailedServers.Keys.ToList();
                            await _evbenor.AlignReplicaTimestampsAsync(diskName, storeName,
                                Environment.MachineName, alignSrcDir, failedTargets, farmCache);
                        }

                        // Wait until the EVBENOR has processed the vDisk locator updates.
                        if (job.SyncToAllServers && !job.StoreIsSharedUnc)
                        {
                            // The gate result and the verify result each add their note to
                            // mailSyncInfo, joined with " | ". A timeout after cancellation is not
                            // counted as a failure.
                            var gateOk = await WaitForReplicationGreenAsync(job, target, diskName, storeName, siteName, ct);
                            if (!gateOk && !ct.IsCancellationRequested)
                            {
                                job.SetStatus(L.Get("Imaging_Status_PartialSuccess"), PageStyles.Warning);
                                mailSyncFailed = true;
                                mailSyncInfo = string.IsNullOrEmpty(mailSyncInfo)
                                    ? L.Get("Mail_RepGate_Timeout")
                                    : $"{mailSyncInfo} | {L.Get("Mail_RepGate_Timeout")}";
                            }
                            // Replica verification runs only after a green gate, with
                            // ReplicaVerify enabled and no cancellation.
                            if (gateOk && _settings.ReplicaVerify && !ct.IsCancellationRequested)
                            {
                                job.SetStatus(L.Get("Imaging_Status_VerifyingReplicas"), PageStyles.Primary);
                                var (verifyUser, verifyPwd) = _settings.GetStoreCredentials();
                                var verifyReport = await _evbenor.VerifyReplicasAsync(
                                    diskName, storeName, verifyUser, verifyPwd, job.ImagingTargetEvbenor,
                                    msg => job.SetStatus($"[{target}] {msg}"), farmCache, ct);
                                if (verifyReport.HasFailures)
                                {
                                    mailSyncFailed = true;
                                    mailSyncInfo = string.IsNullOrEmpty(mailSyncInfo)
                                        ? verifyReport.Summary
                                        : $"{mailSyncInfo} | {verifyReport.Summary}";
                                }
                            }
                        }

                        // Clears cached disk data so views read the newly imported disk.
                        EvbenorDataCache.InvalidateDisks();
                    }
                    else
                    {
                        Log($"[{target}] " + string.Format(L.Get("Log_ImportFailed"), result.ErrorMessage));
                        // An import failure turns the run into a failure, so the error branch
                        // below sets this status and sends the failure mail.
                        tcpSuccess = false;
                        failStatusText = L.Get("Imaging_Status_ImportFailed");
                    }
                }

                // Cancelled while importing: keep the cancel verdict, but the sync summary must
                // still reach the mail.
                if (ct.IsCancellationRequested && tcpSuccess && job.SyncToAllServers && !job.StoreIsSharedUnc)
                {
                    // Reached when ct fired after a successful agent run on a job that needed
                    // distribution. The job is then reported as not distributed.
                    mailSyncFailed = true;
                    var cancelNote = L.Get("Mail_Sync_CancelledNote");
                    mailSyncInfo = string.IsNullOrEmpty(mailSyncInfo) ? cancelNote : $"{mailSyncInfo} | {cancelNote}";
                }

                if (tcpSuccess)
                {
                    // Marks that a final verdict was reached, so the finally block sends no
                    // additional failure mail.
                    imagingOk = true;
                    UpsertSavedTarget(target, job.HostName, storeName);

                    var durationStr = FormatMailDuration((DateTime.UtcNow - jobStart).TotalMinutes);
                    // Mail settings are loaded fresh. Missing host or recipients are only logged,
                    // and the job status is not affected.
                    var settings = SettingsManager.Load();

                    Serilog.Log.Debug("[{Target}] Email check: Enabled={Enabled} Host='{Host}' Port={Port} From='{From}' To='{To}'",
                        target, settings.Notifications.EmailEnabled, settings.Notifications.Smtp.Host, settings.Notifications.Smtp.Port, settings.Notifications.Smtp.From, settings.Notifications.EmailRecipients);
                    if (!settings.Notifications.EmailEnabled)
                    {
                        // _emailHintNotified belongs to the page, so the hint about unconfigured
                        // mail appears once per page instance, not once per job.
                        if (!_emailHintNotified)
                        {
                            _emailHintNotified = true;
                            NotificationCenter.Add(HelpTopic.EmailNotConfigured, NotificationSeverity.Info, "");
                        }
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(settings.Notifications.Smtp.Host))
                        {
                            Log($"[{target}] " + L.Get("Log_SmtpMissing"));
                        }
                        else if (string.IsNullOrEmpty(settings.Notifications.EmailRecipients))
                        {
                            Log($"[{target}] " + L.Get("Log_NoRecipients"));
                        }
                        else
                        {
                            Log($"[{target}] " + L.Get("Log_SendingEmail"));
                            try
                            {
                                using var mailSvc = new NotificationService(settings.Notifications, settings.Proxy);
                                // A sync problem switches event, subject and body to the
                                // sync-failure variant. A script warning appends a note to either
                                // body.
                                var mailEvent = mailSyncFailed ? NotificationEvent.SyncFailure : NotificationEvent.ImagingSuccess;
                                var mailSubject = mailSyncFailed
                                    ? string.Format(L.Get("Mail_Subject_SyncFailed"), diskName)
                                    : string.Format(L.Get("Mail_Subject_Success"), diskName);
                                var mailBody = mailSyncFailed
                                    ? string.Format(L.Get("Mail_Body_SyncFailed"), diskName)
                                    : string.Format(L.Get("Mail_Body_Success"), diskName);
                                if (scriptWarned) mailBody += L.Get("Mail_ScriptWarning_Note");
                                await mailSvc.SendAsync(new NotificationMessage(
                                    mailEvent, mailSubject, mailBody,
                                    _settings.Language, diskName, target, storeName, durationStr,
                                    null,
                                    string.IsNullOrEmpty(mailSyncInfo) ? null : mailSyncInfo,
                                    GetCurrentLog(diskName, target)));
                            }
                            catch (Exception mailEx)
                            {
                                // Mail errors are logged with their inner exception, and the job's
                                // status stays unchanged.
                                Log($"[{target}] " + string.Format(L.Get("Log_EmailError"), mailEx.Message));
                                if (mailEx.InnerException != null)
                                    Log($"[{target}] " + string.Format(L.Get("Log_EmailInnerError"), mailEx.InnerException.Message));
                            }
                        }
                    }

                    // A sync problem overrides any earlier PartialSuccess warning with an error
                    // status, and the disk is recorded in SyncPendingStore with the sync summary
                    // or a fallback text.
                    if (mailSyncFailed)
                    {
                        job.SetStatus(ct.IsCancellationRequested ? L.Get("Imaging_Status_CancelledNotDistributed") : L.Get("Imaging_Status_RepFailed"), PageStyles.Error);
                        Log($"[{target}] Imaging done but replication NOT confirmed - vDisk is NOT ready");

                        SyncPendingStore.Add(diskName, storeName, string.IsNullOrEmpty(mailSyncInfo) ? "Sync-Fehler" : mailSyncInfo);
                    }
                    else
                    {
                        // Without sync problems the result is Done, or Done with a warning style
                        // when a script warning applied.
                        job.SetStatus(scriptWarned ? L.Get("Imaging_Status_DoneScriptWarning") : L.Get("Imaging_Status_Done"), scriptWarned ? PageStyles.Warning : PageStyles.Ok);
                        Log($"[{target}] " + L.Get("Log_ImagingSuccess"));
                    }
                }
                else
                {
                    // The wait reported the message "cancelled": the status becomes Cancelled and
                    // no mail is sent.
                    if (failStatusText == "cancelled")
                    {
                        imagingOk = true;
                        job.SetStatus(L.Get("Imaging_Status_Cancelled"), PageStyles.Muted);
                    }
                    else
                    {
                        // This branch sends its own failure mail and sets imagingOk so the finally
                        // block does not send a second one. A null status text falls back to the
                        // generic error status.
                        imagingOk = true;
                        job.SetStatus(failStatusText ?? L.Get("Imaging_Status_Error"), PageStyles.Error);
                        Log($"[{target}] " + L.Get("Log_ImagingFailed"));
                        await SendImagingFailureMailAsync(target, diskName, jobStart);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation anywhere in the try ends here. The log line is skipped when the job
                // row is already aborting.
                imagingOk = true;
                job.SetStatus(L.Get("Imaging_Status_Cancelled"), PageStyles.Muted);
                if (!job.IsAborting)
                    Log($"[{target}] " + L.Get("Log_Cancelled"));
            }
            catch (Exception ex)
            {
                // Unexpected exceptions get the generic error status and a failure mail here.
                // imagingOk prevents a second mail from the finally block.
                imagingOk = true;
                job.SetStatus(L.Get("Imaging_Status_Error"), PageStyles.Error);
                Log($"[{target}] " + string.Format(L.Get("Log_UnhandledError"), ex.Message));
                await SendImagingFailureMailAsync(target, diskName, jobStart);
            }
        }
        finally
        {
            // Reached only after early returns that did not set imagingOk, such as a failed check
            // or pull. Cancelled jobs never get this mail.
            if (!imagingOk && !ct.IsCancellationRequested)
                await SendImagingFailureMailAsync(target, diskName, jobStart);

            Serilog.Log.Debug("[{Target}] Farm run cache: {Stats}", target, farmCache.Stats);

            // Each step tolerates a null value, because the job may have returned before the
            // listener, certificate or connections were set.
            listener?.UnregisterJob(jobId);
            serverCert?.Dispose();
            storeConnection?.Dispose();
            mtConnection?.Dispose();

            try
            {
                // The history entry is written for every job that reached the try, including early
                // failures. Success mirrors tcpSuccess, and errors while saving are ignored.
                var store = new HistoryRepository();
                var entry = new ImagingHistoryEntry
                {
                    VDiskName      = diskName,
                    TargetFqdn     = target,
                    StoreName      = storeName,
                    SiteName       = siteName,
                    StartedAt      = jobStart,
                    FinishedAt     = DateTime.UtcNow,
                    Success        = tcpSuccess,
                    ErrorMessage   = tcpSuccess ? "" : "Siehe Log",
                    DurationMinutes = (DateTime.UtcNow - jobStart).TotalMinutes,
                    LogText        = GetCurrentLog(diskName, target),
                };
                store.Add(entry);
            }
            catch { }

            try
            {
                // All MelnoNiaImaging_* tasks on the MT are unregistered with
                // CancellationToken.None, so cleanup also runs after cancellation and when no task
                // was ever created. Errors are ignored.
                const string cleanupCmd = "Get-ScheduledTask -TaskName 'MelnoNiaImaging_*' -ErrorAction SilentlyContinue | Unregister-ScheduledTask -Confirm:$false -ErrorAction SilentlyContinue";
                await RunPowerShellAsync(BuildRemoteScript(resolvedTarget, cleanupCmd), CancellationToken.None);
            }
            catch { }
            Log($"[{target}] " + L.Get("Log_CleanupComplete"));

            // Rules are removed only in the Temporary mode, and only rules this run
            // created.
            if (firewallCreated && _settings.SmbFirewallRule == SmbFirewallRuleMode.Temporary)
            {
                try
                {
                    Log($"[{target}] " + L.Get("Log_RemovingFwRule"));
                    // Only the MT rule created by this run is removed, and only in Temporary mode.
                    await RunPowerShellAsync(BuildRemoteScript(resolvedTarget,
                        "Remove-NetFirewallRule -Name 'MelnoNia-SMB-In' -ErrorAction SilentlyContinue"), CancellationToken.None);
                    Log($"[{target}] " + L.Get("Log_FwRuleRemoved"));
                }
                catch { }
            }

            // The local rule is removed only when this run created it and the mode is Temporary.
            // The removal script runs on this host, not on the MT.
            if (ownFwRuleSet && _settings.SmbFirewallRule == SmbFirewallRuleMode.Temporary)
            {
                try
                {
                    Log($"[{target}] " + L.Get("Log_EvbenorFwRemoving"));
                    await RunPowerShellDetailedAsync(SmbFirewallHelper.BuildRemoveScript(), CancellationToken.None);
                    Log($"[{target}] " + L.Get("Log_EvbenorFwRemoved"));
                }
                catch { }
            }
        }
    }
}
