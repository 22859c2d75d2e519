using System.Net.Http;
using System.Security.Cryptography.X509Certificates;

namespace WelvaTo.Core.Logging;

/// <summary>
/// Severity-Klassifikation pro LogEntry.
/// </summary>
public enum LogSeverity
{
    /// <summary>Default: Logs, die nichts Erwähnenswertes kommunizieren.</summary>
    Info,

    /// <summary>Abgeschlossene Aktion mit technischem Kurzergebnis.</summary>
    Ok,

    /// <summary>Neue Operator-Aktion mit Zielergebnis.</summary>
    Action,

    /// <summary>Wartebeginn oder Operator-Hinweis erforderlich.</summary>
    Warn,

    /// <summary>Fehler, der einen Operator-Eingriff fordert.</summary>
    Error,
}
