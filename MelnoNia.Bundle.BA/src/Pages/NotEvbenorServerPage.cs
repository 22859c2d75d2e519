/*
 * Shows a stop screen in the sidebar layout: a localized title, body and hint, and a single Close
 * button that shuts the main window. The page overrides neither HeaderTitle nor HeaderSubtitle and
 * draws its own title in the body instead, in 19-point semibold. No button leads to another page.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelnoNia.Bundle.BA.Pages
{
    internal sealed class NotEvbenorServerPage : WizardPage
    {
        public NotEvbenorServerPage(MainWindow window, MelnoNiaBA ba) : base(window, ba) { }

        public override int Step => 0;
        public override bool UseSidebar => true;

        public override UIElement BuildBody()
        {
            // Top alignment starts the wrapped text at the top, where LoadingPage centers its
            // message.
            StackPanel panel = new StackPanel { VerticalAlignment = VerticalAlignment.Top };

            panel.Children.Add(new TextBlock
            {
                Text = L.Get("NoEvbenor_Title"), FontFamily = InstallerTheme.Font, FontSize = 19,
                FontWeight = FontWeights.SemiBold, Foreground = InstallerTheme.NavyBrush,
                TextWrapping = TextWrapping.Wrap
            });

            panel.Children.Add(new Border { Height = 12 });
            panel.Children.Add(new TextBlock
            {
                Text = L.Get("NoEvbenor_Body"), FontFamily = InstallerTheme.Font, FontSize = InstallerTheme.FontNm,
                Foreground = InstallerTheme.TextBrush, TextWrapping = TextWrapping.Wrap, LineHeight = 19
            });

            panel.Children.Add(new Border { Height = 14 });
            panel.Children.Add(new TextBlock
            {
                Text = L.Get("NoEvbenor_Hint"), FontFamily = InstallerTheme.Font, FontSize = InstallerTheme.FontSm,
                Foreground = InstallerTheme.MutedBrush, TextWrapping = TextWrapping.Wrap
            });

            return panel;
        }

        public override IReadOnlyList<UIElement> FooterButtons()
        {
            // The only way off this page.
            Button close = InstallerTheme.PrimaryButton(L.Get("Btn_Close"));
            close.Click += delegate { Window.Close(); };
            return new UIElement[] { close };
        }
    }
}
