/*
 * A point-in-time record of a vDisk: where it lives and who took it, the operating system details,
 * lists of hotfixes, installed software, services and startup entries, and disk usage. Every field
 * starts with a usable default, so an object built with no setters is already complete. The shown
 * description rule is that a manual text beats an AI text, and a placeholder is used when neither
 * is set. DiskInfo derives its percentage and readable sizes from the three byte counts rather
 * than storing them.
 */
namespace WelvaTo.Core.Snapshot;

/// <summary>
/// Ein Snapshot repräsentiert den vollständigen Zustand eines vDisks zu einem bestimmten Zeitpunkt.
/// </summary>
public class DiskSnapshot
{
    /// <summary>
    /// Each new instance gets a fresh GUID string, so two snapshots only share an id if a caller
    /// assigns it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string VDiskName { get; set; } = "";
    public string VDiskPath { get; set; } = "";
    public string ComputerName { get; set; } = "";
    public string EVBENORStorePath { get; set; } = "";
    /// <summary>
    /// The time is taken in UTC when the object is built, not in local time.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// This is the user name of the process that builds the object, not necessarily the owner of
    /// the vDisk.
    /// </summary>
    public string CreatedBy { get; set; } = Environment.UserName;
    public string ForgeVersion { get; set; } = "1.0";

    // KI-Beschreibung (automatisch generiert)
    public string? AIDescription { get; set; }
    // Manuell vom Benutzer eingegeben (überschreibt KI)
    public string? ManualDescription { get; set; }
    // Anzeige-Beschreibung (Manual hat Vorrang)
    public string DisplayDescription => ManualDescription ?? AIDescription ?? "(keine Beschreibung)";

    // Snapshot-Daten
    public OSInfo OperatingSystem { get; set; } = new();
    /// <summary>
    /// All lists start empty rather than null, so a fresh snapshot can be enumerated straight away.
    /// </summary>
    public List<HotfixEntry> WindowsUpdates { get; set; } = new();
    public List<SoftwareEntry> InstalledSoftware { get; set; } = new();
    public List<ServiceEntry> Services { get; set; } = new();
    public List<StartupEntry> StartupItems { get; set; } = new();
    public DiskInfo DiskUsage { get; set; } = new();
}

public class OSInfo
{
    public string Caption { get; set; } = "";
    public string Version { get; set; } = "";
    public string BuildNumber { get; set; } = "";
    public string Architecture { get; set; } = "";
    public string LastBootTime { get; set; } = "";
}

public class HotfixEntry
{
    public string HotFixID { get; set; } = "";
    public string Description { get; set; } = "";
    public DateTime? InstalledOn { get; set; }
    public string InstalledBy { get; set; } = "";
    public bool IsKnownProblematic { get; set; }
    public string? KnownIssueNote { get; set; }
}

public class SoftwareEntry
{
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Publisher { get; set; } = "";
    public string? InstallDate { get; set; }
    /// <summary>
    /// The default is true, so an entry counts as 64-bit unless the reader sets it otherwise.
    /// </summary>
    public bool Is64Bit { get; set; } = true;
}

public class ServiceEntry
{
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string StartType { get; set; } = "";
    public string State { get; set; } = "";
}

public class StartupEntry
{
    public string Name { get; set; } = "";
    public string Command { get; set; } = "";
    public string Location { get; set; } = "";
}

public class DiskInfo
{
    public long TotalBytes { get; set; }
    public long UsedBytes { get; set; }
    public long FreeBytes { get; set; }
    /// <summary>
    /// A zero or negative total yields 0 instead of dividing by zero; otherwise, for example, 50 GB
    /// used of 200 GB gives 25. The result is not clamped, so UsedBytes greater than TotalBytes
    /// gives more than 100.
    /// </summary>
    public double UsagePercent => TotalBytes > 0 ? (double)UsedBytes / TotalBytes * 100 : 0;
    public string UsedFormatted => FormatBytes(UsedBytes);
    public string FreeFormatted => FormatBytes(FreeBytes);

    /// <summary>
    /// The limits are 2^30 and 2^20 bytes, checked from large to small: 1610612736 gives "1.5 GB",
    /// and anything under 1 MB, including 0 ("0.0 KB") and negative values, is shown in KB. The
    /// decimal sign follows the current culture.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        return bytes switch
        {
            >= 1073741824 => $"{bytes / 1073741824.0:F1} GB",
            >= 1048576 => $"{bytes / 1048576.0:F1} MB",
            _ => $"{bytes / 1024.0:F1} KB"
        };
    }
}
