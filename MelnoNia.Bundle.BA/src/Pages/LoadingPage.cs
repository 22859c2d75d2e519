/*
 * Placeholder page that shows a single centered wait message in the sidebar layout.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace MelnoNia.Bundle.BA.Pages
{
    internal sealed class LoadingPage : WizardPage
    {
        public LoadingPage(MainWindow window, MelnoNiaBA ba) : base(window, ba) { }

        /// <summary>
        /// Shares step 0 and the sidebar layout with NotEvbenorServerPage, unlike the header pages
        /// numbered 3 to 6.
        /// </summary>
        public override int Step => 0;
        public override bool UseSidebar => true;

        public override UIElement BuildBody()
        {
            return new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    new TextBlock
                    {
                        // Text is set here rather than through L.Get; German shows German and
                        // every other language shows English.
                        Text = L.Current == CultureKind.De ? "Bitte warten..." : "Please wait...",
                        FontFamily = InstallerTheme.Font, FontSize = 13,
                        Foreground = InstallerTheme.MutedBrush
                    }
                }
            };
        }

        /// <summary>
        /// An empty list, so the footer shows no buttons while this page is up.
        /// </summary>
        public override IReadOnlyList<UIElement> FooterButtons() => new UIElement[0];
    }
}
