using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace WelvaTo.App.Views.Pages;

/// <summary>
/// Forge-themed replacement for <see cref="System.Windows.MessageBox"/>. It keeps
/// the familiar <c>Show(text, caption, buttons, icon)</c> signature and the same
/// <see cref="MessageBoxResult"/> contract the previous call sites rely on, but
/// draws a small borderless window styled with the app's theme
/// (<c>SurfaceVariantBrush</c>, <c>PrimaryBrush</c>, ...) instead of the stock
/// Windows message box.
/// </summary>
public sealed class ForgeDialog : Window
{
    private MessageBoxResult _result;

    private ForgeDialog(string text, string caption, MessageBoxButton buttons, MessageBoxImage icon)
    {
        // Dismissing with Escape or the X button never sets a result, so this is what Show returns
        // then. An OK-only prompt reports OK and every other set reports Cancel.
        _result = buttons == MessageBoxButton.OK ? MessageBoxResult.OK : MessageBoxResult.Cancel;

        Title = caption;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // Only the height follows the content. The fixed width of 472 includes the 18-pixel shell
        // margin on both sides, which leaves the card 436 wide and gives the shadow room to
        // render.
        SizeToContent = SizeToContent.Height;
        Width = 472;
        Background = Brushes.Transparent;
        // AllowsTransparency only works with WindowStyle.None and must be set before the window is
        // shown. It is what lets the rounded card and its drop shadow show through the transparent
        // Background.
        AllowsTransparency = true;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var owner = ResolveOwner();
        // A window cannot own itself. When no owner is found, the dialog centres on the screen
        // instead of on an owner.
        if (owner is not null && owner != this)
            Owner = owner;
        else
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

        Content = BuildUI(text, caption, buttons, icon);

        // Escape dismisses, mirroring how System MessageBox behaves.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
                Close();
        };
    }

    /// <summary>
    /// Shows a themed confirmation dialog. Marshals itself onto the WPF dispatcher
    /// when invoked off-thread, so it is safe to call from background tasks. The
    /// optional <paramref name="icon"/> tints the glyph chip in the header; the
    /// accent border on the surface card stays the same so the dialog shape is
    /// recognisable across every prompt.
    /// </summary>
    public static MessageBoxResult Show(string text, string caption,
        MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // When called off the UI thread, Invoke blocks the caller until the dialog closes and then
        // hands back the result. With no Application this check is skipped and the dialog runs on
        // the calling thread.
        if (dispatcher is not null && !dispatcher.CheckAccess())
            return dispatcher.Invoke(() => Show(text, caption, buttons, icon));

        var dialog = new ForgeDialog(text, caption, buttons, icon);
        dialog.ShowDialog();
        return dialog._result;
    }

    /// <summary>
    /// Anchor the dialog to whichever Forge window is currently focused so the
    /// user's eye stays on the same screen region. Returns null when no app
    /// window is visible (e.g. tray-only state), in which case the caller
    /// falls back to <see cref="WindowStartupLocation.CenterScreen"/>.
    /// </summary>
    private static Window? ResolveOwner()
    {
        var app = System.Windows.Application.Current;
        if (app is null)
            return null;
        foreach (Window candidate in app.Windows)
        {
            if (candidate.IsActive)
                return candidate;
        }
        // If no window is active, fall back to the main window, but only while it is visible. A
        // hidden owner would centre the dialog over nothing on screen.
        return app.MainWindow is not null && app.MainWindow.IsVisible
            ? app.MainWindow
            : null;
    }

    private FrameworkElement BuildUI(string text, string caption, MessageBoxButton buttons, MessageBoxImage icon)
    {
        var shell = new Border
        {
            Background      = (Brush)System.Windows.Application.Current.Resources["SurfaceVariantBrush"],
            BorderBrush     = new SolidColorBrush(Color.FromRgb(74, 94, 134)),
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(10),
            Margin          = new Thickness(18),
            Effect          = new DropShadowEffect
            {
                Color       = Color.FromRgb(0, 0, 0),
                BlurRadius  = 26,
                ShadowDepth = 4,
                Direction   = 270,
                Opacity     = 0.60
            }
        };

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // header
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // message
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // buttons

        var header = BuildHeader(caption, icon);
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        var message = new TextBlock
        {
            Text         = text,
            FontSize     = 13,
            LineHeight   = 20,
            Foreground   = (Brush)System.Windows.Application.Current.Resources["OnSurfaceBrush"],
            TextWrapping = TextWrapping.Wrap,
            Margin       = new Thickness(18, 16, 18, 18)
        };
        Grid.SetRow(message, 1);
        root.Children.Add(message);

        var buttonRow = BuildButtonRow(buttons);
        Grid.SetRow(buttonRow, 2);
        root.Children.Add(buttonRow);

        shell.Child = root;
        return shell;
    }

    /// <summary>
    /// Forge eyebrow header. When <paramref name="icon"/> is <see cref="MessageBoxImage.None"/>
    /// the header is title-only; for warning / error / information / question
    /// the icon is rendered as a tinted-glyph chip anchored to the left.
    /// </summary>
    private FrameworkElement BuildHeader(string caption, MessageBoxImage icon)
    {
        var headerBorder = new Border
        {
            BorderBrush     = (Brush)System.Windows.Application.Current.Resources["BorderBrush"],
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding         = new Thickness(16, 12, 12, 12)
        };

        // Whole header is a window drag handle (no caption bar).
        headerBorder.MouseLeftButtonDown += (_, e) =>
        {
            // DragMove only works while the left button is held, hence the state check before
            // calling it.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var accent = AccentBrushFor(icon);

        if (icon != MessageBoxImage.None)
        {
            var chip = new Border
            {
                Width           = 26,
                Height          = 26,
                CornerRadius    = new CornerRadius(6),
                Background      = TintBrush(accent),
                Margin          = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text          = GlyphFor(icon),
                    FontSize      = 15,
                    FontWeight    = FontWeights.Bold,
                    Foreground    = accent,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment   = VerticalAlignment.Center
                }
            };
            Grid.SetColumn(chip, 0);
            grid.Children.Add(chip);
        }

        var title = new TextBlock
        {
            Text         = caption,
            FontSize     = 14,
            FontWeight   = FontWeights.SemiBold,
            Foreground   = (Brush)System.Windows.Application.Current.Resources["OnBackgroundBrush"],
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(title, 1);
        grid.Children.Add(title);

        // Cancel doubles as the close button: there is no separate caption bar.
        var closeButton = new Button
        {
            Content         = "X",
            Width           = 26,
            Height          = 26,
            Padding         = new Thickness(0),
            FontSize        = 12,
            Background      = Brushes.Transparent,
            Foreground      = (Brush)System.Windows.Application.Current.Resources["MutedBrush"],
            BorderThickness = new Thickness(0),
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = Cursors.Hand,
            ToolTip = L.Get("Dlg_Btn_Cancel")
        };
        // Closing here leaves _result at its constructor default, the same as pressing Escape.
        closeButton.Click += (_, _) => Close();
        Grid.SetColumn(closeButton, 2);
        grid.Children.Add(closeButton);

        headerBorder.Child = grid;
        return headerBorder;
    }

    /// <summary>
    /// Button row with right-aligned actions whose promoted/secondary split and
    /// order mirror what the previous native MessageBox gave for each flavour.
    /// </summary>
    private FrameworkElement BuildButtonRow(MessageBoxButton buttons)
    {
        var border = new Border
        {
            Background      = (Brush)System.Windows.Application.Current.Resources["BackgroundBrush"],
            BorderBrush     = (Brush)System.Windows.Application.Current.Resources["BorderBrush"],
            BorderThickness = new Thickness(0, 1, 0, 0),
            CornerRadius    = new CornerRadius(0, 0, 9, 9),
            Padding         = new Thickness(14, 12, 14, 12)
        };

        var row = new StackPanel
        {
            Orientation         = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        switch (buttons)
        {
            case MessageBoxButton.OK:
                // IsDefault lets Enter trigger the promoted button. Escape is handled by the
                // PreviewKeyDown handler instead of an IsCancel button, so it always leaves the
                // default result.
                AddPrimary(row, L.Get("Dlg_Btn_OK"), MessageBoxResult.OK, isDefault: true);
                break;
            // Secondary buttons are added first so the promoted one sits rightmost in the
            // right-aligned row.
            case MessageBoxButton.OKCancel:
                AddSecondary(row, L.Get("Dlg_Btn_Cancel"), MessageBoxResult.Cancel);
                AddPrimary(row, L.Get("Dlg_Btn_OK"), MessageBoxResult.OK, isDefault: true);
                break;
            case MessageBoxButton.YesNo:
                AddSecondary(row, L.Get("Dlg_Btn_No"), MessageBoxResult.No);
                AddPrimary(row, L.Get("Dlg_Btn_Yes"), MessageBoxResult.Yes, isDefault: true);
                break;
            case MessageBoxButton.YesNoCancel:
                AddSecondary(row, L.Get("Dlg_Btn_Cancel"), MessageBoxResult.Cancel);
                AddSecondary(row, L.Get("Dlg_Btn_No"), MessageBoxResult.No);
                AddPrimary(row, L.Get("Dlg_Btn_Yes"), MessageBoxResult.Yes, isDefault: true);
                break;
            default:
                AddPrimary(row, L.Get("Dlg_Btn_OK"), MessageBoxResult.OK, isDefault: true);
                break;
        }

        border.Child = row;
        return border;
    }

    private void AddPrimary(Panel row, string label, MessageBoxResult result, bool isDefault)
    {
        var button = new Button
        {
            Content           = label,
            MinWidth          = 88,
            Height            = 34,
            Padding           = new Thickness(18, 0, 18, 0),
            Margin            = new Thickness(8, 0, 0, 0),
            Background        = (Brush)System.Windows.Application.Current.Resources["PrimaryBrush"],
            Foreground        = Brushes.Black,
            FontWeight        = FontWeights.SemiBold,
            BorderThickness   = new Thickness(0),
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor            = Cursors.Hand,
            IsDefault         = isDefault
        };

        button.Click += (_, _) =>
        {
            // The result must be stored before Close, because ShowDialog returns as soon as the
            // window closes and Show reads _result straight after.
            _result = result;
            Close();
        };

        row.Children.Add(button);
    }

    private void AddSecondary(Panel row, string label, MessageBoxResult result)
    {
        var button = new Button
        {
            Content           = label,
            MinWidth          = 88,
            Height            = 34,
            Padding           = new Thickness(16, 0, 16, 0),
            Margin            = new Thickness(8, 0, 0, 0),
            Background        = Brushes.Transparent,
            Foreground        = (Brush)System.Windows.Application.Current.Resources["OnSurfaceBrush"],
            BorderBrush       = (Brush)System.Windows.Application.Current.Resources["BorderBrush"],
            BorderThickness   = new Thickness(1),
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor            = Cursors.Hand
        };

        button.Click += (_, _) =>
        {
            _result = result;
            Close();
        };

        row.Children.Add(button);
    }

    /// <summary>Brush matching the severity's conventional accent colour.</summary>
    private static Brush AccentBrushFor(MessageBoxImage icon) => icon switch
    {
        MessageBoxImage.Error
            => (Brush)System.Windows.Application.Current.Resources["ErrorBrush"],
        MessageBoxImage.Warning
            => (Brush)System.Windows.Application.Current.Resources["PrimaryBrush"],
        MessageBoxImage.Question
            => (Brush)System.Windows.Application.Current.Resources["PrimaryBrush"],
        MessageBoxImage.Information
            => new SolidColorBrush(Color.FromRgb(0x4F, 0xA3, 0xE3)), // Slate accent
        _   => (Brush)System.Windows.Application.Current.Resources["PrimaryBrush"]
    };

    /// <summary>Glyph drawn on the tinted chip — plain letters keep the API free of icon assets.</summary>
    private static string GlyphFor(MessageBoxImage icon) => icon switch
    {
        MessageBoxImage.Error    => "!",
        MessageBoxImage.Warning  => "!",
        MessageBoxImage.Question => "?",
        MessageBoxImage.Information => "i",
        _ => ""
    };

    /// <summary>Low-alpha tint of the accent colour, used behind the icon chip.</summary>
    private static Brush TintBrush(Brush accent)
    {
        if (accent is SolidColorBrush sb)
        {
            var c = sb.Color;
            // Alpha 0x2A is 42 of 255, about 16 %, so the chip is a faint wash of the same colour
            // the glyph uses at full strength.
            return new SolidColorBrush(Color.FromArgb(0x2A, c.R, c.G, c.B));
        }
        // Only solid brushes can be tinted. A theme resource of any other brush type gives a chip
        // with no background.
        return Brushes.Transparent;
    }

    /// <summary>
    /// Help dialog: shows a title + body and a row of HelpAction-driven buttons.
    /// The window is the same Forge-themed window the confirmation path uses —
    /// visual continuity matters more here than using the stock WPF help layout.
    /// </summary>
    public static void ShowHelp(
        string caption,
        string body,
        System.Collections.Generic.IReadOnlyList<WelvaTo.Core.Help.HelpAction> actions,
        Action<WelvaTo.Core.Help.HelpAction> onAction)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => ShowHelp(caption, body, actions, onAction));
            return;
        }

        // A null action list becomes empty, so the help dialog still shows with just its Close
        // button.
        var dialog = new ForgeDialog(caption, body, actions ?? Array.Empty<WelvaTo.Core.Help.HelpAction>(), onAction);
        dialog.ShowDialog();
    }

    private ForgeDialog(
        string caption,
        string body,
        System.Collections.Generic.IReadOnlyList<WelvaTo.Core.Help.HelpAction> actions,
        Action<WelvaTo.Core.Help.HelpAction> onAction)
    {
        // The help dialog's result is never read, because ShowHelp returns nothing.
        _result = MessageBoxResult.OK;
        Title = caption;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.Height;
        Width = 472;
        Background = Brushes.Transparent;
        AllowsTransparency = true;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var owner = ResolveOwner();
        if (owner is not null && owner != this)
            Owner = owner;
        else
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

        Content = BuildHelpUI(caption, body, actions, onAction);

        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
                Close();
        };
    }

    private FrameworkElement BuildHelpUI(
        string caption,
        string body,
        System.Collections.Generic.IReadOnlyList<WelvaTo.Core.Help.HelpAction> actions,
        Action<WelvaTo.Core.Help.HelpAction> onAction)
    {
        var shell = new Border
        {
            Background      = (Brush)System.Windows.Application.Current.Resources["SurfaceVariantBrush"],
            BorderBrush     = new SolidColorBrush(Color.FromRgb(74, 94, 134)),
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(10),
            Margin          = new Thickness(18),
            Effect          = new DropShadowEffect
            {
                Color       = Color.FromRgb(0, 0, 0),
                BlurRadius  = 26,
                ShadowDepth = 4,
                Direction   = 270,
                Opacity     = 0.60
            }
        };

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // header
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // body
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // buttons

        // Help dialogs always use the Warning chip, so they show the "!" glyph in PrimaryBrush.
        var header = BuildHeader(caption, MessageBoxImage.Warning);
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        var bodyText = new TextBlock
        {
            FontSize     = 13,
            LineHeight   = 20,
            Foreground   = (Brush)System.Windows.Application.Current.Resources["OnSurfaceBrush"],
            TextWrapping = TextWrapping.Wrap,
            Margin       = new Thickness(18, 16, 18, 18)
        };

        // Collect command strings that recur inside the body (any ShowCommand
        // action's CommandKey value is what the body references). Highlight runs of
        // those substrings in the PrimaryBrush accent in monospace so the
        // command each topic surfaces reads at a glance.
        var commandStrings = new System.Collections.Generic.List<string>();
        // Each command is resolved through L.Get, just as the clipboard copy is, so the
        // highlighted text is exactly the text a button copies.
        foreach (var a in actions)
            if (a.Kind == WelvaTo.Core.Help.HelpActionKind.CopyCommand && !string.IsNullOrEmpty(a.CommandKey))
                commandStrings.Add(L.Get(a.CommandKey));
        FillHighlightedBody(bodyText, body, commandStrings);
        Grid.SetRow(bodyText, 1);
        root.Children.Add(bodyText);

        var buttonRow = BuildHelpButtonRow(actions, onAction);
        Grid.SetRow(buttonRow, 2);
        root.Children.Add(buttonRow);

        shell.Child = root;
        return shell;
    }

    private FrameworkElement BuildHelpButtonRow(
        System.Collections.Generic.IReadOnlyList<WelvaTo.Core.Help.HelpAction> actions,
        Action<WelvaTo.Core.Help.HelpAction> onAction)
    {
        var border = new Border
        {
            Background      = (Brush)System.Windows.Application.Current.Resources["BackgroundBrush"],
            BorderBrush     = (Brush)System.Windows.Application.Current.Resources["BorderBrush"],
            BorderThickness = new Thickness(0, 1, 0, 0),
            CornerRadius    = new CornerRadius(0, 0, 9, 9),
            Padding         = new Thickness(14, 12, 14, 12)
        };

        var row = new StackPanel
        {
            Orientation         = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        // Always-present Close; promoted styling depends on whether the caller
        // supplied any action buttons (the first non-Close entry is the primary).
        var close = MakeActionButton(L.Get("Help_Common_Btn_Close"), isPrimary: false);
        // Close is added first, so it is always the leftmost button and never promoted.
        close.Click += (_, _) => Close();
        row.Children.Add(close);

        bool first = true;
        foreach (var action in actions)
        {
            // Info-kind actions carry no UI action, so they get no button. They also do not take
            // the promoted slot.
            if (action.Kind == WelvaTo.Core.Help.HelpActionKind.Info) continue;
            var captured = action;
            // Only the first non-Close action is promoted. For example, actions [Close,
            // ShowCommand, OpenLink] promote ShowCommand, and OpenLink gets secondary styling.
            var btn = MakeActionButton(L.Get(action.LabelKey), isPrimary: first);
            first = false;
            btn.Click += (_, _) =>
            {
                // ShowCommand copies the command and keeps the dialog open, so the user can go on
                // reading. Every other kind hands the action to onAction and then closes the
                // dialog.
                if (captured.Kind == WelvaTo.Core.Help.HelpActionKind.CopyCommand)
                {
                    try
                    {
                        // Any exception from the clipboard is swallowed, so a failed copy leaves
                        // the dialog open and shows no message.
                        if (!string.IsNullOrEmpty(captured.CommandKey))
                            System.Windows.Clipboard.SetText(L.Get(captured.CommandKey));
                    }
                    catch { /* clipboard may be busy; silently ignore */ }
                }
                else
                {
                    // onAction may be null. The dialog still closes even when no callback was
                    // supplied.
                    onAction?.Invoke(captured);
                    Close();
                }
            };
            row.Children.Add(btn);
        }

        border.Child = row;
        return border;
    }

    /// <summary>
    /// Fills a body TextBlock with the dialog text, rendering every occurrence of a
    /// known command string in the PrimaryBrush accent in monospace (case-sensitive,
    /// longest-first so a longer command wins over any shorter overlap).
    /// </summary>
    private static void FillHighlightedBody(TextBlock tb, string body, System.Collections.Generic.IReadOnlyList<string> commands)
    {
        tb.Inlines.Clear();
        // Blank strings are dropped and duplicates removed. Ordering by length, longest first,
        // decides ties when two commands start at the same index.
        var distinct = commands
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct()
            .OrderByDescending(c => c.Length)
            .ToList();
        // With no commands, the body goes in as a single plain run.
        if (distinct.Count == 0)
        {
            tb.Inlines.Add(new System.Windows.Documents.Run(body));
            return;
        }

        var mono   = new System.Windows.Media.FontFamily("Consolas");
        var accent = (Brush)System.Windows.Application.Current.Resources["PrimaryBrush"];

        int i = 0;
        // Each pass finds the earliest match at or after i across all commands. Text before the
        // match goes in as plain text and the match as an accent monospace run, then scanning
        // resumes after the match, so highlights never overlap.
        while (i < body.Length)
        {
            int bestIdx = -1; string? best = null;
            foreach (var cmd in distinct)
            {
                // Ordinal comparison, so matching is case-sensitive and independent of the current
                // culture.
                int idx = body.IndexOf(cmd, i, StringComparison.Ordinal);
                // The strict < keeps the first command found at a given index, which is the
                // longest one because of the ordering. For example, with "evbenor" and "evbenor init" in
                // "run evbenor init now", both match at index 4 and "evbenor init" wins, so the
                // highlighted run is "evbenor init".
                if (idx >= 0 && (bestIdx < 0 || idx < bestIdx)) { bestIdx = idx; best = cmd; }
            }
            if (bestIdx < 0 || best == null)
            {
                // Once no command occurs in the rest of the body, the remainder becomes one plain
                // run.
                tb.Inlines.Add(new System.Windows.Documents.Run(body[i..]));
                return;
            }
            // Two adjacent matches produce no empty run between them.
            if (bestIdx > i) tb.Inlines.Add(new System.Windows.Documents.Run(body[i..bestIdx]));
            tb.Inlines.Add(new System.Windows.Documents.Run(best) { FontFamily = mono, Foreground = accent });
            // Whitespace-only commands were filtered out, so best has at least one character and i
            // always moves forward. The loop therefore ends.
            i = bestIdx + best.Length;
        }
    }

    private static Button MakeActionButton(string label, bool isPrimary)
    {
        if (isPrimary)
        {
            return new Button
            {
                Content           = label,
                MinWidth          = 88,
                Height            = 34,
                Padding           = new Thickness(18, 0, 18, 0),
                Margin            = new Thickness(8, 0, 0, 0),
                Background        = (Brush)System.Windows.Application.Current.Resources["PrimaryBrush"],
                Foreground        = Brushes.Black,
                FontWeight        = FontWeights.SemiBold,
                BorderThickness   = new Thickness(0),
                VerticalContentAlignment = VerticalAlignment.Center,
                Cursor            = Cursors.Hand
            };
        }

        return new Button
        {
            Content           = label,
            MinWidth          = 88,
            Height            = 34,
            Padding           = new Thickness(16, 0, 16, 0),
            Margin            = new Thickness(8, 0, 0, 0),
            Background        = Brushes.Transparent,
            Foreground        = (Brush)System.Windows.Application.Current.Resources["OnSurfaceBrush"],
            BorderBrush       = (Brush)System.Windows.Application.Current.Resources["BorderBrush"],
            BorderThickness   = new Thickness(1),
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor            = Cursors.Hand
        };
    }
}
