/*
 * Holds the outcome of comparing two disk inventories: software, hotfix and service changes,
 * optional Citrix component versions, and security warnings. Every list starts empty, so callers
 * can count or iterate it without null checks unless they assign null themselves.
 */
namespace WelvaTo.Core.Compare;

public class InventoryCompareResult
{
    public DiskInventory InventoryA { get; set; } = new();
    public DiskInventory InventoryB { get; set; } = new();
    public List<SoftwareInfo> AddedSoftware { get; set; } = new();
    public List<SoftwareInfo> RemovedSoftware { get; set; } = new();
    public List<SoftwareChange> UpdatedSoftware { get; set; } = new();
    public List<HotfixInfo> AddedHotfixes { get; set; } = new();
    public List<HotfixInfo> RemovedHotfixes { get; set; } = new();
    public List<ServiceChange> ChangedServices { get; set; } = new();
    /// <summary>
    /// Unlike the lists, this is nullable, so missing Citrix data shows as null rather than as an
    /// empty object.
    /// </summary>
    public CitrixChange? CitrixChanges { get; set; }
    public List<SecurityWarning> SecurityWarnings { get; set; } = new();

    /// <summary>
    /// Sums only the six software, hotfix and service lists, so CitrixChanges and SecurityWarnings
    /// never add to this count.
    /// </summary>
    public int TotalChanges => AddedSoftware.Count + RemovedSoftware.Count +
        UpdatedSoftware.Count + AddedHotfixes.Count + RemovedHotfixes.Count + ChangedServices.Count;
}

public class SoftwareChange
{
    public string Name { get; set; } = "";
    public string VersionA { get; set; } = "";
    public string VersionB { get; set; } = "";
    public string Publisher { get; set; } = "";
}

public class ServiceChange
{
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string StatusA { get; set; } = "";
    public string StatusB { get; set; } = "";
    public string StartTypeA { get; set; } = "";
    public string StartTypeB { get; set; } = "";
}

public class CitrixChange
{
    public string VDAVersionA { get; set; } = "";
    public string VDAVersionB { get; set; } = "";
    /// <summary>
    /// Each Changed flag is an ordinal string comparison of its A and B values, so two empty
    /// versions count as unchanged while "7.1" against "7.10" counts as changed.
    /// </summary>
    public bool VDAChanged => VDAVersionA != VDAVersionB;
    public string EVBENORVersionA { get; set; } = "";
    public string EVBENORVersionB { get; set; } = "";
    public bool EVBENORChanged => EVBENORVersionA != EVBENORVersionB;
    public string FSLogixVersionA { get; set; } = "";
    public string FSLogixVersionB { get; set; } = "";
    public bool FSLogixChanged => FSLogixVersionA != FSLogixVersionB;
}

public class SecurityWarning
{
    public string Severity { get; set; } = "";
    public string Component { get; set; } = "";
    public string Message { get; set; } = "";
    public string Recommended { get; set; } = "";
}
