/*
 * Runs a borderless WPF window for a WiX bootstrapper installer. The chrome is built once: a title
 * bar with a language switch and minimize and close buttons, and a footer with a step label and
 * buttons. The center is rebuilt whenever the current wizard page or the culture changes. Engine
 * callbacks handed to this window choose the next page: detect leads to a welcome or blocking
 * page, and planning leads to the installing page plus Apply, or to a failed finish page. Apply
 * completion leads to the license page or a finish page. Progress callbacks reach the page only
 * while an InstallingPage is current.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using WixToolset.Mba.Core;
using MelnoNia.Bundle.BA.Pages;

namespace MelnoNia.Bundle.BA
{
    /// <summary>Borderless chrome window hosting a wizard page in the central area.</summary>
    internal sealed class MainWindow : Window
    {
        private readonly MelnoNiaBA _ba;
        /// <summary>
        /// Page that Render draws from; it holds no history, so navigating discards the previous
        /// page. The constructor sets a LoadingPage before anything else can render.
        /// </summary>
        private Pages.WizardPage _current;
        /// <summary>
        /// Its content is replaced wholesale on every Render.
        /// </summary>
        private ContentControl _centerHost;
        /// <summary>
        /// Cleared and refilled from the current page's FooterButtons on every Render.
        /// </summary>
        private StackPanel _footerButtons;
        private TextBlock _stepLabel;
        private TextBlock _titleText;
        /// <summary>
        /// Both language links are restyled in Render so the active culture appears bold and
        /// orange.
        /// </summary>
        private TextBlock _langDe;
        private TextBlock _langEn;

        public MainWindow(MelnoNiaBA ba)
        {
            _ba = ba;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // Fixed logical window size (DIPs).
            Width = 582;
            Height = 470;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = InstallerTheme.WhiteBrush;
            FontFamily = InstallerTheme.Font;

            // BuildRoot must run before NavigateTo, because Render writes to _titleText, the
            // language links, _stepLabel, _centerHost and _footerButtons, which only BuildRoot
            // creates.
            Content = BuildRoot();

            L.CultureChanged += OnCultureChanged;
            // Removing the handler on Closed stops culture changes from calling Render on a window
            // that has already closed.
            Closed += (s, e) => L.CultureChanged -= OnCultureChanged;

            NavigateTo(new LoadingPage(this, _ba));
        }

        // ========================================================= chrome / root
        private UIElement BuildRoot()
        {
            // Title and footer are docked before the center host, so the host, added last, fills
            // what is left. With the 1-DIP border, 470 - 2 - 38 - 54 leaves 376 DIPs of height for
            // page content.
            DockPanel outer = new DockPanel { LastChildFill = true };
            // title bar (dot • produktname • rechts sprachschalter + window buttons)
            UIElement title = BuildTitleBar();
            DockPanel.SetDock(title, Dock.Top);
            outer.Children.Add(title);
            // footer
            UIElement footer = BuildFooter();
            DockPanel.SetDock(footer, Dock.Bottom);
            outer.Children.Add(footer);
            // center content
            _centerHost = new ContentControl
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch
            };
            outer.Children.Add(_centerHost);

            return new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x2C, 0x36, 0x56)),
                BorderThickness = new Thickness(1),
                Child = outer
            };
        }

        private UIElement BuildTitleBar()
        {
            Grid bar = new Grid { Background = InstallerTheme.TitleBarBrush, Height = 38 };
            // Star column for the caption, then two auto columns, so the language switch and
            // window buttons stay right-aligned at their natural width.
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel caption = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            };
            caption.Children.Add(BuildDot());
            _titleText = new TextBlock
            {
                FontFamily = InstallerTheme.Font,
                FontSize = 12,
                Foreground = InstallerTheme.WhiteBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };
            caption.Children.Add(_titleText);
            Grid.SetColumn(caption, 0);
            bar.Children.Add(caption);

            // drag surface
            bar.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ChangedButton == MouseButton.Left)
                {
                    try { DragMove(); }
                    catch { /* window may close during drag */ }
                }
            };

            // language switch
            StackPanel langPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            // The text shown on each link is fixed; only the CultureKind passed here decides which
            // culture it selects.
            _langDe = LangLink("DE", CultureKind.De);
            _langEn = LangLink("EN", CultureKind.En);
            langPanel.Children.Add(_langDe);
            langPanel.Children.Add(new TextBlock
            {
                Text = "|",
                Foreground = InstallerTheme.SubtitleBrush,
                Margin = new Thickness(4, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            langPanel.Children.Add(_langEn);
            Grid.SetColumn(langPanel, 1);
            bar.Children.Add(langPanel);

            StackPanel chrome = new StackPanel { Orientation = Orientation.Horizontal };
            // Both chrome buttons are created enabled; the minimize button only changes
            // WindowState, and the close button closes the window.
            chrome.Children.Add(ChromeButton("\u2013", false, () => { WindowState = WindowState.Minimized; }));
            chrome.Children.Add(ChromeButton("\u2715", false, () => Close(), isClose: true));
            Grid.SetColumn(chrome, 2);
            bar.Children.Add(chrome);

            return bar;
        }

        /// <summary>
        /// Builds one clickable language label. Choosing a culture only sets L.Current; the bold
        /// and orange restyling happens in Render, which this window runs from its CultureChanged
        /// handler.
        /// </summary>
        private TextBlock LangLink(string text, CultureKind kind)
        {
            TextBlock tb = new TextBlock
            {
                Text = text,
                FontFamily = InstallerTheme.Font,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand,
                Padding = new Thickness(2, 0, 2, 0)
            };
            // swallow the press so the title bar does not start a drag
            tb.MouseLeftButtonDown += (s, e) => { e.Handled = true; };
            // The culture switches on button release, and marking it handled keeps the release
            // from bubbling further.
            tb.MouseLeftButtonUp += (s, e) =>
            {
                e.Handled = true;
                L.Current = kind;
            };
            return tb;
        }

        /// <summary>
        /// A disabled button gets the muted brush, an arrow cursor and IsEnabled false. A null
        /// onClick attaches no handler. The close button is marked with the Tag "close".
        /// </summary>
        private static Button ChromeButton(string glyph, bool disabled, Action onClick, bool isClose = false)
        {
            Button b = new Button
            {
                Content = glyph,
                FontFamily = InstallerTheme.Font,
                FontSize = 12,
                Width = 40,
                Height = 38,
                Foreground = disabled ? InstallerTheme.SubtitleBrush : InstallerTheme.WhiteBrush,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = disabled ? Cursors.Arrow : Cursors.Hand,
                IsEnabled = !disabled,
                Tag = isClose ? "close" : null
            };
            if (onClick != null) b.Click += (s, e) => onClick();
            return b;
        }

        // ========================================================= footer
        private UIElement BuildFooter()
        {
            Grid footer = new Grid { Background = InstallerTheme.FooterBgBrush, Height = 54 };
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The divider spans both columns and is pinned to the top, and its only border is on
            // top, so it draws a single 1-DIP line along the footer's upper edge.
            Border divider = new Border
            {
                BorderBrush = InstallerTheme.DividerBrush,
                BorderThickness = new Thickness(0, 1, 0, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetColumnSpan(divider, 2);
            footer.Children.Add(divider);

            // The text is left empty here and is filled in by Render from the current page's Step.
            _stepLabel = new TextBlock
            {
                FontFamily = InstallerTheme.Font,
                FontSize = InstallerTheme.FontSm,
                Foreground = InstallerTheme.MutedBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16, 0, 0, 0)
            };
            Grid.SetColumn(_stepLabel, 0);
            footer.Children.Add(_stepLabel);

            _footerButtons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 14, 0)
            };
            Grid.SetColumn(_footerButtons, 1);
            footer.Children.Add(_footerButtons);

            return footer;
        }

        // ========================================================= navigation
        internal void NavigateTo(Pages.WizardPage page)
        {
            // Rendering right away means any caller, including engine callbacks, sees the new page
            // on screen before it returns.
            _current = page;
            Render();
        }

        /// <summary>Shows the page and plans the action; OnPlanComplete then applies it.</summary>
        internal void Navigate(Pages.WizardPage page, LaunchAction action)
        {
            // Plan is asynchronous from this window's view; its outcome returns through
            // OnPlanComplete, which replaces this page with the installing or finish page.
            NavigateTo(page);
            _ba.Plan(action);
        }

        private void OnCultureChanged() { Render(); }

        /// <summary>
        /// Rebuilds everything that depends on the culture or the current page. Title and link
        /// styling come before the null check, so they update even when no page is set. Every call
        /// asks the page for a fresh body and fresh footer buttons rather than reusing old
        /// elements.
        /// </summary>
        private void Render()
        {
            _titleText.Text = string.Format(L.Get("Title_Setup"), _ba.BundleVersionShort);
            _langDe.FontWeight = L.Current == CultureKind.De ? FontWeights.Bold : FontWeights.Normal;
            _langDe.Foreground = L.Current == CultureKind.De ? InstallerTheme.OrangeBrush : InstallerTheme.SubtitleBrush;
            _langEn.FontWeight = L.Current == CultureKind.En ? FontWeights.Bold : FontWeights.Normal;
            _langEn.Foreground = L.Current == CultureKind.En ? InstallerTheme.OrangeBrush : InstallerTheme.SubtitleBrush;

            if (_current == null) return;

            // center content: sidebar+body or top header + body
            _centerHost.Content = _current.UseSidebar ? BuildSidebarLayout() : BuildHeaderLayout();

            // A Step of 0 or less hides the counter. The total is fixed at TotalSteps (7), so Step 3
            // is formatted against 7.
            _stepLabel.Text = _current.Step > 0
                ? string.Format(L.Get("Footer_Step"), _current.Step, WizardPage.TotalSteps)
                : "";

            // Old buttons must be removed first: a WPF element can have only one visual parent,
            // and stale buttons from the previous page would otherwise remain.
            _footerButtons.Children.Clear();
            foreach (UIElement b in _current.FooterButtons())
                _footerButtons.Children.Add(b);
        }

        // ======================================================== layouts
        private UIElement BuildSidebarLayout()
        {
            // Fixed-width sidebar column; the body column takes the remaining width.
            Grid grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(178) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                }
            };
            // Width budget: the window's 582 DIPs minus the 2-DIP border leave 580. The sidebar
            // takes 178, so the body column gets 402, and after 28 + 26 of horizontal padding the
            // page body gets 348.
            UIElement sidebar = BuildSidebar();
            Grid.SetColumn(sidebar, 0);
            grid.Children.Add(sidebar);

            Border body = new Border
            {
                Background = InstallerTheme.WhiteBrush,
                Padding = new Thickness(28, 24, 26, 18),
                Child = _current.BuildBody()
            };
            Grid.SetColumn(body, 1);
            grid.Children.Add(body);
            return grid;
        }

        private UIElement BuildHeaderLayout()
        {
            // Docking order decides the stacking: header first, then the orange accent under it,
            // and the body is added last so LastChildFill gives it the remaining height.
            DockPanel dock = new DockPanel { LastChildFill = true, Background = InstallerTheme.WhiteBrush };

            StackPanel top = new StackPanel { Background = InstallerTheme.HeaderBrush, Orientation = Orientation.Vertical };
            StackPanel titles = new StackPanel { Margin = new Thickness(28, 14, 28, 14) };
            // A null HeaderTitle becomes an empty string, so the title row still takes space even
            // when a page sets no title.
            titles.Children.Add(new TextBlock
            {
                Text = _current.HeaderTitle ?? "",
                FontFamily = InstallerTheme.Font,
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                Foreground = InstallerTheme.OrangeBrush
            });
            // The subtitle row exists only when there is subtitle text; otherwise the header
            // shrinks to the title plus its margins.
            if (!string.IsNullOrEmpty(_current.HeaderSubtitle))
                titles.Children.Add(new TextBlock
                {
                    Text = _current.HeaderSubtitle,
                    FontFamily = InstallerTheme.Font,
                    FontSize = InstallerTheme.FontSm,
                    Foreground = InstallerTheme.SubtitleBrush,
                    Margin = new Thickness(0, 3, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                });
            top.Children.Add(titles);
            DockPanel.SetDock(top, Dock.Top);
            dock.Children.Add(top);

            Border accent = new Border { Background = InstallerTheme.OrangeBrush, Height = 3 };
            DockPanel.SetDock(accent, Dock.Top);
            dock.Children.Add(accent);

            // Horizontal padding here is symmetric (28/28), unlike the sidebar layout's 28/26.
            Border body = new Border
            {
                Background = InstallerTheme.WhiteBrush,
                Padding = new Thickness(28, 20, 28, 16),
                Child = _current.BuildBody()
            };
            dock.Children.Add(body);
            return dock;
        }

        private UIElement BuildSidebar()
        {
            // Logo and brand dock to the top and the version to the bottom. The empty filler is
            // added last so LastChildFill stretches it over the middle, which holds the version at
            // the sidebar's foot.
            DockPanel sidebar = new DockPanel { Background = InstallerTheme.NavyBrush, LastChildFill = true };

            // logo block (top)
            Border logoHolder = new Border { Padding = new Thickness(28, 26, 28, 8) };
            logoHolder.Child = BuildLogo();
            DockPanel.SetDock(logoHolder, Dock.Top);
            sidebar.Children.Add(logoHolder);

            // brand + tagline (top, under logo)
            StackPanel brand = new StackPanel { Margin = new Thickness(20, 4, 16, 0) };
            DockPanel.SetDock(brand, Dock.Top);
            // This brand text is a fixed string, while the subtitle and version below are looked
            // up with L.Get.
            brand.Children.Add(new TextBlock
            {
                Text = "EVBENOR Forge",
                FontFamily = InstallerTheme.Font,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = InstallerTheme.OrangeBrush
            });
            brand.Children.Add(new TextBlock
            {
                Text = L.Get("Sidebar_Subtitle"),
                FontFamily = InstallerTheme.Font,
                FontSize = InstallerTheme.FontSm,
                Foreground = InstallerTheme.SubtitleBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0)
            });
            sidebar.Children.Add(brand);

            // footer (bottom of sidebar): version
            TextBlock version = new TextBlock
            {
                Text = string.Format(L.Get("Sidebar_Version"), _ba.BundleVersionShort),
                FontFamily = InstallerTheme.Font,
                FontSize = InstallerTheme.FontSm,
                Foreground = InstallerTheme.OrangeBrush,
                Margin = new Thickness(20, 0, 0, 18)
            };
            DockPanel.SetDock(version, Dock.Bottom);
            sidebar.Children.Add(version);

            Border filler = new Border();
            sidebar.Children.Add(filler);
            return sidebar;
        }

        /// <summary>
        /// Loads the logo from a manifest resource, whose name must match the embedded resource
        /// name exactly. The empty catch also leaves the image blank if decoding throws.
        /// </summary>
        private static UIElement BuildLogo()
        {
            // Embedded logo; if missing, the image stays empty.
            Image img = new Image { Width = 92, Height = 92, HorizontalAlignment = HorizontalAlignment.Left };
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("forge-emblem-256.png"))
                {
                    if (s != null)
                    {
                        BitmapImage bmp = new BitmapImage();
                        bmp.BeginInit();
                        // OnLoad makes the bitmap read the whole stream during EndInit, so the
                        // using block can dispose the stream afterwards without breaking the
                        // image.
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.StreamSource = s;
                        bmp.EndInit();
                        // Freezing makes the bitmap immutable, so WPF can share it without change
                        // tracking.
                        bmp.Freeze();
                        img.Source = bmp;
                    }
                }
            }
            catch { }
            return img;
        }

        // ============================================================ engine callbacks
        internal void OnDetectComplete(DetectCompleteEventArgs e)
        {
            // The mode comes from the action and install state held on _ba.
            WelcomeMode mode = ResolveWelcomeMode();
            // hard block on non-EVBENOR Server hosts — only on a fresh Install
            if (mode == WelcomeMode.Install && !MelnoNiaBA.IsEvbenorServerInstalled())
            {
                NavigateTo(new NotEvbenorServerPage(this, _ba));
                return;
            }
            NavigateTo(new WelcomePage(this, _ba, mode));
        }

        /// <summary>
        /// Uninstall and Repair are taken from the launch action first. Any other action falls
        /// through to the install state, with upgrade checked before installed state. For example,
        /// an Install action with IsUpgrade true gives Upgrade even when the product is installed,
        /// and with IsUpgrade false and IsInstalled true it gives Maintenance.
        /// </summary>
        private WelcomeMode ResolveWelcomeMode()
        {
            switch (_ba.CurrentAction)
            {
                case LaunchAction.Uninstall: return WelcomeMode.Uninstall;
                case LaunchAction.Repair:    return WelcomeMode.Repair;
                default:
                    if (_ba.IsUpgrade) return WelcomeMode.Upgrade;
                    if (!_ba.IsInstalled) return WelcomeMode.Install;
                    return WelcomeMode.Maintenance;
            }
        }

        internal void OnPlanComplete(PlanCompleteEventArgs e)
        {
            // The status follows the HRESULT convention: zero or positive means success, negative
            // means failure.
            if (e.Status >= 0)
            {
                // The installing page is shown before Apply starts, so the apply, cache and
                // execute progress callbacks find an InstallingPage to update.
                NavigateTo(new InstallingPage(this, _ba, _ba.PlannedAction));
                // Apply receives this window's native handle, so the window must already have been
                // shown and have a handle.
                _ba.Apply(new WindowInteropHelper(this).Handle);
            }
            else
            {
                // On a failed plan, Apply is never called, and the finish page receives the
                // failing status together with the planned action.
                NavigateTo(new FinishPage(this, _ba, false, e.Status, _ba.PlannedAction));
            }
        }

        internal void OnApplyBegin(ApplyBeginEventArgs e)
        {
            // Progress callbacks are ignored whenever another page is current.
            InstallingPage p = _current as InstallingPage;
            if (p != null) p.SetStatus(0);
        }

        internal void OnApplyComplete(ApplyCompleteEventArgs e)
        {
            // The same HRESULT-style success test as in OnPlanComplete.
            bool ok = e.Status >= 0;
            _ba.InstallSuccess = ok;
            if (ok && _ba.PlannedAction == LaunchAction.Uninstall)
            {
                // Cleanup runs only after a successful uninstall and before the finish page is
                // shown.
                _ba.RunUninstallCleanup();
            }
            // Only a successful fresh Install goes on to the license page. A successful upgrade,
            // repair or uninstall, or any failure, goes to the finish page; for example, a
            // successful upgrade reaches FinishPage with ok set to true.
            bool showPostPages = ok && _ba.PlannedAction == LaunchAction.Install && !_ba.IsUpgrade;

            if (showPostPages)
            {
                // successful fresh install continues with the license page
                NavigateTo(new LicensePage(this, _ba));
            }
            else
            {
                NavigateTo(new FinishPage(this, _ba, ok, e.Status, _ba.PlannedAction));
            }
        }

        internal void OnCacheProgress(CacheAcquireProgressEventArgs e)
        {
            InstallingPage p = _current as InstallingPage;
            // Both cache acquisition and execution report into the same SetStatus, using each
            // event's OverallPercentage.
            if (p != null) p.SetStatus(e.OverallPercentage);
        }

        internal void OnExecuteProgress(ExecuteProgressEventArgs e)
        {
            InstallingPage p = _current as InstallingPage;
            if (p != null) p.SetStatus(e.OverallPercentage);
        }

        internal void OnError(WixToolset.Mba.Core.ErrorEventArgs e)
        {
            // The message is stored on _ba before the finish page is built.
            _ba.ErrorMessage = e.ErrorMessage;
            _ba.InstallSuccess = false;
            NavigateTo(new FinishPage(this, _ba, false, e.ErrorCode, _ba.PlannedAction));
            // Setting Abort tells the engine to stop instead of retrying or ignoring the error.
            e.Result = Result.Abort;
        }

        /// <summary>Orange dot used in the title bar.</summary>
        private static UIElement BuildDot()
        {
            return new Ellipse
            {
                Width = 9,
                Height = 9,
                Fill = InstallerTheme.OrangeBrush,
                VerticalAlignment = VerticalAlignment.Center
            };
        }
    }
}
