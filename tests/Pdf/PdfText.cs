/*
 * Gets plain text per page so the PDF tests can assert on it. For each page it first builds a
 * glyph-to-character map for every font from its ToUnicode stream. It then joins the page's
 * content streams and walks them in order, noting the current font and translating each shown hex
 * string through that font's map. Glyph ids are read as four hex digits, and a glyph without a
 * mapping comes out as '?'.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;

namespace MelnoNia.Tests.Pdf;

/// <summary>
/// Reads the text of each page back with PdfSharpCore: the glyph strings of the content stream
/// ("&lt;hex&gt; Tj"), decoded through each font's ToUnicode map. Words are joined by spaces,
/// except after a word that ends in a hyphen, where the layout may have split it.
/// </summary>
internal static class PdfText
{
    /// <summary>
    /// Only the three-value range form is read. For example, &lt;0003&gt; &lt;0005&gt; &lt;0041&gt;
    /// maps glyphs 3, 4 and 5 to 0x41, 0x42 and 0x43.
    /// </summary>
    private static readonly Regex Range = new(@"<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>");
    /// <summary>
    /// Group 1 is a font selection such as "/F1 9 Tf", and group 2 is the hex string of a Tj.
    /// </summary>
    private static readonly Regex Ops = new(@"(/F\d+) [\d.]+ Tf|<([0-9A-Fa-f]*)> Tj");

    public static List<string> Pages(byte[] pdf)
    {
        using var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.ReadOnly);
        var pages = new List<string>();
        foreach (var page in doc.Pages)
        {
            var maps = new Dictionary<string, Dictionary<int, int>>();
            var fonts = page.Resources.Elements.GetDictionary("/Font");
            foreach (var key in fonts?.Elements.Keys ?? Array.Empty<string>())
            {
                // A map is stored even when the font has no ToUnicode, so its glyphs become '?'
                // instead of failing the lookup.
                var map = maps[key] = new Dictionary<int, int>();
                var cmap = fonts!.Elements.GetDictionary(key)?.Elements.GetDictionary("/ToUnicode");
                if (cmap == null) continue;
                foreach (Match m in Range.Matches(Encoding.Latin1.GetString(cmap.Stream.UnfilteredValue)))
                {
                    int from = Hex(m.Groups[1].Value), to = Hex(m.Groups[2].Value), code = Hex(m.Groups[3].Value);
                    for (var g = from; g <= to; g++) map[g] = code + g - from;
                }
            }
            var content = new StringBuilder();
            // Content streams are joined with a newline, so an operator cannot run into the next
            // stream's text.
            for (var i = 0; i < page.Contents.Elements.Count; i++)
                content.Append(Encoding.Latin1.GetString(page.Contents.Elements.GetDictionary(i).Stream.UnfilteredValue)).Append('\n');
            var text = new StringBuilder();
            var font = "";
            foreach (Match m in Ops.Matches(content.ToString()))
            {
                if (m.Groups[1].Success) { font = m.Groups[1].Value; continue; }
                var hex = m.Groups[2].Value;
                var word = new StringBuilder();
                // Steps four hex digits at a time, and a leftover of fewer than four digits is
                // skipped.
                for (var i = 0; i + 4 <= hex.Length; i += 4)
                    word.Append(maps.TryGetValue(font, out var map) && map.TryGetValue(Hex(hex.Substring(i, 4)), out var c) ? (char)c : '?');
                // A space goes before every word except the first, and not after a hyphen that
                // ends a word. So "auto-" then "matic" gives "auto-matic", while a standalone " -"
                // is still followed by a space.
                if (text.Length > 0 && !(text.Length > 1 && text[^1] == '-' && text[^2] != ' ')) text.Append(' ');
                text.Append(word);
            }
            pages.Add(text.ToString());
        }
        return pages;
    }

    private static int Hex(string s) => int.Parse(s, NumberStyles.HexNumber);
}
