/*
 * Builds five named solid-color brushes once, at type initialization, and freezes each through the
 * shared helper so page views can reference the same static instances.
 */
namespace WelvaTo.App.Views.Pages;

internal static class PageStyles
{
    public static readonly System.Windows.Media.Brush Primary =
        Freeze(new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0xF5, 0xA6, 0x23)));

    public static readonly System.Windows.Media.Brush Error =
        Freeze(new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0xF4, 0x43, 0x36)));

    public static readonly System.Windows.Media.Brush Ok =
        Freeze(new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0x4C, 0xAF, 0x50)));

    public static readonly System.Windows.Media.Brush Muted =
        Freeze(new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0x90, 0x90, 0xA0)));

    public static readonly System.Windows.Media.Brush Warning =
        Freeze(new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0xFF, 0x9A, 0x33)));

    private static System.Windows.Media.Brush Freeze(System.Windows.Media.SolidColorBrush b)
    {
        // Freezing makes the brush unmodifiable, so one instance can be shared by many elements
        // and read from threads other than the one that created it.
        b.Freeze();
        return b;
    }
}
