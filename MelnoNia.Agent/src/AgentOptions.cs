namespace MelnoNia.Agent;

/// <summary>
/// The command line the App builds for the scheduled task: "--switch value" pairs, where a quoted
/// value may be empty, plus the bare flags --debug-log and --seal-debug. Missing or unreadable
/// values keep their defaults.
/// </summary>
internal sealed class AgentOptions
{
    public string Store { get; init; } = "";
    public string Name { get; init; } = "";
    public string Wizard { get; init; } = "";
    public int Speed { get; init; } = 10;
    public bool DisableMachinePwChange { get; init; }
    public bool DisableRdsFairShare { get; init; }
    public bool SetSanPolicyOnline { get; init; }
    public string SealingScript { get; init; } = "";
    public string PostSealingScript { get; init; } = "";
    public int ScriptTimeout { get; init; } = 90;
    public bool HygieneDns { get; init; }
    public bool HygieneDhcp { get; init; }
    public string HygieneControlSets { get; init; } = "";
    public bool Cleanup { get; init; }
    public bool DisableUpdates { get; init; }
    public bool CheckReboot { get; init; }
    public string Lang { get; init; } = "";
    public bool DebugLog { get; init; }
    public bool SealDebug { get; init; }
    public string FeedbackIp { get; init; } = "";
    public int FeedbackPort { get; init; }
    public Guid JobId { get; init; }
    public string FeedbackPin { get; init; } = "";
    public string FeedbackAuth { get; init; } = "";

    /// <summary>
    /// Tokens that do not start with "--" are skipped unless they follow a switch. The token after
    /// any switch other than the two flags is always taken as its value, even when it starts with
    /// "--", and a switch at the very end gets "".
    /// </summary>
    internal static AgentOptions Parse(string[] args)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var flags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--")) continue;
            var key = args[i][2..].ToLowerInvariant();
            if (key is "debug-log" or "seal-debug") { flags.Add(key); continue; }
            // A repeated switch overwrites the earlier value, so the last one wins.
            values[key] = i + 1 < args.Length ? args[++i] : "";
        }

        string S(string key) => values.TryGetValue(key, out var v) ? v : "";
        // Only "true" or "false" in any letter case give a value; "1", "yes" or an empty value
        // read as false.
        bool B(string key) => bool.TryParse(S(key), out var b) && b;
        // A non-numeric value keeps the fallback, so "--speed fast" gives 10. Negative numbers are
        // accepted as given.
        int I(string key, int fallback) => int.TryParse(S(key), out var n) ? n : fallback;

        return new AgentOptions
        {
            Store = S("store"),
            Name = S("name"),
            Wizard = S("wizard"),
            Speed = I("speed", 10),
            DisableMachinePwChange = B("disable-machine-pw-change"),
            DisableRdsFairShare = B("disable-rds-fairshare"),
            SetSanPolicyOnline = B("set-san-policy-online"),
            SealingScript = S("sealing-script"),
            PostSealingScript = S("post-sealing-script"),
            ScriptTimeout = I("script-timeout", 90),
            HygieneDns = B("hygiene-dns"),
            HygieneDhcp = B("hygiene-dhcp"),
            HygieneControlSets = S("hygiene-controlsets"),
            Cleanup = B("cleanup"),
            DisableUpdates = B("disable-updates"),
            CheckReboot = B("check-reboot"),
            Lang = S("lang"),
            DebugLog = flags.Contains("debug-log"),
            SealDebug = flags.Contains("seal-debug"),
            FeedbackIp = S("feedback-ip"),
            FeedbackPort = I("feedback-port", 0),
            JobId = Guid.TryParse(S("job-id"), out var jobId) ? jobId : Guid.Empty,
            FeedbackPin = S("feedback-pin"),
            FeedbackAuth = S("feedback-auth"),
        };
    }
}
