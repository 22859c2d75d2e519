/*
 * Turns a notification message into two mail bodies: an HTML document built from nested tables
 * with inline styles, and a plain-text version with CRLF line endings. Both choose labels by lang,
 * derive success or failure from the event through IsSuccess, and stamp the current local time
 * with TimestampFormat. Message text is HTML-encoded before it goes into the HTML. The HTML points
 * its logo at cid:LogoContentId, so the stream from LoadLogoStream has to be attached under that
 * content ID for the image to appear.
 */
using System.Net;
using System.Reflection;
using System.Text;

namespace WelvaTo.Core.Notifications;

/// <summary>
/// Baut den HTML- und Plain-Text-Inhalt für Notification-E-Mails.
///
/// Die HTML-Mail besteht aus:
/// - Header: Logo + Wordmark + Untertitel
/// - Status-Strip direkt unter dem Header (grün/rot mit Icon)
/// - Detail-Tabelle: Zebra-Rows, dünne Trennlinien, Spaltenbreite 140px
/// - Fehlerdetails: Warn-Block mit linkem Akzent
/// - Footer: dezente Creator-Zeile
///
/// Zusätzlich gibt es ein Plain-Text-Pendant im ASCII-Box-Layout.
/// </summary>
public static class EmailRenderer
{
    // Farbpalette für Header, Status-Strip, Tabelle und Warn-Block.
    private const string HeaderBg = "#1A1A2E";
    /// <summary>
    /// Palette values are inserted directly into the style attributes below.
    /// </summary>
    private const string HeaderAccent = "#F5A623";
    private const string HeaderSubtitle = "#9090A0";
    private const string SuccessColor = "#4CAF50";
    private const string ErrorColor = "#F44336";
    private const string ZebraBg = "#F9F9F9";
    private const string OuterBg = "#F5F5F5";
    private const string CardBg = "#FFFFFF";
    private const string BodyText = "#333333";
    private const string LabelText = "#666666";
    private const string FooterText = "#999999";
    private const string WarnBg = "#FFF3CD";
    private const string WarnBorder = "#FF9800";
    private const string WarnText = "#856404";

    /// <summary>Content-ID für das embedded Logo (LinkedResource).</summary>
    public const string LogoContentId = "melnonia_logo";

    /// <summary>Suffix des Logo-Resourcen-Namens in der Assembly (Manifest-Konvention).</summary>
    private const string LogoResourceSuffix = ".Assets.EmailLogo.melnonia_email_128.png";

    public static string BuildHtml(NotificationMessage msg, string lang = "en")
    {
        // Only the exact string "de" selects German; "DE" or "de-DE" fall back to English.
        string Lbl(string en, string de) => lang == "de" ? de : en;
        // Drives both the pill color and the check or cross icon.
        var success = IsSuccess(msg.Event);
        var pillColor = success ? SuccessColor : ErrorColor;
        var pillIcon = success ? "&#10003;" : "&#10007;"; // ✓ / ✗
        var year = DateTime.Now.Year.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Invariant culture keeps the digits and separators exactly as the format string gives
        // them, independent of the thread culture.
        var ts = DateTime.Now.ToString(TimestampFormat(lang), System.Globalization.CultureInfo.InvariantCulture);

        var sb = new StringBuilder(8192);
        sb.AppendLine("<!DOCTYPE html>");
        sb.Append("<html lang=\"").Append(lang).AppendLine("\"><head>");
        sb.AppendLine("<meta charset=\"UTF-8\">");
        sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">");
        sb.AppendLine("<title>EVBENOR Forge</title>");
        sb.AppendLine("</head>");
        sb.Append("<body style=\"font-family:Segoe UI,-apple-system,BlinkMacSystemFont,Arial,sans-serif;");
        sb.Append("background:").Append(OuterBg).AppendLine(";margin:0;padding:20px;\">");
        sb.Append("<div style=\"max-width:600px;margin:0 auto;background:").Append(CardBg);
        sb.AppendLine(";border-radius:8px;overflow:hidden;\">");

