namespace WelvaTo.Core.Sealing;

/// <summary>Ein bekannter Updater-Dienst zum Deaktivieren beim Sealen (Name, Publisher, Risiko,
/// optionale Notiz).</summary>
public record KnownService(
    string ServiceName,
    string DisplayName,
    string Publisher,
    RiskLevel Risk,
    string? Note = null);

/// <summary>Ein bekannter Updater-Task zum Deaktivieren beim Sealen (Task-Pfad, Publisher).</summary>
public record KnownTask(string TaskPath, string DisplayName, string Publisher);

/// <summary>Ein bekannter Updater-RunKey (Autostart-Eintrag) zum Deaktivieren beim Sealen.</summary>
public record KnownRunKey(
    string KeyName,
    string DisplayName,
    string Publisher,
    RiskLevel Risk,
    string? Note = null);

/// <summary>Bekannte Updater die in EVBENOR-VHDX-Images schaden.</summary>
public static class KnownUpdaters
{
    /// <summary>Dienste die im Image deaktiviert werden sollten.</summary>
    public static readonly IReadOnlyList<KnownService> Services = new KnownService[]
    {
        // Microsoft — immer am Image deaktivieren
        new("wuauserv", "Windows Update", "Microsoft", RiskLevel.High),
        new("UsoSvc", "Update Orchestrator Service", "Microsoft", RiskLevel.High),
        new("WaaSMedicSvc", "Windows Update Medic Service", "Microsoft", RiskLevel.High,
            Note: "Selbst-heilend — Registry-Policy erforderlich"),
        new("DoSvc", "Delivery Optimization", "Microsoft", RiskLevel.High),
        new("bits", "Background Intelligent Transfer Service", "Microsoft", RiskLevel.Medium,
            Note: "BITS wird auch von anderen Apps genutzt — nur WU-Tasks deaktivieren"),
        new("edgeupdate", "Microsoft Edge Update Service", "Microsoft", RiskLevel.High),
        new("edgeupdatem", "Microsoft Edge Update Service (m)", "Microsoft", RiskLevel.High),
        new("MicrosoftEdgeElevationService", "Microsoft Edge Elevation Service", "Microsoft", RiskLevel.Medium),
        // Google
        new("gupdate", "Google Update Service", "Google", RiskLevel.High),
        new("gupdatem", "Google Update Service (m)", "Google", RiskLevel.High),
        // Adobe
        new("AdobeARMservice", "Adobe Acrobat Update Service", "Adobe", RiskLevel.High),
        new("AdobeUpdateService", "Adobe Update Service", "Adobe", RiskLevel.High),
        // Microsoft Teams / OneDrive
        new("TeamsMachineInstaller", "Microsoft Teams Machine-Wide Installer", "Microsoft", RiskLevel.High),
        new("OneDrive Updater Service", "OneDrive Updater", "Microsoft", RiskLevel.High),
        // Mozilla
        new("MozillaMaintenance", "Mozilla Maintenance Service", "Mozilla", RiskLevel.High),
        // Dropbox
        new("DropboxUpdate", "Dropbox Update Service", "Dropbox", RiskLevel.Medium),
        // Zoom
        new("ZoomUpdater", "Zoom Updater Service", "Zoom", RiskLevel.Medium),
        // Citrix
        new("CWAUpdaterService", "Citrix Workspace Update Service", "Citrix", RiskLevel.Medium,
            Note: "Citrix Workspace Updates auf VDAs über das Image steuern"),
        // Cisco WebEx
        new("WebExService", "Cisco WebEx Service", "Cisco", RiskLevel.Low),
        // Autodesk (AutoCAD/Maya/3ds Max/Revit + Desktop App)
        new("AdskLicensingService", "Autodesk Licensing Service", "Autodesk", RiskLevel.Medium),
        new("AutodeskDesktopApp", "Autodesk Desktop App", "Autodesk", RiskLevel.High,
            Note: "Bekannt für aggressives Update-Verhalten beim VDA-Start"),
        // Slack
        new("Slack", "Slack Update Service", "Salesforce", RiskLevel.Medium),
        // Microsoft Store
        new("InstallService", "Microsoft Store Install Service", "Microsoft", RiskLevel.Medium),
    };

