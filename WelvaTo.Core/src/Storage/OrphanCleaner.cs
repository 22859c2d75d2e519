/*
 * Deletes each OrphanSet's files from storePath, but only after a successful store scan. With
 * dryRun it only logs the candidates, and per-file failures are collected and logged instead of
 * stopping the loop.
 */
using Serilog;

namespace WelvaTo.Core.Storage;

public static class OrphanCleaner
{
    public static void DeleteOrphans(
        string storePath,
        IReadOnlyList<OrphanSet> orphans,
        bool scanSucceeded,
        bool dryRun = false)
    {
        // Without a successful scan the orphan list is not acted on at all, not even logged as a
        // dry-run candidate.
        if (!scanSucceeded)
        {
            Log.Warning("[OrphanCleanup] Store scan not successful — deletion skipped");
            return;
        }

        if (orphans.Count == 0)
            return;

        foreach (var orphan in orphans)
        {
            if (dryRun)
            {
                Log.Information(
                    "[OrphanCleanup] DryRun — candidate: {Base} ({Count} file(s): {Files})",
                    orphan.BaseName, orphan.Files.Count,
                    string.Join(", ", orphan.Files));
                continue;
            }

            int deleted = 0;
            var failed = new List<string>();

            foreach (var name in orphan.Files)
            {
                var fullPath = Path.Combine(storePath, name);
                try
                {
                    // A file that is already gone counts as neither deleted nor failed, so Deleted
                    // can fall below Total with no warning.
                    if (!File.Exists(fullPath))
                        continue;

                    // Hidden files get their Hidden attribute cleared before deletion.
                    var attrs = File.GetAttributes(fullPath);
                    if ((attrs & FileAttributes.Hidden) != 0)
                        File.SetAttributes(fullPath, attrs & ~FileAttributes.Hidden);

                    File.Delete(fullPath);
                    deleted++;
                }
                catch (Exception ex)
                {
                    failed.Add(name);
                    Log.Warning(ex, "[OrphanCleanup] Deletion failed: {File}", fullPath);
                }
            }

            // The summary lists every file in the set, not just the removed ones, so read Deleted
            // against Total. For example, 2/3 with one name in the warning below means one file
            // failed.
            Log.Information(
                "[OrphanCleanup] Deleted: {Base} — {Deleted}/{Total} file(s): {Files}",
                orphan.BaseName, deleted, orphan.Files.Count,
                string.Join(", ", orphan.Files));

            if (failed.Count > 0)
                Log.Warning(
                    "[OrphanCleanup] Not deleted ({Base}): {Failed}",
                    orphan.BaseName, string.Join(", ", failed));
        }
    }
}
