using Microsoft.Win32;

namespace WelvaTo.Core.Diagnostics;

/// <summary>
/// Effektives RDP-Session-Limit aus der Registry, aufgelöst über die
/// Policy-Schicht und den Listener
/// (SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp).
/// </summary>
public sealed class RdpSessionLimitResult
{
    /// <summary>
    /// True when a disconnect limit is set or an idle limit is actually enforced.
    /// </summary>
    public bool LimitActive { get; init; }
    public int DisconnectLimitMin { get; init; }
    public int IdleLimitMin { get; init; }

    /// <summary>True, wenn der Idle-Timer Sessions beendet.</summary>
    public bool IdleEndsSession { get; init; }

    /// <summary>True, wenn der Disconnect-Wert aus der Policy-Schicht kommt
    /// (statt vom Listener).</summary>
    public bool DisconnectFromPolicy { get; init; }

    /// <summary>True, wenn der Idle-Wert aus der Policy-Schicht kommt.</summary>
    public bool IdleFromPolicy { get; init; }
}

public static class RdpSessionLimitCheck
{
    public const string PolicyKeyPath =
        @"SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services";

    public const string ListenerKeyPath =
        @"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp";

    /// <summary>Liest beide Schichten aus der Registry und wertet per
    /// <see cref="Evaluate"/> aus.</summary>
    public static RdpSessionLimitResult ReadEffective()
    {
        // A missing key or value yields null, which Evaluate treats as not set rather than zero.
        int? Read(string keyPath, string name)
        {
            using var key = Registry.LocalMachine.OpenSubKey(keyPath);
            return Normalize(key?.GetValue(name));
        }

        return Evaluate(
            policyDisconnectMs: Read(PolicyKeyPath, "MaxDisconnectionTime"),
            policyIdleMs: Read(PolicyKeyPath, "MaxIdleTime"),
            policyResetBroken: Read(PolicyKeyPath, "fResetBroken"),
            listenerDisconnectMs: Read(ListenerKeyPath, "MaxDisconnectionTime"),
            listenerIdleMs: Read(ListenerKeyPath, "MaxIdleTime"),
            listenerResetBroken: Read(ListenerKeyPath, "fResetBroken"),
            inheritDisconnect: Read(ListenerKeyPath, "fInheritMaxDisconnectionTime"),
            inheritIdle: Read(ListenerKeyPath, "fInheritMaxIdleTime"),
            inheritReset: Read(ListenerKeyPath, "fInheritResetBroken"));
    }

    /// <summary>
    /// Pure Matrix [Policy, Listener] -> effektives Limit.
    ///
    /// Ist ein Wert in der Policy-Schicht gesetzt, zählt er. Sonst greift das
    /// Listener-Inherit-Flag (fInheritMaxDisconnectionTime /
    /// fInheritMaxIdleTime / fInheritResetBroken, nicht gesetzt = 1):
    /// Inherit=0 -> der Listener-Wert zählt (nicht gesetzt = 0), sonst
    /// -> 0 (= kein Limit). Die drei effektiven Werte werden je einzeln
    /// aufgelöst.
    ///
    /// Idle wird nur erzwungen bei (effektivem) Idle-Limit > 0 und
    /// (effektivem) fResetBroken != 0.
    /// </summary>
    public static RdpSessionLimitResult Evaluate(
        int? policyDisconnectMs, int? policyIdleMs, int? policyResetBroken,
        int? listenerDisconnectMs, int? listenerIdleMs, int? listenerResetBroken,
        int? inheritDisconnect, int? inheritIdle, int? inheritReset)
    {
        // Fehlt der Wert in der Policy-Schicht, entscheidet das Inherit-Flag:
        // 0 -> der Listener-Wert zählt, sonst 0 (= kein Limit).
        int disconnectMs = policyDisconnectMs ?? ((inheritDisconnect ?? 1) == 0
            ? listenerDisconnectMs ?? 0 : 0);

        // Same fallback as disconnect: a missing inherit flag counts as 1, so the listener value
        // is ignored unless inherit is explicitly 0.
        int idleMs = policyIdleMs ?? ((inheritIdle ?? 1) == 0
            ? listenerIdleMs ?? 0 : 0);

        // Any nonzero effective fResetBroken counts as true; a missing value at every layer
        // resolves to 0, so idle is not enforced.
        bool resetBroken = (policyResetBroken ?? ((inheritReset ?? 1) == 0
            ? listenerResetBroken ?? 0 : 0)) != 0;

        // An idle limit without fResetBroken is not counted as active, so it sets neither
        // LimitActive nor IdleLimitMin.
        bool idleEnforced = idleMs > 0 && resetBroken;

        // Minutes round down but never below 1 for a positive limit, e.g. 30000 ms gives 1, 150000
        // ms gives 2.
        return new RdpSessionLimitResult
        {
            LimitActive = disconnectMs > 0 || idleEnforced,
            DisconnectLimitMin = disconnectMs > 0 ? Math.Max(1, disconnectMs / 60000) : 0,
            IdleLimitMin = idleEnforced ? Math.Max(1, idleMs / 60000) : 0,
            IdleEndsSession = idleEnforced,
            DisconnectFromPolicy = disconnectMs > 0 && policyDisconnectMs is > 0,
            IdleFromPolicy = idleEnforced && policyIdleMs is > 0
        };
    }

    /// <summary>
    /// Normalisiert einen Registry-Rohwert zu Millisekunden: negative DWORDs
    /// (Rohwerte über int.MaxValue) werden auf int.MaxValue begrenzt, negative
    /// QWORDs und nicht lesbare Werte gelten als nicht gesetzt.
    /// </summary>
    internal static int? Normalize(object? value) => value switch
    {
        int i => i < 0 ? int.MaxValue : i,
        uint u => (int)Math.Min(u, int.MaxValue),
        long l => l < 0 ? null : (int)Math.Min(l, int.MaxValue),
        string s when int.TryParse(s.Trim(), out var n) && n >= 0 => n,
        _ => null
    };

    /// <summary>Setzt Disconnect- und Idle-Limit in der Policy-Schicht auf 0
    /// (= kein Limit). Braucht Schreibrechte auf HKLM.</summary>
    public static void ApplyNeverEnd()
    {
        // CreateSubKey opens the key if it exists; the policy layer wins over the listener, so
        // zeros here switch both limits off regardless of listener settings.
        using var key = Registry.LocalMachine.CreateSubKey(PolicyKeyPath)!;
        key.SetValue("MaxDisconnectionTime", 0, RegistryValueKind.DWord);
        key.SetValue("MaxIdleTime", 0, RegistryValueKind.DWord);
    }
}
