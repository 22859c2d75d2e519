/*
 * Logs the partition layout of one disk: either the number the caller passes or the disk of the
 * first source volume found by pre-flight. The layout reader supplies the disk size and partition
 * style. The style decides which MBR or GPT fields are printed, both for the disk and for each
 * partition. Failures return 1, exceptions return 2.
 */
using MelnoNia.Imager.Disk;
using MelnoNia.Imager.Pipeline;
using Serilog;
using IoDiskLayout = MelnoNia.Imager.Disk.PartitionLayoutReader.DiskLayout;

namespace MelnoNia.Imager.Cli;

/// <summary>
/// Handler fuer den Sub-Command <c>layout</c>. Liest via
/// <see cref="PartitionLayoutReader"/> das Disk-Partition-Layout der
/// angegebenen Disk (default: Boot-Disk) und schreibt eine Log-Zusammenfassung.
///
/// Workflow:
/// <list type="number">
///   <item>Ohne angegebene Disk-Nummer Pre-Flight laufen lassen um die
///         Boot-Disk-Nummer zu kriegen (alternative zu hartkodierter Disk 0
///         -> bei Multi-Disk-Images manchmal falsch).</item>
///   <item>Layout der ermittelten Disk lesen.</item>
///   <item>Pro Partition eine Log-Zeile mit Offset/Length/Type.</item>
/// </list>
/// </summary>
public sealed class LayoutCommandHandler
{
    public int Run(uint? diskNumberOverride)
    {
        var log = Log.ForContext<LayoutCommandHandler>();
        try
        {
            uint diskNumber;
            // When a number is given, pre-flight never runs, so no volume or disk checks happen
            // before the read.
            if (diskNumberOverride.HasValue)
            {
                diskNumber = diskNumberOverride.Value;
                log.Information("Disk-Nummer manuell gesetzt: {Disk}", diskNumber);
            }
            else
            {
                var preFlight = new PreFlightChecker();
                // Pre-flight gets the system temp directory as its workspace; only its
                // SourceVolumes list is used afterwards.
                var preFlightResult = preFlight.Run(Path.GetTempPath());
                if (!preFlightResult.IsSuccess)
                {
                    log.Error("Pre-Flight fehlgeschlagen [{Code}]: {Message}",
                        preFlightResult.ErrorCode, preFlightResult.ErrorMessage);
                    return 1;
                }
                var volumes = preFlightResult.Value!.SourceVolumes;
                // With no source volumes there is no disk to pick, so the command stops with exit
                // code 1.
                if (volumes.Count == 0)
                {
                    log.Error("Keine Volumes gefunden, kann Boot-Disk nicht ermitteln");
                    return 1;
                }
                // The disk of the first source volume is taken, so when volumes span several
                // disks, the order of SourceVolumes decides which disk is shown.
                diskNumber = volumes[0].DiskNumber;
                log.Information("Boot-Disk-Nummer aus Pre-Flight: {Disk}", diskNumber);
            }

            var reader = new PartitionLayoutReader();
            var result = reader.Read(diskNumber);
            if (!result.IsSuccess)
            {
                log.Error("Layout-Read fehlgeschlagen [{Code}]: {Message}",
                    result.ErrorCode, result.ErrorMessage);
                return 1;
            }

            PrintLayout(log, result.Value!);
            return 0;
        }
        catch (Exception ex)
        {
            log.Fatal(ex, "Layout Handler abgestuerzt");
            return 2;
        }
    }

    private static void PrintLayout(ILogger log, IoDiskLayout layout)
    {
        log.Information("--- Disk-Layout ---");
        log.Information("Disk-Nummer:   {Disk}", layout.DiskNumber);
        // The size is divided by 2^30, so 107,374,182,400 bytes logs as 100.00 GB.
        log.Information("Disk-Groesse:  {Size} Bytes ({GB:F2} GB)",
            layout.DiskSizeBytes, layout.DiskSizeBytes / (1024.0 * 1024 * 1024));
        log.Information("Partition-Stil: {Style}", layout.Style);

        // Only Mbr and Gpt get extra lines; any other style falls through without disk-level
        // detail.
        switch (layout.Style)
        {
            case PartitionLayoutReader.PartitionStyle.Mbr:
                // A missing signature prints as 0x00000000, because X8 pads to eight hex digits.
                log.Information("MBR Signature: 0x{Sig:X8}", layout.MbrSignature ?? 0);
                break;
            case PartitionLayoutReader.PartitionStyle.Gpt:
                log.Information("GPT Disk-Id:           {Id}", layout.GptDiskId);
                log.Information("GPT Usable Offset:     {Off} Bytes", layout.GptStartingUsableOffset);
                log.Information("GPT Usable Length:     {Len} Bytes ({GB:F2} GB)",
                    layout.GptUsableLength, (layout.GptUsableLength ?? 0) / (1024.0 * 1024 * 1024));
                log.Information("GPT Max Partition Cnt: {Max}", layout.GptMaxPartitionCount);
                break;
        }

        log.Information("Partitionen:   {Count}", layout.Partitions.Count);
        // Logs an empty line to separate the header from the partition blocks.
        log.Information("");

        foreach (var p in layout.Partitions)
        {
            log.Information("[Part {Num}]", p.PartitionNumber);
            // N0 with width 15 right-aligns the value with thousands separators, so 1,048,576 logs
            // as "1,048,576 (1.00 MB)".
            log.Information("  Offset:    {Off,15:N0} ({OffMB:F2} MB)",
                p.StartingOffset, p.StartingOffset / (1024.0 * 1024));
            log.Information("  Laenge:    {Len,15:N0} ({LenMB:F2} MB)",
                p.Length, p.Length / (1024.0 * 1024));
            log.Information("  IsService: {IsService}", p.IsServicePartition);

            switch (layout.Style)
            {
                case PartitionLayoutReader.PartitionStyle.Mbr:
                    // A null type is shown as 0x00 and its name is looked up for 0.
                    log.Information("  MBR-Type:  0x{Type:X2} ({Name})",
                        p.MbrType ?? 0, NativeMethods.MbrTypeName(p.MbrType ?? 0));
                    log.Information("  Bootable:  {Boot}", p.MbrBootIndicator);
                    break;
                case PartitionLayoutReader.PartitionStyle.Gpt:
                    log.Information("  GPT-Type:  {Type} ({Name})",
                        p.GptType, NativeMethods.GptTypeName(p.GptType ?? Guid.Empty));
                    log.Information("  GPT-Id:    {Id}", p.GptId);
                    // X16 pads the 64-bit attribute mask to sixteen hex digits.
                    log.Information("  Attribute: 0x{Attr:X16}", p.GptAttributes ?? 0);
                    // Names that are blank or shorter than three characters, such as "ab", are not
                    // logged.
                    if (!string.IsNullOrWhiteSpace(p.GptName) && p.GptName.Length >= 3)
                    {
                        log.Information("  Name:      {Name}", p.GptName);
                    }
                    break;
            }
            log.Information("");
        }

        log.Information("--- Layout-Read OK ---");
    }
}
