/*
 * Shows progress for an install, repair or uninstall run, chosen by the LaunchAction passed to the
 * constructor. The header and status texts switch on that action, and Install or any other value
 * gets the install wording. BuildBody creates the status line, a 0–100 bar and a percent label,
 * which SetStatus then updates. The page returns no footer buttons, so the run cannot be left or
 * cancelled from here.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WixToolset.Mba.Core;

namespace MelnoNia.Bundle.BA.Pages
{
    internal sealed class InstallingPage : WizardPage
    {
        /// <summary>
        /// Set once at construction, and it selects every localized text on the page.
        /// </summary>
        private readonly LaunchAction _action;
        private ProgressBar _bar;
        private TextBlock _status;
        private TextBlock _percent;

        public InstallingPage(MainWindow window, MelnoNiaBA ba, LaunchAction action) : base(window, ba)
        {
            _action = action;
        }

        public override int Step => 5;
        public override string HeaderTitle
        {
            get
            {
                switch (_action)
                {
                    case LaunchAction.Uninstall: return L.Get("Uninst_Progress_Title");
                    case LaunchAction.Repair: return L.Get("Repair_Progress_Title");
                    default: return L.Get("Inst_Title");
                }
            }
        }
        public override string HeaderSubtitle
        {
            get
            {
                switch (_action)
                {
                    case LaunchAction.Uninstall: return L.Get("Uninst_Progress_Subtitle");
                    case LaunchAction.Repair: return L.Get("Repair_Progress_Subtitle");
                    default: return L.Get("Inst_Subtitle");
                }
            }
        }

        private string StatusText
        {
            get
            {
                switch (_action)
                {
                    case LaunchAction.Uninstall: return L.Get("Uninst_Status");
                    case LaunchAction.Repair: return L.Get("Repair_Status");
                    default: return L.Get("Inst_Extract");
                }
            }
        }

        public override UIElement BuildBody()
        {
            StackPanel panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            _status = new TextBlock
            {
                Text = StatusText, FontFamily = InstallerTheme.Font, FontSize = InstallerTheme.FontNm,
                Foreground = InstallerTheme.TextBrush, Margin = new Thickness(0, 0, 0, 10)
            };
            panel.Children.Add(_status);

            // The fixed 0–100 range means SetStatus expects whole percentages.
            _bar = new ProgressBar
            {
                Minimum = 0, Maximum = 100, Value = 0, Height = 12,
                Foreground = InstallerTheme.OrangeBrush,
                Background = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xEC)),
                BorderThickness = new Thickness(0)
            };
            panel.Children.Add(_bar);

            _percent = new TextBlock
            {
                Text = "0 %", FontFamily = InstallerTheme.Font, FontSize = InstallerTheme.FontSm,
                Foreground = InstallerTheme.MutedBrush,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 8, 0, 0)
            };
            panel.Children.Add(_percent);
            return panel;
        }

        internal void SetStatus(int percent)
        {
            // Calls made before BuildBody are ignored, because the controls do not exist yet.
            if (_bar == null) return;
            _bar.Value = percent;
            // For example, 42 fills the bar to 42 and shows "42 %".
            _percent.Text = percent.ToString() + " %";
            // Reapplies the action's status text on every update.
            _status.Text = StatusText;
        }

        public override IReadOnlyList<UIElement> FooterButtons() => new UIElement[0];
    }
}
