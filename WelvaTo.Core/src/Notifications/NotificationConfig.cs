/*
 * Holds settings for notification delivery: SMTP details for email, webhook URLs for Teams and
 * Slack, per-channel on/off switches, and which events should notify. Email, Teams and Slack start
 * disabled. The event log and all three event triggers start enabled. SMTP defaults to port 587
 * with SSL on.
 */
namespace WelvaTo.Core.Notifications;

public class SmtpConfig
{
    public string Host { get; set; } = "";
    public int Port { get; set; } = 587;
    public bool UseSsl { get; set; } = true;
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
    public string From { get; set; } = "";
    public string FromName { get; set; } = "EVBENOR Forge";
}

public class NotificationConfig
{
    public bool EmailEnabled { get; set; }
    public SmtpConfig Smtp { get; set; } = new();
    public string EmailRecipients { get; set; } = "";
    public EmailFormat Format { get; set; }

    public bool TeamsEnabled { get; set; }
    public string TeamsWebhook { get; set; } = "";

    public bool SlackEnabled { get; set; }
    public string SlackWebhook { get; set; } = "";

    public bool EventLogEnabled { get; set; } = true;

    // which events trigger notifications
    public bool NotifyOnSuccess { get; set; } = true;
    public bool NotifyOnFailure { get; set; } = true;
    public bool NotifyOnTrialLow { get; set; } = true;
}
