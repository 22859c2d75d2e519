/*
 * Shows the current licence and activates a pasted key. ShowCurrent rebuilds the details card from
 * LicenseManager and runs at construction and after every activation attempt. Activation first
 * asks for the farm info without letting a failure stop it, then calls Activate on a pool thread
 * and shows the outcome under the key box. OpenUrl is static and opens the trial address from its
 * button.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Serilog;
using WelvaTo.Core.EVBENOR;
using WelvaTo.Licensing;

namespace WelvaTo.App.Views.Pages;

/// <summary>
/// Shows the current licence and activates a new key through <see cref="LicenseManager"/>. A
/// farm-bound key is checked against the farm EVBENOR reports.
/// </summary>
public class LicensePage : Page
{
    /// <summary>Where a trial or a purchase is requested (a placeholder address; see README).</summary>
    public const string TrialUrl = "https://vendor.example/trial";

    /// <summary>
    /// Emptied and refilled by each ShowCurrent call.
    /// </summary>
    private readonly StackPanel _details = new();
    private readonly TextBox _txtKey = new();
    private readonly TextBlock _lblResult = new();

    public LicensePage()
    {
        Background = Res("BackgroundBrush");
        Content = BuildUI();
        ShowCurrent();
    }

    /// <summary>Opens an address in the default browser; a failure is only logged.</summary>
    public static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute must be true for a URL to open through the shell's default handler;
            // without it the URL would be started as an executable.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Only the message is logged, not the exception with its stack.
            Log.Warning("Open link failed: {Msg}", ex.Message);
        }
    }

    private UIElement BuildUI()
    {
        var root = new StackPanel { Margin = new Thickness(32, 28, 32, 32), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
        var title = new TextBlock { FontSize = 26, FontWeight = FontWeights.Bold };
        Helpers.TwoTone.ApplyHeading(title, "PageHead_License");
        root.Children.Add(title);
        root.Children.Add(new TextBlock { Text = L.Get("License_Desc"), FontSize = 13, Foreground = Res("MutedBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 20) });

        root.Children.Add(Card(_details));

        var activate = new StackPanel();
        activate.Children.Add(new TextBlock { Text = L.Get("License_Key_Label"), FontSize = 12, Foreground = Res("OnSurfaceBrush"), Margin = new Thickness(0, 0, 0, 6) });
        _txtKey.Background = Res("SurfaceVariantBrush");
        _txtKey.Foreground = Res("OnSurfaceBrush");
        _txtKey.BorderBrush = Res("BorderBrush");
        _txtKey.Padding = new Thickness(10, 6, 10, 6);
        _txtKey.TextWrapping = TextWrapping.Wrap;
        // Enter adds no line break; wrapping only shows a long key over several lines.
        _txtKey.AcceptsReturn = false;
        _txtKey.MinHeight = 60;
        activate.Children.Add(_txtKey);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        var btnActivate = new Button
        {
            Content = L.Get("License_Btn_Activate"),
            Style = (Style)Application.Current.Resources["ButtonPrimary"],
        };
        // Awaited inside the handler; ActivateAsync catches a farm-info failure but not one from
        // Activate.
        btnActivate.Click += async (_, _) => await ActivateAsync();
        buttons.Children.Add(btnActivate);
        var btnTrial = new Button
        {
            Content = L.Get("License_Btn_Trial"),
            Background = Brushes.Transparent,
            Foreground = Res("PrimaryBrush"),
            BorderBrush = Res("BorderBrush"),
            Padding = new Thickness(16, 8, 16, 8),
            Margin = new Thickness(10, 0, 0, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        btnTrial.Click += (_, _) => OpenUrl(TrialUrl);
        buttons.Children.Add(btnTrial);
        activate.Children.Add(buttons);
        _lblResult.Margin = new Thickness(0, 10, 0, 0);
        _lblResult.TextWrapping = TextWrapping.Wrap;
        activate.Children.Add(_lblResult);
        root.Children.Add(Card(activate));

        return new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = root };
    }

    private void ShowCurrent()
    {
        _details.Children.Clear();
        LicenseInfo info;
        // Any failure reading the licence is logged and treated as unlicensed: not valid, with
        // every optional field null.
        try { info = new LicenseManager().GetCurrentLicense(); }
        catch (Exception ex)
        {
            Log.Warning(ex, "Reading the licence failed");
            info = new LicenseInfo(LicenseEdition.Unlicensed, null, null, false, null, null, null, null);
        }

        _details.Children.Add(new TextBlock
        {
            Text = info.IsValid ? L.Get("License_Status_Valid") : L.Get("License_Status_None"),
            FontSize = 15, FontWeight = FontWeights.SemiBold,
            Foreground = info.IsValid ? Res("SuccessBrush") : Res("ErrorBrush"),
            Margin = new Thickness(0, 0, 0, 8),
        });
        // An invalid licence shows only the status line.
        if (!info.IsValid) return;
        AddLine(L.Get("License_Edition"), info.Edition.ToString());
        AddLine(L.Get("License_Id"), info.LicenseId ?? "-");
        // A missing expiry means no end date; dates show in the current culture's short format, in
        // local time.
        AddLine(L.Get("License_Expiry"), info.ExpiryDate?.ToLocalTime().ToString("d") ?? L.Get("License_Unlimited"));
        AddLine(L.Get("License_UpdatesUntil"), info.UpdatesUntil?.ToLocalTime().ToString("d") ?? "-");
        // The farm line appears only for Binding "G", showing the farm name, else its GUID, else
        // "-".
        if (info.Binding == "G") AddLine(L.Get("License_Farm"), info.FarmName ?? info.FarmGuid ?? "-");
        // Adds a hint with an empty label when the licence state calls for buy options.
        if (LicenseManager.DetermineScreenContext(info) == LicenseScreenContext.BuyOptions)
            AddLine("", L.Get("License_TrialHint"));
    }

    private async Task ActivateAsync()
    {
        var key = _txtKey.Text.Trim();
        // An empty or blank key does nothing and leaves the previous result text.
        if (key.Length == 0) return;
        // A farm-bound key needs the farm of this EVBENOR installation; without one it is refused.
        EvbenorFarmInfo? farm = null;
        // A farm-info failure is logged, and farm stays null, so Activate gets a null GUID and
        // name.
        try { farm = await new EvbenorService().GetFarmInfoAsync(false); }
        catch (Exception ex) { Log.Information(ex, "Farm info for licence activation not available"); }

        var result = await Task.Run(() => new LicenseManager().Activate(key, farm?.FarmGuid, farm?.FarmName));
        if (result.Success)
        {
            Log.Information("Licence activated: Edition {Edition}", result.Edition);
            _lblResult.Foreground = Res("SuccessBrush");
            _lblResult.Text = L.Get("License_Activated");
            // The key is cleared only on success, so a refused key can be corrected and tried
            // again.
            _txtKey.Text = "";
        }
        else
        {
            Log.Warning("Licence activation refused: {Error}", result.Error);
            _lblResult.Foreground = Res("ErrorBrush");
            _lblResult.Text = string.Format(L.Get("License_ActivateFailed"), result.Error);
        }
        // Re-read in both cases so the details match whatever licence is now stored.
        ShowCurrent();
    }

    /// <summary>
    /// One details row: a fixed 180-pixel label column and a value column that fills the rest and
    /// wraps.
    /// </summary>
    private void AddLine(string label, string value)
    {
        var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(new TextBlock { Text = label, Foreground = Res("MutedBrush") });
        var v = new TextBlock { Text = value, Foreground = Res("OnSurfaceBrush"), TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(v, 1);
        row.Children.Add(v);
        _details.Children.Add(row);
    }

    private static Border Card(UIElement child) => new()
    {
        Background = Res("SurfaceBrush"),
        BorderBrush = Res("BorderBrush"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(12),
        Padding = new Thickness(18, 14, 18, 14),
        Margin = new Thickness(0, 0, 0, 16),
        Child = child,
    };

    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];
}
