using System.Net;
using System.Net.Sockets;

namespace WelvaTo.Core.EVBENOR;

/// <summary>Adressen für die RemoteAddress der SMB-Regel: nur nutzbare IPv4-Unicast-Adressen.</summary>
public static class RemoteAddressFilter
{
    /// <summary>
    /// Behält IPv4-Adressen außer 0.0.0.0, Loopback (127/8), Link-Local (169.254/16), Multicast und
    /// Broadcast; IPv6 und Unlesbares fallen weg. Sortiert, ohne Doppelte.
    /// </summary>
    public static List<string> Filter(HashSet<string> addresses)
    {
        var result = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var a in addresses)
        {
            if (!IPAddress.TryParse(a?.Trim(), out var ip) || ip.AddressFamily != AddressFamily.InterNetwork) continue;
            var b = ip.GetAddressBytes();
            if (b[0] == 0 || b[0] == 127 || (b[0] == 169 && b[1] == 254) || b[0] >= 224) continue;
            result.Add(ip.ToString());
        }
        return result.ToList();
    }

    /// <summary>PowerShell-Array-Literal, z.B. @('10.0.0.1','10.0.0.2').</summary>
    public static string BuildPowerShellArray(List<string> addresses)
        => "@(" + string.Join(",", addresses.Select(a => "'" + a.Replace("'", "''") + "'")) + ")";
}
