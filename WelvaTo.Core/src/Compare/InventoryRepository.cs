/*
 * Loads disk inventories saved as JSON in a store directory and lists which ones exist. Load
 * deserializes one inventory, then fills any missing size figures from the disk's .vhdx file and
 * .storage.json file in the same directory. Read or parse failures yield null or leave a figure
 * unset.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace WelvaTo.Core.Compare
{
    public class InventoryRepository
    {
        public DiskInventory Load(string storePath, string diskName)
        {
            string path = Path.Combine(storePath, diskName + ".inventory.json");
            // Returns null for a missing file, a read or parse error, or a JSON literal null, so
            // callers must check for null.
            if (!File.Exists(path)) return null;
            DiskInventory result;
            try
            {
                result = JsonSerializer.Deserialize<DiskInventory>(File.ReadAllText(path));
            }
            catch { return null; }
            if (result == null) return null;
            EnrichGrowthMetrics(result, storePath, diskName);
            return result;
        }

        private static void EnrichGrowthMetrics(DiskInventory inv, string storePath, string diskName)
        {
            // Only figures that are still null are filled, so values saved in the inventory JSON
            // always win.
            if (!inv.StoreFileSizeBytes.HasValue)
            {
                var vhdxPath = Path.Combine(storePath, diskName + ".vhdx");
                try
                {
                    var fi = new FileInfo(vhdxPath);
                    if (fi.Exists) inv.StoreFileSizeBytes = fi.Length;
                }
                catch { }
            }

            if (!inv.InternalUsedBytes.HasValue || !inv.InternalCapacityBytes.HasValue)
            {
                var storageFile = Path.Combine(storePath, diskName + ".storage.json");
                try
                {
                    if (File.Exists(storageFile))
                    {
                        // ParseBootVolume returns a nullable pair of used and capacity bytes; each
                        // one is copied only into a field that is still empty.
                        var parsed = StorageJsonParser.ParseBootVolume(File.ReadAllText(storageFile));
                        if (parsed.HasValue)
                        {
                            if (!inv.InternalUsedBytes.HasValue) inv.InternalUsedBytes = parsed.Value.Item1;
                            if (!inv.InternalCapacityBytes.HasValue) inv.InternalCapacityBytes = parsed.Value.Item2;
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns disk names, not paths: "disk1.inventory.json" becomes "disk1.inventory" and then
        /// "disk1". Names are listed in descending order, and a missing directory gives an empty
        /// list.
        /// </summary>
        public List<string> FindInventories(string storePath)
        {
            if (!Directory.Exists(storePath)) return new List<string>();
            return Directory.GetFiles(storePath, "*.inventory.json", SearchOption.TopDirectoryOnly)
                .Select(f => Path.GetFileNameWithoutExtension(f).Replace(".inventory", ""))
                .OrderByDescending(n => n)
                .ToList();
        }
    }
}
