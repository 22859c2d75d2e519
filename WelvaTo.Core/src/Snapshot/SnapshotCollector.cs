/*
 * Gathers an inventory of one remote Windows machine over WMI and packs it into a DiskSnapshot.
 * CollectAsync runs five independent collectors side by side, each filling its own property of the
 * same snapshot object. Four of them query root\cimv2 through RemoteQuery; the software list goes
 * through the registry provider StdRegProv instead. Every collector catches its own errors, logs a
 * warning and returns an empty result, so one failed query leaves the rest of the snapshot intact.
 * Progress text goes to the optional IProgress sink.
 */
using System.Globalization;
using System.Management;
using Serilog;

namespace WelvaTo.Core.Snapshot;

/// <summary>
/// Erfasst Programm-/Dienst-/Hotfix-Snapshots von laufenden Windows-Maschinen.
/// Nutzt WMI ueber MachineName-Query (\\\\computer\\root\\cimv2) per CIM.
/// </summary>
public class SnapshotCollector
{
    /// <summary>
    /// Optional; when null, Report drops every message.
    /// </summary>
    private readonly IProgress<string>? _progress;

    public SnapshotCollector(IProgress<string>? progress = null)
    {
        _progress = progress;
    }

    /// <summary>Vollstaendiger Snapshot einer Remote-Maschine (FQDN).</summary>
    public async Task<DiskSnapshot> CollectAsync(string computerFqdn, string vDiskName, string vDiskPath,
        string storePath, CancellationToken ct = default)
    {
        Log.Information("Starting snapshot collection on {Computer}", computerFqdn);
        var snapshot = new DiskSnapshot
        {
            VDiskName    = vDiskName,
            VDiskPath    = vDiskPath,
            ComputerName = computerFqdn,
            EVBENORStorePath = storePath,
            CreatedAt    = DateTime.UtcNow
        };

        // Each task assigns a different property, so the tasks never write the same field. The
        // token only stops tasks that have not started yet; a query already running is not
        // interrupted, and a cancelled task makes WhenAll throw.
        await Task.WhenAll(
            Task.Run(() => snapshot.OperatingSystem   = CollectOSInfo(computerFqdn), ct),
            Task.Run(() => snapshot.WindowsUpdates    = CollectHotfixes(computerFqdn), ct),
            Task.Run(() => snapshot.InstalledSoftware = CollectSoftware(computerFqdn), ct),
            Task.Run(() => snapshot.Services          = CollectServices(computerFqdn), ct),
            Task.Run(() => snapshot.DiskUsage         = CollectDiskInfo(computerFqdn), ct)
        );

        // Empty counts can mean the query failed, because the collectors return empty lists
        // instead of throwing.
        Log.Information("Snapshot collected: {Updates} updates, {Software} programs",
            snapshot.WindowsUpdates.Count, snapshot.InstalledSoftware.Count);
        return snapshot;
    }

