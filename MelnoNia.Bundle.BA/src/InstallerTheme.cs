/*
 * Holds the wizard's shared look: fixed RGB colors, brushes built from those colors, one font
 * family, font-size constants, and factory methods that each return a new, fully styled Button,
 * Border or TextBlock. The colors feed the brushes, and the brushes, font and sizes feed the
 * factories, so editing a color field changes every control built from it. A control returned by a
 * factory is new on each call, so the caller may change it without touching others. The static
 * brushes, by contrast, are single instances shared by every element that uses them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelnoNia.Bundle.BA
{
    /// <summary>
    /// Burn wizard design tokens: colors, brushes, font sizes and factories for
    /// the styled buttons, cards and text blocks used by the wizard pages.
    /// </summary>
    internal static class InstallerTheme
    {
        /// <summary>
        /// NavyColor and TextDark hold the same RGB triple but are separate fields, and NavyBrush
        /// and TextBrush are built from them separately, so editing one changes only the elements
        /// that use that field.
        /// </summary>
        public static readonly Color NavyColor   = Color.FromRgb(0x1A, 0x1A, 0x2E);
        public static readonly Color OrangeColor = Color.FromRgb(0xF5, 0xA6, 0x23);
        public static readonly Color LightBg     = Color.FromRgb(0xF5, 0xF5, 0xFA);
        public static readonly Color TextDark    = Color.FromRgb(0x1A, 0x1A, 0x2E);
        public static readonly Color TextMuted   = Color.FromRgb(0x88, 0x88, 0x9A);
        public static readonly Color ErrorColor  = Color.FromRgb(0xD0, 0x30, 0x30);
        public static readonly Color TitleBarColor = Color.FromRgb(0x15, 0x18, 0x24);
        public static readonly Color HeaderColor   = Color.FromRgb(0x1B, 0x22, 0x33);
        public static readonly Color SubtitleColor      = Color.FromRgb(0x9A, 0xA0, 0xB4);
        public static readonly Color CardBgColor   = Color.FromRgb(0xF6, 0xF7, 0xFB);
        public static readonly Color CardBorderCol = Color.FromRgb(0xE2, 0xE4, 0xF0);
        public static readonly Color FooterBgColor = Color.FromRgb(0xEE, 0xF0, 0xF5);
        public static readonly Color DividerColor  = Color.FromRgb(0xDD, 0xDD, 0xEA);
        public static readonly Color GreenColor    = Color.FromRgb(0x2F, 0x8F, 0x4F);

        /// <summary>
        /// Static initializers run in textual order, so these brushes must stay below the colors
        /// they read; moved above them, they would be built from default(Color), whose channels are
        /// all zero. Each brush is one shared instance, so setting a property on it changes every
        /// element that uses it.
        /// </summary>
        public static readonly SolidColorBrush NavyBrush   = new SolidColorBrush(NavyColor);
        public static readonly SolidColorBrush OrangeBrush = new SolidColorBrush(OrangeColor);
        public static readonly SolidColorBrush WhiteBrush  = new SolidColorBrush(Colors.White);
        public static readonly SolidColorBrush LightBrush  = new SolidColorBrush(LightBg);
        public static readonly SolidColorBrush TextBrush   = new SolidColorBrush(TextDark);
        public static readonly SolidColorBrush MutedBrush  = new SolidColorBrush(TextMuted);
        public static readonly SolidColorBrush ErrorBrush           = new SolidColorBrush(ErrorColor);
        public static readonly SolidColorBrush TitleBarBrush        = new SolidColorBrush(TitleBarColor);
        public static readonly SolidColorBrush HeaderBrush          = new SolidColorBrush(HeaderColor);
        public static readonly SolidColorBrush SubtitleBrush        = new SolidColorBrush(SubtitleColor);
        public static readonly SolidColorBrush GreenBrush           = new SolidColorBrush(GreenColor);
        public static readonly SolidColorBrush FooterBgBrush        = new SolidColorBrush(FooterBgColor);
        public static readonly SolidColorBrush CardBgBrush          = new SolidColorBrush(CardBgColor);
        public static readonly SolidColorBrush CardBorderBrush      = new SolidColorBrush(CardBorderCol);
        public static readonly SolidColorBrush DividerBrush         = new SolidColorBrush(DividerColor);

        /// <summary>
        /// One FontFamily instance is shared by every factory below, so changing the name here
        /// restyles every generated control.
        /// </summary>
        public static readonly FontFamily Font = new FontFamily("Segoe UI");

        // Font size tokens (device-independent pixels).
        public const double FontLg = 18;   // page titles (~13.5pt)
        public const double FontMd = 13;   // medium text (~10pt)
        public const double FontNm = 12;   // buttons and body text (~9pt)
        /// <summary>
        /// At 96 DIP per inch and 72 points per inch, 10.5 DIP is about 7.9pt (10.5 × 72 / 96).
        /// </summary>
        public const double FontSm = 10.5; // small labels

        /// <summary>
        /// Builds a new button with a bold label, OrangeBrush background and NavyBrush text.
        /// minWidth defaults to 90 DIP and only sets a floor, so a longer label still widens the
        /// button. The 6-DIP left margin spaces out buttons placed side by side.
        /// </summary>
        public static Button PrimaryButton(string label, double minWidth = 90)
        {
            return new Button
            {
                Content = label,
                FontFamily = Font,
                FontSize = FontNm,
                FontWeight = FontWeights.SemiBold,
                Background = OrangeBrush,
                Foreground = NavyBrush,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(20, 7, 20, 7),
                MinWidth = minWidth,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(6, 0, 0, 0)
            };
        }

        /// <summary>
        /// Has the same padding and margin as PrimaryButton but a normal font weight. Its
        /// background brush is created anew on each call instead of coming from the shared brushes.
        /// </summary>
        public static Button SecondaryButton(string label, double minWidth = 80)
        {
            return new Button
            {
                Content = label,
                FontFamily = Font,
                FontSize = FontNm,
                Background = new SolidColorBrush(Color.FromRgb(0xE4, 0xE4, 0xF0)),
                Foreground = TextBrush,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(20, 7, 20, 7),
                MinWidth = minWidth,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(6, 0, 0, 0)
            };
        }

        /// <summary>
        /// Draws a 1-DIP outline on a transparent background. Its side padding is 16 DIP instead of
        /// 20, so for the same label it is 8 DIP narrower than the filled buttons unless MinWidth
        /// governs.
        /// </summary>
        public static Button GhostButton(string label, double minWidth = 80)
        {
            return new Button
            {
                Content = label,
                FontFamily = Font,
                FontSize = FontNm,
                Background = Brushes.Transparent,
                Foreground = MutedBrush,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xD8)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(16, 7, 16, 7),
                MinWidth = minWidth,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(6, 0, 0, 0)
            };
        }

        /// <summary>
        /// Bold text in WhiteBrush on GreenBrush, with a larger default minimum width of 110 DIP.
        /// </summary>
        public static Button GreenButton(string label, double minWidth = 110)
        {
            return new Button
            {
                Content = label,
                FontFamily = Font,
                FontSize = FontNm,
                FontWeight = FontWeights.SemiBold,
                Background = GreenBrush,
                Foreground = WhiteBrush,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(20, 7, 20, 7),
                MinWidth = minWidth,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(6, 0, 0, 0)
            };
        }

        /// <summary>
        /// padding is nullable because a Thickness struct cannot be a compile-time default. Null,
        /// the default, gives 16 left and right and 14 top and bottom; any value passed in replaces
        /// all four sides.
        /// </summary>
        public static Border Card(UIElement child, Thickness? padding = null)
        {
            return new Border
            {
                Background = CardBgBrush,
                BorderBrush = CardBorderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = padding ?? new Thickness(16, 14, 16, 14),
                Child = child
            };
        }

        /// <summary>
        /// Uses FontLg with wrapping, so a long title breaks onto more lines instead of running
        /// past the edge. The 6-DIP bottom margin separates the title from the next element.
        /// </summary>
        public static TextBlock PageTitle(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontFamily = Font,
                FontSize = FontLg,
                FontWeight = FontWeights.SemiBold,
                Foreground = NavyBrush,
                Margin = new Thickness(0, 0, 0, 6),
                TextWrapping = TextWrapping.Wrap
            };
        }

        public static TextBlock BodyText(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontFamily = Font,
                FontSize = FontNm,
                Foreground = TextBrush,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 20
            };
        }
    }
}
