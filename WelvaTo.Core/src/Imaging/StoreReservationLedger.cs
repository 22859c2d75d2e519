using WelvaTo.Core.EVBENOR;

namespace WelvaTo.Core.Imaging;

/// <summary>
/// Pure, I/O-freie Helfer fuer das storeseitige VHDX-Reservations-Ledger:
/// Pfadnormalisierung, Volume-Key und VHDX-Overhead-Schaetzung, alle
/// ohne Seiteneffekte testbar.
/// </summary>
public static class StoreReservationLedger
{
    /// <summary>
    /// Fixed factor: 10 GB used gives about 13.5 GB estimated VHDX.
    /// </summary>
    public const double VhdxOverheadFactor = 1.35;

    /// <summary>
    /// Schaetzt die VHDX-Groesse aus der belegten VHD-Groesse — statische
    /// Naeherung mit Faktor 1,35.
    /// </summary>
    public static long EstimateVhdxSize(long usedBytes)
        => (long)(usedBytes * VhdxOverheadFactor);

    /// <summary>
    /// Normalisiert einen UNC-Store-Pfad fuer den Index-Key: Trim, abschliessende
    /// '\'/'/' weg, lowercase — damit ergeben Pfade mit und ohne abschliessenden
    /// Trenner denselben Key.
    /// </summary>
    public static string NormalizeStorePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        // Example: " \\\\SRV\\Store\\ " becomes "\\\\srv\\store"; lower case makes keys
        // case-insensitive.
        return path.Trim().TrimEnd('\\', '/').ToLowerInvariant();
    }

    /// <summary>
    /// Volume-Key eines Stores. Lokaler Store → "\\host\share" aus dem UncPath,
    /// sonst das Laufwerk aus Path; UNC-Store → "\\host\share" aus EffectivePath
    /// (bzw. "\\host", wenn nur der Host angegeben ist).
    /// </summary>
    public static string ResolveVolumeKey(EvbenorStore store)
    {
        if (store == null) return string.Empty;
        if (store.IsLocalVolume)
        {
            // Vorrang hat der UncPath; ohne brauchbaren UncPath gilt das Laufwerk aus Path.
            var unc = store.UncPath;
            // Only a UNC path with at least host and share counts; otherwise the drive letter from
            // Path is used.
            if (!string.IsNullOrWhiteSpace(unc) && unc.StartsWith("\\\\"))
            {
                var parts = unc.TrimStart('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2) return ("\\\\" + parts[0] + "\\" + parts[1]).ToLowerInvariant();
            }
            if (store.Path.Length < 2) return string.Empty;
            // Takes the first two characters, for example "D:" from "D:\\vdisks" gives "d:".
            return store.Path.Substring(0, 2).ToLowerInvariant();
        }
        var effective = store.EffectivePath;
        // A non-UNC EffectivePath gives an empty key, which VolumeBatchBudget does not track.
        if (string.IsNullOrEmpty(effective) || !effective.StartsWith("\\\\")) return string.Empty;
        var segs = effective.TrimStart('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (segs.Length >= 2) return ("\\\\" + segs[0] + "\\" + segs[1]).ToLowerInvariant();
        if (segs.Length == 1) return ("\\\\" + segs[0]).ToLowerInvariant();
        return string.Empty;
    }
}
