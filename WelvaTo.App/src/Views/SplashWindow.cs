/*
 * Builds a borderless, always-on-top startup window with a fixed checklist of six phases and a
 * progress bar, and lets other code update each phase's state. The constructor fills the phase
 * list first, then builds the visual tree, and each row's icon host and label are kept on its
 * Phase object. SetPhase is the only way to change a phase after construction. It marshals onto
 * the UI thread, stores the new state, redraws that one row through ApplyPhaseVisual, and recounts
 * finished phases for the bar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using WelvaTo.App;

namespace WelvaTo.App.Views;

/// <summary>
/// Borderless splash shown while the app wires up, with a step-by-step
/// checklist so each wait reads as progress instead of a dead window.
/// </summary>
public class SplashWindow : Window
{
    /// <summary>
    /// SetPhase casts these values straight to list indexes, so the order here must match the order
    /// of the Add calls in the constructor; reordering one without the other updates the wrong row.
    /// </summary>
    public enum PhaseId { Connection, Reachability, Imaging, Compare, History, Storage }
    /// <summary>
    /// Pending is the first member and therefore the default value, so a newly created Phase starts
    /// as Pending without being set.
    /// </summary>
    public enum PhaseState { Pending, Running, Done, Failed }

    /// <summary>
    /// Per-row state: the label text, the current state, and the two controls that ApplyPhaseVisual
    /// redraws.
    /// </summary>
    private class Phase
    {
        public string Label { get; set; } = "";
        public PhaseState State { get; set; }
        /// <summary>
        /// Stays null until BuildPhaseRow assigns it, which is why ApplyPhaseVisual checks for null
        /// before drawing.
        /// </summary>
        public Grid? IconHost { get; set; }
        public TextBlock? Text { get; set; }
    }

    private readonly List<Phase> _phases = new();
    /// <summary>
    /// Created here but configured in BuildUI, where its Maximum is tied to the phase count.
    /// </summary>
    private readonly ProgressBar _progress = new();
    private readonly TextBlock _versionLbl = new();

    public SplashWindow()
    {
        Title = "EVBENOR Forge";
        Width = 300; Height = 398;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // WPF only allows a transparent window when WindowStyle is None, so these two settings
        // depend on each other; the transparent background lets the outer border's 16px rounded
        // corners show.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;

        // Added in PhaseId order, so index 0 is Connection through index 5 is Storage.
        _phases.Add(new Phase { Label = L.Get("Splash_Connection") });
        _phases.Add(new Phase { Label = L.Get("Splash_Reachability") });
        _phases.Add(new Phase { Label = L.Get("Splash_Imaging") });
        _phases.Add(new Phase { Label = L.Get("Splash_Compare") });
        _phases.Add(new Phase { Label = L.Get("Splash_History") });
        _phases.Add(new Phase { Label = L.Get("Splash_Storage") });

        // Must run after the phases are added, because BuildUI creates one row per phase and sets
        // the bar's Maximum from their count.
        Content = BuildUI();
    }

    private FrameworkElement BuildUI()
    {
        // The outer frame's brushes come from application resources, so those keys must exist
        // before this window is built.
        var border = new Border
        {
            BorderBrush = (Brush)Application.Current.Resources["BorderBrush"],
            BorderThickness = new Thickness(1),
            Background  = (Brush)Application.Current.Resources["BackgroundBrush"],
            CornerRadius = new CornerRadius(16),
            ClipToBounds = true
        };

        // ── Root grid: gradient stripe at top, content below ────
        var rootGrid = new Grid();
        // The Auto row sizes to the 3px stripe, and the star row gives all remaining height to the
        // content.
        rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // A horizontal gradient that is transparent at both ends and fully colored at the midpoint
        // (offset 0.5), so the stripe fades out toward the corners.
        var stripe = new Border
        {
            Height = 3,
            Background = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint   = new Point(1, 0),
                GradientStops =
                {
                    new GradientStop(Colors.Transparent, 0.0),
                    new GradientStop(Color.FromRgb(245, 166, 35), 0.5),
                    new GradientStop(Colors.Transparent, 1.0),
                }
            }
        };
        Grid.SetRow(stripe, 0);
        rootGrid.Children.Add(stripe);

        // ── Content ─────────────────────────────────────────────
        var content = new Grid { Margin = new Thickness(28, 22, 28, 20) };
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // header
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // divider
        // The only star row, so the checklist absorbs any height left after the header, divider,
        // bar and footer.
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // checklist
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // bar
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // status + footer

        // Header
        var header = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        var brandRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        brandRow.Children.Add(new TextBlock
        {
            Text = "EVBENOR",
            FontSize = 28, FontWeight = FontWeights.Bold,
            Foreground = (Brush)Application.Current.Resources["OnBackgroundBrush"]
        });
        brandRow.Children.Add(new TextBlock
        {
            Text = " Forge",
            FontSize = 28, FontWeight = FontWeights.Bold,
            Foreground = (Brush)Application.Current.Resources["PrimaryBrush"]
        });
        header.Children.Add(brandRow);
        header.Children.Add(new TextBlock
        {
            Text = L.Get("Splash_Tagline"),
            FontSize = 11,
            Foreground = (Brush)Application.Current.Resources["MutedBrush"],
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0)
        });
        // Fills the version label from MainWindow.AppVersion when the UI is built. It is not
        // refreshed later.
        _versionLbl.Text = MainWindow.AppVersion;
        _versionLbl.FontSize = 11;
        _versionLbl.Foreground = (Brush)Application.Current.Resources["MutedBrush"];
        _versionLbl.HorizontalAlignment = HorizontalAlignment.Center;
        _versionLbl.Margin = new Thickness(0, 1, 0, 0);
        header.Children.Add(_versionLbl);
        Grid.SetRow(header, 0);
        content.Children.Add(header);

        // Divider
        var divider = new Border
        {
            Height = 1,
            Background = (Brush)Application.Current.Resources["BorderBrush"],
            Margin = new Thickness(0, 18, 0, 0)
        };
        Grid.SetRow(divider, 1);
        content.Children.Add(divider);

        // Checklist
        var checklist = new StackPanel { Margin = new Thickness(4, 16, 4, 14) };
        // One row per phase, in list order, so the rows on screen follow PhaseId order.
        foreach (var p in _phases)
            checklist.Children.Add(BuildPhaseRow(p));
        Grid.SetRow(checklist, 2);
        content.Children.Add(checklist);

        // Progress bar (Maximum = phase count, Value = finished phases)
        _progress.Style = (Style)Application.Current.Resources["KITProgressBar"];
        _progress.Minimum = 0;
        // Worked example: six phases give a Maximum of 6, and SetPhase raises Value by one for
        // each phase that reaches Done or Failed.
        _progress.Maximum = _phases.Count;
        _progress.Value = 0;
        Grid.SetRow(_progress, 3);
        content.Children.Add(_progress);

        // Footer row
        var footer = new Grid { Margin = new Thickness(0, 11, 0, 0) };
        footer.ColumnDefinitions.Add(new ColumnDefinition());
        // The Auto column keeps the right-hand footer text at its natural width, and the first
        // column takes the rest for the status text.
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var statusLbl = new TextBlock
        {
            Text = L.Get("Splash_Starting"),
            FontSize = 10,
            Foreground = (Brush)Application.Current.Resources["MutedBrush"]
        };
        Grid.SetColumn(statusLbl, 0);
        footer.Children.Add(statusLbl);
        var copyrightLbl = new TextBlock
        {
            Text = "(c) 2026 Quanenex IT",
            FontSize = 10,
            Foreground = new SolidColorBrush(Color.FromRgb(111, 120, 145)),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(copyrightLbl, 1);
        footer.Children.Add(copyrightLbl);
        Grid.SetRow(footer, 4);
        content.Children.Add(footer);

        Grid.SetRow(content, 1);
        rootGrid.Children.Add(content);

        border.Child = rootGrid;
        return border;
    }

    /// <summary>
    /// Builds a two-column row (icon, then label), stores both controls on the phase, and draws the
    /// current state right away so the row never appears empty.
    /// </summary>
    private static FrameworkElement BuildPhaseRow(Phase p)
    {
        var row = new Grid { Margin = new Thickness(0, 5, 0, 5) };
        // A fixed 26px column keeps every label aligned, whichever icon is showing.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var iconHost = new Grid { Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(iconHost, 0);
        row.Children.Add(iconHost);

        var text = new TextBlock
        {
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(9, 0, 0, 0)
        };
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        p.IconHost = iconHost;
        p.Text = text;
        ApplyPhaseVisual(p);
        return row;
    }

    /// <summary>
    /// Redraws one row from its current state. It replaces the icon and restyles the label each
    /// time, so calling it repeatedly with the same state is harmless.
    /// </summary>
    private static void ApplyPhaseVisual(Phase p)
    {
        // Returns quietly if the row has not been built yet.
        if (p.IconHost == null || p.Text == null) return;
        p.Text.Text = p.Label;
        // Removing the old icon also discards the previous spinning arc, so its animation stops
        // when the state leaves Running.
        p.IconHost.Children.Clear();
        var primary = (Brush)Application.Current.Resources["PrimaryBrush"];

        switch (p.State)
        {
            case PhaseState.Pending:
                p.IconHost.Children.Add(new Ellipse
                {
                    Width = 16, Height = 16,
                    Stroke = (Brush)Application.Current.Resources["BorderBrush"],
                    StrokeThickness = 2,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                });
                p.Text.Foreground = (Brush)Application.Current.Resources["MutedBrush"];
                p.Text.FontWeight = FontWeights.Normal;
                break;

            case PhaseState.Running:
                // The full circle is drawn as a faint track, and a rotating arc is drawn on top of
                // it.
                p.IconHost.Children.Add(new Ellipse // faint track
                {
                    Width = 18, Height = 18,
                    Stroke = new SolidColorBrush(Color.FromRgb(58, 51, 30)),
                    StrokeThickness = 2.4
                });
                // The path is a quarter-circle of radius 7.8 from (9,1.2) to (16.8,9) around the
                // point (9,9). Stretch None with an 18x18 size keeps these coordinates unscaled
                // inside the 18x18 host.
                var arc = new Path
                {
                    Data = Geometry.Parse("M 9,1.2 A 7.8,7.8 0 0 1 16.8,9"),
                    Stroke = primary,
                    StrokeThickness = 2.4,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    Width = 18, Height = 18,
                    Stretch = Stretch.None,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top
                };
                var rot = new RotateTransform(0);
                arc.RenderTransform = rot;
                // An origin of (0.5, 0.5) rotates the arc around (9,9), which is the center of the
                // track, so the arc spins in place rather than orbiting.
                arc.RenderTransformOrigin = new Point(0.5, 0.5);
                p.IconHost.Children.Add(arc);
                // Each full turn takes 0.9s and repeats forever. Setting Running again builds a
                // fresh arc and starts a new animation.
                rot.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation
                {
                    From = 0, To = 360,
                    Duration = TimeSpan.FromSeconds(0.9),
                    RepeatBehavior = RepeatBehavior.Forever
                });
                p.Text.Foreground = (Brush)Application.Current.Resources["OnBackgroundBrush"];
                p.Text.FontWeight = FontWeights.SemiBold;
                break;

            case PhaseState.Done:
                p.IconHost.Children.Add(new Ellipse
                {
                    Width = 18, Height = 18,
                    Fill = primary
                });
                // A black check mark drawn over the primary-filled circle, in the same unscaled
                // 18x18 coordinate space.
                p.IconHost.Children.Add(new Path
                {
                    Data = Geometry.Parse("M 5,9.5 L 8,12.5 L 13.5,6"),
                    Stroke = Brushes.Black,
                    StrokeThickness = 2,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round,
                    Width = 18, Height = 18,
                    Stretch = Stretch.None,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top
                });
                p.Text.Foreground = (Brush)Application.Current.Resources["OnSurfaceBrush"];
                p.Text.FontWeight = FontWeights.Normal;
                break;

            case PhaseState.Failed:
                p.IconHost.Children.Add(new Ellipse
                {
                    Width = 18, Height = 18,
                    Fill = (Brush)Application.Current.Resources["ErrorBrush"]
                });
                // Two strokes crossing from (6,6) to (12,12) and from (12,6) to (6,12) form a
                // white X over the error-filled circle.
                p.IconHost.Children.Add(new Path
                {
                    Data = Geometry.Parse("M 6,6 L 12,12 M 12,6 L 6,12"),
                    Stroke = Brushes.White,
                    StrokeThickness = 2,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    Width = 18, Height = 18,
                    Stretch = Stretch.None,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top
                });
                p.Text.Foreground = (Brush)Application.Current.Resources["ErrorBrush"];
                p.Text.FontWeight = FontWeights.Normal;
                break;
        }
    }

    /// <summary>
    /// Can be called from any thread. Dispatcher.Invoke is synchronous, so the caller waits until
    /// the UI thread has applied the change.
    /// </summary>
    public void SetPhase(PhaseId id, PhaseState state)
    {
        Dispatcher.Invoke(() =>
        {
            int i = (int)id;
            // Guards against values outside the defined PhaseId members, which a cast to the enum
            // type can produce. Such calls change nothing.
            if (i < 0 || i >= _phases.Count) return;
            _phases[i].State = state;
            ApplyPhaseVisual(_phases[i]);
            // Done and Failed both count as finished. Example: three Done, one Failed and one
            // Running gives Value 4 of 6. Moving a phase back to Running or Pending lowers the bar
            // again.
            int done = _phases.Count(p => p.State == PhaseState.Done || p.State == PhaseState.Failed);
            _progress.Value = done;
        });
    }
}
