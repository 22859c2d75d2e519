/*
 * Two enums label notifications by their kind and severity.
 */
namespace WelvaTo.App.Services;

public enum NotificationKind
{
    HelpEvent,
    UpdateNotice,
    NewsNotice,
}

/// <summary>
/// Values follow declaration order: Info is 0, Error is 2.
/// </summary>
public enum NotificationSeverity
{
    Info,
    Action,
    Error,
}