    /// <summary>Scheduled Tasks die deaktiviert werden sollten.</summary>
    public static readonly IReadOnlyList<KnownTask> Tasks = new KnownTask[]
    {
        new("\\Microsoft\\Windows\\WindowsUpdate\\Scheduled Start", "Windows Update Scheduled Start", "Microsoft"),
        new("\\Microsoft\\Windows\\WindowsUpdate\\sih", "Windows Update SIH", "Microsoft"),
        new("\\Microsoft\\Windows\\WindowsUpdate\\sihboot", "Windows Update SIH Boot", "Microsoft"),
        new("\\Microsoft\\Windows\\UpdateOrchestrator\\Schedule Scan", "Update Orchestrator Scan", "Microsoft"),
        new("\\Microsoft\\Windows\\UpdateOrchestrator\\UpdateAssistant", "Update Assistant", "Microsoft"),
        new("\\Microsoft\\Windows\\UpdateOrchestrator\\USO_UxBroker", "Update Orchestrator Broker", "Microsoft"),
        new("\\Microsoft\\Windows\\DeliveryOptimization\\PerformRemediation", "Delivery Optimization Remediation", "Microsoft"),
        new("\\Microsoft\\EdgeUpdate\\MicrosoftEdgeUpdateTaskMachineCore", "Edge Update Core", "Microsoft"),
        new("\\Microsoft\\EdgeUpdate\\MicrosoftEdgeUpdateTaskMachineUA", "Edge Update UA", "Microsoft"),
        new("\\GoogleUpdateTaskMachineCore", "Google Update Core", "Google"),
        new("\\GoogleUpdateTaskMachineUA", "Google Update UA", "Google"),
        new("\\Adobe Acrobat Update Task", "Adobe Acrobat Update", "Adobe"),
        new("\\Adobe Flash Player Updater", "Adobe Flash Updater", "Adobe"),
        new("\\Microsoft\\TeamsMachineInstaller", "Teams Machine Installer", "Microsoft"),
        new("\\Microsoft\\Windows\\OneDrive\\Standalone Update Task", "OneDrive Update", "Microsoft"),
        new("\\Mozilla\\Firefox Default Browser Agent", "Firefox Default Browser Agent", "Mozilla"),
        new("\\Autodesk\\Autodesk Desktop App\\Check for Updates", "Autodesk Desktop App Update Check", "Autodesk"),
        new("\\Autodesk\\Genuine Service\\GenuineService", "Autodesk Genuine Service", "Autodesk"),
        new("\\Zoom\\ZoomUpdateTask", "Zoom Update", "Zoom"),
        new("\\Citrix\\CWAUpdater", "Citrix Workspace App Update", "Citrix"),
    };

    /// <summary>Software die im Image oft unnötige Updates/Hintergrund-Traffic verursacht.</summary>
    public static readonly IReadOnlyList<KnownRunKey> RunKeys = new KnownRunKey[]
    {
        new("MicrosoftEdgeAutoLaunch", "Edge Auto Launch", "Microsoft", RiskLevel.Low),
        new("OneDrive", "OneDrive", "Microsoft", RiskLevel.Medium, Note: "Schreibt massiv in Write Cache"),
        new("Teams", "Microsoft Teams", "Microsoft", RiskLevel.Medium),
        new("GoogleDriveFS", "Google Drive", "Google", RiskLevel.Medium),
        new("Dropbox", "Dropbox", "Dropbox", RiskLevel.Medium),
        new("Zoom", "Zoom", "Zoom", RiskLevel.Low),
        new("Discord", "Discord", "Discord", RiskLevel.Low),
        new("Slack", "Slack", "Salesforce", RiskLevel.Low),
    };

    /// <summary>Substring-Muster (lowercase) die einen Updater in DisplayName/Description/Publisher
    /// erkennen.</summary>
    public static readonly IReadOnlyList<string> UpdaterPatterns = new[]
    {
        "update", "updater", "autoupdate", "auto update",
        "upgrade", "maintenance", "install", "setup",
        "patch", "download", "delivery", "orchestrat",
        "genuine", "license check", "sync",
    };

    /// <summary>Vertraute Publisher — konservative Stichworte (kein Vollmatch nötig —
    /// "Microsoft Corporation" reicht für "Microsoft").</summary>
    public static readonly IReadOnlyList<string> KnownPublishers = new[]
    {
        "Microsoft", "Google", "Adobe", "Mozilla", "Autodesk",
        "Zoom", "Cisco", "Dropbox", "Slack", "Salesforce",
        "Citrix", "VMware", "SAP", "Oracle",
    };
}
