/*
 * Rewrites the TCP/IP interface settings in the SYSTEM registry hive of a Windows volume stored in
 * a VHDX, so that every interface uses DHCP. Fix picks the volume with FindWindowsPartition, opens
 * it through DiscUtils as NTFS on a SubStream of the virtual disk, copies the hive to a uniquely
 * named temp file, enables the backup and restore privileges, and mounts that file under HKLM with
 * RegLoadKey. After each interface under every ControlSet key is edited, the hive is unloaded so
 * the edits reach the temp file. That file is then written back over the hive inside the image and
 * deleted. Failures come back as a NIC_DHCP_FAILED result instead of an exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using DiscUtils.Ntfs;
using DiscUtils.Streams;
using DiscUtils.Vhdx;
using Microsoft.Win32;
using MelnoNia.Imager.Diagnostics;
using MelnoNia.Imager.Disk;
using Serilog;

namespace MelnoNia.Imager.Bootability;

/// <summary>
/// Patched die SYSTEM-Registry im VHDX-Image: setzt alle NICs auf DHCP, entfernt
/// hostspezifische statische IPs/Gateways. Noetig, weil vDisk-seitig der NIC-Name
/// immer "Ethernet" ist und die Ziel-Hardware auf "Ethernet 2" haengt.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class NicDhcpFixer
{
    /// <summary>
    /// The name is fixed, so a hive still mounted from an earlier run keeps this subkey occupied
    /// and blocks the next RegLoadKey until it is unloaded.
    /// </summary>
    private const string TempKeyName = "MelnoNia_SYSTEM";
    /// <summary>
    /// The path is rooted at the NTFS volume inside the image, not at a host drive letter.
    /// </summary>
    private const string SystemHivePath = @"\Windows\System32\config\SYSTEM";
    /// <summary>
    /// The GPT Basic Data partition type, used to find the Windows volume on GPT disks.
    /// </summary>
    private static readonly Guid BasicDataGuid = new("ebd0a0a2-b9e5-4433-87c0-68b6b72699c7");
    /// <summary>
    /// The predefined HKEY_LOCAL_MACHINE handle. The unchecked int cast makes it sign-extend in
    /// 64-bit processes, which matches how Windows defines the constant.
    /// </summary>
    private static readonly IntPtr HKLM = new(unchecked((int)0x80000002));

    private readonly ILogger _log = Log.ForContext<NicDhcpFixer>();

    /// <summary>The Windows volume: the largest NTFS (0x07) partition on MBR, the largest Basic Data
    /// partition without the platform-required bit on GPT. The boot fix assigns its letter to the same one.</summary>
    internal static PartitionLayoutReader.PartitionEntry? FindWindowsPartition(PartitionLayoutReader.DiskLayout sourceLayout) =>
        sourceLayout.Style == PartitionLayoutReader.PartitionStyle.Mbr
            ? sourceLayout.Partitions.Where(p => p.MbrType == 0x07).OrderByDescending(p => p.Length).FirstOrDefault()
            : sourceLayout.Partitions
                .Where(p => p.GptType == BasicDataGuid && (p.GptAttributes.GetValueOrDefault() & 0x1) == 0)
                .OrderByDescending(p => p.Length).FirstOrDefault();

    /// <summary>
    /// Returns the number of interface keys set to DHCP; an image with no control sets or no
    /// interfaces still succeeds with 0. The VHDX is held open exclusively for the whole run.
    /// </summary>
    public ImagerResult<NicDhcpResult> Fix(string vhdxPath, PartitionLayoutReader.DiskLayout sourceLayout)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // Windows-Partition im VHDX finden
            PartitionLayoutReader.PartitionEntry? winPart = FindWindowsPartition(sourceLayout);

            // The message names the selection rule that was used for the detected partition style.
            if (winPart == null) return Fail(sourceLayout.Style == PartitionLayoutReader.PartitionStyle.Mbr
                ? "Windows-Partition (MbrType 0x07/NTFS) nicht gefunden"
                : "Windows-Partition (BasicData, Required=0) nicht gefunden");

            // SYSTEM-Hive aus VHDX extrahieren
            var tmpHive = Path.Combine(Path.GetTempPath(), $"melnonia_sys_{Guid.NewGuid():N}.dat");
            try
            {
                // FileShare.None keeps other processes out of the VHDX while the hive is extracted
                // and rewritten, and ReadWrite is needed for the write-back at the end.
                using var fs = new FileStream(vhdxPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                // Ownership.None leaves disposal of fs to its own using, which runs after the disk
                // because using declarations unwind in reverse order.
                using var disk = new DiscUtils.Vhdx.Disk(fs, Ownership.None);
                // Limits the NTFS reader to the partition's byte range, taken from the source
                // layout, so the VHDX must keep the source partition offsets.
                using var ss = new SubStream(disk.Content, winPart.StartingOffset, winPart.Length);
                using var ntfs = new NtfsFileSystem(ss);

                // Returning here happens before any temp file exists.
                if (!ntfs.FileExists(SystemHivePath))
                    return Fail($"SYSTEM-Hive nicht gefunden: {SystemHivePath}");

                // RegLoadKey takes a host file path, so the hive is copied out of the image first.
                using (var src = ntfs.OpenFile(SystemHivePath, FileMode.Open, FileAccess.Read))
                using (var dst = File.Create(tmpHive))
                    src.CopyTo(dst);

                _log.Information("SYSTEM-Hive extrahiert: {Sz} Bytes", new FileInfo(tmpHive).Length);

                // Registry-Tokens aktivieren
                TryEnablePrivilege("SeRestorePrivilege");
                // Loading and unloading hives needs these privileges. Failures are ignored here
                // and surface as a nonzero RegLoadKey code.
                TryEnablePrivilege("SeBackupPrivilege");

                // Hive laden
                int rc = RegLoadKey(HKLM, TempKeyName, tmpHive);
                // RegLoadKey returns the Win32 error code directly rather than through the
                // last-error value.
                if (rc != 0) return Fail($"RegLoadKey fehlgeschlagen: Win32={rc}");

                // Incremented once per interface key per control set, so two control sets with
                // three interfaces each give 6.
                int patched = 0;
                try
                {
                    // Opened read-only just to list subkeys; writable keys are opened separately
                    // for each control set.
                    using var loadedKey = Registry.LocalMachine.OpenSubKey(TempKeyName, writable: false);
                    // Matches names such as ControlSet001 regardless of case. If the mounted key
                    // is missing, the list is empty and nothing is patched.
                    var csets = loadedKey?.GetSubKeyNames().Where(n => n.StartsWith("ControlSet", StringComparison.OrdinalIgnoreCase)).ToArray()
                                ?? Array.Empty<string>();

                    foreach (var cs in csets)
                    {
                        var basePath = $@"{TempKeyName}\{cs}\Services\Tcpip\Parameters\Interfaces";
                        using var ifKey = Registry.LocalMachine.OpenSubKey(basePath, writable: true);
                        // A control set without this key is skipped rather than failing the run.
                        if (ifKey == null) continue;

                        foreach (var guid in ifKey.GetSubKeyNames())
                        {
                            using var nicKey = ifKey.OpenSubKey(guid, writable: true);
                            if (nicKey == null) continue;

                            nicKey.SetValue("EnableDHCP", 1, RegistryValueKind.DWord);
                            nicKey.SetValue("IPAddress", new[] { "0.0.0.0" }, RegistryValueKind.MultiString);
                            nicKey.SetValue("SubnetMask", new[] { "0.0.0.0" }, RegistryValueKind.MultiString);
                            nicKey.DeleteValue("DefaultGateway", throwOnMissingValue: false);
                            nicKey.DeleteValue("NameServer", throwOnMissingValue: false);
                            nicKey.DeleteValue("DefaultGatewayMetric", throwOnMissingValue: false);
                            patched++;
                            _log.Information("NIC [{Cs}] {G}: DHCP aktiviert", cs, guid);
                        }
                    }
                }
                finally
                {
                    // GC erzwingen um offene Registry-Handles zu schließen, bevor Unload.
                    // Ohne diesen Flush schlägt RegUnLoadKey mit Op-Inprogress fehl.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    // Unloading writes the edited keys back into the temp file, so it has to
                    // finish before that file is read below.
                    int unloadRc = RegUnLoadKey(HKLM, TempKeyName);
                    if (unloadRc != 0)
                    {
                        // Zweiter Retry nach kurzem Abwarten — einige Finalizer laufen asynchron.
                        _log.Warning("RegUnLoadKey fehlgeschlagen (Win32={Rc}) - Retry nach GC", unloadRc);
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        System.Threading.Thread.Sleep(200);
                        unloadRc = RegUnLoadKey(HKLM, TempKeyName);
                    }
                    // A final failure is logged, not thrown, and the write-back below still runs
                    // with whatever the temp file holds.
                    if (unloadRc != 0)
                    {
                        _log.Error("RegUnLoadKey endgueltig fehlgeschlagen (Win32={Rc}) - Hive '{Key}' bleibt bis Reboot geladen; naechster Lauf braucht ggf. manuelles 'reg unload HKLM\\{Key}'", unloadRc, TempKeyName);
                        // An dieser Stelle werfen wir NICHT.
                    }
                    else
                    {
                        _log.Debug("RegUnLoadKey: Hive committed");
                    }
                }

                // Modifizierten Hive zurück in VHDX schreiben
                var modified = File.ReadAllBytes(tmpHive);
                // The ntfs instance opened earlier is still live, so the write goes through the
                // same VHDX file stream.
                _log.Information("SYSTEM-Hive zurückschreiben: {Sz} Bytes", modified.Length);

                using (var ds = ntfs.OpenFile(SystemHivePath, FileMode.Open, FileAccess.ReadWrite))
                {
                    // Setting the length first makes the file exactly the new hive's size,
                    // dropping stale trailing bytes if the hive shrank and extending the file if
                    // it grew.
                    ds.SetLength(modified.Length);
                    ds.Position = 0;
                    ds.Write(modified, 0, modified.Length);
                }
                sw.Stop();
                _log.Information("NicDhcpFixer: {N} NIC(s) auf DHCP gestellt in {S:F1} s", patched, sw.Elapsed.TotalSeconds);
                // Leaving this block disposes ntfs, the SubStream, the disk and the file stream,
                // all before the finally deletes the temp files.
                return ImagerResult<NicDhcpResult>.Success(new NicDhcpResult(patched, sw.Elapsed));
            }
            finally
            {
                // Each delete is wrapped separately so one failure does not skip the others. The
                // .LOG1 and .LOG2 names are transaction logs Windows may write beside a loaded
                // hive.
                try { File.Delete(tmpHive); } catch { }
                try { File.Delete(tmpHive + ".LOG1"); } catch { }
                try { File.Delete(tmpHive + ".LOG2"); } catch { }
            }
        }
        catch (Exception ex)
        {
            // Any exception from DiscUtils, file or registry calls becomes a NIC_DHCP_FAILED
            // result, and the temp-file cleanup has already run by this point.
            _log.Error(ex, "NicDhcpFixer: unerwartete Ausnahme");
            return ImagerResult<NicDhcpResult>.Failure("NIC_DHCP_FAILED", ex.Message);
        }
    }

    /// <summary>
    /// Logs the message and wraps it in a result with the same NIC_DHCP_FAILED code that the
    /// exception path uses.
    /// </summary>
    private ImagerResult<NicDhcpResult> Fail(string msg)
    {
        _log.Error("NicDhcpFix fehlgeschlagen: {Msg}", msg);
        return ImagerResult<NicDhcpResult>.Failure("NIC_DHCP_FAILED", msg);
    }

    // Registry-Tokens aktivieren
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    private struct TokenPrivileges
    {
        /// <summary>
        /// The explicit layout mirrors TOKEN_PRIVILEGES holding one LUID_AND_ATTRIBUTES entry: the
        /// count at 0, the 8-byte LUID at 4 with no padding, the attributes at 12, 16 bytes in
        /// total.
        /// </summary>
        [FieldOffset(0)] public int PrivilegeCount;
        [FieldOffset(4)] public long Luid;
        [FieldOffset(12)] public int Attributes;
    }
    /// <summary>
    /// These access rights are needed to open the process token for AdjustTokenPrivileges.
    /// </summary>
    private const uint TOKEN_ADJUST_PRIVILEGES = 0x20;
    private const uint TOKEN_QUERY = 0x8;
    private const int SE_PRIVILEGE_ENABLED = 0x2;

    /// <summary>
    /// Mounts a hive file as a subkey of the given root and returns a Win32 error code, 0 on
    /// success.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "RegLoadKey", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int RegLoadKey(IntPtr hKey, string subKey, string file);

    /// <summary>
    /// Returns a Win32 error code and fails while any handle into the mounted hive is still open.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "RegUnLoadKey", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int RegUnLoadKey(IntPtr hKey, string subKey);

    [DllImport("advapi32.dll", EntryPoint = "OpenProcessToken", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    /// <summary>
    /// Maps a privilege name to its LUID; a null system name means the local machine.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "LookupPrivilegeValue", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LookupPrivilegeValue(string? system, string name, out long luid);

    /// <summary>
    /// With bufLen 0 and null prev and retLen, the previous privilege state is not returned.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "AdjustTokenPrivileges", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TokenPrivileges newState, int bufLen, IntPtr prev, IntPtr retLen);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr h);

    /// <summary>
    /// Tries to enable one privilege on the process token and returns quietly on any failure. The
    /// AdjustTokenPrivileges result is not checked, so a privilege the account lacks simply stays
    /// disabled.
    /// </summary>
    private static void TryEnablePrivilege(string name)
    {
        if (!OpenProcessToken(Process.GetCurrentProcess().Handle, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out var tok)) return;
        try
        {
            if (!LookupPrivilegeValue(null, name, out long luid)) return;
            // PrivilegeCount 1 tells Windows to read exactly the one LUID and attributes pair the
            // struct holds.
            var tp = new TokenPrivileges { PrivilegeCount = 1, Luid = luid, Attributes = SE_PRIVILEGE_ENABLED };
            AdjustTokenPrivileges(tok, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
        }
        finally { CloseHandle(tok); }
    }
}
