/*
 * Groups file names into orphan sets. FindOrphans gathers the base names of .vhdx and .vhd images,
 * then collects the JSON and log companions whose base name has no image. The sets are keyed
 * case-insensitively and sorted by base name.
 */
namespace WelvaTo.Core.Storage;

public sealed record OrphanSet(string BaseName, IReadOnlyList<string> Files);

public static class OrphanCleanup
{
    private static readonly string[] KnownSuffixes =
    [
        ".inventory.json",
        ".storage.json",
        ".seal-unseal.log",
        ".vhdx",
        ".vhd"
    ];

    /// <summary>
    /// Known suffixes are stripped whole, so "disk1.inventory.json" gives "disk1". Otherwise only
    /// the last extension is removed, and a name whose only dot is at index 0, such as ".hidden",
    /// comes back unchanged.
    /// </summary>
    public static string GetBaseName(string fileName)
    {
        foreach (var suffix in KnownSuffixes)
        {
            if (fileName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                return fileName[..^suffix.Length];
        }

        int dot = fileName.LastIndexOf('.');
        return dot > 0 ? fileName[..dot] : fileName;
    }

    public static CompanionType? ClassifySuffix(string fileName)
    {
        if (fileName.EndsWith(".inventory.json", StringComparison.OrdinalIgnoreCase))
            return CompanionType.Inventory;
        if (fileName.EndsWith(".storage.json", StringComparison.OrdinalIgnoreCase))
            return CompanionType.Storage;
        if (fileName.EndsWith(".seal-unseal.log", StringComparison.OrdinalIgnoreCase))
            return CompanionType.SealUnsealLog;
        return null;
    }

    public static IReadOnlyList<OrphanSet> FindOrphans(IEnumerable<string> fileNames)
    {
        var list = fileNames.ToList();

        var vhdBaseNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in list)
        {
            if (f.EndsWith(".vhdx", StringComparison.OrdinalIgnoreCase) ||
                f.EndsWith(".vhd", StringComparison.OrdinalIgnoreCase))
                vhdBaseNames.Add(GetBaseName(f));
        }

        var candidates = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in list)
        {
            // Only the three companion types can become orphans, so images and unknown files are
            // skipped here.
            if (ClassifySuffix(f) == null) continue;
            var baseName = GetBaseName(f);
            // A companion is kept only if no image in the same listing shares its base name. For
            // example, "a.storage.json" is dropped when "A.vhdx" is present.
            if (vhdBaseNames.Contains(baseName)) continue;
            if (!candidates.TryGetValue(baseName, out var files))
                candidates[baseName] = files = [];
            files.Add(f);
        }

        return candidates
            .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
            .Select(kv => new OrphanSet(kv.Key, kv.Value.AsReadOnly()))
            .ToList()
            .AsReadOnly();
    }
}
