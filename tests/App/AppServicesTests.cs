/*
 * Tests App logic that needs no UI: HexCodeResolver turning CAUSE codes into text, and
 * NotificationCenter deciding whether a hint is added, replaced or refused. Both
 * NotificationCenter and SettingsManager.ActiveConfigPath are static, so each test starts with an
 * empty notification list and a temp config file, and Dispose restores the earlier path.
 */
using WelvaTo.App;
using WelvaTo.App.Services;
using WelvaTo.Core;
using WelvaTo.Core.Help;
using Xunit;

namespace MelnoNia.Tests.App;

/// <summary>
/// The App's UI-free logic: WER codes through L and the embedded English resources, and the bell's
/// notification log. Shares the settings-file state with the Core tests, hence the collection.
/// </summary>
[Collection("CoreProcessState")]
public class AppServicesTests : IDisposable
{
    /// <summary>
    /// Kept so Dispose can point the settings back at the config path that was active before the
    /// test.
    /// </summary>
    private readonly string _oldConfig = SettingsManager.ActiveConfigPath;
    private readonly string _dir = Directory.CreateTempSubdirectory("app-notify-").FullName;

    public AppServicesTests()
    {
        // Redirects settings to a temp file, so the dismissed-hint test never writes the real
        // config.
        SettingsManager.ActiveConfigPath = Path.Combine(_dir, "config.json");
        // The list is static and would carry entries from other tests, which would break the count
        // asserts.
        NotificationCenter.Clear();
    }

    public void Dispose()
    {
        NotificationCenter.Clear();
        SettingsManager.ActiveConfigPath = _oldConfig;
        // A failed delete of the temp directory is ignored so it cannot fail the test.
        try { Directory.Delete(_dir, true); } catch { }
    }

    [Fact]
    public void Unknown_wer_code_is_wrapped_in_the_english_fallback_text()
    {
        // The whole message is replaced by the fallback text for the code, not only the "CAUSE:"
        // part.
        Assert.Equal("(unknown WER code: 0x800F023A)",
            HexCodeResolver.Resolve("Update failed (CAUSE:0x800F023A). Retry later."));
        Assert.Equal("no code in here", HexCodeResolver.Resolve("no code in here"));
        Assert.Null(HexCodeResolver.Resolve(null));
    }

    [Fact]
    public void Action_hints_do_not_stack_until_read_while_info_hints_do()
    {
        int changed = 0;
        Action onChanged = () => changed++;
        NotificationCenter.Changed += onChanged;
        try
        {
            var first = NotificationCenter.Add(HelpTopic.SmbBlocked, NotificationSeverity.Action, "mt01");
            Assert.NotNull(first);
            // Same topic, Action severity and context while the first entry is unread gives null,
            // so the alert does not stack.
            Assert.Null(NotificationCenter.Add(HelpTopic.SmbBlocked, NotificationSeverity.Action, "mt01"));
            Assert.NotNull(NotificationCenter.Add(HelpTopic.SmbBlocked, NotificationSeverity.Action, "mt02"));
            Assert.Equal(2, NotificationCenter.UnreadCount);

            // Once read, the same alert comes back as a fresh unread entry instead of a second one.
            NotificationCenter.MarkRead(first!);
            var again = NotificationCenter.Add(HelpTopic.SmbBlocked, NotificationSeverity.Action, "mt01");
            Assert.NotNull(again);
            Assert.Equal(2, NotificationCenter.Count);
            Assert.Same(again, NotificationCenter.Items[0]);

            NotificationCenter.Add(HelpTopic.StoreLowSpace, NotificationSeverity.Info, "s1");
            NotificationCenter.Add(HelpTopic.StoreLowSpace, NotificationSeverity.Info, "s1");
            // The two identical Info adds both stack, taking Count from 2 to 4.
            Assert.Equal(4, NotificationCenter.Count);
            // HelpTopic.None is refused and returns null.
            Assert.Null(NotificationCenter.Add(HelpTopic.None, NotificationSeverity.Error));
            Assert.Equal(6, changed);
        }
        finally { NotificationCenter.Changed -= onChanged; }
    }

    [Fact]
    public void Persistently_dismissed_hint_is_not_queued_again_for_that_context()
    {
        // The assert fails first if the topic ever stops persisting its dismissal, since the rest
        // of the test relies on it.
        Assert.True(HelpCatalog.Get(HelpTopic.MasterTargetStaticIp)!.PersistDismiss);
        var s = SettingsManager.Load();
        // DismissKey ties the topic to the "mt01" context, so only that context is blocked; "mt02"
        // is still accepted below.
        s.DismissedHelpHints.Add(HelpCatalog.DismissKey(HelpTopic.MasterTargetStaticIp, "mt01"));
        SettingsManager.Save(s);

        Assert.Null(NotificationCenter.Add(HelpTopic.MasterTargetStaticIp, NotificationSeverity.Info, "mt01"));
        Assert.NotNull(NotificationCenter.Add(HelpTopic.MasterTargetStaticIp, NotificationSeverity.Info, "mt02"));
        // Persistent topics deduplicate even at Info severity.
        Assert.Null(NotificationCenter.Add(HelpTopic.MasterTargetStaticIp, NotificationSeverity.Info, "mt02"));
        Assert.Equal(1, NotificationCenter.Count);
    }
}
