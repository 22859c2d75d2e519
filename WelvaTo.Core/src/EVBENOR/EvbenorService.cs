/*
 * Runs farm queries by building PowerShell scripts and passing each one to RunPowerShellAsync,
 * which starts a single powershell.exe process per call. Results are read back from output lines
 * that start with a marker such as "FARM:" or "DEVICE:", using Markers.
 * LoadConnectionInfoBundledAsync gets sites, servers, stores and disks from one bundle script and
 * maps each JSON element to a model. Most other queries read the process-wide EvbenorDataCache
 * through InfoAsync, which also refreshes IsEvbenorUnavailable; several methods check that flag
 * and stop early. Per instance, the class keeps the active-device set from the last device query
 * and the farm info; the static _activeJobs dictionary is shared by all instances.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using Serilog;
using WelvaTo.Core.Help;
using WelvaTo.Core.Imaging;

namespace WelvaTo.Core.EVBENOR;

/// <summary>
/// Schicht der App über die EVBENOR-Farm: führt die Cmdlets des EVBENOR-Snap-ins und
/// Remote-Befehle per PowerShell aus und liest deren Ausgabe mit den Bundle-/Parser-Klassen ein.
/// Fehlen PowerShell oder das Snap-in, meldet sich der Dienst als nicht verfügbar.
/// </summary>
public partial class EvbenorService
{
    /// <summary>
    /// Prepended to every snap-in script. SilentlyContinue and Out-Null keep the load step itself
    /// off both streams, so only the script's own markers and errors decide the result.
    /// </summary>
    public const string SnapinLoad = "Add-PSSnapin -Name 'Citrix.EVBENOR.Snapin' -ErrorAction SilentlyContinue | Out-Null";

    /// <summary>Aktive Target-Devices der letzten Abfrage (Kurzname, groß).</summary>
    private volatile HashSet<string> _activeDevices = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set only by GetFarmInfoAsync after a FARM: line was parsed; later calls without forceRefresh
    /// return it without starting PowerShell.
    /// </summary>
    private EvbenorFarmInfo? _farm;

    /// <summary>Server, auf die gerade ein Pull-/Sync-Leg schreibt, mit Startzeit (prozessweit).</summary>
    private static readonly ConcurrentDictionary<string, DateTime> _activeJobs = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>True, sobald PowerShell, das Snap-in oder die Farm nicht erreichbar war.</summary>
    public bool IsEvbenorUnavailable { get; private set; }

    /// <summary>Ohne Farm läuft die App im Dev-Modus weiter.</summary>
    public bool IsDevMode => IsEvbenorUnavailable;

    public EvbenorService() { }

    // ---------------------------------------------------------------- Verbindung / Farmdaten

    public async Task<EvbenorResult<EvbenorConnectionInfo>> LoadConnectionInfoBundledAsync()
    {
        // One script carries the snap-in load and the server transform pipeline, so one process
        // start yields every section.
        var script = EvbenorConnectionBundle.BuildScript(SnapinLoad, EvbenorServerTransformScript.Pipeline);
        var (ok, stdout, stderr) = await RunPowerShellAsync(script);
        // Only a failed exit that also has empty stdout counts as unavailable right away. A
        // nonzero exit that still has output is parsed, because the bundle reports snap-in and
        // connection problems through its own status.
        if (!ok && string.IsNullOrWhiteSpace(stdout))
            return Unavailable(stderr);
        // When usable output arrived, stderr is only logged at debug level.
        if (!string.IsNullOrWhiteSpace(stderr)) Log.Debug("EVBENOR bundle stderr: {Err}", stderr);

        var r = EvbenorConnectionBundle.Parse(stdout);
        // Statuses other than these three fall through and clear the unavailable flag; IsConnected
        // in the result is true only for Ok.
        switch (r.Status)
        {
            case EvbenorConnectionBundle.BundleStatus.NoSnapin:
                return Unavailable("EVBENOR-Snap-in nicht installiert");
            case EvbenorConnectionBundle.BundleStatus.ConnFail:
                return Unavailable(r.ConnFailDetail);
            case EvbenorConnectionBundle.BundleStatus.Empty:
                return Unavailable(string.IsNullOrWhiteSpace(stderr) ? "keine Ausgabe" : stderr);
        }
        IsEvbenorUnavailable = false;
        return new EvbenorResult<EvbenorConnectionInfo>(true, ToConnectionInfo(r));
    }

    /// <summary>
    /// Setting the flag also makes IsDevMode true, and both values are copied into the returned
    /// info object.
    /// </summary>
    private EvbenorResult<EvbenorConnectionInfo> Unavailable(string detail)
    {
        IsEvbenorUnavailable = true;
        Log.Warning("EVBENOR nicht verfügbar: {Detail}", detail);
        return new EvbenorResult<EvbenorConnectionInfo>(false,
            new EvbenorConnectionInfo { IsEvbenorUnavailable = true, IsDevMode = IsDevMode, IsConnected = false }, detail);
    }

    /// <summary>Wandelt die Bundle-Sektionen in das Verbindungsmodell.</summary>
    public static EvbenorConnectionInfo ToConnectionInfo(EvbenorConnectionBundle.BundleResult r) => new()
    {
        IsConnected = r.Status == EvbenorConnectionBundle.BundleStatus.Ok,
        Sites = r.Sites.Select(ToSite).ToList(),
        Servers = r.Servers.Select(ToServer).ToList(),
        Stores = r.Stores.Select(ToStore).ToList(),
        Disks = r.Disks.Select(ToDisk).ToList(),
    };

    private static EvbenorSite ToSite(JsonElement e) => new()
    {
        SiteId = GuidOf(e, "SiteId"), SiteName = Str(e, "SiteName"), Description = Str(e, "Description")
    };

    private static EvbenorServer ToServer(JsonElement e) => new()
    {
        ServerId = GuidOf(e, "ServerId"), ServerName = Str(e, "ServerName"), SiteName = Str(e, "SiteName"),
        Description = Str(e, "Description"),
        // EvbenorServerTransformScript.Pipeline gibt die Adressen unter "Ip" aus.
        Ips = EvbenorIpExtractor.GetIpList(e, "Ip"),
    };

    private static EvbenorStore ToStore(JsonElement e) => new()
    {
        StoreId = GuidOf(e, "StoreId"), StoreName = Str(e, "StoreName"), Path = Str(e, "Path"),
        UncPath = Str(e, "UncPath"), SiteName = Str(e, "SiteName"),
    };

    /// <summary>
    /// Enabled is false only when the property exists and is JSON false; a missing property, null
    /// or the string "false" all give true.
    /// </summary>
    private static EvbenorDisk ToDisk(JsonElement e) => new()
    {
        DiskLocatorId = GuidOf(e, "DiskLocatorId"), DiskLocatorName = Str(e, "DiskLocatorName"),
        StoreName = Str(e, "StoreName"), SiteName = Str(e, "SiteName"), Description = Str(e, "Description"),
        MenuText = Str(e, "MenuText"), ServerName = Str(e, "ServerName"),
        Enabled = !e.TryGetProperty("Enabled", out var en) || en.ValueKind != JsonValueKind.False,
    };

    /// <summary>
    /// Returns "" for a non-object element, a missing property or JSON null; other kinds give their
    /// raw text, so a number 42 becomes "42".
    /// </summary>
    private static string Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
            ? v.ValueKind switch { JsonValueKind.String => v.GetString() ?? "", JsonValueKind.Null => "", _ => v.ToString() }
            : "";

    /// <summary>
    /// A missing or unparsable value gives Guid.Empty instead of throwing.
    /// </summary>
    private static Guid GuidOf(JsonElement e, string name)
        => System.Guid.TryParse(Str(e, name), out var g) ? g : System.Guid.Empty;

    /// <summary>Farmdaten aus dem prozessweiten Cache; merkt sich die Verfügbarkeit.</summary>
    private async Task<EvbenorConnectionInfo> InfoAsync()
    {
        // The cache call is synchronous, so Task.Run moves it off the caller's thread.
        var info = await Task.Run(() => EvbenorDataCache.Get(false));
        // Each read overwrites the flag, so a later successful read clears an earlier failure.
        IsEvbenorUnavailable = info.IsEvbenorUnavailable;
        return info;
    }

    public async Task InitializeAsync()
    {
        await InfoAsync();
        // The counts are discarded; the call is made so that _activeDevices gets filled, and it
        // only runs when the farm is reachable.
        if (!IsEvbenorUnavailable) await GetActiveDeviceCountsAsync();
    }

    public async Task<List<EvbenorStore>> GetStoresAsync() => (await InfoAsync()).Stores;

    public async Task<List<EvbenorSite>> GetSitesAsync() => (await InfoAsync()).Sites;

    public async Task<List<EvbenorServer>> GetServersAsync() => (await InfoAsync()).Servers;

    /// <summary>
    /// With a farm cache, the server list comes from it; without one, it is read fresh through
    /// InfoAsync.
    /// </summary>
    public Task<List<string>> GetServerNamesAsync(EvbenorFarmCache? farmCache)
        => farmCache != null ? farmCache.GetFarmServersAsync() : LoadServerNamesAsync();

    private async Task<List<string>> LoadServerNamesAsync()
        => (await InfoAsync()).Servers.Select(s => s.ServerName).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();

    /// <summary>
    /// Store names match case-insensitively; an unknown store gives "".
    /// </summary>
    private async Task<string> LoadStorePathAsync(string storeName)
        => (await InfoAsync()).Stores.FirstOrDefault(s => s.StoreName.Equals(storeName, StringComparison.OrdinalIgnoreCase))?.Path ?? "";

    /// <summary>Lauf-Cache für Serverliste und Store-Pfade einer Bereitstellung.</summary>
    public EvbenorFarmCache CreateFarmCache() => new(LoadServerNamesAsync, LoadStorePathAsync);

    /// <summary>
    /// The farm line goes to stdout as "FARM:&lt;id&gt;|&lt;name&gt;", while errors go to stderr,
    /// so an error can never be read as a marker.
    /// </summary>
    public const string FarmScript =
        "try { $f = Get-EvbenorFarm -ErrorAction Stop; Write-Output ('FARM:' + $f.FarmId + '|' + $f.FarmName) } " +
        "catch { [Console]::Error.WriteLine($_.Exception.Message) }";

    /// <summary>Farm-GUID und -Name aus der FARM:-Zeile; null ohne diese Zeile.</summary>
    public static (string Guid, string Name)? ParseFarm(string? stdout)
    {
        // Only the first FARM: line is used.
        var v = Markers(stdout, "FARM:").FirstOrDefault();
        if (v == null) return null;
        int bar = v.IndexOf('|');
        // The split is at the first bar: "a|b|c" gives ("a", "b|c"), and text without a bar
        // becomes the GUID with an empty name.
        return bar < 0 ? (v, "") : (v[..bar], v[(bar + 1)..]);
    }

    public async Task<EvbenorFarmInfo?> GetFarmInfoAsync(bool forceRefresh)
    {
        if (_farm != null && !forceRefresh) return _farm;
        var info = await InfoAsync();
        // InfoAsync refreshes the flag first, so an unreachable farm returns null without starting
        // PowerShell.
        if (IsEvbenorUnavailable) return null;
        // Success is judged only by whether a FARM: line appears, not by the exit code.
        var (_, stdout, _) = await RunPowerShellAsync(SnapinLoad + "\n" + FarmScript);
        var f = ParseFarm(stdout);
        if (f == null) return null;
        // The server count comes from the cached info, not from this script.
        return _farm = new EvbenorFarmInfo(f.Value.Guid, f.Value.Name, info.Servers.Count);
    }

    /// <summary>Liefert der Store auch dieser Host? null = unbekannt.</summary>
    public async Task<bool?> HostProvidesStoreAsync(string storeName)
    {
        await InfoAsync();
        if (IsEvbenorUnavailable) return null;
        var (_, stdout, _) = await RunPowerShellAsync(SnapinLoad + "\n" + BuildServerStoreScript(storeName));
        // The server names in the output are compared with this machine's name.
        return ParseServerStore(stdout, Environment.MachineName);
    }

    /// <summary>
    /// The store name goes through Q before it is placed inside the single quotes. SERVERSTORE:OK
    /// is written only after the loop finishes, so its presence shows that the list is complete.
    /// </summary>
    public static string BuildServerStoreScript(string storeName) =>
        "try { Get-EvbenorServerStore -StoreName '" + Q(storeName) + "' -ErrorAction Stop | " +
        "ForEach-Object { Write-Output ('SERVER:' + $_.ServerName) }; Write-Output 'SERVERSTORE:OK' } " +
        "catch { Write-Output ('SERVERSTORE:ERR:' + $_.Exception.Message) }";

    /// <summary>true/false, ob <paramref name="host"/> unter den Servern des Stores ist; null ohne gültige Antwort.</summary>
    public static bool? ParseServerStore(string? stdout, string host)
    {
        // Without an exact "OK", for example on "SERVERSTORE:ERR:..." or on empty output, the
        // answer is null (unknown) rather than false.
        if (!Markers(stdout, "SERVERSTORE:").Contains("OK")) return null;
        // Host names are compared by short name, so a fully qualified server name can still match
        // the machine name.
        return Markers(stdout, "SERVER:").Any(s => SameHost(s, host));
    }

    public const string ActiveDevicesScript =
        "try { Get-EvbenorDeviceInfo -ErrorAction Stop | Where-Object { $_.Active } | " +
        "ForEach-Object { Write-Output ('DEVICE:' + $_.DeviceName + '|' + $_.ServerName) } } " +
        "catch { [Console]::Error.WriteLine($_.Exception.Message) }";

    /// <summary>Aktive Devices als (Device, Server) aus den DEVICE:-Zeilen.</summary>
    public static List<(string Device, string Server)> ParseActiveDevices(string? stdout)
        => Markers(stdout, "DEVICE:").Select(v =>
        {
            // The split works the same way as in ParseFarm: with no bar, the server is "".
            int bar = v.IndexOf('|');
            return bar < 0 ? (v, "") : (v[..bar], v[(bar + 1)..]);
        }).ToList();

    /// <summary>Aktive Devices je EVBENOR-Server (Schlüssel: Kurzname, groß).</summary>
    public async Task<Dictionary<string, int>> GetActiveDeviceCountsAsync()
    {
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var (_, stdout, _) = await RunPowerShellAsync(SnapinLoad + "\n" + ActiveDevicesScript);
        var devices = ParseActiveDevices(stdout);
        // The set is replaced on every call; a failed query yields no DEVICE: lines, so it empties
        // the set and IsConnected then returns false for every target.
        _activeDevices = devices.Select(d => SyncLegScheduler.ShortName(d.Device)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Devices without a server stay in _activeDevices but are not counted; two devices on the
        // same server give that server's short name a count of 2.
        foreach (var (_, server) in devices.Where(d => d.Server.Length > 0))
            result[SyncLegScheduler.ShortName(server)] = result.GetValueOrDefault(SyncLegScheduler.ShortName(server)) + 1;
        return result;
    }

    /// <summary>Ist das Target laut letzter Abfrage ein aktives EVBENOR-Device?</summary>
    public bool IsConnected(string fqdn) => _activeDevices.Contains(SyncLegScheduler.ShortName(fqdn));

    /// <summary>Hilfethema, wenn die Ursache bei der Farm liegt; sonst null.</summary>
    public HelpTopic? GetTroubleshootingTopic(string fqdn)
        => IsEvbenorUnavailable ? HelpTopic.EvbenorUnavailable : null;

    /// <summary>Stream-IO/s des Servers; -1 wenn nicht messbar.</summary>
    public async Task<int> GetStreamLoadAsync(string server, string user, string pwd)
    {
        // When the server is this host, the probe runs locally; otherwise it runs through
        // Invoke-Command with the given credentials.
        var (_, stdout, _) = await RunOnHostAsync(server, EvbenorLoadProbe.StreamOpsScript, user, pwd);
        return EvbenorLoadProbe.ParseStreamOps(stdout);
    }

    // ---------------------------------------------------------------- Prozesse / Jobs

    /// <summary>Laufende EVBENOR- und eigene Prozesse auf diesem Host.</summary>
    public Task<List<EvbenorProcessInfo>> GetEvbenorProcessesAsync() => Task.Run(() =>
    {
        // Only the name and id of this process are used, for the match and for the own-process
        // flag.
        using var own = Process.GetCurrentProcess();
        var list = new List<EvbenorProcessInfo>();
        foreach (var p in Process.GetProcesses())
        {
            // Every enumerated process is disposed, whether it matches or not.
            using (p)
            {
                string name;
                // Processes that have exited or deny access throw on ProcessName and are skipped.
                try { name = p.ProcessName; } catch { continue; }
                // A process matches if its name contains EVBENOR or equals this process's name;
                // only the entry with this process id is marked as its own.
                if (name.Contains("EVBENOR", StringComparison.OrdinalIgnoreCase)
                    || name.Equals(own.ProcessName, StringComparison.OrdinalIgnoreCase))
                    list.Add(new EvbenorProcessInfo(p.Id, name, p.Id == own.Id));
            }
        }
        return list;
    });

    /// <summary>Server, auf die gerade ein Pull-/Sync-Leg dieses Prozesses schreibt.</summary>
    public IReadOnlyDictionary<string, EvbenorJobServerInfo> GetActiveJobServers()
        => _activeJobs.ToDictionary(kv => kv.Key, kv => new EvbenorJobServerInfo(kv.Key, kv.Value), StringComparer.OrdinalIgnoreCase);

    // ---------------------------------------------------------------- Statische Helfer

    public static string GetLocalDnsSuffix()
    {
        try
        {
            // The configured domain name is tried first. The fallback takes the DNS host name
            // after its first dot, so "srv1.corp.local." gives "corp.local"; any exception gives
            // "".
            var d = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            if (!string.IsNullOrWhiteSpace(d)) return d.Trim().TrimEnd('.');
            var h = Dns.GetHostEntry(Dns.GetHostName()).HostName;
            // i > 0 makes a name without a dot, or with a leading dot, give "".
            int i = h.IndexOf('.');
            return i > 0 ? h[(i + 1)..].TrimEnd('.') : "";
        }
        catch { return ""; }
    }

    /// <summary>Belegte Bytes aus "DISKINFO:&lt;Größe&gt;:&lt;frei&gt;"; 0 wenn nicht lesbar.</summary>
    public static long ParseMtDiskUsedBytes(string stdout)
    {
        // The first well-formed line wins: "DISKINFO:100:30" gives 70.
        foreach (var v in Markers(stdout, "DISKINFO:"))
        {
            // Lines without exactly two parts, with non-integer parts, with a negative free value
            // or with free greater than size are skipped.
            var parts = v.Split(':');
            if (parts.Length == 2
                && long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var size)
                && long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var free)
                && size >= free && free >= 0)
                return size - free;
        }
        // 0 is also returned when no DISKINFO: line exists.
        return 0;
    }

    /// <summary>
    /// Reicht der freie Platz für die geschätzte VHDX (belegt × <see cref="StoreReservationLedger.VhdxOverheadFactor"/>)?
    /// </summary>
    public static (bool Ok, double AvailGb, double NeededGb, long NeededBytes) EvaluateStoreCapacity(long usedBytes, long freeBytes)
    {
        // Bytes are divided by 2^30 for the GB values; Ok itself compares raw bytes.
        const double Gb = 1024.0 * 1024 * 1024;
        long needed = StoreReservationLedger.EstimateVhdxSize(usedBytes);
        return (freeBytes >= needed, freeBytes / Gb, needed / Gb, needed);
    }

    /// <summary>Legt auf <paramref name="fqdn"/> die Firewall-Regel für SMB 445 mit den Remote-Adressen an.</summary>
    public static async Task<(bool Ok, string Detail)> ApplyPermanentSmbRuleAsync(string fqdn, string user, string pwd, List<string> remoteIps)
    {
        // An empty address list is rejected before any remote call.
        if (remoteIps.Count == 0) return (false, "keine Remote-Adressen");
        // The addresses are rendered as a PowerShell array and embedded in the rule script.
        var body = SmbFirewallHelper.BuildScriptBody(RemoteAddressFilter.BuildPowerShellArray(remoteIps));
        // RunOnHostAsync runs the body directly when fqdn is this host.
        var (ok, stdout, stderr) = await RunOnHostAsync(fqdn, body, user, pwd);
        return SmbFirewallHelper.ParseResult(ok, stdout, stderr);
    }

    // ---------------------------------------------------------------- PowerShell

    /// <summary>Inhalt von Zeilen, die mit <paramref name="prefix"/> beginnen (getrimmt, Präfix entfernt).</summary>
    internal static IEnumerable<string> Markers(string? stdout, string prefix)
        => (stdout ?? "").Split('\n').Select(l => l.Trim())
            .Where(l => l.StartsWith(prefix, StringComparison.Ordinal)).Select(l => l[prefix.Length..]);

    /// <summary>
    /// Null becomes an empty string before escaping, for use inside single-quoted PowerShell
    /// literals.
    /// </summary>
    internal static string Q(string? s) => EvbenorImportBundle.EscapeSingleQuoted(s ?? "");

    /// <summary>
    /// Both names are reduced to short names and then compared ordinally.
    /// </summary>
    internal static bool SameHost(string a, string b) => string.Equals(SyncLegScheduler.ShortName(a), SyncLegScheduler.ShortName(b), StringComparison.Ordinal);

    /// <summary>
    /// The literal "localhost" is also treated as this machine.
    /// </summary>
    internal static bool IsLocalHost(string host)
        => SameHost(host, Environment.MachineName) || host.Equals("localhost", StringComparison.OrdinalIgnoreCase);

    /// <summary>Invoke-Command auf <paramref name="host"/>; mit Credentials nur, wenn Benutzer und Passwort gesetzt sind.</summary>
    public static string BuildRemoteScript(string host, string body, string? user, string? pwd)
    {
        // -Credential is added only when both values are non-empty; a user with an empty password
        // runs under the current identity.
        if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(pwd))
            return $"$pw = ConvertTo-SecureString '{Q(pwd)}' -AsPlainText -Force; $cred = New-Object PSCredential('{Q(user)}', $pw); " +
                   $"Invoke-Command -ComputerName '{Q(host)}' -Credential $cred -ScriptBlock {{ {body} }}";
        // The body is inserted verbatim; the doubled braces are interpolation escapes that produce
        // the script block's single braces.
        return $"Invoke-Command -ComputerName '{Q(host)}' -ScriptBlock {{ {body} }}";
    }

    /// <summary>Führt den Block lokal oder per Invoke-Command auf dem Host aus.</summary>
    internal static Task<(bool Ok, string Stdout, string Stderr)> RunOnHostAsync(string host, string body, string? user, string? pwd, CancellationToken ct = default)
        => RunPowerShellAsync(IsLocalHost(host) ? body : BuildRemoteScript(host, body, user, pwd), ct);

    /// <summary>
    /// Startet powershell.exe mit dem Skript als -EncodedCommand (UTF-16LE, Base64).
    /// Fehlt PowerShell, ist ok false und stderr nennt den Grund.
    /// </summary>
    internal static async Task<(bool Ok, string Stdout, string Stderr)> RunPowerShellAsync(string script, CancellationToken ct = default)
    {
        // -EncodedCommand takes Base64 of UTF-16LE text, so quotes and newlines in the script
        // reach PowerShell unchanged.
        string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        var psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        try
        {
            using var p = Process.Start(psi)!;
            // Both streams start reading before the wait, so a full stderr or stdout pipe cannot
            // block the child while the wait is pending.
            var outTask = p.StandardOutput.ReadToEndAsync(ct);
            var errTask = p.StandardError.ReadToEndAsync(ct);
            // On cancellation the whole process tree is killed and the cancellation is rethrown.
            try { await p.WaitForExitAsync(ct); }
            catch (OperationCanceledException) { try { p.Kill(true); } catch { } throw; }
            // Ok means exit code 0; output is returned even when Ok is false.
            return (p.ExitCode == 0, await outTask, await errTask);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Start failures, such as a missing powershell.exe, become a failed tuple, while
            // cancellation still propagates.
            return (false, "", "PowerShell nicht verfügbar: " + ex.Message);
        }
    }
}
