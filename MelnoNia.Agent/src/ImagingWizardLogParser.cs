using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MelnoNia.Agent {

public sealed record IwParseResult(
    IwParseStatus Status,
    string?       Cause,
    string         RawBlock);

public static class ImagingWizardLogParser {

    // Matches the date header Imaging Wizard emits at the start of each run block
    private static readonly Regex BlockHeaderRx = new(
        @"^\w+,\s+\w+\s+\d{1,2},\s+\d{4}\s+\d{2}:\d{2}:\d{2}\r?$",
        RegexOptions.Multiline | RegexOptions.Compiled);

    // Matches the timestamp prefix on wizard log_trace_* lines, e.g. "11/30/21 12:33:12: "
    private static readonly Regex TimestampRx = new(
        @"^\d{2}/\d{2}/\d{2} \d{2}:\d{2}:\d{2}: ",
        RegexOptions.Compiled);

    // Raw Win32 error codes that appear inline in wizard trace lines, e.g. "0x80070003"
    private static readonly Regex HexCodeRx = new(
        @"0x[0-9A-Fa-f]{8}",
        RegexOptions.Compiled);

    private static readonly string[] FailurePrefixes =
        ["Failed to ", "Error", "Cannot ", "stopped"];

    public static readonly IReadOnlyList<string> DefaultBenignPatterns = new[] {
        "A Citrix Provisioning vDisk was not found.",
    };

    public static readonly string DefaultSuccessMarker =
        "Success running ImagingWizard in command-line mode";
    public static readonly string DefaultFailureMarker =
        "Failed running ImagingWizard in command-line mode";

    public static IwParseResult Parse(
        string                 logContent,
        string                 successMarker,
        string                 failureMarker,
        IReadOnlyList<string>  benignPatterns) {

        string       block   = ExtractLastBlock(logContent);
        // Trimming removes the trailing '\r' of CRLF logs, and blank lines are dropped, so line
        // indices skip empty lines.
        string[]     rawLines = block.Split('\n',
            System.StringSplitOptions.RemoveEmptyEntries |
            System.StringSplitOptions.TrimEntries);

        // Success is checked first, so a block that holds both markers is reported as succeeded.
        bool isSuccess = rawLines.Any(l => Strip(l).Contains(successMarker));
        bool isFailed  = rawLines.Any(l => {
            string s = Strip(l);
            // A bare "Failed!" line also counts as failure even without the full marker text.
            return s.Contains(failureMarker) || s == "Failed!";
        });

        if (isSuccess)
            return new(IwParseStatus.Success, null, block);

        if (isFailed) {
            string? cause = ExtractCause(rawLines, benignPatterns);
            // When no line looks like a cause, the last five lines are returned so the caller
            // still gets some context.
            cause ??= TailLines(rawLines, 5);
            cause  = Enrich(cause);
            return new(IwParseStatus.Failed, cause, block);
        }

        // No marker — process may have been killed mid-run
        string partial = TailLines(rawLines, 10);
        return new(IwParseStatus.Incomplete, partial, block);
    }

    // --- Block extraction ---------------------------------------------------

    // Finds the last run block in the log. Prefers header-pattern detection;
    // falls back to splitting on the connection-log separator "____".
    private static string ExtractLastBlock(string logContent) {
        var headerMatches = BlockHeaderRx.Matches(logContent);
        if (headerMatches.Count > 0) {
            int    lastStart = headerMatches[^1].Index;
            string fromLast  = logContent[lastStart..];
            // Block runs until the next "____" separator or end of string
            int    endSep    = fromLast.IndexOf("____", System.StringComparison.Ordinal);
            // Only a separator after the header's first character counts, so a "____" that opens
            // the block is never read as an end.
            if (endSep > 0) {
                // Skipping the four separator characters; when the remaining text holds no
                // date header, the block ends at the separator.
                string candidate = fromLast[(endSep + 4)..];
                // The candidate right after the separator may itself start with a date header
                if (!BlockHeaderRx.IsMatch(candidate))
                    return fromLast[..endSep];
            }
            return fromLast;
        }
        // Headerless log: the text after the last "____" separator is the block
        int lastSep = logContent.LastIndexOf("____", System.StringComparison.Ordinal);
        return lastSep < 0 ? logContent : logContent[(lastSep + 4)..].TrimStart();
    }

    // --- Smart cause extraction ---------------------------------------------

    // Scans all non-benign lines containing indicator keywords (hex codes or
    // failure phrases) and returns the LAST match before the "stopped at" line.
    // Falls back to the last absolute indicator line if no stop marker exists.
    private static string? ExtractCause(string[] rawLines, IReadOnlyList<string> benignPatterns) {
        var candidates = new List<(int idx, string line, bool hasHex, bool hasFailWord)>();

        for (int i = 0; i < rawLines.Length; i++) {
            string stripped = Strip(rawLines[i]);
            if (IsBenign(stripped, benignPatterns)) continue;

            bool hasHex  = HexCodeRx.IsMatch(stripped);
            // The match is a case-sensitive substring test, so "Error" and "stopped" also hit when
            // they appear mid-line.
            bool hasFail = FailurePrefixes.Any(p => stripped.Contains(p));

            if (hasHex || hasFail)
                candidates.Add((i, rawLines[i], hasHex, hasFail));
        }

        if (candidates.Count == 0) return null;

        // Prefer lines that have BOTH a keyword and (implicitly) indicate the exact error point
        var bestHexAndFail = candidates.FirstOrDefault(c => c.hasHex && c.hasFailWord);
        // Comparing with default works because a real candidate always has at least one flag set,
        // while the default tuple has both false.
        if (bestHexAndFail != default)
            return bestHexAndFail.line;

        int stopIdx = System.Array.FindLastIndex(rawLines, l => {
            string s = Strip(l);
            return s.Contains("stopped at") || s == "Failed!";
        });

        // An index of zero is treated the same as no stop line, so the fallback below is used.
        if (stopIdx > 0) {
            var fromStop = candidates.Where(c => c.idx < stopIdx)
                                     .OrderByDescending(c => c.idx)
                                     .Select(c => (c.line, true))
                                     .FirstOrDefault();
            // The second tuple element tells a real match apart from the default result of an
            // empty sequence.
            if (fromStop.Item2) return fromStop.line;
        }

        // With no usable stop line, the last indicator line in the block is returned.
        return candidates[^1].line;
    }

    // --- Helpers ------------------------------------------------------------

    // If a raw Win32 hex code is present, prepend "CAUSE:0xXXXXXXXX |" for
    // machine readability; the full line is preserved on the right.
    private static string Enrich(string cause) {
        var m = HexCodeRx.Match(cause);
        // Only the first hex code is moved to the front; for example "Failed to copy 0x80070003"
        // becomes "CAUSE:0x80070003 | Failed to copy 0x80070003".
        return m.Success ? $"CAUSE:{m.Value} | {cause}" : cause;
    }

    // Strips the "MM/dd/yy HH:mm:ss: " timestamp prefix added by wizard trace lines
    private static string Strip(string line) =>
        TimestampRx.IsMatch(line) ? line[TimestampRx.Match(line).Length..] : line;

    private static bool IsBenign(string text, IReadOnlyList<string> patterns) =>
        patterns.Any(p => text.Contains(p));

    private static string TailLines(string[] lines, int count) =>
        string.Join("\n", lines.TakeLast(count));
}
}
