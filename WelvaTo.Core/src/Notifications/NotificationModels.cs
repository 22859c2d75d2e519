namespace WelvaTo.Core.Notifications;

/// <summary>
/// E-Mail-Format auswählbar (Multipart oder PlainTextOnly)
/// </summary>
public enum EmailFormat
{
    /// <summary>
    /// Multipart is the default value, so an unset format sends both parts.
    /// </summary>
    Multipart,
    PlainTextOnly
}

/// <summary>
/// Generische Benachrichtigungs-Events.
/// </summary>
public enum NotificationEvent
{
    /// <summary>
    /// Success and failure are separate events per operation, so each can be switched on alone.
    /// </summary>
    ImagingSuccess,
    ImagingFailure,
    SyncSuccess,
    SyncFailure,
    CleanupComplete,
    TrialLimitLow,
    LicenseExpiringSoon,
    ToolboxReport
}
