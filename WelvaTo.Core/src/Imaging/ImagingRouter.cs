namespace WelvaTo.Core.Imaging;

// Distributes imaging jobs across EVBENOR servers.
//
// Model: each job is either fixed to the host server or (IsSync) routed to the
// target server with the lowest current load. Load counters include the targets
// already assigned in the current batch, so a batch is distributed statically.
public static class ImagingRouter
{
    // Assigns a target to every job exactly once. Fixed jobs (not IsSync)
    // always go to hostServer.
    //
    // Tie-breaking for IsSync jobs:
    //   1. Lowest byte weight so far (WeightBytes of assigned jobs plus initial bytes).
    //   2. Among equal weight, fewest jobs assigned so far (Load).
    //   3. Order of the priority list: configured servers first, hostServer last.
    // Assignment order: fixed jobs first (the counters include them),
    // then IsSync jobs in descending weight (static bin packing).
    public static IReadOnlyList<RoutingAssignment> Route(
        IReadOnlyList<string> servers,
        string hostServer,
        IReadOnlyList<RoutingJob> jobs,
        IReadOnlyDictionary<string, int>? initialLoads = null,
        IReadOnlyDictionary<string, long>? initialLoadBytes = null)
    {
        // An empty batch returns before hostServer is checked, so no exception is thrown then.
        if (jobs is null || jobs.Count == 0) return Array.Empty<RoutingAssignment>();
        if (string.IsNullOrWhiteSpace(hostServer))
            throw new ArgumentException("hostServer required", nameof(hostServer));

        var cmp = StringComparer.OrdinalIgnoreCase;

        // Candidate list: explicit servers plus HostServer (always present, so the
        // fallback is never missing). Duplicates/empty entries eliminated case-
        // insensitively.
        var candidates = (servers ?? Array.Empty<string>())
            .Where(s => !string.IsNullOrWhiteSpace(s) && !cmp.Equals(s, hostServer))
            .Distinct(cmp)
            .ToList();
        var priority = new List<string>(candidates) { hostServer };

        var load = priority.ToDictionary(
            s => s,
            s => initialLoads is not null && initialLoads.TryGetValue(s, out var n) ? n : 0,
            cmp);
        var weight = priority.ToDictionary(
            s => s,
            s => initialLoadBytes is not null && initialLoadBytes.TryGetValue(s, out var w) ? w : 0L,
            cmp);

        var assignments = new Dictionary<int, RoutingAssignment>();

        // Fixed jobs are bound to the host first - they raise the Load/Weight
        // counters so IsSync jobs are balanced around them.
        // Then IsSync jobs in descending weight -> static bin packing by bytes.
        foreach (var j in jobs.Where(j => !j.IsSync).Concat(jobs.Where(j => j.IsSync).OrderByDescending(j => j.WeightBytes)))
        {
            string target;
            if (!j.IsSync)
            {
                target = hostServer;
            }
            else
            {
                target = priority
                    .OrderBy(s => weight[s])
                    .ThenBy(s => load[s])
                    .ThenBy(s => priority.IndexOf(s))
                    .First();
            }

            // The slot index is the server's count before this job, so it continues from
            // initialLoads, e.g. initial load 2 gives slots 2, 3, ...
            var slotIndex = load[target];
            load[target] = slotIndex + 1;
            weight[target] = weight[target] + j.WeightBytes;
            // Job indexes must be unique, because a duplicate Index overwrites the earlier
            // assignment here.
            assignments[j.Index] = new RoutingAssignment(j.Index, target, cmp.Equals(target, hostServer), slotIndex);
        }

        // Restore input order so consumers can match via .Index or positional access.
        return jobs.Select(j => assignments[j.Index]).ToList();
    }

    // Queue mode: picks the target for exactly ONE job - same tie-breaking as Route
    // (weight, then count, then priority order), based on the given current loads.
    // HostServer is always a candidate, so the fallback is never missing.
    public static RoutingPick PickOne(
        IReadOnlyList<string> servers,
        string hostServer,
        IReadOnlyDictionary<string, int>? loads,
        bool isSync,
        IReadOnlyDictionary<string, long>? loadBytes = null)
    {
        if (string.IsNullOrWhiteSpace(hostServer))
            throw new ArgumentException("hostServer required", nameof(hostServer));
        var cmp = StringComparer.OrdinalIgnoreCase;
        var candidates = (servers ?? Array.Empty<string>())
            .Where(s => !string.IsNullOrWhiteSpace(s) && !cmp.Equals(s, hostServer))
            .Distinct(cmp)
            .ToList();
        var priority = new List<string>(candidates) { hostServer };
        int Load(string s) => loads is not null && loads.TryGetValue(s, out var n) ? n : 0;
        long Weight(string s) => loadBytes is not null && loadBytes.TryGetValue(s, out var w) ? w : 0L;
        // Unlike Route, PickOne does not update any counter; the caller must account for the pick
        // before the next call.
        var target = isSync
            ? priority.OrderBy(Weight).ThenBy(Load).ThenBy(s => priority.IndexOf(s)).First()
            : hostServer;
        // The returned slot is the target's current load, which matches the slot index Route would
        // assign.
        return new RoutingPick(target, cmp.Equals(target, hostServer), Load(target));
    }
}
