using System.Globalization;
using System.Text.RegularExpressions;

namespace WelvaTo.Core.Imaging;

/// <summary>
/// C#-Port der VDisk-Namenskonvention (BuildVDiskBaseName/TryParseVDiskDate/ExtractHostName).
/// </summary>
public static class VDiskNameBuilder
{
    /// <summary>
    /// BuildVDiskBaseName-Port: {HOST}-dd-MM-yyyy-HHmm. HOST = Host-Anteil des
    /// FQDN (ExtractHostName), UPPERCASE. now waehlt der Aufrufer.
    /// </summary>
    public static string BuildVDiskBaseName(string hostName, DateTime now)
    {
        var host = ExtractHostName(hostName);
        // Uses the current culture for formatting; with such a culture digits or separators may
        // differ from what TryParseVDiskDate expects.
        var datePart = now.ToString("dd-MM-yyyy");
        var timePart = now.ToString("HHmm");
        // Example: "evbenor01.corp.local" at 5 March 2024 14:07 gives "EVBENOR01-05-03-2024-1407".
        return $"{host}-{datePart}-{timePart}";
    }

    /// <summary>
    /// TryParseVDiskDate-Port: extrahiert das Datum eines Vdisk-Namens
    /// (endet auf DD-MM-YYYY, optional -HHmm). Ohne Zeit-Teil Mitternacht;
    /// unparsbar → false.
    /// </summary>
    public static bool TryParseVDiskDate(string vdiskName, out DateTime date)
    {
        date = default;
        if (string.IsNullOrWhiteSpace(vdiskName)) return false;
        // The date must end the name; years are limited to 1900-2099, and the time part is
        // optional.
        var m = Regex.Match(vdiskName, @"-(?<date>\d{2}-\d{2}-(?:19|20)\d{2})(?:-(?<time>\d{4}))?$");
        if (!m.Success) return false;
        var time = m.Groups["time"].Success ? m.Groups["time"].Value : "0000";
        // Invalid dates such as 31-02-2024 or times like 2599 make TryParseExact fail and return
        // false.
        return DateTime.TryParseExact(
            $"{m.Groups["date"].Value} {time}", "dd-MM-yyyy HHmm",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
    }

    /// <summary>
    /// ExtractHostName-Port: HOST aus einem FQDN-Hostnamen (bis zum ersten
    /// Punkt), UPPERCASE; leer → "MT".
    /// </summary>
    public static string ExtractHostName(string fqdn)
    {
        if (string.IsNullOrWhiteSpace(fqdn)) return "MT";
        var dot = fqdn.IndexOf('.');
        // dot > 0 keeps a name starting with '.' whole rather than returning an empty host.
        return (dot > 0 ? fqdn.Substring(0, dot) : fqdn).ToUpperInvariant();
    }
}
