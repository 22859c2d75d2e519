namespace WelvaTo.Core.EVBENOR;

/// <summary>
/// WinRM-Probe-Ergebnis.
/// Trennt Port-Closed von Port-Open-ohne-Config.
/// </summary>
public enum WinRmState
{
    /// <summary>
    /// Ok needs both an open port and an answering WSMAN, while PortOpenNotConfigured marks an open
    /// port without one.
    /// </summary>
    Ok,                      // Port offen + WSMAN antwortet
    PortClosed,              // Port nicht erreichbar
    PortOpenNotConfigured,   // Port offen, aber WinRM nicht konfiguriert
}
