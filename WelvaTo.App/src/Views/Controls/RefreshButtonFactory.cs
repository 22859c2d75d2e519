/*
 * Builds header refresh controls: Create makes a 32-pixel bordered icon button that runs the given
 * action on click, and CreateWithAge puts a muted age label to its left. The label text comes from
 * EvbenorDataCache.GetCacheStatus. It is set when the panel is created, after each click, and
 * whenever a caller passes the panel to UpdateAgeLabel, which finds the label by its "AgeLabel"
 * tag. Brushes are looked up in Application.Current.Resources at creation time.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace WelvaTo.App.Views.Controls;

/// <summary>
/// Creates a standardized Refresh button for page headers.
/// </summary>
public static class RefreshButtonFactory
{
    /// <summary>
    /// Creates a refresh button with the standard arc icon design.
    /// </summary>
    /// <param name="onClick">Callback when button is clicked</param>
    /// <param name="toolTip">Tooltip text</param>
    /// <returns>A styled Button with refresh icon</returns>
    public static Button Create(Action onClick, string toolTip = "Refresh")
    {
        // The geometry is an open arc with two short strokes from its start point forming the
        // arrow head, so it relies on Stroke, not Fill.
        var icon = new Path
        {
            Stroke = (Brush)Application.Current.Resources["OnSurfaceBrush"],
            StrokeThickness = 1.6,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Fill = Brushes.Transparent,
            Stretch = Stretch.Uniform,
            Width = 14,
            Height = 14,
            Data = Geometry.Parse("M 7,2 A 5,5 0 1 1 2.2,8.5 M 7,2 L 11,2 M 7,2 L 7,6")
        };

        var iconBox = new Viewbox
        {
            Child = icon,
            Width = 14,
            Height = 14,
            Stretch = Stretch.Uniform
        };

        var btn = new Button
        {
            Content = iconBox,
            Width = 32,
            Height = 32,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderBrush = (Brush)Application.Current.Resources["BorderBrush"],
            BorderThickness = new Thickness(1),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = Cursors.Hand,
            ToolTip = toolTip
        };

        // Sender and event args are discarded; onClick runs directly in the click handler.
        btn.Click += (_, _) => onClick();
        return btn;
    }

    /// <summary>
    /// Creates a refresh button with age indicator displayed to its left.
    /// The age label updates when the button is clicked.
    /// </summary>
    public static StackPanel CreateWithAge(Action onClick, string toolTip = "Refresh")
    {
        // The "AgeLabel" tag is the marker UpdateAgeLabel searches for; changing it breaks that
        // lookup.
        var ageLabel = new TextBlock
        {
            FontSize = 11,
            Foreground = (Brush)Application.Current.Resources["MutedBrush"],
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            Tag = "AgeLabel"
        };

        // onClick runs before the label update, so the label shows fresh data only if onClick
        // refreshed the cache synchronously; work that finishes later needs a call to
        // UpdateAgeLabel.
        var btn = Create(() =>
        {
            onClick();
            UpdateAgeText(ageLabel);
        }, toolTip);

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Adding the label before the button places it on the left in the horizontal panel.
        panel.Children.Add(ageLabel);
        panel.Children.Add(btn);

        UpdateAgeText(ageLabel);
        return panel;
    }

    public static void UpdateAgeLabel(StackPanel panel)
    {
        // Only direct children are searched and the first tagged TextBlock wins; a panel without
        // one is left unchanged.
        foreach (var child in panel.Children)
            if (child is TextBlock tb && tb.Tag as string == "AgeLabel")
            { UpdateAgeText(tb); return; }
    }

    private static void UpdateAgeText(TextBlock label)
    {
        var (hasCache, cachedAt) = WelvaTo.Core.EVBENOR.EvbenorDataCache.GetCacheStatus();
        if (!hasCache)
            label.Text = L.Get("RefreshBtn_NotLoaded");
        else
        {
            // cachedAt is compared with UtcNow, so it is treated as UTC. (int) truncates, e.g. 90
            // minutes is not under 60 minutes but is under 24 hours and shows as 1 hour. From 24
            // hours on, the local day, month and time are appended to the localized prefix,
            // without a year.
            var age = DateTime.UtcNow - cachedAt;
            if (age.TotalSeconds < 60)
                label.Text = L.Get("RefreshBtn_JustNow");
            else if (age.TotalMinutes < 60)
                label.Text = string.Format(L.Get("RefreshBtn_MinutesAgo"), (int)age.TotalMinutes);
            else if (age.TotalHours < 24)
                label.Text = string.Format(L.Get("RefreshBtn_HoursAgo"), (int)age.TotalHours);
            else
                label.Text = L.Get("RefreshBtn_LoadedAt") + cachedAt.ToLocalTime().ToString("dd.MM. HH:mm");
        }
    }
}
