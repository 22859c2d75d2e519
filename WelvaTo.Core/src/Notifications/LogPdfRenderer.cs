/*
 * Turns a plain-text log into a dark-themed A4 PDF with QuestPDF and returns its bytes. Render
 * normalizes line endings, draws a header and footer that repeat on each page, and passes each
 * non-empty line to RenderLine. RenderLine splits an optional HH:mm:ss timestamp and a bracketed
 * host off the line, then picks one of two layouts. Imaging-start lines get a banner row. Every
 * other line gets a three-column row whose left border and text color come from the severity that
 * Detect finds in the ordered Rules table.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace WelvaTo.Core.Notifications;

/// <summary>Renders the live log as a log-viewer style PDF:
/// header row + timestamp | VM | message-with-colored-accent-bar per line.</summary>
public static class LogPdfRenderer
{
    private const string PageBg = "#0E0E18";
    private const string HeaderBg = "#1A1A2E";
    private const string Orange = "#F5A623";
    private const string White = "#F0F0F0";
    private const string Muted = "#9090A0";
    private const string TimeCol = "#6B6B80";
    private const string HostCol = "#A9B7D0";

    /// <summary>
    /// Info is the fallback when no rule matches; Bar and MsgColor map each value to a hex color.
    /// </summary>
    private enum Sev { Info, Ok, Action, Warn, Error }

    // substring rules, most severe first; EN + DE, case-sensitive (ordinal). First match wins.
    private static readonly (string Token, Sev Severity)[] Rules = new[]
    {
        ("FEHLER", Sev.Error), ("Fehler", Sev.Error), ("fehlgeschlagen", Sev.Error), ("nicht erreichbar", Sev.Error),
        ("blockiert", Sev.Error), ("Blocked", Sev.Error), ("blocked", Sev.Error), ("failed", Sev.Error),
        ("error", Sev.Error), ("Error", Sev.Error), ("Imaging abgebrochen", Sev.Error), ("imaging aborted", Sev.Error),
        ("Start abgebrochen", Sev.Error), ("start aborted", Sev.Error),
        ("zwingend erforderlich", Sev.Warn), ("pending reboot", Sev.Warn), ("Warnung", Sev.Warn),
        ("Warning", Sev.Warn), ("required", Sev.Warn),
        ("Neustart", Sev.Action), ("reboot", Sev.Action), ("abgemeldet", Sev.Action), ("logoff", Sev.Action),
        ("Logoff", Sev.Action), ("Warte", Sev.Action), ("Wait", Sev.Action), ("starte", Sev.Action),
        ("Starting", Sev.Action),
        (" OK", Sev.Ok), ("OK", Sev.Ok), ("erreichbar", Sev.Ok), ("aufgel", Sev.Ok), ("abgeschlossen", Sev.Ok),
        ("gefunden", Sev.Ok), ("erstellt", Sev.Ok), ("Connected", Sev.Ok), ("reachable", Sev.Ok),
        ("resolved", Sev.Ok), ("created", Sev.Ok), ("done", Sev.Ok), ("Done", Sev.Ok),
    };

    /// <summary>
    /// The static constructor sets the QuestPDF license before any member of the class is first
    /// used, so it is in place before any Render call builds a document.
    /// </summary>
    static LogPdfRenderer() => QuestPDF.Settings.License = LicenseType.Professional;

    private static Sev Detect(string msg)
    {
        // Scans Rules in order and returns the first hit, so a line containing both failed and
        // done is Error. Matching is case-sensitive, so FAILED matches no Error token and falls
        // through to later rules or Info.
        foreach (var (token, severity) in Rules)
            if (msg.IndexOf(token, StringComparison.Ordinal) >= 0) return severity;
        return Sev.Info;
    }

    /// <summary>
    /// Info falls to the default and gets the page background color, so its left border blends into
    /// the page.
    /// </summary>
    private static string Bar(Sev s) => s switch
    {
        Sev.Ok => "#56B4E9", Sev.Action => "#E69F00", Sev.Warn => "#F0E442", Sev.Error => "#E15759", _ => PageBg,
    };

    private static string MsgColor(Sev s) => s switch
    {
        Sev.Ok => "#BFE3F6", Sev.Action => "#F2D49A", Sev.Warn => "#F4EFAE", Sev.Error => "#F2B6B7", _ => "#C8C8D4",
    };

    public static byte[] Render(string logText, string title, string lang = "en")
    {
        // Only the exact value de selects German; any other value, including null, gets English.
        var heading = lang == "de" ? "Live-Log" : "Live log";
        // Null text becomes a single empty line. CRLF is folded to LF so no carriage return stays
        // at line ends; a lone CR is left as it is.
        var lines = (logText ?? string.Empty).Replace("\r\n", "\n").Split('\n');

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                // This is a single page definition; QuestPDF flows the column over as many pages
                // as needed and repeats the header and footer on each one.
                page.Size(PageSizes.A4);
                page.Margin(0);
                page.PageColor(PageBg);
                page.DefaultTextStyle(t => t.FontFamily("Consolas").FontSize(8.5f).FontColor("#C8C8D4"));

                page.Header().Background(HeaderBg).PaddingVertical(12).PaddingHorizontal(24).Row(r =>
                {
                    r.RelativeItem().Text(t =>
                    {
                        t.Span("EVBENOR ").FontFamily("Segoe UI").FontSize(13).Bold().FontColor(White);
                        t.Span("Forge").FontFamily("Segoe UI").FontSize(13).Bold().FontColor(Orange);
                        // The title is appended after three spaces, and only when it is non-empty.
                        if (!string.IsNullOrEmpty(title)) t.Span("   " + title).FontFamily("Segoe UI").FontSize(11).FontColor(Muted);
                    });
                    r.ConstantItem(90).AlignRight().Text(heading).FontFamily("Segoe UI").FontSize(10).FontColor(Muted);
                });

                page.Content().PaddingVertical(8).PaddingHorizontal(18).Column(col =>
                {
                    foreach (var raw in lines)
                    {
                        // Empty lines are skipped, so blank lines and a trailing newline add no
                        // rows; whitespace-only lines still render.
                        if (raw.Length == 0) continue;
                        RenderLine(col, raw);
                    }
                });

                page.Footer().Background(HeaderBg).PaddingVertical(6).PaddingHorizontal(24).Row(r =>
                {
                    // The year comes from the local clock at render time.
                    r.RelativeItem().Text("EVBENOR Forge — (c) " + DateTime.Now.Year + " Quanenex IT").FontFamily("Segoe UI").FontSize(8).FontColor(Muted);
                    r.ConstantItem(80).AlignRight().Text(t =>
                    {
                        // Shows the current page and the total, for example 2 / 5.
                        t.CurrentPageNumber().FontFamily("Segoe UI").FontSize(8).FontColor(Muted);
                        t.Span(" / ").FontFamily("Segoe UI").FontSize(8).FontColor(Muted);
                        t.TotalPages().FontFamily("Segoe UI").FontSize(8).FontColor(Muted);
                    });
                });
            });
        }).GeneratePdf();
    }

    private static void RenderLine(ColumnDescriptor col, string rawLine)
    {
        // timestamp prefix "HH:mm:ss"
        var time = string.Empty;
        var rest = rawLine;
        // A length of at least 8 guards the index checks. Only the colons at positions 2 and 5 are
        // tested, not the digits.
        if (rawLine.Length >= 8 && rawLine[2] == ':' && rawLine[5] == ':')
        {
            time = rawLine.Substring(0, 8);
            // Characters 8 and 9 are dropped as a separator. Example: "12:34:56  [vm01.lab] copy
            // failed" gives time 12:34:56 and rest "[vm01.lab] copy failed". A line of 8 or 9
            // characters leaves rest empty.
            rest = rawLine.Length >= 10 ? rawLine.Substring(10) : string.Empty;
        }

        // host "[name.domain] message"
        string? host = null;
        var msg = rest;
        if (rest.StartsWith("[", StringComparison.Ordinal))
        {
            var rb = rest.IndexOf(']');
            // rb > 1 needs at least one character between the brackets. With no ] at all, or with
            // [], the whole rest stays the message and host stays null.
            if (rb > 1)
            {
                var h = rest.Substring(1, rb - 1);
                var dot = h.IndexOf('.');
                // Keeps the text before the first dot, so vm01.lab becomes vm01; a leading dot
                // keeps the whole name.
                host = dot > 0 ? h.Substring(0, dot) : h;
                msg = rest.Substring(rb + 1).TrimStart();
            }
        }

        // banner-style lines (no host prefix)
        const string b1 = "starte Imaging"; const string b2 = "Starting imaging";
        // Banners require a null host and match case-insensitively, unlike Detect. They get a bold
        // row with the Orange border and return before any severity is checked.
        if (host == null && (msg.StartsWith(b1, StringComparison.OrdinalIgnoreCase) || msg.StartsWith(b2, StringComparison.OrdinalIgnoreCase)))
        {
            col.Item().PaddingTop(8).PaddingBottom(2).BorderLeft(3).BorderColor(Orange).Background("#1C1810").PaddingVertical(5).PaddingHorizontal(10)
               .Row(r =>
               {
                   r.RelativeItem().Text(msg).FontFamily("Segoe UI").FontSize(10).Bold().FontColor(White);
                   r.ConstantItem(56).AlignRight().Text(time).FontColor(Muted);
               });
            return;
        }

        // Severity is judged on the message alone, after the timestamp and host are removed; the
        // example above yields Error through failed.
        var sev = Detect(msg);
        var color = Bar(sev);
        col.Item().BorderLeft(2).BorderColor(color).PaddingLeft(8).PaddingVertical(1.3f).Row(r =>
        {
            // Fixed widths of 50 and 66 keep time and host aligned; lines without them leave those
            // cells empty.
            r.ConstantItem(50).Text(time).FontColor(TimeCol);
            r.ConstantItem(66).Text(host ?? string.Empty).FontSize(8).FontColor(HostCol);
            r.RelativeItem().Text(msg).FontColor(MsgColor(sev));
        });
    }
}
