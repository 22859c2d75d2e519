namespace WelvaTo.Core.Logging;

/// <summary>
/// Shared severity detection for richtext coloring of logs (v3.37.5/v3.37.14).
/// Callers iterate their own line lists; the detection is shared between the
/// toolbox logs and the live log.
/// </summary>
public static class LogSeverityDetector
{
    /// <summary>
    /// Ordered rules: the first token found in the message (ordinal, case-sensitive)
    /// decides the severity. Error tokens are checked before Warn, Action and Ok.
    /// </summary>
    private static readonly (string token, LogSeverity sev)[] _rules = {
        // 1. Error
        ("FEHLER", LogSeverity.Error), ("Fehler", LogSeverity.Error),
        ("fehlgeschlagen", LogSeverity.Error), ("nicht erreichbar", LogSeverity.Error),
        ("blockiert", LogSeverity.Error), ("zu wenig Platz", LogSeverity.Error), ("insufficient", LogSeverity.Error),
        ("Imaging abgebrochen", LogSeverity.Error), ("imaging aborted", LogSeverity.Error),
        ("Start abgebrochen", LogSeverity.Error), ("start aborted", LogSeverity.Error),
        ("Blocked", LogSeverity.Error), ("blocked", LogSeverity.Error),
        ("failed", LogSeverity.Error), ("FAILED", LogSeverity.Error),
        ("error", LogSeverity.Error), ("Error", LogSeverity.Error),
        // Install banner
        ("zwingend erforderlich", LogSeverity.Warn), ("pending reboot", LogSeverity.Warn),
        // 2. Warn
        ("Warnung", LogSeverity.Warn), ("Warning", LogSeverity.Warn), ("required", LogSeverity.Warn),
        // 3. Action - reboot and logoff
        ("Neustart", LogSeverity.Action), ("reboot", LogSeverity.Action),
        ("abgemeldet", LogSeverity.Action), ("logoff", LogSeverity.Action), ("Logoff", LogSeverity.Action),
        // Action prefixes (app state "on the way")
        ("Warte", LogSeverity.Action), ("Wait", LogSeverity.Action),
        ("starte", LogSeverity.Action), ("Starting", LogSeverity.Action),
        ("Determining", LogSeverity.Action), ("Bestimme", LogSeverity.Action),
        ("Optimizing", LogSeverity.Action), ("Parallel queue", LogSeverity.Action),
        ("Optimiere", LogSeverity.Action), ("Parallele Warteschlange", LogSeverity.Action),
        ("Starte Imaging", LogSeverity.Action), ("Sync-Warteschlange", LogSeverity.Action),
        ("Sync queue", LogSeverity.Action), ("Pruefe EVBENOR-Last", LogSeverity.Action),
        ("Checking EVBENOR load", LogSeverity.Action),
        // v3.41: explicit "validating" - target verification.
        ("validating", LogSeverity.Action),
        // 4. Success
        (" OK", LogSeverity.Ok), ("OK", LogSeverity.Ok),
        ("erreichbar", LogSeverity.Ok), ("aufgel", LogSeverity.Ok),
        ("abgeschlossen", LogSeverity.Ok), ("gefunden", LogSeverity.Ok), ("erstellt", LogSeverity.Ok),
        ("Connected", LogSeverity.Ok), ("reachable", LogSeverity.Ok), ("resolved", LogSeverity.Ok),
        ("created", LogSeverity.Ok), ("done", LogSeverity.Ok), ("Done", LogSeverity.Ok),
    };

    public static LogSeverity Detect(string msg)
    {
        // The first matching rule in array order wins, and matching is case-sensitive. "failed"
        // listed before "OK" makes "OK, 2 failed" an Error. Moving a rule changes the colour of
        // every line that matches both.
        foreach (var (token, sev) in _rules)
            if (msg.IndexOf(token, StringComparison.Ordinal) >= 0)
                return sev;
        // A line that matches no token is Info.
        return LogSeverity.Info;
    }
}
