using System.Text.Json;
using System.Text.Json.Nodes;
using Serilog;
using WelvaTo.Core.Security;

namespace WelvaTo.Core;

/// <summary>
/// Laedt und speichert <see cref="AppSettings"/> als config.json im ProgramData-Ordner des
/// Produkts. Passwoerter stehen nur geschuetzt (<see cref="CredentialProtector"/>) in der Datei.
/// </summary>
public static class SettingsManager
{
    private static readonly object _lock = new();
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>The file the settings are read from and written to (the uninstaller removes the same file).</summary>
    public static string ActiveConfigPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "GarsaRen", "MelnoNia", "config.json");

    /// <summary>Reads the settings; a missing or unreadable file gives the defaults.</summary>
    public static AppSettings Load()
    {
        AppSettings? s = null;
        lock (_lock)
        {
            try
            {
                if (File.Exists(ActiveConfigPath))
                    s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(ActiveConfigPath), Options);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "SettingsManager: {Path} not readable - defaults used", ActiveConfigPath);
            }
        }
        if (s == null) return new AppSettings();

        s.AI ??= new();
        s.Proxy ??= new();
        s.Notifications ??= new();
        s.Notifications.Smtp ??= new();
        s.DismissedHelpHints ??= new();
        s.ImagingPassword = CredentialProtector.Unprotect(s.ImagingPassword);
        s.EvbenorStorePassword = CredentialProtector.Unprotect(s.EvbenorStorePassword);
        s.Proxy.Password = CredentialProtector.Unprotect(s.Proxy.Password);
        s.Notifications.Smtp.Password = CredentialProtector.Unprotect(s.Notifications.Smtp.Password);
        // Old default token/search limits are raised once and written back.
        if (s.AI.MigrateLegacyDefaults()) Save(s);
        return s;
    }

    /// <summary>Writes the whole settings object; the passed object keeps its plain passwords.</summary>
    public static void Save(AppSettings settings)
    {
        var node = JsonSerializer.SerializeToNode(settings, Options)!.AsObject();
        node["ImagingPassword"] = CredentialProtector.Protect(settings.ImagingPassword);
        node["EvbenorStorePassword"] = CredentialProtector.Protect(settings.EvbenorStorePassword);
        node["Proxy"]!["Password"] = CredentialProtector.Protect(settings.Proxy.Password);
        node["Notifications"]!["Smtp"]!["Password"] = CredentialProtector.Protect(settings.Notifications.Smtp.Password);
        lock (_lock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ActiveConfigPath)!);
            File.WriteAllText(ActiveConfigPath, node.ToJsonString(Options));
        }
    }
}
