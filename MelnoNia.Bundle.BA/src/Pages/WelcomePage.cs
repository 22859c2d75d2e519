/*
 * Builds the first wizard step, whose title, body and buttons all depend on the WelcomeMode passed
 * to the constructor. BuildBody stacks a title and a body text, both formatted with the bundle's
 * short version. In Install mode it then adds an information card and a hint. In Uninstall mode it
 * adds two removal checkboxes instead. FooterButtons wires each mode's buttons to closing the
 * window, moving to another page, or starting a plan on Ba. The uninstall button reads the
 * checkboxes that BuildBody created, so the body must be built before that click for the user's
 * choices to take effect.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelnoNia.Bundle.BA.Pages
{
	/// <summary>Welcome screen variant (install = first section of wizard, others = maintenance flavors).</summary>
	internal enum WelcomeMode
	{
		Install,
		Maintenance,
		Uninstall,
		Repair,
		Upgrade
	}

	/// <summary>
	/// Step 1 – Welcome. The install mode shows an information card with what will be
	/// set up; other modes adapt the title, body and trailing controls.
	/// </summary>
	internal sealed class WelcomePage : WizardPage
	{
		/// <summary>
		/// Set once for the page's lifetime; BuildBody, TitleText, BodyText and FooterButtons all
		/// branch on it.
		/// </summary>
		private readonly WelcomeMode _mode;
		/// <summary>
		/// Both checkboxes are created only when BuildBody runs in Uninstall mode and stay null
		/// otherwise; the uninstall click treats null as unchecked.
		/// </summary>
		private CheckBox _chkRemoveLicense;
		private CheckBox _chkRemoveConfig;

		public WelcomePage(MainWindow window, MelnoNiaBA ba, WelcomeMode mode)
			: base(window, ba)
		{
			_mode = mode;
		}

		/// <summary>
		/// Every mode reports step 1, so the maintenance flavors take the same step slot as the
		/// first install step.
		/// </summary>
		public override int Step { get { return 1; } }
		public override bool UseSidebar { get { return true; } }

		public override UIElement BuildBody()
		{
			StackPanel host = new StackPanel { VerticalAlignment = VerticalAlignment.Top };

			host.Children.Add(new TextBlock
			{
				Text = string.Format(TitleText(), Ba.BundleVersionShort),
				FontFamily = InstallerTheme.Font,
				FontSize = 19,
				FontWeight = FontWeights.SemiBold,
				Foreground = InstallerTheme.NavyBrush,
				TextWrapping = TextWrapping.Wrap
			});
			host.Children.Add(new Border { Height = 12 });

			// Upgrade is the only body with two placeholders: the old version, then the new one.
			// BodyText has no Upgrade case, so it must not be used for this mode.
			string body = _mode == WelcomeMode.Upgrade
				? string.Format(L.Get("Upgrade_Body"), Ba.OldVersion, Ba.BundleVersionShort)
				: string.Format(BodyText(), Ba.BundleVersionShort);
			host.Children.Add(new TextBlock
			{
				Text = body,
				FontFamily = InstallerTheme.Font,
				FontSize = InstallerTheme.FontNm,
				Foreground = InstallerTheme.TextBrush,
				TextWrapping = TextWrapping.Wrap,
				LineHeight = 19
			});

			// Only Install and Uninstall add content after the body text; Maintenance, Repair and
			// Upgrade end there.
			if (_mode == WelcomeMode.Install)
			{
				host.Children.Add(new Border { Height = 16 });
				host.Children.Add(BuildInstallCard());

				host.Children.Add(new Border { Height = 14 });
				host.Children.Add(new TextBlock
				{
					Text = L.Get("Welcome_Hint"),
					FontFamily = InstallerTheme.Font,
					FontSize = InstallerTheme.FontSm,
					Foreground = InstallerTheme.MutedBrush,
					TextWrapping = TextWrapping.Wrap
				});
			}

			if (_mode == WelcomeMode.Uninstall)
			{
				host.Children.Add(new Border { Height = 16 });
				_chkRemoveLicense = MakeRemoveCheck(L.Get("Uninst_RemoveLicense"));
				host.Children.Add(_chkRemoveLicense);
				_chkRemoveConfig = MakeRemoveCheck(L.Get("Uninst_RemoveConfig"));
				host.Children.Add(_chkRemoveConfig);
			}

			return host;
		}

		/// <summary>
		/// Both removal options start unchecked, so an uninstall keeps the license and the
		/// configuration unless the user opts in.
		/// </summary>
		private static CheckBox MakeRemoveCheck(string text)
		{
			return new CheckBox
			{
				IsChecked = false,
				Margin = new Thickness(0, 6, 0, 0),
				Content = new TextBlock
				{
					Text = text,
					FontFamily = InstallerTheme.Font,
					FontSize = InstallerTheme.FontSm,
					Foreground = InstallerTheme.TextBrush,
					TextWrapping = TextWrapping.Wrap
				},
				VerticalContentAlignment = VerticalAlignment.Center
			};
		}

		/// <summary>
		/// Returns the localized text. Install, and any mode
		/// without its own case, falls back to the welcome title.
		/// </summary>
		private string TitleText()
		{
			switch (_mode)
			{
				case WelcomeMode.Maintenance: return L.Get("Maint_Title");
				case WelcomeMode.Uninstall: return L.Get("Uninst_Title");
				case WelcomeMode.Repair: return L.Get("Repair_Title");
				case WelcomeMode.Upgrade: return L.Get("Upgrade_Title");
				default: return L.Get("Welcome_Title");
			}
		}

		/// <summary>
		/// Every string returned here is formatted in BuildBody with a single argument, the short
		/// bundle version.
		/// </summary>
		private string BodyText()
		{
			switch (_mode)
			{
				case WelcomeMode.Maintenance: return L.Get("Maint_Body");
				case WelcomeMode.Uninstall: return L.Get("Uninst_Body");
				case WelcomeMode.Repair: return L.Get("Repair_Body");
				default: return L.Get("Welcome_Body");
			}
		}

		private UIElement BuildInstallCard()
		{
			StackPanel card = new StackPanel
			{
				Children =
				{
					new TextBlock
					{
						Text = L.Get("Welcome_CardTitle"),
						FontFamily = InstallerTheme.Font,
						FontSize = 12,
						FontWeight = FontWeights.SemiBold,
						Foreground = InstallerTheme.TextBrush,
						Margin = new Thickness(0, 0, 0, 8)
					}
				}
			};
			// The four items appear in this fixed order, each as its own wrapped line under the
			// card title; InstallerTheme.Card then wraps the whole stack.
			AddItem(card, L.Get("Welcome_Item_App"));
			AddItem(card, L.Get("Welcome_Item_Agent"));
			AddItem(card, L.Get("Welcome_Item_Runtime"));
			AddItem(card, L.Get("Welcome_Item_Shortcut"));
			return InstallerTheme.Card(card);
		}

		private static void AddItem(StackPanel host, string text)
		{
			host.Children.Add(new TextBlock
			{
				Text = text,
				FontFamily = InstallerTheme.Font,
				FontSize = InstallerTheme.FontSm,
				Foreground = new SolidColorBrush(Color.FromRgb(0x42, 0x57, 0x7E)),
				TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(0, 3, 0, 3)
			});
		}

		/// <summary>
		/// Each array is in left-to-right order, with the mode's primary action placed last.
		/// </summary>
		public override IReadOnlyList<UIElement> FooterButtons()
		{
			switch (_mode)
			{
				case WelcomeMode.Maintenance:
				{
					Button close = InstallerTheme.GhostButton(L.Get("Btn_Close"), 90);
					close.Click += delegate { Window.Close(); };

					Button uninst = InstallerTheme.SecondaryButton(L.Get("Btn_Uninstall"), 120);
					uninst.Click += delegate
					{
						// Opens a new page object in Uninstall mode rather than switching this
						// one, so the removal checkboxes belong to that new page.
						Window.NavigateTo(new WelcomePage(Window, Ba, WelcomeMode.Uninstall));
					};

					Button repair = InstallerTheme.PrimaryButton(L.Get("Btn_Repair"), 110);
					repair.Click += delegate { Ba.Plan(WixToolset.Mba.Core.LaunchAction.Repair); };

					return new UIElement[] { close, uninst, repair };
				}
				case WelcomeMode.Uninstall:
				{
					Button cancel = InstallerTheme.GhostButton(L.Get("Btn_Cancel"), 90);
					cancel.Click += delegate { Window.Close(); };

					Button uninstall = InstallerTheme.PrimaryButton(L.Get("Btn_Uninstall"), 120);
					uninstall.Click += delegate
					{
						// The flags are copied into Ba at click time, just before planning, so the
						// plan sees the user's current choice; an unchecked or indeterminate box
						// (IsChecked false or null) counts as false.
						Ba.RemoveLicense = _chkRemoveLicense != null
							&& _chkRemoveLicense.IsChecked == true;
						Ba.RemoveConfig = _chkRemoveConfig != null
							&& _chkRemoveConfig.IsChecked == true;
						Ba.Plan(WixToolset.Mba.Core.LaunchAction.Uninstall);
					};
					return new UIElement[] { cancel, uninstall };
				}
				case WelcomeMode.Repair:
				{
					Button cancel = InstallerTheme.GhostButton(L.Get("Btn_Cancel"), 90);
					cancel.Click += delegate { Window.Close(); };

					Button repair = InstallerTheme.PrimaryButton(L.Get("Btn_Repair"), 110);
					repair.Click += delegate { Ba.Plan(WixToolset.Mba.Core.LaunchAction.Repair); };
					return new UIElement[] { cancel, repair };
				}
				case WelcomeMode.Upgrade:
				{
					Button cancel = InstallerTheme.GhostButton(L.Get("Btn_Cancel"), 90);
					cancel.Click += delegate { Window.Close(); };

					Button upgrade = InstallerTheme.PrimaryButton(L.Get("Btn_Upgrade"), 110);
					upgrade.Click += delegate
					{
						// Keep the existing install location for upgrades.
						Ba.SetInstallFolder(Ba.GetInstallFolder().TrimEnd('\\'));
						// An upgrade is planned as an Install action over the existing location,
						// not as a separate action type.
						Ba.Plan(WixToolset.Mba.Core.LaunchAction.Install);
					};
					return new UIElement[] { cancel, upgrade };
				}
				// This branch covers Install mode, the only mode that continues forward through
				// the wizard instead of planning directly.
				default:
				{
					Button cancel = InstallerTheme.GhostButton(L.Get("Btn_Cancel"), 90);
					cancel.Click += delegate { Window.Close(); };

					Button next = InstallerTheme.PrimaryButton(L.Get("Btn_Next"), 100);
					// Leads to the EULA page as the next step.
					next.Click += delegate { Window.NavigateTo(new EulaPage(Window, Ba)); };
					return new UIElement[] { cancel, next };
				}
			}
		}
	}
}
