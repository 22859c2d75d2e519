/*
 * Declares the P/Invoke entry points of the Windows virtual disk API and the kernel32 CloseHandle
 * call that go with them. A caller describes a VHDX with VIRTUAL_STORAGE_TYPE (the VHDX device id
 * plus the Microsoft vendor GUID), then creates or opens it to get a raw handle. That handle is
 * used to attach, query the physical path and detach, and is finally released with CloseHandle.
 * The virtdisk functions return their Win32 error code directly, with 0 meaning success.
 */
using System;
using System.Runtime.InteropServices;

namespace MelnoNia.Imager.Vhdx;

/// <summary>
/// P/Invoke-Definitionen fuer virtdisk.dll.
/// </summary>
internal static class VirtDiskNative
{
    public static readonly Guid VIRTUAL_STORAGE_TYPE_VENDOR_MICROSOFT
        = new("ec984aec-a0f9-47e9-901f-71415a66345b");

    public const uint VIRTUAL_STORAGE_TYPE_DEVICE_VHDX = 3;
    /// <summary>
    /// 0x003F0000 includes the 0x00020000 ATTACH_RW bit.
    /// </summary>
    public const uint VIRTUAL_DISK_ACCESS_ALL = 0x003F_0000;
    public const uint VIRTUAL_DISK_ACCESS_ATTACH_RW = 0x0002_0000;
    public const uint CREATE_VIRTUAL_DISK_FLAG_NONE = 0;
    public const uint OPEN_VIRTUAL_DISK_FLAG_NONE = 0;
    /// <summary>
    /// Attaches the disk without giving its volumes drive letters.
    /// </summary>
    public const uint ATTACH_VIRTUAL_DISK_FLAG_NO_DRIVE_LETTER = 0x00000002;
    public const uint DETACH_VIRTUAL_DISK_FLAG_NONE = 0;

    [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
    public static extern uint OpenVirtualDisk(
        ref VIRTUAL_STORAGE_TYPE virtualStorageType,
        string path,
        uint virtualDiskAccessMask,
        uint flags,
        IntPtr parameters,
        out IntPtr handle);

    [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
    public static extern uint CreateVirtualDisk(
        ref VIRTUAL_STORAGE_TYPE virtualStorageType,
        string path,
        uint virtualDiskAccessMask,
        IntPtr securityDescriptor,
        uint flags,
        uint providerSpecificFlags,
        ref CREATE_VIRTUAL_DISK_PARAMETERS parameters,
        IntPtr overlapped,
        out IntPtr handle);

    [DllImport("virtdisk.dll")]
    public static extern uint AttachVirtualDisk(
        IntPtr virtualDiskHandle,
        IntPtr securityDescriptor,
        uint flags,
        uint providerSpecificFlags,
        ref ATTACH_VIRTUAL_DISK_PARAMETERS parameters,
        IntPtr overlapped);

    /// <summary>
    /// diskPathSizeInBytes is in and out: it gives the buffer size in bytes of UTF-16 text, not
    /// characters, so the StringBuilder capacity must be sized to match.
    /// </summary>
    [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
    public static extern uint GetVirtualDiskPhysicalPath(
        IntPtr virtualDiskHandle,
        ref uint diskPathSizeInBytes,
        System.Text.StringBuilder diskPhysicalPath);

    [DllImport("virtdisk.dll")]
    public static extern uint DetachVirtualDisk(
        IntPtr virtualDiskHandle,
        uint flags,
        uint providerSpecificFlags);

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report why closing failed.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(IntPtr hObject);

    // STRUKTUR 1: VIRTUAL_STORAGE_TYPE
    // DeviceId (4 Bytes) + Guid VendorId (16 Bytes).
    public struct VIRTUAL_STORAGE_TYPE
    {
        /// <summary>
        /// Default sequential layout puts the uint at offset 0 and the Guid at offset 4, for 20
        /// bytes.
        /// </summary>
        public uint DeviceId;
        public Guid VendorId;
    }

    // STRUKTUR 2: ATTACH_VIRTUAL_DISK_PARAMETERS
    public struct ATTACH_VIRTUAL_DISK_PARAMETERS
    {
        /// <summary>
        /// Version selects how the native side reads this structure; Reserved pads it to 8 bytes.
        /// </summary>
        public uint Version;
        public uint Reserved;
    }

    // STRUKTUR 3: CREATE_VIRTUAL_DISK_PARAMETERS
    // Explizites Layout mit 56 Bytes.
    [StructLayout(LayoutKind.Explicit, Size = 56)]
    public struct CREATE_VIRTUAL_DISK_PARAMETERS
    {
        /// <summary>
        /// Bytes 4 to 7 are left as padding, so UniqueId starts at 8.
        /// </summary>
        [FieldOffset(0)] public uint Version;
        [FieldOffset(8)] public Guid UniqueId;
        [FieldOffset(24)] public ulong MaximumSize;
        [FieldOffset(32)] public uint BlockSizeInBytes;
        [FieldOffset(36)] public uint SectorSizeInBytes;
        /// <summary>
        /// Offsets 40 and 48 give each pointer 8 bytes, which matches the pointer size of a 64-bit
        /// process. Both fields take unmanaged string pointers, not managed strings.
        /// </summary>
        [FieldOffset(40)] public IntPtr ParentPath;
        [FieldOffset(48)] public IntPtr SourcePath;
    }
}
