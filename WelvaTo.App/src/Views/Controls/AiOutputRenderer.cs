/*
 * Turns a Markdown string into a stack of colored cards inside a WPF StackPanel. RenderInto clears
 * the panel, SplitIntoSections cuts the text at "## " headings, ClassifyHeader picks an accent
 * color by keyword, and BuildCard wraps each section in a bordered card. RenderBody lays out the
 * card body line by line as sub-headings, bullets, numbered items or paragraphs. Each text
 * fragment then passes through ApplyInlineMarkdown for links, bold, italic and code spans, and
 * through AddTextWithChips, which turns rating chips found by RatingChips into colored badges. All
 * methods are static and keep no state, but RenderInto changes the panel, so it must run on the
 * panel's dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using WelvaTo.Core.AI;

namespace WelvaTo.App.Views.Controls;

/// <summary>
/// Renders Claude Markdown into styled WPF card sections.
/// Sections are detected from ## headings; each section gets a colored header bar.
/// </summary>
public static class AiOutputRenderer
{
    public static void RenderInto(StackPanel panel, string markdown)
    {
        // Clearing first makes each call replace the earlier output. Null or blank input therefore
        // leaves an empty panel rather than stale cards.
        panel.Children.Clear();

        if (string.IsNullOrWhiteSpace(markdown))
            return;

        var sections = SplitIntoSections(markdown);

        foreach (var (header, body) in sections)
        {
            // Only the accent color is used here; the returned label is discarded.
            var (accent, _) = ClassifyHeader(header);
            panel.Children.Add(BuildCard(header, body, accent));
        }
    }

    // ── Section splitting ────────────────────────────────────────────────────

    private static List<(string Header, string Body)> SplitIntoSections(string text)
    {
        var sections = new List<(string, string)>();
        // Splitting on '\n' leaves a trailing '\r' on CRLF input, which TrimEnd removes so that
        // heading detection still works.
        var lines = text.Split('\n');

        var currentHeader = "";
        var currentBody = new StringBuilder();

        foreach (var rawLine in lines)
        {
            var line = rawLine.TrimEnd();

            // "### " does not match this test because its third character is '#'. Such lines stay
            // in the body and RenderBody draws them as sub-headings.
            if (line.StartsWith("## "))
            {
                // Text before the first "## " heading is flushed as its own section, with an empty
                // header unless a leading "# " title supplied one.
                if (currentBody.Length > 0 || !string.IsNullOrEmpty(currentHeader))
                    sections.Add((currentHeader, currentBody.ToString().Trim()));

                // For example, "## Fazit " becomes the header "Fazit".
                currentHeader = line[3..].Trim();
                currentBody = new StringBuilder();
            }
            else if (line.StartsWith("# ") && sections.Count == 0 && currentBody.Length == 0)
            {
                // Top-level heading at the start → treat as title, continue as unnamed section
                currentHeader = line[2..].Trim();
            }
            else
            {
                currentBody.AppendLine(line);
            }
        }

        // Flushes the last section, since no later heading triggers it.
        if (currentBody.Length > 0 || !string.IsNullOrEmpty(currentHeader))
            sections.Add((currentHeader, currentBody.ToString().Trim()));

        // If no ## sections found — whole text as one section
        if (sections.Count == 0)
            sections.Add(("Analyse", text.Trim()));

        return sections;
    }

    // ── Section classification ───────────────────────────────────────────────

    private static (Color Accent, string Label) ClassifyHeader(string header)
    {
        // Matching is a lowercase substring test, and the first rule that matches wins. For
        // example, "Sicherheitsupdates" contains "sicher", so it gets the red security accent, not
        // the blue update accent. Short keys such as "kb" or "agent" also match inside longer
        // words.
        var h = header.ToLowerInvariant();

        if (h.Contains("sicher") || h.Contains("security") || h.Contains("crowdstrike")
         || h.Contains("risiko") || h.Contains("kritisch") || h.Contains("warnung"))
            return (Color.FromRgb(244, 67, 54), "Sicherheit");

        if (h.Contains("empfehlung") || h.Contains("massnahme")
         || h.Contains("aktion") || h.Contains("action") || h.Contains("todo")
         || h.Contains("handlung"))
            return (Color.FromRgb(245, 166, 35), "Empfehlungen");

        if (h.Contains("citrix") || h.Contains("vda") || h.Contains("fslogix")
         || h.Contains("evbenor") || h.Contains("agent"))
            return (Color.FromRgb(76, 175, 80), "Citrix");

        if (h.Contains("hotfix") || h.Contains("update") || h.Contains("patch")
         || h.Contains("windows") || h.Contains("kb"))
            return (Color.FromRgb(33, 150, 243), "Updates");

        if (h.Contains("zusammen") || h.Contains("bewertung") || h.Contains("ergebnis")
         || h.Contains("fazit") || h.Contains("summary") || h.Contains("result"))
            return (Color.FromRgb(156, 39, 176), "Zusammenfassung");

        if (h.Contains("software") || h.Contains("programm") || h.Contains("installiert"))
            return (Color.FromRgb(0, 150, 136), "Software");

        return (Color.FromRgb(144, 144, 160), "Analyse");
    }

    // ── Card builder ─────────────────────────────────────────────────────────

    private static Border BuildCard(string header, string body, Color accent)
    {
        // The same accent is used at three strengths: alpha 24 for the card fill, 160 for its
        // border and 48 for the header bar. This keeps every card tinted by its section color.
        var card = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(24, accent.R, accent.G, accent.B)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(160, accent.R, accent.G, accent.B)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 0, 10)
        };

        var stack = new StackPanel();

        // Colored header bar
        if (!string.IsNullOrEmpty(header))
        {
            var headerBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(48, accent.R, accent.G, accent.B)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0, 0, 0, 10)
            };
            headerBorder.Child = new TextBlock
            {
                Text = header,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(accent)
            };
            stack.Children.Add(headerBorder);
        }

        RenderBody(stack, body, accent);

        card.Child = stack;
        return card;
    }

    // ── Body renderer ─────────────────────────────────────────────────────────

    private static void RenderBody(StackPanel sp, string body, Color accent)
    {
        if (string.IsNullOrWhiteSpace(body))
            return;

        // Blank lines are skipped rather than drawn as spacing, so paragraphs are separated only
        // by the margins of each element.
        var lines = body.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].TrimEnd();
            if (string.IsNullOrWhiteSpace(line)) continue;

            // The trimmed copy is used only for detecting the line type. Bullets receive the
            // untrimmed line so that BuildBulletLine can measure the indent.
            var t = line.TrimStart();

            // ### sub-heading
            if (t.StartsWith("### "))
            {
                sp.Children.Add(new TextBlock
                {
                    Text = t[4..].Trim(),
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromArgb(224, accent.R, accent.G, accent.B)),
                    Margin = new Thickness(0, 8, 0, 4)
                });
                continue;
            }

            // Bullet
            if (t.StartsWith("- ") || t.StartsWith("* "))
            {
                sp.Children.Add(BuildBulletLine(line, accent));
                continue;
            }

            // Numbered list
            var numMatch = Regex.Match(t, @"^(\d+)\.\s+(.+)$");
            if (numMatch.Success)
            {
                sp.Children.Add(BuildNumberedLine(numMatch.Groups[1].Value, numMatch.Groups[2].Value, accent));
                continue;
            }

            // Normal paragraph line
            var tb = new TextBlock
            {
                FontSize = 12,
                Foreground = (Brush)Application.Current.Resources["OnSurfaceBrush"],
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 2)
            };
            // The untrimmed line is passed here, so any leading spaces of a paragraph are kept in
            // the text.
            ApplyInlineMarkdown(tb, line);
            sp.Children.Add(tb);
        }
    }

    private static UIElement BuildBulletLine(string line, Color accent)
    {
        // Leading whitespace is turned into a left margin of 4 pixels per character. For example,
        // "    - x" has an indent of 4 and is shifted 16 pixels.
        var indent = line.Length - line.TrimStart().Length;
        var t = line.TrimStart();
        // "- " and "* " are the same length, so two characters are stripped for either.
        var content = t[2..];

        // The 16-pixel first column holds the dot, and the second column takes the rest of the
        // width, so wrapped text lines up under the first word.
        var grid = new Grid { Margin = new Thickness(indent * 4, 1, 0, 1) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        // Circle bullet instead of tiny dot — visible in dark theme
        var dot = new Border
        {
            Width = 5,
            Height = 5,
            Background = new SolidColorBrush(accent),
            CornerRadius = new CornerRadius(3),
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 5, 0, 0)
        };
        Grid.SetColumn(dot, 0);
        grid.Children.Add(dot);

        var tb = new TextBlock
        {
            FontSize = 12,
            Foreground = (Brush)Application.Current.Resources["OnSurfaceBrush"],
            TextWrapping = TextWrapping.Wrap
        };
        ApplyInlineMarkdown(tb, content);
        Grid.SetColumn(tb, 1);
        grid.Children.Add(tb);

        return grid;
    }

    private static UIElement BuildNumberedLine(string number, string text, Color accent)
    {
        var grid = new Grid { Margin = new Thickness(0, 1, 0, 1) };
        // The fixed 24-pixel column keeps item text aligned for one- and two-digit numbers. The
        // original digits are kept, so "7." in the source shows as 7 even if it is out of
        // sequence.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        var num = new TextBlock
        {
            Text = number + ".",
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(accent),
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(num, 0);
        grid.Children.Add(num);

        var tb = new TextBlock
        {
            FontSize = 12,
            Foreground = (Brush)Application.Current.Resources["OnSurfaceBrush"],
            TextWrapping = TextWrapping.Wrap
        };
        ApplyInlineMarkdown(tb, text);
        Grid.SetColumn(tb, 1);
        grid.Children.Add(tb);

        return grid;
    }

    // Matches: links [text](url), bold **text**, italic *text* or _text_, inline `code`
    private static void ApplyInlineMarkdown(TextBlock tb, string text)
    {
        // Split by links, bold, italic, code spans
        var parts = Regex.Split(text, @"(\[[^\]]+\]\(https?://[^)\s]+\)|\*\*[^*]+\*\*|\*[^*]+\*|`[^`]+`|(?<![\w])_[^_]+_(?![\w]))");

        foreach (var part in parts)
        {
            // Empty strings appear where matches are adjacent or sit at the ends of the text.
            if (string.IsNullOrEmpty(part)) continue;

            // Link [text](url) — render as clickable hyperlink opening in the
            // default browser. Must be checked BEFORE the generic bold/italic
            // patterns because link text often contains underscores or asterisks.
            var linkMatch = Regex.Match(part, @"^\[([^\]]+)\]\((https?://[^)\s]+)\)$");
            if (linkMatch.Success)
            {
                var display = linkMatch.Groups[1].Value;
                var url = linkMatch.Groups[2].Value;
                var hyperlink = new Hyperlink(new Run(display))
                {
                    NavigateUri = new Uri(url)
                };
                hyperlink.Foreground = new SolidColorBrush(Color.FromRgb(91, 155, 213));
                hyperlink.ToolTip = url;
                // A Hyperlink inside a TextBlock is not navigated by WPF on its own, so the
                // handler launches the URL itself. UseShellExecute is needed for the operating
                // system to open it in the default browser. Failures are logged and swallowed, and
                // the event is marked handled in both cases.
                hyperlink.RequestNavigate += (_, e) =>
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = e.Uri.AbsoluteUri,
                            UseShellExecute = true
                        });
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Warning("Open link failed: {Msg}", ex.Message);
                    }
                    e.Handled = true;
                };
                tb.Inlines.Add(hyperlink);
            }
            // Bold (**xxx**) — also chip-aware so chips and ratings inside bold text
            // still show as badges.
            else if (part.StartsWith("**") && part.EndsWith("**") && part.Length > 4)
            {
                AddTextWithChips(tb, part[2..^2], FontWeights.Bold, FontStyles.Normal);
            }
            else if (((part.StartsWith("*") && part.EndsWith("*")) ||
                      (part.StartsWith("_") && part.EndsWith("_"))) && part.Length > 2)
            {
                AddTextWithChips(tb, part[1..^1], FontWeights.Normal, FontStyles.Italic);
            }
            else if (part.StartsWith("`") && part.EndsWith("`") && part.Length > 2)
            {
                // Code spans are not passed to AddTextWithChips, so chip text inside backticks
                // stays literal. The amber tint matches the recommendation accent used in
                // ClassifyHeader.
                var run = new Run(part[1..^1])
                {
                    FontFamily = new FontFamily("Consolas"),
                    Background = new SolidColorBrush(Color.FromArgb(48, 245, 166, 35)),
                    Foreground = new SolidColorBrush(Color.FromRgb(245, 166, 35))
                };
                tb.Inlines.Add(run);
            }
            else
            {
                // Plain text — chip-aware: chips become colored badges
                AddTextWithChips(tb, part, FontWeights.Normal, FontStyles.Normal);
            }
        }
    }

    private static void AddTextWithChips(TextBlock tb, string text, FontWeight weight, FontStyle style)
    {
        // Segments of kind None are plain text and keep the caller's weight and style. Every other
        // kind becomes a badge, and bold or italic is not applied to it.
        var segments = WelvaTo.Core.AI.RatingChips.Split(text);

        foreach (var seg in segments)
        {
            if (seg.Kind == WelvaTo.Core.AI.RatingChips.ChipKind.None)
            {
                tb.Inlines.Add(new Run(seg.Text) { FontWeight = weight, FontStyle = style });
                continue;
            }

            // Chip — colored badge with border.
            var hex = RatingChips.Color(seg.Kind);
            // The string from RatingChips.Color is parsed with WPF's ColorConverter, which accepts
            // color strings such as "#RRGGBB".
            var color = (Color)ColorConverter.ConvertFromString(hex);

            var badge = new Border
            {
                BorderBrush = new SolidColorBrush(color),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(5, 0, 5, 0),
                Margin = new Thickness(1, 0, 1, -3),
                Background = new SolidColorBrush(Color.FromArgb(34, color.R, color.G, color.B)),
                Child = new TextBlock
                {
                    Text = seg.Text,
                    FontSize = 10.5,
                    FontFamily = new FontFamily("Consolas"),
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(color)
                }
            };
            // InlineUIContainer lets the Border sit inside the text flow. Center baseline
            // alignment, together with the badge's -3 bottom margin, keeps the badge level with
            // the surrounding 12-point text.
            tb.Inlines.Add(new InlineUIContainer(badge) { BaselineAlignment = BaselineAlignment.Center });
        }
    }
}
