namespace WelvaTo.Core.Imaging;

// Central instance that tracks active imaging jobs and makes the slot ordering
// controllable:
//   - Multiple slots can image simultaneously; each job has its own entry.
//   - The ordering rule only applies to slots with the same target EVBENOR server:
//     a later slot (higher slot number) waits for earlier ones on the same target.
//     Slots on other servers are not limited.
//   - A later slot may start once all earlier ones on the same target are no longer
//     Pending and have reached the percent threshold (or the ETA lead threshold) or Done.
public sealed class ImagingProgressBoard
{
    private readonly object _lock = new();
    private readonly Dictionary<Guid, Entry> _jobs = new();

    // Time source, injectable for tests (DateTime.UtcNow for ETA calculation).
    internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

    // Immutable per-job state.
    private sealed record Entry(
        string TargetEvbenor,
        string StoreName,
        int Slot,
        int Percent,
        ImagingPhase Phase,
        bool WritesToTargetVolume = true,
        DateTime ImagingStartUtc = default);

    public void Assign(Guid jobId, string targetEvbenor, int slot, string storeName = "")
    {
        lock (_lock)
        {
            // Assign resets the entry to Pending at 0% even if the job was already known.
            _jobs[jobId] = new Entry(targetEvbenor ?? "", storeName ?? "", slot, 0, ImagingPhase.Pending);
        }
    }

    // Transition to Imaging and record target + Store name and start time.
    // Creates a new Entry if the job is not yet known (direct start without Assign).
    // An existing entry keeps its last percent value.
    public void StartImaging(Guid jobId, string targetEvbenor, string storeName = "", bool writesToTargetVolume = true)
    {
        lock (_lock)
        {
            var now = UtcNow();
            // An existing entry keeps its slot, so the ordering gate still sees the position given
            // by Assign; a job not assigned first gets slot 0 and is never blocked by the gate.
            _jobs[jobId] = _jobs.TryGetValue(jobId, out var e)
                ? e with
                {
                    TargetEvbenor = targetEvbenor ?? e.TargetEvbenor,
                    StoreName = string.IsNullOrEmpty(storeName) ? e.StoreName : storeName,
                    Phase = ImagingPhase.Imaging,
                    WritesToTargetVolume = writesToTargetVolume,
                    ImagingStartUtc = now,
                }
                : new Entry(targetEvbenor ?? "", storeName ?? "", 0, 0, ImagingPhase.Imaging, writesToTargetVolume, now);
        }
    }

    public void UpdatePercent(Guid jobId, int percent)
    {
        lock (_lock)
        {
            // Percent is recorded only while Imaging, so late updates after FinishImaging cannot
            // pull a Done job back below the threshold.
            if (_jobs.TryGetValue(jobId, out var e) && e.Phase == ImagingPhase.Imaging)
            {
                _jobs[jobId] = e with { Percent = percent };
            }
        }
    }

    public void FinishImaging(Guid jobId)
    {
        // Done jobs remain in the board until Remove is called.
        lock (_lock)
        {
            if (_jobs.TryGetValue(jobId, out var e))
            {
                _jobs[jobId] = e with { Phase = ImagingPhase.Done };
            }
        }
    }

    // Removes all knowledge of a job when the job is completely finished (OK or fail).
    public void Remove(Guid jobId)
    {
        lock (_lock) { _jobs.Remove(jobId); }
    }

    // The imaging dependency gate: is the ordering rule fulfilled for this job?
    // It may not start yet if an earlier job (smaller slot) on the same target
    //   - is still Pending
    //   - or is Imaging and has not reached thresholdPercent yet.
    // Unknown jobs may always start.
    public bool CanStartImaging(Guid jobId, int thresholdPercent)
    {
        lock (_lock)
        {
            if (!_jobs.TryGetValue(jobId, out var j))
                return true;
            foreach (var pair in _jobs)
            {
                if (pair.Key == jobId) continue;
                var other = pair.Value;
                // Only strictly smaller slots block; jobs with equal slots on one target never
                // wait for each other.
                if (other.Slot >= j.Slot) continue;
                if (!string.Equals(other.TargetEvbenor, j.TargetEvbenor, StringComparison.OrdinalIgnoreCase)) continue;
                if (other.Phase == ImagingPhase.Pending) return false;
                // Done predecessors never block, and neither do Imaging ones at or above the
                // threshold.
                if (other.Phase == ImagingPhase.Imaging && other.Percent < thresholdPercent) return false;
            }
            return true;
        }
    }

