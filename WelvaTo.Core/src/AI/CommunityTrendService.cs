using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using WelvaTo.Core.AI;
using WelvaTo.Core.Compare;
using WelvaTo.Core.EVBENOR;
using Serilog;

namespace WelvaTo.Core.AI;

/// <summary>
/// Community trend source. After the analysis, check the live Citrix support forums for
/// threads of the last 6 months that are related to the detected component versions / OS.
///
/// It is a TREND indicator, not a reliable factor: an RSS feed per forum is fetched live, topics are
/// matched deterministically against keywords (no LLM involvement for the search - the feed is public,
/// no login), and only topics created after the disk capture time (min. 6 months) are kept.
/// Takes the 25 most recently updated topics, so "created in the period" is the meaningful selection.
/// Graceful fallback: feed unreachable or format changed -> section says "not available",
/// analysis stays complete - never a crash.
/// </summary>
public sealed class CommunityTrendService
{
    public const int WindowDays = 182;     // a bit more than 6 months
    public const int MaxPerComponent = 3;
    public const int MaxCandidates = 6;
    public const int FeedTimeoutSec = 5;
    private readonly AppSettings _settings;
    private readonly string _language;
    private readonly Func<string, CancellationToken, Task<string>> _fetch;
    private readonly IAIProvider? _symptomProvider;

    private bool IsEn => _language == "en";

    /// <summary>fetch is injectable so tests run without network.</summary>
    public CommunityTrendService(AppSettings settings, string language,
        IAIProvider? symptomProvider = null, Func<string, CancellationToken, Task<string>>? fetch = null)
    {
        _settings = settings;
        _language = language;
        _symptomProvider = symptomProvider;
        _fetch = fetch ?? FetchHttpAsync;
    }

    /// <summary>The four core forums: VDA/App, Provisioning (EVBENOR), WEM, Profile Management.</summary>
    private static readonly (string Id, string Name)[] Forums = new[]
    {
        ("1250", "Virtual Apps and Desktops"),
        ("1194", "Provisioning"),
        ("1496", "Workspace Environment Management"),
        ("1169", "Profile Management")
    };

    public static string FeedUrl(string forumId) =>
        "https://community.citrix.com/forums/forum/" + forumId + "-x.xml";

    public sealed record ComponentQuery(string Label, string ForumId, string[] Keywords);

