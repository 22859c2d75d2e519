/*
 * Holds the EVBENOR connection flags and inventory lists, plus a generic success/value/error
 * result record; Summary builds a German status line from them.
 */
namespace WelvaTo.Core.EVBENOR;

public record EvbenorResult<T>(bool Success, T? Value, string? ErrorMessage = null);

public class EvbenorConnectionInfo
{
    public bool IsConnected { get; set; }
    public bool IsDevMode { get; set; }
    public bool IsEvbenorUnavailable { get; set; }
    /// <summary>
    /// The unavailable flag wins over dev mode, and dev mode leaves out store and vDisk counts: 2
    /// sites and 3 servers in dev mode give "DEV-MODUS — 2 Site(s), 3 Server (Beispieldaten)".
    /// </summary>
    public string Summary => IsEvbenorUnavailable
        ? "EVBENOR nicht erreichbar"
        : IsDevMode
            ? $"DEV-MODUS — {Sites.Count} Site(s), {Servers.Count} Server (Beispieldaten)"
            : $"{Sites.Count} Site(s), {Servers.Count} Server, {Stores.Count} Store(s), {Disks.Count} vDisk(s)";
    public List<EvbenorSite> Sites { get; set; } = [];
    public List<EvbenorServer> Servers { get; set; } = [];
    public List<EvbenorStore> Stores { get; set; } = [];
    public List<EvbenorDisk> Disks { get; set; } = [];
}
