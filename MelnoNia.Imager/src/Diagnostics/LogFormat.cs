namespace MelnoNia.Imager.Diagnostics;

/// <summary>Ausgabeformat des Logs.</summary>
public enum LogFormat
{
    /// <summary>
    /// Values are explicit so stored or passed numbers keep their meaning.
    /// </summary>
    Plain = 0,
    Json = 1,
}
