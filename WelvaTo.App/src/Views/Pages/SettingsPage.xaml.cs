/*
 * Builds a six-tab settings editor entirely in code, fills its controls from the settings on disk,
 * tracks unsaved edits and writes everything back on save. The constructor builds the header, tab
 * rail and one shared content host, builds every tab panel once, loads the values and shows the
 * first tab; SwitchTab then only swaps prebuilt panels into that host, where bubbling handlers
 * mark SettingsDirtyState. Password boxes are mirrored in string copies with per-box touched
 * flags, and a suppression flag keeps programmatic refills from counting as edits, so Save_Click
 * writes only passwords the user changed. Save_Click reloads the file, overlays the controls with
 * fallbacks, clamps and a feedback-port check, persists, and then notifies the imaging page and
 * the main window. The test buttons build temporary configurations from the unsaved form values
 * without touching the saved file.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using WelvaTo.App.Helpers;
using WelvaTo.App.Services;
using WelvaTo.Core;
using WelvaTo.Core.AI;
using WelvaTo.Core.Diagnostics;
using WelvaTo.Core.Help;
using WelvaTo.Core.Notifications;
using WelvaTo.Core.EVBENOR;
using Serilog;

namespace WelvaTo.App.Views.Pages;

/// <summary>
/// Every control is a field created once and reused, so LoadSettings, Save_Click and the test
/// handlers read and write them directly, whichever tab panel is currently attached to the content
/// host.
/// </summary>
public class SettingsPage : Page
{
    // Tab contents (built once, swapped into the content panel)
    private StackPanel _tabContentGeneral, _tabContentImaging, _tabContentAI, _tabContentNotify, _tabContentProxy, _tabContentSecurity;
    /// <summary>
    /// Index 0–5 of the shown tab; UpdateTabStyles compares each rail button's position against it,
    /// so the rail order, the SwitchTab cases and the indices given to MakeTabButton must agree.
    /// </summary>
    private int _activeTab;
    /// <summary>
    /// Decides at build time whether BuildTabSecurity creates the EVBENOR store card at all, and at
    /// save time whether the store user and password are written; when false, the stored values
    /// pass through Save_Click unchanged.
    /// </summary>
    private bool _showEvbenorCreds;

    // Dirty tracking + password copies
    private bool _dirtyReady;
    /// <summary>
    /// While true, the PasswordChanged handlers ignore changes, so programmatic writes into the
    /// boxes neither update the copies nor set the touched flags. RestorePasswordFields sets it
    /// around its writes, and Unloaded sets it until the next restore clears it.
    /// </summary>
    private bool _suppressPwdDirty;
    /// <summary>
    /// Set by a real user edit in the matching box and cleared after construction and after each
    /// save; Save_Click writes a password into the settings only when its flag is set, otherwise
    /// the value reloaded from disk is kept.
    /// </summary>
    private bool _pwdImagingTouched, _pwdEvbenorStoreTouched, _pwdSmtpTouched, _pwdProxyTouched;

    /// <summary>
    /// Snapshot read from disk when the page is constructed and used by LoadSettings; Save_Click
    /// replaces it with a fresh load before overlaying the controls, and TestSMTP_Click takes its
    /// language from whichever snapshot is current.
    /// </summary>
    private AppSettings _settings = SettingsManager.Load();

    // Imaging
    private readonly TextBox _txtToolPath = new(), _txtNetworkSpeed = new();
    private readonly CheckBox _chkReplicaVerify = new(), _chkReboot = new();
    private readonly TextBox _txtRebootSec = new();
    private readonly TextBox _txtRebootReadinessSec = new();
    /// <summary>
    /// Konto für Stufe-2-EVBENOR-SOAP-Aufrufe.
    /// Leer = Prozess-Identität des Bootimage-Services.
    /// </summary>
    private readonly TextBox _txtImagingUser = new();
    /// <summary>
    /// Its text is mirrored in _pwImaging, which is what gets written back into the box whenever
    /// the tab panels are swapped or the page is loaded again.
    /// </summary>
    private readonly PasswordBox _pwdImaging = new();
    private readonly TextBox _txtEvbenorStoreUser = new();
    private readonly PasswordBox _pwdEvbenorStore = new();
    private readonly CheckBox _chkDisableMachinePassword = new();
    private readonly CheckBox _chkDisableFairShare = new();
    private readonly CheckBox _chkSanPolicyOnline = new();
    private readonly CheckBox _chkParallelLoadWarning = new();
    private readonly CheckBox _chkForceLogoff = new();
    private readonly TextBox _txtSealingScript = new(), _txtPostSealingScript = new(), _txtScriptTimeout = new();
    private readonly CheckBox _chkHygieneDns = new(), _chkHygieneDhcp = new();
    private readonly CheckBox _chkFixSecureBoot = new();
    private readonly CheckBox _chkSetWriteCache = new();
    /// <summary>
    /// Entry 0 stands for asynchronous I/O and entry 1 for the other cache type; LoadSettings and
    /// Save_Click both depend on that order.
    /// </summary>
    private readonly System.Windows.Controls.ComboBox _cmbWriteCache = new();
    private readonly TextBox _txtWriteCacheSize = new();
    private readonly TextBox _txtFeedbackPort = new();

    // AI
    private readonly System.Windows.Controls.ComboBox _cmbAIProvider = new();
    private readonly TextBox _txtAPIKey = new(), _txtBaseUrl = new(), _txtModel = new();
    private readonly CheckBox _chkWebSearch = new();
    /// <summary>
    /// The label and the base URL box are shown or collapsed together by UpdateAIProviderUI, which
    /// is why the box is added through MakeField without a label of its own.
    /// </summary>
    private readonly Label _lblBaseUrl = new();
    /// <summary>
    /// Shows the trimmed key length, refreshed on every text change of the key box; it is empty
    /// while the key is empty.
    /// </summary>
    private readonly TextBlock _lblApiKeyLen = new(), _lblProviderInfo = new();

    // Notifications
    private readonly CheckBox _chkEmail = new(), _chkTeams = new(), _chkSlack = new();
    private readonly TextBox _txtSMTPHost = new(), _txtSMTPUser = new();
    private readonly PasswordBox _pwdSMTP = new();
    private readonly TextBox _txtSMTPPort = new();
    private readonly CheckBox _chkSMTPSsl = new();
    private readonly TextBox _txtEmailTo = new(), _txtEmailFrom = new();
    /// <summary>
    /// Entry order must match the EmailFormat enum, because LoadSettings, Save_Click and
    /// TestSMTP_Click convert between the two by casting the index.
    /// </summary>
    private readonly System.Windows.Controls.ComboBox _cmbEmailFormat = new();
    private readonly TextBox _txtTeamsWebhook = new(), _txtSlackWebhook = new();

    // Proxy
    private readonly System.Windows.Controls.ComboBox _cmbProxyMode = new();
    private readonly TextBox _txtProxyUrl = new(), _txtProxyBypass = new();
    /// <summary>
    /// Entry order must match the ProxyAuthMode enum for the same reason; UpdateProxyFieldsEnabled
    /// also reads the index directly.
    /// </summary>
    private readonly System.Windows.Controls.ComboBox _cmbProxyAuth = new();
    private readonly TextBox _txtProxyUser = new();
    private readonly PasswordBox _pwdProxyPass = new();
    /// <summary>
    /// Written only by ProxyTest_Click; the save status line above the tabs is a different element.
    /// </summary>
    private readonly TextBlock _txtProxyTestResult = new();

    // General
    private readonly CheckBox _chkCacheEnabled = new();
    private readonly CheckBox _chkUseIcmp = new();
    private readonly CheckBox _chkShowWelcome = new();
    private readonly CheckBox _chkNewsUpdates = new();

    // Language
    private readonly System.Windows.Controls.ComboBox _cmbLanguage = new();

    // Save
    private readonly TextBlock _txtSaveResult = new();

    // Layout
    private readonly StackPanel _contentPanel = new();
    /// <summary>
    /// First assigned empty buttons, then replaced in BuildUI by MakeTabButton results;
    /// UpdateTabStyles lists these fields in rail order.
    /// </summary>
    private Button _tabGeneral = new(), _tabImaging = new(), _tabAI = new(), _tabNotify = new(), _tabProxy = new(), _tabSecurity = new();

    // Security
    private readonly System.Windows.Controls.ComboBox _cmbSmbFirewall = new();

    // Credential copies (source of truth for the password boxes)
    private string _pwImaging = "", _pwEvbenorStore = "", _pwSmtp = "", _pwProxy = "";

    /// <summary>
    /// BuildUI runs first because it creates the tab buttons and wires the dirty handlers on the
    /// content host; the tab builders then fill their panels, and LoadSettings runs only after
    /// every control exists and every combo has its items, so SelectedIndex assignments land on
    /// real entries.
    /// </summary>
    public SettingsPage()
    {
        Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["BackgroundBrush"];
        Content = BuildUI();
        // Decide whether the EVBENOR store logon credentials are shown —
        // reveal them if enabled or already configured.
        var ss = SettingsManager.Load();
        // This flag must be set before BuildTabSecurity, which reads it to decide whether the
        // store card is built; LoadSettings recomputes it later with the same rule.
        _showEvbenorCreds = ss.ShowEvbenorServerCredentials || !string.IsNullOrEmpty(ss.EvbenorStoreUser);
        // Each tab panel is built exactly once here and kept in its field; switching tabs only
        // detaches and attaches these panels, so typed values survive tab changes.
        _tabContentGeneral   = BuildTabGeneral();
        _tabContentImaging   = BuildTabImaging();
        _tabContentAI        = BuildTabAI();
        _tabContentNotify    = BuildTabNotify();
        _tabContentProxy     = BuildTabProxy();
        _tabContentSecurity  = BuildTabSecurity();
        // Runs while _dirtyReady is still false, so the change events its assignments raise do not
        // mark Settings dirty.
        LoadSettings();
        // Active tab is UI-only state and deliberately NOT persisted: Settings always
        // opens on the first (General) tab.
        SwitchTab(0);
        // Creds were just loaded (LoadSettings) — mark this a clean baseline.
        SettingsDirtyState.IsDirty = false;
        // From here on, any edit under the content host sets SettingsDirtyState.IsDirty.
        _dirtyReady = true;
        // Loading non-empty passwords raised PasswordChanged with the suppression flag off, which
        // IsUserPasswordEdit counts as a user edit and so set the touched flags; clearing them
        // here keeps an untouched save from treating those loads as edits.
        _pwdImagingTouched = _pwdEvbenorStoreTouched = _pwdSmtpTouched = _pwdProxyTouched = false;
        // Repopulation after the visual tree is up.
        Loaded += (_, _) => RestorePasswordFields();
        // Stop the repopulation path from re-dirtying while this page is torn down.
        Unloaded += (_, _) => _suppressPwdDirty = true;
    }

    /// <summary>Write the credential copies back into the password boxes
    ///        (flag-gated so the repopulation never marks Settings dirty).</summary>
    private void RestorePasswordFields()
    {
        // Setting the flag first makes each PasswordChanged handler skip, so the copies are not
        // rewritten and the touched flags stay as they are; clearing it after the four writes lets
        // later typing be tracked again.
        _suppressPwdDirty = true;
        _pwdImaging.Password    = _pwImaging;
        _pwdEvbenorStore.Password   = _pwEvbenorStore;
        _pwdSMTP.Password       = _pwSmtp;
        _pwdProxyPass.Password  = _pwProxy;
        _suppressPwdDirty       = false;
    }

    // --- UI ---

    /// <summary>Mark the Settings store dirty on any edit under the settings content
    ///        (TextChanged / SelectionChanged / check toggle).</summary>
    private void WireDirtyTracking()
    {
        // Passing true for handledEventsToo lets this handler see TextChanged even after an inner
        // control has marked it handled. Registering on the content host covers whichever tab
        // panel is attached; controls on detached tabs are outside the tree, so their changes
        // never reach it.
        _contentPanel.AddHandler(TextBoxBase.TextChangedEvent,
            new TextChangedEventHandler((_, _) => MarkSettingsDirty()), true);
        // Combo selection changes bubble here as well, including SelectedIndex assignments made in
        // code once _dirtyReady is set.
        _contentPanel.AddHandler(Selector.SelectionChangedEvent,
            new SelectionChangedEventHandler((_, _) => MarkSettingsDirty()), true);
        RoutedEventHandler toggleChanged = (_, e) =>
        {
            // Only CheckBox and RadioButton sources count; Checked or Unchecked raised by any
            // other ToggleButton-derived element under the host is ignored.
            if (e.OriginalSource is CheckBox or RadioButton) MarkSettingsDirty();
        };
        _contentPanel.AddHandler(ToggleButton.CheckedEvent,   toggleChanged, true);
        _contentPanel.AddHandler(ToggleButton.UncheckedEvent, toggleChanged, true);

        // Password fields are NOT TextBoxes, so the TextBoxBase
        // + SelectionChanged + toggle bubbling misses them. The credential
        // copy is gated by _suppressPwdDirty so repopulation never marks dirty;
        // a real edit also flags the individual field as user-touched.
        _pwdImaging.PasswordChanged += (s, _) =>
        { var b = (PasswordBox)s; if (IsUserPasswordEdit(b, _suppressPwdDirty)) { _pwImaging  = b.Password; _pwdImagingTouched  = true; MarkSettingsDirty(); } };
        // Each handler casts the sender back to its box and, only on a user edit, copies the new
        // text, flags that box as touched and marks Settings dirty; the four handlers differ only
        // in which copy and flag they update.
        _pwdEvbenorStore.PasswordChanged += (s, _) =>
        { var b = (PasswordBox)s; if (IsUserPasswordEdit(b, _suppressPwdDirty)) { _pwEvbenorStore = b.Password; _pwdEvbenorStoreTouched = true; MarkSettingsDirty(); } };
        _pwdSMTP.PasswordChanged += (s, _) =>
        { var b = (PasswordBox)s; if (IsUserPasswordEdit(b, _suppressPwdDirty)) { _pwSmtp     = b.Password; _pwdSmtpTouched     = true; MarkSettingsDirty(); } };
        _pwdProxyPass.PasswordChanged += (s, _) =>
        { var b = (PasswordBox)s; if (IsUserPasswordEdit(b, _suppressPwdDirty)) { _pwProxy    = b.Password; _pwdProxyTouched    = true; MarkSettingsDirty(); } };
    }

    /// <summary>Flag-guarded so load/repopulation never marks dirty.</summary>
    private void MarkSettingsDirty() { if (_dirtyReady) SettingsDirtyState.IsDirty = true; }

    /// <summary>
    /// Returns a two-row grid: an auto-height header with the title on the left and the save button
    /// plus status text on the right, and a star-sized body with the fixed-width tab rail and the
    /// scrolling content host. The tab panels are not added here; SwitchTab places them in the
    /// host.
    /// </summary>
    private UIElement BuildUI()
    {
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var hdr = new Grid { Margin = new Thickness(32, 24, 24, 14) };
        hdr.ColumnDefinitions.Add(new ColumnDefinition());
        hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var hs = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var hsTitle = new TextBlock { FontSize = 26, FontWeight = FontWeights.Bold };
        Helpers.TwoTone.ApplyHeading(hsTitle, "PageHead_Settings");
        hs.Children.Add(hsTitle);
        hs.Children.Add(new TextBlock { Text = L.Get("Settings_Subtitle"), FontSize = 12, Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"], Margin = new Thickness(0, 4, 0, 0) });
        Grid.SetColumn(hs, 0);
        hdr.Children.Add(hs);

        var sp = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        // Save: primary colour + a drawn check mark next to the label.
        var saveBtn = new Button
        {
            Style = (Style)System.Windows.Application.Current.Resources["ButtonPrimary"],
            Padding = new Thickness(18, 9, 18, 9),
            Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["PrimaryBrush"],
            Foreground = Brushes.Black,
            FontWeight = FontWeights.SemiBold, FontSize = 13, BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Right
        };
        // ✓  <label>  — the check mark is a vector path (no icon font).
        var saveBtnBody = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // Geometry.Parse reads the path mini-language, and Stretch.Uniform scales the stroke into
        // the 13 by 10 box so the check mark keeps its proportions next to the label.
        saveBtnBody.Children.Add(new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M 1,5 L 5,9 L 12,1"),
            Stroke = Brushes.Black,
            StrokeThickness = 2.4,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Width = 13,
            Height = 10,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        });
        saveBtnBody.Children.Add(new TextBlock { Text = L.Get("Settings_Btn_Save"), VerticalAlignment = VerticalAlignment.Center });
        saveBtn.Content = saveBtnBody;
        // SaveNow calls the same handler, so saving from code and clicking behave identically.
        saveBtn.Click += Save_Click;
        sp.Children.Add(saveBtn);
        // Shared status line: save results, feedback-port rebind outcomes and the AI and SMTP test
        // results all write here, and whichever writes last is what the user sees.
        _txtSaveResult.FontSize = 11;
        _txtSaveResult.Foreground = Brushes.LightGreen;
        _txtSaveResult.Margin = new Thickness(0, 6, 0, 0);
        _txtSaveResult.TextWrapping = TextWrapping.Wrap;
        _txtSaveResult.HorizontalAlignment = HorizontalAlignment.Right;
        _txtSaveResult.TextAlignment = TextAlignment.Right;
        // A capped width with wrapping keeps long error texts from widening the auto-sized header
        // column.
        _txtSaveResult.MaxWidth = 260;
        sp.Children.Add(_txtSaveResult);
        Grid.SetColumn(sp, 1);

        hdr.Children.Add(sp);
        Grid.SetRow(hdr, 0);
        root.Children.Add(hdr);

        // Body: vertical tab rail | content.
        var body = new Grid();
        // A fixed 224-pixel rail column and a star column that takes the remaining width for the
        // content.
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(224) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        _tabGeneral  = MakeTabButton(L.Get("Settings_Tab_General"),  L.Get("Settings_Tab_General_Sub"),  0);
        _tabImaging  = MakeTabButton(L.Get("Settings_Tab_Imaging"),  L.Get("Settings_Tab_Imaging_Sub"),  1);
        _tabAI       = MakeTabButton(L.Get("Settings_Tab_AI"),       L.Get("Settings_Tab_AI_Sub"),       2);
        _tabNotify   = MakeTabButton(L.Get("Settings_Tab_Notifications"), L.Get("Settings_Tab_Notifications_Sub"), 3);
        _tabProxy    = MakeTabButton(L.Get("Settings_Tab_Proxy"),    L.Get("Settings_Tab_Proxy_Sub"),    4);
        _tabSecurity = MakeTabButton(L.Get("Settings_Tab_Security"), L.Get("Settings_Tab_Security_Sub"), 5);

        var sidebar = new StackPanel();
        sidebar.Children.Add(_tabGeneral);
        sidebar.Children.Add(_tabImaging);
        sidebar.Children.Add(_tabAI);
        sidebar.Children.Add(_tabNotify);
        sidebar.Children.Add(_tabProxy);
        sidebar.Children.Add(_tabSecurity);
        var sidebarBorder = new Border
        {
            Background      = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SurfaceVariantBrush"],
            BorderBrush     = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["BorderBrush"],
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(12),
            Padding         = new Thickness(8, 10, 8, 10),
            Margin          = new Thickness(24, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Child = sidebar
        };
        Grid.SetColumn(sidebarBorder, 0);
        body.Children.Add(sidebarBorder);

        // CanContentScroll false makes the viewer scroll by pixels instead of by child, and the
        // disabled horizontal bar constrains the content to the viewport width so long text blocks
        // wrap instead of overflowing.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility   = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            CanContentScroll              = false,
            Content                       = _contentPanel,
        };
        _contentPanel.Margin            = new Thickness(32, 24, 32, 32);
        // Caps the content host at 920 pixels on wide windows; the cards inside are capped
        // separately by MakeCard.
        _contentPanel.MaxWidth          = 920;
        _contentPanel.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        // Called once, right after the content host is set up; the handlers stay attached for the
        // page's lifetime and serve every tab panel swapped in later.
        WireDirtyTracking();
        Grid.SetColumn(scroll, 1);
        body.Children.Add(scroll);

        Grid.SetRow(body, 1);
        root.Children.Add(body);
        return root;
    }

    /// <summary>
    /// Records the index, restyles the rail, then replaces the content host's single child with the
    /// prebuilt panel for that index; an index outside 0–5 leaves the host empty.
    /// </summary>
    private void SwitchTab(int tab)
    {
        _activeTab = tab;
        UpdateTabStyles();
        // Clearing detaches the previous tab panel; its controls keep their values because they
        // are fields, only their place in the tree changes.
        _contentPanel.Children.Clear();
        var panel = tab switch
        {
            0 => _tabContentGeneral,
            1 => _tabContentImaging,
            2 => _tabContentAI,
            3 => _tabContentNotify,
            4 => _tabContentProxy,
            5 => _tabContentSecurity,
            _ => null
        };
        if (panel is not null) _contentPanel.Children.Add(panel);
        // The tree was just rebuilt — push the credential copies back in now
        // (still gated, so this repopulation doesn't mark Settings dirty).
        RestorePasswordFields();
    }

    /// <summary>Open the Settings page directly on a specific tab (used by the
    ///        per-field help dialog's "open this page" button).</summary>
    public void SelectTab(WelvaTo.Core.Help.SettingsTab tab)
    {
        // Maps the help enum onto the rail indices used by SwitchTab; General and any value not
        // listed fall through to 0. Example: SettingsTab.Proxy gives 4, the fifth rail button.
        int idx = tab switch
        {
            WelvaTo.Core.Help.SettingsTab.VDiskImaging  => 1,
            WelvaTo.Core.Help.SettingsTab.AI            => 2,
            WelvaTo.Core.Help.SettingsTab.Notifications => 3,
            WelvaTo.Core.Help.SettingsTab.Proxy         => 4,
            WelvaTo.Core.Help.SettingsTab.Security      => 5,
            _ /* General */ => 0,
        };
        SwitchTab(idx);
    }

    /// <summary>
    /// Walks the six rail buttons in rail order and styles the one whose position equals _activeTab
    /// as selected, with a tinted background, accent text and a 3-pixel accent bar on the left
    /// edge; the others get a transparent background, muted text and no border.
    /// </summary>
    private void UpdateTabStyles()
    {
        var tabs = new[] { _tabGeneral, _tabImaging, _tabAI, _tabNotify, _tabProxy, _tabSecurity };
        for (int i = 0; i < tabs.Length; i++)
        {
            bool active = i == _activeTab;
            tabs[i].Background  = active ? new SolidColorBrush(Color.FromArgb(0x25, 0xF5, 0xA6, 0x23)) : Brushes.Transparent;
            tabs[i].Foreground  = active ? (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["PrimaryBrush"] : (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"];
            tabs[i].BorderThickness = active ? new Thickness(3, 0, 0, 0) : new Thickness(0);
            tabs[i].BorderBrush     = active ? (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["PrimaryBrush"] : Brushes.Transparent;
        }
    }

    /// <summary>
    /// Builds a rail entry with a bold label and a smaller, faded subtitle, both trimmed with an
    /// ellipsis instead of wrapping, so each stays on one line within the 224-pixel rail.
    /// </summary>
    private Button MakeTabButton(string label, string subtitle, int tabIndex)
    {
        var content = new StackPanel { Margin = new Thickness(12, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis });
        content.Children.Add(new TextBlock { Text = subtitle, FontSize = 10, Opacity = .7, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0) });
        var btn = new Button
        {
            Content = content,
            Style   = (Style)System.Windows.Application.Current.Resources["SettingsTabButton"],
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment   = VerticalAlignment.Center,
            Padding         = new Thickness(8, 14, 4, 14),
            BorderThickness = new Thickness(0),
            Background      = Brushes.Transparent,
            Cursor          = System.Windows.Input.Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight       = 60
        };
        // The lambda captures tabIndex, so each button switches to the index it was created with;
        // the numbers passed in BuildUI must match the cases in SwitchTab.
        btn.Click += (_, _) => SwitchTab(tabIndex);
        return btn;
    }

    // --- Tab builders ---

    private StackPanel BuildTabImaging()
    {
        // Builds the imaging tab as a stack of cards: imaging switches and the feedback port,
        // sealing scripts, script timeout, sealing hygiene, secure boot and EVBENOR import cache
        // options. Only layout is set here; values arrive from LoadSettings.
        var page = new StackPanel();
        page.Children.Add(MakePageTitle(L.Get("Settings_Tab_Imaging")));
        page.Children.Add(new Border { Height = 16 });

        var panel = new StackPanel();
        panel.Children.Add(MakeSectionTitle("Imaging"));
        // The placeholder strings given to these numeric fields match the fallbacks Save_Click
        // uses for unparsable input (10, 120, 600, 90, 4096); the feedback port is the exception,
        // since an invalid port falls back to the stored port.
        panel.Children.Add(MakeField(L.Get("Settings_Imaging_Network_Label"), _txtNetworkSpeed, "10"));

        _chkReplicaVerify.Content = L.Get("Settings_Imaging_ReplicaVerify_Label");
        _chkReplicaVerify.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["OnSurfaceBrush"];
        _chkReplicaVerify.Margin = new Thickness(0, 4, 0, 2);
        panel.Children.Add(_chkReplicaVerify);
        panel.Children.Add(new TextBlock { Text = L.Get("Settings_Imaging_ReplicaVerify_Desc"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"], Margin = new Thickness(0, 0, 0, 8) });

        _chkReboot.Content = L.Get("Settings_Imaging_Reboot_Label");
        _chkReboot.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["OnSurfaceBrush"];
        _chkReboot.Margin = new Thickness(0, 4, 0, 4);
        panel.Children.Add(_chkReboot);
        panel.Children.Add(MakeField(L.Get("Settings_Imaging_RebootWait_Label"), _txtRebootSec, "120"));
        panel.Children.Add(new TextBlock { Text = L.Get("Settings_Imaging_RebootTimeSec_Desc"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"], Margin = new Thickness(0, 0, 0, 8) });

        panel.Children.Add(MakeField(L.Get("Settings_Imaging_RebootReadinessSec_Label"), _txtRebootReadinessSec, "600"));
        panel.Children.Add(new TextBlock { Text = L.Get("Settings_Imaging_RebootReadinessSec_Desc"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"], Margin = new Thickness(0, 0, 0, 12) });

        // Disable machine password auto-change.
        _chkDisableMachinePassword.Content = L.Get("Settings_Imaging_DisablePw_Label");
        _chkDisableMachinePassword.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["OnSurfaceBrush"];
        _chkDisableMachinePassword.Margin = new Thickness(0, 8, 0, 2);
        _chkDisableMachinePassword.ToolTip = L.Get("Settings_Imaging_DisablePw_Tooltip");
        panel.Children.Add(_chkDisableMachinePassword);
        panel.Children.Add(new TextBlock { Text = L.Get("Settings_Imaging_DisablePw_Desc"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"], Margin = new Thickness(22, 0, 0, 12) });

        // Disable RDS fair share.
        _chkDisableFairShare.Content = L.Get("Settings_Imaging_FairShare_Label");
        _chkDisableFairShare.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["OnSurfaceBrush"];
        _chkDisableFairShare.Margin = new Thickness(0, 8, 0, 2);
        _chkDisableFairShare.ToolTip = L.Get("Settings_Imaging_FairShare_Tooltip");
        panel.Children.Add(_chkDisableFairShare);
        panel.Children.Add(new TextBlock { Text = L.Get("Settings_Imaging_FairShare_Desc"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"], Margin = new Thickness(22, 0, 0, 12) });

        // SAN policy: bring all disks online.
        _chkSanPolicyOnline.Content = L.Get("Settings_Imaging_SanPolicy_Label");
        _chkSanPolicyOnline.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["OnSurfaceBrush"];
        _chkSanPolicyOnline.Margin = new Thickness(0, 8, 0, 2);
        _chkSanPolicyOnline.ToolTip = L.Get("Settings_Imaging_SanPolicy_Tooltip");
        panel.Children.Add(_chkSanPolicyOnline);
        panel.Children.Add(new TextBlock { Text = L.Get("Settings_Imaging_SanPolicy_Desc"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"], Margin = new Thickness(22, 0, 0, 12) });

        // Parallel-load warning.
        _chkParallelLoadWarning.Content = L.Get("Settings_Imaging_LoadWarn_Label");
        _chkParallelLoadWarning.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["OnSurfaceBrush"];
        _chkParallelLoadWarning.Margin = new Thickness(0, 8, 0, 2);
        _chkParallelLoadWarning.ToolTip = L.Get("Settings_Imaging_LoadWarn_Tooltip");
        panel.Children.Add(_chkParallelLoadWarning);
        panel.Children.Add(new TextBlock { Text = L.Get("Settings_Imaging_LoadWarn_Desc"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"], Margin = new Thickness(22, 0, 0, 12) });

        // Force-logoff sessions (policy).
        _chkForceLogoff.Content = L.Get("Settings_Imaging_ForceLogoff_Label");
        _chkForceLogoff.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["OnSurfaceBrush"];
        _chkForceLogoff.Margin = new Thickness(0, 0, 0, 2);
        panel.Children.Add(_chkForceLogoff);
        panel.Children.Add(new TextBlock { Text = L.Get("Settings_Imaging_ForceLogoff_Desc"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"], Margin = new Thickness(22, 0, 0, 12) });

        panel.Children.Add(new Border { Height = 1, Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["BorderBrush"], Margin = new Thickness(0, 0, 0, 12) });
        // The port typed here is checked only in Save_Click, against the range 1–65535 and
        // PortGuard's reserved list; a rejected value is replaced in this box by the stored port.
        panel.Children.Add(MakeField("TCP Feedback Port", _txtFeedbackPort, "8745"));
        panel.Children.Add(new TextBlock { Text = L.Get("Settings_Imaging_FeedbackPort_Help"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"], Margin = new Thickness(0, 0, 0, 12) });
        page.Children.Add(MakeCard(panel));
        page.Children.Add(new Border { Height = 16 });

        // Separate card: sealing script + post-sealing script
        var scriptPanel = new StackPanel();
        scriptPanel.Children.Add(MakeSectionTitle(L.Get("Settings_Imaging_SealScript_Title")));
        scriptPanel.Children.Add(MakeField(L.Get("Settings_Imaging_SealScript_Label"), _txtSealingScript, @"C:\EVBENOR\seal.ps1"));
        scriptPanel.Children.Add(new Border { Height = 12 });
        scriptPanel.Children.Add(MakeSectionTitle(L.Get("Settings_Imaging_PostSealScript_Title")));
        scriptPanel.Children.Add(MakeField(L.Get("Settings_Imaging_PostSealScript_Label"), _txtPostSealingScript, @"C:\EVBENOR\unseal.ps1"));
        scriptPanel.Children.Add(new TextBlock { Text = L.Get("Settings_Imaging_Scripts_Warn"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["PrimaryBrush"], Margin = new Thickness(0, 8, 0, 4) });
        page.Children.Add(MakeCard(scriptPanel));
        page.Children.Add(new Border { Height = 16 });

        var timeoutPanel = new StackPanel();
        timeoutPanel.Children.Add(MakeSectionTitle(L.Get("Settings_Imaging_Timeout_Title")));
        // Save_Click raises values below 10 to 10, and unparsable text saves 90.
        timeoutPanel.Children.Add(MakeField(L.Get("Settings_Imaging_Timeout_Label"), _txtScriptTimeout, "90"));
        timeoutPanel.Children.Add(new TextBlock { Text = L.Get("Settings_Imaging_Timeout_Desc"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"], Margin = new Thickness(0, 4, 0, 4) });
        page.Children.Add(MakeCard(timeoutPanel));
        page.Children.Add(new Border { Height = 16 });

        var hygienePanel = new StackPanel();
        hygienePanel.Children.Add(MakeSectionTitle(L.Get("Settings_Hygiene_Title")));
        _chkHygieneDns.Content = L.Get("Settings_Hygiene_Dns_Label");
        _chkHygieneDns.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["OnSurfaceBrush"];
        _chkHygieneDns.Margin = new Thickness(0, 4, 0, 2);
        _chkHygieneDns.ToolTip = L.Get("Settings_Hygiene_Dns_Tooltip");
        hygienePanel.Children.Add(_chkHygieneDns);
        hygienePanel.Children.Add(new TextBlock { Text = L.Get("Settings_Hygiene_Dns_Desc"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"], Margin = new Thickness(22, 0, 0, 12) });
        _chkHygieneDhcp.Content = L.Get("Settings_Hygiene_Dhcp_Label");
        _chkHygieneDhcp.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["OnSurfaceBrush"];
        _chkHygieneDhcp.Margin = new Thickness(0, 4, 0, 2);
        _chkHygieneDhcp.ToolTip = L.Get("Settings_Hygiene_Dhcp_Tooltip");
        hygienePanel.Children.Add(_chkHygieneDhcp);
        hygienePanel.Children.Add(new TextBlock { Text = L.Get("Settings_Hygiene_Dhcp_Desc"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"], Margin = new Thickness(22, 0, 0, 4) });
        page.Children.Add(MakeCard(hygienePanel));
        page.Children.Add(new Border { Height = 16 });

        var secureBootPanel = new StackPanel();
        secureBootPanel.Children.Add(MakeSectionTitle(L.Get("Settings_SecureBoot_Title")));
        _chkFixSecureBoot.Content = L.Get("Settings_SecureBoot_Fix_Label");
        _chkFixSecureBoot.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["OnSurfaceBrush"];
        _chkFixSecureBoot.Margin = new Thickness(0, 4, 0, 2);
        _chkFixSecureBoot.ToolTip = L.Get("Settings_SecureBoot_Fix_Tooltip");
        secureBootPanel.Children.Add(_chkFixSecureBoot);
        secureBootPanel.Children.Add(new TextBlock { Text = L.Get("Settings_SecureBoot_Fix_Desc"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"], Margin = new Thickness(22, 0, 0, 4) });
        page.Children.Add(MakeCard(secureBootPanel));
        page.Children.Add(new Border { Height = 16 });

        var evbenorPanel = new StackPanel();
        evbenorPanel.Children.Add(MakeSectionTitle("EVBENOR Import"));
        _chkSetWriteCache.Content = L.Get("Settings_Imaging_SetWriteCache_Label");
        _chkSetWriteCache.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["OnSurfaceBrush"];
        _chkSetWriteCache.Margin = new Thickness(0, 4, 0, 8);
        // These two handlers keep the cache-type combo enabled only while the box is checked.
        // LoadSettings also sets IsEnabled directly, because loading a stored false onto an
        // already unchecked box raises no Unchecked event.
        _chkSetWriteCache.Checked   += (_, _) => _cmbWriteCache.IsEnabled = true;
        _chkSetWriteCache.Unchecked += (_, _) => _cmbWriteCache.IsEnabled = false;
        evbenorPanel.Children.Add(_chkSetWriteCache);
        evbenorPanel.Children.Add(MakeLabel(L.Get("Settings_Imaging_CacheType_Label")));
        // The Items.Count guard keeps entries and handlers from being added twice if a builder
        // runs again; the other combos built with the same guard follow this pattern.
        if (_cmbWriteCache.Items.Count == 0)
        {
            _cmbWriteCache.Items.Add(L.Get("Settings_Imaging_CacheType_Opt1"));
            _cmbWriteCache.Items.Add(L.Get("Settings_Imaging_CacheType_Opt2"));
        }
        _cmbWriteCache.Margin = new Thickness(0, 4, 0, 4);
        StyleComboBox(_cmbWriteCache);
        evbenorPanel.Children.Add(_cmbWriteCache);
        evbenorPanel.Children.Add(new TextBlock { Text = L.Get("Settings_Imaging_CacheType_Desc"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"], Margin = new Thickness(0, 0, 0, 12) });
        // Save_Click raises values below 1024 to 1024 and falls back to 4096 when the text does
        // not parse; for example 512 is saved as 1024.
        evbenorPanel.Children.Add(MakeField(L.Get("Settings_Imaging_CacheSize_Label"), _txtWriteCacheSize, "4096"));
        evbenorPanel.Children.Add(new TextBlock { Text = L.Get("Settings_Imaging_CacheSize_Desc"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"], Margin = new Thickness(0, 0, 0, 4) });
        page.Children.Add(MakeCard(evbenorPanel));

        return page;
    }

    /// <summary>
    /// Builds the General tab: the language choice first, then the performance switches and the
    /// welcome-dialog switch, then a button that reopens the first-run wizard.
    /// </summary>
    private StackPanel BuildTabGeneral()
    {
        var page = new StackPanel();
        page.Children.Add(MakePageTitle(L.Get("Settings_General_Title")));
        page.Children.Add(new Border { Height = 16 });

        // Language card comes FIRST.
        var langPanel = new StackPanel();
        langPanel.Children.Add(MakeSectionTitle(L.Get("Settings_General_Language_Title")));
        langPanel.Children.Add(MakeLabel(L.Get("Settings_General_Language_Label")));
        // Two fixed display names; LoadSettings selects index 1 only for the stored code "en" and
        // index 0 for anything else, and Save_Click maps index 1 back to "en" and everything else
        // to "de".
        if (_cmbLanguage.Items.Count == 0)
        {
            _cmbLanguage.Items.Add("Deutsch");
            _cmbLanguage.Items.Add("English");
        }
        _cmbLanguage.Margin = new Thickness(0, 4, 0, 4);
        StyleComboBox(_cmbLanguage);
        langPanel.Children.Add(_cmbLanguage);
        langPanel.Children.Add(new TextBlock { Text = L.Get("Settings_General_Language_Hint"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"], Margin = new Thickness(0, 4, 0, 4) });
        page.Children.Add(MakeCard(langPanel));
        page.Children.Add(new Border { Height = 16 });

        // Performance — query caching
        var perfPanel = new StackPanel();
        perfPanel.Children.Add(MakeSectionTitle(L.Get("Settings_General_Perf_Title")));
        _chkCacheEnabled.Content = L.Get("Settings_General_Cache_Label");
        _chkCacheEnabled.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["OnSurfaceBrush"];
        _chkCacheEnabled.Margin = new Thickness(0, 8, 0, 4);
        _chkCacheEnabled.ToolTip = L.Get("Settings_General_Cache_Tooltip");
        perfPanel.Children.Add(_chkCacheEnabled);
        perfPanel.Children.Add(new TextBlock { Text = L.Get("Settings_General_Cache_Desc"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"], Margin = new Thickness(24, 0, 0, 12) });
        _chkUseIcmp.Content = L.Get("Settings_General_Icmp_Label");
        _chkUseIcmp.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["OnSurfaceBrush"];
        _chkUseIcmp.Margin = new Thickness(0, 0, 0, 4);
        _chkUseIcmp.ToolTip = L.Get("Settings_General_Icmp_Tooltip");
        perfPanel.Children.Add(_chkUseIcmp);
        perfPanel.Children.Add(new TextBlock { Text = L.Get("Settings_General_Icmp_Desc"), FontSize = 11, Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"], Margin = new Thickness(24, 0, 0, 12), TextWrapping = TextWrapping.Wrap });
        _chkShowWelcome.Content = L.Get("Settings_General_Welcome_Label");
        _chkShowWelcome.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["OnSurfaceBrush"];
        _chkShowWelcome.Margin = new Thickness(0, 0, 0, 4);
        perfPanel.Children.Add(_chkShowWelcome);
        page.Children.Add(MakeCard(perfPanel));
        page.Children.Add(new Border { Height = 16 });

        // First-run wizard re-trigger button — opens the wizard as a modal dialog.
        var wizardBtn = new Button
        {
            Content = L.Get("Settings_General_Wizard_Btn"),
            Padding = new Thickness(16, 8, 16, 8),
            Height = 36,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Brushes.Transparent,
            Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"],
            BorderBrush = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["BorderBrush"],
            BorderThickness = new Thickness(1),
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        wizardBtn.Click += (_, _) =>
        {
            // ShowDialog blocks until the wizard closes. Because the wizard can change settings on
            // disk while this page stays open, Save_Click reloads from disk before overlaying the
            // controls rather than saving the snapshot taken at construction.
            new FirstRunWizard { Owner = Window.GetWindow(this) }.ShowDialog();
        };
        page.Children.Add(wizardBtn);

        return page;
    }

    /// <summary>
    /// Builds the AI tab: provider choice with an info line, API key box, endpoint URL shown only
    /// for some providers, model name, web-search switch and a connection test. UpdateAIProviderUI
    /// runs at the end so visibility matches the default selection before LoadSettings picks the
    /// stored provider.
    /// </summary>
    private StackPanel BuildTabAI()
    {
        var page = new StackPanel();
        page.Children.Add(MakePageTitle(L.Get("Settings_Tab_AI")));
        page.Children.Add(new Border { Height = 16 });

        var panel = new StackPanel();
        panel.Children.Add(MakeSectionTitle(L.Get("Settings_AI_Provider_Title")));

        panel.Children.Add(MakeLabel("Provider"));
        if (_cmbAIProvider.Items.Count == 0)
        {
            // Each entry carries its provider type in Tag; SelectedProviderType and
            // SetSelectedProvider read that Tag rather than the index, so entry texts can change
            // without affecting what is saved.
            _cmbAIProvider.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Anthropic Claude", Tag = AIProviderType.Anthropic });
            _cmbAIProvider.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "OpenAI",           Tag = AIProviderType.OpenAI });
            _cmbAIProvider.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = L.Get("Settings_AI_CustomEndpoint"), Tag = AIProviderType.Custom });
            _cmbAIProvider.SelectedIndex = 0;
            // Attached inside the guard so it is wired only once; it also fires when LoadSettings
            // selects the stored provider.
            _cmbAIProvider.SelectionChanged += (_, _) => UpdateAIProviderUI();
        }
        _cmbAIProvider.Margin = new Thickness(0, 4, 0, 12);
        StyleComboBox(_cmbAIProvider);
        panel.Children.Add(_cmbAIProvider);

        _lblProviderInfo.FontSize = 10;
        _lblProviderInfo.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"];
        _lblProviderInfo.Margin = new Thickness(0, -8, 0, 12);
        panel.Children.Add(_lblProviderInfo);

        panel.Children.Add(MakeLabel(L.Get("Settings_AI_ApiKey_Label")));

        // API key field — single-line TextBox that strips newlines on input
        // (clipboard pastes from email/webpage often carry trailing whitespace
        // or tab/CR characters that break Authorization headers).
        _txtAPIKey.FontFamily = new System.Windows.Media.FontFamily("Consolas");
        _txtAPIKey.FontSize = 11;
        _txtAPIKey.Padding = new Thickness(12, 8, 12, 8);
        _txtAPIKey.Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SurfaceVariantBrush"];
        _txtAPIKey.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["OnSurfaceBrush"];
        _txtAPIKey.BorderBrush = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["BorderBrush"];
        _txtAPIKey.BorderThickness = new Thickness(1);
        _txtAPIKey.TextWrapping = TextWrapping.NoWrap;
        _txtAPIKey.AcceptsReturn = false;
        _txtAPIKey.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
        _txtAPIKey.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        _txtAPIKey.Height = 36;
        _txtAPIKey.Margin = new Thickness(0, 4, 0, 4);
        // Caret in the accent colour so it stays clearly visible against the dark background.
        _txtAPIKey.CaretBrush = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["PrimaryBrush"];
        // Assigning Text inside this handler raises TextChanged again; that second pass finds no
        // line breaks and only refreshes the length label. Example: pasting "abcd" plus CR LF with
        // the caret at 6 leaves "abcd", the caret clamped to 4 and the label showing 4 with the
        // localized suffix.
        _txtAPIKey.TextChanged += (_, _) =>
        {
            // Strip any \r\n / \n / \r that snuck in via paste
            var raw = _txtAPIKey.Text;
            if (raw.Contains('\r') || raw.Contains('\n'))
            {
                var caret = _txtAPIKey.CaretIndex;
                // Trim runs only when a line break was found, so plain surrounding spaces stay in
                // the box; Save_Click and TestAI_Click trim the key when they read it.
                var clean = raw.Replace("\r\n", "").Replace("\r", "").Replace("\n", "").Trim();
                _txtAPIKey.Text = clean;
                _txtAPIKey.CaretIndex = Math.Min(caret, clean.Length);
            }
            var len = _txtAPIKey.Text.Trim().Length;
            _lblApiKeyLen.Text = len > 0 ? len + L.Get("Settings_Lbl_Chars") : "";
        };
        // Suppress Enter key — single line, no newlines possible
        _txtAPIKey.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Return || e.Key == System.Windows.Input.Key.Enter)
                e.Handled = true;
        };
        panel.Children.Add(_txtAPIKey);

        _lblApiKeyLen.FontSize = 10;
        _lblApiKeyLen.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"];
        _lblApiKeyLen.Margin = new Thickness(0, 0, 0, 12);
        panel.Children.Add(_lblApiKeyLen);

        _lblBaseUrl.Content = L.Get("Settings_AI_EndpointUrl");
        _lblBaseUrl.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"];
        _lblBaseUrl.FontSize = 11;
        _lblBaseUrl.Padding = new Thickness(0);
        panel.Children.Add(_lblBaseUrl);
        panel.Children.Add(MakeField(null, _txtBaseUrl, "http://localhost:11434"));

        panel.Children.Add(MakeLabel(L.Get("Settings_AI_Model_Label")));
        _txtModel.Padding = new Thickness(12, 8, 12, 8);
        _txtModel.Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SurfaceVariantBrush"];
        _txtModel.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["OnSurfaceBrush"];
        _txtModel.BorderBrush = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["BorderBrush"];
        _txtModel.BorderThickness = new Thickness(1);
        _txtModel.FontFamily = new System.Windows.Media.FontFamily("Consolas");
        _txtModel.FontSize = 11;
        _txtModel.Margin = new Thickness(0, 4, 0, 4);
        panel.Children.Add(_txtModel);
        panel.Children.Add(new TextBlock { Text = L.Get("Settings_AI_Model_Desc"), FontSize = 10, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"], Margin = new Thickness(0, 0, 0, 12) });

        // WebSearch checkbox
        _chkWebSearch.Content = L.Get("Settings_AI_WebSearch_Label");
        _chkWebSearch.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["OnSurfaceBrush"];
        _chkWebSearch.Margin = new Thickness(0, 0, 0, 4);
        panel.Children.Add(_chkWebSearch);
        panel.Children.Add(new TextBlock { Text = L.Get("Settings_AI_WebSearch_Desc"), FontSize = 10, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"], Margin = new Thickness(0, 0, 0, 12) });

        var testBtn = MakeButton(L.Get("Settings_Lbl_TestConn"), false);
        testBtn.Click += TestAI_Click;
        testBtn.Margin = new Thickness(0, 4, 0, 0);
        panel.Children.Add(testBtn);

        page.Children.Add(MakeCard(panel));
        UpdateAIProviderUI();
        return page;
    }

    /// <summary>
    /// Builds the Notifications tab: the news and update switch, SMTP settings with a test send,
    /// and two webhook channels, each with an enable switch and a URL.
    /// </summary>
    private StackPanel BuildTabNotify()
    {
        var page = new StackPanel();
        page.Children.Add(MakePageTitle(L.Get("Settings_Tab_Notifications")));
        page.Children.Add(new Border { Height = 16 });

        // News + update checks — at the top.
        var newsPanel = new StackPanel();
        newsPanel.Children.Add(MakeSectionTitle(L.Get("Settings_NewsUpdates_Title")));
        _chkNewsUpdates.Content = L.Get("Settings_NewsUpdates_Label");
        _chkNewsUpdates.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["OnSurfaceBrush"];
        _chkNewsUpdates.Margin = new Thickness(0, 8, 0, 4);
        newsPanel.Children.Add(_chkNewsUpdates);
        newsPanel.Children.Add(new TextBlock { Text = L.Get("Settings_NewsUpdates_Desc"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"], Margin = new Thickness(24, 0, 0, 4) });

        page.Children.Add(MakeCard(newsPanel));
        page.Children.Add(new Border { Height = 16 });

        var emailPanel = new StackPanel();
        emailPanel.Children.Add(MakeSectionTitle("E-Mail (SMTP)"));
        _chkEmail.Content = L.Get("Settings_Notify_Email_Enable");
        _chkEmail.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["OnSurfaceBrush"];
        _chkEmail.Margin = new Thickness(0, 0, 0, 12);
        emailPanel.Children.Add(_chkEmail);
        emailPanel.Children.Add(MakeField(L.Get("Settings_Notify_SmtpServer"), _txtSMTPHost, "mail.domain.com"));
        emailPanel.Children.Add(MakeField(L.Get("Settings_Notify_SmtpPort"), _txtSMTPPort, "587"));
        // Port change convenience: 25 → plain SMTP (toggle off), else → SSL (toggle on).
        _txtSMTPPort.TextChanged += (s, e) =>
        {
            // Only parsable port text changes the SSL box: 25 unchecks it, any other number such
            // as 587 or 465 checks it, and non-numeric text leaves it alone.
            if (int.TryParse(_txtSMTPPort.Text, out var p))
                _chkSMTPSsl.IsChecked = p != 25;
        };
        _chkSMTPSsl.Content = L.Get("Settings_Notify_UseSsl");
        _chkSMTPSsl.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["OnSurfaceBrush"];
        _chkSMTPSsl.Margin = new Thickness(0, 0, 0, 4);
        emailPanel.Children.Add(_chkSMTPSsl);
        emailPanel.Children.Add(new TextBlock { Text = L.Get("Settings_Notify_SslDesc"), FontSize = 10, Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"], Margin = new Thickness(0, -2, 0, 12) });
        emailPanel.Children.Add(MakeField(L.Get("Settings_Notify_UsernameOpt"), _txtSMTPUser, "user@domain.com"));
        emailPanel.Children.Add(MakeLabel(L.Get("Settings_Notify_PasswordOpt")));
        _pwdSMTP.Margin = new Thickness(0, 4, 0, 12);
        _pwdSMTP.Padding = new Thickness(12, 8, 12, 8);
        _pwdSMTP.Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SurfaceVariantBrush"];
        _pwdSMTP.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["OnSurfaceBrush"];
        emailPanel.Children.Add(_pwdSMTP);
        emailPanel.Children.Add(MakeField(L.Get("Settings_Notify_Recipients"), _txtEmailTo, "admin@domain.com"));
        emailPanel.Children.Add(new TextBlock { Text = L.Get("Settings_Notify_Recipients_Desc"), FontSize = 10, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"], Margin = new Thickness(0, -8, 0, 8) });
        emailPanel.Children.Add(MakeField(L.Get("Settings_Notify_Sender"), _txtEmailFrom, "evbenor-forge@domain.com"));
        emailPanel.Children.Add(MakeLabel(L.Get("Settings_Notify_Format")));
        // Cleared and re-added instead of using a count guard; the entry order has to follow the
        // EmailFormat enum for the index casts elsewhere.
        _cmbEmailFormat.Items.Clear();
        _cmbEmailFormat.Items.Add(L.Get("Settings_Notify_Format_Opt1"));
        _cmbEmailFormat.Items.Add(L.Get("Settings_Notify_Format_Opt2"));
        _cmbEmailFormat.Margin = new Thickness(0, 4, 0, 4);
        _cmbEmailFormat.Padding = new Thickness(12, 8, 12, 8);
        _cmbEmailFormat.Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SurfaceVariantBrush"];
        _cmbEmailFormat.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["OnSurfaceBrush"];
        emailPanel.Children.Add(_cmbEmailFormat);
        emailPanel.Children.Add(new TextBlock { Text = L.Get("Settings_Notify_Format_Desc"), FontSize = 10, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"], Margin = new Thickness(0, 0, 0, 12) });
        // The test sends with the unsaved values currently in the form, not with the saved
        // settings.
        var smtpTestBtn = MakeButton(L.Get("Settings_Notify_SmtpTest"), false);
        smtpTestBtn.Click += TestSMTP_Click;
        emailPanel.Children.Add(smtpTestBtn);
        page.Children.Add(MakeCard(emailPanel));
        page.Children.Add(new Border { Height = 16 });

        var teamsPanel = new StackPanel();
        teamsPanel.Children.Add(MakeSectionTitle("Microsoft Teams"));
        _chkTeams.Content = L.Get("Settings_Notify_Teams_Enable");
        _chkTeams.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["OnSurfaceBrush"];
        _chkTeams.Margin = new Thickness(0, 0, 0, 12);
        teamsPanel.Children.Add(_chkTeams);
        teamsPanel.Children.Add(MakeField("Webhook URL", _txtTeamsWebhook, "https://..."));
        page.Children.Add(MakeCard(teamsPanel));
        page.Children.Add(new Border { Height = 16 });

        var slackPanel = new StackPanel();
        slackPanel.Children.Add(MakeSectionTitle("Slack"));
        _chkSlack.Content = L.Get("Settings_Notify_Slack_Enable");
        _chkSlack.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["OnSurfaceBrush"];
        _chkSlack.Margin = new Thickness(0, 0, 0, 12);
        slackPanel.Children.Add(_chkSlack);
        slackPanel.Children.Add(MakeField("Webhook URL", _txtSlackWebhook, "https://..."));
        page.Children.Add(MakeCard(slackPanel));

        return page;
    }

    /// <summary>
    /// Builds the proxy tab: mode, proxy URL and bypass list, authentication type with user and
    /// password, and a connection test whose result appears below the button.
    /// </summary>
    private StackPanel BuildTabProxy()
    {
        var page = new StackPanel();
        page.Children.Add(MakePageTitle(L.Get("Settings_Tab_Proxy")));
        page.Children.Add(new Border { Height = 16 });

        var panel = new StackPanel();
        panel.Children.Add(MakeSectionTitle("HTTP-Proxy"));
        panel.Children.Add(new TextBlock { Text = L.Get("Settings_Proxy_Desc"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"], Margin = new Thickness(0, -8, 0, 16) });

        panel.Children.Add(MakeLabel(L.Get("Settings_Proxy_Mode")));
        if (_cmbProxyMode.Items.Count == 0)
        {
            _cmbProxyMode.Items.Add(L.Get("Settings_Proxy_Mode_None"));
            _cmbProxyMode.Items.Add(L.Get("Settings_Proxy_Mode_System"));
            _cmbProxyMode.Items.Add(L.Get("Settings_Proxy_Mode_Custom"));
            // The second mode is the default until LoadSettings applies the stored one; that
            // assignment runs UpdateProxyFieldsEnabled through the handler attached next.
            _cmbProxyMode.SelectedIndex = 1;
            _cmbProxyMode.SelectionChanged += (_, _) => UpdateProxyFieldsEnabled();
        }
        _cmbProxyMode.Margin = new Thickness(0, 4, 0, 12);
        StyleComboBox(_cmbProxyMode);
        panel.Children.Add(_cmbProxyMode);

        panel.Children.Add(MakeField(L.Get("Settings_Proxy_Url"), _txtProxyUrl, "http://proxy.domain.com:8080"));
        panel.Children.Add(MakeField(L.Get("Settings_Proxy_Bypass"), _txtProxyBypass, "*.domain.com;localhost;127.*"));

        panel.Children.Add(MakeLabel(L.Get("Settings_Proxy_Auth")));
        if (_cmbProxyAuth.Items.Count == 0)
        {
            _cmbProxyAuth.Items.Add(L.Get("Settings_Proxy_Auth_None"));
            _cmbProxyAuth.Items.Add(L.Get("Settings_Proxy_Auth_Basic"));
            _cmbProxyAuth.Items.Add(L.Get("Settings_Proxy_Auth_Ntlm"));
            _cmbProxyAuth.SelectedIndex = 0;
            // Both combos share one handler, so changing either re-evaluates all four dependent
            // fields.
            _cmbProxyAuth.SelectionChanged += (_, _) => UpdateProxyFieldsEnabled();
        }
        _cmbProxyAuth.Margin = new Thickness(0, 4, 0, 12);
        StyleComboBox(_cmbProxyAuth);
        panel.Children.Add(_cmbProxyAuth);

        panel.Children.Add(MakeField(L.Get("Settings_Lbl_Username"), _txtProxyUser, "DOMAIN\\proxy-user"));
        panel.Children.Add(MakeLabel(L.Get("Settings_Lbl_Password")));
        _pwdProxyPass.Margin = new Thickness(0, 4, 0, 12);
        _pwdProxyPass.Padding = new Thickness(12, 8, 12, 8);
        _pwdProxyPass.Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SurfaceVariantBrush"];
        _pwdProxyPass.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["OnSurfaceBrush"];
        panel.Children.Add(_pwdProxyPass);

        var testBtn = MakeButton(L.Get("Settings_Lbl_TestConn"), false);
        testBtn.Click += ProxyTest_Click;
        testBtn.Margin = new Thickness(0, 4, 0, 8);
        panel.Children.Add(testBtn);

        _txtProxyTestResult.FontSize = 11;
        _txtProxyTestResult.TextWrapping = TextWrapping.Wrap;
        _txtProxyTestResult.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"];
        _txtProxyTestResult.Margin = new Thickness(0, 0, 0, 4);
        panel.Children.Add(_txtProxyTestResult);

        page.Children.Add(MakeCard(panel));
        // Applies the enabled state for the default selections right away, because the
        // SelectedIndex assignments above ran before their handlers were attached.
        UpdateProxyFieldsEnabled();
        return page;
    }

    /// <summary>Tab 5: Security — management tools account, EVBENOR store credentials
    ///        (when shown) and the SMB-Port firewall behavior.</summary>
    private StackPanel BuildTabSecurity()
    {
        var page = new StackPanel();
        page.Children.Add(MakePageTitle(L.Get("Settings_Tab_Security")));
        page.Children.Add(new Border { Height = 16 });

        // Management tools account.
        var panel = new StackPanel();
        panel.Children.Add(MakeSectionTitle(L.Get("Settings_Security_MT_Title")));
        panel.Children.Add(new TextBlock { Text = L.Get("Settings_Security_MT_Desc"), FontSize = 11, TextWrapping = TextWrapping.Wrap,
            Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"], Margin = new Thickness(0, 0, 0, 12) });
        // Saved trimmed; when it is empty, Save_Click also empties the stored imaging password.
        panel.Children.Add(MakeField(L.Get("Settings_Lbl_UsernameWithDomain"), _txtImagingUser, @"DOMAIN\evbenor-admin"));
        panel.Children.Add(MakeLabel(L.Get("Settings_Lbl_Password")));
        _pwdImaging.Margin = new Thickness(0, 4, 0, 0);
        _pwdImaging.Padding = new Thickness(12, 8, 12, 8);
        _pwdImaging.Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SurfaceVariantBrush"];
        _pwdImaging.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["OnSurfaceBrush"];
        panel.Children.Add(_pwdImaging);
        page.Children.Add(MakeCard(panel));
        page.Children.Add(new Border { Height = 16 });

        // EVBENOR store credentials.
        if (_showEvbenorCreds)
        {
            // Built only when the flag is set; otherwise the store user box and password box exist
            // as fields but never enter the tree, and Save_Click leaves their stored values
            // untouched.
            var evbenorPanel = new StackPanel();
            evbenorPanel.Children.Add(MakeSectionTitle(L.Get("Settings_Security_EVBENOR_Title")));
            evbenorPanel.Children.Add(new TextBlock { Text = L.Get("Settings_Security_EVBENOR_Desc"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"], Margin = new Thickness(0, 0, 0, 12) });
            evbenorPanel.Children.Add(MakeField(L.Get("Settings_Lbl_UsernameWithDomain"), _txtEvbenorStoreUser, @"DOMAIN\evbenor-store-user"));
            evbenorPanel.Children.Add(MakeLabel(L.Get("Settings_Lbl_Password")));
            _pwdEvbenorStore.Margin = new Thickness(0, 4, 0, 0);
            _pwdEvbenorStore.Padding = new Thickness(12, 8, 12, 8);
            _pwdEvbenorStore.Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SurfaceVariantBrush"];
            _pwdEvbenorStore.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["OnSurfaceBrush"];
            evbenorPanel.Children.Add(_pwdEvbenorStore);
            page.Children.Add(MakeCard(evbenorPanel));
            page.Children.Add(new Border { Height = 16 });
        }

        // SMB-Port firewall behavior
        var fwPanel = new StackPanel();
        fwPanel.Children.Add(MakeSectionTitle(L.Get("Settings_Security_Smb_Title")));
        fwPanel.Children.Add(new TextBlock { Text = L.Get("Settings_Security_Smb_Desc"),
            FontSize = 11, TextWrapping = TextWrapping.Wrap,
            Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"],
            Margin = new Thickness(0, 0, 0, 12) });
        fwPanel.Children.Add(MakeLabel(L.Get("Settings_Security_Smb_Label")));
        // Entry order must match SmbFirewallRuleMode, since LoadSettings and Save_Click cast the
        // index; no selection (-1) is saved as the first mode.
        if (_cmbSmbFirewall.Items.Count == 0)
        {
            _cmbSmbFirewall.Items.Add(L.Get("Settings_Security_Smb_Opt0"));
            _cmbSmbFirewall.Items.Add(L.Get("Settings_Security_Smb_Opt1"));
            _cmbSmbFirewall.Items.Add(L.Get("Settings_Security_Smb_Opt2"));
        }
        _cmbSmbFirewall.Margin = new Thickness(0, 4, 0, 4);
        StyleComboBox(_cmbSmbFirewall);
        fwPanel.Children.Add(_cmbSmbFirewall);

        page.Children.Add(MakeCard(fwPanel));
        return page;
    }

    /// <summary>Greys/disables the HTTP-Proxy fields based on the current mode + auth dropdowns.</summary>
    private void UpdateProxyFieldsEnabled()
    {
        // Only the third mode entry enables URL and bypass list, and only the second auth entry
        // enables user and password; disabled fields are dimmed to 40 % opacity. Their contents
        // are kept and still saved by Save_Click.
        bool custom = _cmbProxyMode.SelectedIndex == 2;
        bool auth   = _cmbProxyAuth.SelectedIndex == 1;
        _txtProxyUrl.IsEnabled    = custom;
        _txtProxyBypass.IsEnabled = custom;
        _txtProxyUser.IsEnabled   = auth;
        _pwdProxyPass.IsEnabled   = auth;
        _txtProxyUrl.Opacity    = custom ? 1.0 : 0.4;
        _txtProxyBypass.Opacity = custom ? 1.0 : 0.4;
        _txtProxyUser.Opacity   = auth   ? 1.0 : 0.4;
        _pwdProxyPass.Opacity   = auth   ? 1.0 : 0.4;
    }

    /// <summary>
    /// Tests the proxy with the values currently in the form, without saving them; the result
    /// appears in the text block under the test button.
    /// </summary>
    private async void ProxyTest_Click(object sender, RoutedEventArgs e)
    {
        _txtProxyTestResult.Text = L.Get("Settings_Proxy_Testing");
        _txtProxyTestResult.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"];
        // The password is read from the box itself here, whereas Save_Click uses the _pwProxy
        // copy.
        var pc = new ProxyConfig
        {
            Mode       = (ProxyMode)_cmbProxyMode.SelectedIndex,
            Url        = _txtProxyUrl.Text.Trim(),
            BypassList = _txtProxyBypass.Text.Trim(),
            AuthMode   = (ProxyAuthMode)_cmbProxyAuth.SelectedIndex,
            User       = _txtProxyUser.Text.Trim(),
            Password   = _pwdProxyPass.Password
        };
        // Build a minimal AppSettings wrapper so the service sees the proxy.
        var fakeSettings = new WelvaTo.Core.AppSettings { Proxy = pc };
        // TestProxyAsync returns a success flag and a message; the message is shown as it comes,
        // green on success and in the error brush otherwise. The awaited call resumes on the UI
        // thread, so the text block can be updated directly.
        var (ok, msg) = await WelvaTo.Core.AI.HttpClientFactory.TestProxyAsync(fakeSettings);
        _txtProxyTestResult.Text = msg;
        _txtProxyTestResult.Foreground = ok ? Brushes.LightGreen : (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["ErrorBrush"];
    }

    /// <summary>
    /// Copies every value from the _settings snapshot into its control. It runs once during
    /// construction, after all panels are built and before _dirtyReady is set; its assignments
    /// still fire the control handlers, such as the API-key cleanup, the SMTP port toggle, the
    /// provider display and the proxy field states.
    /// </summary>
    private void LoadSettings()
    {
        _txtNetworkSpeed.Text = _settings.NetworkSpeedGbps.ToString();
        _chkReplicaVerify.IsChecked = _settings.ReplicaVerify;
        _chkReboot.IsChecked        = _settings.DoReboot;
        _txtRebootSec.Text          = _settings.RebootTimeSec.ToString();
        _txtRebootReadinessSec.Text = _settings.RebootReadinessTimeoutSec.ToString();
        _chkDisableMachinePassword.IsChecked = _settings.DisableMachinePasswordChange;
        _chkDisableFairShare.IsChecked = _settings.DisableRdsFairShare;
        _chkSanPolicyOnline.IsChecked = _settings.SetSanPolicyOnlineAll;
        _chkParallelLoadWarning.IsChecked = _settings.ParallelLoadWarning;
        _chkForceLogoff.IsChecked = _settings.ForceLogoffSessions;
        _txtSealingScript.Text      = _settings.SealingScriptPath;
        _txtPostSealingScript.Text  = _settings.PostSealingScriptPath;
        _txtScriptTimeout.Text      = _settings.ScriptTimeoutSeconds.ToString();
        _chkHygieneDns.IsChecked    = _settings.SealingHygieneClearDnsRegisteredAdapters;
        _chkHygieneDhcp.IsChecked   = _settings.SealingHygieneClearDhcpCache;
        _chkFixSecureBoot.IsChecked  = _settings.FixSecureBootCertificates;
        _txtImagingUser.Text        = _settings.ImagingUser;
        // Credentials: plain local backing field + copy into the box.
        _pwImaging = _settings.ImagingPassword ?? "";
        _pwdImaging.Password = _pwImaging;
        // Same rule as in the constructor; the Security panel was already built from the
        // constructor's value, while Save_Click reads this one.
        _showEvbenorCreds               = _settings.ShowEvbenorServerCredentials || !string.IsNullOrEmpty(_settings.EvbenorStoreUser);
        _txtEvbenorStoreUser.Text       = _settings.EvbenorStoreUser;
        _pwEvbenorStore = _settings.EvbenorStorePassword ?? "";
        _pwdEvbenorStore.Password = _pwEvbenorStore;
        _chkSetWriteCache.IsChecked = _settings.SetWriteCacheType;
        // Stored async I/O selects entry 0, anything else entry 1.
        _cmbWriteCache.SelectedIndex= _settings.WriteCacheAsyncIo ? 0 : 1;
        _cmbWriteCache.IsEnabled    = _settings.SetWriteCacheType;
        _txtWriteCacheSize.Text     = _settings.WriteCacheSize.ToString();
        _txtFeedbackPort.Text       = _settings.FeedbackListenerPort.ToString();
        // Selects by Tag; a stored type without a matching entry gets an extra entry added, see
        // SetSelectedProvider.
        SetSelectedProvider(_settings.AI.ProviderType);
        _txtAPIKey.Text  = _settings.AI.ApiKey;
        // Logs only the key length and the box's hash code, never the key text.
        Log.Debug("API key loaded: {Len} chars, TextBox hash code: {Hash}", _settings.AI.ApiKey?.Length ?? 0, _txtAPIKey.GetHashCode());
        _txtBaseUrl.Text = _settings.AI.BaseUrl;
        _txtModel.Text   = _settings.AI.Model;
        _chkWebSearch.IsChecked = _settings.AI.EnableWebSearch;
        _chkEmail.IsChecked  = _settings.Notifications.EmailEnabled;
        _chkTeams.IsChecked  = _settings.Notifications.TeamsEnabled;
        _chkSlack.IsChecked  = _settings.Notifications.SlackEnabled;
        _txtSMTPHost.Text    = _settings.Notifications.Smtp.Host;
        _txtSMTPUser.Text    = _settings.Notifications.Smtp.UserName;
        _pwSmtp = _settings.Notifications.Smtp.Password ?? "";
        _pwdSMTP.Password = _pwSmtp;
        _txtSMTPPort.Text    = _settings.Notifications.Smtp.Port.ToString();
        // Must follow the port assignment: setting the port text makes the port handler toggle
        // this box, and this line puts back the stored choice.
        _chkSMTPSsl.IsChecked = _settings.Notifications.Smtp.UseSsl;
        _txtEmailTo.Text     = _settings.Notifications.EmailRecipients;
        _txtEmailFrom.Text   = _settings.Notifications.Smtp.From;
        // Casts the stored enum straight to an index, relying on the entry order set up in
        // BuildTabNotify.
        _cmbEmailFormat.SelectedIndex = (int)_settings.Notifications.Format;
        _txtTeamsWebhook.Text = _settings.Notifications.TeamsWebhook;
        _txtSlackWebhook.Text = _settings.Notifications.SlackWebhook;
        _cmbProxyMode.SelectedIndex  = (int)_settings.Proxy.Mode;
        _txtProxyUrl.Text            = _settings.Proxy.Url;
        _txtProxyBypass.Text         = _settings.Proxy.BypassList;
        _cmbProxyAuth.SelectedIndex  = (int)_settings.Proxy.AuthMode;
        _txtProxyUser.Text           = _settings.Proxy.User;
        _pwProxy = _settings.Proxy.Password ?? "";
        _pwdProxyPass.Password       = _pwProxy;
        _chkCacheEnabled.IsChecked   = _settings.CacheEnabled;
        _chkUseIcmp.IsChecked        = _settings.UseIcmp;
        _chkShowWelcome.IsChecked    = _settings.ShowWelcomeDialog;
        _chkNewsUpdates.IsChecked    = _settings.NewsAndUpdatesEnabled;
        _cmbLanguage.SelectedIndex   = _settings.Language == "en" ? 1 : 0;
        // Security: SMB-Port firewall behavior.
        _cmbSmbFirewall.SelectedIndex = (int)_settings.SmbFirewallRule;
    }

    /// <summary>Persist the settings editor as the app's active configuration.
    ///        Reuses <see cref="Save_Click"/> with this page as sender.</summary>
    public void SaveNow() => Save_Click(this, new RoutedEventArgs());

    /// <summary>Re-read feedback port from disk into the Settings TextBox (call after imaging save so UI matches).</summary>
    public void RefreshFeedbackPortFromSettings()
    {
        // Reads the port from disk rather than from _settings, so a port the imaging page saved
        // shows up here. The force-logoff switch a help action sets is read along, so the page's
        // next save does not undo it.
        var s = SettingsManager.Load();
        // Only these two controls change; _settings keeps its older values, which Save_Click
        // tolerates because it reloads from disk first. When the imaging tab is the one shown, the
        // text change also marks Settings dirty through the bubbling handler.
        _txtFeedbackPort.Text = s.FeedbackListenerPort.ToString();
        _chkForceLogoff.IsChecked = s.ForceLogoffSessions;
    }

    /// <summary>Rebind listener on the imaging page; shows inline status on success/failure.</summary>
    private async Task ApplyFeedbackPortAndReportAsync(ImagingPage imaging)
    {
        // Runs the imaging page's rebind off the UI thread and reports the outcome in the save
        // status line: deferred leaves the status at 'saved' and posts a notification, bound names
        // the port, failed shows the orange error text. Exceptions are logged as a warning and
        // leave the status as Save_Click set it.
        try
        {
            // Task.Run with a task-returning lambda unwraps the inner task, so this awaits the
            // rebind itself and receives its (ok, port, deferred) tuple.
            var (ok, port, deferred) = await Task.Run(() => imaging.ApplyFeedbackPortAsync());
            if (deferred)
            {
                // Surface the deferred-port notice in the notification center.
                NotificationCenter.Add(HelpTopic.FeedbackPortDeferred, NotificationSeverity.Info, "");
            }
            // The status updates go through the page's dispatcher because they touch UI controls.
            await Dispatcher.InvokeAsync(() =>
            {
                if (deferred)
                {
                    _txtSaveResult.Foreground = Brushes.LightGreen;
                    _txtSaveResult.Text = L.Get("Settings_Saved");
                    return;
                }
                if (ok)
                {
                    _txtSaveResult.Foreground = Brushes.LightGreen;
                    _txtSaveResult.Text = string.Format(L.Get("Settings_PortBound"), port);
                }
                else
                {
                    _txtSaveResult.Foreground = Brushes.Orange;
                    _txtSaveResult.Text = L.Get("Settings_SaveError");
                }
            });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Apply feedback port after save failed");
        }
    }

    /// <summary>
    /// Reads every control into a fresh load of the settings, persists it and then tells the rest
    /// of the app. Values this page does not show, and passwords the user hasn't touched, keep what
    /// is on disk. Unparsable numbers fall back to defaults, some values are clamped, and an
    /// invalid feedback port is rejected with a notification while everything else still saves.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Pick up any language change applied via the wizard while this (already
        // constructed) page was open — otherwise this save would clobber it.
        _settings = SettingsManager.Load();
        // Example: "abc" in the network speed box saves 10, and an empty reboot wait saves 120.
        _settings.NetworkSpeedGbps  = int.TryParse(_txtNetworkSpeed.Text, out var ns) ? ns : 10;
        _settings.ReplicaVerify     = _chkReplicaVerify.IsChecked == true;
        _settings.DoReboot          = _chkReboot.IsChecked == true;
        _settings.RebootTimeSec     = int.TryParse(_txtRebootSec.Text, out var rs) ? rs : 120;
        _settings.RebootReadinessTimeoutSec = int.TryParse(_txtRebootReadinessSec.Text, out var rr) ? rr : 600;
        _settings.DisableMachinePasswordChange = _chkDisableMachinePassword.IsChecked == true;
        _settings.DisableRdsFairShare = _chkDisableFairShare.IsChecked == true;
        _settings.SetSanPolicyOnlineAll = _chkSanPolicyOnline.IsChecked == true;
        _settings.ParallelLoadWarning = _chkParallelLoadWarning.IsChecked == true;
        _settings.ForceLogoffSessions = _chkForceLogoff.IsChecked == true;
        _settings.SealingScriptPath      = _txtSealingScript.Text.Trim();
        _settings.PostSealingScriptPath  = _txtPostSealingScript.Text.Trim();
        _settings.SealingHygieneClearDnsRegisteredAdapters = _chkHygieneDns.IsChecked == true;
        _settings.SealingHygieneClearDhcpCache             = _chkHygieneDhcp.IsChecked == true;
        _settings.FixSecureBootCertificates                = _chkFixSecureBoot.IsChecked == true;
        // Example: "5" saves 10 because of the floor, and "abc" saves 90.
        _settings.ScriptTimeoutSeconds = int.TryParse(_txtScriptTimeout.Text, out var to) ? Math.Max(10, to) : 90;
        // Stufe-2-Konto (leer = Service-Prozess-Identität) + sein Passwort.
        // ImagingPassword wird NUR persistiert wenn der User das PasswordBox tatsächlich
        // angefasst hat — sonst würde eine Repopulation einen gültigen Store-Wert
        // mit leerem String überschreiben.
        _settings.ImagingUser = _txtImagingUser.Text.Trim();
        if (_pwdImagingTouched) _settings.ImagingPassword = _pwImaging;
        if (string.IsNullOrEmpty(_settings.ImagingUser)) _settings.ImagingPassword = "";  // leer-Login ohne Passwort
        // Skipped when the store card was not built, so the user and password on disk pass through
        // unchanged.
        if (_showEvbenorCreds)
        {
            _settings.EvbenorStoreUser     = _txtEvbenorStoreUser.Text.Trim();
            if (_pwdEvbenorStoreTouched) _settings.EvbenorStorePassword = _pwEvbenorStore;
            if (string.IsNullOrEmpty(_settings.EvbenorStoreUser)) _settings.EvbenorStorePassword = "";
        }
        _settings.SetWriteCacheType = _chkSetWriteCache.IsChecked == true;
        // Anything but entry 1, including no selection, counts as asynchronous I/O.
        _settings.WriteCacheAsyncIo = _cmbWriteCache.SelectedIndex != 1;
        _settings.WriteCacheSize    = int.TryParse(_txtWriteCacheSize.Text, out var cs) ? Math.Max(1024, cs) : 4096;
        // Decides the final status text and keeps the listener from being rebound.
        bool feedbackRejected = false;
        // Example: "0", "70000" and an empty box all fail this check; the stored port, for
        // instance 8745, is kept and written back into the box.
        if (!int.TryParse(_txtFeedbackPort.Text, out var fp) || fp < 1 || fp > 65535)
        {
            // Port not set (empty) or negative/out of range (1-65535) — rejected
            // at the source: notification + status, fall back to the
            // current value.
            NotificationCenter.Add(HelpTopic.FeedbackPortRejected, NotificationSeverity.Error, "'" + _txtFeedbackPort.Text.Trim() + "'");
            feedbackRejected = true;
            fp = _settings.FeedbackListenerPort;
            _txtFeedbackPort.Text = fp.ToString();  // show the actual (unchanged) port
        }
        else if (PortGuard.ReservedReason(fp) is { } reserved)
        {
            // Well-known service port — reject + fall back.
            NotificationCenter.Add(HelpTopic.FeedbackPortRejected, NotificationSeverity.Error, "Port " + fp + " (" + reserved + ")");
            feedbackRejected = true;
            fp = _settings.FeedbackListenerPort;
            _txtFeedbackPort.Text = fp.ToString();
        }
        // Compared with the port just reloaded from disk, so a rejected value, already reset to
        // that port, never counts as a change.
        bool feedbackPortChanged = fp != _settings.FeedbackListenerPort;
        _settings.FeedbackListenerPort = fp;

        // Taken from the selected entry's Tag, so a type shown only as the extra entry from
        // SetSelectedProvider is saved back as that same type.
        _settings.AI.ProviderType       = SelectedProviderType;
        // API key from the TextBox
        var apiKeyText = _txtAPIKey.Text.Trim();
        Log.Debug("API key read from TextBox: {Len} chars, TextBox hash code: {Hash}", apiKeyText.Length, _txtAPIKey.GetHashCode());
        // Saved trimmed; line breaks were already removed by the key box's TextChanged handler.
        _settings.AI.ApiKey             = apiKeyText;
        _settings.AI.BaseUrl            = _txtBaseUrl.Text.Trim();
        _settings.AI.Model              = _txtModel.Text.Trim();
        _settings.AI.EnableWebSearch    = _chkWebSearch.IsChecked == true;
        _settings.Notifications.EmailEnabled      = _chkEmail.IsChecked == true;
        _settings.Notifications.TeamsEnabled      = _chkTeams.IsChecked == true;
        _settings.Notifications.SlackEnabled       = _chkSlack.IsChecked == true;
        _settings.Notifications.Smtp.Host          = _txtSMTPHost.Text.Trim();
        _settings.Notifications.Smtp.UserName      = _txtSMTPUser.Text.Trim();
        // As with the imaging password, an untouched SMTP password keeps the value reloaded from
        // disk.
        if (_pwdSmtpTouched) _settings.Notifications.Smtp.Password = _pwSmtp;
        // Unparsable port text saves 587, the same fallback TestSMTP_Click uses.
        _settings.Notifications.Smtp.Port          = int.TryParse(_txtSMTPPort.Text, out var p) ? p : 587;
        _settings.Notifications.Smtp.UseSsl       = _chkSMTPSsl.IsChecked == true;
        _settings.Notifications.EmailRecipients = _txtEmailTo.Text.Trim();
        _settings.Notifications.Smtp.From         = _txtEmailFrom.Text.Trim();
        // No selection (-1) is saved as the first format instead of an undefined enum value.
        _settings.Notifications.Format            = (EmailFormat)Math.Max(0, _cmbEmailFormat.SelectedIndex);
        _settings.Notifications.TeamsWebhook = _txtTeamsWebhook.Text.Trim();
        _settings.Notifications.SlackWebhook      = _txtSlackWebhook.Text.Trim();
        _settings.Proxy.Mode       = (ProxyMode)_cmbProxyMode.SelectedIndex;
        _settings.Proxy.Url        = _txtProxyUrl.Text.Trim();
        _settings.Proxy.BypassList = _txtProxyBypass.Text.Trim();
        _settings.Proxy.AuthMode   = (ProxyAuthMode)_cmbProxyAuth.SelectedIndex;
        _settings.Proxy.User       = _txtProxyUser.Text.Trim();
        // Written only when edited in the box, regardless of the selected auth type.
        if (_pwdProxyTouched) _settings.Proxy.Password = _pwProxy;
        _settings.CacheEnabled      = _chkCacheEnabled.IsChecked == true;
        _settings.UseIcmp           = _chkUseIcmp.IsChecked == true;
        _settings.ShowWelcomeDialog = _chkShowWelcome.IsChecked == true;
        _settings.NewsAndUpdatesEnabled = _chkNewsUpdates.IsChecked == true;
        // Example: nothing stored and English selected gives old "de" and new "en", so
        // languageChanged is true and a restart hint appears after saving.
        var oldLanguage = string.IsNullOrEmpty(_settings.Language) ? "de" : _settings.Language;
        var newLanguage = _cmbLanguage.SelectedIndex == 1 ? "en" : "de";
        bool languageChanged = newLanguage != oldLanguage;
        _settings.Language = newLanguage;

        _settings.SmbFirewallRule  = (SmbFirewallRuleMode)Math.Max(0, _cmbSmbFirewall.SelectedIndex);

        // Written after every field is set; the steps after it only refresh state that depends on
        // the saved file.
        SettingsManager.Save(_settings);
        // The saved values are now the baseline, so a later save without new password edits again
        // keeps what is on disk.
        _pwdImagingTouched = _pwdEvbenorStoreTouched = _pwdSmtpTouched = _pwdProxyTouched = false;
        // Cloud detection/credential/policy/topology all read EvbenorDataCache — drop
        // the cache so a just-changed setting evaluates immediately.
        EvbenorDataCache.InvalidateAll();
        _txtSaveResult.Foreground = System.Windows.Media.Brushes.LightGreen;
        _txtSaveResult.Text = L.Get("Settings_Saved");
        // Status precedence: a rejected port replaces the 'saved' text; otherwise a changed port
        // starts a rebind whose result replaces it later.
        if (feedbackRejected)
        {
            _txtSaveResult.Foreground = System.Windows.Media.Brushes.Orange;
            _txtSaveResult.Text = L.Get("Settings_SaveError");
        }
        else if (feedbackPortChanged)
        {
            // Rebind the feedback listener on the open imaging page.
            var imaging = ImagingPage.Current;
            // Started without awaiting so the handler returns at once;
            // ApplyFeedbackPortAndReportAsync catches its own exceptions.
            if (imaging is not null)
                _ = ApplyFeedbackPortAndReportAsync(imaging);
        }
        // Saved → clear the unsaved-changes dirty flag (no-op when nothing was dirty).
        SettingsDirtyState.IsDirty = false;
        // Let the imaging page refresh after a save.
        ImagingPage.Current?.OnSettingsSaved();
        // Re-evaluate credential hints in the main window — without restart.
        (Application.Current.MainWindow as MainWindow)?.RecheckCredentials();
        // The new language is already saved, but the dialog tells the user it takes effect only
        // after a restart.
        if (languageChanged)
            ForgeDialog.Show(L.Get("Settings_Language_Restart_Msg"),
                             L.Get("Settings_Language_Restart_Title"),
                             MessageBoxButton.OK, MessageBoxImage.Information);
        // Logs the key length and the SMTP host and port, not the key or any password.
        Log.Information("Settings saved: AIProvider={P} APIKeyLen={L} EmailEnabled={E} SMTPHost={H}:{Port}",
            _settings.AI.ProviderType, _settings.AI.ApiKey.Length, _settings.Notifications.EmailEnabled, _settings.Notifications.Smtp.Host, _settings.Notifications.Smtp.Port);
        // Reads the file back and logs two values to confirm the write; nothing acts on the
        // result.
        var verify = SettingsManager.Load();
        Log.Debug("Verification after save: EmailEnabled={Email} APIKeyLen={L}", verify.Notifications.EmailEnabled, verify.AI.ApiKey.Length);
    }

    /// <summary>
    /// Sends a short prompt using the unsaved values from the form; 50 tokens and a 15-second
    /// timeout keep the test brief. The rest of the settings come from disk with this AI config
    /// swapped in, and neither the file nor _settings is changed. The outcome, or the provider's
    /// error message, goes to the shared status line.
    /// </summary>
    private async void TestAI_Click(object sender, RoutedEventArgs e)
    {
        var testConfig = new AIProviderConfig
        {
            ProviderType = SelectedProviderType,
            ApiKey       = _txtAPIKey.Text.Trim(),
            BaseUrl      = _txtBaseUrl.Text.Trim(),
            Model        = _txtModel.Text.Trim(),
            MaxTokens    = 50,
            TimeoutSec   = 15
        };
        Log.Debug("AI test: Provider={P} KeyLen={L}",
            testConfig.ProviderType, testConfig.ApiKey.Length);
        var testSettings = SettingsManager.Load();
        testSettings.AI = testConfig;
        var provider = AIProviderFactory.Create(testConfig, testSettings);
        // Only the response's Success flag decides the status; the reply text itself is not
        // compared with the prompt.
        var response = await provider.CompleteAsync("Antworte nur mit: OK");
        _txtSaveResult.Text = response.Success ? L.Get("Settings_AI_TestOk") : L.Get("Settings_AI_TestError") + response.ErrorMessage;
    }

    /// <summary>
    /// Sends a test message with the form's unsaved SMTP values through a NotificationService built
    /// just for this call. E-mail is forced on and event logging off so only the mail path runs,
    /// and the proxy comes from the saved settings. Success echoes SSL, port and format; any
    /// exception shows its message, and an inner exception is also logged.
    /// </summary>
    private async void TestSMTP_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Same 587 fallback as Save_Click for unparsable port text.
            int port = int.TryParse(_txtSMTPPort.Text, out var p) ? p : 587;
            bool useSsl = _chkSMTPSsl.IsChecked == true;
            var testCfg = new NotificationConfig
            {
                EmailEnabled    = true,
                EmailRecipients = _txtEmailTo.Text.Trim(),
                Format          = (EmailFormat)Math.Max(0, _cmbEmailFormat.SelectedIndex),
                EventLogEnabled = false,
                Smtp = new SmtpConfig
                {
                    Host     = _txtSMTPHost.Text.Trim(),
                    Port     = port,
                    UseSsl   = useSsl,
                    UserName = _txtSMTPUser.Text.Trim(),
                    Password = _pwdSMTP.Password,
                    From     = _txtEmailFrom.Text.Trim(),
                    FromName = "EVBENOR Forge"
                }
            };
            _txtSaveResult.Text = L.Get("Settings_Smtp_SendingTest");
            // The proxy is read from disk, so unsaved changes on the proxy tab do not apply to
            // this test.
            var svc = new NotificationService(testCfg, SettingsManager.Load().Proxy);
            var msg = new NotificationMessage(
                NotificationEvent.ImagingSuccess,
                L.Get("Settings_Notify_SmtpTestSubject"),
                L.Get("Settings_Notify_SmtpTestBody"),
                _settings.Language,
                "(Test)", Environment.MachineName,
                "Configuration-Test", "n/a");
            await svc.SendAsync(msg);
            _txtSaveResult.Text = $"SMTP: OK (SSL={useSsl}, Port={port}, Format={testCfg.Format})";
        }
        catch (Exception ex)
        {
            _txtSaveResult.Text = L.Get("Settings_Notify_SmtpError") + ex.Message;
            if (ex.InnerException is not null)
                Log.Error(ex.InnerException, "SMTP-Test Inner");
        }
    }

    /// <summary>
    /// Reads the type from the selected entry's Tag; with nothing selected or a Tag of another
    /// type, it falls back to the type of the first list entry.
    /// </summary>
    private AIProviderType SelectedProviderType =>
        (_cmbAIProvider.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag is AIProviderType t ? t : AIProviderType.Anthropic;

    /// <summary>
    /// Selects the entry whose Tag equals the type. When none matches, it adds one extra entry
    /// tagged with that type and selects it, so a stored type missing from the list stays selected
    /// and is saved back unchanged.
    /// </summary>
    private void SetSelectedProvider(AIProviderType type)
    {
        foreach (System.Windows.Controls.ComboBoxItem item in _cmbAIProvider.Items)
        {
            if (item.Tag is AIProviderType t && t == type) { _cmbAIProvider.SelectedItem = item; return; }
        }
        // A later call with the same type finds this entry in the loop above instead of adding
        // another.
        var legacy = new System.Windows.Controls.ComboBoxItem { Content = "Azure OpenAI (Bestand)", Tag = type };
        _cmbAIProvider.Items.Add(legacy);
        _cmbAIProvider.SelectedItem = legacy;
    }

    /// <summary>
    /// Runs on every provider change and once at build time. Example: choosing the custom entry
    /// shows the endpoint label and URL box and the manual-model hint; choosing the first entry
    /// collapses both and shows that provider's default model.
    /// </summary>
    private void UpdateAIProviderUI()
    {
        var p = SelectedProviderType;
        // Endpoint URL only for Custom and Azure OpenAI (Anthropic and OpenAI use fixed cloud endpoints)
        bool showBase = p == AIProviderType.Custom || p == AIProviderType.AzureOpenAI;
        _lblBaseUrl.Visibility = showBase ? Visibility.Visible : Visibility.Collapsed;
        _txtBaseUrl.Visibility = showBase ? Visibility.Visible : Visibility.Collapsed;
        _lblProviderInfo.Text = p switch
        {
            AIProviderType.Anthropic => "Default: claude-haiku-4-5-20251001",
            AIProviderType.OpenAI    => "Default: gpt-5-mini",
            _                        => L.Get("Settings_AI_ModelManual")
        };
    }

    // --- Helpers ---

    private static TextBlock MakePageTitle(string t) => new()
    {
        Text = t, FontSize = 22, FontWeight = FontWeights.Bold,
        Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["OnBackgroundBrush"],
        Margin = new Thickness(0, 0, 0, 4)
    };

    /// <summary>
    /// These static helpers read brushes from the application resources when each element is
    /// created, so the element keeps the brush found at build time rather than a dynamic reference.
    /// </summary>
    private static TextBlock MakeSectionTitle(string t) => new()
    {
        Text = t, FontSize = 14, FontWeight = FontWeights.SemiBold,
        Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["OnBackgroundBrush"],
        Margin = new Thickness(0, 0, 0, 16)
    };

    /// <summary>
    /// Zero padding makes the label text start flush with the left edge of the field it describes.
    /// </summary>
    private static Label MakeLabel(string t) => new()
    {
        Content = t, FontSize = 11,
        Padding = new Thickness(0),
        Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"],
        Margin = new Thickness(0, 0, 0, 4)
    };

    /// <summary>
    /// Wraps a section in a rounded, bordered card that stretches with the content host up to 880
    /// pixels.
    /// </summary>
    private static Border MakeCard(UIElement content) => new()
    {
        Background      = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SurfaceBrush"],
        BorderBrush     = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["BorderBrush"],
        BorderThickness = new Thickness(1),
        CornerRadius    = new CornerRadius(12),
        Padding         = new Thickness(20),
        MaxWidth        = 880,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        Child           = content
    };

    /// <summary>
    /// Styles the given box, puts a label above it unless label is null, and wraps both in a spaced
    /// StackPanel. The placeholder goes into Tag only when the box is empty at that moment; the
    /// builders run before LoadSettings, so every field built here gets its Tag.
    /// </summary>
    private UIElement MakeField(string? label, TextBox box, string placeholder)
    {
        var sp = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        if (label is not null) sp.Children.Add(MakeLabel(label));
        box ??= new TextBox();
        box.Background      = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SurfaceVariantBrush"];
        box.Foreground      = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["OnSurfaceBrush"];
        box.BorderBrush     = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["BorderBrush"];
        box.BorderThickness = new Thickness(1);
        box.Padding         = new Thickness(12, 8, 12, 8);
        box.FontSize        = 13;
        if (string.IsNullOrEmpty(box.Text)) box.Tag = placeholder; // placeholder hint
        sp.Children.Add(box);
        return sp;
    }

    /// <summary>
    /// Primary buttons get an accent fill with black text; the others an accent outline and accent
    /// text on a transparent background.
    /// </summary>
    private static Button MakeButton(string label, bool primary)
    {
        var btn = new Button
        {
            Content     = label,
            Padding     = new Thickness(20, 9, 20, 9),
            MinWidth    = 120,
            FontSize    = 13,
            FontWeight  = FontWeights.SemiBold,
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Cursor      = System.Windows.Input.Cursors.Hand,
        };
        if (primary)
        {
            btn.Background  = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["PrimaryBrush"];
            btn.Foreground  = Brushes.Black;
        }
        else
        {
            btn.Background  = Brushes.Transparent;
            btn.Foreground  = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["PrimaryBrush"];
            btn.BorderThickness = new Thickness(1);
            btn.BorderBrush = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["PrimaryBrush"];
        }
        return btn;
    }

    /// <summary>A password change counts as a user edit when it is not suppressed and the
    ///        box either has content or has keyboard focus.</summary>
    internal static bool IsUserPasswordEdit(System.Windows.Controls.PasswordBox pb, bool suppressed)
        => !suppressed && (pb.Password.Length > 0 || pb.IsKeyboardFocusWithin);

    /// <summary>
    /// Applies only the three surface colours; margins and items are set by each builder.
    /// </summary>
    private static void StyleComboBox(System.Windows.Controls.ComboBox cb)
    {
        cb.Background  = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SurfaceVariantBrush"];
        cb.Foreground  = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["OnSurfaceBrush"];
        cb.BorderBrush = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["BorderBrush"];
    }
}
