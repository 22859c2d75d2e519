/*
 * Opens an SMB connection to the share with the given credentials, then asks Windows for the
 * share's total bytes and the bytes available to the caller. Every failure returns (-1, -1): on a
 * non-Windows system, when the connection reports an error, when the API call fails, or when an
 * exception is thrown. All but the platform check are logged at debug level.
 */
using System.Runtime.InteropServices;
using Serilog;
using WelvaTo.Core.IO;

namespace WelvaTo.Core.Storage;

/// <summary>
/// Gesamt- und freier Platz einer NAS-Freigabe (UNC), angemeldet mit den Imaging-Zugangsdaten.
/// -1 steht fuer unbekannt.
/// </summary>
public static class NasCapacityProber
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetDiskFreeSpaceEx(string lpDirectoryName,
        out ulong lpFreeBytesAvailable, out ulong lpTotalNumberOfBytes, out ulong lpTotalNumberOfFreeBytes);

    public static (long Total, long Free) GetCapacity(string uncPath, string user, string password)
    {
        if (!OperatingSystem.IsWindows()) return (-1, -1);
        try
        {
            // Without user or password no connection is made and the process identity is used.
            using var conn = SmbConnection.TryConnect(uncPath, user, password, out var error);
            // Only a reported error stops the query; a null connection with an empty error message
            // goes on to the size lookup.
            if (conn == null && error.Length > 0)
            {
                Log.Debug("NasCapacityProber: {Path} connect failed: {Err}", uncPath, error);
                return (-1, -1);
            }
            // GetDiskFreeSpaceEx expects a directory with a trailing backslash for UNC paths, so
            // \\nas\images becomes \\nas\images\ while \\nas\images\ stays as it is.
            var dir = uncPath.EndsWith('\\') ? uncPath : uncPath + "\\";
            if (!GetDiskFreeSpaceEx(dir, out var avail, out var total, out _))
            {
                Log.Debug("NasCapacityProber: {Path} GetDiskFreeSpaceEx error {Err}", uncPath, Marshal.GetLastWin32Error());
                return (-1, -1);
            }
            // Free is the space available to the calling user, which can be lower than the total
            // free bytes; that third out value is discarded.
            return ((long)total, (long)avail);
        }
        catch (Exception ex)
        {
            Log.Debug("NasCapacityProber: {Path} failed: {Msg}", uncPath, ex.Message);
            return (-1, -1);
        }
    }
}
