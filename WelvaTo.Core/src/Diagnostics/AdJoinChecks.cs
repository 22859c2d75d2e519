using WelvaTo.Core.EVBENOR;
using WelvaTo.Core.Help;

namespace WelvaTo.Core.Diagnostics;

/// <summary>Wie ein nicht erreichbares Target in der Farm geführt wird.</summary>
public enum EvbenorNotOnlineKind
{
    /// <summary>Das Target streamt gerade aktiv von EVBENOR.</summary>
    ActiveVersion,
    /// <summary>Das Target ist (nur) als EVBENOR-Target bekannt.</summary>
    EvbenorTarget,
}

/// <summary>Hilfethema für ein Target, das nicht online ist.</summary>
public static class AdJoinChecks
{
    /// <summary>
    /// Nicht per DNS auflösbar: DnsUnresolved. Streamt es aktiv, antwortet aber nicht: WinRM-Port zu.
    /// Sonst ist das Target aus: nicht erreichbar.
    /// </summary>
    public static HelpTopic TopicIfNotOnline(string fqdn, EvbenorNotOnlineKind kind)
    {
        if (!HostnameResolver.CanResolve(fqdn)) return HelpTopic.DnsUnresolved;
        return kind == EvbenorNotOnlineKind.ActiveVersion ? HelpTopic.WinRmPortClosed : HelpTopic.TargetUnreachableAfterReboot;
    }
}
