using Microsoft.Win32;
using Serilog;

namespace WelvaTo.Core.EVBENOR;

/// <summary>
/// Version des lokal installierten EVBENOR-Servers (Registry) und Abbildung einer
/// Versionsnummer auf den Produktnamen ("7.22.x" -> "EVBENOR 7.22").
/// </summary>
public static class EvbenorVersionHelper
{
    private const string SnapRoot = @"SOFTWARE\Microsoft\PowerShell\1\PowerShellSnapIns\";
    private static readonly string[] SnapInNames = { "Citrix.EVBENOR.Snapin" };
    private const string ProductKey = @"SOFTWARE\Citrix\ProvisioningServices";

    /// <summary>Local server version for display, e.g. "EVBENOR 7.22 (7.22.0.13)"; null when none was found.</summary>
    public static string? LocalServerVersionDisplay { get; private set; }

    /// <summary>
    /// "7.22.x" -> "EVBENOR 7.22", a year release "2603.4.x" -> "EVBENOR 2603.4". Null when the
    /// text is not a product version (empty, not numeric, or an internal build number).
    /// </summary>
    public static string? MapToProductName(string version)
    {
        var p = (version ?? "").Trim().TrimStart('v', 'V').Split('.');
        if (p.Length < 2 || !int.TryParse(p[0], out var major) || !int.TryParse(p[1], out var minor))
            return null;
        if (major >= 2000) return $"EVBENOR {major}.{minor}";
        // Product versions 7.x; other small majors are internal build numbers.
        return major < 10 ? $"EVBENOR {major}.{minor}" : null;
    }

    /// <summary>
    /// Reads the installed version from the snap-in registration or the product key, in both
    /// registry views like the installer's server detection. Leaves the display null if nothing is
    /// installed or the registry is not available.
    /// </summary>
    public static void InitFromRegistry()
    {
        LocalServerVersionDisplay = null;
        if (!OperatingSystem.IsWindows()) return;
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                var keys = SnapInNames.Select(n => SnapRoot + n).Append(ProductKey);
                foreach (var k in keys)
                {
                    try
                    {
                        using var sk = hklm.OpenSubKey(k);
                        var v = sk?.GetValue("Version")?.ToString();
                        if (string.IsNullOrWhiteSpace(v)) continue;
                        var name = MapToProductName(v);
                        LocalServerVersionDisplay = name == null ? v : $"{name} ({v})";
                        return;
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                Log.Debug("EvbenorVersionHelper: registry view {View} not readable ({Msg})", view, ex.Message);
            }
        }
    }
}
