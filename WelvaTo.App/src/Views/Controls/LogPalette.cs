using System.Windows;
using System.Windows.Media;

namespace WelvaTo.App.Views.Controls;

/// <summary>
/// Centralised frozen brushes/fonts used by the log views (LogRenderer and the Imaging page's live log).
/// Keeps colour decisions out of the per-line rendering loop.
/// </summary>
internal static class LogPalette
{
    /// <summary>
    /// Frozen brushes are read-only and can be shared across threads and log views without change
    /// tracking.
    /// </summary>
    public static SolidColorBrush Rgb(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    public static SolidColorBrush Argb(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Font families are created once and reused instead of being allocated for every log line.
    /// </summary>
    public static readonly FontFamily MonoFont = new FontFamily("Consolas");
    public static readonly FontFamily UiFont = new FontFamily("Segoe UI");

    /// <summary>Timestamp + dim label colour.</summary>
    public static readonly SolidColorBrush TimeBrush = Rgb(107, 107, 128);

    /// <summary>
    /// Chip background and border share one blue hue; only the alpha differs, giving a faint fill
    /// with a stronger edge.
    /// </summary>
    public static readonly SolidColorBrush ChipBg     = Argb(26, 86, 180, 233);
    public static readonly SolidColorBrush ChipBorder = Argb(77, 86, 180, 233);
    public static readonly SolidColorBrush ChipText   = Rgb(169, 183, 208);

    public static readonly SolidColorBrush PhaseHeaderBg = Argb(36, 245, 166, 35);

    /// <summary>
    /// Warning and error rows use low alpha so the row text stays readable over the tint.
    /// </summary>
    public static readonly SolidColorBrush WarnRowBg  = Argb(18, 240, 228, 66);
    public static readonly SolidColorBrush ErrorRowBg = Argb(20, 225, 87, 89);
}