        // ---- Header Table ----
        sb.Append("<table width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" style=\"background:");
        sb.Append(HeaderBg).AppendLine(";\">");
        sb.AppendLine("<tr><td style=\"padding:20px 32px;\" valign=\"middle\">");
        sb.AppendLine("<table cellpadding=\"0\" cellspacing=\"0\" border=\"0\"><tr>");
        sb.AppendLine("<td valign=\"middle\" style=\"padding-right:16px;\">");
        // The cid: scheme refers to the inline attachment whose content ID is LogoContentId.
        sb.Append("<img src=\"cid:").Append(LogoContentId).Append("\" width=\"48\" height=\"48\" ");
        sb.AppendLine("alt=\"EVBENOR Forge\" style=\"display:block;border:0;\">");
        sb.AppendLine("</td>");
        sb.AppendLine("<td valign=\"middle\">");
        sb.Append("<div style=\"color:").Append(HeaderAccent);
        sb.AppendLine(";font-size:20px;font-weight:600;letter-spacing:0.5px;\">EVBENOR Forge</div>");
        sb.Append("<div style=\"color:").Append(HeaderSubtitle);
        sb.AppendLine(";font-size:12px;margin-top:2px;\">by Quanenex IT</div>");
        sb.AppendLine("</td></tr></table>");
        sb.AppendLine("</td></tr></table>");

        // ---- Status strip: Pill + Headline unter dem Header ----
        var statusBg = success ? "#E8F6EE" : "#FCEBEA";
        var statusHeadline = success ? "#3F6B52" : "#8A4B48";
        sb.Append("<table width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" style=\"background:");
        sb.Append(statusBg).AppendLine(";border-bottom:1px solid #eee;\"><tr>");
        sb.AppendLine("<td valign=\"middle\" style=\"padding:16px 12px 16px 32px;width:42px;\">");
        sb.Append("<table cellpadding=\"0\" cellspacing=\"0\" border=\"0\"><tr><td align=\"center\" valign=\"middle\" ");
        sb.Append("style=\"width:30px;height:30px;background:").Append(pillColor);
        sb.Append(";border-radius:15px;color:#ffffff;font-size:16px;font-weight:700;line-height:30px;\">");
        sb.Append(pillIcon).AppendLine("</td></tr></table>");
        sb.AppendLine("</td>");
        sb.AppendLine("<td valign=\"middle\" style=\"padding:16px 32px 16px 0;\">");
        sb.Append("<div style=\"color:").Append(pillColor);
        sb.Append(";font-size:16px;font-weight:700;\">").Append(WebUtility.HtmlEncode(msg.Subject)).AppendLine("</div>");
        // The vDisk subline is skipped for both null and empty names.
        if (!string.IsNullOrEmpty(msg.VDiskName))
        {
            sb.Append("<div style=\"color:").Append(statusHeadline);
            sb.Append(";font-size:12px;margin-top:2px;\">").Append(WebUtility.HtmlEncode(msg.VDiskName)).AppendLine("</div>");
        }
        sb.AppendLine("</td></tr></table>");

        // ---- Body ----
        sb.AppendLine("<div style=\"padding:32px;\">");
        sb.Append("<p style=\"color:").Append(BodyText);
        sb.Append(";font-size:14px;line-height:1.6;margin:0 0 16px 0;\">");
        // Encoding happens before the newline replacement so the inserted br tags stay markup;
        // CRLF is replaced first, so "a\r\nb" yields one br, not two.
        sb.Append(WebUtility.HtmlEncode(msg.Body)
            .Replace("\r\n", "<br>").Replace("\n", "<br>"));
        sb.AppendLine("</p>");

        // ---- Detail table (Zebra-Rows) ----
        if (msg.VDiskName != null || msg.Target != null || msg.Store != null
            || msg.Duration != null || msg.SyncSummary != null)
        {
            sb.AppendLine("<table style=\"width:100%;border-collapse:collapse;margin-top:16px;border:1px solid #eee;border-radius:4px;overflow:hidden;\">");
            // The index advances only for rows actually written, so shading alternates over
            // visible rows: with only Target and Duration, Target (0) is shaded, Duration (1)
            // plain, Timestamp (2) shaded.
            int rowIdx = 0;
            if (msg.VDiskName != null) AppendDetailRow(sb, "vDisk", msg.VDiskName, rowIdx++);
            if (msg.Target != null)    AppendDetailRow(sb, "Target", msg.Target, rowIdx++);
            if (msg.Store != null)     AppendDetailRow(sb, "Store", msg.Store, rowIdx++);
            if (msg.Duration != null)  AppendDetailRow(sb, Lbl("Duration", "Dauer"), msg.Duration, rowIdx++);
            AppendDetailRow(sb, Lbl("Timestamp", "Zeitpunkt"), ts, rowIdx++);
            if (msg.SyncSummary != null) AppendSyncRow(sb, msg.SyncSummary, rowIdx++);
            sb.AppendLine("</table>");
        }

