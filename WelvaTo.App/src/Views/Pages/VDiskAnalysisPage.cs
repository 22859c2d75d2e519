/*
 * Lists saved history entries, lets the user pick one whose inventory file exists, sends that
 * inventory to an AI provider and shows the returned markdown with copy, PDF and mail actions. The
 * constructor builds the controls and then starts LoadData, which reads history synchronously and
 * the store list on a background task before filling the list through RebuildList. The range combo
 * and the search box rebuild the list, and list selection drives UpdateRunButton, which enables
 * Run only for rows tagged with RowData. RunAnalysisAsync stores a successful result in
 * _lastAiMarkdown and _lastAiVDisk, and the actions built by BuildResultActions read those two
 * fields rather than the panel contents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using WelvaTo.Core;
using WelvaTo.Core.AI;
using WelvaTo.Core.Compare;
using WelvaTo.Core.History;
using WelvaTo.Core.EVBENOR;

namespace WelvaTo.App.Views.Pages
{
    /// <summary>
    /// Runs an AI analysis against the saved inventory of a past vDisk
    /// snapshot. Pick a vDisk from the history list, the page loads its
    /// inventory snapshot, calls AIAnalysisService.AnalyzeSingleVDiskAsync
    /// (non-comparative prompt), and renders the result in an AI panel.
    /// </summary>
    public class VDiskAnalysisPage : Page
    {
        /// <summary>
        /// LoadData calls Load once per page instance, and the result is cached in _all, so
        /// filtering never rereads the history.
        /// </summary>
        private readonly HistoryRepository _repo = new();
        /// <summary>
        /// All history entries, unfiltered; RebuildList filters and sorts from this list on every
        /// keystroke or range change.
        /// </summary>
        private List<ImagingHistoryEntry> _all = new();
        /// <summary>
        /// Turns an entry's StoreName into a folder path. It stays empty until the background load
        /// in LoadData finishes, and for good if that load throws or returns null; while it is
        /// empty, every row is shown as having no inventory.
        /// </summary>
        private List<EvbenorStore> _stores = new();

        private readonly ComboBox _cmbRange = new();
        private readonly TextBox _txtSearch = new();
        /// <summary>
        /// Holds one ListBoxItem per history row, or a single disabled placeholder when nothing
        /// matches.
        /// </summary>
        private readonly ListBox _listBox = new();
        private readonly Button _btnRun = new();
        /// <summary>
        /// Status line beside the Run button, written by the status ticker and composer callbacks
        /// during a run and cleared when the run ends.
        /// </summary>
        private readonly TextBlock _aiStatus = new();
        /// <summary>
        /// Output area: the empty-state placeholder at first, then either an error message or the
        /// rendered markdown with the result action row inserted at its top.
        /// </summary>
        private readonly StackPanel _aiPanel = new();

        // ── Post-analysis result actions ─────────────────────────────────────
        private string _lastAiMarkdown = "";
        /// <summary>
        /// Together with _lastAiMarkdown, set only after a successful run and read by the copy, PDF
        /// and mail actions and by the PDF file name; a later failed run leaves both at the
        /// previous result.
        /// </summary>
        private string _lastAiVDisk = "";

        /// <summary>
        /// Shell association API, used only by HasPdfAssociation. Passing a null buffer makes it
        /// report the required length in outLen instead of copying the string.
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern uint AssocQueryString(uint flags, uint str, string assoc, string? extra, System.Text.StringBuilder? outBuf, ref uint outLen);

        /// <summary>
        /// The control tree is built first because LoadData ends in RebuildList, which reads the
        /// search text and range selection set up in BuildUI. LoadData yields at its await on the
        /// store lookup, so the page is shown while the stores are still loading.
        /// </summary>
        public VDiskAnalysisPage()
        {
            Background = (Brush)Application.Current.Resources["BackgroundBrush"];
            Content = BuildUI();
            LoadData();
        }

        // ── UI ───────────────────────────────────────────────────────────────
        private UIElement BuildUI()
        {
            // The star-sized last row makes the AI panel take all the height the auto rows leave,
            // so long results scroll inside the panel instead of growing the page.
            var root = new Grid { Margin = new Thickness(32, 28, 32, 24) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });      // title
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });      // controls
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });      // vdisk list
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });      // action row
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // ai panel

            // Title + subtitle
            var titlePanel = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
            var title = new TextBlock { FontSize = 26, FontWeight = FontWeights.Bold };
            Helpers.TwoTone.ApplyHeading(title, "PageHead_Analysis");
            titlePanel.Children.Add(title);
            titlePanel.Children.Add(new TextBlock
            {
                Text = L.Get("Analysis_Desc"),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)Application.Current.Resources["MutedBrush"],
                Margin = new Thickness(0, 4, 0, 0),
            });
            Grid.SetRow(titlePanel, 0);
            root.Children.Add(titlePanel);

            // Controls row: date range + optional name filter
            var controls = new Grid { Margin = new Thickness(0, 0, 0, 16) };
            controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Fixed 28-pixel spacer between the range picker and the search label; the star column
            // after it lets the search box stretch to the right edge.
            controls.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            controls.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            _cmbRange.Width = 200;
            // Each Tag is a boxed int day count (7, 14 or 31) that RebuildList pattern-matches
            // back to an int.
            _cmbRange.Items.Add(new ComboBoxItem { Content = L.Get("Analysis_Range_Week"),     Tag = 7 });
            _cmbRange.Items.Add(new ComboBoxItem { Content = L.Get("Analysis_Range_TwoWeeks"), Tag = 14 });
            _cmbRange.Items.Add(new ComboBoxItem { Content = L.Get("Analysis_Range_Month"),    Tag = 31 });
            // The index is set before SelectionChanged is hooked, so building the page does not
            // trigger a rebuild before history is loaded.
            _cmbRange.SelectedIndex = 0;
            _cmbRange.SelectionChanged += (_, _) => RebuildList();

            var rangeLbl = MakeLabel(L.Get("Analysis_Range_Label"));
            Grid.SetColumn(rangeLbl, 0); controls.Children.Add(rangeLbl);
            Grid.SetColumn(_cmbRange, 1); controls.Children.Add(_cmbRange);

            var searchLbl = MakeLabel(L.Get("Analysis_Search_Label"));
            Grid.SetColumn(searchLbl, 3); controls.Children.Add(searchLbl);

            _txtSearch.Padding = new Thickness(8, 4, 8, 4);
            _txtSearch.VerticalContentAlignment = VerticalAlignment.Center;
            _txtSearch.HorizontalAlignment = HorizontalAlignment.Stretch;
            _txtSearch.Background = (Brush)Application.Current.Resources["SurfaceVariantBrush"];
            _txtSearch.Foreground = (Brush)Application.Current.Resources["OnSurfaceBrush"];
            _txtSearch.BorderBrush = (Brush)Application.Current.Resources["BorderBrush"];
            _txtSearch.BorderThickness = new Thickness(1);
            // Every keystroke rebuilds the list. While the text is not blank, the date range is
            // ignored entirely.
            _txtSearch.TextChanged += (_, _) => RebuildList();
            Grid.SetColumn(_txtSearch, 4); controls.Children.Add(_txtSearch);

            Grid.SetRow(controls, 1);
            root.Children.Add(controls);

            // Entry list
            var listPanel = new StackPanel();
            listPanel.Children.Add(new TextBlock
            {
                Text = L.Get("Analysis_ListLabel"),
                FontSize = 12,
                Foreground = (Brush)Application.Current.Resources["MutedBrush"],
                Margin = new Thickness(2, 0, 0, 6),
            });
            // MaxHeight keeps a long history from pushing the AI panel off screen; the list
            // scrolls instead.
            _listBox.SelectionMode = SelectionMode.Single;
            _listBox.MaxHeight = 240;
            _listBox.Background = (Brush)Application.Current.Resources["SurfaceBrush"];
            _listBox.BorderBrush = (Brush)Application.Current.Resources["BorderBrush"];
            _listBox.BorderThickness = new Thickness(1);
            _listBox.Padding = new Thickness(4);
            ScrollViewer.SetVerticalScrollBarVisibility(_listBox, ScrollBarVisibility.Auto);
            // Selecting a row only toggles the Run button; the analysis starts only when that
            // button is clicked.
            _listBox.SelectionChanged += (_, _) => UpdateRunButton();
            listPanel.Children.Add(_listBox);
            Grid.SetRow(listPanel, 2);
            root.Children.Add(listPanel);

            // Action row
            var actionRow = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 12, 0, 12),
            };
            _btnRun.Content = L.Get("Analysis_Btn_Run");
            _btnRun.Padding = new Thickness(20, 9, 20, 9);
            _btnRun.FontSize = 13;
            _btnRun.FontWeight = FontWeights.SemiBold;
            _btnRun.Background = (Brush)Application.Current.Resources["PrimaryBrush"];
            _btnRun.Foreground = Brushes.Black;
            _btnRun.BorderThickness = new Thickness(0);
            _btnRun.Cursor = System.Windows.Input.Cursors.Hand;
            _btnRun.IsEnabled = false;  // stays disabled until a valid entry selected
            _btnRun.Click += async (_, _) => await RunAnalysisAsync();
            actionRow.Children.Add(_btnRun);

            _aiStatus.VerticalAlignment = VerticalAlignment.Center;
            _aiStatus.Margin = new Thickness(16, 0, 0, 0);
            _aiStatus.FontSize = 12;
            _aiStatus.Foreground = (Brush)Application.Current.Resources["MutedBrush"];
            actionRow.Children.Add(_aiStatus);

            Grid.SetRow(actionRow, 3);
            root.Children.Add(actionRow);

            // AI panel (scrollable markdown output)
            var aiScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = _aiPanel,
            };
            var aiHost = new Border
            {
                Background = (Brush)Application.Current.Resources["SurfaceBrush"],
                BorderBrush = (Brush)Application.Current.Resources["BorderBrush"],
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Child = aiScroll,
                Padding = new Thickness(16),
                Margin = new Thickness(0, 4, 0, 0),
            };
            Grid.SetRow(aiHost, 4);
            root.Children.Add(aiHost);

            // Empty state for the AI panel — welcome placeholder until the user
            // picks a vDisk and runs the analysis.
            _aiPanel.Children.Add(BuildEmptyState());

            return root;
        }

        // ── Loading ───────────────────────────────────────────────────────────
        private async void LoadData()
        {
            // Synchronous read on the UI thread; only the store lookup below is moved off it.
            _all = _repo.Load();

            // Resolve store paths in a background task so UNC open / store enumeration
            // doesn't freeze the UI while the page is still loading.
            try
            {
                var info = await System.Threading.Tasks.Task.Run(() => EvbenorDataCache.Get(forceRefresh: false));
                // A null result or any exception leaves an empty store list, so the page still
                // lists history but marks each row as lacking an inventory.
                _stores = info?.Stores ?? new List<EvbenorStore>();
            }
            catch { _stores = new List<EvbenorStore>(); }

            // Execution is back on the UI thread after the await, so the list box can be touched
            // here.
            RebuildList();
        }

        private void RebuildList()
        {
            // Full rebuild: the old items, and with them the selection, are discarded, so Run
            // stays disabled until a row is picked again.
            _listBox.Items.Clear();

            // Text is trimmed, so a search made only of spaces counts as empty and falls back to
            // the date range.
            var search = _txtSearch.Text?.Trim() ?? "";
            IEnumerable<ImagingHistoryEntry> filtered;
            if (search.Length > 0)
            {
                // Matches vDisk name or target FQDN, ignoring case, over the whole history
                // whatever the selected range. For example, "base" matches a vDisk named
                // Win11-BASE of any age.
                filtered = _all.Where(e =>
                    e.VDiskName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                    e.TargetFqdn.Contains(search, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                // Falls back to 7 days if no item is selected or its Tag is not an int.
                var days = (_cmbRange.SelectedItem as ComboBoxItem)?.Tag is int d ? d : 7;
                // The cutoff uses the current time of day, so "week" means the last 7 times 24
                // hours, not seven calendar days. History stores UTC start times.
                var cutoff = DateTime.UtcNow.AddDays(-days);
                filtered = _all.Where(e => e.StartedAt >= cutoff);
            }

            // Newest first. Entries for the same vDisk are not merged: each history entry gets its
            // own row.
            var rows = filtered.OrderByDescending(e => e.StartedAt).ToList();

            if (rows.Count == 0)
            {
                // The placeholder is disabled and has no Tag, so it can never enable Run.
                _listBox.Items.Add(new ListBoxItem
                {
                    Content = L.Get("Analysis_Empty"),
                    IsEnabled = false,
                    Foreground = (Brush)Application.Current.Resources["MutedBrush"],
                });
                UpdateRunButton();
                return;
            }

            foreach (var entry in rows)
            {
                // Checks the file system once per row, so a row's availability reflects the moment
                // of this rebuild, not the later run.
                var invPath = TryGetInventoryPath(entry.StoreName, entry.VDiskName);
                _listBox.Items.Add(MakeRow(entry, invPath));
            }
            UpdateRunButton();
        }

        private ListBoxItem MakeRow(ImagingHistoryEntry e, string? invPath)
        {
            // A row counts as analysable only when TryGetInventoryPath found an existing file.
            var hasInventory = invPath != null;
            var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            sp.Children.Add(new TextBlock
            {
                Text = e.VDiskName,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)Application.Current.Resources["OnSurfaceBrush"],
                MinWidth = 280,
            });
            // Shown in local time; the stored value is UTC, which the range cutoff also assumes.
            sp.Children.Add(new TextBlock
            {
                Text = e.StartedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                FontSize = 12,
                Foreground = (Brush)Application.Current.Resources["MutedBrush"],
                MinWidth = 130,
                VerticalAlignment = VerticalAlignment.Center,
            });
            sp.Children.Add(new TextBlock
            {
                Text = e.TargetFqdn,
                FontSize = 12,
                Foreground = (Brush)Application.Current.Resources["MutedBrush"],
                VerticalAlignment = VerticalAlignment.Center,
            });
            if (!hasInventory)
            {
                // No inventory on disk for this vDisk — can't analyse.
                // Mark accordingly rather than silently dropping the row.
                sp.Children.Add(new TextBlock
                {
                    Text = "  " + L.Get("Analysis_NoInventory"),
                    FontSize = 12,
                    Foreground = (Brush)Application.Current.Resources["MutedBrush"],
                    VerticalAlignment = VerticalAlignment.Center,
                });
            }

            // Rows without inventory are disabled and carry no Tag. UpdateRunButton and
            // RunAnalysisAsync both test for a RowData Tag, so such a row cannot start a run.
            return new ListBoxItem
            {
                Content = sp,
                Tag = hasInventory ? new RowData(e, invPath!) : null,
                IsEnabled = hasInventory,
                Padding = new Thickness(8, 6, 8, 6),
            };
        }

        /// <summary>
        /// Pairs the history entry with the inventory file path found when the row was built.
        /// </summary>
        private sealed record RowData(ImagingHistoryEntry Entry, string InventoryPath);

        // ── Run ───────────────────────────────────────────────────────────────
        private void UpdateRunButton()
        {
            // True only when the selected item carries a RowData Tag. The placeholder, rows
            // without inventory and an empty selection all fail this test.
            var hasValid = (_listBox.SelectedItem as ListBoxItem)?.Tag is RowData;
            _btnRun.IsEnabled = hasValid;
        }

        private async Task RunAnalysisAsync()
        {
            // Checks the selection again instead of relying on the button state alone.
            if ((_listBox.SelectedItem as ListBoxItem)?.Tag is not RowData row)
                return;

            // Settings are loaded again on each run, so changes made elsewhere take effect without
            // reopening the page.
            var settings = SettingsManager.Load();
            // The custom (local) endpoint is the one provider allowed to run without an API key; every other provider
            // with a blank key stops here before any network call.
            if (settings.AI.ProviderType != AIProviderType.Custom
                && string.IsNullOrWhiteSpace(settings.AI.ApiKey))
            {
                // Clearing first makes the message replace the empty state or a previous result.
                _aiPanel.Children.Clear();
                Views.Controls.AiOutputRenderer.RenderInto(_aiPanel, L.Get("Analysis_NoAiKey"));
                return;
            }

            // The inventory is loaded again through InventoryRepository from the store path and
            // vDisk name, not from the path held in RowData. If the store is no longer known, inv
            // stays null and the no-inventory message is shown.
            var storePath = GetStorePath(row.Entry.StoreName);
            var repo = new InventoryRepository();
            DiskInventory? inv = storePath is null ? null
                : repo.Load(storePath, row.Entry.VDiskName);

            if (inv == null)
            {
                _aiPanel.Children.Clear();
                Views.Controls.AiOutputRenderer.RenderInto(_aiPanel, L.Get("Analysis_NoInventory"));
                return;
            }

            // Run stays disabled during the call. The finally block restores it through
            // UpdateRunButton, so the button matches whatever is selected at that point rather
            // than simply becoming enabled.
            _btnRun.IsEnabled = false;
            try
            {
                // Called with the settings and inventory before AIProviderFactory.Create builds
                // the provider from the same settings object.
                Services.AiAnalysisComposer.PrepareProvider(settings, inv);

                var provider = AIProviderFactory.Create(settings.AI, settings);
                // The web-search wording is used only when the setting is on and the created
                // provider reports support for it; with an unsupported provider the plain wording
                // is used even if the setting is on.
                var runningKey = (settings.AI.EnableWebSearch && provider.SupportsWebSearch)
                    ? "Analysis_AI_AnalyzingWeb"
                    : "Analysis_AI_Analyzing";
                var runningMsg = string.Format(L.Get(runningKey), row.Entry.VDiskName);
                // The ticker writes to _aiStatus through the callback. As a using declaration it
                // is disposed when execution leaves the try block, whether by success, early
                // return or exception.
                using var ticker = Services.AiAnalysisComposer.StartStatusTicker(
                    text => _aiStatus.Text = text, runningMsg, settings.AI.ProviderType);

                // Emptied before the request, so the old result disappears while the new one is
                // being produced.
                _aiPanel.Children.Clear();

                var service = new AIAnalysisService(provider, settings.Language)
                    .WithWebSearch(settings.AI.EnableWebSearch);
                // Single-vDisk analysis with the local server version as context; only one
                // inventory is sent.
                var response = await service.AnalyzeSingleVDiskAsync(
                    inv, EvbenorVersionHelper.LocalServerVersionDisplay);

                // A failure reported by the provider returns here without touching
                // _lastAiMarkdown, and no action row is added.
                if (!response.Success)
                {
                    _aiStatus.Text = "";
                    Views.Controls.AiOutputRenderer.RenderInto(_aiPanel,
                        L.Get("Compare_AI_Error") + "\n\n" + response.ErrorMessage);
                    return;
                }

                // ComposeAsync takes the first response together with the provider and inventory
                // and produces the final markdown; its status callback keeps writing to the same
                // status line.
                var composed = await Services.AiAnalysisComposer.ComposeAsync(
                    settings, provider, response, inv,
                    st => _aiStatus.Text = st);

                _aiStatus.Text = "";

                // Stored before rendering, so the copy, PDF and mail actions created next act on
                // exactly this text and vDisk name.
                _lastAiMarkdown = composed;
                _lastAiVDisk    = row.Entry.VDiskName;
                Views.Controls.AiOutputRenderer.RenderInto(_aiPanel, _lastAiMarkdown);
                // Index 0 puts the action row above the rendered markdown.
                _aiPanel.Children.Insert(0, BuildResultActions());
            }
            catch (Exception ex)
            {
                // Exceptions from preparing, creating, calling or composing end here: the error is
                // logged, the status is cleared and the message is rendered under a markdown
                // heading.
                Serilog.Log.Error(ex, "vDisk analysis failed");
                _aiStatus.Text = "";
                Views.Controls.AiOutputRenderer.RenderInto(_aiPanel,
                    "## " + L.Get("Ai_Error_Heading") + "\n\n" + ex.Message);
            }
            finally
            {
                UpdateRunButton();
            }
        }

        // ── Result actions (copy / PDF / mail) ───────────────────────────────

        private FrameworkElement BuildResultActions()
        {
            // A fresh action row is built for each successful result; its buttons and feedback
            // line last only until the next run clears _aiPanel.
            var wrap = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };

            var btnRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

            // Local factory: primary buttons take the ButtonPrimary style, and the others get an
            // outlined look from PrimaryBrush.
            Button Mk(string caption, bool primary)
            {
                var btn = new Button
                {
                    Content = caption,
                    FontSize = 11,
                    Padding = new Thickness(12, 4, 12, 4),
                    Margin = new Thickness(0, 0, 8, 0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                };
                if (primary) btn.Style = (Style)Application.Current.Resources["ButtonPrimary"];
                else
                {
                    btn.Background  = Brushes.Transparent;
                    btn.Foreground  = (Brush)Application.Current.Resources["PrimaryBrush"];
                    btn.BorderBrush = (Brush)Application.Current.Resources["PrimaryBrush"];
                    btn.BorderThickness = new Thickness(1);
                }
                return btn;
            }

            var feedback = new TextBlock
            {
                FontSize = 11, TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)Application.Current.Resources["MutedBrush"],
                Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed,
            };
            // Shared by all buttons. An empty string hides the feedback line, and any other text
            // shows it.
            void Status(string text)
            {
                feedback.Text = text;
                feedback.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            }

            var copyBtn = Mk(L.Get("History_Inv_Copy"), primary: false);
            // Copies the stored markdown, not the rendered controls.
            copyBtn.Click += (_, _) =>
            {
                bool ok = true;
                // Clipboard access can throw while another process holds the clipboard; the
                // outcome is reported on the button instead of being raised.
                try { Clipboard.SetText(_lastAiMarkdown); } catch { ok = false; }
                var original = L.Get("History_Inv_Copy");
                copyBtn.Content = ok ? L.Get("History_Inv_Copied") : L.Get("History_Inv_CopyFailed");
                // The button is disabled for 1.5 seconds while it shows the outcome. The timer
                // stops itself on its first tick and restores the caption and state, so repeated
                // clicks cannot stack timers.
                copyBtn.IsEnabled = false;
                var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
                t.Tick += (_, _) => { t.Stop(); copyBtn.Content = original; copyBtn.IsEnabled = true; };
                t.Start();
            };
            btnRow.Children.Add(copyBtn);

            var saveBtn = Mk(L.Get("Pdf_Save"), primary: true);
            saveBtn.Click += async (_, _) =>
            {
                // Disabled until the handler finishes, including while the dialog is open, so a
                // second save cannot run in parallel.
                saveBtn.IsEnabled = false;
                try
                {
                    var dlg = new Microsoft.Win32.SaveFileDialog
                    {
                        Filter = "PDF|*.pdf",
                        FileName = AiPdfFileName(),
                    };
                    // Cancelling the dialog does nothing and leaves the feedback line unchanged.
                    if (dlg.ShowDialog() == true)
                    {
                        // Rendering and writing run on the thread pool to keep the UI responsive;
                        // a failure in either step lands in the catch and is shown in the feedback
                        // line.
                        var pdf = await Task.Run(RenderAiPdf);
                        await Task.Run(() => System.IO.File.WriteAllBytes(dlg.FileName, pdf));
                        Status(string.Format(L.Get("Pdf_Saved"), dlg.FileName));
                    }
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "AI analysis: save PDF failed");
                    Status(string.Format(L.Get("Pdf_Failed"), ex.Message));
                }
                finally { saveBtn.IsEnabled = true; }
            };
            btnRow.Children.Add(saveBtn);

            // The Open button is added only when an application is registered for .pdf, so the
            // explorer launch below has something to open the file with.
            if (HasPdfAssociation())
            {
                var openBtn = Mk(L.Get("Pdf_Open"), primary: false);
                openBtn.Click += async (_, _) =>
                {
                    openBtn.IsEnabled = false;
                    try
                    {
                        // The temp name is the normal file name with the current seconds inserted
                        // before the extension. For example, ..._1432.pdf becomes ..._1432_07.pdf
                        // when clicked at second 07. AiPdfFileName turns every dot in the vDisk
                        // part into an underscore, so Replace only affects the final extension.
                        var file = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                            AiPdfFileName().Replace(".pdf", "_" + DateTime.Now.ToString("ss") + ".pdf"));
                        var pdf = await Task.Run(RenderAiPdf);
                        await Task.Run(() => System.IO.File.WriteAllBytes(file, pdf));
                        // explorer.exe receives the quoted file path and opens it with the
                        // associated application; the quotes keep a temp folder containing spaces
                        // intact.
                        System.Diagnostics.Process.Start("explorer.exe", "\"" + file + "\"");
                        // On success, clears any earlier error message.
                        Status("");
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Warning(ex, "AI analysis: open PDF failed");
                        Status(string.Format(L.Get("Pdf_Failed"), ex.Message));
                    }
                    finally { openBtn.IsEnabled = true; }
                };
                btnRow.Children.Add(openBtn);
            }

            var mailBtn = Mk(L.Get("Pdf_Mail"), primary: false);
            mailBtn.Click += async (_, _) =>
            {
                mailBtn.IsEnabled = false;
                // The sending text appears at once and is later replaced by the result, a
                // not-configured notice or an error.
                Status(L.Get("Pdf_MailSending"));
                try
                {
                    var settings = SettingsManager.Load();
                    // Mail is refused before any rendering unless it is enabled, host and sender
                    // are set, and the recipients text contains at least one '@'.
                    if (!settings.Notifications.EmailEnabled
                        || string.IsNullOrWhiteSpace(settings.Notifications.Smtp.Host)
                        || string.IsNullOrWhiteSpace(settings.Notifications.Smtp.From)
                        || !settings.Notifications.EmailRecipients.Contains('@'))
                    {
                        Status(L.Get("Pdf_MailNotConfigured"));
                        return;
                    }
                    // Any UI language other than German is sent as English.
                    var lang = L.Culture.TwoLetterISOLanguageName == "de" ? "de" : "en";
                    var subject = L.Get("Ai_Pdf_Title") + " - " + _lastAiVDisk;
                    // PDF rendering and sending both run on a thread pool thread, and the service
                    // is disposed once the send completes. The returned message fills the success
                    // or failure text.
                    var (ok, msg) = await Task.Run(async () =>
                    {
                        var pdf = RenderAiPdf();
                        using var svc = new WelvaTo.Core.Notifications.NotificationService(
                            settings.Notifications, settings.Proxy);
                        return await svc.SendReportPdfAsync(subject,
                            string.Format(L.Get("Ai_Pdf_MailBody"), _lastAiVDisk),
                            pdf, AiPdfFileName(), lang);
                    });
                    Status(ok ? string.Format(L.Get("Pdf_MailSent"), msg)
                              : string.Format(L.Get("Pdf_MailFailed"), msg));
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "AI analysis: mail failed");
                    Status(string.Format(L.Get("Pdf_MailFailed"), ex.Message));
                }
                finally { mailBtn.IsEnabled = true; }
            };
            btnRow.Children.Add(mailBtn);

            wrap.Children.Add(btnRow);
            wrap.Children.Add(feedback);
            return wrap;
        }

        /// <summary>
        /// Renders the stored markdown with the title, vDisk name and a local timestamp. It creates
        /// and reads no WPF controls, which lets the buttons call it inside Task.Run.
        /// </summary>
        private byte[] RenderAiPdf()
        {
            var lang = L.Culture.TwoLetterISOLanguageName == "de" ? "de" : "en";
            // The format comes from the e-mail renderer for the chosen language and is applied
            // with the invariant culture, so the output does not depend on the thread's culture.
            var ts   = DateTime.Now.ToString(WelvaTo.Core.Notifications.EmailRenderer.TimestampFormat(lang),
                                             System.Globalization.CultureInfo.InvariantCulture);
            return AiReportPdfRenderer.Render(_lastAiMarkdown, L.Get("Ai_Pdf_Title"), _lastAiVDisk, ts, lang);
        }

        private string AiPdfFileName()
        {
            // Every character other than letters, digits, '-' and '_' becomes '_'. For example,
            // "Win 11.v2" gives "Win_11_v2". An empty name falls back to "vDisk".
            var safe = new string((_lastAiVDisk.Length > 0 ? _lastAiVDisk : "vDisk")
                .Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());
            // Local time to the minute, so two saves within the same minute propose the same name.
            return "MelnoNia_AI-Analysis_" + safe + "_" + DateTime.Now.ToString("yyyy-MM-dd_HHmm") + ".pdf";
        }

        /// <summary>True when an application is registered for the .pdf extension: first asks
        /// the shell for the executable behind the "open" verb, then falls back to the
        /// current user's ProgId choice in the registry.</summary>
        private static bool HasPdfAssociation()
        {
            // Interop or registry failures count as no association, which only hides the Open
            // button.
            try
            {
                const uint ASSOCF_NONE = 0;
                const uint ASSOCSTR_EXECUTABLE  = 2;               // path of the .exe behind it

                // With a null buffer, the call only reports the needed length, counting the
                // terminating null. A value above 1 means a non-empty executable path, and 0 or 1
                // is treated as no application.
                uint needed = 0;
                AssocQueryString(ASSOCF_NONE, ASSOCSTR_EXECUTABLE, ".pdf", "open", null, ref needed);
                if (needed > 1)
                    return true;

                // No shell application — perhaps the current user's choice still names a ProgId.
                using var choice = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.pdf\UserChoice");
                // Any non-empty ProgId counts; the code does not check whether that ProgId leads
                // to an installed handler.
                var progId = choice?.GetValue("ProgId") as string;
                return !string.IsNullOrEmpty(progId);
            }
            catch { return false; }
        }

        // ── Helpers ──────────────────────────────────────────────────────────
        private string? GetStorePath(string storeName) =>
            _stores.FirstOrDefault(s => string.Equals(s.StoreName, storeName, StringComparison.OrdinalIgnoreCase))?.Path;

        /// <summary>
        /// Returns the expected inventory path only when the file exists. The path is the store
        /// folder plus the disk name and ".inventory.json". GetStorePath finds the folder by store
        /// name, ignoring case, and takes the first match. For example, store folder D:\Store and
        /// disk Base give D:\Store\Base.inventory.json.
        /// </summary>
        private string? TryGetInventoryPath(string storeName, string diskName)
        {
            // Path or I/O exceptions give null, so the row is simply marked as unavailable.
            try
            {
                var path = GetStorePath(storeName);
                // A store missing from _stores, or one with a blank path, means no inventory.
                if (string.IsNullOrWhiteSpace(path)) return null;
                var candidate = System.IO.Path.Combine(path, diskName + ".inventory.json");
                return System.IO.File.Exists(candidate) ? candidate : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Muted, vertically centred caption for the controls row.
        /// </summary>
        private static Label MakeLabel(string t) => new()
        {
            Content = t,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            FontSize = 12,
            Foreground = (Brush)Application.Current.Resources["MutedBrush"],
        };

        // ---- Empty state for AI panel ----

        private static FrameworkElement BuildEmptyState()
        {
            // Centred placeholder made of an icon tile, a heading and a wrapped hint. BuildUI adds
            // it once; the first run's Clear removes it, and it is not put back.
            var sp = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(20, 48, 20, 48),
            };

            // Drawn from the IconAnalysis geometry resource, stretched uniformly into 26 by 26
            // inside a 54 by 54 tile.
            var iconPath = new System.Windows.Shapes.Path
            {
                Data = (Geometry)Application.Current.Resources["IconAnalysis"],
                Stroke = Res("PrimaryBrush"),
                StrokeThickness = 1.7,
                Width = 26,
                Height = 26,
                Stretch = Stretch.Uniform,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var iconBg = new Border
            {
                Width = 54, Height = 54,
                CornerRadius = new CornerRadius(14),
                Background = Res("SurfaceVariantBrush"),
                BorderBrush = Res("BorderBrush"),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 14),
                Child = iconPath,
            };
            sp.Children.Add(iconBg);

            sp.Children.Add(new TextBlock
            {
                Text = L.Get("Analysis_EmptyTitle"),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = Res("OnSurfaceBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 6),
            });
            sp.Children.Add(new TextBlock
            {
                Text = L.Get("Analysis_SelectHint"),
                FontSize = 12.5,
                Foreground = Res("MutedBrush"),
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                MaxWidth = 360,
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            return sp;
        }

        /// <summary>
        /// Casts the application resource to Brush; used by the static empty-state builder.
        /// </summary>
        private static Brush Res(string key) => (Brush)Application.Current.Resources[key];
    }
}
