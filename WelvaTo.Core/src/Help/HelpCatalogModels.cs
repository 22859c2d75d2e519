using System.Collections.Concurrent;
using WelvaTo.Core.Security;

namespace WelvaTo.Core.Help;

/// <summary>
/// Art der Action eines Eintrags im Hilfe-Katalog.
/// </summary>
public enum HelpActionKind
{
    /// <summary>
    /// Only Info carries no UI action; the other kinds each stand for a button or a jump in the
    /// help view.
    /// </summary>
    Info,                // reiner Hinweis, keine UI-Action
    CopyCommand,          // Button "PowerShell kopieren"
    Navigate,             // z.B. Einstellungen öffnen
    Apply,                // "Auto-reparieren"-Button
}

public enum HelpTopic
{
    /// <summary>
    /// None is the default value, so an uninitialised topic means no help entry.
    /// </summary>
    None,
    // WinRM
    WinRmPortClosed,
    WinRmNotConfigured,
    WinRmAccessDenied,
    // SMB
    SmbBlocked,
    // Credentials
    CredentialsMissing,
    // DNS
    DnsUnresolved,
    // Feedback (8745)
    Port8745NoComm,
    /// <summary>
    /// These topics split feedback trouble on port 8745 by cause, so each can get its own help
    /// text.
    /// </summary>
    FeedbackListenerFailed,
    FeedbackPortRejected,
    FeedbackPortDeferred,
    // Active session
    ActiveSessionConsole,
    ActiveSessionRdp,
    // Store, Sync, Skripte, Sonstiges
    StoreConnectionFailed,
    StoreNotWritable,
    StoreNotProvidedByHost,
    StoreLowSpace,
    ScheduledTaskFailed,
    /// <summary>
    /// The store topics set connection, write access, host provision and free space apart, so a
    /// single symptom does not hide its cause.
    /// </summary>
    TargetUnreachableAfterReboot,
    ImagingTimeout,
    SyncTargetWinRm,
    SyncTargetSmbBlocked,
    BatchLogonMissing,
    CustomScriptFailed,
    CustomScriptMtFailed,
    DefenderRealtimeActive,
    EvbenorUnavailable,
    EmailNotConfigured,
    MasterTargetStaticIp,
    RebootNotPerformed,
    RdpSessionTimeLimit,
    SecureBootCertsMissing,
    SecureBootKekMissing,
    CommunityFeedUnreachable,
}

public enum SettingsTab
{
    /// <summary>
    /// Each member names one tab of the settings view; adding one needs a matching tab.
    /// </summary>
    VDiskImaging,
    AI,
    Notifications,
    Proxy,
    Security,
}