        // ---- Error details (Warn-Block mit linkem Akzent) ----
        if (!string.IsNullOrEmpty(msg.ErrorDetail))
        {
            sb.Append("<div style=\"margin-top:20px;padding:16px;background:").Append(WarnBg);
            sb.Append(";border-left:4px solid ").Append(WarnBorder);
            sb.AppendLine(";border-radius:4px;\">");
            sb.Append("<div style=\"color:").Append(WarnText);
            sb.AppendLine(";font-size:13px;font-weight:600;margin-bottom:6px;\">");
            sb.Append("&#9888;&nbsp;").AppendLine(Lbl("Error details:", "Fehlerdetails:"));
            sb.AppendLine("</div>");
            sb.Append("<code style=\"color:").Append(BodyText);
            sb.AppendLine(";font-size:12px;white-space:pre-wrap;font-family:Consolas,Monaco,monospace;display:block;\">");
            // The code block uses pre-wrap, so line breaks in the encoded detail remain visible.
            sb.AppendLine(WebUtility.HtmlEncode(msg.ErrorDetail));
            sb.AppendLine("</code>");
            sb.AppendLine("</div>");
        }

        // Closes the padded body container opened before the message text.
        sb.AppendLine("</div>");

        // ---- Footer ----
        sb.Append("<div style=\"padding:16px 32px;background:").Append(ZebraBg);
        sb.Append(";border-top:1px solid #eee;color:").Append(FooterText);
        sb.AppendLine(";font-size:11px;text-align:center;\">");
        sb.Append("EVBENOR Forge &mdash; &copy; ").Append(year).AppendLine(" Quanenex IT");
        sb.AppendLine("</div>");

        sb.AppendLine("</div>");
        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    // ---------------- HTML helpers ----------------

    /// <summary>
    /// Sync-Ergebnis-Zeile als Pill:
    /// rot bei Fehlschlag, grau bei "nicht synchronisiert", sonst blau.
    /// </summary>
    private static void AppendSyncRow(StringBuilder sb, string value, int rowIndex)
    {
        // Case-insensitive substring test against the summary text.
        bool Has(string t) => value.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0;

        // Even row indexes get the shaded background, as in AppendDetailRow.
        bool zebra = rowIndex % 2 == 0;

        // Failure words are checked before the not-synced words, so "Failed, 2 skipped" renders as
        // a failure.
        bool isFail = Has("Fehlgeschlagen") || Has("Failed") || Has("Fehler")
                   || Has("abgebrochen") || Has("Cancelled") || Has("Timeout");
        // Word fragments match inflected forms, for example "bersprung" inside "Übersprungen" and
        // "ausgel" inside "ausgelassen".
        bool isNotSynced = Has("ausgel") || Has("skipped") || Has("bersprung")
                        || Has("nicht synchron") || Has("not synchron");

        string fg, bg, border;
        if (isFail)
        { fg = "#B3261E"; bg = "#FCEBEA"; border = ErrorColor; }
        else if (isNotSynced)
        { fg = "#5F6675"; bg = "#EEF1F5"; border = "#D3D8E0"; }
        else
        { fg = "#2477A6"; bg = "#EAF6FD"; border = "#56B4E9"; }

        sb.Append("<tr");
        if (zebra) sb.Append(" style=\"background:").Append(ZebraBg).Append("\"");
        sb.AppendLine(">");
        sb.Append("<td style=\"padding:10px 16px;color:").Append(LabelText);
        sb.AppendLine(";font-size:11px;font-weight:600;text-transform:uppercase;letter-spacing:0.4px;width:140px;\">Sync</td>");
        sb.AppendLine("<td style=\"padding:10px 16px;\">");
        sb.Append("<span style=\"display:inline-block;font-size:12px;font-weight:600;padding:3px 10px;border-radius:12px;color:");
        sb.Append(fg).Append(";background:").Append(bg).Append(";border:1px solid ").Append(border).Append(";\">");
        // The summary is encoded since it comes straight from the message.
        sb.Append(WebUtility.HtmlEncode(value)).AppendLine("</span>");
        sb.AppendLine("</td></tr>");
    }

