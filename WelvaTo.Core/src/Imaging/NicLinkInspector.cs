using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace WelvaTo.Core.Imaging;

/// <summary>Link-Geschwindigkeit der lokalen Netzwerkkarten, über die das Imaging läuft.</summary>
public static class NicLinkInspector
{
    /// <summary>
    /// Kleinste Link-Geschwindigkeit (Mbit/s) der aktiven Karten mit einer IPv4-Adresse im Subnetz
    /// (CIDR, z.B. "10.1.0.0/16"; leer = alle aktiven Karten außer Loopback). 0, wenn keine passt.
    /// </summary>
    public static double MinLinkSpeedMbps(string subnet)
    {
        double min = 0;
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            try
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback || nic.Speed <= 0)
                    continue;
                bool match = nic.GetIPProperties().UnicastAddresses
                    .Any(u => u.Address.AddressFamily == AddressFamily.InterNetwork && InSubnet(u.Address, subnet));
                if (!match) continue;
                double mbps = nic.Speed / 1_000_000.0;
                if (min == 0 || mbps < min) min = mbps;
            }
            catch (NetworkInformationException) { }
        }
        return min;
    }

    /// <summary>Liegt die IPv4-Adresse im CIDR-Subnetz? Leeres oder unlesbares Subnetz passt immer.</summary>
    public static bool InSubnet(IPAddress address, string? subnet)
    {
        if (string.IsNullOrWhiteSpace(subnet)) return true;
        var parts = subnet.Trim().Split('/');
        if (!IPAddress.TryParse(parts[0], out var net) || net.AddressFamily != AddressFamily.InterNetwork) return true;
        int bits = parts.Length > 1 && int.TryParse(parts[1], out var b) ? Math.Clamp(b, 0, 32) : 32;
        uint mask = bits == 0 ? 0 : uint.MaxValue << (32 - bits);
        return (ToUInt(address) & mask) == (ToUInt(net) & mask);
    }

    private static uint ToUInt(IPAddress ip)
    {
        var b = ip.GetAddressBytes();
        return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
    }
}
