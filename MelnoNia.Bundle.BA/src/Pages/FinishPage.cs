/*
 * Builds the last wizard page, which reports whether the install, repair or uninstall worked. The
 * constructor copies the result into the bootstrapper's InstallSuccess, which becomes the exit
 * code once the window closes. The title, message, icon colour and text colour all depend on the
 * success flag and the action. Only a successful Install adds a trial note and two checkboxes,
 * which OnFinish reads to start the installed program or open the release notes before closing the
 * window; a failure shows the bootstrapper's ErrorMessage, if there is one. Errors from starting
 * processes are ignored, so Finish always closes the window.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using WixToolset.Mba.Core;
using DiagnosticsProcess = System.Diagnostics.Process;

namespace MelnoNia.Bundle.BA.Pages
{
    internal sealed class FinishPage : WizardPage
    {
        private const string ReleaseNotesUrl = "https://docs.vendor.example";

        /// <summary>
        /// Set once in the constructor; _status is shown only in the failure message.
        /// </summary>
        private readonly bool _success;
        private readonly int _status;
        private readonly LaunchAction _action;
        private CheckBox _chkLaunch;
        private CheckBox _chkNotes;

        /// <summary>
        /// Repair, Uninstall and every other action count as not an install, so they get no
        /// checkboxes.
        /// </summary>
        private bool IsInstall => _action == LaunchAction.Install;

        public FinishPage(MainWindow window, MelnoNiaBA ba, bool success, int status, LaunchAction action)
            : base(window, ba)
        {
            _success = success;
            _status = status;
            _action = action;
            // Reaching this page decides the exit code: RunInteractive passes 0 or -1 to Quit from
            // this value.
            ba.InstallSuccess = success;
        }

        public override int Step => 7;
        public override bool UseSidebar => true;

        public override UIElement BuildBody()
        {
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Top };

            var title = new StackPanel { Orientation = Orientation.Horizontal };
            title.Children.Add(BuildIcon(_success));
            title.Children.Add(new Border { Width = 10 });
            var titleText = new TextBlock
            {
                Text = TitleText(),
                FontFamily = InstallerTheme.Font,
                FontSize = InstallerTheme.FontLg,
                FontWeight = FontWeights.SemiBold,
                Foreground = InstallerTheme.NavyBrush,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            title.Children.Add(titleText);
            stack.Children.Add(title);

            stack.Children.Add(new Border { Height = 14 });
            stack.Children.Add(new TextBlock
            {
                Text = MessageText(),
                FontFamily = InstallerTheme.Font,
                FontSize = InstallerTheme.FontNm,
                Foreground = _success ? InstallerTheme.TextBrush : InstallerTheme.ErrorBrush,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 19
            });

            if (_success && IsInstall)
            {
                stack.Children.Add(new Border { Height = 14 });
                stack.Children.Add(InstallerTheme.Card(new TextBlock
                {
                    Text = L.Get("Finish_TrialNote"),
                    FontFamily = InstallerTheme.Font,
                    FontSize = InstallerTheme.FontSm,
                    Foreground = InstallerTheme.MutedBrush,
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 17
                }));

                stack.Children.Add(new Border { Height = 12 });
                // Launch starts checked and release notes unchecked; both fields stay null unless
                // this branch runs.
                _chkLaunch = MakeCheck(L.Get("Finish_Launch"), true);
                stack.Children.Add(_chkLaunch);
                _chkNotes = MakeCheck(L.Get("Finish_ReleaseNotes"), false);
                stack.Children.Add(_chkNotes);
            }
            else if (!_success && !string.IsNullOrEmpty(Ba.ErrorMessage))
            {
                stack.Children.Add(new Border { Height = 10 });
                // A monospace font sets the raw engine message apart from the text above it.
                stack.Children.Add(new TextBlock
                {
                    Text = "Details: " + Ba.ErrorMessage,
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = InstallerTheme.FontSm,
                    Foreground = InstallerTheme.MutedBrush,
                    TextWrapping = TextWrapping.Wrap
                });
            }

            return stack;
        }

        private static CheckBox MakeCheck(string text, bool chk) => new CheckBox
        {
            IsChecked = chk,
            Margin = new Thickness(0, 6, 0, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = new TextBlock
            {
                Text = text,
                FontFamily = InstallerTheme.Font,
                FontSize = InstallerTheme.FontSm,
                Foreground = InstallerTheme.TextBrush
            }
        };

        private string TitleText()
        {
            if (_success)
            {
                // Install and any action not listed here use the generic success title.
                return _action switch
                {
                    LaunchAction.Uninstall => L.Get("Finish_UninstOkTitle"),
                    LaunchAction.Repair => L.Get("Finish_RepairOkTitle"),
                    _ => L.Get("Finish_OkTitle"),
                };
            }
            return L.Get("Finish_ErrTitle");
        }

        private string MessageText()
        {
            // Each success body gets the short version as its format argument.
            var v = Ba.BundleVersionShort;
            if (_success)
            {
                return _action switch
                {
                    LaunchAction.Uninstall => string.Format(L.Get("Finish_UninstBody"), v),
                    LaunchAction.Repair => string.Format(L.Get("Finish_RepairBody"), v),
                    _ => string.Format(L.Get("Finish_OkBody"), v),
                };
            }
            var word = _action switch
            {
                LaunchAction.Uninstall => L.Get("Word_Uninstall"),
                LaunchAction.Repair => L.Get("Word_Repair"),
                _ => L.Get("Word_Install"),
            };
            // A failure passes the action word and the numeric status as the two format arguments;
            // for example, an uninstall that ends with status -5 gives the uninstall word and -5.
            return string.Format(L.Get("Finish_ErrBody"), word, _status);
        }

        /// <summary>
        /// A 30×30 circle, green on success and red on failure, with a white tick or cross placed
        /// by fixed offsets.
        /// </summary>
        private static UIElement BuildIcon(bool success)
        {
            var c = new Canvas { Width = 30, Height = 30 };
            var circle = new Ellipse
            {
                Width = 30,
                Height = 30,
                Fill = new SolidColorBrush(success
                    ? InstallerTheme.GreenColor
                    : System.Windows.Media.Color.FromRgb(204, 48, 48))
            };
            c.Children.Add(circle);
            var glyph = new TextBlock
            {
                Text = success ? "✓" : "✕",
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.White
            };
            // The two glyphs get slightly different left offsets so that each sits near the
            // circle's centre.
            Canvas.SetLeft(glyph, success ? 7 : 8);
            Canvas.SetTop(glyph, 4);
            c.Children.Add(glyph);
            return c;
        }

        public override IReadOnlyList<UIElement> FooterButtons()
        {
            var finish = InstallerTheme.PrimaryButton(L.Get("Btn_Finish"), 110);
            finish.Click += OnFinish;
            return new UIElement[] { finish };
        }

        private void OnFinish(object sender, RoutedEventArgs e)
        {
            // The same condition as in BuildBody, so the checkboxes are read only when they were
            // created; the null checks guard them anyway.
            if (_success && IsInstall)
            {
                if (_chkLaunch?.IsChecked == true) TryLaunchApp();
                if (_chkNotes?.IsChecked == true) TryOpen(ReleaseNotesUrl);
            }
            Window.Close();
        }

        private void TryLaunchApp()
        {
            try
            {
                var folder = Ba.SelectedInstallFolder;
                // The folder chosen in the wizard comes first; if it is empty, the engine variable
                // is used, or the fixed default if that is empty too.
                if (string.IsNullOrEmpty(folder)) folder = Ba.GetInstallFolder();
                var exe = System.IO.Path.Combine(folder, "MelnoNia.exe");
                // The program is started only if the expected executable is in that folder;
                // otherwise nothing happens.
                if (File.Exists(exe))
                    DiagnosticsProcess.Start(new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = true });
            }
            catch { }
        }

        private static void TryOpen(string url)
        {
            // Shell execution hands the address to whatever the system uses to open it; any
            // failure is ignored.
            try { DiagnosticsProcess.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }
    }
}
