using System;

namespace WelvaTo.Licensing
{
    /// <summary>
    /// Maschinengebundener Trial-Marker ("M"-Schlüssel): wird beim ersten Trial geschrieben und
    /// danach nie verschoben (Registry und versteckte Spiegel-Datei).
    /// </summary>
    public class TrialMarker
    {
        public string? Lid { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public string? HardwareFingerprint { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
