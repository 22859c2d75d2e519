/*
 * Builds English or German prompts for an AI completion provider from disk snapshots, snapshot
 * comparisons and vDisk inventories, and returns the model's text, or a rule-based fallback when
 * the provider reports failure. Each public analysis method turns its data into one prompt string,
 * sends it through the shared IAIProvider and trims the reply. The language given at construction
 * picks the text in every method. The single-vDisk analysis adds a second step: it cuts the reply
 * to its first section header, collects lines still carrying a not-verified marker, asks the
 * provider for those versions in a short numbered follow-up prompt, parses the numbered answer and
 * writes the values back into the report. That step runs only when the provider reports web-search
 * support and WithWebSearch(true) was called on the instance before the analysis.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using WelvaTo.Core.AI;
using WelvaTo.Core.Compare;
using WelvaTo.Core.Snapshot;
using Serilog;

namespace WelvaTo.Core.AI;

/// <summary>
/// Holds one provider and one language for its lifetime. The only mutable state is the web-search
/// flag, so every caller that shares an instance also shares that flag.
/// </summary>
public class AIAnalysisService
{
    /// <summary>
    /// The single provider used for every call, including the follow-up verify call, so tokens and
    /// searches from both calls are billed against it.
    /// </summary>
    private readonly IAIProvider _provider;
    /// <summary>
    /// Only the exact string "en" selects English; any other code, such as "de", "EN" or "fr",
    /// gives German text everywhere, because every method tests this value with ordinal equality.
    /// </summary>
    private readonly string _language;
    private bool IsEn => _language == "en";
    /// <summary>
    /// Starts false, so the verify pass in AnalyzeSingleVDiskAsync stays off until
    /// WithWebSearch(true) sets it; the method returns the same instance, which allows new
    /// AIAnalysisService(p, "en").WithWebSearch(true) as one expression.
    /// </summary>
    private bool _webSearchEnabled;               // UI setting or policy

    /// <summary>
    /// Stores both arguments as given, with no checks; the language code is only compared later,
    /// never normalised.
    /// </summary>
    public AIAnalysisService(IAIProvider provider, string language = "de")
    {
        _provider = provider;
        _language = language;
    }

    /// <summary>Exposes the underlying provider so callers can do billing / model reporting.</summary>
    public IAIProvider GetProvider() => _provider;

    /// <summary>
    /// Date + description of changes (e.g. new Citrix build, Windows updates, software changes).
    /// </summary>
    public async Task<string> GenerateVDiskDescriptionAsync(
        DiskSnapshot current, DiskSnapshot? previous, CancellationToken ct = default)
    {
        // With no previous snapshot the prompt gets a fixed "first image" sentence instead of a
        // diff; otherwise BuildChangesSection runs a full comparison with the previous snapshot as
        // the older side.
        var changes = previous != null
            ? BuildChangesSection(current, previous, _language)
            : IsEn ? "First image — no predecessor available." : "Erstes Image — kein Vorgaenger vorhanden.";

        // The same day-first pattern, day.month.year hours:minutes, is used in both languages, so
        // the date the model is told to start with looks the same in English and German output.
        var date = current.CreatedAt.ToString("dd.MM.yyyy HH:mm");
        var osSummary = current.OperatingSystem.Caption + " Build " + current.OperatingSystem.BuildNumber;
        // Used space comes preformatted from DiskUsage, while the total goes through FormatBytes,
        // which rounds to whole binary units: a TotalBytes of 68,719,476,736 becomes "64 GB".
        var diskStr = IsEn
            ? current.DiskUsage.UsedFormatted + " of " + FormatBytes(current.DiskUsage.TotalBytes)
            : current.DiskUsage.UsedFormatted + " von " + FormatBytes(current.DiskUsage.TotalBytes);

        // The quoted sample reply shows the model the expected shape: the date first, then the
        // changes, then disk usage, all in at most three sentences.
        var exampleSuffix = IsEn
            ? "\"11.05.2025: Citrix Workspace App updated to 2402. 4 cumulative Windows Updates applied. Disk usage: 38 GB.\""
            : "\"11.05.2025: Citrix Workspace App auf 2402 aktualisiert. 4 kumulative Windows Updates eingespielt. Disk-Nutzung: 38 GB.\"";

        var prompt = IsEn
            ? $"You are a Citrix EVBENOR administrator. Create a concise vDisk description (max. 3 sentences, in English) based on this information:\n\n" +
              $"Date: {date}\nMaster Target: {current.ComputerName}\nOS: {osSummary}\nDisk usage: {diskStr}\n\n{changes}\n\n" +
              $"Format: Brief, factual, for admins. Start with the date.\n" +
              $"Example: {exampleSuffix}"
            : $"Du bist ein Citrix EVBENOR Administrator. Erstelle eine praegnante vDisk-Beschreibung (max. 3 Saetze, auf Deutsch) basierend auf diesen Informationen:\n\n" +
              $"Datum: {date}\nMaster Target: {current.ComputerName}\nOS: {osSummary}\nDisk-Nutzung: {diskStr}\n\n{changes}\n\n" +
              $"Format: Kurz, sachlich, fuer Admins. Beginne mit dem Datum.\n" +
              $"Beispiel: {exampleSuffix}";

        // A single call with no retry; the prompt holds the date, machine name, OS, disk usage and
        // the changes text built above.
        var response = await _provider.CompleteAsync(prompt, ct);
        // When the provider reports failure, the error is only logged and the caller receives the
        // rule-based text from GenerateFallbackDescription, so the caller cannot tell it apart
        // from a model reply by type.
        if (!response.Success)
        {
            Log.Warning("AI description failed: {Error}", response.ErrorMessage);
            // Fallback: rule-based description
            return GenerateFallbackDescription(current, previous, _language);
        }

        // Trim removes the leading and trailing whitespace or newlines that models often add
        // around the text.
        return response.Content.Trim();
    }

    /// <summary>
    /// Root cause analysis of changes between image versions.
    /// </summary>
    public async Task<string> AnalyzeCompareResultAsync(
        CompareResult diff, string? reportedIssue = null, CancellationToken ct = default)
    {
        // The prompt is built in a fixed order: role and rules, optional reported issue, the two
        // version headers, the change lists capped per category, then the required four-part
        // answer layout.
        var prompt = new StringBuilder();

        if (IsEn)
        {
            prompt.AppendLine("You are a Citrix EVBENOR Architect. Analyze the following changes between two vDisk versions.");
            // The "not in the diff means unchanged" rule matters because only the capped lists
            // below reach the model; items past each cap are invisible to it.
            prompt.AppendLine("IMPORTANT: Do NOT speculate about components not mentioned. If something is not in the diff, it has not changed.");
            prompt.AppendLine("Vendor assignments: FSLogix=Microsoft (NOT Citrix), CrowdStrike Falcon=CrowdStrike Inc. (NOT Citrix), WEM/VDA/EVBENOR/Workspace App=Citrix.");
            prompt.AppendLine("Always verify versions via web search. If not possible: mark as '[not verified]', do not guess.");
        }
        else
        {
            prompt.AppendLine("Du bist Citrix EVBENOR Architekt. Analysiere die folgenden Aenderungen zwischen zwei vDisk-Versionen.");
            prompt.AppendLine("WICHTIG: Spekuliere NICHT ueber Komponenten die nicht erwaehnt werden. Wenn etwas nicht im Diff steht, hat es sich nicht geaendert.");
            prompt.AppendLine("Hersteller-Zuordnungen: FSLogix=Microsoft (NICHT Citrix), CrowdStrike Falcon=CrowdStrike Inc. (NICHT Citrix), WEM/VDA/EVBENOR/Workspace App=Citrix.");
            prompt.AppendLine("Versionen IMMER per Web-Recherche verifizieren. Wenn nicht moeglich: '[nicht verifiziert]' kennzeichnen, nicht raten.");
        }

        prompt.AppendLine();

        // The reported-issue line appears only for a non-empty string; null and "" both leave it
        // out.
        if (!string.IsNullOrEmpty(reportedIssue))
            prompt.AppendLine((IsEn ? "Reported issue: " : "Gemeldetes Problem: ") + reportedIssue);

        // SnapshotA is always called Version A and SnapshotB Version B, with date-only stamps, so
        // the "New updates in Version B" heading below depends on the diff being built with the
        // older snapshot as A.
        prompt.AppendLine((IsEn ? "Version A: " : "Version A: ") + diff.SnapshotA.VDiskName + " (" + diff.SnapshotA.CreatedAt.ToString("dd.MM.yyyy") + ")");
        prompt.AppendLine((IsEn ? "Version B: " : "Version B: ") + diff.SnapshotB.VDiskName + " (" + diff.SnapshotB.CreatedAt.ToString("dd.MM.yyyy") + ")");

        // A category with no entries gets neither a heading nor lines. Each list is cut to its
        // first entries in diff order: 20 updates, 10 added programs, 10 updated programs, 5
        // services. For example, 35 added updates show the first 20 and say nothing about the
        // other 15.
        if (diff.AddedUpdates.Any())
        {
            prompt.AppendLine(IsEn ? "\nNew updates in Version B:" : "\nNeu eingespielt in Version B:");
            foreach (var u in diff.AddedUpdates.Take(20))
                prompt.AppendLine("  - " + u.HotFixID + ": " + u.Description);
        }
        if (diff.AddedSoftware.Any())
        {
            prompt.AppendLine(IsEn ? "\nNewly installed software:" : "\nNeu installierte Software:");
            foreach (var s in diff.AddedSoftware.Take(10))
                prompt.AppendLine("  - " + s.Name + " " + s.VersionB);
        }
        if (diff.UpdatedSoftware.Any())
        {
            prompt.AppendLine(IsEn ? "\nUpdated software:" : "\nAktualisierte Software:");
            foreach (var s in diff.UpdatedSoftware.Take(10))
                prompt.AppendLine("  - " + s.Name + ": " + s.VersionA + " -> " + s.VersionB);
        }
        // Services are listed as start-type transitions, StartTypeA then StartTypeB, so a service
        // whose start type moved from manual to automatic appears as "Manual -> Auto" under its
        // display name.
        if (diff.ChangedServices.Any())
        {
            prompt.AppendLine(IsEn ? "\nChanged services:" : "\nGeaenderte Dienste:");
            foreach (var s in diff.ChangedServices.Take(5))
                prompt.AppendLine("  - " + s.DisplayName + ": " + s.StartTypeA + " -> " + s.StartTypeB);
        }

        // The numbered answer headings fix the layout of the reply; no code parses them, so the
        // model's text is returned as is.
        if (IsEn)
        {
            prompt.AppendLine("\nAnswer in English with the following structure:");
            prompt.AppendLine("1. PROBABLE CAUSE:");
            prompt.AppendLine("2. AFFECTED COMPONENTS:");
            prompt.AppendLine("3. RECOMMENDATION:");
            prompt.AppendLine("4. RISK ASSESSMENT: Low / Medium / High");
        }
        else
        {
            prompt.AppendLine("\nAntworte auf Deutsch mit folgender Struktur:");
            prompt.AppendLine("1. WAHRSCHEINLICHE URSACHE:");
            prompt.AppendLine("2. BETROFFENE KOMPONENTEN:");
            prompt.AppendLine("3. EMPFEHLUNG:");
            prompt.AppendLine("4. RISIKOBEWERTUNG: Niedrig / Mittel / Hoch");
        }

        // Unlike the description method, a failed response here puts the provider's error message
        // at the top of the returned text, followed by the rule-based analysis of the same diff.
        var response = await _provider.CompleteAsync(prompt.ToString(), ct);
        if (!response.Success)
        {
            Log.Warning("AI analysis failed: {Error}", response.ErrorMessage);
            return (IsEn ? "AI analysis not available: " : "KI-Analyse nicht verfuegbar: ") + response.ErrorMessage + "\n\n" + GenerateFallbackAnalysis(diff, _language);
        }

        return response.Content.Trim();
    }

    /// <summary>
    /// Analyzes a single vDisk inventory:
    /// component versions + OS + security-relevant software → fitness report.
    /// Returns the raw provider response so callers can surface token/cost metrics.
    /// </summary>
    public async Task<AIResponse> AnalyzeSingleVDiskAsync(
        DiskInventory inv, string? evbenorServerVersion = null, CancellationToken ct = default)
    {
        // The whole prompt comes from BuildSingleVDiskPrompt, which is public so its text can be
        // checked without a model call.
        var response = await _provider.CompleteAsync(
            BuildSingleVDiskPrompt(inv, evbenorServerVersion), ct);
        // A failed response goes back unchanged, error and all, with no trimming and no verify
        // pass, so callers read Success and ErrorMessage from the first call.
        if (!response.Success) return response;

        // Drops any preamble before the first "## 1." header that the prompt's output rule asks
        // for; when the header is missing, the content stays as received.
        var content = TrimToMarker(response.Content, "## 1.");

        // Verify pass: collect-then-fill — the open "[not verified]" list is answered in a
        // small follow-up call and the results are filled in. A failed pass keeps the marker.
        // Providers without web search skip this entirely.
        if (_provider.SupportsWebSearch && _webSearchEnabled)
        {
            // The verify pass returns zero tokens and zero searches whenever it made no successful
            // call, so the additions below change nothing in that case.
            var (verified, tokens, searches) = await VerifyUnverifiedAsync(content, ct);
            content = verified;
            // A non-destructive with-copy adds the second call's cost to the first call's
            // counters, so callers billing on TokensUsed and WebSearchesUsed see the total for
            // both calls.
            response = response with
            {
                TokensUsed = response.TokensUsed + tokens,
                WebSearchesUsed = response.WebSearchesUsed + searches
            };
        }

        // Only Content is replaced, by the trimmed and possibly filled text; every other field
        // keeps the first call's values plus the verify cost added above.
        return response with { Content = content };
    }

    /// <summary>Web search is decided by the caller (settings + policy), not guessed from models.</summary>
    public AIAnalysisService WithWebSearch(bool enabled) { _webSearchEnabled = enabled; return this; }

    /// <summary>
    /// Cap of products handed to the verify pass.
    /// </summary>
    public const int MaxVerifyProducts = 8;

    /// <summary>
    /// Cap of third-party products listed in the single-vDisk prompt.
    /// </summary>
    public const int MaxThirdPartyProducts = 6;

    /// <summary>
    /// Open [not verified] markers at line starts: bold component lines with an optional
    /// version, or plain list items with name and version.
    /// </summary>
    private static readonly Regex NvLineRx = new(
        @"^(?<prefix>(?:-\s+)?\*\*(?<name>[^*]+)\*\*\s*(?<ver>[0-9][\w.\-]*)?[^\n]*?)\[(?<nv>nicht verifiziert|not verified)\]" +
        @"|^(?<prefix>-\s+(?<name>[A-Za-z][A-Za-z0-9 .+#()/]{2,60}?)\s+(?<ver>[0-9][\w.\-]+)\b[^\n]*?)\[(?<nv>nicht verifiziert|not verified)\]",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>
    /// Matched as case-insensitive substrings of software names, in list order, by
    /// SelectSecurityRelevantSoftware. Because that method stops at MaxThirdPartyProducts (6),
    /// entries near the top of this list take the slots first when more than six patterns match.
    /// </summary>
    private static readonly string[] SecurityRelevantPatterns =
    {
        "Adobe Acrobat", "Adobe Reader", "Foxit",
        "Microsoft 365", "Microsoft Office", "Office 16", "Office Professional",
        "Microsoft Edge", "Google Chrome", "Mozilla Firefox",
        "Java", "Oracle",
        "7-Zip", "WinRAR", "Notepad++",
        "OneDrive", "Microsoft Teams", "Zoom", "VLC", "Visual C++"
    };

    /// <summary>Asked products with their open-marker rows, bounded to <see cref="MaxVerifyProducts"/>.</summary>
    public static List<(string Name, string Version)> FindUnverified(string content)
    {
        // Collects each distinct product name that still carries an open marker, in the order the
        // lines appear in the report, together with the installed version shown on that line.
        var found = new List<(string Name, string Version)>();
        // NvLineRx runs in multiline, case-insensitive mode and matches two line shapes that start
        // a line. The first is an optionally dashed bold name with an optional version, e.g. "-
        // **Agent X** 7.1 - currently available: [not verified]", giving name "Agent X" and ver
        // "7.1". The second is a dashed item "- Tool Y 3.2.0 - current: [not verified]", giving
        // name "Tool Y" and ver "3.2.0". The "prefix" group covers everything up to the first
        // marker on the line.
        foreach (Match m in NvLineRx.Matches(content))
        {
            var name = m.Groups["name"].Value.Trim();
            var version = m.Groups["ver"].Value.Trim();
            // A bold line without a separate version slot may hold the version inside the bold
            // name, e.g. "**Agent X 7.1**" yields name "Agent X 7.1" and an empty ver; the tail
            // regex splits it into "Agent X" and "7.1".
            if (version.Length == 0)
            {
                // no version slot — product name may carry the installed version as its tail
                var tail = Regex.Match(name, @"\s([0-9][\w.\-]*)$");
                if (tail.Success) { version = tail.Groups[1].Value; name = name[..tail.Index].Trim(); }
            }
            // Names that end up empty are skipped, and so is a second row for a name already
            // collected, compared without case. A product that appears twice is asked once, and
            // ApplyVerified later fills both rows by name.
            if (name.Length == 0 || found.Any(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) continue;
            found.Add((name, version));
            // Stops after MaxVerifyProducts (8) distinct names; markers for later products stay in
            // the report because they are never asked.
            if (found.Count >= MaxVerifyProducts) break;
        }
        return found;
    }

    /// <summary>
    /// "1. Product: version (source)" lines → product→version map. "unknown" answers are dropped;
    /// anything that cannot be tied to an asked product is ignored.
    /// </summary>
    public static Dictionary<string, string> ParseVerifyAnswer(string answer, List<(string, string)> asked)
    {
        // Keys are compared case-insensitively, so ApplyVerified finds a value even when the
        // model's report spells a name with different capitals than the asked list.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Splitting on '\n' and then trimming also removes the '\r' of CRLF line endings, so
        // answers with either line ending parse the same way.
        foreach (var raw in answer.Split('\n'))
        {
            var line = raw.Trim();
            // A line has to start with a number followed by "." or ")", then a name, a colon and a
            // value. The name is matched lazily up to the first colon and is otherwise ignored;
            // only the number ties a line to a product. For example, "2) Tool Y: 3.3.1 (vendor
            // host)" gives index 1 and value "3.3.1 (vendor host)".
            var m = Regex.Match(line, @"^(\d+)[.)]\s*(.+?):\s*(.+)$");
            if (!m.Success) continue;
            var idx = int.Parse(m.Groups[1].Value) - 1;
            // The number is 1-based because VerifyUnverifiedAsync numbers its list from 1. Numbers
            // outside 1..asked.Count, such as 0 or 9 when eight were asked, are dropped.
            if (idx < 0 || idx >= asked.Count) continue;
            var value = m.Groups[3].Value.Trim();
            // Empty values and answers starting with "unknown" or "unbekannt" (any case) are left
            // out of the map, so ApplyVerified leaves their markers in place.
            if (value.Length == 0 ||
                value.StartsWith("unknown", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("unbekannt", StringComparison.OrdinalIgnoreCase)) continue;
            // Keyed by the asked name, not by the name the model wrote. If two lines carry the
            // same number, the later one wins.
            map[asked[idx].Item1] = value;
        }
        return map;
    }

    /// <summary>Fills verified versions into the matching marker lines, replacing the marker.</summary>
    public static string ApplyVerified(string content, Dictionary<string, string> verified)
    {
        // With nothing verified, the input string is returned as is and no regex pass runs.
        if (verified.Count == 0) return content;
        // Each marker match is rebuilt as its prefix plus the verified value, and the text after
        // the marker on that line is kept because the match ends at the closing bracket. With
        // Agent X mapped to "7.2 (vendor host)", "- **Agent X** 7.1 - currently available: [not
        // verified]" becomes "- **Agent X** 7.1 - currently available: 7.2 (vendor host)".
        return NvLineRx.Replace(content, m =>
        {
            var name = m.Groups["name"].Value.Trim();
            // The same tail split as in FindUnverified, so a bold name like "Agent X 7.1" is
            // looked up as "Agent X", matching the key stored for it; names from the dashed form
            // already exclude the version.
            var tail = Regex.Match(name, @"\s([0-9][\w.\-]*)$");   // k=v asked form carries "name version"
            if (tail.Success) name = name[..tail.Index].Trim();
            // Lines whose name has no verified value, including products past the cap of eight,
            // keep their full original match and so their marker.
            return verified.TryGetValue(name, out var v) ? m.Groups["prefix"].Value + v : m.Value;
        });
    }

    /// <summary>
    /// Collect-then-fill verify pass. Returns the content with verified versions filled in and the
    /// tokens/searches the pass spent. On any failure the original content comes back unchanged —
    /// the verify pass can improve an assessment but never degrade one.
    /// </summary>
    private async Task<(string Content, int Tokens, int Searches)> VerifyUnverifiedAsync(string content, CancellationToken ct)
    {
        // No open markers means no second call and zero added cost.
        var asked = FindUnverified(content);
        if (asked.Count == 0) return (content, 0, 0);

        try
        {
            // The instruction asks for the exact "N. product: value (host)" or "N. product:
            // unknown" line shape that ParseVerifyAnswer reads, so the two have to be changed
            // together.
            const string instruction =
                "For each product below, find the CURRENTLY AVAILABLE version on the vendor's own website " +
                "(exactly one web search per product; docs.citrix.com for Citrix, learn.microsoft.com for FSLogix/Microsoft). " +
                "For Citrix LTSR versions name the latest CU of the SAME branch; for CR the latest CR. " +
                "Output exactly one line per product: \"N. <product>: <version or CU> (<source host>)\" " +
                "- or \"N. <product>: unknown\" if the vendor page did not state it. No other text.";

            var prompt = new StringBuilder();
            prompt.AppendLine(instruction);
            prompt.AppendLine();
            // Numbering starts at 1 to match the index - 1 step in ParseVerifyAnswer. For example,
            // ("Agent X", "7.1") at position 0 becomes "1. Agent X (installed: 7.1)", and an entry
            // with an empty version gets no parenthesis.
            for (var i = 0; i < asked.Count; i++)
                prompt.AppendLine((i + 1) + ". " + asked[i].Name + (asked[i].Version.Length > 0 ? " (installed: " + asked[i].Version + ")" : ""));

            var response = await _provider.CompleteAsync(prompt.ToString(), ct);
            // On a failed response the content comes back unchanged and the counters are reported
            // as zero, so cost from a failed verify call is not added to the first response.
            if (!response.Success)
            {
                Log.Warning("Verify pass failed: {Err}", response.ErrorMessage);
                return (content, 0, 0);
            }

            // The parsed map is logged by count only; the values go straight into ApplyVerified.
            var verified = ParseVerifyAnswer(response.Content, asked);
            Log.Information("Verify pass: {Asked} asked, {Found} verified, {Searches} searches",
                asked.Count, verified.Count, response.WebSearchesUsed);

            // The verify call's tokens and searches go back to AnalyzeSingleVDiskAsync, which adds
            // them to the first response.
            return (ApplyVerified(content, verified), response.TokensUsed, response.WebSearchesUsed);
        }
        catch (Exception ex)
        {
            // Any exception in the pass, including cancellation through the token, is logged and
            // the unchanged content is returned with zero cost, so the first analysis still
            // reaches the caller.
            Log.Warning("Verify pass failed: {Msg}", ex.Message);
            return (content, 0, 0);
        }
    }

    /// <summary>
    /// Drops any preamble before the first required section header.
    /// </summary>
    public static string TrimToMarker(string content, string marker)
    {
        // Null or empty content, or an empty marker, comes back as given.
        if (string.IsNullOrEmpty(content) || string.IsNullOrEmpty(marker)) return content;
        var idx = content.IndexOf(marker, StringComparison.Ordinal);
        // Trims only when the marker appears after position 0: "Let me check...\n## 1. COMPONENT"
        // becomes "## 1. COMPONENT", while a reply that already starts with the marker, or lacks
        // it, is unchanged. The search is ordinal and uses the first occurrence.
        return idx > 0 ? content[idx..] : content;
    }

    /// <summary>Public so the prompt can be tested without calling the model.</summary>
    public string BuildSingleVDiskPrompt(DiskInventory inv, string? evbenorServerVersion = null)
    {
        // A null, empty or whitespace-only server version counts as absent. This flag picks
        // between the two versions of rule 6, adds or leaves out the server line in the inventory,
        // and changes which items appear in sections 2 and 5.
        var hasServerVer = !string.IsNullOrWhiteSpace(evbenorServerVersion);
        var prompt = new StringBuilder();

        // The English and German branches hold largely parallel numbered rules, so a rule edited
        // in one language usually needs the matching edit in the other.
        if (IsEn)
        {
            prompt.AppendLine("You are an experienced Citrix administrator specializing in Citrix Provisioning (EVBENOR) and Citrix Virtual Apps and Desktops. Analyze the following vDisk configuration for production use in a EVBENOR environment.");
            prompt.AppendLine();
            prompt.AppendLine("STRICT RULES - FOLLOW THESE EXACTLY:");
            prompt.AppendLine("1. Do NOT speculate about components not in the inventory. Mention only what is listed; do not recommend installing anything that is not listed. Exception: security products other than CrowdStrike/Defender are not inventoried in detail - never state that no antivirus/EDR exists.");
            prompt.AppendLine("2. Attribute components correctly to their vendors:");
            prompt.AppendLine("   - FSLogix is from MICROSOFT, NOT Citrix (acquired 2018, now part of Microsoft / Windows / Azure Virtual Desktop).");
            prompt.AppendLine("   - Citrix Profile Management (UPM) is from CITRIX.");
            prompt.AppendLine("   - CrowdStrike Falcon is EDR, not a Citrix product.");
            prompt.AppendLine("   - WEM, VDA, EVBENOR, Workspace App, Citrix Diagnostics Facility (CDF) are Citrix.");
            // Rule 3 sets the literal marker "[not verified]" that NvLineRx and the verify pass
            // search for; if the wording here changes, those lines are no longer found or filled.
            prompt.AppendLine("3. NEVER evaluate versions from memory. Your training data is outdated. If web search is available, verify EVERY version against the official vendor source. If web search is NOT available, write instead of a version assessment: 'Version not verified - web search disabled'. DO NOT GUESS. This also applies to 'currently available': if you did not find the current version of a product in a vendor source, write \"[not verified]\" - NEVER derive it from a version scheme, a date or a pattern. A line that says \"[not verified]\" ENDS there: no estimate, no reasoning, no rating, no remark about attack surface or relevance.");
            prompt.AppendLine("4. Understand FSLogix versioning: Microsoft switched from 2.9.x to 3.YY.MMDD.HHMMS (date scheme) in February 2025. A 3.26.xxx version is from 2026, NOT 'outdated because < 2.9.x'. Verify via learn.microsoft.com/fslogix/overview-release-notes.");
            // Rule 5 requires the reply to begin with "## 1.", the marker that
            // AnalyzeSingleVDiskAsync passes to TrimToMarker to drop any text the model writes
            // before it.
            prompt.AppendLine("5. Be concise and concrete. No marketing language. Max. 650 words. OUTPUT FORMAT: the answer starts with the line \"## 1.\" and contains ONLY the five sections. NO sentence before it (\"I will...\", \"Let me...\"), NO comments between searches, NO summary after it.");

            // With a server version the model is told how to rate agent-versus-server differences;
            // without one it is told to leave that comparison out entirely, so it does not invent
            // a server version.
            if (hasServerVer)
            {
                prompt.AppendLine("6. EVBENOR TARGET DEVICE AGENT vs. EVBENOR SERVER: the EVBENOR Server version of this farm is in the inventory. The server streams targets of the same LTSR branch at the same or an earlier CU; for CR versions: agent equal to or older than the server. An agent that is OLDER than the server is SUPPORTED by Citrix (any branch - e.g. 2402 LTSR target on a 2603 CR server): rate MEDIUM if several CUs/releases behind (plan the target upgrade), otherwise LOW. Rate HIGH ONLY if the agent is NEWER than the server. Never claim a vendor statement you did not read in this analysis. Cite exact versions of both sides. NO speculation about farm details not in the inventory.");
            }
            else
            {
                prompt.AppendLine("6. THE INVENTORY CONTAINS ONLY THE MASTER TARGET. The EVBENOR Server version is NOT inventoried and is UNKNOWN. Do NOT check or speculate about EVBENOR Target Device Agent vs. EVBENOR Server compatibility - you only have one side of this comparison. Do NOT invent a server version. Do NOT generate mismatch warnings without data. The missing server version is NOT a risk and NOT a recommendation - it is simply not part of this analysis.");
            }

            prompt.AppendLine("7. LTSR BRANCHES ARE INDEPENDENT RELEASE TRAINS. If the installed version belongs to an LTSR branch (e.g. '2402 LTSR CU1'): search ONLY for later CUs within the SAME LTSR branch (e.g. 2402 LTSR CU2, CU3...) at the branch-specific URL (docs.citrix.com/provisioning/2402-ltsr/). 2203 LTSR is an OLDER, SEPARATE branch - NOT a reference for 2402 LTSR customers. NEVER cross-compare LTSR branches. For LTSR customers: recommend ONLY LTSR-track updates, NEVER CR versions.");
            prompt.AppendLine("   VERSION DIFFERENCES BETWEEN CITRIX COMPONENTS ON THE SAME MACHINE (e.g. VDA 2407 next to EVBENOR Target Device 2603 or WEM 2603): this is a RECOMMENDATION (LOW: \"align for a consistent support stack\"), NEVER a HIGH or blocking finding. Each component is supported on its own.");
            prompt.AppendLine("8. SOURCES: use ONLY vendor sources: docs.citrix.com, support.citrix.com, learn.microsoft.com, support.microsoft.com, msrc.microsoft.com, helpx.adobe.com and the release notes of the respective vendors (e.g. 7-zip.org, notepad-plus-plus.org). NEVER cite or derive anything from social media (X/Twitter, LinkedIn, Reddit), forums, blogs, news sites or aggregators (endoflife.date, carlstalhood.com etc.) - not for versions, not for risks, not for context. If a search returns such a page, ignore it completely and do not mention it.");
            prompt.AppendLine("9. PROFILE MANAGEMENT IS AN ARCHITECTURE CHOICE, NOT A FINDING. Citrix Profile Management (UPM) is the vendor's profile solution for Citrix VDA/EVBENOR stacks and fully supported within the Citrix support stack. FSLogix is Microsoft's solution. Neither is \"legacy\", neither is \"the modern alternative\". UPM is part of every Citrix VDA installation: even when FSLogix handles the profiles and UPM is not configured, UPM stays installed because its WMI provider feeds Citrix Director (logon duration, profile load metrics). Both side by side is the NORMAL state on a Citrix VDA. NEVER recommend uninstalling, disabling or migrating either product, NEVER write \"only one should be active\". Assess only: installed version vs. current version of the SAME product from its vendor source.");
            prompt.AppendLine("10. OS PATCH STATUS: the inventory shows the OS build WITHOUT revision (UBR) plus the last installed updates (KB numbers with dates). Assess the patch level ONLY from those KB numbers against the vendor's update history - NEVER treat the missing revision as RTM level. The NUMBER of installed hotfixes says NOTHING about the patch status (Windows bundles updates cumulatively) - derive no finding from it. Do NOT invent a number of \"missing updates\".");
            prompt.AppendLine("11. RATINGS: HIGH only for an unsupported combination, a known actively exploited vulnerability in the installed version, or an OS patch status older than 60 days. Merely being behind the current version (any product, including FSLogix and Citrix components) is MEDIUM at most; \"vendor supports only the latest version\" does not make it HIGH. A finding rated in section 2, 3 or 4 keeps the same rating in section 5.");
            // The search plan sets an order for the model's limited web-search budget: third-party
            // products first, then components, then the remaining items. Markers left after this
            // step are what the verify pass tries to fill.
            prompt.AppendLine("12. SEARCH PLAN (web search budget is limited - follow this order): FIRST exactly ONE search per product in the section \"Third-party software with security relevance\": \"<product> <installed version> security advisory\" on the vendor site - the current version comes from the same page. THEN per Citrix component (max. 2 searches each): the \"Known issues\" / \"Fixed issues\" page of the INSTALLED version on docs.citrix.com and the security bulletins on support.citrix.com. THEN FSLogix (1 search), THEN the OS update history (1 search). Never spend a second search on a Citrix component while a third-party product is still unsearched. USE THE FULL BUDGET: searches left after this plan go to components whose \"currently available\" is still open - a \"[not verified]\" while budget remains is a mistake.");
            // Rule 14 limits the marker to the "currently available" field, which keeps it on
            // component and product rows where the NvLineRx shapes can find it.
            prompt.AppendLine("14. \"[not verified]\" is ONLY a value for the field \"currently available\" - never a rating, never a section result. If any vendor page you read for this branch names a newer CU/release (known-issues, fixed-issues, update history), that IS the verified current version. Products maintained through an automatic vendor channel (Microsoft 365 Apps, OneDrive, Edge stable channel) get: \"maintained via the vendor update channel - version check not applicable\" instead of \"[not verified]\", then only advisories. Write \"actively exploited\" for exploited vulnerabilities.");
            prompt.AppendLine("13. ADVISORIES AND BUGS ARE THE CORE RESULT. For every component and product, name the advisories and known bugs you found WITH their identifier (CTX..., CVE-..., APSB..., KB...) and a half sentence on what they cause, and say whether they affect the INSTALLED version. If the vendor page lists none, write \"no advisories found\" - never \"none exist\". Prefer a concrete bug with ID over any general statement.");
        }
        else
        {
            prompt.AppendLine("Du bist ein erfahrener Citrix Administrator, spezialisiert auf Citrix Provisioning (EVBENOR) und Citrix Virtual Apps and Desktops. Analysiere die folgende vDisk-Konfiguration fuer den produktiven Einsatz in einer EVBENOR-Umgebung.");
            prompt.AppendLine();
            prompt.AppendLine("STRENGE REGELN - HALTE DICH STRIKT DARAN:");
            prompt.AppendLine("1. Spekuliere NICHT ueber Komponenten die nicht im Inventar stehen. Nenne nur, was gelistet ist; empfiehl nicht, etwas Nicht-Gelistetes zu installieren. Ausnahme: Sicherheitsprodukte ausser CrowdStrike/Defender werden nicht im Detail inventarisiert - niemals behaupten, es gebe kein Antivirus/EDR.");
            prompt.AppendLine("2. Beziehe Komponenten korrekt zu ihren Herstellern:");
            prompt.AppendLine("   - FSLogix ist von MICROSOFT, NICHT Citrix (Akquise 2018, heute Teil von Microsoft / Windows / Azure Virtual Desktop).");
            prompt.AppendLine("   - Citrix Profile Management (UPM) ist von CITRIX.");
            prompt.AppendLine("   - CrowdStrike Falcon ist EDR, kein Citrix-Produkt.");
            prompt.AppendLine("   - WEM, VDA, EVBENOR, Workspace App, Citrix Diagnostics Facility (CDF) sind Citrix.");
            // The German rule 3 sets "[nicht verifiziert]", the second marker spelling that
            // NvLineRx accepts.
            prompt.AppendLine("3. VERSIONEN NIEMALS aus dem Gedaechtnis bewerten. Deine Trainingsdaten sind veraltet. Wenn dir Web-Recherche zur Verfuegung steht, verifiziere JEDE Versionsangabe mit der jeweiligen offiziellen Hersteller-Quelle. Wenn Web-Recherche NICHT verfuegbar ist, schreibe statt einer Versionsbewertung explizit: 'Versionsstand nicht ueberprueft - Web-Recherche deaktiviert'. RATE NICHT. Das gilt auch fuer \"aktuell verfuegbar\": Wenn du die aktuelle Version eines Produkts nicht in einer Hersteller-Quelle gefunden hast, schreibe \"[nicht verifiziert]\" - leite sie NIE aus einem Versionsschema, Datum oder Muster ab. Eine Zeile mit \"[nicht verifiziert]\" ENDET dort: keine Einschaetzung, keine Begruendung, keine Einstufung, keine Bemerkung zu Angriffsflaeche oder Relevanz.");
            prompt.AppendLine("4. FSLogix-Versionierung verstehen: Microsoft hat im Februar 2025 von 2.9.x auf 3.YY.MMDD.HHMMS (Datums-Schema) umgestellt. Eine 3.26.xxx-Version ist also von 2026, NICHT 'veraltet weil < 2.9.x'. Verifiziere ueber learn.microsoft.com/fslogix/overview-release-notes.");
            prompt.AppendLine("5. Sei knapp und konkret. Keine Marketing-Sprache. Max. 650 Woerter. AUSGABEFORMAT: Die Antwort beginnt mit der Zeile \"## 1.\" und enthaelt NUR die fuenf Abschnitte. KEIN Satz davor (\"Ich werde...\", \"Lassen Sie mich...\"), KEINE Zwischenkommentare zwischen Recherchen, KEINE Zusammenfassung danach.");

            if (hasServerVer)
            {
                prompt.AppendLine("6. EVBENOR TARGET DEVICE AGENT vs. EVBENOR-SERVER: Die EVBENOR-Server-Version dieser Farm steht im Inventar. Der Server streamt Targets desselben LTSR-Branches mit gleichem oder aelterem CU; bei CR-Versionen gilt: Agent gleich oder aelter als Server. Ein Agent, der AELTER als der Server ist, wird von Citrix UNTERSTUETZT (jeder Branch - z.B. 2402-LTSR-Target an einem 2603-CR-Server): MITTEL, wenn mehrere CUs/Releases zurueck (Target-Upgrade einplanen), sonst NIEDRIG. HOCH NUR, wenn der Agent NEUER als der Server ist. Behaupte nie eine Hersteller-Aussage, die du in dieser Analyse nicht gelesen hast. Exakte Versionen beider Seiten nennen. KEINE Spekulation ueber Farm-Details, die nicht im Inventar stehen.");
            }
            else
            {
                prompt.AppendLine("6. DAS INVENTAR ENTHAELT NUR DAS MASTER TARGET. Die EVBENOR-Server-Version ist NICHT inventarisiert und UNBEKANNT. KEIN Kompatibilitaets-Check zwischen Target Device Agent und EVBENOR Server - nur eine Seite des Vergleichs vorhanden. KEINE Server-Version erfinden. KEINE Mismatch-Warnungen ohne Datenbasis. Die fehlende Server-Version ist KEIN Risiko und KEINE Empfehlung - sie ist schlicht nicht Teil dieser Analyse.");
            }

            prompt.AppendLine("7. LTSR-BRANCHES SIND UNABHAENGIGE RELEASE-TRAINS. Wenn die installierte Version zu einem LTSR-Branch gehoert (z.B. '2402 LTSR CU1'): suche NUR nach weiteren CUs im GLEICHEN LTSR-Branch (z.B. 2402 LTSR CU2, CU3...) unter der branch-spezifischen URL (docs.citrix.com/provisioning/2402-ltsr/). 2203 LTSR ist ein AELTERER, SEPARATER Branch - KEIN Vergleichspunkt fuer 2402-Kunden. NIEMALS LTSR-Branches kreuz-vergleichen. Bei LTSR-Kunden: NUR LTSR-Track-Updates empfehlen, KEINE CR-Versionen.");
            prompt.AppendLine("   VERSIONSUNTERSCHIEDE ZWISCHEN CITRIX-KOMPONENTEN AUF DERSELBEN MASCHINE (z.B. VDA 2407 neben EVBENOR Target Device 2603 oder WEM 2603): Das ist eine EMPFEHLUNG (NIEDRIG: \"fuer einen einheitlichen Support-Stand angleichen\"), NIEMALS ein HOCH- oder blockierender Befund. Jede Komponente ist fuer sich supportet.");
            prompt.AppendLine("8. QUELLEN: Verwende AUSSCHLIESSLICH Hersteller-Quellen: docs.citrix.com, support.citrix.com, learn.microsoft.com, support.microsoft.com, msrc.microsoft.com, helpx.adobe.com, Release-Notes der jeweiligen Hersteller (z.B. 7-zip.org, notepad-plus-plus.org). NIEMALS Social Media (X/Twitter, LinkedIn, Reddit), Foren, Blogs, News-Seiten oder Aggregatoren (endoflife.date, carlstalhood.com u.ae.) zitieren oder daraus etwas ableiten - weder Versionen noch Risiken noch Kontext. Liefert die Suche so eine Seite, ignoriere sie vollstaendig und nenne sie nicht.");
            prompt.AppendLine("9. PROFILMANAGEMENT IST EINE ARCHITEKTUR-ENTSCHEIDUNG, KEIN BEFUND. Citrix Profile Management (UPM) ist die Hersteller-Profilloesung fuer Citrix-VDA/EVBENOR-Stacks und innerhalb des Citrix-Support-Stacks voll supportet. FSLogix ist die Loesung von Microsoft. Keines von beiden ist \"Legacy\", keines ist \"die moderne Alternative\". UPM ist Bestandteil jeder Citrix-VDA-Installation: auch wenn FSLogix die Profile uebernimmt und UPM nicht konfiguriert ist, bleibt UPM installiert, weil sein WMI-Provider Citrix Director versorgt (Anmeldedauer, Profil-Lade-Metriken). Beide nebeneinander ist der NORMALE Zustand auf einem Citrix VDA. NIEMALS Deinstallation, Deaktivierung oder Migration eines der beiden Produkte empfehlen, NIEMALS \"nur eines sollte aktiv sein\". Bewerte ausschliesslich: installierte Version vs. aktuelle Version DESSELBEN Produkts aus dessen Hersteller-Quelle.");
            prompt.AppendLine("10. OS-PATCHSTAND: Das Inventar zeigt den OS-Build OHNE Revision (UBR) plus die zuletzt installierten Updates (KB-Nummern mit Datum). Bewerte den Patchstand NUR anhand dieser KB-Nummern gegen die Update-Historie des Herstellers - die fehlende Revision NIEMALS als RTM-Stand werten. Die ANZAHL der installierten Hotfixes sagt NICHTS ueber den Patchstand aus (Windows fasst Updates kumulativ zusammen) - leite daraus keinen Befund ab. Erfinde KEINE Anzahl \"fehlender Updates\".");
            prompt.AppendLine("11. EINSTUFUNGEN: HOCH nur bei nicht unterstuetzter Kombination, bekannter aktiv ausgenutzter Schwachstelle in der installierten Version oder OS-Patchstand aelter als 60 Tage. Blosser Rueckstand zur aktuellen Version (jedes Produkt, auch FSLogix und Citrix-Komponenten) ist hoechstens MITTEL; \"Hersteller supportet nur die neueste Version\" macht daraus kein HOCH. Ein in Abschnitt 2, 3 oder 4 eingestufter Befund behaelt in Abschnitt 5 dieselbe Einstufung.");
            prompt.AppendLine("12. SUCHPLAN (das Web-Recherche-Budget ist begrenzt - diese Reihenfolge einhalten): ZUERST genau EINE Suche je Produkt im Abschnitt \"Drittsoftware mit Sicherheitsrelevanz\": \"<Produkt> <installierte Version> security advisory\" auf der Herstellerseite - die aktuelle Version steht auf derselben Seite. DANN je Citrix-Komponente (max. 2 Suchen): die \"Known issues\"- / \"Fixed issues\"-Seite der INSTALLIERTEN Version auf docs.citrix.com und die Security Bulletins auf support.citrix.com. DANN FSLogix (1 Suche), DANN die OS-Update-Historie (1 Suche). Nie eine zweite Suche fuer eine Citrix-Komponente, solange ein Drittprodukt noch nicht gesucht wurde. NUTZE DAS VOLLE BUDGET: nach diesem Plan verbleibende Suchen gehen an Komponenten, deren \"aktuell verfuegbar\" noch offen ist - ein \"[nicht verifiziert]\" bei Restbudget ist ein Fehler.");
            prompt.AppendLine("14. \"[nicht verifiziert]\" ist NUR ein Wert fuer das Feld \"aktuell verfuegbar\" - nie eine Einstufung, nie ein Abschnittsergebnis. Nennt eine gelesene Herstellerseite dieses Branches ein neueres CU/Release (Known Issues, Fixed Issues, Update-Historie), ist DAS die verifizierte aktuelle Version. Produkte mit automatischem Hersteller-Update-Kanal (Microsoft 365 Apps, OneDrive, Edge Stable) bekommen: \"wird ueber den Hersteller-Update-Kanal gepflegt - Versionspruefung entfaellt\" statt \"[nicht verifiziert]\", danach nur Advisories. Schreibe \"aktiv ausgenutzt\" - NIE \"in der Wildnis\" oder \"in freier Wildbahn\".");
            prompt.AppendLine("13. ADVISORIES UND BUGS SIND DAS KERNERGEBNIS. Nenne fuer jede Komponente und jedes Produkt die gefundenen Advisories und bekannten Bugs MIT Kennung (CTX..., CVE-..., APSB..., KB...) und einem Halbsatz, was sie ausloesen, und ob sie die INSTALLIERTE Version betreffen. Listet die Herstellerseite keine: \"keine Advisories gefunden\" - nie \"keine vorhanden\". Ein konkreter Bug mit Kennung ist immer mehr wert als eine allgemeine Aussage.");
        }

        // The inventory block begins here. Its section titles are quoted again by the task rules,
        // such as "Third-party software with security relevance", so renaming one means renaming
        // its references too.
        prompt.AppendLine();
        prompt.AppendLine(IsEn ? "=== INVENTORY ===" : "=== INVENTAR ===");
        // An empty vDisk name is replaced by a placeholder, so the line is never blank.
        prompt.AppendLine("vDisk:    " + (string.IsNullOrEmpty(inv.VDiskName) ? (IsEn ? "(unnamed)" : "(unbenannt)") : inv.VDiskName));
        prompt.AppendLine("Host:     " + inv.HostName);
        prompt.AppendLine((IsEn ? "Captured: " : "Erfasst:  ") + inv.CapturedAt.ToString("yyyy-MM-dd HH:mm"));
        // The server version appears in the inventory only when it was supplied, matching the
        // rule-6 variant chosen above.
        if (hasServerVer)
            prompt.AppendLine((IsEn ? "EVBENOR Server (farm): " : "EVBENOR-Server (Farm): ") + evbenorServerVersion);
        prompt.AppendLine();

        prompt.AppendLine(IsEn ? "--- Operating System ---" : "--- Betriebssystem ---");
        prompt.AppendLine(inv.OS.Caption + " (Build " + inv.OS.BuildNumber + ")");
        // Gives the total hotfix count followed by a summary of the three newest dated hotfixes
        // from FormatLastHotfix; the summary is empty when no install date can be parsed.
        prompt.AppendLine("  " + (IsEn ? "Installed updates: " : "Installierte Updates: ") + inv.Hotfixes.Count + FormatLastHotfix(inv.Hotfixes, IsEn));
        prompt.AppendLine();

        prompt.AppendLine(IsEn ? "--- Citrix Components ---" : "--- Citrix-Komponenten ---");
        // Set by each Citrix line written below; if none were written, a placeholder line tells
        // the model that no such components were detected.
        var citrixAny = false;

        if (inv.Citrix.HasVDA)
        {
            prompt.AppendLine("  Citrix VDA: " + inv.Citrix.VDAVersion);
            citrixAny = true;
        }
        if (inv.Citrix.HasEVBENOR)
        {
            // The product name from the software list is added only as context for the agent
            // version; when no matching entry is found, only the version is printed.
            var evbenorSw = FindSoftware(inv, "Provisioning Target Device", "Provisioning Services Target Device");
            prompt.AppendLine("  Citrix EVBENOR Target Device Agent: " + inv.Citrix.EVBENORAgentVersion + (evbenorSw != null ? (IsEn ? " (product name: " : " (Produktname: ") + evbenorSw.Name + ")" : ""));
            citrixAny = true;
        }
        if (!string.IsNullOrEmpty(inv.Citrix.WorkspaceAppVersion))
        {
            prompt.AppendLine("  Citrix Workspace App: " + inv.Citrix.WorkspaceAppVersion);
            citrixAny = true;
        }
        // The WEM version comes from the Citrix info first and falls back to the software list; if
        // both are empty, the line is left out entirely.
        var wemVersion = string.IsNullOrEmpty(inv.Citrix.WEMAgentVersion)
            ? FindSoftware(inv, "Workspace Environment Management Agent")?.Version ?? ""
            : inv.Citrix.WEMAgentVersion;
        if (!string.IsNullOrEmpty(wemVersion))
        {
            prompt.AppendLine("  Citrix WEM Agent: " + wemVersion);
            citrixAny = true;
        }
        if (!citrixAny) prompt.AppendLine(IsEn ? "  (no Citrix components detected)" : "  (keine Citrix-Komponenten erkannt)");
        prompt.AppendLine();

        prompt.AppendLine(IsEn ? "--- Profile Management ---" : "--- Profilmanagement ---");
        // Any of three name fragments counts as a match; when none matches, the line says "not
        // installed" instead of being omitted.
        var upm = FindSoftware(inv, "Profile Management", "Profilverwaltung", "User Profile Manager");
        prompt.AppendLine(upm != null
            ? "  Citrix Profile Management (UPM): " + upm.Version
            : (IsEn ? "  Citrix Profile Management (UPM): not installed" : "  Citrix Profile Management (UPM): nicht installiert"));
        // The FSLogixInstalled flag decides between the version line, which carries a note on the
        // date-based version scheme, and an explicit "not installed" line.
        if (inv.Citrix.FSLogixInstalled)
        {
            prompt.AppendLine("  Microsoft FSLogix: " + inv.Citrix.FSLogixVersion + (IsEn ? " (Note: 3.YY.MMDD.HHMMS version scheme since February 2025)" : " (Hinweis: 3.YY.MMDD.HHMMS-Versionsschema seit Februar 2025)"));
        }
        else
        {
            prompt.AppendLine(IsEn ? "  Microsoft FSLogix: not installed" : "  Microsoft FSLogix: nicht installiert");
        }
        prompt.AppendLine();

        prompt.AppendLine(IsEn ? "--- Security Products (installed only) ---" : "--- Sicherheits-Produkte (nur tatsaechlich installierte) ---");
        var securityAny = false;
        // The CrowdStrike entry may be null, so it is checked for null before Installed is read.
        if (inv.Security.CrowdStrike != null && inv.Security.CrowdStrike.Installed)
        {
            prompt.AppendLine("  CrowdStrike Falcon (CrowdStrike Inc.): " + inv.Security.CrowdStrike.Version);
            securityAny = true;
        }
        if (inv.Security.DefenderEnabled)
        {
            prompt.AppendLine(IsEn ? "  Microsoft Defender (Real-Time Protection): active" : "  Microsoft Defender (Real-Time Protection): aktiv");
            securityAny = true;
        }
        // When neither product was detected, the prompt says plainly that other security products
        // are not inventoried, matching the exception in rule 1.
        if (!securityAny)
            prompt.AppendLine(IsEn ? "  CrowdStrike Falcon: not detected; Microsoft Defender real-time protection: not active. Other security products are not inventoried in detail - do not conclude that no antivirus exists." : "  CrowdStrike Falcon: nicht erkannt; Microsoft Defender Echtzeitschutz: nicht aktiv. Andere Sicherheitsprodukte werden nicht im Detail inventarisiert - nicht folgern, dass kein Antivirus vorhanden ist.");
        prompt.AppendLine();

        // The header quotes the full count of software entries, e.g. "(filtered from 143
        // entries)", so the model knows the list below is a selection capped at six.
        var relevant = SelectSecurityRelevantSoftware(inv.Software);
        prompt.AppendLine((IsEn ? "--- Third-party software with security relevance (filtered from " : "--- Drittsoftware mit Sicherheitsrelevanz (aus ") + inv.Software.Count + (IsEn ? " entries) ---" : " Eintraegen gefiltert) ---"));
        if (relevant.Count == 0) prompt.AppendLine(IsEn ? "  (none detected)" : "  (keine erkannt)");
        // Each line gives name, version and, when known, the publisher in brackets. The selector
        // already drops entries without a version, so names always carry one here.
        foreach (var s in relevant)
            prompt.AppendLine("  - " + s.Name + (string.IsNullOrEmpty(s.Version) ? "" : " " + s.Version) + (string.IsNullOrEmpty(s.Publisher) ? "" : " [" + s.Publisher + "]"));
        prompt.AppendLine();

        prompt.AppendLine(IsEn ? "=== TASK ===" : "=== AUFGABE ===");
        prompt.AppendLine(IsEn ? "Create a vDisk fitness assessment in English with this structure:" : "Erstelle eine vDisk-Tauglichkeits-Analyse auf Deutsch mit dieser Struktur:");
        prompt.AppendLine();

        if (IsEn)
        {
            prompt.AppendLine("## 1. COMPONENT ASSESSMENT (Citrix + profile management)");
            prompt.AppendLine("Per ACTUALLY installed component from the sections \"Citrix Components\" and \"Profile Management\" ONE line:");
            // This row layout, a bold component name followed by its version, is the shape the
            // first NvLineRx alternative matches when "currently available" is left as the marker.
            prompt.AppendLine("**Component** version - release context (CR/LTSR) - currently available: X (source) - support status - delta in words (\"current\", \"1 CR behind\", \"3 LTSR CUs old\", \"End of Support since ...\") - advisories/known bugs for the installed version with ID (rule 13) or \"no advisories found\".");
            prompt.AppendLine("Current version ONLY from an official source (web search, otherwise \"[not verified]\"): docs.citrix.com for VDA/EVBENOR Agent/WEM/UPM, learn.microsoft.com for FSLogix. FOR LTSR versions: use the branch-specific URL, NO generic 'latest LTSR' search.");
            prompt.AppendLine("NO recommendations to 'install X'. NO mention of non-installed components.");
            prompt.AppendLine();
            prompt.AppendLine("## 2. CITRIX STACK RISKS");
            prompt.AppendLine("Risks resulting from the SPECIFIC version combination of the ABOVE listed Citrix components.");
            prompt.AppendLine("CHECK SPECIFICALLY:");
            if (hasServerVer)
                prompt.AppendLine("- **EVBENOR Target Device Agent vs. EVBENOR Server**: compatibility per rule 6, cite exact versions.");
            prompt.AppendLine("- **Citrix VDA**: security bulletins (support.citrix.com) AND the \"Known issues\" page of the INSTALLED version on docs.citrix.com - list the issues with ID/short title that can hit a provisioned server (logon, printing, HDX, profiles, reboot/streaming); note which are fixed in a later CU/CR (\"Fixed issues\" page).");
            prompt.AppendLine("- **WEM Agent / EVBENOR Target Device Agent**: same - known issues of the installed version + security bulletins.");
            prompt.AppendLine("- Version differences between the components only as a LOW note (rule 7).");
            prompt.AppendLine("WHAT DOES NOT BELONG HERE:");
            prompt.AppendLine("- Any comparison, ranking or migration advice between profile solutions (UPM / FSLogix)");
            if (!hasServerVer) prompt.AppendLine("- EVBENOR Server compatibility (rule 6)");
            prompt.AppendLine("- Generic EVBENOR server configuration (farm sync, store replication) - does not run on the VDA");
            prompt.AppendLine("- Notes about non-installed components");
            prompt.AppendLine();
            prompt.AppendLine("## 3. THIRD-PARTY SOFTWARE RISKS");
            // Third-party rows written as "- Name version ... [not verified]" match the second
            // NvLineRx alternative, so they can also be filled by the verify pass.
            prompt.AppendLine("Per product from the section \"Third-party software with security relevance\" ONE line: installed version - current version from the vendor source (web search, otherwise \"[not verified]\") - are there published security advisories for the installed version (msrc.microsoft.com, helpx.adobe.com/security, vendor release notes)?");
            prompt.AppendLine("Rating: HIGH only for a known, actively exploited vulnerability in the installed version; MEDIUM if security fixes are available in a newer version; LOW ONLY if the installed version is confirmed current by a source; otherwise \"[not verified]\" WITHOUT a rating. No justifications like \"low security relevance\" - editors, archivers and PDF readers are classic attack vectors.");
            prompt.AppendLine();
            prompt.AppendLine("## 4. OPERATING SYSTEM AND PATCH STATUS");
            prompt.AppendLine("- The most recent installed KB (inventory) vs. the current cumulative update for this OS (support.microsoft.com release history; web search, otherwise \"[not verified]\"). Delta in months or number of skipped cumulative updates. Do NOT count individual CVEs, do NOT invent a \"missing updates\" number (rule 10).");
            // The 60-day and 30-day thresholds are measured from the capture date in the
            // inventory, which the model compares with the install dates given by
            // FormatLastHotfix.
            prompt.AppendLine("- Date of the last installed update (inventory) relative to the capture date: older than 60 days = HIGH, 30-60 days = MEDIUM, younger = current.");
            prompt.AppendLine("- Known actively exploited vulnerabilities fixed AFTER the installed revision (msrc.microsoft.com only).");
            prompt.AppendLine();
            prompt.AppendLine("## 5. RECOMMENDATIONS BEFORE PRODUCTION DEPLOYMENT");
            prompt.AppendLine("Prioritized checklist of concrete actions derivable from the ABOVE findings. Sorted by importance.");
            prompt.AppendLine("FORMAT per item: \"<finding with ID> (affects: <feature, e.g. printing, logon, HDX, streaming>) -> <action: update to CU/CR x | workaround ... | can be ignored if <feature> is not used>\". Never a bare \"update X\" without the bug/advisory that motivates it.");
            prompt.AppendLine("- HIGH = blocks production deployment");
            prompt.AppendLine("- MEDIUM = should be addressed before rollout");
            prompt.AppendLine("- LOW = nice-to-have / follow-up sprint");
            // The ban on recommending that the server version be determined is added only when
            // none was supplied, so the model does not turn its absence into an action item.
            prompt.AppendLine("NO generic \"check X\" recommendations when X is not in the inventory. NO recommendations without a clear reference to a finding above." + (hasServerVer ? "" : " NO recommendation \"determine EVBENOR Server version\"."));
        }
        else
        {
            prompt.AppendLine("## 1. KOMPONENTEN-BEWERTUNG (Citrix + Profilmanagement)");
            prompt.AppendLine("Pro TATSAECHLICH installierter Komponente aus den Abschnitten \"Citrix-Komponenten\" und \"Profilmanagement\" EINE Zeile:");
            prompt.AppendLine("**Komponente** Version - Release-Kontext (CR/LTSR) - aktuell verfuegbar: X (Quelle) - Support-Status - Delta in Worten (\"aktuell\", \"1 CR hinterher\", \"3 LTSR-CUs alt\", \"End of Support seit ...\") - Advisories/bekannte Bugs fuer die installierte Version mit Kennung (Regel 13) oder \"keine Advisories gefunden\".");
            prompt.AppendLine("Aktuelle Version NUR aus offizieller Quelle (Web-Recherche, sonst \"[nicht verifiziert]\"): docs.citrix.com fuer VDA/EVBENOR Agent/WEM/UPM, learn.microsoft.com fuer FSLogix. BEI LTSR-Versionen: branch-spezifische URL verwenden, KEINE generische 'latest LTSR'-Suche.");
            prompt.AppendLine("KEINE Empfehlungen \"installiere X\". KEINE Erwaehnung nicht-installierter Komponenten.");
            prompt.AppendLine();
            prompt.AppendLine("## 2. CITRIX-STACK-RISIKEN");
            prompt.AppendLine("Risiken aus der KONKRETEN Versions-Kombination der OBEN gelisteten Citrix-Komponenten.");
            prompt.AppendLine("KONKRET PRUEFEN:");
            if (hasServerVer)
                prompt.AppendLine("- **EVBENOR Target Device Agent vs. EVBENOR-Server**: Kompatibilitaet nach Regel 6, exakte Versionen nennen.");
            prompt.AppendLine("- **Citrix VDA**: Security Bulletins (support.citrix.com) UND die \"Known issues\"-Seite der INSTALLIERTEN Version auf docs.citrix.com - die Issues mit Kennung/Kurztitel nennen, die einen provisionierten Server treffen koennen (Logon, Druck, HDX, Profile, Reboot/Streaming); vermerken, welche in einem spaeteren CU/CR behoben sind (\"Fixed issues\").");
            prompt.AppendLine("- **WEM Agent / EVBENOR Target Device Agent**: ebenso - Known Issues der installierten Version + Security Bulletins.");
            prompt.AppendLine("- Versionsunterschiede zwischen den Komponenten nur als NIEDRIG-Hinweis (Regel 7).");
            prompt.AppendLine("WAS HIER NICHT HINGEHOERT:");
            prompt.AppendLine("- Jeder Vergleich, jedes Ranking und jede Migrationsempfehlung zwischen Profil-Loesungen (UPM / FSLogix)");
            if (!hasServerVer) prompt.AppendLine("- EVBENOR-Server-Kompatibilitaet (Regel 6)");
            prompt.AppendLine("- Generische EVBENOR-Server-Konfiguration (Farm-Sync, Store-Replikation) - laeuft nicht auf dem VDA");
            prompt.AppendLine("- Hinweise zu nicht-installierten Komponenten");
            prompt.AppendLine();
            prompt.AppendLine("## 3. DRITTSOFTWARE-RISIKEN");
            prompt.AppendLine("Pro Produkt aus dem Abschnitt \"Drittsoftware mit Sicherheitsrelevanz\" EINE Zeile: installierte Version - aktuelle Version aus der Hersteller-Quelle (Web-Recherche, sonst \"[nicht verifiziert]\") - gibt es fuer die installierte Version veroeffentlichte Security-Advisories (msrc.microsoft.com, helpx.adobe.com/security, Hersteller-Release-Notes)?");
            prompt.AppendLine("Einstufung: HOCH nur bei bekannter, aktiv ausgenutzter Schwachstelle in der installierten Version; MITTEL wenn Sicherheits-Fixes in einer neueren Version verfuegbar sind; NIEDRIG NUR wenn die installierte Version per Quelle als aktuell bestaetigt ist; sonst \"[nicht verifiziert]\" OHNE Einstufung. Keine Begruendung wie \"geringe Sicherheitsrelevanz\" - Editoren, Packer und PDF-Reader sind klassische Angriffsvektoren.");
            prompt.AppendLine();
            prompt.AppendLine("## 4. BETRIEBSSYSTEM UND PATCHSTAND");
            prompt.AppendLine("- Juengstes installiertes KB (Inventar) vs. aktuelles kumulatives Update fuer dieses OS (support.microsoft.com Release-Historie; Web-Recherche, sonst \"[nicht verifiziert]\"). Delta in Monaten bzw. Anzahl uebersprungener kumulativer Updates. KEINE einzelnen CVEs zaehlen, KEINE \"fehlende Updates\"-Zahl erfinden (Regel 10).");
            prompt.AppendLine("- Datum des letzten installierten Updates (Inventar) relativ zum Erfassungsdatum: aelter als 60 Tage = HOCH, 30-60 Tage = MITTEL, juenger = aktuell.");
            prompt.AppendLine("- Bekannte aktiv ausgenutzte Schwachstellen, die NACH der installierten Revision gefixt wurden (nur msrc.microsoft.com).");
            prompt.AppendLine();
            prompt.AppendLine("## 5. EMPFEHLUNGEN VOR PRODUKTIV-DEPLOYMENT");
            prompt.AppendLine("Priorisierte Checkliste konkreter Massnahmen die aus den OBEN gefundenen Risiken/Hinweisen ableitbar sind. Sortiert nach Wichtigkeit.");
            prompt.AppendLine("FORMAT je Punkt: \"<Befund mit Kennung> (betrifft: <Funktion, z.B. Druck, Logon, HDX, Streaming>) -> <Massnahme: Update auf CU/CR x | Workaround ... | ignorierbar, wenn <Funktion> nicht genutzt wird>\". Nie ein nacktes \"X aktualisieren\" ohne den Bug/das Advisory, das es begruendet.");
            prompt.AppendLine("- HOCH = blockiert Produktiv-Deployment");
            prompt.AppendLine("- MITTEL = sollte vor Rollout adressiert werden");
            prompt.AppendLine("- NIEDRIG = nice-to-have / Folge-Sprint");
            prompt.AppendLine("KEINE generischen \"Pruefe X\"-Empfehlungen wenn X nicht im Inventar steht. KEINE Empfehlungen ohne klaren Bezug zu einem oben genannten Befund." + (hasServerVer ? "" : " KEINE Empfehlung \"EVBENOR-Server-Version ermitteln\"."));
        }

        // Returns the prompt text only; no provider call happens here.
        return prompt.ToString();
    }

    /// <summary>
    /// Returns the first software entry in list order that has both a name and a version and whose
    /// name contains any of the fragments, ignoring case, or null when none does. Entries without a
    /// version are skipped even when their name matches.
    /// </summary>
    private static SoftwareInfo? FindSoftware(DiskInventory inv, params string[] nameFragments)
        => inv.Software.FirstOrDefault(s =>
            !string.IsNullOrEmpty(s.Version) && !string.IsNullOrEmpty(s.Name)
            && nameFragments.Any(f => s.Name.Contains(f, StringComparison.OrdinalIgnoreCase)));

    /// <summary>Condensed last-updates summary: the three newest dated hotfixes, security updates first on equal dates.</summary>
    private static string FormatLastHotfix(List<HotfixInfo> hotfixes, bool en)
    {
        var ci = CultureInfo.InvariantCulture;
        // InstalledOn is parsed with the invariant culture; entries that do not parse are dropped.
        // The rest are sorted newest first, and on equal timestamps entries whose description
        // contains "Security" come first. At most three are kept.
        var dated = hotfixes
            .Select(h => DateTime.TryParse(h.InstalledOn, ci, DateTimeStyles.AssumeLocal, out var d) ? (h, true, d) : (h, false, DateTime.MinValue))
            .Where(x => x.Item2)
            .OrderByDescending(x => x.Item3)
            .ThenByDescending(x => x.h.Description.Contains("Security", StringComparison.OrdinalIgnoreCase))
            .Take(3)
            .ToList();
        // Without any parsable date the suffix is empty, and the OS line shows only the hotfix
        // count.
        if (dated.Count == 0) return "";
        // Gives ", last updates: <yyyy-MM-dd> <HotFixID> (<Description>); ..." and leaves out the
        // parenthesis when the description is empty.
        return (en ? ", last updates: " : ", letzte Updates: ") +
               string.Join("; ", dated.Select(x => x.Item3.ToString("yyyy-MM-dd") + " " + x.h.HotFixID +
                   (string.IsNullOrEmpty(x.h.Description) ? "" : " (" + x.h.Description + ")")));
    }

    /// <summary>
    /// Filter third-party software to security-relevant products for the AI prompt.
    /// Hardcoded vendor list. First match per pattern wins.
    /// </summary>
    public static List<SoftwareInfo> SelectSecurityRelevantSoftware(IEnumerable<SoftwareInfo> software)
    {
        // The outer loop runs over patterns in SecurityRelevantPatterns order and the inner loop
        // over software in list order, so each pattern claims at most one entry: the first
        // suitable match. The result never exceeds MaxThirdPartyProducts.
        var result = new List<SoftwareInfo>();
        // Tracks patterns that already claimed an entry; further matches for that pattern are
        // skipped.
        var covered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var pattern in SecurityRelevantPatterns)
        {
            foreach (var item in software)
            {
                // The cap is checked before each item, so once six entries are chosen the method
                // returns at once, even partway through the patterns.
                if (result.Count >= MaxThirdPartyProducts) return result;
                if (string.IsNullOrEmpty(item.Version) || string.IsNullOrEmpty(item.Name)) continue;
                // An entry already chosen for an earlier pattern is not taken again, so a name
                // matching two patterns fills only one slot.
                if (result.Contains(item)) continue;
                // Entries from this vendor are excluded here; the component section lists them
                // separately, so they would otherwise appear twice.
                if (item.Name.Contains("Citrix", StringComparison.OrdinalIgnoreCase)) continue;
                if (item.Name.Contains("Click-to-Run", StringComparison.OrdinalIgnoreCase)) continue;   // duplicate-exe noise
                if (item.Name.Contains("WebView2", StringComparison.OrdinalIgnoreCase)) continue;
                if (item.Name.Contains("Refresh Manager", StringComparison.OrdinalIgnoreCase)) continue;
                if (item.Name.Contains(pattern, StringComparison.OrdinalIgnoreCase))
                {
                    // The first match claims the pattern; covered.Add returns false afterwards.
                    // For example, with two installed entries containing "Java", only the one
                    // earlier in the list is chosen.
                    if (covered.Add(pattern))
                        result.Add(item);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Counts services whose StartType equals "Auto" exactly (ordinal, case-sensitive). Disk usage
    /// is given as used / total with the percentage rounded by F0, so 72.6 appears as "73% used".
    /// </summary>
    public async Task<string> GenerateCleanupRecommendationAsync(DiskSnapshot snapshot, CancellationToken ct = default)
    {
        var services = snapshot.Services.Count(s => s.StartType == "Auto");
        var diskStr = snapshot.DiskUsage.UsedFormatted + " / " + FormatBytes(snapshot.DiskUsage.TotalBytes) +
                      " (" + snapshot.DiskUsage.UsagePercent.ToString("F0") + (IsEn ? "% used)" : "% belegt)");
        var prompt = IsEn
            ? "Analyze this vDisk and recommend cleanup measures:\n\n" +
              "OS: " + snapshot.OperatingSystem.Caption + "\nDisk usage: " + diskStr +
              "\nWindows updates: " + snapshot.WindowsUpdates.Count + " installed" +
              "\nInstalled software: " + snapshot.InstalledSoftware.Count + " programs" +
              "\nServices: " + services + " auto-start" +
              "\n\nCreate a short checklist (max. 5 items) of what should be cleaned up before the next image is created. Focus on EVBENOR environments. Answer in English, brief and direct."
            : "Analysiere diese vDisk und empfehle Bereinigungsmassnahmen:\n\n" +
              "OS: " + snapshot.OperatingSystem.Caption + "\nDisk-Nutzung: " + diskStr +
              "\nWindows Updates: " + snapshot.WindowsUpdates.Count + " installiert" +
              "\nInstallierte Software: " + snapshot.InstalledSoftware.Count + " Programme" +
              "\nDienste: " + services + " automatisch startend" +
              "\n\nErstelle eine kurze Checkliste (max. 5 Punkte) was bereinigt werden sollte bevor das naechste Image erstellt wird. Fokus auf EVBENOR-Umgebungen. Antworte auf Deutsch, kurz und direkt.";

        // Builds one prompt from counts only; no item names are sent.
        var response = await _provider.CompleteAsync(prompt, ct);
        // On failure, returns a fixed sentence without logging or the provider's error message.
        if (!response.Success)
            return IsEn ? "AI recommendation not available." : "KI-Empfehlung nicht verfuegbar.";

        return response.Content.Trim();
    }

    /// <summary>
    /// Produces the plain-text changes block used in the description prompt. The previous snapshot
    /// is passed first, as version A, so "added" means present only in the current snapshot. Lists
    /// are capped at 5 update IDs and 3 names for each software category, e.g. "- New updates: KB1,
    /// KB2" per line. With no entries in these four categories it returns a "no significant
    /// changes" sentence.
    /// </summary>
    private static string BuildChangesSection(DiskSnapshot current, DiskSnapshot previous, string language)
    {
        var isEn = language == "en";
        var diff = new CompareEngine().Compare(previous, current);
        var parts = new List<string>();

        if (diff.AddedUpdates.Any()) parts.Add((isEn ? "New updates: " : "Neue Updates: ") + string.Join(", ", diff.AddedUpdates.Take(5).Select(u => u.HotFixID)));
        if (diff.AddedSoftware.Any()) parts.Add((isEn ? "Newly installed: " : "Neu installiert: ") + string.Join(", ", diff.AddedSoftware.Take(3).Select(s => s.Name)));
        if (diff.UpdatedSoftware.Any()) parts.Add((isEn ? "Updated: " : "Aktualisiert: ") + string.Join(", ", diff.UpdatedSoftware.Take(3).Select(s => s.Name + " -> " + s.VersionB)));
        if (diff.RemovedSoftware.Any()) parts.Add((isEn ? "Removed: " : "Entfernt: ") + string.Join(", ", diff.RemovedSoftware.Take(3).Select(s => s.Name)));

        if (!parts.Any())
            return isEn ? "No significant changes detected." : "Keine signifikanten Aenderungen erkannt.";

        return (isEn ? "Changes since last image:\n" : "Aenderungen seit letztem Image:\n") + string.Join("\n", parts.Select(p => "- " + p));
    }

    /// <summary>
    /// Rule-based description: the date, then counts of added updates and updated applications when
    /// a previous snapshot exists, then disk usage, joined with spaces. For example, "dd.MM.yyyy: 3
    /// Windows Update(s) applied. 2 application(s) updated. Disk usage: 38 GB." Added and removed
    /// programs are not counted.
    /// </summary>
    private static string GenerateFallbackDescription(DiskSnapshot current, DiskSnapshot? previous, string language)
    {
        var isEn = language == "en";
        var parts = new List<string>
        {
            current.CreatedAt.ToString("dd.MM.yyyy") + ":"
        };

        if (previous != null)
        {
            var diff = new CompareEngine().Compare(previous, current);

            if (diff.AddedUpdates.Any())
                parts.Add(diff.AddedUpdates.Count + (isEn ? " Windows Update(s) applied." : " Windows Update(s) eingespielt."));
            if (diff.UpdatedSoftware.Any())
                parts.Add(diff.UpdatedSoftware.Count + (isEn ? " application(s) updated." : " Anwendung(en) aktualisiert."));
        }

        parts.Add((isEn ? "Disk usage: " : "Disk-Nutzung: ") + current.DiskUsage.UsedFormatted + ".");
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Rule-based analysis with a header, an update count plus a hint to check them, and a count of
    /// updated software with the first five version changes listed.
    /// </summary>
    private static string GenerateFallbackAnalysis(CompareResult diff, string language)
    {
        var isEn = language == "en";
        var sb = new StringBuilder();
        sb.AppendLine(isEn ? "RULE-BASED ANALYSIS (without AI):\n" : "REGELBASIERTE ANALYSE (ohne KI):\n");

        if (diff.AddedUpdates.Any())
        {
            sb.AppendLine(diff.AddedUpdates.Count + (isEn ? " new Windows Updates in Version B." : " neue Windows Updates in Version B."));
            sb.AppendLine(isEn ? "Check if any of the updates cause known Citrix issues." : "Pruefen Sie ob eines der Updates bekannte Citrix-Probleme verursacht.");
        }

        if (diff.UpdatedSoftware.Any())
        {
            sb.AppendLine(diff.UpdatedSoftware.Count + (isEn ? " software updates." : " Software-Aktualisierungen."));
            foreach (var sw in diff.UpdatedSoftware.Take(5))
                sb.AppendLine("  -> " + sw.Name + ": " + sw.VersionA + " -> " + sw.VersionB);
        }

        // The closing sentence depends on TotalChanges, not on the two categories above, so a diff
        // whose only changes lie in other categories produces just the header.
        if (diff.TotalChanges == 0)
            sb.AppendLine(isEn ? "No significant differences found." : "Keine signifikanten Unterschiede gefunden.");

        return sb.ToString();
    }

    /// <summary>
    /// Uses binary units with whole-number rounding: 5,368,709,120 bytes gives "5 GB", 524,288,000
    /// gives "500 MB", and anything under 1,048,576 is written as a raw count followed by "Bytes".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1024 * 1024 * 1024) return $"{bytes / (1024.0 * 1024 * 1024):F0} GB";
        if (bytes >= 1024 * 1024) return $"{bytes / (1024.0 * 1024):F0} MB";
        return $"{bytes} Bytes";
    }
}
