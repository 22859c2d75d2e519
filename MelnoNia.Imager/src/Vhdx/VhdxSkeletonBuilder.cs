/*
 * Creates a dynamic VHDX file the size of the source disk and writes only its partition table into
 * it: GPT primary and backup areas, or a single MBR sector. Build picks the path by partition
 * style. The GPT path gets fresh disk and partition GUIDs from VhdxLayoutMapper and the bytes from
 * GptBinaryWriter. The MBR path copies the bootstrap code from sector 0 of the physical source
 * drive and has MbrBinaryWriter build the sector. If an exception is thrown while the file is
 * created or written, the file is deleted and a failure result is returned; on success the result
 * carries the path.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using MelnoNia.Imager.Diagnostics;
using MelnoNia.Imager.Disk;
using DiscUtils.Vhdx;
using Serilog;

namespace MelnoNia.Imager.Vhdx;

public sealed class VhdxSkeletonBuilder
{
    private readonly ILogger _log = Log.ForContext<VhdxSkeletonBuilder>();

    public ImagerResult<string> Build(MelnoNia.Imager.Disk.PartitionLayoutReader.DiskLayout sourceLayout, string vhdxPath)
    {
        // A style other than Gpt or Mbr fails here, before any file is touched.
        return sourceLayout.Style switch
        {
            PartitionLayoutReader.PartitionStyle.Gpt => BuildGpt(sourceLayout, vhdxPath),
            PartitionLayoutReader.PartitionStyle.Mbr => BuildMbr(sourceLayout, vhdxPath),
            _ => ImagerResult<string>.Failure(
                "VHDX_PARTITION_FAILED",
                $"VhdxSkeletonBuilder unterstuetzt nur GPT- und MBR-Disks, bekam {sourceLayout.Style}"),
        };
    }

    private ImagerResult<string> BuildGpt(PartitionLayoutReader.DiskLayout sourceLayout, string vhdxPath)
    {
        // Dividing by 1073741824 (2^30) logs GiB; for example, 256060514304 bytes logs as 238.47.
        _log.Information("Erstelle VHDX-Skeleton (GPT): {Path} ({GB:F2} GB)",
            vhdxPath, sourceLayout.DiskSizeBytes / 1073741824.0);

        try
        {
            // FileMode.Create truncates an existing file at this path. With Ownership.None the
            // Disk does not close the stream. The inner using is disposed first, so the stream is
            // still open while the disk is disposed.
            using (FileStream stream = new(vhdxPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            using (DiscUtils.Vhdx.Disk vhdx = DiscUtils.Vhdx.Disk.InitializeDynamic(
                stream, DiscUtils.Streams.Ownership.None, sourceLayout.DiskSizeBytes))
            {
                _log.Debug("VHDX erstellt (DiscUtils), Kapazitaet: {GB:F2} GB", vhdx.Capacity / 1073741824.0);

                // Map throws for non-GPT layouts, but Build has already routed only Gpt here.
                var mapped = VhdxLayoutMapper.Map(sourceLayout);
                var gptData = GptBinaryWriter.Build(mapped, sourceLayout.DiskSizeBytes);

                // The primary area is written from byte 0 of the virtual disk's content.
                vhdx.Content.Position = 0;
                vhdx.Content.Write(gptData.PrimaryArea, 0, gptData.PrimaryArea.Length);
                _log.Debug("Primary GPT geschrieben ({Bytes} Bytes, {Sectors} Sektoren)",
                    gptData.PrimaryArea.Length, gptData.PrimaryArea.Length / 512);

                // GptBinaryWriter computes the backup offset from DiskSizeBytes.
                vhdx.Content.Position = gptData.BackupOffset;
                vhdx.Content.Write(gptData.BackupArea, 0, gptData.BackupArea.Length);
                _log.Debug("Backup GPT geschrieben ({Bytes} Bytes, Offset 0x{Offset:X})",
                    gptData.BackupArea.Length, gptData.BackupOffset);

                _log.Information("GPT-Layout geschrieben: {Count} Partitionen", mapped.Partitions.Count);
            }
        }
        catch (Exception ex)
        {
            // Both using blocks have closed the stream before this catch runs, so the file is no
            // longer held open and can be deleted. No half-written VHDX is left behind.
            TryDeleteFile(vhdxPath);
            return ImagerResult<string>.Failure("VHDX_CREATE_FAILED", "VHDX-Erstellung fehlgeschlagen: " + ex.Message);
        }

        // The size is read after the file is closed. It can differ from the capacity because the
        // disk was created as dynamic.
        _log.Debug("VHDX-Dateigroesse: {Bytes} Bytes", new FileInfo(vhdxPath).Length);
        _log.Information("VHDX-Skeleton fertig: {Path}", vhdxPath);
        return ImagerResult<string>.Success(vhdxPath);
    }

    private ImagerResult<string> BuildMbr(PartitionLayoutReader.DiskLayout sourceLayout, string vhdxPath)
    {
        _log.Information("Erstelle VHDX-Skeleton (MBR): {Path} ({GB:F2} GB)",
            vhdxPath, sourceLayout.DiskSizeBytes / 1073741824.0);

        try
        {
            using (FileStream stream = new(vhdxPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            using (DiscUtils.Vhdx.Disk vhdx = DiscUtils.Vhdx.Disk.InitializeDynamic(
                stream, DiscUtils.Streams.Ownership.None, sourceLayout.DiskSizeBytes))
            {
                _log.Debug("VHDX erstellt (DiscUtils), Kapazitaet: {GB:F2} GB", vhdx.Capacity / 1073741824.0);

                // MBR-Bootstrap-Code (Sektor 0, Bytes 0..445) vom Quellsektor 0
                // uebernehmen. Ist er nicht lesbar, wird die VHDX ohne ihn erstellt.
                ImagerResult<byte[]> bootCodeResult = ReadMbrBootstrapCode(sourceLayout.DiskNumber);
                // When the read fails, null is passed on and the sector is built without copied
                // boot code.
                byte[]? bootstrapCode = null;
                if (bootCodeResult.IsSuccess)
                {
                    bootstrapCode = bootCodeResult.Value;
                }
                else
                {
                    _log.Warning("MBR Bootstrap-Code nicht lesbar: {Msg} — VHDX ohne Bootstrap-Code", bootCodeResult.ErrorMessage);
                }

                byte[] mbrSector = MbrBinaryWriter.Build(sourceLayout, bootstrapCode);
                vhdx.Content.Position = 0;
                vhdx.Content.Write(mbrSector, 0, mbrSector.Length);

                // This count only feeds the log. Partition numbers {1, 2, 5} count as 2.
                int primaryParts = sourceLayout.Partitions.Count(p => p.PartitionNumber >= 1 && p.PartitionNumber <= 4);
                _log.Information("MBR-Layout geschrieben: {Count} Primary-Partitionen", primaryParts);
            }
        }
        catch (Exception ex)
        {
            TryDeleteFile(vhdxPath);
            return ImagerResult<string>.Failure("VHDX_CREATE_FAILED", "VHDX-Erstellung (MBR) fehlgeschlagen: " + ex.Message);
        }

        _log.Debug("VHDX-Dateigroesse: {Bytes} Bytes", new FileInfo(vhdxPath).Length);
        _log.Information("VHDX-Skeleton fertig: {Path}", vhdxPath);
        return ImagerResult<string>.Success(vhdxPath);
    }

    /// <summary>
    /// Opens the physical drive read-only and shares read and write access, so other handles on the
    /// drive are not blocked. The read fails if fewer than 446 bytes come back; a 300-byte read,
    /// for example, is a failure.
    /// </summary>
    private ImagerResult<byte[]> ReadMbrBootstrapCode(uint diskNumber)
    {
        using SafeFileHandle handle = NativeMethods.CreateFileW(
            $@"\\.\PhysicalDrive{diskNumber}",
            NativeMethods.GENERIC_READ,
            NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE,
            IntPtr.Zero,
            NativeMethods.OPEN_EXISTING,
            NativeMethods.FILE_ATTRIBUTE_NORMAL,
            IntPtr.Zero);

        if (handle.IsInvalid)
        {
            int error = Marshal.GetLastWin32Error();
            return ImagerResult<byte[]>.Failure("MBR_READ_FAILED", $"PhysicalDrive{diskNumber} konnte nicht geoeffnet werden (Win32 {error})");
        }

        byte[] buffer = new byte[512];
        if (!NativeMethods.ReadFile(handle, buffer, 512u, out uint bytesRead, IntPtr.Zero) || bytesRead < 446)
        {
            int error = Marshal.GetLastWin32Error();
            return ImagerResult<byte[]>.Failure("MBR_READ_FAILED", $"Sektor 0 konnte nicht gelesen werden (Win32 {error}, gelesen: {bytesRead})");
        }

        // The range 0..446 copies bytes 0 to 445 into a new 446-byte array. It leaves out the
        // partition table and signature that follow in an MBR sector.
        return ImagerResult<byte[]>.Success(buffer[0..446]);
    }

    /// <summary>
    /// Errors are logged as warnings and swallowed, so a failed cleanup never replaces the failure
    /// result the caller returns.
    /// </summary>
    private void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
                _log.Debug("Cleanup: {Path} geloescht", path);
            }
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Cleanup: Konnte {Path} nicht loeschen", path);
        }
    }
}
