/*
 * Shows a final review of the choices before installing and offers an opt-in firewall setting. The
 * summary card reads the confirmed folder and shortcut choice back from Ba, falling back to the
 * default folder as InstallDirPage does. The bundle's short version fills the application and
 * agent rows. Nothing is handed to Ba until Install is clicked; then the firewall choice and the
 * trimmed folder are set, and the window moves to InstallingPage with the Install action.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WixToolset.Mba.Core;

namespace MelnoNia.Bundle.BA.Pages
{
    internal sealed class ReadyPage : WizardPage
    {
        /// <summary>
        /// Not saved until Install is clicked, so leaving with Back and returning rebuilds it
        /// unchecked.
        /// </summary>
        private CheckBox _chkFirewall;

        public ReadyPage(MainWindow window, MelnoNiaBA ba) : base(window, ba) { }

        public override int Step => 4;
        public override string HeaderTitle => L.Get("Ready_Title");
        public override string HeaderSubtitle => L.Get("Ready_Subtitle");

        public override UIElement BuildBody()
        {
            StackPanel panel = new StackPanel();

            panel.Children.Add(new TextBlock
            {
                Text = L.Get("Ready_Hint"), FontFamily = InstallerTheme.Font, FontSize = InstallerTheme.FontNm,
                Foreground = InstallerTheme.TextBrush, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            });

            panel.Children.Add(BuildSummaryCard());
            panel.Children.Add(new Border { Height = 12 });
            panel.Children.Add(BuildFirewallOption());
            return panel;
        }

        private UIElement BuildSummaryCard()
        {
            StackPanel outer = new StackPanel();
            outer.Children.Add(new TextBlock
            {
                Text = L.Get("Ready_Summary"), FontFamily = InstallerTheme.Font, FontSize = 12,
                FontWeight = FontWeights.SemiBold, Foreground = InstallerTheme.TextBrush,
                Margin = new Thickness(0, 0, 0, 10)
            });

            Grid grid = new Grid();
            // Fixed 135-unit caption column; values take the remaining width and wrap.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(135) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            string folder = Ba.SelectedInstallFolder ?? Ba.GetInstallFolder();
            string version = Ba.BundleVersionShort;

            // Row indexes must run 0, 1, 2 and so on in call order, because each AddRow call
            // appends exactly one row definition.
            AddRow(grid, 0, L.Get("Ready_Destination"), folder);
            AddRow(grid, 1, L.Get("Ready_Application"), string.Format(L.Get("Ready_AppValue"), version));
            AddRow(grid, 2, L.Get("Ready_Agent"), string.Format(L.Get("Ready_AgentValue"), version));
            AddRow(grid, 3, L.Get("Ready_Prerequisites"), L.Get("Ready_Prereq"));
            AddRow(grid, 4, L.Get("Ready_Shortcut"), Ba.CreateDesktopShortcut ? L.Get("Ready_Yes") : L.Get("Ready_No"));

            outer.Children.Add(grid);
            return InstallerTheme.Card(outer);
        }

        /// <summary>
        /// Adds one auto-height row and places a muted caption in column 0 and a wrapping value in
        /// column 1. The row index must match the row just added; WPF puts an index beyond the last
        /// defined row into the last row.
        /// </summary>
        private static void AddRow(Grid grid, int row, string label, string value)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            TextBlock l = new TextBlock
            {
                Text = label, FontFamily = InstallerTheme.Font, FontSize = InstallerTheme.FontSm,
                Foreground = InstallerTheme.MutedBrush, Margin = new Thickness(0, 3, 8, 3)
            };
            Grid.SetRow(l, row);
            Grid.SetColumn(l, 0);
            grid.Children.Add(l);

            TextBlock v = new TextBlock
            {
                Text = value, FontFamily = InstallerTheme.Font, FontSize = InstallerTheme.FontSm,
                Foreground = InstallerTheme.TextBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 3)
            };
            Grid.SetRow(v, row);
            Grid.SetColumn(v, 1);
            grid.Children.Add(v);
        }

        private UIElement BuildFirewallOption()
        {
            StackPanel panel = new StackPanel();

            panel.Children.Add(new TextBlock
            {
                Text = L.Get("Ready_FirewallInfo"), FontFamily = InstallerTheme.Font,
                FontSize = InstallerTheme.FontSm, Foreground = InstallerTheme.MutedBrush, TextWrapping = TextWrapping.Wrap
            });

            _chkFirewall = new CheckBox
            {
                IsChecked = false,
                Margin = new Thickness(0, 6, 0, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                Content = new TextBlock
                {
                    Text = L.Get("Ready_OpenFirewall"), FontFamily = InstallerTheme.Font,
                    FontSize = InstallerTheme.FontSm, Foreground = InstallerTheme.TextBrush, TextWrapping = TextWrapping.Wrap
                }
            };
            panel.Children.Add(_chkFirewall);

            // Only the left edge gets a 3-unit orange line, setting this block apart from the
            // summary card.
            return new Border
            {
                BorderBrush = InstallerTheme.OrangeBrush,
                BorderThickness = new Thickness(3, 0, 0, 0),
                Padding = new Thickness(10, 4, 4, 4),
                Child = panel
            };
        }

        public override IReadOnlyList<UIElement> FooterButtons()
        {
            Button back = InstallerTheme.SecondaryButton(L.Get("Btn_Back"));
            // Back builds a fresh InstallDirPage, which reloads the folder and shortcut choice
            // from Ba.
            back.Click += delegate { Window.NavigateTo(new InstallDirPage(Window, Ba)); };

            Button install = InstallerTheme.GreenButton(L.Get("Btn_Install"));
            install.Click += delegate
            {
                // The null check covers a click before BuildBody has created the checkbox, and an
                // indeterminate state counts as unchecked.
                Ba.SetOpenFirewall(_chkFirewall != null && _chkFirewall.IsChecked.GetValueOrDefault());
                // Uses the same fallback as the summary, so the folder set is the one shown.
                // Trailing backslashes are removed again in case the default folder ends with one.
                Ba.SetInstallFolder((Ba.SelectedInstallFolder ?? Ba.GetInstallFolder()).TrimEnd('\\'));
                // Unlike the other buttons, this one calls Navigate with a LaunchAction, passing
                // Install both to the new page and to the window.
                Window.Navigate(new InstallingPage(Window, Ba, LaunchAction.Install), LaunchAction.Install);
            };

            Button cancel = InstallerTheme.GhostButton(L.Get("Btn_Cancel"));
            cancel.Click += delegate { Window.Close(); };
            return new UIElement[] { back, cancel, install };
        }
    }
}
