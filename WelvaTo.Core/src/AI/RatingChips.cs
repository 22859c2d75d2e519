/*
 * Splits text into plain segments and rating chips, recognising German and English rating words
 * with optional brackets and bracketed "not verified" phrases. KindOf maps a matched token to a
 * ChipKind, and Color gives each kind a hex color.
 */
using System.Text.RegularExpressions;

namespace WelvaTo.Core.AI;

public static class RatingChips
{
    public enum ChipKind { None, High, Medium, Low, NotVerified }

    public sealed record Segment(string Text, ChipKind Kind);

    /// <summary>
    /// Rating words match only in upper case as whole words, with or without brackets; the "not
    /// verified" phrases match only in lower case and inside brackets.
    /// </summary>
    private static readonly Regex Rx = new(
        @"\[?\b(HOCH|MITTEL|NIEDRIG|HIGH|MEDIUM|LOW)\b\]?|\[(nicht verifiziert|not verified)\]",
        RegexOptions.Compiled);

    public static ChipKind KindOf(string token)
    {
        // Trimming brackets and spaces and uppercasing lets "[nicht verifiziert]" and "HOCH" map
        // to their kinds.
        var t = token.Trim('[', ']', ' ').ToUpperInvariant();
        return t switch
        {
            "HOCH" or "HIGH" => ChipKind.High,
            "MITTEL" or "MEDIUM" => ChipKind.Medium,
            "NIEDRIG" or "LOW" => ChipKind.Low,
            "NICHT VERIFIZIERT" or "NOT VERIFIED" => ChipKind.NotVerified,
            _ => ChipKind.None
        };
    }

    public static List<Segment> Split(string text)
    {
        var result = new List<Segment>();
        if (string.IsNullOrEmpty(text)) return result;
        int last = 0;
        foreach (Match m in Rx.Matches(text))
        {
            var kind = KindOf(m.Value);
            if (kind == ChipKind.None) continue;
            // Example: "Risk [HOCH] now" gives "Risk " (None), "HOCH" (High) and " now" (None);
            // brackets are removed from the chip text.
            if (m.Index > last) result.Add(new Segment(text[last..m.Index], ChipKind.None));
            result.Add(new Segment(m.Value.Trim('[', ']'), kind));
            last = m.Index + m.Length;
        }
        if (last < text.Length) result.Add(new Segment(text[last..], ChipKind.None));
        return result;
    }

    /// <summary>
    /// None and any other value map to black.
    /// </summary>
    public static string Color(ChipKind k) => k switch
    {
        ChipKind.High => "#E25B5B",
        ChipKind.Medium => "#D9A441",
        ChipKind.Low => "#5B9BD5",
        ChipKind.NotVerified => "#8B88A6",
        _ => "#000000"
    };
}
