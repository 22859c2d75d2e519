namespace WelvaTo.Core.IO;

using System.Runtime.InteropServices;
using Serilog;

// WinAPI WNetAddConnection2 for SMB share authentication.
//
// Binds the configured credentials to the share root so that subsequent
// file access to the UNC path uses them. Disposing cancels the connection.
public sealed class SmbConnection : IDisposable
{
    private static readonly INativeSmb _win32Default = new Win32Smb();
    private readonly string _uncRoot;
    private readonly INativeSmb _native;
    private bool _connected;

    private const int ERROR_ACCESS_DENIED = 5;
    private const int ERROR_SESSION_CREDENTIAL_CONFLICT = 1219;

    private SmbConnection(string uncRoot, INativeSmb native)
    {
        _uncRoot = uncRoot;
        _native = native;
        _connected = true;
    }

    // Connect to the UNC share with the configured user.
    //
    // Only uncPath = \\host\share is valid - if only the host is specified,
    // WNetAddConnection2 returns RC=67 (network name not found).
    // We extract the share root from the UNC path and connect to that.
    public static SmbConnection? TryConnect(string uncPath, string user, string password, out string error, string domain = "", INativeSmb? native = null)
    {
        error = "";
        var n = native ?? _win32Default;
        // A path that is not a UNC path returns null with an empty error, so callers can treat it
        // as "no share to connect" rather than a failure.
        if (string.IsNullOrWhiteSpace(uncPath) || !uncPath.TrimStart().StartsWith(@"\\"))
        {
            return null; // nothing to do, not an error
        }
        // Missing user or password also returns null with an empty error; the process identity is
        // left to handle the access.
        if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password))
        {
            return null; // not configured
        }

        var uncRoot = ExtractUncRoot(uncPath);
        var host = ExtractHost(uncRoot);
        var wnetUser = BuildWNetUser(domain, user);

        // An IPC$ session on the host may be holding an SMB session with
        // different credentials - disconnect it first, otherwise
        // WNetAddConnection2 returns RC=1219 (multiple connections with one server).
        var ipcRoot = $@"\\{host}\IPC$";
        // The IPC$ cancel result is ignored, since there may be no such session at all.
        n.Cancel(ipcRoot, force: true);

        Log.Debug("SmbConnection: Connect Root={Root} User={User} PWLen={PWLen} UserLen={UserLen}",
            uncRoot, wnetUser, password.Length, wnetUser.Length);

        var rc = n.Connect(uncRoot, password, wnetUser);
        // Only one retry is made after a second IPC$ cancel; a repeated conflict is reported with
        // manual cleanup guidance instead of looping.
        if (rc == ERROR_SESSION_CREDENTIAL_CONFLICT)
        {
            Log.Debug("SmbConnection: session conflict with {Host}, disconnecting and retrying", host);
            n.Cancel(ipcRoot, force: true);
            rc = n.Connect(uncRoot, password, wnetUser);
            if (rc == ERROR_SESSION_CREDENTIAL_CONFLICT)
            {
                error = $"Session-Konflikt zu {host}: Bestehende SMB-Session mit anderen Credentials konnte nicht getrennt werden. "
                    + $"Bitte manuell 'net use /delete' fuer {ipcRoot} ausfuehren.";
                return null;
            }
        }

        if (rc != 0)
        {
            // IsTransientConnectError parses this exact "WNetAddConnection2 RC=" prefix, so the
            // format must stay in step with it.
            error = $"WNetAddConnection2 RC={rc} Remote={uncRoot} User={wnetUser} PW-nicht-leer={(password.Length > 0)} PWLen={password.Length} ({new System.ComponentModel.Win32Exception(rc).Message})";
            return null;
        }

        // The instance is created only after a successful connect, so _connected starts true and
        // Dispose has something to cancel.
        return new SmbConnection(uncRoot, n);
    }

    public void Dispose()
    {
        // Dispose can be called more than once; only the first call cancels the connection.
        if (!_connected) return;
        _connected = false;
        // Errors from the cancel are swallowed so disposal never throws.
        try { _native.Cancel(_uncRoot, force: true); } catch { /* best effort */ }
    }

    // Win32 error codes that plausibly indicate a temporary SMB hiccup
    // (server reboot, transient network loss) rather than a permanent
    // credential problem. RC=5 is intentionally NOT transient — it means
    // access denied, which won't go away on retry.
    public static bool IsTransientConnectError(string? error)
    {
        // A null error or a message without the prefix counts as not transient.
        var i = error?.IndexOf("WNetAddConnection2 RC=", StringComparison.Ordinal) ?? -1;
        if (i < 0) return false;
        var start = i + "WNetAddConnection2 RC=".Length;
        var end = start;
        while (end < error!.Length && char.IsDigit(error[end])) end++;
        // A prefix with no following digits, or a digit run too long for int, also counts as not
        // transient.
        if (end == start || !int.TryParse(error[start..end], out var rc)) return false;

        return rc is
            51   // NetworkBusy
            or 53   // NetworkPathNotFound
            or 64   // NetworkNameDeleted
            or 67   // NetworkNameNotFound
            or 121  // SemaphoreTimeout
            or 1203 // NoNetworkOrBadProvider
            or 1231 // NetworkingUnavailable
            or 1232;// WorkstationNotStarted
    }

    // Windows' WNetAddConnection2 treats any username without an explicit
    // DOMAIN\user or user@domain prefix as a local account on the target
    // host. When a domain is configured we promote the raw username into
    // the UPN or down-level-logon-name format respectively, e.g. a bare
    // "svc_evbenor" with domain "ad.example.lan" becomes "svc_evbenor@ad.example.lan".
    public static string BuildWNetUser(string? domain, string username)
    {
        // An already qualified name is passed through unchanged, even when a domain is configured.
        if (username.Contains('@') || username.Contains('\\'))
        {
            return username;
        }
        if (string.IsNullOrEmpty(domain))
        {
            Log.Warning("SmbConnection: ImagingUser '{User}' has no domain prefix and no domain configured. " +
                "WNetAddConnection2 treats this as a local account on the target host and returns RC=5.", username);
            return username;
        }
        // DNS domain ("example.local") → UPN; NetBIOS-style ("EXAMPLE") → DOWNLEVEL.
        return domain.Contains('.') ? $"{username}@{domain}" : $"{domain}\\{username}";
    }

    // Extracts the UNC root from a possibly longer path:
    // \\host\share[\subdir...] -> \\host\share
    public static string ExtractUncRoot(string uncPath)
    {
        if (string.IsNullOrEmpty(uncPath)) return uncPath;
        // Any number of leading backslashes is accepted; the result always has exactly two.
        var trimmed = uncPath.TrimStart('\\');
        var slash = trimmed.IndexOf('\\');
        if (slash < 0) return uncPath; // only host, nothing to do
        var shareEnd = trimmed.IndexOf('\\', slash + 1);
        // With no third backslash the whole trimmed string is already host\share, e.g.
        // \\srv\img\sub gives \\srv\img.
        var share = shareEnd < 0 ? trimmed : trimmed[..shareEnd];
        return @"\\" + share;
    }

    public static string ExtractHost(string uncRoot)
    {
        var trimmed = uncRoot.TrimStart('\\');
        var slash = trimmed.IndexOf('\\');
        // A root with no share part gives the whole trimmed string as the host.
        return slash < 0 ? trimmed : trimmed[..slash];
    }

    private sealed class Win32Smb : INativeSmb
    {
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(ref NETRESOURCE lpNetResource, string? lpPassword, string? lpUserName, int dwFlags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string lpName, int dwFlags, bool fForce);

        private const int RESOURCETYPE_DISK = 0x00000001;
        private const int CONNECT_TEMPORARY = 0x00000004;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NETRESOURCE
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string? lpLocalName;
            public string? lpRemoteName;
            public string? lpComment;
            public string? lpProvider;
        }

        public int Connect(string uncRoot, string password, string user)
        {
            var resource = new NETRESOURCE
            {
                dwType = RESOURCETYPE_DISK,
                lpRemoteName = uncRoot
            };
            // CONNECT_TEMPORARY keeps the connection out of the persistent user profile.
            return WNetAddConnection2(ref resource, password, user, CONNECT_TEMPORARY);
        }

        public int Cancel(string uncPath, bool force) => WNetCancelConnection2(uncPath, 0, force);
    }
}
