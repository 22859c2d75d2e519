using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Serilog;

namespace WelvaTo.Core.EVBENOR;

/// <summary>
/// Hilfs-Klasse für Hostname-Auflösung.
/// </summary>
public static class HostnameResolver
{
    /// <summary>
    /// Gibt die DNS-Kurzform zurück — der FQDN bis zum ersten Punkt.
    /// Bei Einzel-Label-Strings unverändert.
    /// </summary>
    public static string GetShortName(string fqdnOrShort)
    {
        // Null, empty or whitespace input is returned unchanged, so null stays null.
        if (string.IsNullOrWhiteSpace(fqdnOrShort)) return fqdnOrShort;
        var dotIndex = fqdnOrShort.IndexOf('.');
        // Only the first label is kept: "srv01.corp.local" gives "srv01".
        return dotIndex < 0 ? fqdnOrShort : fqdnOrShort.Substring(0, dotIndex);
    }

    /// <summary>Kann DNS den Namen auflösen?</summary>
    public static bool CanResolve(string hostname)
    {
        if (string.IsNullOrWhiteSpace(hostname)) return false;
        // Any DNS error counts as not resolvable, so this never throws.
        try { return Dns.GetHostAddresses(hostname).Length > 0; }
        catch { return false; }
    }

    /// <summary>
    /// Wählt den DNS-seitig besten Hostnamen: Kurzname zuerst (wenn <see cref="CanResolve"/>),
    /// sonst der FQDN. IP-Adressen werden unverändert zurückgegeben.
    /// Hintergrund: bei Servern mit mehreren Netzwerkkarten liefert die Auflösung des
    /// Kurznamens eher die Management-Adresse.
    /// </summary>
    public static string ResolveBestName(string fqdnOrShort)
    {
        if (string.IsNullOrWhiteSpace(fqdnOrShort)) return fqdnOrShort;

        // Wenn es eine IP ist, direkt zurückgeben — kein Resolution-Bedarf.
        if (IPAddress.TryParse(fqdnOrShort, out _)) return fqdnOrShort;

        var shortName = GetShortName(fqdnOrShort);
        // A single-label name needs no DNS lookup and is returned as given.
        if (string.Equals(shortName, fqdnOrShort, StringComparison.OrdinalIgnoreCase))
            return fqdnOrShort;  // Haben eh Kurzname

        // This costs one DNS query per call, because nothing here caches the answer.
        if (CanResolve(shortName))
        {
            Log.Debug("HostnameResolver: short name {Short} resolvable, using it instead of FQDN {Fqdn} (multi-NIC case)", shortName, fqdnOrShort);
            return shortName;
        }
        Log.Debug("HostnameResolver: short name {Short} not resolvable, falling back to FQDN {Fqdn}", shortName, fqdnOrShort);
        return fqdnOrShort;
    }

    /// <summary>
    /// Erste IPv4 der DNS-Auflösung. IPv4-Literale werden direkt zurückgegeben.
    /// Liefert null, wenn keine IPv4 gefunden wird. Wirft nicht.
    /// </summary>
    public static string? ResolveIPv4(string hostOrFqdn)
    {
        if (string.IsNullOrWhiteSpace(hostOrFqdn)) return null;
        // Only an IPv4 literal skips DNS. An IPv6 literal still goes through the lookup and can
        // come back null.
        if (IPAddress.TryParse(hostOrFqdn, out var literal)
            && literal.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            return hostOrFqdn;    // IPv4-Literal, DNS-Aufwand unnötig
        try
        {
            // The order DNS returns is kept, so "first" means the first IPv4 in that list.
            return PickIPv4(Dns.GetHostAddresses(hostOrFqdn));
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug("ResolveIPv4 {Host} Exception: {Msg}", hostOrFqdn, ex.Message);
            return null;
        }
    }

    /// <summary>Reine Auswahl: erste InterNetwork-Adresse in der System-Reihenfolge (testbar).</summary>
    internal static string? PickIPv4(IEnumerable<System.Net.IPAddress> addresses)
        => addresses.FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.ToString();
}
