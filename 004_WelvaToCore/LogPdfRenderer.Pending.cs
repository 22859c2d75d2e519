// TEMPORARY placeholder while src/Notifications/LogPdfRenderer.cs is out of the build (QuestPDF not served).
// Render throws, so NotificationService takes its existing fallback and attaches the raw .log.
// Remove this file and its Compile line in WelvaTo.Core.csproj when LogPdfRenderer.cs is built again.
namespace WelvaTo.Core.Notifications;

internal static class LogPdfRenderer
{
    public static byte[] Render(string logText, string title, string lang = "en")
        => throw new NotSupportedException("PDF renderer not in this build");
}
