/*
 * Shows the licence agreement as the wizard's second step and lets the user go on only after
 * choosing to accept. BuildBody creates the two radio buttons and the read-only RTF viewer, and
 * FooterButtons creates Back, Cancel and Next. The two methods share _accept and _btnNext, and
 * each handles the case where the other has not run yet: the radio handlers skip a missing Next
 * button, and Next takes its enabled state from the radio when it is created. Back returns to the
 * install welcome page and Next moves on to the install-folder page.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace MelnoNia.Bundle.BA.Pages
{
    internal sealed class EulaPage : WizardPage
    {
        private RadioButton _accept;
        private Button _btnNext;

        public EulaPage(MainWindow window, MelnoNiaBA ba) : base(window, ba) { }

        public override int Step => 2;
        public override string HeaderTitle => L.Get("Eula_Title");
        public override string HeaderSubtitle => L.Get("Eula_Subtitle");

        public override UIElement BuildBody()
        {
            // The radios are added before the text box, so with LastChildFill the text box takes
            // all the space left above them.
            var panel = new DockPanel { LastChildFill = true };

            var radios = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            _accept = MakeRadio(L.Get("Eula_Accept"));
            var decline = MakeRadio(L.Get("Eula_Decline"));
            // Set before the Checked handlers are attached, so no handler runs here and Next
            // starts disabled.
            decline.IsChecked = true;
            _accept.Checked += (s, e) => { if (_btnNext != null) _btnNext.IsEnabled = true; };
            decline.Checked += (s, e) => { if (_btnNext != null) _btnNext.IsEnabled = false; };
            radios.Children.Add(_accept);
            radios.Children.Add(decline);
            DockPanel.SetDock(radios, Dock.Bottom);
            panel.Children.Add(radios);

            var rtb = new RichTextBox
            {
                IsReadOnly = true,
                BorderBrush = InstallerTheme.CardBorderBrush,
                BorderThickness = new Thickness(1),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 11,
                Padding = new Thickness(10),
                Background = InstallerTheme.CardBgBrush,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            LoadRtf(rtb);
            panel.Children.Add(rtb);

            return panel;
        }

        private static RadioButton MakeRadio(string text)
        {
            // The shared GroupName makes accept and decline mutually exclusive.
            return new RadioButton
            {
                GroupName = "eula",
                Margin = new Thickness(0, 4, 0, 4),
                VerticalContentAlignment = VerticalAlignment.Center,
                Content = new TextBlock
                {
                    Text = text,
                    FontFamily = InstallerTheme.Font,
                    FontSize = InstallerTheme.FontSm,
                    Foreground = InstallerTheme.TextBrush,
                    TextWrapping = TextWrapping.Wrap
                }
            };
        }

        public override IReadOnlyList<UIElement> FooterButtons()
        {
            var back = InstallerTheme.SecondaryButton(L.Get("Btn_Back"), 90);
            back.Click += (s, e) => Window.NavigateTo(new WelcomePage(Window, Ba, WelcomeMode.Install));

            _btnNext = InstallerTheme.PrimaryButton(L.Get("Btn_Next"), 100);
            // Covers a body built before the buttons: Next is enabled only if accept is already
            // checked.
            _btnNext.IsEnabled = _accept != null && _accept.IsChecked == true;
            _btnNext.Click += (s, e) => Window.NavigateTo(new InstallDirPage(Window, Ba));

            var cancel = InstallerTheme.GhostButton(L.Get("Btn_Cancel"), 90);
            cancel.Click += (s, e) => Window.Close();

            // The array order is the order the footer receives the buttons.
            return new UIElement[] { back, cancel, _btnNext };
        }

        private static void LoadRtf(RichTextBox rtb)
        {
            // German selects the German licence text; any other language uses English.
            var resName = L.Current == CultureKind.De ? "LICENSE.de.rtf" : "LICENSE.en.rtf";
            try
            {
                using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resName);
                if (s != null)
                {
                    // Loading into a range that spans the whole document replaces everything in it
                    // with the RTF content.
                    var range = new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);
                    range.Load(s, DataFormats.Rtf);
                    return;
                }
                // A missing resource gives a plain one-line placeholder, and a load error shows
                // its message in the box, so the page never stays blank.
                rtb.AppendText("EULA — EVBENOR Forge by Quanenex IT");
            }
            catch (System.Exception ex)
            {
                rtb.AppendText("EULA: " + ex.Message);
            }
        }
    }
}
