namespace WelvaTo.Core.Storage;

/// <summary>Ladezustand der Companion-Dateien.</summary>
public enum AmpelStatus
{
    /// <summary>
    /// Yellow sits between a good file and a missing or empty one; the file exists, but its content
    /// looks inconsistent.
    /// </summary>
    Green,    // vorhanden + Inhalt erkennbar
    Yellow,   // Datei vorhanden, aber Inhalt wirkt inkonsistent
    Red,      // Datei fehlt oder leer
}
