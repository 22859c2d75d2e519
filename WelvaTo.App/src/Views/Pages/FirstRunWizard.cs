/*
 * Shows a fixed-size dialog that starts with a loading message. When the window has loaded, it
 * fetches EVBENOR connection info on a worker thread and swaps in a status card and buttons. A
 * missing result, dev mode or no connection all lead to the limited flavor with one OK button;
 * otherwise Settings and Close buttons appear. Every button writes the don't-show checkbox back to
 * settings, sets DialogResult and closes. The Settings button also sets OpenSettings, which the
 * caller reads after the dialog returns.
 */
using WelvaTo.Core;
using WelvaTo.Core.EVBENOR;
using Serilog;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WHA = System.Windows.HorizontalAlignment;
using WVA = System.Windows.VerticalAlignment;
using WOrient = System.Windows.Controls.Orientation;
using WFontWeights = System.Windows.FontWeights;
using WThick = System.Windows.Thickness;
using WrapMode = System.Windows.TextWrapping;

namespace WelvaTo.App.Views.Pages;

/// <summary>
/// First launch / Connection status dialog, built imperatively. Shows one of
/// two flavors depending on the EVBENOR connection:
///   - Dev mode or not connected → limited-mode notice
///   - Connected                 → ready notice with connection summary
/// </summary>
public class FirstRunWizard : Window
{
    /// <summary>
    /// Becomes true only through the Settings button, which exists only in the connected flavor, so
    /// limited mode always leaves it false.
    /// </summary>
    public bool OpenSettings { get; private set; }

    /// <summary>
    /// Created with the window so the state seeded in the constructor survives the swap from
    /// loading content to the final layout; Persist reads it when a button is clicked.
    /// </summary>
    private readonly CheckBox _chkDontShow = new();

    public FirstRunWizard()
    {
        Title = L.Get("Wizard_Window_Title");
        Width = 560; Height = 480;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        Background = (System.Windows.Media.Brush)Application.Current.Resources["BackgroundBrush"];

        var s = SettingsManager.Load();
        // The checkbox is the inverse of the stored flag: ShowWelcomeDialog true leaves it
        // unchecked.
        _chkDontShow.IsChecked = !s.ShowWelcomeDialog;

        // Placeholder until the Loaded handler replaces Content with the full layout.
        Content = BuildLoadingUI();
        Loaded += async (_, _) =>
        {
            // Stays null if the fetch throws, which the check below treats the same as dev mode.
            EvbenorConnectionInfo? info = null;
            try
            {
                // Task.Run keeps EvbenorDataCache.Get off the UI thread. After the await, execution
                // resumes on the dispatcher, so assigning Content below is allowed.
                info = await Task.Run(() => EvbenorDataCache.Get(false));
            }
            catch (Exception ex)
            {
                // The failure is only logged; the dialog still opens, in the limited-mode flavor.
                Log.Warning(ex, "FirstRunWizard: EVBENOR info load failed");
            }

            // Any of three conditions selects limited mode. For example, connected info with
            // IsDevMode set still shows the limited notice and the single OK button.
            var isDevMode = info == null || info.IsDevMode || !info.IsConnected;
            Content = BuildUI(info, isDevMode);
        };
    }

    private FrameworkElement BuildLoadingUI()
    {
        var panel = new Grid { Margin = new Thickness(32) };
        panel.Children.Add(new TextBlock
        {
            Text = L.Get("Splash_Connection") + " ...",
            FontSize = 14,
            Foreground = (System.Windows.Media.Brush)Application.Current.Resources["MutedBrush"],
            HorizontalAlignment = WHA.Center, VerticalAlignment = WVA.Center,
        });
        return panel;
    }

    private FrameworkElement BuildUI(EvbenorConnectionInfo? info, bool isDevMode)
    {
        // Row 2 receives no child; its star height takes the leftover space and pushes the
        // checkbox and buttons to the bottom of the fixed 480-pixel window.
        var root = new Grid { Margin = new Thickness(32) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // Row 0: Heading
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // Row 1: Card
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });  // Row 2: spacer
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // Row 3: Checkbox
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // Row 4: Buttons

        // Row 0: Heading
        var heading = new TextBlock
        {
            Text = L.Get("Wizard_Heading"),
            FontSize = 22, FontWeight = WFontWeights.Bold,
            Foreground = (System.Windows.Media.Brush)Application.Current.Resources["OnBackgroundBrush"],
            Margin = new Thickness(0, 0, 0, 20),
        };
        Grid.SetRow(heading, 0);
        root.Children.Add(heading);

        // Row 1: Status card
        var card = BuildStatusCard(info, isDevMode);
        Grid.SetRow(card, 1);
        root.Children.Add(card);

        // Row 3: Don't-show checkbox
        _chkDontShow.Content = L.Get("Wizard_DontShow");
        _chkDontShow.FontSize = 12;
        _chkDontShow.Foreground = (System.Windows.Media.Brush)Application.Current.Resources["MutedBrush"];
        _chkDontShow.Margin = new Thickness(0, 0, 0, 16);
        Grid.SetRow(_chkDontShow, 3);
        root.Children.Add(_chkDontShow);

        // Row 4: Buttons
        var btnRow = BuildButtonRow(isDevMode);
        Grid.SetRow(btnRow, 4);
        root.Children.Add(btnRow);

