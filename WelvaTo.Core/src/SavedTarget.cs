namespace WelvaTo.Core;

/// <summary>Gespeichertes Master-Target der Imaging-Liste (in den Einstellungen abgelegt).</summary>
public class SavedTarget
{
    public string Fqdn { get; set; } = "";
    public string HostName { get; set; } = "";
    public string StoreName { get; set; } = "";
    public DateTime LastUsed { get; set; }
    /// <summary>1-basierte Position für die %MT&lt;Ziffer&gt;%-Filter; 0 = noch keine vergeben.</summary>
    public int Position { get; set; }
}
