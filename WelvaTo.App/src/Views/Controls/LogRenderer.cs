/*
 * Rebuilds a panel's children from a whole log string. RenderInto clears the panel, takes a capped
 * tail of lines from LiveLogFilter, may add a truncation note, then turns each line into one
 * element through BuildEntry. BuildEntry splits a line into an optional leading time, an optional
 * bracketed host tag and the message. It sends untagged lines that start with the localized phase
 * prefix to BuildPhaseHeader and every other line to BuildRow. BuildRow takes its accent, text
 * brush and a new mark element from Visual, and named brushes are read from
 * Application.Current.Resources.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WelvaTo.Core.Logging;

namespace WelvaTo.App.Views.Controls;

/// <summary>
/// Transforms log text into a flowing vertical list of rich Grid rows: clock-based time,
/// chip for the target PC, severity mark and phase headers.
///
/// The phase word comes from L.Get("Log_StartingImaging") (the running UI language), NOT a
/// hard-coded "Starting imaging" prefix. Lines carrying a "[pc]" tag are never treated as
/// phase headers, so a script that merely mentions the words mid-message still reads as a
/// normal line.
/// </summary>
public static class LogRenderer
{
    /// <summary>
    /// Local severity scale used only for styling; Detect maps the Core severities onto it, and any
    /// value it does not list falls back to Info.
    /// </summary>
    public enum Sev { Info, Ok, Action, Warn, Error }
    /// <summary>
    /// Cap on line rows asked of the tail selection; the truncation note is added on top, so the
    /// panel can hold MaxRows + 1 children.
    /// </summary>
    public const int MaxRows = 1500;

    /// <summary>Truncation tail + row rules are decided in Core (shared, testable); this is the view materialisation.</summary>
    public static void RenderInto(Panel target, string logText)
    {
        // Clearing first makes every call a full replacement, so an empty result leaves the panel
        // empty rather than showing the previous log.
        target.Children.Clear();
        var lines = LiveLogFilter.SelectRenderTail(logText, MaxRows, out var total);
        if (lines.Count == 0) return;

        // The note appears only when lines were dropped; e.g. total 2000 with 1500 kept formats
        // the localized text with 1500 and 2000.
        if (total > lines.Count)
            target.Children.Add(new TextBlock
            {
                Text = string.Format(L.Get("History_Log_Truncated"), lines.Count, total),
                FontSize = 11.5, FontStyle = FontStyles.Italic, Foreground = Res("MutedBrush"),
                Margin = new Thickness(11, 6, 0, 6),
            });

        // Rows are appended in the order returned, so the panel reads top to bottom in log order.
        foreach (var line in lines)
            target.Children.Add(BuildEntry(line));
    }

    /// <summary>
    /// Delegates to the shared Core severity rule. The renderer's <see cref="Sev"/> stays a
    /// local enum; only the detection source is shared.
    /// </summary>
    private static Sev Detect(string msg) => LogSeverityDetector.Detect(msg) switch
    {
        LogSeverity.Ok     => Sev.Ok,
        LogSeverity.Action => Sev.Action,
        LogSeverity.Warn   => Sev.Warn,
        LogSeverity.Error  => Sev.Error,
        _                  => Sev.Info,
    };

    private static UIElement BuildEntry(string rawLine)
    {
        var time = "";
        var body = rawLine;
        // A time is recognised only by colons at indexes 2 and 5, e.g. "12:34:56  [pc1] done"
        // gives time "12:34:56". The body then skips ten characters, assuming two separator
        // characters after the time, and a line of only eight or nine characters gets an empty
        // body.
        if (rawLine.Length >= 8 && rawLine[2] == ':' && rawLine[5] == ':')
        {
            time = rawLine.Substring(0, 8);
            body = rawLine.Length >= 10 ? rawLine.Substring(10) : "";
        }

        string? host = null;
        var msg = body;
        if (body.StartsWith("[", System.StringComparison.Ordinal))
        {
            // Requiring close > 1 means "[]" is left inside the message and host stays null.
            int close = body.IndexOf(']');
            if (close > 1)
            {
                var tag = body.Substring(1, close - 1);
                int dot = tag.IndexOf('.');
                // e.g. tag "pc7.lab.local" shows as "pc7"; a tag starting with a dot (dot == 0) is
                // kept whole.
                host = dot > 0 ? tag.Substring(0, dot) : tag;                  // leaf first token only
                msg = body.Substring(close + 1).TrimStart();
            }
        }

        // The header prefix is the localized format up to "{0}", trimmed, e.g. "Starting imaging
        // {0}" gives "Starting imaging". A format without a placeholder is used whole, and an
        // empty prefix turns headers off so that not every line matches. The match ignores case
        // and is recomputed for each line.
        var startingFormat = L.Get("Log_StartingImaging");
        var cut = startingFormat.IndexOf("{0}", System.StringComparison.Ordinal);
        var headerPrefix = (cut >= 0 ? startingFormat.Substring(0, cut) : startingFormat).Trim();
        if (host is null && headerPrefix.Length > 0 && msg.StartsWith(headerPrefix, System.StringComparison.OrdinalIgnoreCase))
            return BuildPhaseHeader(time, msg);

        // Severity is judged on the message alone, after the time and host tag have been removed.
        return BuildRow(time, host, msg, Detect(msg));
    }

    /// <summary>
    /// Header bar with three columns: play icon (auto), message (star, wrapping) and time pushed to
    /// the right edge (auto); severity is not applied here.
    /// </summary>
    private static UIElement BuildPhaseHeader(string time, string msg)
    {
        var bar = new Border
        {
            Margin = new Thickness(8, 10, 12, 4),
            Padding = new Thickness(12, 7, 12, 7),
            CornerRadius = new CornerRadius(6),
            Background = LogPalette.PhaseHeaderBg,
            BorderThickness = new Thickness(3, 0, 0, 0),
            BorderBrush = Res("PrimaryBrush"),
        };
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var chev = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M8 5v14l11-7z"),     // play triangle
            Fill = Res("PrimaryBrush"),
            Width = 13, Height = 13, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };
        Grid.SetColumn(chev, 0);
        g.Children.Add(chev);

        var name = new TextBlock
        {
            Text = msg, FontFamily = LogPalette.UiFont, FontWeight = FontWeights.Bold, FontSize = 13,
            Foreground = Res("OnBackgroundBrush"), VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetColumn(name, 1);
        g.Children.Add(name);

        var when = new TextBlock
        {
            Text = time, FontFamily = LogPalette.MonoFont, FontSize = 11,
            Foreground = Res("MutedBrush"), VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(when, 2);
        g.Children.Add(when);

        bar.Child = g;
        return bar;
    }

    /// <summary>
    /// The fixed widths 70, 22 and 118 keep time, mark and host chip aligned from row to row; when
    /// host is null the chip column stays empty, so messages still line up.
    /// </summary>
    private static UIElement BuildRow(string time, string? host, string msg, Sev sev)
    {
        // Visual creates a new mark element on each call, which is needed because a WPF element
        // can have only one parent.
        var (accent, msgBrush, mark) = Visual(sev);

        // Only Error and Warn rows get a tinted background; the others stay transparent so the
        // panel background shows through.
        var row = new Border
        {
            BorderThickness = new Thickness(3, 0, 0, 0),
            BorderBrush = accent,
            Padding = new Thickness(11, 2, 14, 2),
            Background = sev == Sev.Error ? LogPalette.ErrorRowBg : sev == Sev.Warn ? LogPalette.WarnRowBg : Brushes.Transparent,
        };

        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var timeTb = new TextBlock
        {
            Text = time, FontFamily = LogPalette.MonoFont, FontSize = 12,
            Foreground = LogPalette.TimeBrush, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 1, 0, 0),
        };
        Grid.SetColumn(timeTb, 0);
        g.Children.Add(timeTb);

        // Visual leaves alignment unset, so the mark is pinned to the top here to sit beside the
        // first line of a wrapped message.
        mark.VerticalAlignment = VerticalAlignment.Top;
        mark.HorizontalAlignment = HorizontalAlignment.Center;
        mark.Margin = new Thickness(0, 1, 0, 0);
        Grid.SetColumn(mark, 1);
        g.Children.Add(mark);

        if (host is not null)
        {
            var chip = new Border
            {
                Background = LogPalette.ChipBg, BorderBrush = LogPalette.ChipBorder, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(7, 1, 7, 1),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 8, 0),
            };
            chip.Child = new TextBlock { Text = host, FontFamily = LogPalette.MonoFont, FontSize = 11, Foreground = LogPalette.ChipText };
            Grid.SetColumn(chip, 2);
            g.Children.Add(chip);
        }

        var msgTb = new TextBlock
        {
            Text = msg, FontFamily = LogPalette.MonoFont, FontSize = 12.5, Foreground = msgBrush,
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(msgTb, 3);
        g.Children.Add(msgTb);

        row.Child = g;
        return row;
    }

    /// <summary>
    /// Info still gets a 3-pixel border, but with a transparent brush, so its text keeps the same
    /// left inset as coloured rows.
    /// </summary>
    private static (Brush accent, Brush msg, FrameworkElement mark) Visual(Sev sev) => sev switch
    {
        Sev.Ok     => (Argb(140,   86, 180, 233), Rgb(191, 227, 246), Icon("M9 16.2 4.8 12l-1.4 1.4L9 19 21 7l-1.4-1.4z", Rgb(86, 180, 233), filled: true)),
        Sev.Action => (Argb(140,  230, 159,   0), Rgb(242, 212, 154), Dot(Rgb(230, 159, 0))),
        Sev.Warn   => (Argb(179,  240, 228,  66), Rgb(244, 239, 174), Icon("M12 2 1 21h22z", Rgb(240, 228, 66), filled: true)),
        Sev.Error  => (Argb(179,  225,  87,  89), Rgb(242, 182, 183), Icon("M18 6 6 18M6 6l12 12", Rgb(225, 87, 89), filled: false)),
        _          => (Brushes.Transparent, Rgb(200, 200, 212), Dot(Rgb(144, 144, 160))),
    };

    private static SolidColorBrush Rgb(byte r, byte g, byte b) => LogPalette.Rgb(r, g, b);
    private static SolidColorBrush Argb(byte a, byte r, byte g, byte b) => LogPalette.Argb(a, r, g, b);
    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>
    /// Filled shapes use Fill, and the open cross is drawn as a 2.4 round-capped stroke; the 14x14
    /// Viewbox scales the path uniformly into a fixed slot.
    /// </summary>
    private static FrameworkElement Icon(string geo, Brush col, bool filled)
    {
        var p = new System.Windows.Shapes.Path { Data = Geometry.Parse(geo), Stretch = Stretch.Uniform, Width = 14, Height = 14 };
        if (filled) p.Fill = col; else { p.Stroke = col; p.StrokeThickness = 2.4; p.StrokeStartLineCap = PenLineCap.Round; p.StrokeEndLineCap = PenLineCap.Round; }
        return new Viewbox { Child = p, Width = 14, Height = 14, Stretch = Stretch.Uniform };
    }

    /// <summary>
    /// Plain 8-pixel circle used as the mark for Action and Info.
    /// </summary>
    private static FrameworkElement Dot(Brush col) => new System.Windows.Shapes.Ellipse { Width = 8, Height = 8, Fill = col };
}
