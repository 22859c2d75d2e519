/*
 * Maps each diagnosed problem (HelpTopic) to a help entry that holds only locale keys: a title, a
 * solution text and up to three user actions (copy a command, run a registered apply action, open
 * a settings tab). Build fills the table once, when the class is first used. It does so through
 * four local helpers that differ in which actions they attach and whether the notice can be
 * permanently dismissed. After that, Get and Has only read the table. Dismissals are stored as
 * "topic|context" strings from DismissKey, and DismissKeyPrefix gives the "topic|" prefix that
 * matches every context of one topic.
 */
namespace WelvaTo.Core.Help;

/// <summary>Static lookup from HelpTopic → HelpTopicEntry; no mutation after build.</summary>
public static class HelpCatalog
{
    /// <summary>
    /// Returns the entry Build registered for the topic, or null when none was added; every call
    /// for a topic returns the same instance.
    /// </summary>
    public static HelpTopicEntry? Get(HelpTopic topic)
        => _entries.TryGetValue(topic, out var e) ? e : null;

    /// <summary>
    /// True exactly when Get would return non-null, because every stored value is a freshly
    /// constructed entry.
    /// </summary>
    public static bool Has(HelpTopic topic)
        => _entries.ContainsKey(topic);

    /// <summary>
    /// Filled once by Build during static initialization and typed as read-only, so Get and Has
    /// only read it and the map never changes afterwards.
    /// </summary>
    private static readonly IReadOnlyDictionary<HelpTopic, HelpTopicEntry> _entries = Build();