    private OSInfo CollectOSInfo(string computer)
    {
        Report("Erfasse Betriebssystem-Informationen...");
        try
        {
            // Disposed when the method returns.
            using var searcher = RemoteQuery(computer,
                "SELECT Caption, Version, BuildNumber, OSArchitecture, LastBootUpTime FROM Win32_OperatingSystem");
            // Only the first returned instance is used, and an empty result gives a blank OSInfo.
            // The boot time is converted from the WMI date string to local time and stored as text
            // in the form dd.MM.yyyy HH:mm.
            return searcher.Get().Cast<ManagementObject>().Select(o => new OSInfo
            {
                Caption      = o["Caption"]?.ToString() ?? "",
                Version      = o["Version"]?.ToString() ?? "",
                BuildNumber  = o["BuildNumber"]?.ToString() ?? "",
                Architecture = o["OSArchitecture"]?.ToString() ?? "",
                LastBootTime = ManagementDateTimeConverter.ToDateTime(o["LastBootUpTime"]?.ToString() ?? "")
                                   .ToString("dd.MM.yyyy HH:mm")
            }).FirstOrDefault() ?? new OSInfo();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "OS info on {Computer} failed", computer);
            return new OSInfo();
        }
    }

    private List<HotfixEntry> CollectHotfixes(string computer)
    {
        Report("Erfasse Windows Updates...");
        try
        {
            using var searcher = RemoteQuery(computer,
                "SELECT HotFixID, Description, InstalledOn, InstalledBy FROM Win32_QuickFixEngineering");
            // Entries whose install date cannot be parsed keep a null InstalledOn. Under the
            // default nullable comparison null sorts lowest, so in this descending order they end
            // up after all dated entries.
            return searcher.Get().Cast<ManagementObject>()
                .Select(o => new HotfixEntry
                {
                    HotFixID    = o["HotFixID"]?.ToString() ?? "",
                    Description = o["Description"]?.ToString() ?? "",
                    InstalledBy = o["InstalledBy"]?.ToString() ?? "",
                    // WMI liefert „11/05/2024" im en-US- oder „05.11.2024" im DE-Format → robust parsen
                    InstalledOn = ParseWmiDate(o["InstalledOn"]?.ToString())
                })
                .OrderByDescending(h => h.InstalledOn)
                .ToList();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Hotfix query on {Computer} failed", computer);
            return new List<HotfixEntry>();
        }
    }

    /// <summary>
    /// Reads both the native and the WOW6432Node uninstall key, which lists programs in 32-bit
    /// registry view. Each subkey costs four extra WMI calls, one per value read.
    /// </summary>
    private List<SoftwareEntry> CollectSoftware(string computer)
    {
        Report("Erfasse installierte Software...");
        var result = new List<SoftwareEntry>();

        // 64-Bit und 32-Bit Registry via Remote StdRegProv
        foreach (var (basePath, is64) in new[]
        {
            ("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall", true),
            ("SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall", false)
        })
        {
            // Each registry view has its own try, so a failure on one path still keeps the entries
            // already gathered from the other.
            try
            {
                // StdRegProv lives in root\default, not in the root\cimv2 namespace that
                // RemoteQuery uses.
                var reg = new ManagementClass($"\\\\{computer}\\root\\default", "StdRegProv", null);
                var inParams = reg.GetMethodParameters("EnumKey");
                // GetRegString passes the same hive value, so the keys listed here are read from
                // the same root.
                inParams["hDefKey"]     = 0x80000002;
                inParams["sSubKeyName"] = basePath;
                var enumResult = reg.InvokeMethod("EnumKey", inParams, null);
                var subKeys = enumResult?["sNames"] as string[] ?? [];

                foreach (var subKey in subKeys)
                {
                    var keyPath = basePath + "\\" + subKey;
                    var name    = GetRegString(reg, keyPath, "DisplayName");
                    var version = GetRegString(reg, keyPath, "DisplayVersion");
                    var pub     = GetRegString(reg, keyPath, "Publisher");
                    var date    = GetRegString(reg, keyPath, "InstallDate");

                    // Uninstall keys without a DisplayName are skipped. So are names containing
                    // "Update for" or "Hotfix", a case-sensitive match, so that updates do not
                    // appear as programs.
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    if (name.Contains("Update for") || name.Contains("Hotfix")) continue;

                    // A value that cannot be read comes back as null. Version and Publisher turn
                    // that into "", while InstallDate keeps the null.
                    result.Add(new SoftwareEntry
                    {
                        Name        = name,
                        Version     = version ?? "",
                        Publisher   = pub ?? "",
                        InstallDate = date,
                        Is64Bit     = is64
                    });
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Software query ({Path}) on {Computer} failed", basePath, computer);
            }
        }

        // GroupBy keeps the first entry for each exact, case-sensitive name. The 64-bit path is
        // read first, so a program listed in both views keeps Is64Bit = true.
        return result.GroupBy(s => s.Name).Select(g => g.First()).OrderBy(s => s.Name).ToList();
    }

    private List<ServiceEntry> CollectServices(string computer)
    {
        Report("Erfasse Dienste...");
        try
        {
            using var searcher = RemoteQuery(computer,
                "SELECT Name, DisplayName, StartMode, State FROM Win32_Service");
            return searcher.Get().Cast<ManagementObject>().Select(o => new ServiceEntry
            {
                Name        = o["Name"]?.ToString() ?? "",
                DisplayName = o["DisplayName"]?.ToString() ?? "",
                StartType   = o["StartMode"]?.ToString() ?? "",
                State       = o["State"]?.ToString() ?? ""
            }).OrderBy(s => s.DisplayName).ToList();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Service query on {Computer} failed", computer);
            return new List<ServiceEntry>();
        }
    }

    private DiskInfo CollectDiskInfo(string computer)
    {
        Report("Erfasse Festplattennutzung...");
        try
        {
            // Only the local fixed disk C: is queried, and no match gives an empty DiskInfo.
            using var searcher = RemoteQuery(computer,
                "SELECT Size, FreeSpace FROM Win32_LogicalDisk WHERE DriveType=3 AND DeviceID='C:'");
            // A missing value counts as 0. Example: Size 500 and FreeSpace 200 give UsedBytes 300.
            return searcher.Get().Cast<ManagementObject>().Select(o => new DiskInfo
            {
                TotalBytes = Convert.ToInt64(o["Size"] ?? 0L),
                FreeBytes  = Convert.ToInt64(o["FreeSpace"] ?? 0L),
                UsedBytes  = Convert.ToInt64(o["Size"] ?? 0L) - Convert.ToInt64(o["FreeSpace"] ?? 0L)
            }).FirstOrDefault() ?? new DiskInfo();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Disk info on {Computer} failed", computer);
            return new DiskInfo();
        }
    }

    private static ManagementObjectSearcher RemoteQuery(string computer, string query)
    {
        // Impersonate makes the remote query run with the calling account's credentials. The
        // connection opens when the caller runs Get on the searcher.
        var scope = new ManagementScope($"\\\\{computer}\\root\\cimv2", new ConnectionOptions
        {
            Impersonation = System.Management.ImpersonationLevel.Impersonate
        });
        return new ManagementObjectSearcher(scope, new ObjectQuery(query));
    }

    private static string? GetRegString(ManagementClass reg, string keyPath, string valueName)
    {
        try
        {
            var inParams = reg.GetMethodParameters("GetStringValue");
            inParams["hDefKey"]     = 0x80000002;
            inParams["sSubKeyName"] = keyPath;
            inParams["sValueName"]  = valueName;
            var result = reg.InvokeMethod("GetStringValue", inParams, null);
            // A missing value or a failed call gives null, never an exception.
            return result?["sValue"]?.ToString();
        }
        catch { return null; }
    }

    /// <summary>WMI-Datumsformat robust parsen: akzeptiert "11/05/2024" (en-US) und "05.11.2024" (DE).</summary>
    private static DateTime? ParseWmiDate(string? raw)
    {
        // The separator decides the reading: "/" is taken as month/day/year, "." as
        // day.month.year.
        if (string.IsNullOrEmpty(raw)) return null;
        // The separator tells the form: "/" is read as en-US month/day, "." as German day.month,
        // whatever the regional settings of the machine that reads it.
        var culture = raw.Contains('/') ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo("de-DE");
        if (DateTime.TryParse(raw, culture, DateTimeStyles.None, out var parsed)) return parsed;
        // Fallback when the culture-based parse fails: the first eight characters are read as
        // yyyyMMdd, and anything else gives null.
        if (raw.Length >= 8 && DateTime.TryParseExact(raw[..8], "yyyyMMdd", null, DateTimeStyles.None, out var wmi))
            return wmi;
        return null;
    }

    /// <summary>
    /// Called from the parallel collector tasks, so messages can arrive in any order.
    /// </summary>
    private void Report(string message) => _progress?.Report(message);
}
