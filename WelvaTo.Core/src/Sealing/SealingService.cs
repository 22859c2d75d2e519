namespace WelvaTo.Core.Sealing;

/// <summary>Einstellungen fürs Sealen: welche Updater deaktiviert werden.</summary>
public class SealingConfig
{
    /// <summary>
    /// Every built-in updater switch defaults to on, so a fresh config disables all of them unless
    /// a setting is turned off.
    /// </summary>
    public bool DisableWindowsUpdate { get; set; } = true;
    public bool DisableDeliveryOptimization { get; set; } = true;
    public bool DisableEdgeUpdater { get; set; } = true;
    public bool DisableTeamsUpdater { get; set; } = true;
    public bool DisableAdobeUpdater { get; set; } = true;
    public bool DisableChromeUpdater { get; set; } = true;
    public bool DisableFirefoxUpdater { get; set; } = true;
    public bool DisableOneDrive { get; set; } = true;
    public bool DisableWindowsStoreAuto { get; set; } = true;
    /// <summary>
    /// The extra lists start empty, never null, so callers can append to them without creating them
    /// first.
    /// </summary>
    public List<string> AdditionalServiceNames { get; set; } = new();
    public List<string> AdditionalTaskPaths { get; set; } = new();
    public List<string> AdditionalRunKeys { get; set; } = new();

    /// <summary>
    /// Übernimmt Discovery-Funde als zusätzliche Kandidaten fürs Sealen.
    /// </summary>
    public bool ApplyDiscoveryResults { get; set; } = false;

    /// <summary>
    /// Citrix Optimizer-CLI beim Sealen ausführen (Pfad in <see cref="OptimizerPath"/>,
    /// Template in <see cref="OptimizerTemplatePath"/>).
    /// </summary>
    public bool RunCitrixOptimizer { get; set; } = false;
    /// <summary>
    /// An empty path stays the default even when RunCitrixOptimizer is off; it is only needed when
    /// that flag is on.
    /// </summary>
    public string OptimizerPath { get; set; } = "";
    public string OptimizerTemplatePath { get; set; } = "";
}

/// <summary>Ergebnis eines einzelnen Sealing-Schritts.</summary>
public class SealStepResult
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    /// <summary>
    /// PreviousState holds the state before the step, so the step can be reported or reverted.
    /// </summary>
    public string PreviousState { get; set; } = "";
    public bool Success { get; set; }
    public string? Error { get; set; }
}