    // Whether another job is currently imaging into the same Store.
    public bool IsAnyImagingToStore(string storeName, Guid exceptJobId)
    {
        lock (_lock)
        {
            foreach (var pair in _jobs)
            {
                if (pair.Key == exceptJobId) continue;
                if (pair.Value.Phase != ImagingPhase.Imaging) continue;
                if (string.Equals(pair.Value.StoreName, storeName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }

    // Number of Pending or Imaging jobs on the given target.
    public int CountByTarget(string targetEvbenor)
    {
        lock (_lock)
        {
            int n = 0;
            foreach (var e in _jobs.Values)
                if ((e.Phase == ImagingPhase.Pending || e.Phase == ImagingPhase.Imaging)
                    && string.Equals(e.TargetEvbenor, targetEvbenor, StringComparison.OrdinalIgnoreCase))
                    n++;
            return n;
        }
    }

    // Whether another job is imaging and writing to the target volume on the given host.
    // Hosts are compared by short name, so "host.domain.local" matches "host".
    public bool IsHostImagingActive(string host, Guid exceptJobId)
    {
        // An empty host becomes "", which matches only jobs whose target is empty or starts with a
        // dot.
        var h = (host ?? "").Split('.')[0];
        lock (_lock)
        {
            foreach (var pair in _jobs)
            {
                if (pair.Key == exceptJobId) continue;
                var e = pair.Value;
                if (e.Phase != ImagingPhase.Imaging || !e.WritesToTargetVolume) continue;
                if (string.Equals(e.TargetEvbenor.Split('.')[0], h, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }

    // The most advanced percentage among other imaging jobs on the same target,
    // excluding the given job. -1 if no other job is imaging.
    public int LeadPercentOnTarget(string targetEvbenor, Guid exceptJobId)
    {
        lock (_lock)
        {
            int lead = -1;
            foreach (var pair in _jobs)
            {
                if (pair.Key == exceptJobId) continue;
                var e = pair.Value;
                if (e.Phase != ImagingPhase.Imaging) continue;
                if (!string.Equals(e.TargetEvbenor, targetEvbenor, StringComparison.OrdinalIgnoreCase)) continue;
                if (e.Percent > lead) lead = e.Percent;
            }
            return lead;
        }
    }

    // Estimated remaining minutes, extrapolated from elapsed time and percent.
    // A job that has only just started (below 5% or under a minute) has no
    // measurable rate and counts as unbounded.
    private double RemainingMinutes(Entry e)
    {
        if (e.Percent >= 100) return 0d;
        // Elapsed time is measured from the latest StartImaging call, not from Assign.
        var elapsed = (UtcNow() - e.ImagingStartUtc).TotalMinutes;
        // MaxValue makes any finite lead fail, so a young predecessor always blocks the ETA gate.
        if (e.Percent < 5 || elapsed < 1.0) return double.MaxValue; // too young: no rate, no ETA
        // Linear extrapolation: 20 minutes at 40% gives 20 * 60 / 40 = 30 minutes remaining.
        return elapsed * (100 - e.Percent) / e.Percent;
    }

    // Imaging start gate based on the predecessor's estimated completion time instead of its percent.
    // leadMinutes = head start before the predecessor's calculated 100%.
    public bool CanStartImagingByEta(Guid jobId, double leadMinutes)
    {
        lock (_lock)
        {
            if (!_jobs.TryGetValue(jobId, out var j))
                return true;
            foreach (var pair in _jobs)
            {
                if (pair.Key == jobId) continue;
                var other = pair.Value;
                if (other.Slot >= j.Slot) continue;
                if (!string.Equals(other.TargetEvbenor, j.TargetEvbenor, StringComparison.OrdinalIgnoreCase)) continue;
                if (other.Phase == ImagingPhase.Pending) return false;
                if (other.Phase == ImagingPhase.Imaging && RemainingMinutes(other) > leadMinutes) return false;
            }
            return true;
        }
    }

    // Information about the predecessor blocking this job, so the UI can show the wait.
    // Returns (percent, remainingMinutes); remainingMinutes -1 = predecessor is still
    // Pending or has no ETA; (-1,-1) if nothing blocks or the job is unknown.
    public (int percent, int remainingMinutes) BlockingPredecessorInfo(Guid jobId)
    {
        lock (_lock)
        {
            if (!_jobs.TryGetValue(jobId, out var j))
                return (-1, -1);
            int bestPct = -1;
            double bestRem = -1;
            foreach (var pair in _jobs)
            {
                if (pair.Key == jobId) continue;
                var other = pair.Value;
                if (other.Slot >= j.Slot) continue;
                if (!string.Equals(other.TargetEvbenor, j.TargetEvbenor, StringComparison.OrdinalIgnoreCase)) continue;
                // A Pending predecessor is reported straight away as (0, -1), even if another one
                // has a known ETA.
                if (other.Phase == ImagingPhase.Pending) return (0, -1);
                if (other.Phase == ImagingPhase.Imaging)
                {
                    var rem = RemainingMinutes(other);
                    var remOut = rem == double.MaxValue ? -1d : rem;
                    // The slowest predecessor is kept, since the job waits for all of them; one
                    // with no ETA ends the search at once.
                    if (remOut < 0 || remOut > bestRem) { bestRem = remOut; bestPct = other.Percent; }
                    if (remOut < 0) return (other.Percent, -1);
                }
            }
            // Minutes are rounded up, so 0.2 remaining shows as 1.
            return (bestPct, bestRem < 0 ? -1 : (int)Math.Ceiling(bestRem));
        }
    }

    public int CountImagingWritersOn(string server)
    {
        var normalized = (server ?? "").Split('.')[0];
        lock (_lock)
        {
            int n = 0;
            foreach (var e in _jobs.Values)
                if (e.Phase == ImagingPhase.Imaging && e.WritesToTargetVolume
                    && string.Equals(e.TargetEvbenor.Split('.')[0], normalized, StringComparison.OrdinalIgnoreCase))
                    n++;
            return n;
        }
    }
}
