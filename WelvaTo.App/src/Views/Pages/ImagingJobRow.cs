using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WelvaTo.Core.EVBENOR;
using WelvaTo.Core.Imaging;
using Path = System.Windows.Shapes.Path;

namespace WelvaTo.App.Views.Pages;

/// <summary>
/// One master target of the imaging list: the job state the imaging pipeline reads and writes,
/// and the row that shows it. The columns match <c>ImagingPage.BuildColumnHeaders</c>: Pos. with
/// the select box, FQDN, store, vDisk name, status, Sync, then start, remove and cancel.
/// The state lives in plain fields, so worker threads can read it; every change to the row's
/// controls goes through the row's dispatcher.
/// </summary>
public sealed class ImagingJobRow
{
    private readonly Dictionary<string, EvbenorStore> _storeMap;
    private readonly Action<ImagingJobRow> _onRemove;
    private readonly Action<ImagingJobRow> _onStart;
    private readonly Action<ImagingJobRow> _onCancel;

    private readonly TextBlock _lblPos = new() { FontSize = 12, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly ComboBox _cmbStore = new() { FontSize = 12, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _lblDisk = new() { FontSize = 12, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _lblStatus = new() { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _lblSubStatus = new() { FontSize = 10.5, TextTrimming = TextTrimming.CharacterEllipsis, Visibility = Visibility.Collapsed };
    private readonly CheckBox _chkSync = new() { IsChecked = true, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _btnStart;
    private readonly Button _btnRemove;
    private readonly Button _btnCancel;

    private string _targetFqdn = "";
    private string _selectedStore = "";
    private string _diskName = "";
    private bool _isSelected;
    private bool _syncToAll = true;
    private bool _running;
    private bool _isAborting;
    private bool _isBatchLocked;
    // Set while the store list is rebuilt, so a programmatic selection is not saved as the user's choice.
    private bool _fillingStores;

    public ImagingJobRow(Dictionary<string, EvbenorStore> storeMap, string? store,
        Action<ImagingJobRow> onRemove, Action<ImagingJobRow> onStart, Action<ImagingJobRow> onCancel)
    {
        _storeMap = storeMap;
        _onRemove = onRemove;
        _onStart = onStart;
        _onCancel = onCancel;

        FqdnBox = new TextBox
        {
            IsReadOnly = true,
            FontSize = 12,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = Res("OnSurfaceBrush"),
        };
        // The FQDN is set by the page after BuildRow; the first one also names the vDisk.
        FqdnBox.TextChanged += (_, _) =>
        {
            _targetFqdn = FqdnBox.Text.Trim();
            if (!_running) RefreshDiskName();
        };

        SelectBox = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        SelectBox.Checked += (_, _) => OnSelectBoxChanged();
        SelectBox.Unchecked += (_, _) => OnSelectBoxChanged();

        _chkSync.Click += (_, _) => _syncToAll = _chkSync.IsChecked == true;
        _cmbStore.SelectionChanged += (_, _) =>
        {
            _selectedStore = _cmbStore.SelectedItem as string ?? "";
            if (!_fillingStores) StoreChanged?.Invoke(this);
        };

        _btnStart = MakeIconButton("M8 5v14l11-7z", true, "Start", () => _onStart(this));
        _btnRemove = MakeIconButton("M18 6 6 18M6 6l12 12", false, L.Get("Dlg_RemoveMT_Title"), () => _onRemove(this));
        _btnCancel = MakeIconButton("M6 6h12v12H6z", true, L.Get("Dlg_Btn_Cancel"), () => _onCancel(this));

        _lblPos.Foreground = Res("MutedBrush");
        _lblDisk.Foreground = Res("OnSurfaceBrush");
        _lblStatus.Foreground = Res("MutedBrush");
        _lblSubStatus.Foreground = Res("MutedBrush");
        ImagingPage.ApplyComboStyle(_cmbStore);

        RefreshStores(store);
        UpdateControls();
    }

    // ── State read by the imaging pipeline ─────────────────────────────────────

    public string TargetFqdn => _targetFqdn;
    public string HostName { get; set; } = "";
    public string SelectedStore => _selectedStore;
    public string StoreName => _selectedStore;
    public EvbenorStore? Store { get; set; }
    public int Position { get; private set; }
    public bool IsSelected => _isSelected;
    public bool SyncToAllServers => _syncToAll;
    public bool IsBatchLocked => _isBatchLocked;

    public string DiskName
    {
        get => _diskName;
        set
        {
            _diskName = value ?? "";
            OnUi(() => { _lblDisk.Text = _diskName; _lblDisk.ToolTip = _diskName; });
        }
    }

    public bool Running
    {
        get => _running;
        set
        {
            _running = value;
            // Each run starts with no agent progress seen, so its first progress lines are logged again.
            if (value)
            {
                TcpProgressReceived = false;
                TcpImagingStartLogged = false;
                TcpDiskInfo = null;
            }
            OnUi(UpdateControls);
        }
    }

    public bool IsAborting
    {
        get => _isAborting;
        set
        {
            _isAborting = value;
            OnUi(UpdateControls);
        }
    }

    public Guid JobId { get; set; }
    public CancellationTokenSource? Cts { get; set; }
    public string ImagingTargetEvbenor { get; set; } = "";
    public int SlotOnTarget { get; set; }
    public bool StoreIsSharedUnc { get; set; }
    public long EstimatedUsedBytes { get; set; }
    public bool TcpProgressReceived { get; set; }
    public bool TcpImagingStartLogged { get; set; }
    public string? TcpDiskInfo { get; set; }

    // ── Row UI ──────────────────────────────────────────────────────────────────

    public TextBox FqdnBox { get; }
    public CheckBox SelectBox { get; }
    public UIElement? RowBorder { get; private set; }

    public event Action<ImagingJobRow>? StoreChanged;
    public event Action<ImagingJobRow>? SelectionChanged;

    public UIElement BuildRow()
    {
        // Same columns as the page's header row, so every cell sits under its heading.
        var grid = new Grid();
        ImagingPage.AddJobColumns(grid);

        var posPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
        posPanel.Children.Add(SelectBox);
        posPanel.Children.Add(_lblPos);

        var statusPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
        statusPanel.Children.Add(_lblStatus);
        statusPanel.Children.Add(_lblSubStatus);

        UIElement[] cells = [posPanel, FqdnBox, _cmbStore, _lblDisk, statusPanel, _chkSync, _btnStart, _btnRemove, _btnCancel];
        for (int i = 0; i < cells.Length; i++)
        {
            Grid.SetColumn(cells[i], i);
            grid.Children.Add(cells[i]);
        }

        RowBorder = new Border
        {
            Margin = new Thickness(10, 2, 10, 2),
            Padding = new Thickness(6, 4, 6, 4),
            CornerRadius = new CornerRadius(6),
            Background = Res("SurfaceBrush"),
            Child = grid,
        };
        return RowBorder;
    }

    public void SetPosition(int position)
    {
        Position = position;
        OnUi(() => _lblPos.Text = position.ToString());
    }

    /// <summary>Sets the status line from any thread; without a tone the line keeps its colour.</summary>
    public void SetStatus(string text, Brush? tone = null)
    {
        OnUi(() =>
        {
            _lblStatus.Text = text;
            _lblStatus.ToolTip = text;
            if (tone != null) _lblStatus.Foreground = tone;
        });
    }

    /// <summary>Sets the second status line; an empty text hides it.</summary>
    public void SetSubStatus(string? text, Brush tone)
    {
        OnUi(() =>
        {
            _lblSubStatus.Text = text ?? "";
            _lblSubStatus.ToolTip = text;
            _lblSubStatus.Foreground = tone;
            _lblSubStatus.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        });
    }

    /// <summary>Shows when a long copy last reported progress.</summary>
    public void RecordProgress() => SetSubStatus(DateTime.Now.ToString("HH:mm:ss"), PageStyles.Muted);

    /// <summary>Freezes the row's scope (store, sync, selection, start) while a batch holds it.</summary>
    public void SetBatchLock(bool locked)
    {
        _isBatchLocked = locked;
        OnUi(UpdateControls);
    }

    /// <summary>Stamps a new vDisk name from the host and the current time.</summary>
    public void RefreshDiskName() => DiskName = BuildDiskName();

    public string BuildDiskName() =>
        VDiskNameBuilder.BuildVDiskBaseName(string.IsNullOrWhiteSpace(HostName) ? TargetFqdn : HostName, DateTime.Now);

    /// <summary>Refills the store list from the store map and selects <paramref name="storeName"/> when it exists.</summary>
    public void RefreshStores(string? storeName)
    {
        _fillingStores = true;
        try
        {
            _cmbStore.Items.Clear();
            foreach (string name in _storeMap.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
                _cmbStore.Items.Add(name);
            string? pick = _storeMap.Keys.FirstOrDefault(k => string.Equals(k, storeName, StringComparison.OrdinalIgnoreCase));
            _cmbStore.SelectedItem = pick;
            _selectedStore = pick ?? "";
        }
        finally
        {
            _fillingStores = false;
        }
    }

    /// <summary>Returns why the row cannot start, or null when it can.</summary>
    public string? Validate()
    {
        if (string.IsNullOrWhiteSpace(TargetFqdn))
            return "FQDN missing";
        if (_storeMap.Count == 0)
            return L.Get("Imaging_Error_StoresNotLoaded");
        if (string.IsNullOrEmpty(SelectedStore) || !_storeMap.ContainsKey(SelectedStore))
            return "No store selected";
        return null;
    }

    private void OnSelectBoxChanged()
    {
        _isSelected = SelectBox.IsChecked == true;
        SelectionChanged?.Invoke(this);
    }

    private void UpdateControls()
    {
        bool idle = !_running && !_isBatchLocked;
        SelectBox.IsEnabled = idle;
        _cmbStore.IsEnabled = idle;
        _chkSync.IsEnabled = idle;
        _btnStart.IsEnabled = idle;
        _btnCancel.IsEnabled = _running && !_isAborting;
    }

    private void OnUi(Action action)
    {
        // BeginInvoke keeps worker threads from waiting on the UI; updates keep their order.
        if (_lblStatus.Dispatcher.CheckAccess()) action();
        else _lblStatus.Dispatcher.BeginInvoke(action);
    }

    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    private static Button MakeIconButton(string geometry, bool fill, string tip, Action onClick)
    {
        var icon = new Path
        {
            Data = Geometry.Parse(geometry),
            Stretch = Stretch.Uniform,
            Width = 12,
            Height = 12,
        };
        if (fill) icon.Fill = Res("PrimaryBrush");
        else
        {
            icon.Stroke = Res("MutedBrush");
            icon.StrokeThickness = 2;
            icon.StrokeStartLineCap = PenLineCap.Round;
            icon.StrokeEndLineCap = PenLineCap.Round;
        }
        var btn = new Button
        {
            Content = icon,
            Width = 28,
            Height = 28,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            ToolTip = tip,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        btn.Click += (_, _) => onClick();
        return btn;
    }
}
