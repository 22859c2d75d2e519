/*
 * Tests the text helpers around the job log and the help UI. LiveLogFilter picks the lines that
 * belong to a target from a shared log tagged with "[target]" prefixes. LogSeverityDetector
 * classifies single lines. HelpCatalog maps topics to resource keys, actions and dismiss keys.
 * RdpSessionLimitCheck turns policy and listener values in milliseconds into effective minute
 * limits.
 */
using WelvaTo.Core.Diagnostics;
using WelvaTo.Core.Help;
using WelvaTo.Core.Logging;
using Xunit;

namespace MelnoNia.Tests.Core;

public class LogAndHelpTests
{
    /// <summary>
    /// The sample mixes an untagged line, lines tagged for one target, an indented continuation, a
    /// line tagged for two targets and an empty line.
    /// </summary>
    private static readonly string[] Lines =
    {
        "Batch start",
        "[mt1] Imaging disk-a",
        "  continuation of mt1",
        "[mt2] Imaging disk-b",
        "[mt1] [mt2] shared",
        "",
        "[mt2] done",
    };

    [Fact]
    public void LiveLogFilterKeepsOwnAndUntaggedLinesAndCutsTails()
    {
        var targets = new[] { "mt1", "mt2" };
        // For mt1, lines tagged only mt2 are dropped. Untagged, empty, continuation and shared
        // lines are kept.
        var shown = Lines.Where(l => LiveLogFilter.LinePassesFilter(l, "mt1", targets)).ToList();
        Assert.Equal(new[] { "Batch start", "[mt1] Imaging disk-a", "  continuation of mt1", "[mt1] [mt2] shared", "" }, shown);
        // A null target keeps every line.
        Assert.All(Lines, l => Assert.True(LiveLogFilter.LinePassesFilter(l, null, targets)));

        // The filter is applied first and the count is taken from the end, so mt1's last two
        // visible lines are the shared line and the empty line.
        Assert.Equal(new[] { "[mt1] [mt2] shared", "" }, LiveLogFilter.SelectVisibleTail(Lines, "mt1", targets, 2));
        Assert.Equal(new[] { "", "[mt2] done" }, LiveLogFilter.SelectVisibleTail(Lines, null, targets, 2));
        Assert.Empty(LiveLogFilter.SelectVisibleTail(Lines, null, targets, 0));

        // Continuation lines ride along even when they belong to another job.
        Assert.Equal("  continuation of mt1\n[mt2] Imaging disk-b\n[mt1] [mt2] shared\n[mt2] done",
            LiveLogFilter.ExtractJobLog(Lines, "disk-b", "mt2"));

        // Lines are split on both "\r\n" and "\n". Only a, b and c count, so total is 3 and the
        // last two are returned.
        var tail = LiveLogFilter.SelectRenderTail("a\r\n\r\nb\nc\n", 2, out var total);
        Assert.Equal(3, total);
        Assert.Equal(new[] { "b", "c" }, tail);
        // A count of 0 returns nothing but still reports the total.
        Assert.Empty(LiveLogFilter.SelectRenderTail("a", 0, out total));
        Assert.Equal(1, total);
    }

    /// <summary>
    /// German wording is recognized too. An error word outranks an "OK" in the same line, and an
    /// all-caps "ERROR" is not treated as an error.
    /// </summary>
    [Theory]
    [InlineData("Imaging fehlgeschlagen: OK", LogSeverity.Error)]
    [InlineData("OK, 2 failed", LogSeverity.Error)]
    [InlineData("Warning: pending reboot", LogSeverity.Warn)]
    [InlineData("Warte auf Neustart", LogSeverity.Action)]
    [InlineData("Server reachable", LogSeverity.Ok)]
    [InlineData("ERROR in caps only", LogSeverity.Info)]
    [InlineData("nothing special", LogSeverity.Info)]
    public void SeverityIsTakenFromTheFirstMatchingRule(string line, LogSeverity expected)
        => Assert.Equal(expected, LogSeverityDetector.Detect(line));

