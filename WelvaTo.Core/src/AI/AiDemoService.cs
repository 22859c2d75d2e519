/*
 * Decides whether the AI feature runs in demo mode and supplies three canned demo reports read
 * from embedded markdown resources. ShouldShowDemo returns true with a German reason in three
 * cases: no API key is set, the EVBENOR connection state cannot be read, or that state shows dev
 * mode or no connection. Otherwise it returns false with an empty reason. GetDemoReports loads
 * each report through LoadEmbeddedReport, which returns an error text in place of the markdown
 * when loading fails.
 */
using System.IO;
using System.Reflection;

namespace WelvaTo.Core.AI;

public record DemoReport(string Title, string Subtitle, string Markdown);

public static class AiDemoService
{
    public static bool ShouldShowDemo(AppSettings settings, out string reason)
    {
        // A null AI section and a null key both end up as an empty string, so the whitespace check
        // treats them as unconfigured.
        var apiKey = settings.AI?.ApiKey ?? "";
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            reason = "Kein KI-API-Key konfiguriert";
            return true;
        }

        bool connected;
        try
        {
            // Dev mode counts as not connected, so a dev-mode state still leads to demo mode; any
            // exception from the cache is caught as demo mode rather than propagating.
            var state = EVBENOR.EvbenorDataCache.Get(forceRefresh: false);
            connected = state != null && !state.IsDevMode && state.IsConnected;
        }
        catch
        {
            reason = "Demo-Modus aktiv (Verbindung nicht pruefbar)";
            return true;
        }

        if (!connected)
        {
            reason = "Demo-Modus aktiv (kein EVBENOR-Snapin)";
            return true;
        }

        reason = "";
        return false;
    }

    /// <summary>
    /// A new list is built on each call, so each call reads all three resources again.
    /// </summary>
    public static List<DemoReport> GetDemoReports() => new()
    {
        new("Beispiel 1: Aktuelle vDisk", "Sauberer Stand, alle Komponenten aktuell", LoadEmbeddedReport("demo-clean.md")),
        new("Beispiel 2: Veraltete vDisk", "Mehrere kritische Befunde, Re-Image erforderlich", LoadEmbeddedReport("demo-outdated.md")),
        new("Beispiel 3: Gemischter Stand", "Solide Basis mit zwei mittleren Befunden", LoadEmbeddedReport("demo-mixed.md")),
    };

    private static string LoadEmbeddedReport(string fileName)
    {
        try
        {
            // Only assemblies already loaded into the app domain are searched; if none is named
            // "MelnoNia", the fallback text is returned.
            var asm = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == "MelnoNia");
            if (asm == null) return "Demo-Report konnte nicht geladen werden (Assembly fehlt)";

            // The match is on the name's ending and ignores case, so "demo-clean.md" matches any
            // resource whose name ends in ".Resources.AiDemoReports.demo-clean.md"; the first
            // match is used.
            var suffix = ".Resources.AiDemoReports." + fileName;
            var resourceName = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
            if (resourceName == null) return $"Demo-Report '{fileName}' nicht eingebunden";

            using var stream = asm.GetManifestResourceStream(resourceName);
            if (stream == null) return $"Demo-Report '{fileName}' konnte nicht gelesen werden";
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Demo report {File} load error", fileName);
            return "Demo-Report konnte nicht geladen werden: " + ex.Message;
        }
    }
}
