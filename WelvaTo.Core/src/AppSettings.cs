using System.Text.Json.Serialization;
using WelvaTo.Core.AI;
using WelvaTo.Core.Notifications;

namespace WelvaTo.Core;

/// <summary>
/// Proxy fuer ausgehende HTTP-Verbindungen (KI, Webhooks, Mail-Test).
/// </summary>
public class ProxyConfig
{
    public ProxyMode Mode { get; set; }
    public string Url { get; set; } = "";
    public string BypassList { get; set; } = "";
    public ProxyAuthMode AuthMode { get; set; }
    public string User { get; set; } = "";
    public string Password { get; set; } = "";
}

/// <summary>
/// Anwendungseinstellungen, gespeichert von <see cref="SettingsManager"/> als JSON mit den
/// Eigenschaftsnamen als Schluessel.
/// </summary>
public class AppSettings
{
    /// <summary>"de" or "en"; empty means autodetect at the next start.</summary>
    public string Language { get; set; } = "";
    /// <summary>Read raw from the file at startup to switch on the debug log sink.</summary>
    public bool MelnoNia_Debug_Log { get; set; }
    public bool MelnoNia_Agent_Debug_Log { get; set; }
    public bool seal_unseal_Debug { get; set; }

    public AIProviderConfig AI { get; set; } = new();
    public ProxyConfig Proxy { get; set; } = new();
    public NotificationConfig Notifications { get; set; } = new();

    public bool CacheEnabled { get; set; } = true;
    public bool UseIcmp { get; set; }
    public bool ShowWelcomeDialog { get; set; } = true;
    public bool NewsAndUpdatesEnabled { get; set; }
    public List<string> DismissedHelpHints { get; set; } = new();

    // Imaging account (stage 2) and optional store account (stage 1).
    public string ImagingUser { get; set; } = "";
    public string ImagingPassword { get; set; } = "";
    public string EvbenorStoreUser { get; set; } = "";
    public string EvbenorStorePassword { get; set; } = "";
    public bool ShowEvbenorServerCredentials { get; set; }

    /// <summary>Targets remembered on the imaging page, with their store and order.</summary>
    public List<SavedTarget>? SavedTargets { get; set; } = new();
    public string? FallbackStoreName { get; set; }
    public int FeedbackListenerPort { get; set; } = 8745;
    public SmbFirewallRuleMode SmbFirewallRule { get; set; } = SmbFirewallRuleMode.Disabled;
    public bool ActiveEvbenorOnly { get; set; }
    public bool AutoImportToEvbenor { get; set; } = true;

    public int NetworkSpeedGbps { get; set; } = 10;
    public bool ReplicaVerify { get; set; }
    public bool DoReboot { get; set; }
    public int RebootTimeSec { get; set; } = 120;
    public int RebootReadinessTimeoutSec { get; set; } = 600;
    public bool DisableMachinePasswordChange { get; set; }
    public bool DisableRdsFairShare { get; set; }
    public bool SetSanPolicyOnlineAll { get; set; }
    public bool ParallelLoadWarning { get; set; }
    public bool ForceLogoffSessions { get; set; }
    public bool FixSecureBootCertificates { get; set; }

    public string SealingScriptPath { get; set; } = "";
    public string PostSealingScriptPath { get; set; } = "";
    public int ScriptTimeoutSeconds { get; set; } = 90;
    public bool SealingHygieneClearDnsRegisteredAdapters { get; set; }
    public bool SealingHygieneClearDhcpCache { get; set; }
    /// <summary>';'-separated control sets the agent cleans, e.g. "ControlSet001;ControlSet002".</summary>
    public string SealingHygieneControlSets { get; set; } = "CurrentControlSet";

    public string ImagingToolPath { get; set; } = @"C:\Program Files\Citrix\Provisioning Services\ImagingWizard.exe";
    public int ImagingNicWarnMbps { get; set; }
    public string ImagingTargetSubnet { get; set; } = "";
    public int RepStatusPollIntervalSeconds { get; set; } = 10;
    public int RepStatusTimeoutMinutes { get; set; } = 30;

    public bool SetWriteCacheType { get; set; }
    /// <summary>Combo index 0 (async I/O) is the default; only index 1 clears it.</summary>
    public bool WriteCacheAsyncIo { get; set; } = true;
    public int WriteCacheSize { get; set; } = 4096;

    /// <summary>Write cache type handed to the import: RAM cache with overflow on disk, with or without asynchronous I/O.</summary>
    [JsonIgnore]
    public int EffectiveWriteCacheType => WriteCacheAsyncIo ? 12 : 9;

    /// <summary>Store account when one is set (T1), otherwise the imaging account (T2).</summary>
    public (string User, string Password) GetStoreCredentials()
        => string.IsNullOrWhiteSpace(EvbenorStoreUser)
            ? (ImagingUser, ImagingPassword)
            : (EvbenorStoreUser, EvbenorStorePassword);
}
