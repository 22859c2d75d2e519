namespace WelvaTo.Core.Storage;

/// <summary>
/// Kapazität eines kompletten EVBENOR-Servers mit allen verschiedenen Volumes.
/// </summary>
public record EvbenorServerCapacity(
    string Fqdn,
    string ShortName,
    bool IsOnline,
    IReadOnlyList<EvbenorVolumeCapacity> Volumes)
{
    /// <summary>
    /// Kleinster freier Speicher über alle NON-NAS-Volumes dieses Servers.
    /// Wird für die Worst-Case-Auswahl genutzt.
    /// </summary>
    public long MinFreeBytes => Volumes
        .Where(v => !v.IsNas && v.FreeAvailable)
        .Select(v => v.FreeBytes)
        .DefaultIfEmpty(long.MaxValue)
        .Min();

    /// <summary>
    /// Maximale Volume-Füllung in % über alle NON-NAS-Volumes.
    /// </summary>
    public double MaxFillPercent => Volumes
        .Where(v => !v.IsNas && v.FreeAvailable)
        .Select(v => v.FillPercent)
        .DefaultIfEmpty(-1)
        .Max();
}
