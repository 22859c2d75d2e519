/*
 * Maps a port number to a label for the service known to reserve it, or null if none.
 */
namespace WelvaTo.Core.Diagnostics;

public static class PortGuard
{
    /// <summary>
    /// E.g. 6900 falls in the first range and gives its streaming label; 8080 matches nothing and
    /// yields null.
    /// </summary>
    public static string? ReservedReason(int port) => port switch
    {
        >= 6890 and <= 6930 => "Citrix EVBENOR Streaming",
        >= 54321 and <= 54323 => "Citrix EVBENOR SOAP",
        67 or 68 or 4011 => "PXE/DHCP",
        69 => "TFTP",
        135 => "Windows RPC",
        139 or 445 => "Windows SMB",
        1433 or 1434 => "Microsoft SQL Server",
        3389 => "Windows RDP",
        5985 or 5986 => "Windows WinRM",
        _ => null
    };
}
