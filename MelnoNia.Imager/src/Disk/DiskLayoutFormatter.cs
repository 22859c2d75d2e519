/*
 * Turns a DiskLayout snapshot into console lines at two detail levels: a compact summary and a
 * verbose per-disk listing with model, bus, exact byte counts and utilization. Both formatters
 * return a single placeholder line when the disk list is empty. Both label each disk as imaged or
 * ignored purely from its IsBootDisk flag. FormatBytes is shared by both and scales sizes in
 * powers of 1024 with invariant-culture formatting.
 */
using System.Globalization;

namespace MelnoNia.Imager.Disk;

/// <summary>
/// Kompakte Disk-Infos fuer die Console.
/// </summary>
public static class DiskLayoutFormatter
{
    /// <summary>
    /// Kompakter Output (Level 2).
    /// <example>
    /// "Disks gesamt: 2, Boot-Disk: 0, geimaged: 1"
    /// "  Disk 0 [BOOT]: ...  - wird geimaged"
    /// "  Disk 1:      ... - wird ignoriert"
    /// "    D: NTFS \"Data\": ... belegt"
    /// </example>
    /// </summary>
    public static IReadOnlyList<string> FormatCompact(DiskLayout inv)
    {
        ArgumentNullException.ThrowIfNull(inv);

        var lines = new List<string>();

        if (inv.Disks.Count == 0)
        {
            lines.Add("(keine Disks gefunden)");
            return lines;
        }

        lines.Add($"Disks gesamt: {inv.Disks.Count}, Boot-Disk: {inv.BootDiskNumber}, geimaged: 1");

        foreach (var disk in inv.Disks)
        {
            // Six spaces match the width of "[BOOT]" so disk lines stay column-aligned.
            var bootMarker = disk.IsBootDisk ? "[BOOT]" : "      ";
            var sizeStr = FormatBytes(disk.SizeBytes);
            var statusMarker = disk.IsBootDisk ? "wird geimaged" : "wird ignoriert";

            lines.Add(
                $"  Disk {disk.DiskNumber} {bootMarker}: {sizeStr} {disk.PartitionStyle}, " +
                $"{disk.PartitionCount} Partition(en) - {statusMarker}");

            // Only volumes with a drive letter are listed here; the verbose view lists every
            // volume.
            foreach (var vol in disk.Volumes.Where(v => !string.IsNullOrEmpty(v.DriveLetter)))
            {
                var usedStr = FormatBytes(vol.UsedBytes);
                var totalStr = FormatBytes(vol.TotalBytes);
                // A null or empty label is left out entirely instead of printing empty quotes.
                var labelPart = string.IsNullOrEmpty(vol.Label) ? "" : $" \"{vol.Label}\"";
                lines.Add($"    {vol.DriveLetter} {vol.FileSystem}{labelPart}: {usedStr} / {totalStr} belegt");
            }
        }

        return lines;
    }

    /// <summary>
    /// Detaillierter Output (DEBUG).
    /// </summary>
    public static IReadOnlyList<string> FormatVerbose(DiskLayout inv)
    {
        ArgumentNullException.ThrowIfNull(inv);

        var lines = new List<string>();

        if (inv.Disks.Count == 0)
        {
            lines.Add("(keine Disks gefunden)");
            return lines;
        }

        lines.Add("=== Disk-Inventar ===");
        lines.Add($"Boot-Disk:    Disk {inv.BootDiskNumber}");
        lines.Add($"Disks gesamt: {inv.Disks.Count}");
        lines.Add($"Geimaged:     1 (Boot-Disk)");
        // The ignored count is the total minus the one imaged boot disk, e.g. 3 disks give 2.
        lines.Add($"Ignoriert:    {inv.Disks.Count - 1}");
        lines.Add("");

        foreach (var disk in inv.Disks)
        {
            var bootLabel = disk.IsBootDisk ? " [BOOT - wird geimaged]" : " [wird ignoriert]";
            lines.Add($"--- Disk {disk.DiskNumber}{bootLabel} ---");
            lines.Add($"  Modell:           {disk.Model}");
            lines.Add($"  Bus:              {disk.BusType}");
            // N0 with invariant culture groups thousands with commas, e.g. 1,073,741,824 Bytes.
            lines.Add($"  Groesse:          {FormatBytes(disk.SizeBytes)} ({disk.SizeBytes.ToString("N0", CultureInfo.InvariantCulture)} Bytes)");
            lines.Add($"  Partition-Style:  {disk.PartitionStyle}");
            lines.Add($"  Partition-Anzahl: {disk.PartitionCount}");

            if (disk.Volumes.Count == 0)
            {
                lines.Add("  Volumes:          (keine sichtbar - moeglicherweise nur hidden Partitionen)");
            }
            else
            {
                lines.Add($"  Volumes ({disk.Volumes.Count}):");
                foreach (var vol in disk.Volumes)
                {
                    // Volumes without a drive letter still appear, with placeholder text in the
                    // letter column.
                    var letter = vol.DriveLetter ?? "(kein Letter)";
                    var labelPart = string.IsNullOrEmpty(vol.Label) ? "" : $" \"{vol.Label}\"";
                    lines.Add($"    {letter} {vol.FileSystem}{labelPart}");
                    lines.Add($"      Groesse:  {FormatBytes(vol.TotalBytes)} ({vol.TotalBytes.ToString("N0", CultureInfo.InvariantCulture)} Bytes)");
                    lines.Add($"      Belegt:   {FormatBytes(vol.UsedBytes)} ({vol.UsedBytes.ToString("N0", CultureInfo.InvariantCulture)} Bytes)");
                    // Zero-size volumes skip the utilization line so no division by zero occurs.
                    if (vol.TotalBytes > 0)
                    {
                        // The multiplication by 100.0 forces floating-point division, e.g. 50 GB
                        // used of 200 GB gives 25.0%.
                        var utilPct = (100.0 * vol.UsedBytes) / vol.TotalBytes;
                        lines.Add($"      Auslastung: {utilPct:F1}%");
                    }
                }
            }

            lines.Add("");
        }

        lines.Add("Hinweis: Das Tool imaged ausschliesslich die Boot-Disk.");
        lines.Add("         Andere Disks werden inventarisiert aber NICHT angefasst.");

        return lines;
    }

    /// <summary>
    /// Bytes in menschenlesbar mit 2 Nachkommastellen.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        var ci = CultureInfo.InvariantCulture;
        // Negative counts are printed as raw bytes without any scaling.
        if (bytes < 0)
        {
            return $"{bytes} B";
        }

        // Thresholds are binary multiples, so 1536 gives "1.50 KB" and 5368709120 gives "5.00 GB";
        // invariant culture always uses a dot as the decimal separator, and anything from 1024 GB
        // upward is shown in TB.
        return bytes switch
        {
            < 1024L => $"{bytes} B",
            < 1024L * 1024L => string.Format(ci, "{0:F2} KB", bytes / 1024.0),
            < 1024L * 1024L * 1024L => string.Format(ci, "{0:F2} MB", bytes / (1024.0 * 1024.0)),
            < 1024L * 1024L * 1024L * 1024L => string.Format(ci, "{0:F2} GB", bytes / (1024.0 * 1024.0 * 1024.0)),
            _ => string.Format(ci, "{0:F2} TB", bytes / (1024.0 * 1024.0 * 1024.0 * 1024.0)),
        };
    }
}
