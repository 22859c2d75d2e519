/*
 * Wraps the mpr.dll network-connection API. Connect attaches a UNC share with explicit credentials
 * as a temporary disk connection, and Cancel drops it forcibly. ExtractUncRoot trims a full path
 * down to the \\server\share part that Connect expects.
 */
using System.Runtime.InteropServices;

namespace MelnoNia.Agent;

/// <summary>
/// Stellt SMB-Verbindungen via WNetAddConnection2 mit expliziten Zugangsdaten her.
/// </summary>
internal static class AgentSmb
{
    private const int RESOURCETYPE_DISK = 1;
    private const int CONNECT_TEMPORARY  = 4;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NETRESOURCE
    {
        public int    dwScope;
        public int    dwType;
        public int    dwDisplayType;
        public int    dwUsage;
        public string lpLocalName;
        public string lpRemoteName;
        public string lpComment;
        public string lpProvider;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2(
        ref NETRESOURCE lpNetResource, string lpPassword, string lpUserName, int dwFlags);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetCancelConnection2(string lpName, int dwFlags, bool fForce);

    /// <summary>
    /// Verbindet \\server\share (Wurzel des UNC-Pfads) mit explizitem User/Pass.
    /// </summary>
    public static int Connect(string uncRoot, string password, string user)
    {
        // Only the type and remote name are set, and the local name stays null, so no drive letter
        // is mapped and the share is reached by its UNC path.
        var nr = new NETRESOURCE
        {
            dwType       = RESOURCETYPE_DISK,
            lpRemoteName = uncRoot
        };
        // The Win32 result code is returned unchanged; zero means success, so callers must check
        // it.
        return WNetAddConnection2(ref nr, password, user, CONNECT_TEMPORARY);
    }

    public static void Cancel(string uncPath)
    {
        // The force flag true drops the connection even with open files, and any exception is
        // swallowed so cleanup never throws.
        try { WNetCancelConnection2(uncPath, 0, true); }
        catch { }
    }

    /// <summary>Extrahiert \\server\share aus einem vollen UNC-Pfad.</summary>
    public static string ExtractUncRoot(string path)
    {
        if (!path.StartsWith(@"\\")) return path;
        // Example: \\srv\share\dir gives slash1 at index 5 and slash2 at 11, so the result is
        // \\srv\share; a path with no third backslash, like \\srv\share, is returned as is.
        int slash1 = path.IndexOf('\\', 2);
        if (slash1 < 0) return path;
        int slash2 = path.IndexOf('\\', slash1 + 1);
        return slash2 >= 0 ? path[..slash2] : path;
    }
}
