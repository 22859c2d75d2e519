using System.Management;
using MelnoNia.Imager.Diagnostics;
using Serilog;

namespace MelnoNia.Imager.Vss;

/// <summary>
/// Legt VSS-Shadow-Copies fuer eine Menge von Volumes an (WMI <c>Win32_ShadowCopy.Create</c>,
/// Kontext "ClientAccessible") und loescht sie wieder in <see cref="Dispose"/>.
/// </summary>
public sealed class VssSnapshotSet : IDisposable
{
    private readonly ILogger _log = Log.ForContext<VssSnapshotSet>();
    /// <summary>
    /// This list holds the IDs of every shadow this instance created, across all CreateSnapshot
    /// calls. DeleteAll empties it, so a second Dispose deletes nothing.
    /// </summary>
    private readonly List<string> _shadowIds = new();

    /// <summary>
    /// Ein Shadow pro Volume (Volume-GUID-Pfad oder Laufwerks-Root). Bei einem Fehler werden die
    /// schon angelegten Shadows gleich wieder geloescht.
    /// </summary>
    /// <param name="volumes">Volumes, z. B. <c>\\?\Volume{...}\</c>.</param>
    /// <param name="onProgress">Optional: Meldung pro angelegtem Shadow.</param>
    public ImagerResult<IReadOnlyList<ShadowVolume>> CreateSnapshot(
        IEnumerable<string?> volumes, Action<string>? onProgress = null)
    {
        var result = new List<ShadowVolume>();
        ManagementClass shadowClass;
        try
        {
            // If this step fails, no shadow exists yet, so the failure is returned without any
            // cleanup.
            shadowClass = new ManagementClass(@"\\.\root\cimv2", "Win32_ShadowCopy", null);
        }
        catch (Exception ex)
        {
            return ImagerResult<IReadOnlyList<ShadowVolume>>.Failure(
                ImagerErrorCodes.VssInitFailed, $"VSS/WMI nicht verfuegbar: {ex.Message}");
        }

        // Schlaegt ein Volume fehl, werden die schon angelegten Shadows sofort wieder geloescht.
        ImagerResult<IReadOnlyList<ShadowVolume>> Fail(string code, string message)
        {
            // DeleteAll also removes shadows from earlier successful CreateSnapshot calls on the
            // same instance, because _shadowIds accumulates across calls.
            DeleteAll();
            return ImagerResult<IReadOnlyList<ShadowVolume>>.Failure(code, message);
        }

        using (shadowClass)
        {
            foreach (var volume in volumes)
            {
                // A null or blank entry aborts the whole set instead of being skipped. Shadows
                // already created for earlier volumes are deleted.
                if (string.IsNullOrWhiteSpace(volume))
                {
                    return Fail(ImagerErrorCodes.VssAddVolumeFailed, "Leerer Volume-Pfad");
                }

                // Win32_ShadowCopy.Create erwartet einen Pfad mit abschliessendem Backslash.
                string root = volume.EndsWith('\\') ? volume : volume + "\\";
                try
                {
                    using var inParams = shadowClass.GetMethodParameters("Create");
                    inParams["Volume"] = root;
                    inParams["Context"] = "ClientAccessible";
                    using var outParams = shadowClass.InvokeMethod("Create", inParams, null);
                    uint rc = Convert.ToUInt32(outParams["ReturnValue"]);
                    // A non-zero ReturnValue means no shadow was created, so nothing is added to
                    // _shadowIds for this volume.
                    if (rc != 0)
                    {
                        return Fail(ImagerErrorCodes.VssAddVolumeFailed,
                            $"Win32_ShadowCopy.Create fuer {root} fehlgeschlagen (ReturnValue {rc})");
                    }

                    string shadowId = (string)outParams["ShadowID"];
                    // The ID is recorded before the lookup, so a failed lookup or parse below
                    // still deletes this shadow.
                    _shadowIds.Add(shadowId);

                    using var searcher = new ManagementObjectSearcher(
                        $"SELECT * FROM Win32_ShadowCopy WHERE ID = '{shadowId}'");
                    var shadow = searcher.Get().Cast<ManagementObject>().FirstOrDefault();
                    if (shadow is null)
                    {
                        return Fail(ImagerErrorCodes.VssSnapshotFailed, $"Shadow {shadowId} nicht gefunden");
                    }

                    var sv = new ShadowVolume(
                        OriginalVolume: volume,
                        ShadowId: Guid.Parse(shadowId),
                        ShadowDeviceObject: (string)shadow["DeviceObject"],
                        SnapshotSetId: Guid.Parse((string)shadow["SetID"]),
                        CreationTime: ManagementDateTimeConverter.ToDateTime((string)shadow["InstallDate"]).ToUniversalTime());
                    result.Add(sv);
                    _log.Information("Shadow angelegt: {Vol} -> {Shadow}", volume, sv.ShadowDeviceObject);
                    onProgress?.Invoke(volume);
                }
                catch (Exception ex)
                {
                    return Fail(ImagerErrorCodes.VssSnapshotFailed, $"Shadow fuer {root} fehlgeschlagen: {ex.Message}");
                }
            }
        }

        // On success the shadows stay in place until Dispose is called.
        return ImagerResult<IReadOnlyList<ShadowVolume>>.Success(result);
    }

    public void Dispose() => DeleteAll();

    private void DeleteAll()
    {
        foreach (var id in _shadowIds)
        {
            try
            {
                using var shadow = new ManagementObject($@"\\.\root\cimv2:Win32_ShadowCopy.ID='{id}'");
                shadow.Delete();
                _log.Debug("Shadow {Id} geloescht", id);
            }
            catch (Exception ex)
            {
                _log.Warning(ex, "[{Code}] Shadow {Id} konnte nicht geloescht werden",
                    ImagerErrorCodes.VssCleanupFailed, id);
            }
        }
        _shadowIds.Clear();
    }
}
