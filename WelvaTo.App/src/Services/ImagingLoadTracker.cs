using WelvaTo.Core.Imaging;

namespace WelvaTo.App.Services
{
    /// <summary>
    /// App-wide in-flight task count per target server for the machines of an imaging plan.
    /// Thread-safe; lifetime is app-session.
    ///
    /// Two uses:
    ///   1. Balanced imaging runs <see cref="AssignBatch"/> as an atomic pre-pass before launching
    ///      machines - it routes each machine to a server and records the assignments in the same
    ///      critical section, so the picks can't race.
    ///   2. Callers read <see cref="CountFor"/> to show how many machines are already running on a server.
    ///
    /// Routing picks the target SERVER; the per-server SLOT number is issued separately by
    /// <see cref="IssueSlot"/>. Do not use the load count as a slot - it is a stream count.
    /// </summary>
    internal sealed class ImagingLoadTracker
    {
        // key -> in-flight count of machines bound to it. Used by CountFor.
        private readonly Dictionary<string, int> _load = new(StringComparer.OrdinalIgnoreCase);
        // key -> accumulated routing weight (sum of WeightBytes) of machines bound to it. Settled in
        // lockstep with _load.
        private readonly Dictionary<string, long> _weight = new(StringComparer.OrdinalIgnoreCase);
        // key -> next slot to hand out. Issued by IssueSlot for every job.
        private readonly Dictionary<string, int> _nextSlot = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _lock = new();

        /// <summary>
        /// Atomic batch assignment: route jobs over <paramref name="servers"/> (or
        /// <paramref name="host"/>), then record each assignment's load +1, weight and slot inside the
        /// same lock - two concurrent imaging jobs cannot both pick the same slot.
        /// </summary>
        public IReadOnlyList<RoutingAssignment> AssignBatch(IReadOnlyList<string> servers, string host, IReadOnlyList<RoutingJob> jobs)
        {
            lock (_lock)
            {
                // The router gets copies, so it cannot change the live counters. Only the loop
                // below records anything.
                var res = ImagingRouter.Route(servers, host, jobs,
                    new Dictionary<string, int>(_load, StringComparer.OrdinalIgnoreCase),
                    new Dictionary<string, long>(_weight, StringComparer.OrdinalIgnoreCase));

                // Weight per assigned job, so Inc picks up the routing-time weight (RoutingAssignment
                // doesn't carry it).
                var weightByIndex = jobs.ToDictionary(j => j.Index, j => j.WeightBytes);

                // The slot is issued HERE, at routing time, so the numbers the routing reports are the
                // ones the machines actually acquire.
                var assignments = new List<RoutingAssignment>(res.Count);
                foreach (var a in res)
                {
                    var slot = IssueSlot(a.TargetServer);
                    // An assignment whose JobIndex is not among the jobs adds weight 0.
                    Inc(a.TargetServer, weightByIndex.TryGetValue(a.JobIndex, out var w) ? w : 0L);
                    assignments.Add(a with { SlotOnTarget = slot });
                }
                return assignments;
            }
        }

        /// <summary>
        /// Equivalent to AssignFixedTarget(host).
        /// </summary>
        public int AssignFixedHost(string host, long weightBytes) => AssignFixedTarget(host, weightBytes);

        /// <summary>
        /// Atomic fixed-target assignment: bump the count, weight and slot pointer for the chosen server
        /// and return the issued slot in one critical section. Safe to call concurrently.
        /// </summary>
        public int AssignFixedTarget(string server, long weightBytes)
        {
            lock (_lock)
            {
                var slot = IssueSlot(server);
                Inc(server, weightBytes);
                return slot;
            }
        }

        /// <summary>Returns the number of in-flight machines currently bound to the given host. Thread-safe.</summary>
        public int CountFor(string server)
        {
            lock (_lock) return GetLoad(server);
        }

        /// <summary>Decrements the count for the given host. Floors at 0. Thread-safe.</summary>
        public void Release(string server, long weightBytes)
        {
            if (string.IsNullOrEmpty(server)) return;
            lock (_lock)
            {
                // Releasing a server with no recorded load leaves the count untouched, but the
                // weight is still reduced.
                if (_load.TryGetValue(server, out var n))
                {
                    // The slot counter resets only when the last machine on a server is released.
                    // Slots then start again at 0.
                    if (n <= 1) { _load.Remove(server); _nextSlot.Remove(server); }
                    else _load[server] = n - 1;
                }
                // Release the weight this machine contributed, floored at 0.
                if (_weight.TryGetValue(server, out var w))
                {
                    var nw = w - weightBytes;
                    // The weight floors at 0. Releasing more than was added removes the entry
                    // instead of going negative.
                    if (nw <= 0) _weight.Remove(server);
                    else _weight[server] = nw;
                }
            }
        }

        /// <summary>
        /// True when a machine is already bound to <paramref name="server"/> or to
        /// <paramref name="host"/>: another job for <paramref name="storeName"/> placed there would be
        /// a second in-flight image written into the store from the same server. The tracker keeps
        /// loads per server only, so every bound machine counts. Thread-safe.
        /// </summary>
        public bool WouldCreateDuplicateStore(string storeName, string server, string host)
        {
            lock (_lock) return GetLoad(server) > 0 || GetLoad(host) > 0;
        }

        private int GetLoad(string s) => _load.TryGetValue(s, out var n) ? n : 0;

        // Hands out the next slot for a server: 0, 1, 2... The counter resets when the server's
        // load drops to zero in Release. Caller holds _lock.
        private int IssueSlot(string s)
        {
            var slot = _nextSlot.TryGetValue(s, out var n) ? n : 0;
            _nextSlot[s] = slot + 1;
            return slot;
        }

        private void Inc(string s, long weightBytes)
        {
            // An empty server name gets no load or weight, but IssueSlot has already issued it a
            // slot.
            if (string.IsNullOrEmpty(s)) return;
            _load[s] = GetLoad(s) + 1;
            _weight[s] = (_weight.TryGetValue(s, out var w) ? w : 0L) + weightBytes;
        }
    }
}