    private static Dictionary<HelpTopic, HelpTopicEntry> Build()
    {
        // The helpers write through the indexer, so registering the same topic twice keeps the
        // last call instead of throwing.
        var d = new Dictionary<HelpTopic, HelpTopicEntry>();

        // Passing only cmd to add yields one CopyCommand action labelled Help_Common_Btn_CopyCmd,
        // whose CommandKey is the topic's Cmd locale key.
        add(HelpTopic.WinRmPortClosed, "Help_WinRmPortClosed_Title", "Help_WinRmPortClosed_Solution",
            cmd: "Help_WinRmPortClosed_Cmd");

        add(HelpTopic.WinRmNotConfigured, "Help_WinRmNotConfigured_Title",
            "Help_WinRmNotConfigured_Solution",
            cmd: "Help_WinRmNotConfigured_Cmd");

        add(HelpTopic.WinRmAccessDenied, "Help_WinRmAccessDenied_Title",
            "Help_WinRmAccessDenied_Solution",
            cmd: "Help_WinRmAccessDenied_Cmd");

        add(HelpTopic.SmbBlocked, "Help_SmbBlocked_Title", "Help_SmbBlocked_Solution",
            cmd: "Help_SmbBlocked_Cmd");

        // Passing only nav to add yields a single Navigate action to the given tab, labelled
        // Help_Common_Btn_OpenSettings.
        add(HelpTopic.CredentialsMissing, "Help_CredentialsMissing_Title",
            "Help_CredentialsMissing_Solution",
            nav: SettingsTab.Security);

        add(HelpTopic.EmailNotConfigured, "Help_EmailNotConfigured_Title",
            "Help_EmailNotConfigured_Solution",
            nav: SettingsTab.Notifications);

        // Both active-session topics share one apply ID and one confirmation key, so they request
        // the same registered action; the button label falls back to addApply's default
        // Help_Common_Btn_ForceLogoff.
        addApply(HelpTopic.ActiveSessionConsole, "Help_ActiveSessionConsole_Title",
            "Help_ActiveSessionConsole_Solution",
            applyId: "enable-force-logoff",
            confirmKey: "Help_Apply_ForceLogoff_Confirm");

        addApply(HelpTopic.ActiveSessionRdp, "Help_ActiveSessionRdp_Title",
            "Help_ActiveSessionRdp_Solution",
            applyId: "enable-force-logoff",
            confirmKey: "Help_Apply_ForceLogoff_Confirm");

        add(HelpTopic.StoreConnectionFailed, "Help_StoreConnectionFailed_Title",
            "Help_StoreConnectionFailed_Solution",
            nav: SettingsTab.Security);

        // addNone entries carry no actions: Actions keeps the empty list from HelpTopicEntry's
        // initializer, and PersistDismiss stays false.
        addNone(HelpTopic.StoreNotWritable, "Help_StoreNotWritable_Title",
            "Help_StoreNotWritable_Solution");

        addNone(HelpTopic.StoreNotProvidedByHost, "Help_StoreNotProvidedByHost_Title",
            "Help_StoreNotProvidedByHost_Solution");

        addNone(HelpTopic.StoreLowSpace, "Help_StoreLowSpace_Title",
            "Help_StoreLowSpace_Solution");

        add(HelpTopic.ScheduledTaskFailed, "Help_ScheduledTaskFailed_Title",
            "Help_ScheduledTaskFailed_Solution",
            nav: SettingsTab.Security);

        addNone(HelpTopic.TargetUnreachableAfterReboot, "Help_TargetUnreachableAfterReboot_Title",
            "Help_TargetUnreachableAfterReboot_Solution");

        addNone(HelpTopic.ImagingTimeout, "Help_ImagingTimeout_Title",
            "Help_ImagingTimeout_Solution");

        // ── Sync: target-side browse failures ─────────────────────────────────
        add(HelpTopic.SyncTargetWinRm, "Help_SyncTargetWinRm_Title",
            "Help_SyncTargetWinRm_Solution",
            cmd: "Help_SyncTargetWinRm_Cmd");

        add(HelpTopic.SyncTargetSmbBlocked, "Help_SyncTargetSmbBlocked_Title",
            "Help_SyncTargetSmbBlocked_Solution",
            cmd: "Help_SyncTargetSmbBlocked_Cmd");

        // ── Port / firewall ──
        addApply(HelpTopic.Port8745NoComm, "Help_Port8745NoComm_Title",
            "Help_Port8745NoComm_Solution",
            applyId: "set-feedback-port-443",
            confirmKey: "Help_Apply_SetPort443_Confirm",
            nav: SettingsTab.VDiskImaging,
            labelKey: "Help_Common_Btn_SetPort443");

        addNone(HelpTopic.RebootNotPerformed, "Help_RebootNotPerformed_Title",
            "Help_RebootNotPerformed_Solution");

        // This entry gets two actions in this order: CopyCommand, then Navigate to VDiskImaging,
        // because add appends the copy action before the navigate action.
        add(HelpTopic.FeedbackListenerFailed, "Help_FeedbackListenerFailed_Title",
            "Help_FeedbackListenerFailed_Solution",
            cmd: "Help_FeedbackListenerFailed_Cmd",
            nav: SettingsTab.VDiskImaging);

        add(HelpTopic.FeedbackPortRejected, "Help_FeedbackPortRejected_Title",
            "Help_FeedbackPortRejected_Solution",
            nav: SettingsTab.VDiskImaging);

        addNone(HelpTopic.FeedbackPortDeferred, "Help_FeedbackPortDeferred_Title",
            "Help_FeedbackPortDeferred_Solution");

        add(HelpTopic.CustomScriptFailed, "Help_CustomScriptFailed_Title",
            "Help_CustomScriptFailed_Solution",
            nav: SettingsTab.VDiskImaging);

        add(HelpTopic.CustomScriptMtFailed, "Help_CustomScriptMtFailed_Title",
            "Help_CustomScriptMtFailed_Solution",
            nav: SettingsTab.VDiskImaging);

        // ── Network diagnostics ───────────────────────────────────────────────
        addNone(HelpTopic.DnsUnresolved, "Help_DnsUnresolved_Title", "Help_DnsUnresolved_Solution");

        add(HelpTopic.EvbenorUnavailable, "Help_EvbenorUnavailable_Title", "Help_EvbenorUnavailable_Solution",
            cmd: "Help_EvbenorUnavailable_Cmd");

        // Locale keys need not repeat the enum name; this topic uses the Help_DefenderRealtime_
        // prefix.
        add(HelpTopic.DefenderRealtimeActive, "Help_DefenderRealtime_Title",
            "Help_DefenderRealtime_Solution",
            cmd: "Help_DefenderRealtime_Cmd");

        // ── Startup notices (dismissable) ─────────────────────────────────────
        addDismiss(HelpTopic.MasterTargetStaticIp, "Help_MtStaticIp_Title",
            "Help_MtStaticIp_Solution",
            cmd: "Help_MtStaticIp_Cmd");

        // With neither cmd nor applyId, addDismiss produces an empty action list but still sets
        // PersistDismiss, so dismissing is the only thing the user can do with this notice.
        addDismiss(HelpTopic.CommunityFeedUnreachable, "Help_CommunityFeed_Title",
            "Help_CommunityFeed_Solution");

        // This dismissable notice gets exactly one Apply action, labelled
        // Help_RdpTimeLimit_Btn_Apply, and no copy action.
        addDismiss(HelpTopic.RdpSessionTimeLimit, "Help_RdpTimeLimit_Title",
            "Help_RdpTimeLimit_Solution",
            applyId: "disable-rdp-session-timelimit", confirmKey: "Help_RdpTimeLimit_Confirm");

        addDismiss(HelpTopic.SecureBootCertsMissing, "Help_SecureBootCerts_Title",
            "Help_SecureBootCerts_Solution",
            cmd: "Help_SecureBootCerts_Cmd");

        addDismiss(HelpTopic.SecureBootKekMissing, "Help_SecureBootKek_Title",
            "Help_SecureBootKek_Solution");

        // The local helpers below are declared after the return, but they are still in scope for
        // the whole method and capture d.
        return d;

        // ── local helpers ─────────────────────────────────────────────────────
        void add(HelpTopic t, string title, string solution,
                 string? cmd = null, SettingsTab? nav = null)
        {
            var actions = new List<HelpAction>();
            // The copy action is added first, so its button comes before the settings button in
            // Actions order.
            if (cmd is not null) actions.Add(new() { Kind = HelpActionKind.CopyCommand,
                LabelKey = "Help_Common_Btn_CopyCmd", CommandKey = cmd });
            if (nav is not null) actions.Add(new() { Kind = HelpActionKind.Navigate,
                LabelKey = "Help_Common_Btn_OpenSettings", NavigateTo = nav });
            // Topic is set from the same value used as the key, so every entry's Topic equals the
            // dictionary key it is stored under.
            d[t] = new() { Topic = t, TitleKey = title, SolutionKey = solution, Actions = actions };
        }

        void addNone(HelpTopic t, string title, string solution)
            => d[t] = new() { Topic = t, TitleKey = title, SolutionKey = solution };

        // Works like add, except the optional second action is Apply instead of Navigate, and
        // PersistDismiss is set to true on every entry it builds.
        void addDismiss(HelpTopic t, string title, string solution,
                 string? cmd = null, string? applyId = null, string? confirmKey = null)
        {
            var actions = new List<HelpAction>();
            if (cmd is not null) actions.Add(new() { Kind = HelpActionKind.CopyCommand,
                LabelKey = "Help_Common_Btn_CopyCmd", CommandKey = cmd });
            // The label key here is fixed no matter which topic is registered; ConfirmKey is
            // passed through as given.
            if (applyId is not null) actions.Add(new() { Kind = HelpActionKind.Apply,
                LabelKey = "Help_RdpTimeLimit_Btn_Apply", ApplyId = applyId, ConfirmKey = confirmKey });
            d[t] = new() { Topic = t, TitleKey = title, SolutionKey = solution,
                           Actions = actions, PersistDismiss = true };
        }

        // Always adds an Apply action, placed between an optional copy action and an optional
        // navigate action. For example, Port8745NoComm passes no cmd, so its Actions are [Apply
        // set-feedback-port-443 labelled Help_Common_Btn_SetPort443, Navigate to VDiskImaging].
        void addApply(HelpTopic t, string title, string solution,
                 string applyId, string confirmKey,
                 string? cmd = null, SettingsTab? nav = null,
                 string labelKey = "Help_Common_Btn_ForceLogoff")
        {
            var actions = new List<HelpAction>();
            if (cmd is not null) actions.Add(new() { Kind = HelpActionKind.CopyCommand,
                LabelKey = "Help_Common_Btn_CopyCmd", CommandKey = cmd });
            actions.Add(new() { Kind = HelpActionKind.Apply,
                LabelKey = labelKey,
                ApplyId = applyId, ConfirmKey = confirmKey });
            if (nav is not null) actions.Add(new() { Kind = HelpActionKind.Navigate,
                LabelKey = "Help_Common_Btn_OpenSettings", NavigateTo = nav });
            d[t] = new() { Topic = t, TitleKey = title, SolutionKey = solution, Actions = actions };
        }
    }

