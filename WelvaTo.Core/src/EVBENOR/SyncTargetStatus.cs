namespace WelvaTo.Core.EVBENOR;

/// <summary>
/// Ergebnis des Pre-Flight-Probes gegen ein einzelnes Sync-Ziel.
/// Wird im Sync-Fortschrittsdialog als Chip (Reachability) und im
/// Info-Panel (freier Speicherplatz) visualisiert.
/// </summary>
public sealed class SyncTargetStatus
{
    public string Target { get; init; } = "";
    public bool WinRmReachable { get; init; }
    public bool SmbOpen { get; init; }
    public string Detail { get; init; } = "";

    /// <summary>
    /// -1 wenn der Free-Space-Probe fehlgeschlagen ist oder (noch) nicht gelaufen ist.
    /// </summary>
    public long FreeBytes { get; init; } = -1;

    /// <summary>
    /// Pre-Flight-Entscheidung: ohne WinRM wird abgebrochen. Ist SMB nicht erreichbar,
    /// wird nur abgebrochen, wenn die Verwaltung der Firewall-Regel deaktiviert ist.
    /// </summary>
    public bool ShouldAbortPreFlight(SmbFirewallRuleMode mode) =>
        !WinRmReachable || (!SmbOpen && mode == SmbFirewallRuleMode.Disabled);
}
