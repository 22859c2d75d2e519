using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace MelnoNia.Imager.Disk;

/// <summary>
/// kernel32-P/Invokes fuer Disk- und Volume-Zugriff (nur net10.0-windows).
/// </summary>
internal static partial class NativeMethods
{
    /// <summary>
    /// SetLastError lets callers read Marshal.GetLastWin32Error after a failure. An invalid handle
    /// comes back as IsInvalid, not as null.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern SafeFileHandle CreateFileW(
        string lpFileName,
        uint dwDesiredAccess,
        uint dwShareMode,
        IntPtr lpSecurityAttributes,
        uint dwCreationDisposition,
        uint dwFlagsAndAttributes,
        IntPtr hTemplateFile);

    /// <summary>
    /// Input and output buffers are raw pointers, so the caller allocates them, frees them and
    /// passes their exact byte sizes.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool DeviceIoControl(
        SafeFileHandle hDevice,
        uint dwIoControlCode,
        IntPtr lpInBuffer,
        uint nInBufferSize,
        IntPtr lpOutBuffer,
        uint nOutBufferSize,
        out uint lpBytesReturned,
        IntPtr lpOverlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SetFilePointerEx(
        SafeFileHandle hFile,
        long liDistanceToMove,
        out long lpNewFilePointer,
        uint dwMoveMethod);

    /// <summary>
    /// nNumberOfBytesToRead must not exceed lpBuffer.Length, because the native side writes into
    /// the pinned array up to that count.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool ReadFile(
        SafeFileHandle hFile,
        byte[] lpBuffer,
        uint nNumberOfBytesToRead,
        out uint lpNumberOfBytesRead,
        IntPtr lpOverlapped);

    /// <summary>
    /// cchBufferLength counts characters, not bytes, and must not exceed the StringBuilder
    /// capacity.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetVolumeNameForVolumeMountPointW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool GetVolumeNameForVolumeMountPoint(
        string lpszVolumeMountPoint,
        StringBuilder lpszVolumeName,
        uint cchBufferLength);

    [DllImport("kernel32.dll", EntryPoint = "GetDiskFreeSpaceExW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool GetDiskFreeSpaceEx(
        string lpDirectoryName,
        out ulong lpFreeBytesAvailableToCaller,
        out ulong lpTotalNumberOfBytes,
        out ulong lpTotalNumberOfFreeBytes);

    [DllImport("kernel32.dll", EntryPoint = "GetDiskFreeSpaceW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool GetDiskFreeSpace(
        string lpRootPathName,
        out uint lpSectorsPerCluster,
        out uint lpBytesPerSector,
        out uint lpNumberOfFreeClusters,
        out uint lpTotalNumberOfClusters);

    /// <summary>
    /// Start-Offset eines Volumes auf seiner Disk via IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS
    /// (Extents[0].StartingOffset, Byte 16 von VOLUME_DISK_EXTENTS); null bei Fehler.
    /// </summary>
    public static long? GetVolumeStartingOffset(string volumeGuidPath)
    {
        using SafeFileHandle handle = CreateFileW(
            volumeGuidPath.TrimEnd('\\'), GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE,
            IntPtr.Zero, OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);
        if (handle.IsInvalid)
        {
            return null;
        }

        // Platz fuer 8 Extents (8-Byte-Kopf + je 24 Bytes).
        const int size = 8 + 8 * 24;
        IntPtr buffer = Marshal.AllocHGlobal(size);
        try
        {
            // A volume with more than 8 extents needs a larger buffer, so the call fails and this
            // returns null. A count of zero also returns null.
            if (!DeviceIoControl(handle, IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS, IntPtr.Zero, 0,
                    buffer, size, out _, IntPtr.Zero)
                || Marshal.ReadInt32(buffer) < 1)
            {
                return null;
            }
            // Offset 16 is the 8-byte header plus the first extent's 4-byte DiskNumber and its 4
            // bytes of padding before StartingOffset.
            return Marshal.ReadInt64(buffer, 16);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
}
