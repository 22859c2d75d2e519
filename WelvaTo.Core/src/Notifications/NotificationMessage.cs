/*
 * An immutable record for one notification; only the event, subject and body must be supplied, and
 * the language defaults to en.
 */
namespace WelvaTo.Core.Notifications;

public record NotificationMessage(
    NotificationEvent Event,
    string Subject,
    string Body,
    string Language = "en",
    string? VDiskName = null,
    string? Target = null,
    string? Store = null,
    string? Duration = null,
    string? ErrorDetail = null,
    string? SyncSummary = null,
    string? LogText = null);
