/*
 * Checks, imports and copies a vDisk across the farm's servers. Remote checks build PowerShell
 * scripts that write prefixed marker lines (FREE:, WINRM:, DEFENDER:, REP:, HASH:), and
 * Markers-based parsers read those lines back, so each Build/Parse pair must use the same prefix.
 * The import runs the import bundle on this host and invalidates the disk cache. Pull copies the
 * files from the imaging server to this host, and sync copies from a source server to every other
 * farm server in parallel. Each copy holds a leg from SyncLegScheduler and is recorded in
 * _activeJobs while it runs. Copies skip files whose size and timestamp already match.
 * AlignReplicaTimestampsAsync and VerifyReplicasAsync compare replicas by timestamp and by
 * SHA-256. The farm server list and the store path come from EvbenorFarmCache.
 */
using System.Globalization;
using System.Net;
using Serilog;
using WelvaTo.Core.IO;

namespace WelvaTo.Core.EVBENOR;

/// <summary>Store-Prüfungen, Import und Verteilung einer vDisk auf die Server der Farm.</summary>
public partial class EvbenorService
{
    // ---------------------------------------------------------------- Ziel-Prüfungen

    /// <summary>Freier Platz des Store-Laufwerks; WINRM:OK zeigt, dass der Block remote lief.</summary>
    public static string BuildFreeSpaceScript(string storePath) =>
        "$p = '" + Q(storePath) + "'; " +
        "if ($p -match '^[A-Za-z]:') { $d = Get-WmiObject Win32_LogicalDisk -Filter (\"DeviceID='\" + $p.Substring(0,2) + \"'\") | Select-Object -First 1; " +
        "if ($d) { Write-Output ('FREE:' + $d.FreeSpace) } }; Write-Output 'WINRM:OK'";

