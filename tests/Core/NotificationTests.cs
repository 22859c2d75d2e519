/*
 * Tests notification rendering and delivery. EmailRenderer builds HTML and plain-text mail for a
 * language. NotificationService sends one message by SMTP and to the Teams and Slack webhooks, and
 * loopback sinks capture all of it. Failure() fills every optional field and includes angle
 * brackets and a slash in the vDisk name, so encoding and attachment naming are exercised.
 */
using System.Text.Json;
using WelvaTo.Core.Notifications;
using Xunit;

namespace MelnoNia.Tests.Core;

public class NotificationTests
{
    private static NotificationMessage Failure(string lang = "en") => new(
        NotificationEvent.ImagingFailure, "Imaging <failed>", "Line one\nLine two", lang,
        VDiskName: "Win 11/Prod", Target: "mt1.corp", Duration: "12 min",
        ErrorDetail: "stack\nline", SyncSummary: "2 failed", LogText: "log line");

    [Fact]
    public void EmailRendererBuildsEncodedHtmlAndPlainTextPerLanguage()
    {
        var html = EmailRenderer.BuildHtml(Failure("de"), "de");
        // Angle brackets are HTML-encoded and the body's newline becomes <br>.
        Assert.Contains("Imaging &lt;failed&gt;", html);
        Assert.Contains("Line one<br>Line two", html);
        // The logo is referenced by content id, so it is sent as an inline part.
        Assert.Contains("cid:" + EmailRenderer.LogoContentId, html);
        Assert.Contains("&#10007;", html);                 // failure pill
        // The German rendering uses German labels such as "Dauer".
        Assert.Contains("Dauer", html);
        Assert.Contains("Fehlerdetails:", html);
        Assert.Contains("#B3261E", html);                  // failed sync row is red
        // Failure() sets no store value, and no "Store" text appears in the HTML.
        Assert.DoesNotContain("Store", html);

        // A success message gets the check mark, and a skipped sync summary is drawn in grey.
        var ok = EmailRenderer.BuildHtml(new NotificationMessage(NotificationEvent.SyncSuccess, "Done", "b",
            SyncSummary: "skipped 1"), "en");
        Assert.Contains("&#10003;", ok);
        Assert.Contains("#5F6675", ok);                    // skipped sync row is grey

        var text = EmailRenderer.BuildPlainText(Failure(), "en");
        // The plain-text title is upper-cased behind a "[!]" marker.
        Assert.Contains("[!] IMAGING <FAILED>", text);
        // Fields use a padded label column and CRLF line ends.
        Assert.Contains("  Duration   : 12 min\r\n", text);
        // Error details follow a blank line and are indented by two spaces per line.
        Assert.Contains("ERROR DETAILS:\r\n\r\n  stack\r\n  line\r\n", text);
        var longBody = EmailRenderer.BuildPlainText(new NotificationMessage(NotificationEvent.ImagingSuccess, "s",
            string.Join(' ', Enumerable.Repeat("word", 20))), "en");
        // Twenty repeated words are wrapped so that no body line is longer than 52 characters.
        Assert.All(longBody.Split("\r\n").Where(l => l.StartsWith("word")), l => Assert.True(l.Length <= 52));

        using var logo = EmailRenderer.LoadLogoStream();
        var sig = new byte[8];
        logo.ReadExactly(sig);
        // The embedded logo must start with the eight-byte PNG signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }, sig);

        Assert.Equal("dd.MM.yyyy HH:mm:ss", EmailRenderer.TimestampFormat("de"));
        // German gets a day-first format, and a language without its own format gets a year-first
        // one.
        Assert.Equal("yyyy-MM-dd HH:mm:ss", EmailRenderer.TimestampFormat("fr"));
    }

    [Fact]
    public async Task NotificationGoesToSmtpTeamsAndSlackOnLoopback()
    {
        using var smtp = new SmtpSink();
        using var hooks = new HttpSink();
        // "no-address" is not a mail address and is left out of the recipients. Event log output
        // is off, so the test writes only to the sinks.
        var cfg = new NotificationConfig
        {
            EmailEnabled = true,
            Smtp = new SmtpConfig { Host = "127.0.0.1", Port = smtp.Port, From = "forge@example.test" },
            EmailRecipients = "ops@example.test, no-address",
            TeamsEnabled = true, TeamsWebhook = hooks.BaseUrl + "teams",
            SlackEnabled = true, SlackWebhook = hooks.BaseUrl + "slack",
            EventLogEnabled = false,
        };
        using (var svc = new NotificationService(cfg))
            await svc.SendAsync(Failure());

        var mail = Assert.Single(smtp.Sessions);
        Assert.Contains("RCPT TO:<ops@example.test>", mail);
        Assert.DoesNotContain("no-address", mail);
        Assert.Contains("multipart/alternative", mail);
        Assert.Contains("text/html", mail);
        Assert.Contains("Content-ID: <melnonia_logo>", mail);
        // The log goes along as a PDF attachment named after the vDisk.
        Assert.Contains("melnonia_Win_11_Prod.pdf", mail);

        // Teams and Slack are told apart by the path each request went to.
        var teams = hooks.Requests.Single(r => r.Path == "/teams");
        using var card = JsonDocument.Parse(teams.Body);
        // A failure card is red, and its title carries the "[EVBENOR Forge]" prefix.
        Assert.Equal("D32F2F", card.RootElement.GetProperty("themeColor").GetString());
        Assert.Equal("[EVBENOR Forge] Imaging <failed>", card.RootElement.GetProperty("title").GetString());
        var facts = card.RootElement.GetProperty("sections")[0].GetProperty("facts").EnumerateArray()
            .Select(f => f.GetProperty("name").GetString()).ToList();
        // The facts appear in this order, including a Timestamp that the message itself does not
        // set.
        Assert.Equal(new[] { "vDisk", "Target", "Duration", "Timestamp", "Error" }, facts);

        var slack = hooks.Requests.Single(r => r.Path == "/slack");
        // The Slack text starts with the ":x:" emoji and the bold prefix.
        Assert.StartsWith(":x: *[EVBENOR Forge]* Imaging <failed>", JsonDocument.Parse(slack.Body).RootElement.GetProperty("text").GetString());
    }

    [Fact]
    public async Task ReportMailCarriesThePdfAndReportsMissingSetup()
    {
        using var smtp = new SmtpSink();
        var cfg = new NotificationConfig
        {
            Smtp = new SmtpConfig { Host = "127.0.0.1", Port = smtp.Port, From = "forge@example.test" },
            EmailRecipients = "a@example.test; b@example.test",
        };
        using var svc = new NotificationService(cfg);
        // The attachment bytes are only a PDF header, which is enough to check the attachment's
        // name and content type.
        var (ok, details) = await svc.SendReportPdfAsync("Report", "body", "%PDF-1.4"u8.ToArray(), "report.pdf");
        Assert.True(ok, details);
        Assert.Equal("a@example.test, b@example.test", details);
        var mail = Assert.Single(smtp.Sessions);
        Assert.Contains("report.pdf", mail);
        Assert.Contains("application/pdf", mail);

        using var unset = new NotificationService(new NotificationConfig());
        // Without SMTP settings the call returns false and the reason instead of throwing.
        Assert.Equal((false, "SMTP not configured"), await unset.SendReportPdfAsync("r", "b", [], "x.pdf"));
    }
}
