/*
 * Checks that every resource key the App can look up exists in the English and German resx files,
 * with the {n} placeholders its caller fills. Keys come from a text scan of the App sources with
 * comments stripped: literals inside L.Get( calls, ApplyHeading headings, the first argument of
 * string.Format calls with their argument count, and other literals whose prefix an App key uses.
 * The help catalog's keys and the hand-listed variable format keys are added, then each key is
 * checked and all problems are reported in one failure.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using WelvaTo.Core.Help;
using Xunit;

namespace MelnoNia.Tests.App;

/// <summary>
/// Every key the App looks up (literal L.Get keys, TwoTone headings, keys chosen into a variable
/// first, and the keys Core's HelpCatalog hands to the UI) must be in Strings.resx and
/// Strings.de.resx, with exactly the {n} placeholders its string.Format caller fills.
/// </summary>
public class ResourceKeysTests
{
    // string.Format(L.Get(variable), ...) call sites: VDiskAnalysisPage (runningKey) and
    // ImagingPage.Processing (sync wait key).
    private static readonly Dictionary<string, int> VariableFormatKeys = new()
    {
        ["Analysis_AI_Analyzing"] = 1, ["Analysis_AI_AnalyzingWeb"] = 1,
        ["Log_SyncQueueImaging"] = 2, ["Log_SyncQueueRoute"] = 2, ["Log_SyncQueueVolume"] = 2,
    };

    /// <summary>
    /// Matches a quoted literal that starts with an upper-case letter and has an underscore with
    /// text after it, e.g. "Log_SyncQueueRoute"; "Title" and "log_x" do not match.
    /// </summary>
    private static readonly Regex KeyLiteral = new("\"([A-Z][A-Za-z0-9]*_[A-Za-z0-9_]+)\"");

    [Fact]
    public void Every_looked_up_key_is_in_both_languages_with_its_placeholders()
    {
        var appSrc = Path.Combine(RepoRoot(), "WelvaTo.App", "src");
        var en = ReadResx(Path.Combine(appSrc, "Resources", "Strings.resx"));
        var de = ReadResx(Path.Combine(appSrc, "Resources", "Strings.de.resx"));
        var (keys, formatArgs) = ScanSources(Directory.GetFiles(appSrc, "*.cs", SearchOption.AllDirectories));
        // Hand-listed counts override any scanned count for the same key.
        foreach (var (k, n) in VariableFormatKeys) formatArgs[k] = n;
        foreach (var topic in Enum.GetValues<HelpTopic>())
        {
            // Topics without a catalog entry are skipped; an action's command and confirm keys are
            // optional.
            if (HelpCatalog.Get(topic) is not { } entry) continue;
            keys.Add(entry.TitleKey);
            keys.Add(entry.SolutionKey);
            foreach (var a in entry.Actions)
            {
                keys.Add(a.LabelKey);
                if (a.CommandKey is not null) keys.Add(a.CommandKey);
                if (a.ConfirmKey is not null) keys.Add(a.ConfirmKey);
            }
        }
        // Guards against a scan that silently finds little, which would let the check below pass
        // for nearly nothing.
        Assert.True(keys.Count > 500, "source scan found only " + keys.Count + " keys");

        var problems = new List<string>();
        foreach (var key in keys.OrderBy(k => k, StringComparer.Ordinal))
        {
            if (!en.TryGetValue(key, out var e)) { problems.Add("missing in Strings.resx: " + key); continue; }
            if (!de.TryGetValue(key, out var d)) { problems.Add("missing in Strings.de.resx: " + key); continue; }
            // A key used with n format arguments must use exactly {0}..{n-1}; e.g. two arguments
            // expect [0,1]. A key never passed to string.Format must use none.
            var expected = formatArgs.TryGetValue(key, out var n) ? Enumerable.Range(0, n).ToArray() : Array.Empty<int>();
            if (!Placeholders(e).SequenceEqual(expected)) problems.Add($"{key} (en) placeholders {string.Join(",", Placeholders(e))}, caller passes {expected.Length}");
            if (!Placeholders(d).SequenceEqual(expected)) problems.Add($"{key} (de) placeholders {string.Join(",", Placeholders(d))}, caller passes {expected.Length}");
            // PageHead_ strings must contain " |" in both languages.
            if (key.StartsWith("PageHead_", StringComparison.Ordinal) && !(e.Contains(" |") && d.Contains(" |")))
                problems.Add(key + " lacks the 'FIRST |REST' form");
        }
        // All problems are gathered first, so one run lists every missing key and placeholder
        // mismatch.
        Assert.True(problems.Count == 0, string.Join("\n", problems));
    }

    /// <summary>
    /// Picks "{" followed by digits, so "{0:N1}" counts as 0; duplicates are dropped and the rest
    /// sorted, e.g. "{1} {0} {1}" gives [0,1].
    /// </summary>
    private static int[] Placeholders(string text) =>
        Regex.Matches(text, @"\{(\d+)").Select(m => int.Parse(m.Groups[1].Value)).Distinct().Order().ToArray();

    /// <summary>
    /// Maps each data element's name to its value text; a data element without a value maps to "".
    /// </summary>
    private static Dictionary<string, string> ReadResx(string path) =>
        XDocument.Load(path).Root!.Elements("data")
            .ToDictionary(x => (string)x.Attribute("name")!, x => (string?)x.Element("value") ?? "");

    private static (HashSet<string> Keys, Dictionary<string, int> FormatArgs) ScanSources(IEnumerable<string> files)
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        var formatArgs = new Dictionary<string, int>(StringComparer.Ordinal);
        var texts = files.Select(f => StripComments(File.ReadAllText(f))).ToList();
        foreach (var s in texts)
        {
            foreach (var inner in CallArguments(s, "L.Get("))
                foreach (Match m in KeyLiteral.Matches(inner)) keys.Add(m.Groups[1].Value);
            foreach (Match m in Regex.Matches(s, @"ApplyHeading\([^,]+,\s*""([A-Za-z0-9_]+)""\)")) keys.Add(m.Groups[1].Value);
            foreach (var inner in CallArguments(s, "string.Format("))
            {
                var args = SplitTopLevel(inner);
                // A leading format-provider argument is dropped so args[0] is always the format
                // string.
                if (args.Count > 0 && args[0].Contains("CultureInfo")) args.RemoveAt(0);
                if (args.Count == 0) continue;
                // E.g. string.Format(L.Get("Log_X"), a, b) splits into three parts, so Log_X is
                // recorded with 2; a later call with the same key overwrites the count.
                foreach (Match m in KeyLiteral.Matches(args[0])) formatArgs[m.Groups[1].Value] = args.Count - 1;
            }
        }
        // Keys picked into a variable before L.Get(variable): literals with a prefix the App's keys use.
        var prefixes = keys.Select(k => k[..k.IndexOf('_')]).ToHashSet();
        foreach (var s in texts)
            foreach (Match m in KeyLiteral.Matches(s))
            {
                var k = m.Groups[1].Value;
                // Any literal in the App sources with a known prefix counts as looked up, except
                // Help_ literals.
                if (prefixes.Contains(k[..k.IndexOf('_')]) && !k.StartsWith("Help_", StringComparison.Ordinal)) keys.Add(k);
            }
        return (keys, formatArgs);
    }

    /// <summary>
    /// Block comments go first; a line comment is removed only when it starts its line, so a
    /// trailing comment after code stays in the text.
    /// </summary>
    private static string StripComments(string s)
    {
        s = Regex.Replace(s, @"/\*.*?\*/", "", RegexOptions.Singleline);
        return Regex.Replace(s, @"^\s*//.*$", "", RegexOptions.Multiline);
    }

    /// <summary>The text between the parentheses of every call that starts with <paramref name="call"/>.</summary>
    private static IEnumerable<string> CallArguments(string s, string call)
    {
        for (int i = s.IndexOf(call, StringComparison.Ordinal); i >= 0; i = s.IndexOf(call, i + 1, StringComparison.Ordinal))
        {
            // Skips matches inside a longer name, e.g. "XL.Get(" or "_L.Get(".
            if (i > 0 && (char.IsLetterOrDigit(s[i - 1]) || s[i - 1] == '_')) continue;
            // Depth starts at 1 because the call's opening parenthesis is part of the match.
            int start = i + call.Length, depth = 1, j = start;
            bool inString = false;
            for (; j < s.Length && depth > 0; j++)
            {
                char c = s[j];
                // Inside a string a backslash skips the next character, so an escaped quote does
                // not end the string and brackets inside strings are not counted.
                if (inString) { if (c == '\\') j++; else if (c == '"') inString = false; }
                else if (c == '"') inString = true;
                else if (c is '(' or '[' or '{') depth++;
                else if (c is ')' or ']' or '}') depth--;
            }
            // j is one past the closing parenthesis, so the slice excludes it; a call left
            // unclosed at the end of the text yields nothing.
            if (depth == 0) yield return s[start..(j - 1)];
        }
    }

    /// <summary>
    /// Splits at commas outside strings and brackets, so nested calls stay whole, e.g.
    /// "L.Get(\"A_B\"), f(x, y)" gives two parts.
    /// </summary>
    private static List<string> SplitTopLevel(string s)
    {
        var parts = new List<string>();
        int depth = 0, last = 0;
        bool inString = false;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (inString) { if (c == '\\') i++; else if (c == '"') inString = false; }
            else if (c == '"') inString = true;
            else if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}') depth--;
            else if (c == ',' && depth == 0) { parts.Add(s[last..i]); last = i + 1; }
        }
        parts.Add(s[last..]);
        // Parts are trimmed and empty ones dropped, so a trailing comma adds no argument.
        return parts.Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
    }

    /// <summary>
    /// CallerFilePath gives this file's path at build time; two levels up from its directory is the
    /// repository root, so the test needs the source tree at that path.
    /// </summary>
    private static string RepoRoot([CallerFilePath] string thisFile = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(thisFile)!, "..", ".."));
}
