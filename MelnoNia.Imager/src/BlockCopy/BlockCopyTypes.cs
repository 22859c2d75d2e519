namespace MelnoNia.Imager.BlockCopy;

/// <summary>Ein zusammenhaengender Lauf belegter Cluster.</summary>
public sealed record ClusterRun(long StartLcn, long ClusterCount);

/// <summary>Baut eine Run-Liste aus einer NTFS-Volume-Bitmap.</summary>
public static class RunListBuilder
{
    /// <summary>
    /// Wandelt eine Cluster-Bitmap in zusammenhaengende Runs um.
    /// Jeder Run enthaelt mindestens einen belegten Cluster.
    /// </summary>
    /// <param name="bitmap">Roh-Bitmap aus FSCTL_GET_VOLUME_BITMAP.</param>
    /// <param name="totalClusters">Gesamtzahl Cluster im Volume.</param>
    public static IReadOnlyList<ClusterRun> BuildRunList(byte[] bitmap, long totalClusters)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        if (totalClusters <= 0) return Array.Empty<ClusterRun>();

        var runs = new List<ClusterRun>();
        long runStart = -1;

        // The bitmap must hold at least (totalClusters + 7) / 8 bytes, or indexing throws.
        for (long i = 0; i < totalClusters; i++)
        {
            // Cluster i lives in byte i / 8 at bit i % 8, least significant bit first; e.g.
            // cluster 10 is bit 2 of byte 1.
            bool used = (bitmap[i >> 3] & (1 << (int)(i & 7))) != 0;

            if (used && runStart < 0)
            {
                runStart = i;
            }
            else if (!used && runStart >= 0)
            {
                runs.Add(new ClusterRun(runStart, i - runStart));
                runStart = -1;
            }
        }

        // Closes a run that reaches the last cluster, since no free cluster ended it inside the
        // loop.
        if (runStart >= 0)
            runs.Add(new ClusterRun(runStart, totalClusters - runStart));

        return runs;
    }
}
