/*
 * Converts Markdown report text into PDF bytes with QuestPDF. SplitBlocks sorts lines into
 * headings, bullets and paragraphs. Render may lift a notes section out, builds a contents page
 * whose entries link to named sections, then lays out the body blocks. AddSpans and Plain turn
 * each block's text into styled spans, using SplitBold and the link regex for inline markup.
 * Section keys "sec0", "sec1", ... are given in heading order on both the contents page and the
 * body, so both must walk the same heading list.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace WelvaTo.Core.AI;

/// <summary>
/// Renders an AI report Markdown body to a PDF: navy title band, orange accent rule, page
/// title block, document content, navy footer with generator line, copyright and page
/// numbers. Markdown links "[text](https://...)" become clickable hyperlinks in the PDF.
/// Returns the PDF bytes; callers own the file output.
/// </summary>
public static class AiReportPdfRenderer
{
    /// <summary>
    /// There is no kind for numbered lists or code, so lines like "1. x" end up as paragraph text.
    /// </summary>
    public enum BlockKind { Heading, Bullet, Paragraph }

    /// <summary>
    /// Text holds the line with its Markdown prefix stripped; inline markup such as ** and links
    /// stays in place for AddSpans.
    /// </summary>
    public sealed record Block(BlockKind Kind, string Text);

    private const string Navy = "#1A1A2E";
    private const string Orange = "#F5A623";
    private const string InkDark = "#20242C";
    private const string InkMuted = "#5B6470";
    private const string White = "#FFFFFF";
    private const string MutedOnNavy = "#9FA6BC";

    /// <summary>
    /// Group 1 is the bracketed text, which cannot contain "]". Group 2 is an http or https URL
    /// that stops at the first ")" or whitespace, so relative links and other schemes stay plain
    /// text.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex LinkRx =
        new(@"\[([^\]]+)\]\((https?://[^)\s]+)\)",
            System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Runs once before any static member is first used, so the license setting is in place before
    /// Render calls into the library.
    /// </summary>
    static AiReportPdfRenderer()
    {
        QuestPDF.Settings.License = LicenseType.Professional;
    }

    /// <summary>
    /// Splits report Markdown into heading/bullet/paragraph blocks. Exposed so text tests can
    /// assert the classification without producing an actual PDF file.
    /// </summary>
    public static List<Block> SplitBlocks(string? markdown)
    {
        var blocks = new List<Block>();
        var para = new List<string>();

        // Joins the buffered lines with single spaces into one Paragraph block, then clears the
        // buffer; it is called before each heading, bullet and blank line so paragraphs never
        // straddle them.
        void FlushPara()
        {
            if (para.Count > 0) { blocks.Add(new Block(BlockKind.Paragraph, string.Join(" ", para))); para.Clear(); }
        }

        // Removing carriage returns makes CRLF and LF input split the same way; null input becomes
        // an empty string and yields an empty list.
        foreach (var raw in (markdown ?? "").Replace("\r", "").Split('\n'))
        {
            // Leading whitespace is trimmed too, so indented bullets lose their nesting and become
            // top-level Bullet blocks.
            var line = raw.TrimEnd().TrimStart();
            if (line.Length == 0) { FlushPara(); continue; }
            // Only one to three hashes followed by a space count as a heading; "#### x" or "#x"
            // fall through to paragraph text.
            if (line.StartsWith("### ")) { FlushPara(); blocks.Add(new Block(BlockKind.Heading, line[4..].Trim())); continue; }
            if (line.StartsWith("## ")) { FlushPara(); blocks.Add(new Block(BlockKind.Heading, line[3..].Trim())); continue; }
            if (line.StartsWith("# ")) { FlushPara(); blocks.Add(new Block(BlockKind.Heading, line[2..].Trim())); continue; }

            // Example: "Intro\nmore\n\n## A\n- x" yields Paragraph "Intro more", Heading "A",
            // Bullet "x".
            if (line.StartsWith("- ") || line.StartsWith("* "))
            { FlushPara(); blocks.Add(new Block(BlockKind.Bullet, line[2..].Trim())); continue; }

            para.Add(line);
        }
        FlushPara();
        return blocks;
    }

    /// <summary>
    /// Splits text on "**" emphasis markers. Segments between a pair of markers are bold; a
    /// trailing segment after an unmatched marker stays normal, and the markers themselves are
    /// never rendered. Exposed for text tests.
    /// </summary>
    public static List<(string Text, bool Bold)> SplitBold(string? text)
    {
        var output = new List<(string, bool)>();
        // Balanced markers give an odd part count, and odd indexes sit between markers: "a **b**
        // c" splits into ["a ", "b", " c"].
        var parts = (text ?? "").Split("**");
        var markersPaired = parts.Length % 2 == 1;
        for (var i = 0; i < parts.Length; i++)
        {
            if (parts[i].Length == 0) continue;
            // An unmatched marker gives an even part count, and only the last odd-index part lacks
            // a closing marker. "**a** b **c" gives ["", "a", " b ", "c"], so "a" is bold and "c"
            // is not; empty parts were skipped above.
            var bold = i % 2 == 1 && (markersPaired || i < parts.Length - 1);
            output.Add((parts[i], bold));
        }
        return output;
    }

    /// <summary>
    /// Renders the report to PDF bytes. With three or more headings a contents page comes first,
    /// each entry linked to its section and showing the section's page number; a NOTES section
    /// is lifted out of the body and shown at the bottom of that contents page.
    /// </summary>
    public static byte[] Render(string markdown, string title, string subtitle, string generatedLabel, string lang)
    {
        var blocks = SplitBlocks(markdown);
        // Any lang other than exactly "de" gets the English strings.
        var madeWith = lang == "de"
            ? "Erstellt mit EVBENOR Forge by Quanenex IT"
            : "Created with EVBENOR Forge by Quanenex IT";
        var tocTitle = lang == "de" ? "Inhalt" : "Contents";
        // the NOTES section is removed from the body and placed on the contents page
        var notesHeading = lang == "de" ? "HINWEISE" : "NOTES";
        var notesBlocks = new List<Block>();
        // Only the first heading equal to the localized notes word, ignoring case, is taken.
        var notesIndex = blocks.FindIndex(b => b.Kind == BlockKind.Heading
            && b.Text.Equals(notesHeading, StringComparison.OrdinalIgnoreCase));
        // Requiring more than three headings before removal leaves at least three afterwards, so
        // the contents page that hosts the notes is drawn whenever they are lifted out.
        if (notesIndex >= 0 && blocks.Count(b => b.Kind == BlockKind.Heading) > 3)
        {
            // The section runs to the next heading or the end of the list; its heading is dropped
            // and only the blocks under it are kept.
            var notesEnd = notesIndex + 1;
            while (notesEnd < blocks.Count && blocks[notesEnd].Kind != BlockKind.Heading) notesEnd++;
            notesBlocks = blocks.GetRange(notesIndex + 1, notesEnd - notesIndex - 1);
            blocks.RemoveRange(notesIndex, notesEnd - notesIndex);
        }
        // Built after the removal, so the contents list and section numbering leave out the notes
        // heading.
        var headings = blocks.Where(b => b.Kind == BlockKind.Heading).Select(b => b.Text).ToList();

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(0, Unit.Point);
                page.PageColor(White);
                page.DefaultTextStyle(t => t.FontFamily("Segoe UI").FontSize(10).FontColor(InkDark));

                page.Header().Background(Navy).PaddingVertical(10).PaddingHorizontal(28).Row(r =>
                {
                    r.RelativeItem().Text(t =>
                    {
                        t.Span("EVBENOR ").Bold().FontSize(12).FontColor(White);
                        t.Span("Forge").Bold().FontSize(12).FontColor(Orange);
                        t.Span("   " + title).FontSize(10).FontColor(MutedOnNavy);
                    });
                    // An empty label leaves out the right-hand column, so the title text takes the
                    // full width.
                    if (generatedLabel.Length > 0)
                    {
                        r.ConstantItem(130).AlignRight().AlignMiddle().Text(generatedLabel)
                            .FontSize(8).FontColor(MutedOnNavy);
                    }
                });

                page.Content().PaddingHorizontal(40).PaddingVertical(20).Column(col =>
                {
                    col.Item().Text(title).Bold().FontSize(18).FontColor(InkDark);
                    if (subtitle.Length > 0)
                        col.Item().PaddingTop(2).Text(subtitle).FontSize(11).FontColor(InkMuted);
                    col.Item().PaddingTop(6).LineHorizontal(1.5f).LineColor(Orange);

                    // contents page with links to each section, notes at its bottom
                    if (headings.Count >= 3)
                    {
                        col.Item().PaddingTop(28).Text(tocTitle).SemiBold().FontSize(16).FontColor(Navy);
                        for (var i = 0; i < headings.Count; i++)
                        {
                            // Body headings get the same "sec"+i keys in the same order below, so
                            // entry i links to the i-th remaining heading and shows its page.
                            var key = "sec" + i;
                            col.Item().PaddingTop(10).SectionLink(key).Row(r =>
                            {
                                r.RelativeItem().Text(headings[i]).FontSize(11.5f).FontColor(InkDark);
                                r.ConstantItem(40).AlignRight().Text(t =>
                                    t.BeginPageNumberOfSection(key).FontSize(11.5f).FontColor(InkMuted));
                            });
                            col.Item().PaddingTop(4).LineHorizontal(0.5f).LineColor("#E4E2EE");
                        }
                        if (notesBlocks.Count > 0)
                        {
                            // Filling the remaining height and aligning to the bottom pushes the
                            // notes to the foot of the contents page.
                            col.Item().ExtendVertical().AlignBottom().Column(nc =>
                            {
                                foreach (var nb in notesBlocks)
                                {
                                    // Notes lines that open with bold get extra top spacing, which
                                    // sets them apart as lead lines.
                                    var lead = nb.Text.StartsWith("**");
                                    nc.Item().PaddingTop(lead ? 12 : 3).Text(t =>
                                    {
                                        t.DefaultTextStyle(x => x.FontSize(9).FontColor(InkMuted));
                                        AddSpans(t, nb.Text);
                                    });
                                }
                            });
                        }
                        // The body always starts on a fresh page after the contents.
                        col.Item().PageBreak();
                    }

                    var sectionIndex = 0;
                    foreach (var b in blocks)
                    {
                        switch (b.Kind)
                        {
                            case BlockKind.Heading:
                                // sectionIndex advances only on headings, matching the index i of
                                // the contents entries.
                                col.Item().Section("sec" + sectionIndex++).PaddingTop(14).Text(b.Text).SemiBold().FontSize(13)
                                    .FontColor(Navy);
                                break;
                            case BlockKind.Bullet:
                                col.Item().PaddingTop(3).Row(r =>
                                {
                                    r.ConstantItem(14).Text("-").FontColor(Orange).Bold();
                                    r.RelativeItem().Text(t => AddSpans(t, b.Text));
                                });
                                break;
                            default:
                                col.Item().PaddingTop(6).Text(t => AddSpans(t, b.Text));
                                break;
                        }
                    }
                });

                page.Footer().Background(Navy).PaddingVertical(6).PaddingHorizontal(28).Row(r =>
                {
                    // The year comes from the local clock at render time.
                    r.RelativeItem().Text(madeWith + " - (c) " + DateTime.Now.Year + " Quanenex IT")
                        .FontSize(7.5f).FontColor(MutedOnNavy);
                    r.ConstantItem(70).AlignRight().Text(t =>
                    {
                        t.CurrentPageNumber().FontSize(7.5f).FontColor(MutedOnNavy);
                        t.Span(" / ").FontSize(7.5f).FontColor(MutedOnNavy);
                        t.TotalPages().FontSize(7.5f).FontColor(MutedOnNavy);
                    });
                });
            });
        }).GeneratePdf();
    }

    /// <summary>
    /// Applies markdown inline spans to a PDF text run: _italic_ wrapping, **bold** segments and
    /// [text](url) links, which are rendered blue as clickable hyperlinks.
    /// </summary>
    private static void AddSpans(TextDescriptor t, string text)
    {
        // Italic applies only when the whole text is wrapped in underscores and is longer than two
        // characters, so "_" and "__" stay literal; inner underscores are never markup.
        var italic = text.Length > 2 && text.StartsWith("_") && text.EndsWith("_");
        if (italic) text = text[1..^1];
        // Links are searched within each bold segment, so a link whose text contains "**" is split
        // by SplitBold and no longer matches.
        foreach (var (part, bold) in SplitBold(text))
        {
            var idx = 0;
            foreach (System.Text.RegularExpressions.Match m in LinkRx.Matches(part))
            {
                // Text before each match goes through Plain. Links skip Plain, so they get no
                // italic and no chip handling.
                if (m.Index > idx) Plain(t, part[idx..m.Index], bold, italic);
                var link = t.Hyperlink(m.Groups[1].Value, m.Groups[2].Value).FontColor("#1F5FA8");
                if (bold) link.SemiBold();
                idx = m.Index + m.Length;
            }
            if (idx < part.Length) Plain(t, part[idx..], bold, italic);
        }
    }

    private static void Plain(TextDescriptor t, string text, bool bold, bool italic)
    {
        // RatingChips.Split cuts the text into segments; those of kind None become ordinary spans
        // and the rest are drawn as chips.
        foreach (var seg in RatingChips.Split(text))
        {
            if (seg.Kind == RatingChips.ChipKind.None)
            {
                var s = t.Span(seg.Text);
                if (bold) s.SemiBold();
                if (italic) s.Italic();
            }
            else
            {
                // Each chip is padded with a space on each side and set smaller and semibold. Its
                // foreground is the chip color, and its background prefixes "#22" to the same hex
                // digits.
                var color = RatingChips.Color(seg.Kind);
                t.Span(" " + seg.Text + " ").SemiBold().FontColor(color)
                    .BackgroundColor("#22" + color.TrimStart('#')).FontSize(8.5f);
            }
        }
    }
}
