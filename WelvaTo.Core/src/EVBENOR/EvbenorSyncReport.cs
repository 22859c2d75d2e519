namespace WelvaTo.Core.EVBENOR;

/// <summary>Ergebnis einer Verteilung (oder Prüfung) einer vDisk auf die Server der Farm.</summary>
public sealed class EvbenorSyncReport
{
    public string SourceServer { get; set; } = "";
    public List<string> SyncedServers { get; set; } = new();
    /// <summary>Server, die nichts brauchen, weil sie denselben (UNC-)Store lesen.</summary>
    public List<string> SkippedServers { get; set; } = new();
    /// <summary>Server → Fehlertext.</summary>
    public Dictionary<string, string> FailedServers { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Server, auf denen die SMB-Firewall-Regel gesetzt wurde.</summary>
    public List<string> FwRulesApplied { get; set; } = new();
    public bool Cancelled { get; set; }

    public bool HasFailures => FailedServers.Count > 0 || Cancelled;

    /// <summary>Einzeilige Zusammenfassung für Log und Mail.</summary>
    public string Summary
    {
        get
        {
            var parts = new List<string>();
            if (SyncedServers.Count > 0) parts.Add($"OK: {string.Join(", ", SyncedServers)}");
            if (SkippedServers.Count > 0) parts.Add($"gemeinsamer Store: {string.Join(", ", SkippedServers)}");
            if (FailedServers.Count > 0) parts.Add($"Fehler: {string.Join(", ", FailedServers.Select(kv => $"{kv.Key} ({kv.Value})"))}");
            if (Cancelled) parts.Add("abgebrochen");
            var body = parts.Count > 0 ? string.Join("; ", parts) : "keine weiteren Server";
            return string.IsNullOrEmpty(SourceServer) ? body : $"Quelle {SourceServer}: {body}";
        }
    }
}
