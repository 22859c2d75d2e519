/*
 * Gathers capacity for every listed EVBENOR server at once, with one thread-pool task per server.
 * A server missing from the reachability map, marked unreachable, or whose query throws is
 * reported offline with no volumes. For a reachable server, WMI supplies the size and free space
 * of each fixed drive. The whole store list is then checked against that server: local stores are
 * grouped by drive letter, and UNC stores are probed over SMB with the imaging credentials from
 * the settings. Each store is measured by listing its top folder, and that listing also feeds
 * orphan detection and deletion.
 */
using System.Management;
using WelvaTo.Core.EVBENOR;
using Serilog;

namespace WelvaTo.Core.Storage;

/// <summary>
/// Sammelt Volume- und NAS-Kapazität von den bereits eingelesenen EVBENOR-Servern.
/// </summary>
public static class StorageVolumeCollector
{
    public static async Task<IReadOnlyList<EvbenorServerCapacity>> CollectAllAsync(
        IReadOnlyList<string> fqdns,
        IReadOnlyDictionary<string, bool> reachability,
        IReadOnlyList<EvbenorStore> stores,
        CancellationToken ct = default)
    {
        // The token only reaches Task.Run, so it can stop tasks that have not yet started but does
        // not interrupt a running collection. Task.WhenAll returns results in the order of fqdns.
        var tasks = fqdns.Select(fqdn => Task.Run(() => CollectServer(fqdn, reachability, stores), ct));
        return await Task.WhenAll(tasks);
    }

    private static EvbenorServerCapacity CollectServer(
        string fqdn,
        IReadOnlyDictionary<string, bool> reachability,
        IReadOnlyList<EvbenorStore> stores)
    {
        var shortName = fqdn.Split('.')[0];

        if (!reachability.TryGetValue(fqdn, out var isReachable) || !isReachable)
            return new EvbenorServerCapacity(fqdn, shortName.ToUpperInvariant(), false, Array.Empty<EvbenorVolumeCapacity>());

        try
        {
            var volumes = QueryVolumes(fqdn, stores);
            return new EvbenorServerCapacity(fqdn, shortName.ToUpperInvariant(), true, volumes);
        }
        catch (Exception ex)
        {
            // Any exception from QueryVolumes, whether from the WMI connection, a store probe or
            // loading the settings, turns the server into an offline entry instead of failing the
            // whole batch.
            Log.Warning(ex, "StorageVolumeCollector: WMI on {Fqdn} failed", fqdn);
            return new EvbenorServerCapacity(fqdn, shortName.ToUpperInvariant(), false, Array.Empty<EvbenorVolumeCapacity>());
        }
    }

