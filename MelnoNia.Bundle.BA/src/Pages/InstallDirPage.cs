/*
 * Lets the user pick the install folder and the desktop shortcut option, and shows the required
 * space next to the free space on the chosen drive. BuildBody creates the path box, the Browse
 * button, the space card and the checkbox. The path box's TextChanged handler and BuildSpaceCard
 * both call UpdateAvailable, so the free-space figure follows whatever path is typed or browsed.
 * Nothing is stored while editing: only the Next button copies the trimmed path and the checkbox
 * state into Ba, and BuildBody reads them back, so coming back to this page restores the last
 * confirmed choice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Forms = System.Windows.Forms;

namespace MelnoNia.Bundle.BA.Pages
{
    internal sealed class InstallDirPage : WizardPage
    {
        /// <summary>
        /// Fixed amount shown as required: 480 × 1024 × 1024 = 503,316,480 bytes, which FormatGb
        /// prints as "480 MB".
        /// </summary>
        private const long RequiredBytes = 480L * 1024L * 1024L;
        private TextBox _tbPath;
        private CheckBox _chkShortcut;
        private TextBlock _lblAvailable;
        private TextBlock _lblAvailableValue;

        public InstallDirPage(MainWindow window, MelnoNiaBA ba) : base(window, ba) { }

        public override int Step => 3;
        public override string HeaderTitle => L.Get("Folder_Title");
        public override string HeaderSubtitle => L.Get("Folder_Subtitle");

        public override UIElement BuildBody()
        {
            StackPanel panel = new StackPanel();

            panel.Children.Add(new TextBlock
            {
                Text = L.Get("Folder_Prompt"), FontFamily = InstallerTheme.Font, FontSize = InstallerTheme.FontNm,
                Foreground = InstallerTheme.TextBrush, Margin = new Thickness(0, 0, 0, 8)
            });

            Grid pathGrid = new Grid();
            pathGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            pathGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Prefers a folder already confirmed with Next and otherwise falls back to the
            // bundle's default folder.
            _tbPath = new TextBox
            {
                Text = Ba.SelectedInstallFolder ?? Ba.GetInstallFolder(),
                FontFamily = InstallerTheme.Font, FontSize = 12,
                Padding = new Thickness(8, 6, 8, 6),
                BorderBrush = InstallerTheme.CardBorderBrush, BorderThickness = new Thickness(1),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // The handler is attached after the initializer, so setting Text above does not fire
            // it. From here on, each edit or Browse result refreshes the free-space line.
            _tbPath.TextChanged += delegate { UpdateAvailable(); };
            Grid.SetColumn(_tbPath, 0);
            pathGrid.Children.Add(_tbPath);

            Button browse = new Button
            {
                Content = L.Get("Btn_Browse"), FontFamily = InstallerTheme.Font, FontSize = InstallerTheme.FontSm,
                Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(8, 0, 0, 0),
                BorderBrush = InstallerTheme.CardBorderBrush, BorderThickness = new Thickness(1),
                Background = InstallerTheme.LightBrush
            };
            browse.Click += OnBrowse;
            Grid.SetColumn(browse, 1);
            pathGrid.Children.Add(browse);
            panel.Children.Add(pathGrid);

            panel.Children.Add(new Border { Height = 14 });
            panel.Children.Add(BuildSpaceCard());

            panel.Children.Add(new Border { Height = 14 });
            _chkShortcut = new CheckBox
            {
                IsChecked = Ba.CreateDesktopShortcut,
                VerticalContentAlignment = VerticalAlignment.Center,
                Content = new TextBlock
                {
                    Text = L.Get("Folder_Shortcut"), FontFamily = InstallerTheme.Font,
                    FontSize = InstallerTheme.FontSm, Foreground = InstallerTheme.TextBrush
                }
            };
            panel.Children.Add(_chkShortcut);
            return panel;
        }

        private UIElement BuildSpaceCard()
        {
            Grid grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                },
                Children =
                {
                    Label(L.Get("Folder_Required"), 0, 0, false, InstallerTheme.MutedBrush),
                    Label(FormatGb(RequiredBytes), 0, 1, true, InstallerTheme.TextBrush)
                }
            };
            // Both labels start empty and are filled by the UpdateAvailable call made once both
            // exist.
            _lblAvailable = Label("", 1, 0, false, InstallerTheme.MutedBrush);
            grid.Children.Add(_lblAvailable);
            _lblAvailableValue = Label("", 1, 1, true, InstallerTheme.GreenBrush);
            grid.Children.Add(_lblAvailableValue);
            UpdateAvailable();
            return InstallerTheme.Card(grid);
        }

        /// <summary>
        /// Column 1 holds values and is right-aligned; column 0 holds captions on the left.
        /// </summary>
        private static TextBlock Label(string text, int rowIdx, int colIdx, bool bold, Brush brush)
        {
            TextBlock tb = new TextBlock
            {
                Text = text, FontFamily = InstallerTheme.Font, FontSize = InstallerTheme.FontSm,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = brush, Margin = new Thickness(0, 3, 0, 3),
                HorizontalAlignment = colIdx == 1 ? HorizontalAlignment.Right : HorizontalAlignment.Left
            };
            Grid.SetRow(tb, rowIdx);
            Grid.SetColumn(tb, colIdx);
            return tb;
        }

        private void UpdateAvailable()
        {
            // Returns early until BuildSpaceCard has created both labels.
            if (_lblAvailable == null || _lblAvailableValue == null) return;
            // These defaults stay when the path has no root, as with empty or relative text, or
            // when anything in the lookup throws, for example on a path DriveInfo cannot accept.
            string driveName = "C:";
            string freeText = "-";
            try
            {
                string root = Path.GetPathRoot(_tbPath.Text);
                if (!string.IsNullOrEmpty(root))
                {
                    DriveInfo d = new DriveInfo(root);
                    // Name looks like "D:\", and trimming gives "D:" for display.
                    driveName = d.Name.TrimEnd('\\');
                    // A drive that is not ready, such as an empty removable drive, keeps "-" as
                    // its free space.
                    if (d.IsReady) freeText = FormatGb(d.AvailableFreeSpace);
                }
            }
            catch { }
            // Any literal "C:" in the localized template is replaced with the drive name, and any
            // {0} placeholder is filled with it as well, so both template styles show the chosen
            // drive.
            _lblAvailable.Text = string.Format(L.Get("Folder_Available").Replace("C:", driveName), driveName);
            _lblAvailableValue.Text = freeText;
        }

        /// <summary>
        /// Uses binary units and the invariant culture, so the decimal separator is a dot. Below 1
        /// GiB it prints whole megabytes; otherwise it prints gigabytes with one decimal. For
        /// example, 1,610,612,736 bytes gives 1.5, shown as "1.5 GB", while 503,316,480 bytes is
        /// 0.46875 GB and falls through to "480 MB".
        /// </summary>
        private static string FormatGb(long bytes)
        {
            double gb = (double)bytes / (1024.0 * 1024.0 * 1024.0);
            if (gb >= 1.0) return gb.ToString("0.0", CultureInfo.InvariantCulture) + " GB";
            double mb = (double)bytes / (1024.0 * 1024.0);
            return mb.ToString("0", CultureInfo.InvariantCulture) + " MB";
        }

        private void OnBrowse(object sender, RoutedEventArgs e)
        {
            // The Windows Forms dialog is disposed when the using block ends.
            using (Forms.FolderBrowserDialog dlg = new Forms.FolderBrowserDialog())
            {
                dlg.Description = L.Get("Folder_BrowseTitle");
                // Opens at the current path. On OK the chosen path goes into the box, which fires
                // TextChanged and refreshes the free space; Cancel leaves the box untouched.
                dlg.SelectedPath = _tbPath.Text;
                if (dlg.ShowDialog() == Forms.DialogResult.OK)
                    _tbPath.Text = dlg.SelectedPath;
            }
        }

        public override IReadOnlyList<UIElement> FooterButtons()
        {
            Button back = InstallerTheme.SecondaryButton(L.Get("Btn_Back"));
            // Back discards any edits made here, because only Next saves them.
            back.Click += delegate { Window.NavigateTo(new EulaPage(Window, Ba)); };

            Button next = InstallerTheme.PrimaryButton(L.Get("Btn_Next"));
            next.Click += delegate
            {
                // Trailing backslashes are stripped, so "C:\Tools\App\" is stored as
                // "C:\Tools\App".
                Ba.SelectedInstallFolder = _tbPath.Text.TrimEnd('\\');
                // A null (indeterminate) check state counts as no shortcut.
                Ba.CreateDesktopShortcut = _chkShortcut.IsChecked == true;
                Window.NavigateTo(new ReadyPage(Window, Ba));
            };

            Button cancel = InstallerTheme.GhostButton(L.Get("Btn_Cancel"));
            cancel.Click += delegate { Window.Close(); };
            return new UIElement[] { back, cancel, next };
        }
    }
}