    /// <summary>Detail-Zeile der Tabelle mit optionalem Zebra-Hintergrund.</summary>
    private static void AppendDetailRow(StringBuilder sb, string label, string value, int rowIndex)
    {
        bool zebra = rowIndex % 2 == 0;

        sb.Append("<tr");
        if (zebra) sb.Append(" style=\"background:").Append(ZebraBg).Append("\"");
        sb.AppendLine(">");
        sb.Append("<td style=\"padding:10px 16px;color:").Append(LabelText);
        // Label and value are both encoded before insertion.
        sb.Append(";font-size:11px;font-weight:600;text-transform:uppercase;letter-spacing:0.4px;width:140px;\">")
          .Append(WebUtility.HtmlEncode(label)).AppendLine("</td>");
        sb.Append("<td style=\"padding:10px 16px;color:").Append(BodyText);
        sb.Append(";font-size:14px;font-weight:600;\">").Append(WebUtility.HtmlEncode(value)).AppendLine("</td>");
        sb.AppendLine("</tr>");
    }

    // ---------------- Plain-Text ----------------

    /// <summary>
    /// Plain-Text-Pendant als ASCII-Box, die ohne HTML-Darstellung ordentlich aussieht.
    /// </summary>
    public static string BuildPlainText(NotificationMessage msg, string lang = "en")
    {
        string Lbl(string en, string de) => lang == "de" ? de : en;
        // The 52-character rules match the wrap width used for the body.
        var rule = new string('=', 52);
        var subRule = new string('-', 52);
        var pill = IsSuccess(msg.Event) ? "[+]" : "[!]";
        // A null subject gives an empty headline rather than an exception.
        var headline = (msg.Subject ?? "").ToUpperInvariant();
        var year = DateTime.Now.Year.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var ts = DateTime.Now.ToString(TimestampFormat(lang), System.Globalization.CultureInfo.InvariantCulture);

        var sb = new StringBuilder(1024);
        sb.Append(rule).Append("\r\n");
        sb.Append("  EVBENOR FORGE  -  by Quanenex IT").Append("\r\n");
        sb.Append(rule).Append("\r\n");
        sb.Append("\r\n");
        sb.Append("  ").Append(pill).Append(' ').Append(headline).Append("\r\n");
        sb.Append("\r\n");
        sb.Append(subRule).Append("\r\n");
        sb.Append("\r\n");

        // Only the body is word-wrapped; detail values and error lines are written as they are.
        foreach (var ln in WrapLines(msg.Body ?? "", 52))
            sb.Append(ln).Append("\r\n");
        sb.Append("\r\n");

        // Detail rows
        if (msg.VDiskName != null) AppendKv(sb, "vDisk", msg.VDiskName);
        if (msg.Target != null)    AppendKv(sb, "Target", msg.Target);
        if (msg.Store != null)     AppendKv(sb, "Store", msg.Store);
        if (msg.Duration != null)  AppendKv(sb, Lbl("Duration", "Dauer"), msg.Duration);
        AppendKv(sb, Lbl("Timestamp", "Zeitpunkt"), ts);
        if (msg.SyncSummary != null) AppendKv(sb, "Sync", msg.SyncSummary);

        sb.Append("\r\n");

        if (!string.IsNullOrEmpty(msg.ErrorDetail))
        {
            sb.Append(subRule).Append("\r\n");
            sb.Append("\r\n");
            sb.Append(Lbl("ERROR DETAILS:", "FEHLERDETAILS:")).Append("\r\n");
            sb.Append("\r\n");
            // Each error line is indented two spaces and not wrapped.
            foreach (var ln in (msg.ErrorDetail ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
                sb.Append("  ").Append(ln).Append("\r\n");
            sb.Append("\r\n");
        }

        sb.Append(rule).Append("\r\n");
        sb.Append("  EVBENOR Forge  -  (c) ").Append(year).Append(" Quanenex IT").Append("\r\n");
        sb.Append(rule).Append("\r\n");
        return sb.ToString();
    }

    private static void AppendKv(StringBuilder sb, string key, string value)
    {
        // Pads keys to 10 characters so the colons line up; "Zeitpunkt" (9) fits, a longer key
        // shifts its colon to the right.
        var paddedKey = key.PadRight(10);
        sb.Append("  ").Append(paddedKey).Append(" : ").Append(value).Append("\r\n");
    }

    private static IEnumerable<string> WrapLines(string text, int maxWidth)
    {
        // Each input line is wrapped on its own; lines of at most maxWidth, including empty ones,
        // pass through unchanged.
        var paragraphs = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        foreach (var para in paragraphs)
        {
            if (para.Length <= maxWidth) { yield return para; continue; }
            var current = new StringBuilder();
            // Greedy fill: a word joins the current line if current length plus one space plus the
            // word fits; with maxWidth 10, "aaaa bbbb cccc" gives "aaaa bbbb" (9) and then "cccc".
            // A single word longer than maxWidth stays whole on its own line.
            foreach (var word in para.Split(' '))
            {
                if (current.Length == 0) current.Append(word);
                else if (current.Length + 1 + word.Length <= maxWidth)
                    current.Append(' ').Append(word);
                else
                {
                    yield return current.ToString();
                    current.Clear();
                    current.Append(word);
                }
            }
            // Emits the last partly filled line of the paragraph.
            if (current.Length > 0) yield return current.ToString();
        }
    }

    // ---------------- Resource-Loading ----------------

    /// <summary>
    /// Liefert einen Stream zum embedded Logo. Der Aufrufer ist für das Schließen
    /// des Streams verantwortlich.
    /// </summary>
    public static Stream LoadLogoStream()
    {
        // Searching by suffix avoids depending on the default namespace prefix that the build puts
        // in front of the resource name.
        var asm = typeof(EmailRenderer).Assembly;
        // Resource-Name ist abhängig vom Projektnamespace + Datei-Pfad. Wir
        // suchen über alle manifest names nach einem Treffer mit dem bekannten
        // Suffix, statt die exakte Namespace-Prefix zu hardcoden.
        var resName = asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith(LogoResourceSuffix, StringComparison.OrdinalIgnoreCase));
        // The exception lists every available resource name to show what was actually embedded.
        if (resName == null)
        {
            var allNames = string.Join(", ", asm.GetManifestResourceNames());
            throw new InvalidOperationException(
                $"Logo-Ressource '{LogoResourceSuffix}' nicht gefunden. " +
                $"Verfuegbare Ressourcen: [{allNames}]. " +
                $"Pruefen Sie WelvaTo.Core.csproj auf EmbeddedResource Include='Assets\\EmailLogo\\*.png'.");
        }
        var stream = asm.GetManifestResourceStream(resName)
            ?? throw new InvalidOperationException($"Logo-Stream konnte nicht geoeffnet werden: {resName}");

        // Inhalt in einen MemoryStream kopieren, damit der Ressourcen-Stream
        // sofort geschlossen werden kann.
        var ms = new MemoryStream();
        // The resource stream is disposed here; the caller owns only the returned MemoryStream.
        using (stream)
        {
            stream.CopyTo(ms);
        }
        // Rewinds after the copy so readers start at the first byte instead of at the end.
        ms.Position = 0;
        return ms;
    }

    // ---------------- Event-Klassifikation ----------------

    private static bool IsSuccess(NotificationEvent ev) => ev switch
    {
        NotificationEvent.ImagingSuccess => true,
        NotificationEvent.ImagingFailure => false,
        NotificationEvent.SyncSuccess => true,
        NotificationEvent.SyncFailure => false,
        NotificationEvent.CleanupComplete => true,
        NotificationEvent.ToolboxReport => true,
        _ => false
    };

    /// <summary>
    /// Zeitstempel-Format je Mail-Sprache.
    /// </summary>
    public static string TimestampFormat(string lang) =>
        lang == "de" ? "dd.MM.yyyy HH:mm:ss" : "yyyy-MM-dd HH:mm:ss";
}
