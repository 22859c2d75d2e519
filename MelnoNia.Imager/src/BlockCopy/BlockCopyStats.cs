namespace MelnoNia.Imager.BlockCopy;

/// <summary>Akkumulierte Statistik eines Block-Copy-Laufs.</summary>
public sealed record BlockCopyStats(
    int PartitionsCopied,
    long TotalBytesWritten,
    long TotalBytesSparse,
    TimeSpan Duration);
