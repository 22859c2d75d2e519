/*
 * Compares two disk inventory snapshots, A as the baseline and B as the later one, and reports
 * software, hotfix, service and Citrix component differences. Each list is first keyed by name or
 * ID ignoring case, with blank keys dropped, so duplicate entries collapse into one. For software,
 * VersionSet merges the versions of all duplicates into one string before comparing. The result
 * holds both inputs next to the difference lists, and the engine keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace WelvaTo.Core.Compare
{
    public class InventoryCompareEngine
    {
        /// <summary>
        /// Both inventories and their Software, Hotfixes, Services and Citrix members must be
        /// non-null, because each is dereferenced without checks. Software and hotfixes found in
        /// only one snapshot are reported; services are not.
        /// </summary>
        public InventoryCompareResult Compare(DiskInventory inventoryA, DiskInventory inventoryB)
        {
            var result = new InventoryCompareResult
            {
                InventoryA = inventoryA,
                InventoryB = inventoryB
            };

            var softwareA = inventoryA.Software.Where(s => !string.IsNullOrWhiteSpace(s.Name)).GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
            var softwareB = inventoryB.Software.Where(s => !string.IsNullOrWhiteSpace(s.Name)).GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();

            // Each name maps to the first entry of its group, which supplies Publisher and the
            // reported Name; later duplicates only add their versions through versionsA and
            // versionsB.
            var dictSoftA = softwareA.ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var dictSoftB = softwareB.ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            var versionsA = softwareA.ToDictionary(g => g.Key, VersionSet, StringComparer.OrdinalIgnoreCase);
            var versionsB = softwareB.ToDictionary(g => g.Key, VersionSet, StringComparer.OrdinalIgnoreCase);

            result.AddedSoftware = dictSoftB.Values.Where(s => !dictSoftA.ContainsKey(s.Name)).OrderBy(s => s.Name).ToList();
            result.RemovedSoftware = dictSoftA.Values.Where(s => !dictSoftB.ContainsKey(s.Name)).OrderBy(s => s.Name).ToList();
            // A name counts as updated when its merged version strings differ, ignoring case.
            // Example: A has "App" at "2.0" and " 1.0", B has "app" at "2.0"; A gives "1.0 / 2.0"
            // and B gives "2.0", so the change is reported with VersionA "1.0 / 2.0". Lookups by
            // s.Name work across spelling case because every dictionary uses OrdinalIgnoreCase.
            result.UpdatedSoftware = dictSoftA.Values
                .Where(s => dictSoftB.ContainsKey(s.Name) && !string.Equals(versionsB[s.Name], versionsA[s.Name], StringComparison.OrdinalIgnoreCase))
                .Select(s => new SoftwareChange
                {
                    Name = s.Name,
                    VersionA = versionsA[s.Name],
                    VersionB = versionsB[s.Name],
                    Publisher = s.Publisher
                })
                .OrderBy(s => s.Name)
                .ToList();

            var hotfixA = inventoryA.Hotfixes.Select(h => h.HotFixID).Where(id => !string.IsNullOrWhiteSpace(id)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var hotfixB = inventoryB.Hotfixes.Select(h => h.HotFixID).Where(id => !string.IsNullOrWhiteSpace(id)).ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Keeps B's hotfix objects, not just their IDs, deduplicated by ID with the first
            // occurrence winning, in B's original order; unlike software, hotfixes are not sorted.
            result.AddedHotfixes = inventoryB.Hotfixes
                .Where(h => !string.IsNullOrWhiteSpace(h.HotFixID) && !hotfixA.Contains(h.HotFixID))
                .GroupBy(h => h.HotFixID, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();
            result.RemovedHotfixes = inventoryA.Hotfixes
                .Where(h => !string.IsNullOrWhiteSpace(h.HotFixID) && !hotfixB.Contains(h.HotFixID))
                .GroupBy(h => h.HotFixID, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();

            var svcA = inventoryA.Services.Where(s => !string.IsNullOrWhiteSpace(s.Name))
                .GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var svcB = inventoryB.Services.Where(s => !string.IsNullOrWhiteSpace(s.Name))
                .GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Status and StartType are compared with ordinal, case-sensitive equality, unlike the
            // name matching. The list keeps A's first-seen order.
            result.ChangedServices = svcA.Values
                .Where(s => svcB.ContainsKey(s.Name) && (svcB[s.Name].Status != s.Status || svcB[s.Name].StartType != s.StartType))
                .Select(s => new ServiceChange
                {
                    Name = s.Name,
                    DisplayName = s.DisplayName,
                    StatusA = s.Status,
                    StatusB = svcB[s.Name].Status,
                    StartTypeA = s.StartType,
                    StartTypeB = svcB[s.Name].StartType
                })
                .ToList();

            var ctxA = inventoryA.Citrix;
            var ctxB = inventoryB.Citrix;
            var citrixChange = new CitrixChange
            {
                VDAVersionA = ctxA.VDAVersion ?? "",
                VDAVersionB = ctxB.VDAVersion ?? "",
                EVBENORVersionA = ctxA.EVBENORAgentVersion ?? "",
                EVBENORVersionB = ctxB.EVBENORAgentVersion ?? "",
                FSLogixVersionA = ctxA.FSLogixVersion ?? "",
                FSLogixVersionB = ctxB.FSLogixVersion ?? ""
            };

            // When a version is empty on either side, both sides are blanked, so a component
            // present in only one snapshot carries no one-sided value into the Changed checks
            // below.
            if (string.IsNullOrEmpty(citrixChange.VDAVersionA) || string.IsNullOrEmpty(citrixChange.VDAVersionB))
            {
                citrixChange.VDAVersionA = "";
                citrixChange.VDAVersionB = "";
            }
            if (string.IsNullOrEmpty(citrixChange.EVBENORVersionA) || string.IsNullOrEmpty(citrixChange.EVBENORVersionB))
            {
                citrixChange.EVBENORVersionA = "";
                citrixChange.EVBENORVersionB = "";
            }
            if (string.IsNullOrEmpty(citrixChange.FSLogixVersionA) || string.IsNullOrEmpty(citrixChange.FSLogixVersionB))
            {
                citrixChange.FSLogixVersionA = "";
                citrixChange.FSLogixVersionB = "";
            }

            // CitrixChanges is assigned only when at least one component differs; otherwise this
            // method leaves it untouched.
            if (citrixChange.VDAChanged || citrixChange.EVBENORChanged || citrixChange.FSLogixChanged)
            {
                result.CitrixChanges = citrixChange;
            }

            result.SecurityWarnings = new List<SecurityWarning>();

            return result;
        }

        /// <summary>
        /// Each version is trimmed, empties are dropped, and duplicates are removed and the rest
        /// sorted ignoring case, then joined with " / ". Example: "2.0", " 1.0", "" and "1.0" give
        /// "1.0 / 2.0". A group with no versions gives "", so two version-less groups compare
        /// equal.
        /// </summary>
        private static string VersionSet(IEnumerable<SoftwareInfo> entries)
        {
            return string.Join(" / ", entries.Select(s => (s.Version ?? "").Trim()).Where(v => v.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(v => v, StringComparer.OrdinalIgnoreCase));
        }
    }
}
