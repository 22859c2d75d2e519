using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace WelvaTo.App.Helpers;

/// <summary>
/// Headings read as `OPTIONS |IMAGES |POOL` with the first
/// segment in the theme foreground and the rest in the primary brush.
/// </summary>
public static class TwoTone
{
    public static void ApplyHeading(TextBlock tb, string key)
    {
        // Both brushes are looked up by key on each call and cast without a check.
        Brush on = (Brush)Application.Current.Resources["OnBackgroundBrush"];
        Brush orange = (Brush)Application.Current.Resources["PrimaryBrush"];
        string text = L.Get(key);
        // Only the first bar splits; later bars stay in the accent text. With "OPTIONS |IMAGES",
        // the first run is "OPTIONS " plus an added space, giving two spaces before "IMAGES".
        int idx = text.IndexOf('|');
        // Clearing first lets the heading be reapplied, such as after a language change, without
        // duplicating runs.
        tb.Inlines.Clear();
        if (idx >= 0)
        {
            tb.Inlines.Add(new Run(text[..idx] + " ") { Foreground = on });
            tb.Inlines.Add(new Run(text[(idx + 1)..]) { Foreground = orange });
        }
        else
        {
            tb.Inlines.Add(new Run(text) { Foreground = on });
        }
    }
}