    /// <summary>Freie Bytes aus der FREE:-Zeile; -1 ohne gültigen Wert.</summary>
    public static long ParseFreeBytes(string? stdout)
        => Markers(stdout, "FREE:").Select(v => long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var b) && b >= 0 ? b : -1)
            .FirstOrDefault(-1);

    /// <summary>Sync-Ziele: alle Server der Farm außer <paramref name="localHost"/>, jedes einzeln geprüft.</summary>
    public async Task<List<SyncTargetStatus>> CheckSyncTargetsAsync(string store, string localHost, string user, string pwd, EvbenorFarmCache? farmCache)
    {
        // Without a cache passed in, a new one is created for this call.
        farmCache ??= CreateFarmCache();
        var servers = await farmCache.GetFarmServersAsync();
        // All targets are checked concurrently. Task.WhenAll keeps the farm's server order in the
        // result list.
        var checks = servers.Where(s => !SameHost(s, localHost))
            .Select(s => CheckSingleSyncTargetAsync(store, s, user, pwd, farmCache));
        return (await Task.WhenAll(checks)).ToList();
    }

    /// <summary>WinRM, SMB 445 und freier Platz des Stores auf einem Ziel.</summary>
    public async Task<SyncTargetStatus> CheckSingleSyncTargetAsync(string store, string remote, string user, string pwd, EvbenorFarmCache farmCache, CancellationToken ct = default)
    {
        var storePath = await farmCache.GetStorePathAsync(store);
        // The SMB port probe starts before the WinRM script runs, so both overlap; it is awaited
        // while the status object is built.
        var smbTask = new ReachabilityChecker().CheckPortAsync(remote, ReachabilityChecker.SmbPort, ct);
        var (_, stdout, stderr) = await RunOnHostAsync(remote, BuildFreeSpaceScript(storePath), user, pwd, ct);
        // WINRM:OK is written at the end of the script, so it is missing only when the block did
        // not run on the target.
        bool winRm = Markers(stdout, "WINRM:").Contains("OK");
        // FreeBytes stays -1 when WinRM failed or no FREE line came back. The script writes FREE
        // only for a drive-letter path with a matching logical disk, so a UNC store path also
        // gives -1.
        return new SyncTargetStatus
        {
            Target = remote,
            WinRmReachable = winRm,
            SmbOpen = await smbTask,
            FreeBytes = winRm ? ParseFreeBytes(stdout) : -1,
            Detail = winRm ? "" : FirstLine(stderr, "WinRM nicht erreichbar"),
        };
    }

    /// <summary>Ist der Server bereit, ein Image für den Store aufzunehmen (WinRM, SMB, freier Platz bekannt)?</summary>
    public async Task<(bool Ready, string Detail)> CheckRemoteEvbenorReadyAsync(string server, string user, string pwd, string store, CancellationToken ct, EvbenorFarmCache farmCache)
    {
        // The checks run in order and the first failure supplies the detail. Unknown free space
        // (-1) counts as not ready, so a store path without a drive letter never reports ready
        // here.
        var s = await CheckSingleSyncTargetAsync(store, server, user, pwd, farmCache, ct);
        if (!s.WinRmReachable) return (false, s.Detail);
        if (!s.SmbOpen) return (false, "SMB (445) geschlossen");
        if (s.FreeBytes < 0) return (false, "freier Platz unbekannt");
        return (true, "");
    }

    /// <summary>
    /// The store counts as excluded when it starts with any Defender exclusion path, with its
    /// trailing backslash trimmed and case ignored. For example, the exclusion "D:\Store\" covers
    /// "D:\Store\vDisks". Any error, such as missing Defender cmdlets, writes DEFENDER:ERR, which
    /// ParseDefenderActive reads as not active.
    /// </summary>
    public static string BuildDefenderScript(string storePath) =>
        "try { $s = Get-MpComputerStatus -ErrorAction Stop; $x = '" + Q(storePath) + "'; " +
        "$ex = @((Get-MpPreference).ExclusionPath | Where-Object { $_ -and $x.StartsWith($_.TrimEnd('\\'), [StringComparison]::OrdinalIgnoreCase) }).Count -gt 0; " +
        "if ($s.RealTimeProtectionEnabled -and -not $ex) { Write-Output 'DEFENDER:ACTIVE' } else { Write-Output 'DEFENDER:OK' } } " +
        "catch { Write-Output ('DEFENDER:ERR:' + $_.Exception.Message) }";

    /// <summary>Echtzeitschutz aktiv und Store nicht ausgenommen?</summary>
    public static bool ParseDefenderActive(string? stdout) => Markers(stdout, "DEFENDER:").Contains("ACTIVE");

    /// <summary>Server, auf denen der Defender-Echtzeitschutz den Store-Pfad ohne Ausnahme scannt.</summary>
    public async Task<List<string>> CheckDefenderExclusionsAsync(string store, string? user, string? pwd, EvbenorFarmCache farmCache)
    {
        var servers = await farmCache.GetFarmServersAsync();
        var storePath = await farmCache.GetStorePathAsync(store);
        // With no known store path, no server is queried and the result is empty.
        if (string.IsNullOrWhiteSpace(storePath)) return new List<string>();
        // Every farm server is queried concurrently, including this host. Servers that are not
        // flagged yield null and are filtered out below.
        var hits = await Task.WhenAll(servers.Select(async s =>
        {
            var (_, stdout, _) = await RunOnHostAsync(s, BuildDefenderScript(storePath), user, pwd);
            return ParseDefenderActive(stdout) ? s : null;
        }));
        return hits.Where(s => s != null).Select(s => s!).ToList();
    }

    // ---------------------------------------------------------------- Import / Locator

    /// <summary>Importiert die vDisk in den Store und setzt Schreib-Cache und Load-Balancing des Locators.</summary>
    public async Task<EvbenorResult> ImportDiskAsync(string importPath, string storeName, string siteName,
        int writeCacheType, bool setWriteCacheType, int writeCacheSize, bool balanceLoad)
    {
        string diskName = Path.GetFileNameWithoutExtension(importPath);
        // Any extension other than .vhdx is imported as a non-VHDX disk.
        bool vhdx = Path.GetExtension(importPath).Equals(".vhdx", StringComparison.OrdinalIgnoreCase);
        string locatorServer = EvbenorDiskLocatorLogic.ResolveServerName(balanceLoad, Environment.MachineName);
        var script = EvbenorImportBundle.BuildScript(SnapinLoad, "", diskName, siteName, storeName,
            vhdx, setWriteCacheType, writeCacheSize, writeCacheType, locatorServer);
        // The bundle runs on this host, not through RunOnHostAsync.
        var (_, stdout, stderr) = await RunPowerShellAsync(script);
        var r = EvbenorImportBundle.Parse(stdout);
        // The disk cache is invalidated before the outcome is checked, so the next read sees
        // whatever the script changed, even on failure.
        EvbenorDataCache.InvalidateDisks();
        if (r.StoreNotFound) return new EvbenorResult(false, $"Store '{storeName}' nicht gefunden");
        if (r.ImportError != null)
        {
            // Only the generic import error gets the first stderr line appended; specific errors
            // stay unchanged.
            var err = r.ImportError == EvbenorImportBundle.GenericImportError && !string.IsNullOrWhiteSpace(stderr)
                ? r.ImportError + ": " + FirstLine(stderr, "") : r.ImportError;
            if (err.Contains("already exists", StringComparison.OrdinalIgnoreCase))
                err = $"vDisk '{diskName}' existiert bereits im Store '{storeName}'";
            else if (err.Contains("not found", StringComparison.OrdinalIgnoreCase) && !File.Exists(importPath))
                err = $"vDisk-Datei nicht gefunden: {importPath}";
            return new EvbenorResult(false, err);
        }
        // Write-cache and load-balancing errors are only logged, and the import still counts as
        // successful.
        if (r.WriteCacheError != null) Log.Warning("Import {Disk}: Schreib-Cache nicht gesetzt: {Err}", diskName, r.WriteCacheError);
        if (r.LbError != null) Log.Warning("Import {Disk}: Locator-Server nicht gesetzt: {Err}", diskName, r.LbError);
        return new EvbenorResult(true);
    }

    /// <summary>
    /// Reads the locator with its Description field, changes it and writes it back; -ErrorAction
    /// Stop turns any failed step into an error.
    /// </summary>
    public static string BuildDescriptionScript(string diskName, string storeName, string siteName, string description) =>
        "$o = Get-EvbenorDiskLocator -DiskLocatorName '" + Q(diskName) + "' -SiteName '" + Q(siteName) +
        "' -StoreName '" + Q(storeName) + "' -Fields Description -ErrorAction Stop\n" +
        "$o.Description = '" + Q(description) + "'\n" +
        "Set-EvbenorDiskLocator $o -ErrorAction Stop | Out-Null";

    public async Task SetDiskDescriptionAsync(string diskName, string storeName, string siteName, string description)
    {
        var (ok, _, stderr) = await RunPowerShellAsync(SnapinLoad + "\n" + BuildDescriptionScript(diskName, storeName, siteName, description));
        // A failure is only logged, and the caller is not told. The disk cache is invalidated
        // either way.
        if (!ok) Log.Warning("Beschreibung für {Disk} nicht gesetzt: {Err}", diskName, stderr);
        EvbenorDataCache.InvalidateDisks();
    }

    /// <summary>
    /// Any inventory entry whose State is not 0 counts as pending. An empty inventory is reported
    /// as unknown, not as OK.
    /// </summary>
    public static string BuildReplicationScript(string diskName, string storeName, string siteName) =>
        "try { $inv = @(Get-EvbenorDiskInventory -DiskLocatorName '" + Q(diskName) + "' -SiteName '" + Q(siteName) +
        "' -StoreName '" + Q(storeName) + "' -ErrorAction Stop); " +
        "if ($inv.Count -eq 0) { Write-Output 'REP:UNKNOWN' } " +
        "elseif (@($inv | Where-Object { $_.State -ne 0 }).Count -eq 0) { Write-Output 'REP:OK' } else { Write-Output 'REP:PENDING' } } " +
        "catch { Write-Output ('REP:ERR:' + $_.Exception.Message) }";

    /// <summary>true = alle Replikate gut, false = noch nicht, null = unbekannt.</summary>
    public static bool? ParseReplication(string? stdout)
    {
        // Only the first REP value counts. ERR:..., or no marker at all, gives null.
        var v = Markers(stdout, "REP:").FirstOrDefault();
        return v == "OK" ? true : v == "PENDING" ? false : null;
    }

    public async Task<bool?> GetReplicationGoodAsync(string diskName, string storeName, string siteName)
    {
        var (_, stdout, _) = await RunPowerShellAsync(SnapinLoad + "\n" + BuildReplicationScript(diskName, storeName, siteName));
        return ParseReplication(stdout);
    }

    // ---------------------------------------------------------------- Dateien

    /// <summary>Dateien der vDisk im Verzeichnis für das Datei-Set: Disk-Datei (.vhdx/.vhd) und/oder Eigenschaften (.pvp).</summary>
    internal static List<string> DiskFiles(string dir, string diskName, SyncFileSet set)
    {
        // Any set other than Vhdx or Pvp takes all three extensions.
        var ext = set == SyncFileSet.Vhdx ? new[] { ".vhdx", ".vhd" }
                : set == SyncFileSet.Pvp ? new[] { ".pvp" }
                : new[] { ".vhdx", ".vhd", ".pvp" };
        // Only files that exist are returned, in extension order, so a disk with only a .vhd and a
        // .pvp yields those two.
        return ext.Select(e => Path.Combine(dir, diskName + e)).Where(File.Exists).ToList();
    }

    /// <summary>Pfad des Stores auf einem Server: UNC bleibt, "D:\Store" wird zu "\\server\D$\Store".</summary>
    public static string AdminSharePath(string server, string localPath)
    {
        // UNC paths and paths on this host are used as they are. Otherwise the first character is
        // taken as the drive letter: ("srv1", "D:\Store\") gives "\\srv1\D$\Store", and "D:" alone
        // gives "\\srv1\D$".
        if (localPath.StartsWith(@"\\", StringComparison.Ordinal) || IsLocalHost(server)) return localPath;
        string rest = localPath.Length > 2 ? localPath[2..].TrimEnd('\\', '/') : "";
        return $@"\\{server}\{localPath[0]}${rest}";
    }

    /// <summary>Kopiert die Dateien nach <paramref name="dstDir"/>; unveränderte Replikate (Größe + Zeitstempel) bleiben.</summary>
    private static async Task CopyFilesAsync(List<string> files, string dstDir, Action<int> percent, Action? heartbeat, CancellationToken ct)
    {
        // The total includes files that are later skipped. Skipped bytes are added to done, so the
        // percentage continues from where they leave it.
        long total = files.Sum(f => new FileInfo(f).Length), done = 0;
        int last = -1;
        // One 4 MiB buffer is reused for every file.
        var buffer = new byte[4 * 1024 * 1024];
        foreach (var src in files)
        {
            var si = new FileInfo(src);
            var dst = Path.Combine(dstDir, si.Name);
            var di = new FileInfo(dst);
            // A target file with the same length and the same UTC write time is treated as an
            // unchanged replica and is not copied.
            if (di.Exists && di.Length == si.Length && di.LastWriteTimeUtc == si.LastWriteTimeUtc)
            {
                done += si.Length;
                continue;
            }
            // A buffer size of 1 turns off FileStream's own buffering, so reads and writes go
            // straight through with the 4 MiB buffer.
            await using (var input = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read, 1, true))
            await using (var output = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.None, 1, true))
            {
                int n;
                while ((n = await input.ReadAsync(buffer, ct)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, n), ct);
                    done += n;
                    // Integer percent: 50 MB done of 200 MB gives 25. A total of 0 reports 100.
                    // The callbacks fire only when the value changes, so at most about 101 times,
                    // and the heartbeat goes with each change.
                    int p = total > 0 ? (int)(done * 100 / total) : 100;
                    if (p != last) { last = p; percent(p); heartbeat?.Invoke(); }
                }
            }
            // Copying the source timestamp makes the skip check above match on the next run.
            File.SetLastWriteTimeUtc(dst, si.LastWriteTimeUtc);
        }
        // Ensures a final 100 even when every file was skipped and no bytes were read (last is
        // still -1).
        if (last != 100) percent(100);
    }

    private static async Task<IDisposable> AcquireLegAsync(string source, string target, IProgress<SyncCopyProgress>? progress, CancellationToken ct)
    {
        // Waits for a heavy-leg slot for this source/target pair and reports the waiting state as
        // progress with Wait set.
        var leg = await SyncLegScheduler.Instance.AcquireHeavyLegAsync(source, target,
            w => progress?.Report(new SyncCopyProgress { Wait = w, Source = source, Target = target }), ct);
        // The start time is stored under the target's short name; LegHandle removes that entry
        // before releasing the leg.
        _activeJobs[SyncLegScheduler.ShortName(target)] = DateTime.UtcNow;
        return new LegHandle(leg, SyncLegScheduler.ShortName(target));
    }

    private sealed class LegHandle(IDisposable leg, string target) : IDisposable
    {
        public void Dispose() { _activeJobs.TryRemove(target, out _); leg.Dispose(); }
    }

    // ---------------------------------------------------------------- Pull / Sync

    /// <summary>Holt die vDisk-Dateien vom Imaging-Server in den gleichnamigen Store-Pfad dieses Hosts.</summary>
    public async Task<EvbenorResult> PullVDiskToHostAsync(string diskName, string storeName, string sourceServer, string srcDir,
        long estimatedSeconds, IProgress<SyncCopyProgress> progress, SyncFileSet fileSet, string user, string pwd, bool verify,
        Action<string> status, Action heartbeat, EvbenorFarmCache farmCache, CancellationToken ct = default)
    {
        string host = Environment.MachineName;
        string remoteDir = AdminSharePath(sourceServer, srcDir);
        try
        {
            // Only a null connection with a non-empty error aborts; a null connection with an
            // empty error goes on to list the files.
            using var conn = SmbConnection.TryConnect(remoteDir, user, pwd, out var err, GetLocalDnsSuffix());
            if (conn == null && err.Length > 0) return new EvbenorResult(false, err);
            // The file list is checked before a leg is acquired, so missing files fail without
            // waiting for a slot.
            var files = DiskFiles(remoteDir, diskName, fileSet);
            if (files.Count == 0) return new EvbenorResult(false, $"Keine Dateien von '{diskName}' unter {remoteDir}");
            using var leg = await AcquireLegAsync(sourceServer, host, progress, ct);
            // Minutes are rounded down with a floor of 1: 150 s shows as 2 min, and 30 s as 1 min.
            status(estimatedSeconds > 0
                ? $"Pull von {sourceServer} (ca. {Math.Max(1, estimatedSeconds / 60)} min)"
                : $"Pull von {sourceServer}");
            // The files land in the same local path on this host that srcDir names on the source
            // server.
            Directory.CreateDirectory(srcDir);
            await CopyFilesAsync(files, srcDir, p => progress.Report(new SyncCopyProgress { Source = sourceServer, Target = host, Percent = p }), heartbeat, ct);
            // Verification compares only existence and length, not content.
            if (verify)
            {
                foreach (var f in files)
                {
                    var local = new FileInfo(Path.Combine(srcDir, Path.GetFileName(f)));
                    if (!local.Exists || local.Length != new FileInfo(f).Length)
                        return new EvbenorResult(false, $"Prüfung fehlgeschlagen: {local.Name} unvollständig");
                }
            }
            return new EvbenorResult(true);
        }
        catch (OperationCanceledException) { return new EvbenorResult(false, "abgebrochen"); }
        catch (Exception ex)
        {
            Log.Warning(ex, "Pull {Disk} von {Server} fehlgeschlagen", diskName, sourceServer);
            return new EvbenorResult(false, ex.Message);
        }
    }

    /// <summary>
    /// Verteilt die vDisk-Dateien von <paramref name="sourceServer"/> auf alle anderen Server der Farm.
    /// Ist SMB 445 auf einem Ziel zu, wird je nach Regel-Modus die Firewall-Regel gesetzt (Temporary:
    /// danach wieder entfernt) oder das Ziel als fehlgeschlagen gemeldet.
    /// </summary>
    public async Task<EvbenorResult<EvbenorSyncReport>> SyncDiskToAllServersAsync(string diskName, string storeName, string siteName,
        string sourceServer, string user, string pwd, SmbFirewallRuleMode fwMode, IProgress<SyncCopyProgress> progress,
        int networkSpeedGbps, SyncFileSet fileSet, string[]? excludeServers, EvbenorFarmCache? farmCache, CancellationToken ct = default)
    {
        farmCache ??= CreateFarmCache();
        var report = new EvbenorSyncReport { SourceServer = sourceServer };
        List<string> servers;
        string storePath;
        try
        {
            servers = await farmCache.GetFarmServersAsync();
            storePath = await farmCache.GetStorePathAsync(storeName);
        }
        catch (Exception ex) { return new EvbenorResult<EvbenorSyncReport>(false, null, ex.Message); }
        if (string.IsNullOrWhiteSpace(storePath))
            return new EvbenorResult<EvbenorSyncReport>(false, null, $"Store-Pfad von '{storeName}' nicht ermittelbar");

        // Targets are every farm server except the source and any excluded server, each compared
        // with SameHost.
        var targets = servers.Where(s => !SameHost(s, sourceServer) && !(excludeServers ?? []).Any(e => SameHost(e, s))).ToList();
        // Gemeinsamer UNC-Store: alle Server lesen dieselbe Freigabe, nichts zu kopieren.
        if (storePath.StartsWith(@"\\", StringComparison.Ordinal))
        {
            report.SkippedServers.AddRange(targets);
            return new EvbenorResult<EvbenorSyncReport>(true, report);
        }
        // The source files are read through the source's admin share.
        string srcDir = AdminSharePath(sourceServer, storePath);
        var files = DiskFiles(srcDir, diskName, fileSet);
        if (files.Count == 0)
            return new EvbenorResult<EvbenorSyncReport>(false, null, $"Keine Dateien von '{diskName}' unter {srcDir}");
        Log.Information("Sync {Disk} ({Set}) von {Src} auf {Count} Server, {Gbps} Gbit/s, Site {Site}",
            diskName, fileSet, sourceServer, targets.Count, networkSpeedGbps, siteName);

        // The source's addresses go to the firewall rule applied on targets whose SMB port is
        // closed.
        var sourceIps = RemoteAddressFilter.Filter(SourceAddresses(sourceServer));
        var dnsSuffix = GetLocalDnsSuffix();
        // Targets run concurrently, so every change to the report's collections happens under this
        // lock.
        var gate = new object();
        await Task.WhenAll(targets.Select(async target =>
        {
            string? error = null;
            bool ruleSet = false;
            try
            {
                bool smbOpen = await new ReachabilityChecker().CheckPortAsync(target, ReachabilityChecker.SmbPort, ct);
                ct.ThrowIfCancellationRequested();   // the probe reports a cancel as a closed port
                if (!smbOpen)
                {
                    // In Disabled mode a closed port fails the target. In any other mode the rule
                    // is applied, and Temporary removes it again in the finally block.
                    if (fwMode == SmbFirewallRuleMode.Disabled) { error = "SMB (445) blockiert"; return; }
                    var (ok, detail) = await ApplyPermanentSmbRuleAsync(target, user, pwd, sourceIps);
                    if (!ok) { error = "Firewall-Regel: " + detail; return; }
                    ruleSet = true;
                    lock (gate) report.FwRulesApplied.Add(target);
                }
                string dstDir = AdminSharePath(target, storePath);
                using var conn = SmbConnection.TryConnect(dstDir, user, pwd, out var err, dnsSuffix);
                if (conn == null && err.Length > 0) { error = err; return; }
                // The leg is held only for the copy itself, not while firewall rules or SMB
                // connections are being set up.
                using (await AcquireLegAsync(sourceServer, target, progress, ct))
                    await CopyFilesAsync(files, dstDir,
                        p => progress.Report(new SyncCopyProgress { Source = sourceServer, Target = target, Percent = p }), null, ct);
                lock (gate) report.SyncedServers.Add(target);
            }
            catch (OperationCanceledException) { lock (gate) report.Cancelled = true; }
            catch (Exception ex) { error = ex.Message; }
            finally
            {
                // Because the early returns above also pass through finally, every error set in
                // the try is recorded here.
                if (error != null) lock (gate) report.FailedServers[target] = error;
                // A temporary rule is removed whether the copy succeeded or not; the result of the
                // removal is not checked.
                if (ruleSet && fwMode == SmbFirewallRuleMode.Temporary)
                    await RunOnHostAsync(target, SmbFirewallHelper.BuildRemoveScript(), user, pwd);
            }
        }));
        // Success here means only that the sync ran; per-target failures are in the report's
        // FailedServers.
        return new EvbenorResult<EvbenorSyncReport>(true, report);
    }

    /// <summary>Adressen, von denen der Quell-Server die Ziele per SMB anspricht.</summary>
    private static HashSet<string> SourceAddresses(string sourceServer)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // This host is resolved by its machine name. If resolution fails, the set is empty and
            // only a debug line is logged.
            foreach (var ip in Dns.GetHostAddresses(IsLocalHost(sourceServer) ? Environment.MachineName : sourceServer))
                set.Add(ip.ToString());
        }
        catch (Exception ex) { Log.Debug("Sync: Adressen von {Src} nicht auflösbar: {Msg}", sourceServer, ex.Message); }
        return set;
    }

    /// <summary>Setzt die Zeitstempel der Replikate auf die der Quelle (nur Dateien gleicher Größe).</summary>
    public async Task AlignReplicaTimestampsAsync(string diskName, string storeName, string sourceServer, string srcDir,
        List<string>? failedTargets, EvbenorFarmCache farmCache)
    {
        var servers = await farmCache.GetFarmServersAsync();
        // Files are taken from the source's share with every extension, regardless of which set
        // was copied.
        var files = DiskFiles(AdminSharePath(sourceServer, srcDir), diskName, SyncFileSet.All);
        // Visits every server except the source and the failed targets, one at a time; an error on
        // one server is logged and the loop goes on.
        foreach (var server in servers.Where(s => !SameHost(s, sourceServer) && !(failedTargets ?? []).Any(f => SameHost(f, s))))
        {
            try
            {
                string dstDir = AdminSharePath(server, srcDir);
                foreach (var f in files)
                {
                    var si = new FileInfo(f);
                    var di = new FileInfo(Path.Combine(dstDir, si.Name));
                    // Only files of equal size with differing timestamps are touched; missing
                    // replicas are left alone.
                    if (di.Exists && di.Length == si.Length && di.LastWriteTimeUtc != si.LastWriteTimeUtc)
                        di.LastWriteTimeUtc = si.LastWriteTimeUtc;
                }
            }
            catch (Exception ex) { Log.Warning("Zeitstempel-Abgleich {Disk} auf {Server}: {Msg}", diskName, server, ex.Message); }
        }
    }

    /// <summary>
    /// Each file gets its own try/catch, so one unreadable file writes "HASH:name|ERR" and the
    /// others still report. The path is built on the server that runs the script.
    /// </summary>
    public static string BuildHashScript(string dir, IEnumerable<string> fileNames) =>
        string.Concat(fileNames.Select(n =>
            "try { $h = Get-FileHash -Algorithm SHA256 -LiteralPath '" + Q(Path.Combine(dir, n)) + "' -ErrorAction Stop; " +
            "Write-Output ('HASH:" + Q(n) + "|' + $h.Hash) } catch { Write-Output ('HASH:" + Q(n) + "|ERR') }\n"));

    /// <summary>Dateiname → SHA-256 (groß) aus den HASH:-Zeilen; "ERR" bei Lesefehler.</summary>
    public static Dictionary<string, string> ParseHashes(string? stdout)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var v in Markers(stdout, "HASH:"))
        {
            // The last '|' separates name and hash, so a '|' inside a file name stays in the name;
            // an empty name is skipped.
            int bar = v.LastIndexOf('|');
            // Hashes are upper-cased so that values from different servers compare equal.
            if (bar > 0) d[v[..bar]] = v[(bar + 1)..].ToUpperInvariant();
        }
        return d;
    }

    /// <summary>
    /// Vergleicht die SHA-256 der vDisk-Dateien auf allen Servern mit denen auf dem Imaging-Server
    /// (leer = dieser Host). Jeder Server rechnet lokal per Get-FileHash.
    /// </summary>
    public async Task<EvbenorSyncReport> VerifyReplicasAsync(string diskName, string storeName, string user, string pwd,
        string imagingServer, Action<string> status, EvbenorFarmCache farmCache, CancellationToken ct)
    {
        // An empty imaging server means this host is the source.
        string source = string.IsNullOrWhiteSpace(imagingServer) ? Environment.MachineName : imagingServer;
        var report = new EvbenorSyncReport { SourceServer = source };
        var storePath = await farmCache.GetStorePathAsync(storeName);
        // With an unknown or UNC store path there are no separate copies to compare, so an empty
        // report is returned.
        if (string.IsNullOrWhiteSpace(storePath) || storePath.StartsWith(@"\\", StringComparison.Ordinal))
            return report;
        var names = DiskFiles(AdminSharePath(source, storePath), diskName, SyncFileSet.All).Select(Path.GetFileName).Select(n => n!).ToList();
        if (names.Count == 0)
        {
            report.FailedServers[source] = "Quelldateien nicht gefunden";
            return report;
        }
        // The same script runs on the source and on every target, because it hashes the store's
        // local path, which is the same on each server.
        var script = BuildHashScript(storePath, names);
        status($"Prüfe Replikate von {diskName} ...");
        var (_, srcOut, _) = await RunOnHostAsync(source, script, user, pwd, ct);
        var expected = ParseHashes(srcOut);
        // If any source hash is missing or ERR, the check stops before any target is contacted.
        if (names.Any(n => !expected.TryGetValue(n, out var h) || h == "ERR"))
        {
            report.FailedServers[source] = "Quell-Hash nicht ermittelbar";
            return report;
        }
        // Targets are checked one after another, unlike the parallel copy.
        foreach (var server in (await farmCache.GetFarmServersAsync()).Where(s => !SameHost(s, source)))
        {
            // A cancellation stops the loop; servers that were not reached stay out of both the
            // synced and the failed lists.
            if (ct.IsCancellationRequested) { report.Cancelled = true; break; }
            status($"Prüfe Replikat auf {server} ...");
            try
            {
                var (_, o, _) = await RunOnHostAsync(server, script, user, pwd, ct);
                var got = ParseHashes(o);
                // A missing hash or ERR on a target never equals the source hash, so that file
                // counts as different.
                var bad = names.Where(n => !got.TryGetValue(n, out var h) || h != expected[n]).ToList();
                if (bad.Count == 0) report.SyncedServers.Add(server);
                else report.FailedServers[server] = "abweichend: " + string.Join(", ", bad);
            }
            catch (OperationCanceledException) { report.Cancelled = true; break; }
            catch (Exception ex) { report.FailedServers[server] = ex.Message; }
        }
        return report;
    }

    /// <summary>
    /// Returns the first non-empty trimmed line; null or blank text gives the fallback.
    /// </summary>
    private static string FirstLine(string? text, string fallback)
        => (text ?? "").Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? fallback;
}