    // ── Dismiss-Key helpers ───────────────────────────────────────────────────

    /// <summary>Canonical pref key for an exact topic+context dismiss record.</summary>
    public static string DismissKey(HelpTopic topic, string context)
        => $"{topic}|{context}";

    /// <summary>
    /// Prefix used to match dismissed keys for a topic regardless of context.
    /// Callers check <c>dismiss.StartsWith(DismissKeyPrefix(topic), Ordinal)</c>.
    /// </summary>
    public static string DismissKeyPrefix(HelpTopic topic)
        => $"{topic}|";
}

/// <summary>
/// One explicit user-initiated action a help entry vends; the UI host translates
/// <see cref="Kind"/> into the appropriate clipboard write, apply action
/// or navigation request — HelpCatalog stores only locale keys.
/// </summary>
public sealed class HelpAction
{
    /// <summary>
    /// An action left without Kind gets the enum's zero value; every action built in Build sets
    /// Kind explicitly.
    /// </summary>
    public HelpActionKind Kind     { get; init; }
    /// <summary>Locale key for the button label.</summary>
    public string LabelKey  { get; init; } = "";
    /// <summary>Locale key for the remediation command template (<see cref="HelpActionKind.CopyCommand"/> only).</summary>
    public string? CommandKey  { get; init; }
    /// <summary>Target tab for <see cref="HelpActionKind.Navigate"/> actions.</summary>
    public SettingsTab? NavigateTo { get; init; }
    /// <summary>Registered apply-surface ID for <see cref="HelpActionKind.Apply"/> actions.</summary>
    public string? ApplyId    { get; init; }
    /// <summary>Locale key for the confirmation message shown before executing an apply action.</summary>
    public string? ConfirmKey { get; init; }
}

/// <summary>
/// Pairs a topic with the locale keys of its title and solution, the ordered actions offered, and
/// whether a dismissal is remembered; Build sets these through object initializers.
/// </summary>
public sealed class HelpTopicEntry
{
    public HelpTopic Topic        { get; init; }
    /// <summary>Locale key for the title.</summary>
    public string       TitleKey   { get; init; } = "";
    /// <summary>Locale key for the solution text.</summary>
    public string       SolutionKey { get; init; } = "";
    /// <summary>
    /// Defaults to an empty list, so entries built without actions, as addNone builds them, never
    /// expose null.
    /// </summary>
    public IReadOnlyList<HelpAction> Actions { get; init; } = new List<HelpAction>();
    /// <summary>
    /// True for startup notices: the user may permanently suppress the notice.
    /// When true the host pass writes DismissKey(Topic, context) to prefs and
    /// filters out future notices whose dismiss key starts with DismissKeyPrefix(Topic).
    /// </summary>
    public bool PersistDismiss { get; init; }
}
