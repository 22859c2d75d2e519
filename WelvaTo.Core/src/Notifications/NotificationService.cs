/*
 * Delivers one NotificationMessage to each enabled channel: SMTP email, Teams and Slack webhooks,
 * and the Windows Event Log. SendAsync starts one task per channel whose settings are filled in
 * and waits for all of them together. The email, Teams and Slack methods catch their own
 * exceptions and only log them, so one failing channel does not stop the others.
 * SendReportPdfAsync reuses the same SMTP settings and body rendering for a separate report mail,
 * but returns a result to the caller. The single HttpClient is shared by both webhook senders and
 * is released by Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Net.Mime;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace WelvaTo.Core.Notifications;

/// <summary>
/// Sends notifications via email (SMTP), Microsoft Teams webhook,
/// Slack webhook, and/or Windows Event Log.
/// </summary>
public class NotificationService : IDisposable
{
    /// <summary>
    /// The HttpClient is owned by this instance and reused for every webhook post, so the service
    /// must not be used after Dispose.
    /// </summary>
    private readonly NotificationConfig _cfg; private readonly HttpClient _http;
    /// <summary>
    /// Without a proxy, a plain client with a 30-second timeout is created; with one, the client
    /// comes from the shared webhook factory.
    /// </summary>
    public NotificationService(NotificationConfig cfg, ProxyConfig? proxy = null)
    {
        _cfg = cfg;
        // Honor proxy settings: if the admin has proxy settings configured,
        // the webhook calls go through the same proxy-aware client.
        _http = proxy is not null
            ? WelvaTo.Core.AI.HttpClientFactory.CreateForWebhook(proxy)
            : new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }
    public void Dispose() => _http.Dispose();

    // ── Send to all configured channels ──
    public async Task SendAsync(NotificationMessage msg, CancellationToken ct = default)
    {
        // If no channel qualifies, the list stays empty and Task.WhenAll completes at once, so
        // nothing is sent and nothing is thrown.
        var tasks = new List<Task>();
        if (_cfg.EmailEnabled && !string.IsNullOrEmpty(_cfg.Smtp.Host))
            tasks.Add(SendEmailAsync(msg, ct));
        if (_cfg.TeamsEnabled && !string.IsNullOrEmpty(_cfg.TeamsWebhook))
            tasks.Add(SendTeamsAsync(msg, ct));
        if (_cfg.SlackEnabled && !string.IsNullOrEmpty(_cfg.SlackWebhook))
            tasks.Add(SendSlackAsync(msg, ct));
        // The event log has no address setting, so the flag alone enables it. Its Task.Run gets
        // the token, so a token cancelled before the task starts makes the WhenAll below report
        // cancellation.
        if (_cfg.EventLogEnabled)
            tasks.Add(Task.Run(() => WriteEventLog(msg), ct));
        await Task.WhenAll(tasks);
    }

    // ── Email (SSL enabled for ports 465 and 587) ──
    private async Task SendEmailAsync(NotificationMessage msg, CancellationToken ct)
    {
        // Logging at Debug for diagnostics, Warning for config errors, Error for real send problems.
        try
        {
            var port = _cfg.Smtp.Port;
            // Only ports 465 and 587 turn on EnableSsl; any other port, for example 25, connects
            // without it.
            var ssl  = port == 465 || port == 587;
            Log.Debug("Sending email: Host={Host} Port={Port} SSL={Ssl} From={From} To={To} Format={Fmt}",
                _cfg.Smtp.Host, port, ssl, _cfg.Smtp.From, _cfg.EmailRecipients, _cfg.Format);

            using var smtp = new SmtpClient(_cfg.Smtp.Host, port)
            {
                EnableSsl = ssl, UseDefaultCredentials = false,
                DeliveryMethod = SmtpDeliveryMethod.Network,
                Timeout = 30_000
            };
            if (!string.IsNullOrWhiteSpace(_cfg.Smtp.UserName))
            {
                // A missing password is sent as an empty string, so a user name alone still
                // produces credentials.
                smtp.Credentials = new NetworkCredential(_cfg.Smtp.UserName, _cfg.Smtp.Password ?? "");
                Log.Debug("SMTP credentials: {User}", _cfg.Smtp.UserName);
            }
            else
            {
                smtp.Credentials = null;
                Log.Debug("SMTP without credentials (anonymous access)");
            }

            // The From check runs after the client is built, so a missing sender only logs a
            // warning and returns before any connection is made.
            if (string.IsNullOrWhiteSpace(_cfg.Smtp.From))
            { Log.Warning("Email: From address missing - not sent"); return; }

            var recipients = _cfg.EmailRecipients.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(r => r.Contains('@')).ToList();
            if (recipients.Count == 0)
            { Log.Warning("Email: no valid recipients - not sent"); return; }

            using var mail = new MailMessage();
            // When FromName is empty, the fixed product display name is used instead.
            mail.From = new MailAddress(_cfg.Smtp.From.Trim(), string.IsNullOrEmpty(_cfg.Smtp.FromName) ? "EVBENOR Forge" : _cfg.Smtp.FromName);
            mail.Subject = $"[EVBENOR Forge] {msg.Subject}";
            // Encode header correctly:
            mail.SubjectEncoding = Encoding.UTF8;
            mail.BodyEncoding    = Encoding.UTF8;
            foreach (var r in recipients) mail.To.Add(r.Trim());

            // PlainTextOnly sends a single text body. Every other format value builds a multipart
            // message with both a text and an HTML rendering.
            if (_cfg.Format == EmailFormat.PlainTextOnly)
            {
                mail.Body = EmailRenderer.BuildPlainText(msg, msg.Language);
                mail.IsBodyHtml = false;
                Log.Debug("Email mode: PlainTextOnly ({Bytes} bytes)", mail.Body.Length);
            }
            else
            {
                var plain = EmailRenderer.BuildPlainText(msg, msg.Language);
                var html  = EmailRenderer.BuildHtml(msg, msg.Language);
                var plainView = AlternateView.CreateAlternateViewFromString(plain, Encoding.UTF8, MediaTypeNames.Text.Plain);
                // Quoted-printable keeps UTF-8 text mostly readable in the raw message while
                // staying 7-bit safe.
                plainView.TransferEncoding = TransferEncoding.QuotedPrintable;

                var htmlView = AlternateView.CreateAlternateViewFromString(html, Encoding.UTF8, MediaTypeNames.Text.Html);
                htmlView.TransferEncoding = TransferEncoding.QuotedPrintable;

                // If logo embedding fails, the HTML email still goes out (without image).
                try
                {
                    // The ContentId is the name an HTML body uses with a cid: reference to show
                    // this embedded PNG inline instead of as a separate attachment.
                    var logo = new LinkedResource(EmailRenderer.LoadLogoStream(), MediaTypeNames.Image.Png)
                    {
                        ContentId = "melnonia_logo",
                        ContentType = { Name = "melnonia_logo.png" },
                        TransferEncoding = TransferEncoding.Base64
                    };
                    htmlView.LinkedResources.Add(logo);
                }
                catch (Exception logoEx)
                {
                    Log.Warning(logoEx, "Logo could not be embedded, sending HTML without logo");
                }

                // The plain view is added before the HTML view. MIME multipart/alternative treats
                // the last part as preferred, so HTML-capable clients show the HTML.
                mail.AlternateViews.Add(plainView);
                mail.AlternateViews.Add(htmlView);
                Log.Debug("Email mode: Multipart (Plain={PlainBytes}B, HTML={HtmlBytes}B)", plain.Length, html.Length);
            }

            if (!string.IsNullOrEmpty(msg.LogText))
            {
                // .log as PDF attachment (v1.90).
                // File name: melnonia_<DiskName_or_log>.pdf
                var safeName = string.IsNullOrEmpty(msg.VDiskName)
                    ? "log"
                    : new string(msg.VDiskName.Select(c => char.IsLetterOrDigit(c) || c=='-' || c=='_' ? c : '_').ToArray());
                // Characters other than letters, digits, '-' and '_' become '_'. For example "Win
                // 11/Prod" becomes "Win_11_Prod", giving melnonia_Win_11_Prod.pdf.
                try
                {
                    // The PDF is rendered with the disk name and language, and it is attached only
                    // when LogText is non-empty.
                    var pdfBytes = LogPdfRenderer.Render(msg.LogText, msg.VDiskName, msg.Language);
                    var stream = new MemoryStream(pdfBytes);
                    mail.Attachments.Add(new Attachment(stream, $"melnonia_{safeName}.pdf", MediaTypeNames.Application.Pdf));
                    Log.Debug("Log PDF attachment: melnonia_{Name}.pdf ({Bytes} bytes)", safeName, pdfBytes.Length);
                }
                catch (Exception pdfEx)
                {
                    // Fallback: if PDF generation fails (e.g. QuestPDF runtime issue),
                    // send .log as before - the mail does not fail because of PDF.
                    Log.Warning(pdfEx, "Log PDF generation failed - falling back to raw .log attachment");
                    var raw = new MemoryStream(Encoding.UTF8.GetBytes(msg.LogText));
                    mail.Attachments.Add(new Attachment(raw, $"melnonia_{safeName}.log", MediaTypeNames.Text.Plain));
                }
            }

            Log.Information("Sending to {Count} recipient(s): {List}", recipients.Count, string.Join(", ", recipients));
            // The blocking SmtpClient.Send runs on a pool thread. "Email sent" is logged only
            // after Send returns, so any SMTP failure goes to the catch blocks below instead.
            await Task.Run(() => smtp.Send(mail), ct); Log.Information("Email sent: {Subject}", msg.Subject);
        }
        catch (SmtpException ex)
            { Log.Error(ex, "SMTP error: Code={Code} Msg={Msg}", ex.StatusCode, ex.Message); }
        catch (Exception ex)
            { Log.Error(ex, "Email error: {Msg}", ex.Message); }
    }

    // ── Public mail path for toolbox reports ──
    // Uses the same SMTP client setup and the same recipients as the notification
    // path. Returns Success + Details so callers can surface real errors on screen
    // instead of swallowing them silently.
    public async Task<(bool Success, string Details)> SendReportPdfAsync(string subject, string bodyText, byte[] pdf, string fileName, string lang = "en", CancellationToken ct = default)
    {
        try
        {
            // This path does not check EmailEnabled. It sends whenever host and sender are set,
            // and it reports configuration gaps as a failed result instead of logging them.
            if (string.IsNullOrWhiteSpace(_cfg.Smtp.Host) || string.IsNullOrWhiteSpace(_cfg.Smtp.From))
                return (false, "SMTP not configured");
            var recipients = _cfg.EmailRecipients.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(r => r.Contains('@')).ToList();
            // Recipients are parsed the same way as in SendEmailAsync. An empty result returns
            // before any SMTP client is created.
            if (recipients.Count == 0) return (false, "no valid recipients");

            var port = _cfg.Smtp.Port;
            var ssl = port == 465 || port == 587;
            using var smtp = new SmtpClient(_cfg.Smtp.Host, port)
            {
                EnableSsl = ssl, UseDefaultCredentials = false,
                DeliveryMethod = SmtpDeliveryMethod.Network,
                Timeout = 30_000,
                Credentials = string.IsNullOrWhiteSpace(_cfg.Smtp.UserName)
                    ? null
                    : new NetworkCredential(_cfg.Smtp.UserName, _cfg.Smtp.Password ?? "")
            };

            using var mail = new MailMessage();
            mail.From = new MailAddress(_cfg.Smtp.From.Trim(), string.IsNullOrEmpty(_cfg.Smtp.FromName) ? "EVBENOR Forge" : _cfg.Smtp.FromName);
            mail.Subject = $"[EVBENOR Forge] {subject}";
            mail.SubjectEncoding = Encoding.UTF8;
            mail.BodyEncoding = Encoding.UTF8;
            foreach (var r in recipients) mail.To.Add(r);

            // The subject and body are wrapped in a ToolboxReport message so that EmailRenderer
            // can lay out the report like a notification.
            var msgForRender = new NotificationMessage(NotificationEvent.ToolboxReport, subject, bodyText, lang);
            if (_cfg.Format == EmailFormat.PlainTextOnly)
            {
                mail.Body = EmailRenderer.BuildPlainText(msgForRender, lang);
                mail.IsBodyHtml = false;
            }
            else
            {
                var plain = EmailRenderer.BuildPlainText(msgForRender, lang);
                var html = EmailRenderer.BuildHtml(msgForRender, lang);
                var plainView = AlternateView.CreateAlternateViewFromString(plain, Encoding.UTF8, MediaTypeNames.Text.Plain);
                plainView.TransferEncoding = TransferEncoding.QuotedPrintable;
                var htmlView = AlternateView.CreateAlternateViewFromString(html, Encoding.UTF8, MediaTypeNames.Text.Html);
                htmlView.TransferEncoding = TransferEncoding.QuotedPrintable;
                try
                {
                    var logo = new LinkedResource(EmailRenderer.LoadLogoStream(), MediaTypeNames.Image.Png)
                    {
                        ContentId = "melnonia_logo",
                        ContentType = { Name = "melnonia_logo.png" },
                        TransferEncoding = TransferEncoding.Base64
                    };
                    htmlView.LinkedResources.Add(logo);
                }
                catch (Exception logoEx) { Log.Warning(logoEx, "Toolbox mail: logo embed failed - sending without logo"); }
                mail.AlternateViews.Add(plainView);
                mail.AlternateViews.Add(htmlView);
            }

            // The caller's PDF bytes are attached under the caller's file name as given, without
            // the character replacement applied to log attachments.
            mail.Attachments.Add(new Attachment(new MemoryStream(pdf), fileName, MediaTypeNames.Application.Pdf));
            Log.Information("Toolbox report mail to {Count} recipient(s): {Subject}", recipients.Count, subject);
            await Task.Run(() => smtp.Send(mail), ct);
            // On success, Details carries the comma-joined recipient list. On any exception it
            // carries the exception message and Success is false.
            return (true, string.Join(", ", recipients));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Toolbox report mail failed");
            return (false, ex.Message);
        }
    }

    // ── Microsoft Teams (MessageCard) ──
    private async Task SendTeamsAsync(NotificationMessage msg, CancellationToken ct)
    {
        try
        {
            // Only these four events count as success. Every other event, including failures and
            // license or trial warnings, gets the red theme color and the failure presentation.
            bool ok = msg.Event is NotificationEvent.ImagingSuccess or NotificationEvent.SyncSuccess or NotificationEvent.CleanupComplete or NotificationEvent.ToolboxReport;
            var color = ok ? "00C853" : "D32F2F";
            // The anonymous object is serialized to the Teams MessageCard layout: title and text
            // on top, then a single section holding the fact rows.
            var card = new
            {
                type = "MessageCard",
                context = "https://schema.org/extensions",
                themeColor = color,
                summary = msg.Subject,
                title = $"[EVBENOR Forge] {msg.Subject}",
                text = msg.Body,
                sections = new[]
                {
                    new
                    {
                        facts = BuildFactList(msg, msg.Language)
                    }
                }
            };

            var payload = JsonSerializer.Serialize(card);
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            Log.Debug("Sending Teams card");
            // PostAsync does not throw for HTTP error codes, so a rejected webhook only shows up
            // as the status code in the Information log below.
            using var resp = await _http.PostAsync(_cfg.TeamsWebhook, content, ct);
            Log.Information("Teams response: {Code}", resp.StatusCode);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Teams webhook error: {Msg}", ex.Message);
        }
    }

    /// <summary>
    /// Optional facts are added only when non-null, so empty fields get no row. The timestamp is
    /// always added and the error row always comes last.
    /// </summary>
    private static object[] BuildFactList(NotificationMessage msg, string lang)
    {
        // Only the exact string "de" selects German labels. Any other value, including "DE", falls
        // back to English.
        static string Lbl(string en, string de, string lang) => lang == "de" ? de : en;
        var facts = new List<object>();
        if (msg.VDiskName is not null) facts.Add(new { name = "vDisk", value = msg.VDiskName });
        if (msg.Target is not null) facts.Add(new { name = "Target", value = msg.Target });
        if (msg.Store is not null) facts.Add(new { name = "Store", value = msg.Store });
        if (msg.Duration is not null) facts.Add(new { name = Lbl("Duration", "Dauer", lang), value = msg.Duration });
        // The timestamp is local time formatted with the language's pattern under the invariant
        // culture, so month and day names do not depend on the machine culture.
        facts.Add(new { name = Lbl("Timestamp", "Zeitpunkt", lang), value = DateTime.Now.ToString(EmailRenderer.TimestampFormat(lang), System.Globalization.CultureInfo.InvariantCulture) });
        if (msg.ErrorDetail is not null) facts.Add(new { name = Lbl("Error", "Fehler", lang), value = msg.ErrorDetail });
        return facts.ToArray();
    }

    // ── Slack ──
    private async Task SendSlackAsync(NotificationMessage msg, CancellationToken ct)
    {
        try
        {
            // This uses the same success set as Teams. A success gets a check-mark emoji shortcode
            // and anything else a cross.
            bool ok = msg.Event is NotificationEvent.ImagingSuccess or NotificationEvent.SyncSuccess or NotificationEvent.CleanupComplete or NotificationEvent.ToolboxReport;
            var emoji = ok ? ":white_check_mark:" : ":x:";
            // In Slack message markup, asterisks make the product tag bold, and the body follows
            // on its own line.
            var body = new { text = $"{emoji} *[EVBENOR Forge]* {msg.Subject}\n{msg.Body}" };
            var payload = JsonSerializer.Serialize(body);
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            Log.Debug("Sending Slack message");
            using var resp = await _http.PostAsync(_cfg.SlackWebhook, content, ct);
            Log.Information("Slack response: {Code}", resp.StatusCode);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Slack webhook error: {Msg}", ex.Message);
        }
    }

    // ── Windows Event Log ──
    private static void WriteEventLog(NotificationMessage msg)
    {
        try
        {
            // Creating an event source usually requires administrator rights. Without them, this
            // call or the write below throws, and the catch only logs a warning.
            if (!EventLog.SourceExists("EVBENOR Forge"))
                EventLog.CreateEventSource("EVBENOR Forge", "Application");
            // Imaging and sync failures are logged as errors, trial and license warnings as
            // warnings, and every other event as information.
            var entryType = msg.Event switch
            {
                NotificationEvent.ImagingFailure or NotificationEvent.SyncFailure
                    => EventLogEntryType.Error,
                NotificationEvent.TrialLimitLow or NotificationEvent.LicenseExpiringSoon
                    => EventLogEntryType.Warning,
                _ => EventLogEntryType.Information
            };
            // The subject and body are joined with a newline, so the first line of the event entry
            // is the subject.
            EventLog.WriteEntry("EVBENOR Forge", msg.Subject + "\n" + msg.Body, entryType);
        }
        catch (Exception ex) { Log.Warning(ex, "Event log entry failed: {Msg}", ex.Message); }
    }
}