    private static IReadOnlyList<EvbenorVolumeCapacity> QueryVolumes(string fqdn, IReadOnlyList<EvbenorStore> stores)
    {
        var shortName = fqdn.Split('.')[0];
        var storeList = stores.ToList();
        // With no stores there is nothing to match, so the remote machine is never contacted.
        if (storeList.Count == 0) return Array.Empty<EvbenorVolumeCapacity>();

        // Connects to the remote root\cimv2 namespace while impersonating the calling account.
        var scope = new ManagementScope($"\\\\{fqdn}\\root\\cimv2",
            new ConnectionOptions { Impersonation = ImpersonationLevel.Impersonate });
        scope.Connect();

        using var searcher = new ManagementObjectSearcher(scope,
            new ObjectQuery("SELECT DeviceID, Size, FreeSpace FROM Win32_LogicalDisk WHERE DriveType=3"));

        var driveMap = new Dictionary<string, (long Total, long Free)>(StringComparer.OrdinalIgnoreCase);
        foreach (ManagementObject obj in searcher.Get())
        {
            var deviceId = obj["DeviceID"]?.ToString() ?? "";
            // A missing Size or FreeSpace is read as 0.
            var total = Convert.ToInt64(obj["Size"] ?? 0L);
            var free = Convert.ToInt64(obj["FreeSpace"] ?? 0L);
            // If a DeviceID appears twice, the later row overwrites the earlier one.
            driveMap[deviceId] = (total, free);
        }

        var result = new List<EvbenorVolumeCapacity>();
        // The key is the first two characters in upper case, so "f:\vDisks" becomes "F:" and
        // matches the WMI DeviceID. Paths shorter than two characters fall under "?", which
        // matches no drive.
        foreach (var group in storeList.Where(s => !StorageServerStatusLogic.IsNasPath(s.Path))
            .GroupBy(s => s.Path.Length >= 2 ? s.Path[..2].ToUpperInvariant() : "?"))
        {
            var key = group.Key;
            // Stores on a drive WMI did not report are skipped completely and are not measured.
            if (!driveMap.TryGetValue(key, out var drive)) continue;

            var total = drive.Total;
            var free = drive.Free;
            var used = total - free;

            var storeCaps = group.Select(s => MeasureStore(s, shortName)).ToList();
            result.Add(new EvbenorVolumeCapacity(key, "", total, used, free, false, storeCaps));
        }

        // NAS-Pfade (UNC) werden per SMB mit den Imaging-Zugangsdaten abgefragt.
        var settings = SettingsManager.Load();
        var user = settings.ImagingUser;
        var pass = settings.ImagingPassword;
        // Every UNC store becomes its own volume entry, even when several stores sit on the same
        // share.
        foreach (var nasStore in storeList.Where(s => StorageServerStatusLogic.IsNasPath(s.Path)))
        {
            var (total, free) = NasCapacityProber.GetCapacity(nasStore.Path, user, pass);
            var storeCap = MeasureStore(nasStore, shortName);
            // A negative total or free means the probe could not tell. Used is then 0 and total is
            // clamped to 0, but free is passed on unchanged. So for (-1, -1) the volume has
            // FreeAvailable false and FillPercent -1, which leaves it out of the server's minimum
            // and maximum.
            long used = total >= 0 && free >= 0 ? total - free : 0;
            result.Add(new EvbenorVolumeCapacity("", nasStore.Path, total < 0 ? 0 : total, used, free, true,
                new[] { storeCap }));
        }

        return result;
    }

    private static EvbenorStoreCapacity MeasureStore(EvbenorStore store, string shortServerName)
    {
        var uncPath = ResolveUncPath(store, shortServerName);
        long used = 0;
        int disks = 0;
        var listingSucceeded = false;
        var dirFilenames = new List<string>();

        if (!string.IsNullOrEmpty(uncPath))
        {
            try
            {
                // Only the top folder is counted. A file that cannot be read is left out of the
                // count, but its name is kept so its companion files are not taken for orphans.
                foreach (var f in Directory.EnumerateFiles(uncPath, "*", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        var fi = new FileInfo(f);
                        used += fi.Length;
                        var ext = fi.Extension.ToLowerInvariant();
                        if (ext == ".vhdx" || ext == ".vhd" || ext == ".avhd" || ext == ".avhdx") disks++;
                        dirFilenames.Add(fi.Name);
                    }
                    catch { /* einzelne Datei nicht lesbar */ dirFilenames.Add(Path.GetFileName(f)); }
                }
                // Set only if the enumeration runs to the end. After a failure, the partial name
                // list and a false flag are still passed on to orphan handling.
                listingSucceeded = true;
            }
            catch (Exception ex)
            {
                // A failed listing is logged only at Debug level; the store is still returned with
                // whatever bytes and disks were counted before the error.
                Log.Debug("MeasureStore {Path}: {Msg}", uncPath, ex.Message);
            }

            var orphans = OrphanCleanup.FindOrphans(dirFilenames);
            OrphanCleaner.DeleteOrphans(uncPath, orphans, listingSucceeded, false);
        }

        // The counts cover only files directly in the store folder, not subfolders.
        return new EvbenorStoreCapacity(store.StoreName, store.Path, disks, used);
    }

    private static string? ResolveUncPath(EvbenorStore store, string shortServerName)
    {
        // An explicit UncPath takes precedence. After that, a path that is already UNC is used as
        // it is.
        if (!string.IsNullOrEmpty(store.UncPath)) return store.UncPath;
        if (StorageServerStatusLogic.IsNasPath(store.Path)) return store.Path;
        var p = store.Path;
        // Turns "F:\vDisks" on server "evbenor01" into "\\evbenor01\F$\vDisks"; any other form is returned
        // as it stands.
        if (p.Length >= 3 && p[1] == ':' && p[2] == '\\')
            return $"\\\\{shortServerName}\\{p[0]}$\\{p[3..]}";
        return p;
    }
}
