/*
 * Renders a CRLF-separated job log to PDF and checks that each line shows its time, the host cut
 * to its first name part, and the message. Headings and the page counter follow the language code.
 */
using WelvaTo.Core.Notifications;
using Xunit;

namespace MelnoNia.Tests.Pdf;

public class LogPdfRendererTests
{
    [Fact]
    public void LogLinesRenderWithTimeShortHostAndMessage()
    {
        // One host is fully qualified and one is already short, and one line is blank.
        var log = "10:00:01  Starting imaging of 2 machines\r\n"
            + "10:00:02  [vm01.corp.local] Connected OK\r\n"
            + "\r\n"
            + "10:00:03  [vm02] imaging failed: error 5\r\n";

        var pages = PdfText.Pages(LogPdfRenderer.Render(log, "Job 42", "en"));

        var text = Assert.Single(pages);
        Assert.Contains("Job 42", text);
        Assert.Contains("Live log", text);
        Assert.Contains("Starting imaging of 2 machines", text);
        // The brackets are dropped and "vm01.corp.local" becomes "vm01".
        Assert.Contains("10:00:02 vm01 Connected OK", text);
        Assert.Contains("10:00:03 vm02 imaging failed: error 5", text);
        Assert.DoesNotContain("corp.local", text);
    }

    [Fact]
    public void EmptyLogRendersFrameOnly()
    {
        // An empty log and empty title still give one page with the localised heading and counter.
        var text = Assert.Single(PdfText.Pages(LogPdfRenderer.Render("", "", "de")));

        Assert.Contains("Live-Log", text);
        Assert.Contains("1 / 1", text);
    }
}
