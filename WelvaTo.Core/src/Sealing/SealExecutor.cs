namespace WelvaTo.Core.Sealing;

/// <summary>
/// Lists four kinds of updater: service, scheduled task, registry run key and startup folder.
/// </summary>
public enum UpdaterType
{
    Service,
    ScheduledTask,
    RegistryRunKey,
    StartupFolder
}

/// <summary>
/// Risk-Level jedes vDisk-Finding/Anti-Pattern.
/// </summary>
public enum RiskLevel
{
    Low,
    Medium,
    High
}
