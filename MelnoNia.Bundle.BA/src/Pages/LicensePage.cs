/*
 * Collects an optional license key, typed in or read from a file, checks its shape, and saves it
 * to a machine-wide file before moving on to FinishPage. OnNext takes one of three paths: an empty
 * key goes straight to FinishPage, a malformed key shows an error and stays on the page, and a
 * well-formed key is written and then finishes. The skip link under the trial note reaches the
 * same FinishPage without saving. Errors appear in one collapsible line, and any edit to the key
 * box hides it again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WixToolset.Mba.Core;
using Forms = System.Windows.Forms;

namespace MelnoNia.Bundle.BA.Pages
{
    internal sealed class LicensePage : WizardPage
    {
        /// <summary>
        /// Folder under the common application data folder shared by all users, two fixed
        /// subfolders deep.
        /// </summary>
        private static readonly string LicenseDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "GarsaRen", "MelnoNia");
        /// <summary>
        /// Fixed file name, overwritten by each successful save.
        /// </summary>
        private static readonly string LicenseFile = Path.Combine(LicenseDir, "license.pvsilic");

        private TextBox _tbKey;
        private TextBlock _error;

        public LicensePage(MainWindow window, MelnoNiaBA ba) : base(window, ba) { }

        public override int Step => 6;
        public override string HeaderTitle => L.Get("License_Title");
        public override string HeaderSubtitle => L.Get("License_Subtitle");

        public override UIElement BuildBody()
        {
            StackPanel panel = new StackPanel();

            panel.Children.Add(new TextBlock
            {
                Text = L.Get("License_Body"), FontFamily = InstallerTheme.Font, FontSize = 12,
                Foreground = InstallerTheme.TextBrush, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            });

            panel.Children.Add(new TextBlock
            {
                Text = L.Get("License_Label"), FontFamily = InstallerTheme.Font, FontSize = 10.5,
                Foreground = InstallerTheme.MutedBrush, Margin = new Thickness(0, 0, 0, 4)
            });

            Grid row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _tbKey = new TextBox
            {
                FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 12,
                Padding = new Thickness(8, 6, 8, 6),
                BorderBrush = InstallerTheme.CardBorderBrush, BorderThickness = new Thickness(1),
                VerticalContentAlignment = VerticalAlignment.Center,
                AcceptsReturn = false, MaxLines = 1, TextWrapping = TextWrapping.NoWrap
            };
            // Editing the key clears any earlier error, including when Browse fills the box.
            _tbKey.TextChanged += delegate { HideError(); };
            Grid.SetColumn(_tbKey, 0);
            row.Children.Add(_tbKey);

            Button browse = new Button
            {
                Content = L.Get("Btn_Browse"), FontFamily = InstallerTheme.Font, FontSize = 10.5,
                Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(8, 0, 0, 0),
                BorderBrush = InstallerTheme.CardBorderBrush, BorderThickness = new Thickness(1),
                Background = InstallerTheme.LightBrush
            };
            browse.Click += OnBrowse;
            Grid.SetColumn(browse, 1);
            row.Children.Add(browse);
            panel.Children.Add(row);

            panel.Children.Add(new TextBlock
            {
                Text = L.Get("License_FormatHint"), FontFamily = InstallerTheme.Font, FontSize = 10.5,
                Foreground = InstallerTheme.MutedBrush, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 5, 0, 0)
            });

            _error = new TextBlock
            {
                FontFamily = InstallerTheme.Font, FontSize = 10.5,
                Foreground = InstallerTheme.ErrorBrush,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0),
                Visibility = Visibility.Collapsed
            };
            panel.Children.Add(_error);

            panel.Children.Add(new Border { Height = 12 });
            panel.Children.Add(InstallerTheme.Card(new TextBlock
            {
                Text = L.Get("License_TrialNote"), FontFamily = InstallerTheme.Font, FontSize = 10.5,
                Foreground = InstallerTheme.MutedBrush, TextWrapping = TextWrapping.Wrap, LineHeight = 17
            }));

            panel.Children.Add(new Border { Height = 10 });
            TextBlock skip = new TextBlock
            {
                Text = L.Get("License_Skip"), FontFamily = InstallerTheme.Font, FontSize = 10.5,
                Foreground = InstallerTheme.OrangeBrush,
                TextDecorations = TextDecorations.Underline, Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // Skipping never touches the license file.
            skip.MouseLeftButtonUp += delegate { GoFinish(); };
            panel.Children.Add(skip);

            return panel;
        }

        private void OnBrowse(object sender, RoutedEventArgs e)
        {
            // Only existing files can be picked, and the second filter entry allows any extension.
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = L.Get("License_BrowseTitle"),
                Filter = "EVBENOR Forge license (*.pvsilic)|*.pvsilic|All files (*.*)|*.*",
                CheckFileExists = true
            };
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    // The whole file content becomes the key, trimmed of surrounding whitespace
                    // and line breaks. Its format is not checked until Next.
                    _tbKey.Text = File.ReadAllText(dlg.FileName).Trim();
                    HideError();
                }
                catch (Exception ex)
                {
                    // A read failure shows the exception's own message rather than a localized
                    // text.
                    ShowError(ex.Message);
                }
            }
        }

        public override IReadOnlyList<UIElement> FooterButtons()
        {
            Button next = InstallerTheme.PrimaryButton(L.Get("Btn_Next"));
            next.Click += delegate { OnNext(); };
            // This page has no Back or Cancel; Next and the skip link are the only ways forward.
            return new UIElement[] { next };
        }

        private void OnNext()
        {
            // Null text counts as empty, and after trimming a key made only of spaces also counts
            // as empty and skips.
            string key = (_tbKey.Text ?? "").Trim();
            if (key.Length == 0) { GoFinish(); return; }
            if (!IsValidFormat(key))
            {
                ShowError(L.Get("License_ErrInvalid"));
                return;
            }
            try
            {
                // Creates both folder levels if they are missing and does nothing if they already
                // exist.
                Directory.CreateDirectory(LicenseDir);
                // Writes exactly the trimmed key, without a byte order mark or a trailing newline.
                File.WriteAllText(LicenseFile, key, new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                // The exception text fills the {0} slot of the localized message, and the page
                // stays open so the user can retry or skip.
                ShowError(string.Format(L.Get("License_ErrWrite"), ex.Message));
                return;
            }
            GoFinish();
        }

        /// <summary>
        /// Requires exactly three non-empty dot-separated parts, the first being the fixed prefix.
        /// For example, "pvsi.ab.cd" passes. "pvsi.ab" has two parts and "pvsi.a.b.c" has four, so
        /// both fail, and "pvsi..cd" fails on its empty middle part.
        /// </summary>
        private static bool IsValidFormat(string key)
        {
            if (!key.StartsWith("pvsi.", StringComparison.Ordinal)) return false;
            string[] parts = key.Split('.');
            return parts.Length == 3 && parts[0] == "pvsi" && parts[1].Length > 0 && parts[2].Length > 0;
        }

        private void GoFinish()
        {
            // Always passes the same fixed arguments, including the Install action, whatever
            // happened with the key.
            Window.NavigateTo(new FinishPage(Window, Ba, true, 0, LaunchAction.Install));
        }

        private void ShowError(string msg)
        {
            // Ignored until BuildBody has created the error line.
            if (_error == null) return;
            _error.Text = msg;
            _error.Visibility = Visibility.Visible;
        }

        private void HideError()
        {
            if (_error != null) _error.Visibility = Visibility.Collapsed;
        }
    }
}
