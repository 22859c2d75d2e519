using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace MelnoNia.Agent;

/// <summary>
/// Hilfsfunktionen fuer Pre/Post-Scripts.
/// Reine Funktionen ohne statischen Zustand - unit-testbar.
/// </summary>
public static class HookScript
{
    public enum Kind { Ps1, Cmd, Unsupported }

    /// <summary>Erkennt den Skript-Typ anhand der Endung (case-insensitive).</summary>
    public static Kind Classify(string scriptPath)
    {
        // Null path is treated as empty and classified as Unsupported.
        var ext = Path.GetExtension(scriptPath ?? "").ToLowerInvariant();
        return ext switch
        {
            ".ps1" => Kind.Ps1,
            ".cmd" => Kind.Cmd,
            _      => Kind.Unsupported
        };
    }

    /// <summary>
    /// Baut das auszufuehrende Prozess-Kommando:
    /// .ps1 -> powershell.exe, .cmd -> cmd.exe.
    /// </summary>
    public static (string fileName, string arguments) BuildCommand(string scriptPath)
        => Classify(scriptPath) switch
        {
            Kind.Ps1 => ("powershell.exe",
                "-NonInteractive -ExecutionPolicy Bypass -File \"" + scriptPath + "\""),
            Kind.Cmd => ("cmd.exe", "/c \"" + scriptPath + "\""),
            _ => throw new ArgumentException("Unsupported hook script extension: " + scriptPath)
        };

    /// <summary>
    /// Formatiert eine Laufzeit in Millisekunden auf Sekunden, EN-Dezimal unabhaengig von
    /// der lokalen Kultur. 2000 ms -> "2.0s".
    /// </summary>
    public static string FormatDuration(long milliseconds)
        => (milliseconds / 1000.0).ToString("F1", CultureInfo.InvariantCulture) + "s";

    /// <summary>
    /// True fuer UNC-Pfade (\\server\share\...) - ausgenommen die erweiterten Laengen-
    /// Prefixes \\?\ und \\.\.
    /// </summary>
    public static bool IsUnc(string path)
    {
        // Leading whitespace is ignored; device and long-path prefixes start with two backslashes
        // too, so they are excluded explicitly.
        var p = (path ?? "").TrimStart();
        return p.StartsWith(@"\\")
               && !p.StartsWith(@"\\?\")
               && !p.StartsWith(@"\\.\");
    }

    /// <summary>
    /// Lokaler Temp-Script-Name: token + originale Endung, lower-case.
    /// 'Skript.PS1' -> token + '.ps1' (Punkt inklusive).
    /// </summary>
    public static string BuildTempName(string sourcePath, string token)
        => token + Path.GetExtension(sourcePath ?? "").ToLowerInvariant();

    /// <summary>
    /// Ersetzt AD/DC-Tokens im Skriptpfad CASE-INSENSITIVE. Ein Token,
    /// dessen Wert leer ist, bleibt unveraendert.
    /// </summary>
    public static string SubstituteDcVars(
        string path, string logonServer, string userDnsDomain, string userDomain)
    {
        // Each token is replaced only when its value is non-empty, so an unset variable stays
        // visible in the path.
        var s = path ?? "";
        if (!string.IsNullOrEmpty(logonServer))
            s = ReplaceCaseInsensitive(s, "%LOGONSERVER%", logonServer);
        if (!string.IsNullOrEmpty(userDnsDomain))
            s = ReplaceCaseInsensitive(s, "%USERDNSDOMAIN%", userDnsDomain);
        if (!string.IsNullOrEmpty(userDomain))
            s = ReplaceCaseInsensitive(s, "%USERDOMAIN%", userDomain);
        return s;
    }

    /// <summary>
    /// Ersetzt token (Pattern case-insensitive escaped) durch value. Im value stehende $
    /// werden escaped, damit Regex.Replace sie nicht als Backreference interpretiert.
    /// </summary>
    private static string ReplaceCaseInsensitive(string input, string token, string value)
        => Regex.Replace(input,
            Regex.Escape(token),
            value.Replace("$", "$$"),
            RegexOptions.IgnoreCase);
}
