/*
 * Renders Markdown reports to PDF and reads each page's text back through PdfText. A report whose
 * headings go beyond the notes section gets a contents page listing each heading with its page
 * number, and the notes text is moved onto that page. A short report renders as a single body page
 * in German, and its notes section stays in the body.
 */
using System.Text;
using WelvaTo.Core.AI;
using Xunit;

namespace MelnoNia.Tests.Pdf;

public class AiReportPdfRendererTests
{
    [Fact]
    public void ReportWithThreeHeadingsGetsLinkedContentsPageNotesAndBody()
    {
        // Covers bold text, a bracketed chip, a link, a list item and an upper-case notes heading
        // among four headings.
        var md = "# Summary\nThe volume is **healthy** overall. Risk [HIGH] for the boot disk.\n"
            + "See [the vendor note](https://example.com/kb/123) for details.\n\n"
            + "## Findings\n- Disk latency is normal\n\n"
            + "## NOTES\nEstimates are based on one snapshot.\n\n"
            + "## Recommendations\nReplace the cable.\n";

        // Besides the Markdown, Render takes the title, two more header lines and the language
        // code.
        var pdf = AiReportPdfRenderer.Render(md, "Disk Report", "vm01 system volume", "Generated today", "en");

        Assert.StartsWith("%PDF", Encoding.Latin1.GetString(pdf, 0, 8));
        var pages = PdfText.Pages(pdf);
        Assert.Equal(2, pages.Count);
        // contents page: title, one entry per remaining heading with its page, and the lifted notes
        Assert.Contains("Disk Report", pages[0]);
        Assert.Contains("Contents", pages[0]);
        // PdfText joins words with spaces, so each contents entry reads as the heading followed by
        // its page number.
        Assert.Contains("Summary 2", pages[0]);
        Assert.Contains("Recommendations 2", pages[0]);
        Assert.Contains("Estimates are based on one snapshot.", pages[0]);
        // The page counter in the form "page / pages".
        Assert.Contains("1 / 2", pages[0]);
        // body: the notes heading is gone, chips lose their brackets, links keep their text
        Assert.DoesNotContain("NOTES", pages[1]);
        Assert.Contains("Risk HIGH for the boot disk.", pages[1]);
        Assert.Contains("See the vendor note for details.", pages[1]);
        Assert.Contains("Disk latency is normal", pages[1]);
        // The link survives as a URI action in the raw PDF bytes even though the body shows only
        // its text.
        Assert.Contains("/URI(https://example.com/kb/123)", Encoding.Latin1.GetString(pdf));
    }

    [Fact]
    public void ReportWithFewerThanThreeHeadingsHasNoContentsPage()
    {
        var pdf = AiReportPdfRenderer.Render("# Summary\nAll fine.\n\n## Findings\nNothing found.", "Disk Report", "", "", "de");

        var pages = PdfText.Pages(pdf);
        Assert.Single(pages);
        Assert.DoesNotContain("Inhalt", pages[0]);
        Assert.Contains("Nothing found.", pages[0]);
        // German footer text from the "de" language code.
        Assert.Contains("Erstellt mit EVBENOR Forge", pages[0]);

        // Without a contents page the notes stay in the body.
        var notes = PdfText.Pages(AiReportPdfRenderer.Render("# Summary\nAll fine.\n\n## Hinweise\nNur eine Momentaufnahme.", "Disk Report", "", "", "de"));
        Assert.Contains("Nur eine Momentaufnahme.", Assert.Single(notes));
    }
}
