using WelvaTo.Core.EVBENOR;

namespace WelvaTo.Core.Storage;

/// <summary>
/// Pure Logik fuer die dynamische EVBENOR-Server-Anzeige und das Storage-Tab.
/// Verwandelt Roh-Kapazitaetsdaten in Ampel-Zustaende und leistet NAS-Erkennung.
/// </summary>
public static class StorageServerStatusLogic
{
    public const double StorageWarnThresholdPercent = 70.0;
    public const double StorageCriticalThresholdPercent = 80.0;

    /// <summary>
    /// Erzeugt die UI-Zustaende (Erreichbarkeit, Speicher-Alarm, Worst-Case) je EVBENOR-Server, sortiert nach Kurzname.
    /// </summary>
    public static IReadOnlyList<EvbenorServerUiState> BuildStates(
        IReadOnlyList<string> fqdns,
        IReadOnlyDictionary<string, bool> reachability,
        string? worstCaseFqdn,
        IReadOnlyList<EvbenorServerCapacity> capacities)
    {
        // Button labels follow the sorted position, so the first server by short name is always
        // "EVBENOR1", whatever order the input list has.
        return fqdns
            .OrderBy(f => ShortName(f), StringComparer.OrdinalIgnoreCase)
            .Select((f, i) =>
            {
                var cap = capacities.FirstOrDefault(c => string.Equals(c.Fqdn, f, StringComparison.OrdinalIgnoreCase));
                // A server with no capacity entry, or only NAS volumes, has a MaxFillPercent of -1
                // and so never raises an alert.
                bool storageAlert = cap is not null && cap.MaxFillPercent > StorageCriticalThresholdPercent;
                bool isWorstCase = worstCaseFqdn is not null
                    && string.Equals(f, worstCaseFqdn, StringComparison.OrdinalIgnoreCase);
                return new EvbenorServerUiState(
                    Fqdn: f,
                    ShortName: ShortName(f),
                    Role: "EVBENOR" + (i + 1),
                    IsOnline: reachability.TryGetValue(f, out var ok) && ok,
                    IsCritical: storageAlert,
                    IsWorstCase: isWorstCase);
            })
            .ToList();
    }

    /// <summary>
    /// Klassifiziert den Füllstand: über 80 % rot, ab 70 % gelb, sonst grün.
    /// </summary>
    public static AmpelStatus ClassifyFill(double percent)
    {
        // Exactly 80 % is still yellow and exactly 70 % is already yellow, matching the thresholds
        // used for alerts in BuildStates.
        if (percent > StorageCriticalThresholdPercent) return AmpelStatus.Red;
        if (percent >= StorageWarnThresholdPercent) return AmpelStatus.Yellow;
        return AmpelStatus.Green;
    }

    /// <summary>
    /// Only UNC paths starting with two backslashes count as NAS, and an empty path is never NAS.
    /// </summary>
    public static bool IsNasPath(string path)
        => !string.IsNullOrEmpty(path) && path.StartsWith("\\\\", StringComparison.Ordinal);

    /// <summary>
    /// Liefert den Online-Server mit dem geringsten freien Speicher (oder null).
    /// </summary>
    public static string? DetermineWorstCaseServer(IReadOnlyList<EvbenorServerCapacity> servers)
     => servers
       .Where(s => s.IsOnline && s.MinFreeBytes < long.MaxValue)
       .OrderBy(s => s.MinFreeBytes)
       .FirstOrDefault()?.Fqdn;

    /// <summary>
    /// Must match the short name built in BuildStates and the collector, because sorting and labels
    /// depend on it.
    /// </summary>
    private static string ShortName(string fqdn) => fqdn.Split('.')[0].ToUpperInvariant();
}