    [Fact]
    public void HelpCatalogVendsActionsInButtonOrderAndDismissKeys()
    {
        // Topics expose resource keys, not display text.
        var winRm = HelpCatalog.Get(HelpTopic.WinRmPortClosed)!;
        Assert.Equal("Help_WinRmPortClosed_Title", winRm.TitleKey);
        var copy = Assert.Single(winRm.Actions);
        Assert.Equal((HelpActionKind.CopyCommand, "Help_WinRmPortClosed_Cmd"), (copy.Kind, copy.CommandKey));

        var creds = Assert.Single(HelpCatalog.Get(HelpTopic.CredentialsMissing)!.Actions);
        Assert.Equal((HelpActionKind.Navigate, SettingsTab.Security), (creds.Kind, creds.NavigateTo));

        var session = HelpCatalog.Get(HelpTopic.ActiveSessionRdp)!;
        var apply = Assert.Single(session.Actions);
        // An apply action carries the id of what it applies and the key of its confirmation text.
        Assert.Equal(("enable-force-logoff", "Help_Apply_ForceLogoff_Confirm"), (apply.ApplyId, apply.ConfirmKey));
        Assert.False(session.PersistDismiss);
        Assert.True(HelpCatalog.Get(HelpTopic.SecureBootKekMissing)!.PersistDismiss);

        Assert.False(HelpCatalog.Has(HelpTopic.None));
        Assert.Null(HelpCatalog.Get(HelpTopic.None));
        // A dismiss key is the topic name, "|" and the target. The prefix is its start, so a
        // topic's dismissals can be found by prefix.
        Assert.Equal("SmbBlocked|mt1", HelpCatalog.DismissKey(HelpTopic.SmbBlocked, "mt1"));
        Assert.StartsWith(HelpCatalog.DismissKeyPrefix(HelpTopic.SmbBlocked), HelpCatalog.DismissKey(HelpTopic.SmbBlocked, "x"));
    }

    [Fact]
    public void RdpSessionLimitResolvesPolicyOverListenerAndEnforcedIdleOnly()
    {
        // A policy value wins over the listener, even one the listener would pass on.
        Assert.False(RdpSessionLimitCheck.Evaluate(0, null, null, 600000, null, null, 0, null, null).LimitActive);

        // A listener value counts only when its inherit flag is 0 (a missing flag counts as 1).
        Assert.Equal(10, RdpSessionLimitCheck.Evaluate(null, null, null, 600000, null, null, 0, null, null).DisconnectLimitMin);
        // The same listener value is ignored when its inherit flag is missing.
        Assert.False(RdpSessionLimitCheck.Evaluate(null, null, null, 600000, null, null, null, null, null).LimitActive);

        // An idle limit without fResetBroken is not active.
        var idle = RdpSessionLimitCheck.Evaluate(null, 900000, null, null, null, null, null, null, null);
        // An idle limit that is not enforced is reported as inactive with 0 minutes.
        Assert.Equal((false, 0, false), (idle.LimitActive, idle.IdleLimitMin, idle.IdleEndsSession));
        var enforced = RdpSessionLimitCheck.Evaluate(null, 900000, 1, null, null, null, null, null, null);
        // With the third value set to 1, the 900000 ms idle limit becomes active as 15 minutes,
        // ends the session and is credited to policy.
        Assert.Equal((true, 15, true, true), (enforced.LimitActive, enforced.IdleLimitMin, enforced.IdleEndsSession, enforced.IdleFromPolicy));

        // Minutes round down but never go below 1.
        Assert.Equal(1, RdpSessionLimitCheck.Evaluate(30000, null, null, null, null, null, null, null, null).DisconnectLimitMin);
        // 150000 ms is 2.5 minutes and rounds down to 2, while 30000 ms is raised to the minimum
        // of 1.
        Assert.Equal(2, RdpSessionLimitCheck.Evaluate(150000, null, null, null, null, null, null, null, null).DisconnectLimitMin);
    }
}
