using System;
using System.Collections.Generic;
using System.Linq;
using MelnoNia.Imager.Disk;

namespace MelnoNia.Imager.Vhdx;

/// <summary>
/// Mappt die interne DiskLayout-Repraesentation auf die VHDX-interne
/// GPT-Struktur. <c>NewDiskId</c> wird pro Disk und <c>NewGptId</c> pro
/// Partition neu generiert (<c>Guid.NewGuid()</c>), damit die Ziel-VM
/// eindeutige GUIDs erhaelt.
/// </summary>
/// <remarks>
/// Diese Klasse ist bewusst <c>internal</c> — Sie wird von
/// <see cref="VhdxSkeletonBuilder"/> genutzt, ist aber nicht Teil der
/// oeffentlichen API.
/// </remarks>
internal static class VhdxLayoutMapper
{
    internal sealed record MappedPartition(
        uint PartitionNumber,
        long StartingOffset,
        long Length,
        bool IsServicePartition,
        Guid GptType,
        Guid NewGptId,
        ulong GptAttributes);

    internal sealed record MappedLayout(
        Guid NewDiskId,
        long GptStartingUsableOffset,
        long GptUsableLength,
        uint GptMaxPartitionCount,
        IReadOnlyList<MappedPartition> Partitions);

    /// <summary>
    /// Bit 63 of the GPT attributes; cleared only on basic data partitions so the copied volumes
    /// are not hidden from automatic mounting in the target.
    /// </summary>
    private const ulong NoAutoMount = 0x8000000000000000UL;

    private static readonly Guid BasicDataGuid = new("ebd0a0a2-b9e5-4433-87c0-68b6b72699c7");

    internal static MappedLayout Map(MelnoNia.Imager.Disk.PartitionLayoutReader.DiskLayout source)
    {
        // The GPT fields below are only meaningful for GPT sources, so any other style is rejected
        // instead of producing an empty table.
        if (source.Style != PartitionLayoutReader.PartitionStyle.Gpt)
        {
            throw new InvalidOperationException(
                $"VhdxLayoutMapper erwartet GPT-Layout, bekam {source.Style}");
        }

        // GptType is dereferenced with the null-forgiving operator, so every partition of a GPT
        // layout must carry a type GUID or this throws.
        List<MappedPartition> mapped = source.Partitions
            .Select(p => new MappedPartition(
                PartitionNumber: p.PartitionNumber,
                StartingOffset: p.StartingOffset,
                Length: p.Length,
                IsServicePartition: p.IsServicePartition,
                GptType: p.GptType!.Value,
                NewGptId: Guid.NewGuid(),
                GptAttributes: p.GptType == BasicDataGuid && p.GptAttributes.HasValue
                    ? p.GptAttributes.Value & ~NoAutoMount
                    : p.GptAttributes ?? 0))
            .ToList();

        // Missing header values fall back to 0 for the usable range and to 128 entries, the usual
        // GPT array size.
        return new MappedLayout(
            NewDiskId: Guid.NewGuid(),
            GptStartingUsableOffset: source.GptStartingUsableOffset ?? 0,
            GptUsableLength: source.GptUsableLength ?? 0,
            GptMaxPartitionCount: source.GptMaxPartitionCount ?? 128,
            Partitions: mapped);
    }
}