        return root;
    }

    private FrameworkElement BuildStatusCard(EvbenorConnectionInfo? info, bool isDevMode)
    {
        // The same accent brush colors both the side band and the card title, so the two flavors
        // differ by color as well as by text.
        var accent = isDevMode
            ? (System.Windows.Media.Brush)Application.Current.Resources["PrimaryBrush"]
            : PageStyles.Ok;

        Border card = new()
        {
            Background = (System.Windows.Media.Brush)Application.Current.Resources["SurfaceBrush"],
            CornerRadius = new CornerRadius(6),
            BorderBrush = (System.Windows.Media.Brush)Application.Current.Resources["BorderBrush"],
            BorderThickness = new Thickness(1),
        };
        Grid inner = new();
        // A fixed 4-pixel column carries the accent band, and the second column takes the
        // remaining width for the text.
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        Border band = new()
        {
            Background = accent,
            CornerRadius = new CornerRadius(5, 0, 0, 5),
        };
        Grid.SetColumn(band, 0);
        inner.Children.Add(band);

        string title, desc;
        if (isDevMode)
        {
            title = L.Get("Wizard_DevMode_CardTitle");
            desc = L.Get("Wizard_DevMode_CardDesc");
        }
        else
        {
            title = L.Get("Wizard_Connected_CardTitle");
            // The summary and the next-steps text are joined with no separator, so any spacing or
            // line break between them must come from the strings themselves.
            desc = info?.Summary + L.Get("Wizard_Connected_NextSteps");
        }

        StackPanel panel = new()
        {
            Margin = new Thickness(16, 14, 16, 14),
        };
        Grid.SetColumn(panel, 1);
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 14, FontWeight = WFontWeights.SemiBold,
            Foreground = accent,
            Margin = new Thickness(0, 0, 0, 6),
        });
        panel.Children.Add(new TextBlock
        {
            Text = desc,
            FontSize = 12,
            Foreground = (System.Windows.Media.Brush)Application.Current.Resources["OnSurfaceBrush"],
            TextWrapping = WrapMode.Wrap,
        });

        inner.Children.Add(panel);
        card.Child = inner;
        return card;
    }

    private FrameworkElement BuildButtonRow(bool isDevMode)
    {
        StackPanel row = new()
        {
            Orientation = WOrient.Horizontal,
            HorizontalAlignment = WHA.Right,
        };

        // Limited mode offers no Settings button, only an acknowledgement.
        if (isDevMode)
        {
            var ok = MakePrimaryButton(L.Get("Wizard_Btn_Ok"));
            ok.Click += (_, _) =>
            {
                Persist();
                // DialogResult can only be set on a window opened with ShowDialog; callers are
                // expected to open it that way.
                DialogResult = true;
                Close();
            };
            row.Children.Add(ok);
        }
        else
        {
            var settings = MakeSecondaryButton(L.Get("Wizard_Btn_Settings"));
            settings.Margin = new Thickness(0, 0, 8, 0);
            settings.Click += (_, _) =>
            {
                // Set before Persist and Close so the value is in place when ShowDialog returns to
                // the caller.
                OpenSettings = true;
                Persist();
                DialogResult = true;
                Close();
            };
            row.Children.Add(settings);

            var close = MakePrimaryButton(L.Get("Wizard_Btn_Close"));
            close.Click += (_, _) =>
            {
                Persist();
                DialogResult = true;
                Close();
            };
            row.Children.Add(close);
        }

        return row;
    }

    /// <summary>
    /// Shared style for the main action: PrimaryBrush fill, black text and no border.
    /// </summary>
    private static Button MakePrimaryButton(string label)
        => new()
        {
            Content = label,
            Padding = new Thickness(20, 8, 20, 8),
            Height = 36,
            Background = (System.Windows.Media.Brush)Application.Current.Resources["PrimaryBrush"],
            Foreground = System.Windows.Media.Brushes.Black,
            FontWeight = WFontWeights.SemiBold,
            BorderThickness = new Thickness(0),
            VerticalContentAlignment = WVA.Center,
            Cursor = System.Windows.Input.Cursors.Hand,
        };

    /// <summary>
    /// Outlined style for the lesser action, using a transparent fill with a muted foreground.
    /// </summary>
    private static Button MakeSecondaryButton(string label)
        => new()
        {
            Content = label,
            Padding = new Thickness(16, 8, 16, 8),
            Height = 36,
            Background = System.Windows.Media.Brushes.Transparent,
            Foreground = (System.Windows.Media.Brush)Application.Current.Resources["MutedBrush"],
            BorderBrush = (System.Windows.Media.Brush)Application.Current.Resources["BorderBrush"],
            BorderThickness = new Thickness(1),
            VerticalContentAlignment = WVA.Center,
            Cursor = System.Windows.Input.Cursors.Hand,
        };

    private void Persist()
    {
        // Loads settings again instead of reusing the copy read in the constructor, then writes
        // back only the welcome flag.
        var s = SettingsManager.Load();
        // An indeterminate checkbox (null) counts as unchecked, so the dialog will show again. A
        // checked box stores ShowWelcomeDialog = false.
        s.ShowWelcomeDialog = !_chkDontShow.IsChecked.GetValueOrDefault();
        SettingsManager.Save(s);
    }
}