    /// <summary>Builds the forum queries from the inventory. EVBENOR is only set internally (target) - its keyword is the detected caption ("EVBENOR 7.22.x").</summary>
    public static List<ComponentQuery> BuildQueries(DiskInventory inv)
    {
        var q = new List<ComponentQuery>();
        var osKw = OsKeyword(inv.OS.Caption);
        // keyword set: release line + product name + (OS when server)
        if (inv.Citrix.HasVDA)
        {
            var line = ReleaseLine(inv.Citrix.VDAVersion!);
            var kws = new List<string> { line };
            // The OS is added only for server captions (see OsKeyword), so a topic matches on
            // either the release line or the server OS.
            if (osKw != null) kws.Add(osKw);
            q.Add(new("Citrix VDA " + line + (osKw != null ? " (" + osKw + ")" : ""), "1250", kws.ToArray()));
        }
        if (inv.Citrix.HasEVBENOR)
        {
            var line = EvbenorReleaseLine(inv.Citrix.EVBENORAgentVersion!);
            // An empty release line, when the version cannot be mapped, adds no EVBENOR query instead
            // of one that matches everything.
            if (line != "") q.Add(new("Citrix EVBENOR " + line, "1194", new[] { line }));
        }
        var wem = inv.Citrix.WEMAgentVersion;
        if (string.IsNullOrEmpty(wem))
            wem = inv.Software.FirstOrDefault(s => s.Name != null && s.Name.Contains("Workspace Environment Management Agent", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(s.Version))?.Version ?? "";
        if (!string.IsNullOrEmpty(wem))
        {
            var line = ReleaseLine(wem);
            q.Add(new("Citrix WEM " + line, "1496", new[] { line }));
        }
        var pm = inv.Software.FirstOrDefault(s => !string.IsNullOrEmpty(s.Version) && s.Name != null &&
            (s.Name.Contains("Profile Management", StringComparison.OrdinalIgnoreCase) ||
             s.Name.Contains("Profilverwaltung", StringComparison.OrdinalIgnoreCase) ||
             s.Name.Contains("User Profile Manager", StringComparison.OrdinalIgnoreCase)));
        if (pm != null)
        {
            var pmParts = pm.Version!.Split('.');
            var pmKws = new List<string>();
            if (pmParts.Length >= 2 && int.TryParse(pmParts[0], out var maj) && int.TryParse(pmParts[1], out var min))
            {
                // A year-based major (2000 or more) is the release line itself; a short major and
                // minor are zero-padded and joined, e.g. 26 and 3 -> "2603". The dotted form below is also searched.
                pmKws.Add(maj >= 2000 ? pmParts[0] : maj.ToString("00") + min.ToString("00"));   // UPM 2603.4.9 -> "2603"
                pmKws.Add(pmParts[0] + "." + pmParts[1]);             // "2603.4"
            }
            else pmKws.Add(ReleaseLine(pm.Version!));
            // The label uses the first keyword, whichever branch built the list.
            q.Add(new("Citrix Profile Management " + pmKws[0], "1169", pmKws.ToArray()));
        }
        return q;
    }

    /// <summary>VDA "2402.0.100.5" -> "2402" (first part, release line).</summary>
    public static string ReleaseLine(string version)
    {
        return version.Split('.')[0];
    }

    /// <summary>EVBENOR release line "7.22". A EVBENOR 20xx version (e.g. 2603.4.x) keeps the year part; otherwise map it to the product name first ("7.22.x" -> "EVBENOR 7.22" -> "7.22"), never the internal build ("22.1.x").</summary>
    public static string EvbenorReleaseLine(string version)
    {
        var first = version.Split('.')[0];
        // A numeric first part of 2000 or more is a year-based release, e.g. "2603.4.x" -> "2603";
        // smaller ones go through the product-name mapping.
        if (int.TryParse(first, out var major) && major >= 2000) return first;   // EVBENOR 2603 -> "2603"
        var mapped = EvbenorVersionHelper.MapToProductName(version);
        return mapped?.Split(' ')[^1] ?? "";                                     // "EVBENOR 7.22" -> "7.22"
    }

    public static string? OsKeyword(string caption)
    {
        // Only "Server 20xx" captions produce a keyword; client OS captions return null.
        var m = Regex.Match(caption ?? "", @"Server\s+(20\d\d)", RegexOptions.IgnoreCase);
        return m.Success ? "Server " + m.Groups[1].Value : null;
    }

    /// <summary>Parses an RSS feed into items. item-level regex instead of full XML parsing (description may contain CDATA).</summary>
    public static List<CommunityFeedItem> ParseFeed(string xml)
    {
        var list = new List<CommunityFeedItem>();
        // Non-RSS input, such as an HTML error or login page, yields an empty list, which the
        // caller logs as "format changed" but still counts as reachable.
        if (string.IsNullOrEmpty(xml) || !xml.Contains("<rss", StringComparison.OrdinalIgnoreCase))
            return list;
        foreach (Match m in Regex.Matches(xml, @"<item>(.*?)</item>", RegexOptions.Singleline))
        {
            var block = m.Groups[1].Value;
            var title = Decode(Inner(block, "title"));
            var link = Inner(block, "link").Trim();
            // AdjustToUniversal puts Published on the same UTC basis as "since", which is built
            // from CapturedAt.ToUniversalTime().
            if (!DateTime.TryParse(Inner(block, "pubDate").Trim(), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AllowLeadingWhite | System.Globalization.DateTimeStyles.AllowTrailingWhite |
                System.Globalization.DateTimeStyles.AllowInnerWhite | System.Globalization.DateTimeStyles.AdjustToUniversal, out var pub))
                continue;
            var desc = Inner(block, "description");
            // Decodes twice: the description arrives HTML-escaped, so tags only become visible
            // after the first decode; they are then stripped and entities inside the text decoded
            // again.
            desc = Regex.Replace(Decode(Regex.Replace(Decode(desc), "<[^>]+>", " ")), @"\s+", " ").Trim();
            // Truncation happens after stripping so the 400-character limit applies to visible
            // text sent to the model.
            if (desc.Length > 400) desc = desc.Substring(0, 400);
            // The check runs after parsing, so a non-topic item with a bad date is dropped by the
            // date check first; either way it never reaches the list.
            if (!link.Contains("/forums/topic/", StringComparison.OrdinalIgnoreCase)) continue;   // not a topic (e.g. blog)
            list.Add(new(title, link, pub, desc));
        }
        return list;
    }

    private static string Inner(string block, string tag)
    {
        // Non-greedy and singleline, so only the first occurrence of the tag in the item is used,
        // even across line breaks.
        var m = Regex.Match(block, "<" + tag + ">(.*?)</" + tag + ">", RegexOptions.Singleline);
        if (!m.Success) return "";
        var v = m.Groups[1].Value;
        var cdata = Regex.Match(v, @"<!\[CDATA\[(.*?)\]\]>", RegexOptions.Singleline);
        return cdata.Success ? cdata.Groups[1].Value : v;
    }

    private static string Decode(string s) => WebUtility.HtmlDecode(s).Trim();

    /// <summary>Keyword match (any keyword in title/description, case-insensitive) + time window. Returns at most max.</summary>
    public static List<CommunityFeedItem> Match(IEnumerable<CommunityFeedItem> items, string[] keywords,
        DateTime since, int max = MaxPerComponent)
        => items
            .Where(i => i.Published >= since && keywords.Any(k =>
                (i.Title + " " + i.Text).Contains(k, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(i => i.Published)
            .Take(max).ToList();

    /// <summary>Fetches the forums, matches them and returns the report section (Markdown).</summary>
    public async Task<CommunityTrendResult> GetTrendAsync(DiskInventory inv, CancellationToken ct = default)
    {
        var queries = BuildQueries(inv);
        if (queries.Count == 0) return new CommunityTrendResult(CommunityTrendStatus.NoHits, "", 0);

        // Six months back from the capture time, not from now. For example, a capture on day 200
        // gives a cutoff of day 18.
        var since = inv.CapturedAt.ToUniversalTime().AddDays(-WindowDays);
        var feeds = new Dictionary<string, List<CommunityFeedItem>?>();
        // Forums are fetched once each and in parallel, even when several queries share one forum.
        await Task.WhenAll(queries.Select(q => q.ForumId).Distinct().Select(async id =>
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The linked token enforces the 5 s per-feed limit while still honouring the
                // caller's cancellation.
                cts.CancelAfter(TimeSpan.FromSeconds(FeedTimeoutSec));
                var xml = await _fetch(FeedUrl(id), cts.Token);
                var parsed = ParseFeed(xml);
                // The lambdas run concurrently, so writes to the shared dictionary are locked.
                lock (feeds) feeds[id] = parsed;
                if (parsed.Count == 0)
                    Log.Warning("Community feed {Forum}: reachable but no RSS items (format changed?)", id);
            }
            catch (Exception ex)
            {
                Log.Warning("Community feed {Forum} unavailable: {Msg}", id, ex.Message);
                // null marks an unreachable forum, while an empty list marks a reachable but empty
                // one; the checks below rely on this difference.
                lock (feeds) feeds[id] = null;   // unavailable
            }
        }));

        // Only when every forum failed does the section say "unavailable"; partial failure just
        // skips the affected queries.
        if (feeds.Values.All(v => v == null))
            return new CommunityTrendResult(CommunityTrendStatus.Unavailable, UnavailableMarkdown(), 0);
        if (feeds.Values.Any(v => v == null))
            Log.Warning("Community trend: {Failed} of {Total} feeds unavailable - partial result", feeds.Values.Count(v => v == null), feeds.Count);

        var sb = new StringBuilder();
        sb.AppendLine(Header());
        sb.AppendLine(Subtitle());
        sb.AppendLine();
        var any = false;
        var tokens = 0;
        foreach (var q in queries)
        {
            // Skips queries whose forum failed (null), so the others still report.
            if (!feeds.TryGetValue(q.ForumId, out var items) || items == null) continue;
            // Counts every topic in the window regardless of keywords; it is the "of N" figure in
            // the heading, so hits.Count never exceeds it.
            var recent = items.Count(i => i.Published >= since);
            // With a model, more candidates are fetched because some will be dropped as questions;
            // without one, the cap applies directly.
            var hits = Match(items, q.Keywords, since, _symptomProvider != null ? MaxCandidates : MaxPerComponent);
            if (hits.Count == 0) continue;
            var symptoms = new Dictionary<int, string>();
            if (_symptomProvider != null)
            {
                (var lines, var spent) = await SymptomLinesAsync(hits, ct);
                tokens += spent;
                if (lines.Count > 0)
                {
                    // Only posts classified as QUESTION are dropped. Unmatched or unclear items pass
                    // through unchanged - the lines are helpful context, not an admission gate.
                    var keep = new List<CommunityFeedItem>();
                    // Stops at MaxPerComponent kept items, so with the model on, up to
                    // MaxCandidates (6) hits are read to fill 3 slots after questions are dropped;
                    // the rest are never looked at.
                    for (int i = 0; i < hits.Count && keep.Count < MaxPerComponent; i++)
                    {
                        // The model numbers threads from 1, so index i maps to key i+1; a thread
                        // with no parsed line is kept with an empty symptom.
                        if (!lines.TryGetValue(i + 1, out var cl))
                        { keep.Add(hits[i]); symptoms[keep.Count] = ""; continue; }
                        if (cl.IsQuestion) continue;          // how-to / advice / licensing / script request
                        keep.Add(hits[i]);
                        symptoms[keep.Count] = cl.Symptom;
                    }
                    hits = keep;
                }
                else hits = hits.Take(MaxPerComponent).ToList();
            }
            if (hits.Count == 0) continue;
            any = true;
            var forumName = Forums.First(f => f.Id == q.ForumId).Name;
            sb.AppendLine("**" + q.Label + "** - " + hits.Count + (IsEn ? " of " : " von ") + recent + (IsEn ? " recent topics in \"" : " aktuellen Themen in \"") + forumName + "\"");
            for (int si = 0; si < hits.Count; si++)
            {
                var h = hits[si];
                // "]" is replaced so a title cannot close the Markdown link text early.
                sb.Append("- [" + h.Title.Replace("]", ")") + "](" + h.Link + ") - " + h.Published.ToString("yyyy-MM-dd"));
                if (symptoms.TryGetValue(si + 1, out var sym) && !string.IsNullOrWhiteSpace(sym))
                    sb.Append(" - " + sym);
                sb.AppendLine();
            }
            sb.AppendLine();
        }
        // Hits that were all filtered out as questions end as NoHits with zero tokens, even if
        // model tokens were spent.
        if (!any) return new CommunityTrendResult(CommunityTrendStatus.NoHits, "", 0);
        return new CommunityTrendResult(CommunityTrendStatus.Ok, sb.ToString().TrimEnd(), tokens);
    }

    /// <summary>One thread as classified by the model: what it is about and whether it is worth showing.</summary>
    public sealed record ThreadClass(bool IsQuestion, string Symptom);

    /// <summary>
    /// Summarises the titles when the semantics aren't self-explanatory.
    /// On error/unavailable everything stays empty (section still complete, just without symptom lines).
    /// </summary>
    private async Task<(Dictionary<int, ThreadClass>, int)> SymptomLinesAsync(
        List<CommunityFeedItem> hits, CancellationToken ct)
    {
        var result = new Dictionary<int, ThreadClass>();
        try
        {
            var sb = new StringBuilder();
            sb.AppendLine("For each forum thread below: first classify it as PROBLEM (the poster reports a malfunction, error, crash, failure or unexpected behaviour of a product/component) or QUESTION (how-to, design, configuration advice, licensing, script request, general discussion). Then write ONE line of 5-10 words describing the symptom, strictly from the given title and text. No guessing, no versions not in the text, no advice. " + (IsEn ? "Symptom in English. " : "Symptom in German. ") + "Output exactly one line per thread in the form \"N. PROBLEM: symptom\" or \"N. QUESTION: symptom\", numbered like the input, nothing else.");
            sb.AppendLine();
            for (int i = 0; i < hits.Count; i++)
            {
                sb.AppendLine((i + 1) + ". TITLE: " + hits[i].Title);
                sb.AppendLine("   TEXT: " + hits[i].Text);
            }
            var r = await _symptomProvider!.CompleteAsync(sb.ToString(), ct);
            // A failed call counts no tokens and returns an empty map, which the caller treats as
            // "no lines" and falls back to the plain cap.
            if (!r.Success) { Log.Warning("Community symptom lines failed: {Err}", r.ErrorMessage); return (result, 0); }
            foreach (var line in r.Content.Split('\n'))
            {
                // Accepts "1." or "1)", an optional bracketed PROBLEM/QUESTION label and
                // separator; a line without a label still matches and counts as PROBLEM.
                var m = Regex.Match(line, @"^\s*(\d+)[.)]\s*(?:\[?(PROBLEM|QUESTION)\]?\s*[:\-]?\s*)?(.+)$", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    var isQ = string.Equals(m.Groups[2].Value, "QUESTION", StringComparison.OrdinalIgnoreCase);
                    // A repeated number overwrites the earlier line; numbers outside 1..hits.Count
                    // are stored but never read.
                    result[int.Parse(m.Groups[1].Value)] = new ThreadClass(isQ, m.Groups[3].Value.Trim());
                }
            }
            return (result, r.TokensUsed);
        }
        catch (Exception ex) { Log.Warning("Community symptom lines failed: {Msg}", ex.Message); return (result, 0); }
    }

    private string Header() => IsEn ? "## 6. COMMUNITY TREND (Citrix Community Forum)" : "## 6. COMMUNITY-TREND (Citrix Community Forum)";
    private string Subtitle() => IsEn
        ? "_Note: community posts are not a reliable factor, but they indicate a trend. Source: the 25 most recently active topics per forum, created in the last 6 months._"
        : "_Hinweis: Community-Beitraege sind kein gesicherter Faktor, aber eine Tendenz. Quelle: die 25 zuletzt aktiven Themen je Forum, erstellt in den letzten 6 Monaten._";
    private string UnavailableMarkdown() =>
        Header() + "\n" + (IsEn
            ? "_Community trend unavailable - community.citrix.com not reachable (proxy/firewall?). The analysis above is complete._"
            : "_Community-Trend nicht verfuegbar - community.citrix.com nicht erreichbar (Proxy/Firewall?). Die Analyse oben ist vollstaendig._");

    private async Task<string> FetchHttpAsync(string url, CancellationToken ct)
    {
        using var http = HttpClientFactory.CreateForWebhook(_settings.Proxy);
        // The client timeout is longer than FeedTimeoutSec (5 s), so the linked token normally
        // cancels first.
        http.Timeout = TimeSpan.FromSeconds(6);
        http.DefaultRequestHeaders.UserAgent.ParseAdd("MelnoNia/1.0 (+https://www.imaging-tool.example)");
        using var resp = await http.GetAsync(url, ct);
        // A non-success status is thrown so the caller records the forum as unavailable.
        if (!resp.IsSuccessStatusCode) throw new HttpRequestException("HTTP " + (int)resp.StatusCode);
        return await resp.Content.ReadAsStringAsync(ct);
    }

    /// <summary>
    /// Reference symptom classification only runs when there is an Anthropic or OpenAI key
    /// (other providers -> null -> pipeline falls back to titles, no second client).
    /// </summary>
    public static IAIProvider? CreateSymptomProvider(AppSettings settings)
    {
        // Without a key there is no model step and the section shows only titles.
        if (string.IsNullOrEmpty(settings.AI.ApiKey)) return null;
        if (settings.AI.ProviderType != AIProviderType.Anthropic && settings.AI.ProviderType != AIProviderType.OpenAI) return null;
        var cfg = new AIProviderConfig
        {
            ProviderType = settings.AI.ProviderType,
            ApiKey = settings.AI.ApiKey,
            Model = settings.AI.ProviderType == AIProviderType.Anthropic ? "claude-haiku-4-5-20251001" : "gpt-5-mini",
            MaxTokens = 400,
            TimeoutSec = 30,
            EnableWebSearch = false
        };
        return settings.AI.ProviderType == AIProviderType.Anthropic ? new AnthropicProvider(cfg, settings) : new OpenAIProvider(cfg, settings);
    }
}
