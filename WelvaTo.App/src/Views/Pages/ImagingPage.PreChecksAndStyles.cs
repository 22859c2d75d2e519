/*
 * Builds the visual pieces of the imaging page's log and its pre-flight checks on a target
 * machine. The severity helpers turn a log level into a frozen border brush, a text brush and a
 * small icon, which the log rows use. The target-tracking methods keep the set of running targets
 * and the log filter dropdown in step, marshalling onto the UI thread and rebuilding the log when
 * the chosen filter disappears. The async checks run PowerShell, locally or through
 * BuildRemoteScript. They return a localized abort reason or null, or only raise a notification.
 * Shared style helpers read brushes from application resources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using WelvaTo.App.Services;
using WelvaTo.Core;
using WelvaTo.Core.Help;
using WelvaTo.Core.Imaging;
using Serilog;
using Path = System.Windows.Shapes.Path;

namespace WelvaTo.App.Views.Pages;

// ================================================================
//  IMAGING PAGE
// ================================================================

public sealed partial class ImagingPage : Page
{
    // --- Log severity visuals: (border, text, icon) ---
    static (Brush, Brush, FrameworkElement) SevVisual(LogSev sev)
    {
        // Each call creates fresh brushes and a new icon element, because a WPF element can only
        // have one visual parent and each log row needs its own icon. Severities not listed fall
        // to the default: transparent border, light text and a grey dot.
        switch (sev)
        {
            case LogSev.Ok:
                return (Argb(140, 86, 180, 233), Rgb(191, 227, 246),
                    SevIcon("M9 16.2 4.8 12l-1.4 1.4L9 19 21 7l-1.4-1.4z", Rgb(86, 180, 233), true));
            case LogSev.Action:
                return (Argb(140, 230, 159, 0), Rgb(242, 212, 154), SevDot(Rgb(230, 159, 0)));
            case LogSev.Warn:
                return (Argb(179, 240, 228, 66), Rgb(244, 239, 174),
                    SevIcon("M12 2 1 21h22z", Rgb(240, 228, 66), true));
            case LogSev.Error:
                return (Argb(179, 225, 87, 89), Rgb(242, 182, 183),
                    SevIcon("M18 6 6 18M6 6l12 12", Rgb(225, 87, 89), false));
            default:
                return (Brushes.Transparent, Rgb(200, 200, 212), SevDot(Rgb(144, 144, 160)));
        }
    }

    static SolidColorBrush Rgb(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Freezing makes the brush read-only, so WPF can share it across rows and threads without
        // change tracking.
        brush.Freeze();
        return brush;
    }

    static SolidColorBrush Argb(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// When fill is true the geometry is painted solid; otherwise it is drawn as a 2.4-wide outline
    /// with round caps, for shapes that are open strokes. The Viewbox keeps the result at 14x14
    /// whatever the geometry's own size.
    /// </summary>
    static FrameworkElement SevIcon(string geo, Brush col, bool fill)
    {
        var path = new Path
        {
            Data = Geometry.Parse(geo),
            Stretch = Stretch.Uniform,
            Width = 14,
            Height = 14
        };
        if (fill)
        {
            path.Fill = col;
        }
        else
        {
            path.Stroke = col;
            path.StrokeThickness = 2.4;
            path.StrokeStartLineCap = PenLineCap.Round;
            path.StrokeEndLineCap = PenLineCap.Round;
        }
        return new Viewbox { Child = path, Width = 14, Height = 14, Stretch = Stretch.Uniform };
    }

    static FrameworkElement SevDot(Brush col)
    {
        return new Ellipse
        {
            Width = 8,
            Height = 8,
            Fill = col,
            HorizontalAlignment = HorizontalAlignment.Center
        };
    }

    /// <summary>
    /// Uses the same 14x14 Viewbox sizing as SevIcon, with the geometry always filled.
    /// </summary>
    static FrameworkElement SevReload(Brush col)
    {
        var path = new Path
        {
            Data = Geometry.Parse("M12 4V1L8 5l4 4V6c3.31 0 6 2.69 6 6 0 1.01-.25 1.97-.7 2.8l1.46 1.46C19.54 15.03 20 13.57 20 12c0-4.42-3.58-8-8-8zm0 14c-3.31 0-6-2.69-6-6 0-1.01.25-1.97.7-2.8L5.24 7.74C4.46 8.97 4 10.43 4 12c0 4.42 3.58 8 8 8v3l4-4-4-4v3z"),
            Fill = col,
            Width = 14,
            Height = 14,
            Stretch = Stretch.Uniform
        };
        return new Viewbox { Child = path, Width = 14, Height = 14, Stretch = Stretch.Uniform };
    }

    /// <summary>
    /// Matches case-insensitively and anywhere in the message. For example "Target reboot pending"
    /// matches "reboot". An empty _spinnerTokens list would make every message return false.
    /// </summary>
    static bool IsRunningStep(string msg)
    {
        foreach (var token in _spinnerTokens)
        {
            if (msg.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }
        return false;
    }

    void ShowCopiedFeedback(Button btn)
    {
        // Only buttons whose content is a Path, as built by MakeLogToolButton, get feedback; other
        // buttons are left unchanged.
        if (btn.Content is not Path path) return;

        path.Data = Geometry.Parse("M4 11l5 5 9-11");
        path.Stroke = new SolidColorBrush(Color.FromRgb(86, 180, 233));
        btn.ToolTip = L.Get("Imaging_Log_Copied");

        // Stopping the previous timer before replacing it means rapid repeat clicks leave only one
        // pending revert, so the icon returns to normal 1400 ms after the last click.
        _copyFbTimer?.Stop();
        _copyFbTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1400) };
        _copyFbTimer.Tick += (_, _) =>
        {
            // Stopping inside Tick makes the timer fire once; without it the revert would repeat
            // every 1400 ms.
            _copyFbTimer?.Stop();
            path.Data = Geometry.Parse("M9 9h11v11H9z M5 15V5a2 2 0 0 1 2-2h8");
            path.Stroke = Res("MutedBrush");
            btn.ToolTip = L.Get("Imaging_Log_Copy");
        };
        _copyFbTimer.Start();
    }

    static Button MakeLogToolButton(string geo, string tip)
    {
        var icon = new Path
        {
            Data = Geometry.Parse(geo),
            Stroke = Res("MutedBrush"),
            StrokeThickness = 1.6,
            Stretch = Stretch.Uniform,
            Width = 15,
            Height = 15,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        };

        var btn = new Button
        {
            Content = icon,
            Width = 30,
            Height = 30,
            Background = Res("SurfaceVariantBrush"),
            BorderBrush = Res("BorderBrush"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
            Cursor = Cursors.Hand,
            ToolTip = tip
        };

        // A custom template replaces the default button chrome. Background and BorderBrush are
        // bound to the button so the values set above show, but thickness and corner radius are
        // fixed in the template, so changing BorderThickness on the button has no effect.
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetBinding(Border.BackgroundProperty,
            new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
        border.SetBinding(Border.BorderBrushProperty,
            new Binding("BorderBrush") { RelativeSource = RelativeSource.TemplatedParent });
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        template.VisualTree = border;
        btn.Template = template;
        return btn;
    }

    // --- Active target tracking + Log filter ---
    void AddActiveTarget(string fqdn)
    {
        // Invoke runs synchronously on the UI thread, so callers on worker threads may add
        // targets. _allKnownTargets keeps every target ever added, while _activeTargets loses them
        // again in RemoveActiveTarget.
        Dispatcher.Invoke(() =>
        {
            _activeTargets.Add(fqdn);
            _allKnownTargets.Add(fqdn);
            UpdateFilterDropdown();
            RefreshRunState();
        });
    }

    void RemoveActiveTarget(string fqdn)
    {
        Dispatcher.Invoke(() =>
        {
            _activeTargets.Remove(fqdn);
            // The filter is cleared before the dropdown is rebuilt so UpdateFilterDropdown selects
            // "All". The log is rebuilt only when the removed target was the one filtered on.
            bool wasFilter = string.Equals(_activeFilter, fqdn, StringComparison.OrdinalIgnoreCase);
            if (wasFilter) _activeFilter = null;
            UpdateFilterDropdown();
            if (wasFilter) RebuildLogBox();
            RefreshRunState();
        });
    }

    void UpdateFilterDropdown()
    {
        // Detaching the handler stops Items.Clear and the SelectedIndex changes below from firing
        // OnFilterChanged, which would rebuild the log on every refresh.
        _cmbLogFilter.SelectionChanged -= OnFilterChanged;
        _filterDisplayToFqdn.Clear();
        _cmbLogFilter.Items.Clear();
        _cmbLogFilter.Items.Add(L.Get("Imaging_Log_Filter_All"));
        // Items show short host names, and the map turns them back into FQDNs. If two FQDNs share
        // a host name, the map keeps the one later in sort order, while both names appear as
        // items.
        foreach (var fqdn in _activeTargets.OrderBy(f => f))
        {
            string shortName = VDiskNameBuilder.ExtractHostName(fqdn);
            _filterDisplayToFqdn[shortName] = fqdn;
            _cmbLogFilter.Items.Add(shortName);
        }

        if (_activeFilter is null || !_activeTargets.Contains(_activeFilter))
        {
            _cmbLogFilter.SelectedIndex = 0;
        }
        else
        {
            string shortName = VDiskNameBuilder.ExtractHostName(_activeFilter);
            int idx = _cmbLogFilter.Items.IndexOf(shortName);
            // IndexOf finds the first matching item; if the name is absent the selection falls
            // back to "All".
            _cmbLogFilter.SelectedIndex = idx >= 0 ? idx : 0;
        }
        _cmbLogFilter.SelectionChanged += OnFilterChanged;
    }

    void OnFilterChanged(object sender, SelectionChangedEventArgs e)
    {
        var displayName = _cmbLogFilter.SelectedItem as string;
        // "All" is recognised by its localized text, so it must match the string added in
        // UpdateFilterDropdown.
        if (displayName is null || displayName == L.Get("Imaging_Log_Filter_All"))
        {
            _activeFilter = null;
        }
        else
        {
            // If the name is not in the map, TryGetValue leaves _activeFilter null, which rebuilds
            // the log unfiltered.
            _filterDisplayToFqdn.TryGetValue(displayName, out _activeFilter);
        }
        RebuildLogBox();
    }

    // --- MT boot-source pre-check: currently streaming? -> abort ---
    async Task<string?> CheckMtBootSourceAsync(string target, ImagingJobRow job, CancellationToken ct)
    {
        job.SetStatus(L.Get("Imaging_Status_CheckSessions"), PageStyles.Muted);
        string shortName = ShortHostname(target);
        // The name is escaped because it sits inside single quotes in the script. The script
        // prints one marker line: STREAMING with the server and disk file name, or NOT_STREAMING,
        // which leads to a null return.
        string probeOutput = await RunPowerShellAndGetOutputAsync(
            "Add-PSSnapin Citrix.EVBENOR.Snapin -ErrorAction SilentlyContinue;" +
            $"$d = Get-EvbenorDevice -DeviceName '{EscapePs(shortName)}' -ErrorAction SilentlyContinue;" +
            "if ($d -and (-not [string]::IsNullOrEmpty($d.ServerName))) {" +
            "  Write-Output \"STREAMING:$($d.ServerName):$($d.DiskFileName)\"" +
            "} else { Write-Output 'NOT_STREAMING' }", ct);

        if (probeOutput.TrimStart().StartsWith("STREAMING:", StringComparison.OrdinalIgnoreCase))
        {
            // Substring(10) drops the "STREAMING:" prefix. For example
            // "STREAMING:srv.example:disk.vhdx" gives server "srv.example" and disk "disk.vhdx";
            // missing parts become "?".
            var parts = probeOutput.Trim().Substring(10).Split(':');
            string serverFqdn = parts.Length > 0 ? parts[0] : "?";
            string diskFileName = parts.Length > 1 ? parts[1] : "?";
            return string.Format(L.Get("Log_MtIsStreaming"), shortName, diskFileName, serverFqdn);
        }
        return null;
    }

    // --- Session check: returns abort reason or null ---
    async Task<string?> CheckAndHandleSessionsAsync(string target, string resolvedTarget, ImagingJobRow job, CancellationToken ct)
    {
        Log($"[{target}] {L.Get("Log_CheckingSessions")}");
        job.SetStatus(L.Get("Imaging_Status_CheckSessions"), PageStyles.Muted);

        // The remote script enumerates terminal sessions through wtsapi32 and prints one line per
        // session as "SES:id|name|user|state", where info class 5 supplies the user name. If
        // enumeration fails the output is empty, no lines parse, and the method treats the machine
        // as free of sessions.
        string allSessions = await RunPowerShellAndGetOutputAsync(BuildRemoteScript(resolvedTarget,
            "Add-Type -TypeDefinition 'using System; using System.Runtime.InteropServices; using System.Text; " +
            "public class WtsEnum { " +
            "  [StructLayout(LayoutKind.Sequential)] public struct SI { public int Id; public IntPtr Name; public int State; } " +
            "  [DllImport(\"wtsapi32.dll\", CharSet=CharSet.Unicode)] public static extern int WTSEnumerateSessionsW(IntPtr h, int r, int v, out IntPtr p, out int c); " +
            "  [DllImport(\"wtsapi32.dll\", CharSet=CharSet.Unicode)] public static extern int WTSQuerySessionInformationW(IntPtr h, int id, int cl, out IntPtr b, out int l); " +
            "  [DllImport(\"wtsapi32.dll\")] public static extern void WTSFreeMemory(IntPtr p); " +
            "  public static string Run() { " +
            "    IntPtr pi; int cnt; if (WTSEnumerateSessionsW(IntPtr.Zero, 0, 1, out pi, out cnt) == 0) return String.Empty; " +
            "    StringBuilder sb = new StringBuilder(); int sz = Marshal.SizeOf(typeof(SI)); long cur = pi.ToInt64(); " +
            "    for (int i = 0; i < cnt; i++) { " +
            "      SI si = (SI)Marshal.PtrToStructure((IntPtr)cur, typeof(SI)); cur += sz; " +
            "      string nm = si.Name == IntPtr.Zero ? String.Empty : Marshal.PtrToStringUni(si.Name); " +
            "      string usr = String.Empty; IntPtr ub; int ul; " +
            "      if (WTSQuerySessionInformationW(IntPtr.Zero, si.Id, 5, out ub, out ul) != 0) { usr = Marshal.PtrToStringUni(ub); WTSFreeMemory(ub); } " +
            "      sb.Append(\"SES:\").Append(si.Id).Append(\"|\").Append(nm).Append(\"|\").Append(usr).Append(\"|\").Append(si.State).Append(Environment.NewLine); } " +
            "    WTSFreeMemory(pi); return sb.ToString(); } }' -ErrorAction SilentlyContinue; " +
            "try { [WtsEnum]::Run() } catch {}"), ct);

        bool forceLogoff = _settings.ForceLogoffSessions;
        bool performed_logoff = false;

        var lines = allSessions.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
            if (!line.StartsWith("SES:")) continue;
            var f = line.Substring(4).Split('|');
            if (f.Length < 4) continue;
            string sid = f[0].Trim();
            string wsName = f[1].Trim();
            string user = f[2].Trim();
            // A state that does not parse becomes -1 and is skipped by the filter below.
            int state = int.TryParse(f[3].Trim(), out var s) ? s : -1;
            // Sessions without a user are ignored. Only states 0, 1 and 4 are handled, and 4
            // counts as disconnected. For example "SES:3|RDP-Tcp#1|user1|0" is an active
            // non-console session.
            if (string.IsNullOrEmpty(user)) continue;
            bool isDisc = state == 4;
            if (state != 0 && state != 1 && !isDisc) continue;
            bool isConsole = wsName.StartsWith("console", StringComparison.OrdinalIgnoreCase);

            // Connected sessions abort the job unless ForceLogoffSessions is set, with separate
            // help topics for console and other sessions. Disconnected sessions are always logged
            // off. The loop returns at the first blocking session, so disconnected sessions
            // earlier in the list may already have been logged off.
            if (!isDisc)
            {
                if (isConsole)
                {
                    if (!forceLogoff)
                    {
                        NotificationCenter.Add(HelpTopic.ActiveSessionConsole, NotificationSeverity.Action, target);
                        return string.Format(L.Get("Log_AbortConsoleSession"), user);
                    }
                    Log($"[{target}] {string.Format(L.Get("Log_LogoffConsole"), user)}");
                }
                else
                {
                    if (!forceLogoff)
                    {
                        NotificationCenter.Add(HelpTopic.ActiveSessionRdp, NotificationSeverity.Action, target);
                        return string.Format(L.Get("Log_AbortRdpActive"), wsName, user);
                    }
                    Log($"[{target}] {string.Format(L.Get("Log_LogoffRdpActive"), wsName, user)}");
                }
                await RunPowerShellAsync(BuildRemoteScript(resolvedTarget, $"logoff {sid}"), ct);
                performed_logoff = true;
            }
            else
            {
                Log($"[{target}] {string.Format(L.Get("Log_LogoffRdpDisc"), wsName, user)}");
                await RunPowerShellAsync(BuildRemoteScript(resolvedTarget, $"logoff {sid}"), ct);
                performed_logoff = true;
            }
        }

        // If we logged anything off, wait for sessions to actually disappear before returning.
        // logoff is async on Windows: the WTS session is destroyed only after user profile unload,
        // which can take 30-60s.
        if (performed_logoff)
        {
            Log($"[{target}] {L.Get("Log_WaitingLogoffCleanup")}");
            // Polls every 5 seconds for up to 90 seconds. Task.Delay throws if the token is
            // cancelled. The poll script reports SESSIONS_CLEAR when no session in state 0, 1 or 4
            // has a user, and also when the script throws.
            var logoffDeadline = DateTime.Now.AddSeconds(90);
            bool cleanupDone = false;
            while (DateTime.Now < logoffDeadline)
            {
                await Task.Delay(5000, ct);
                string poll = await RunPowerShellAndGetOutputAsync(BuildRemoteScript(resolvedTarget,
                    "Add-Type -TypeDefinition 'using System; using System.Runtime.InteropServices; public class WtsPoll { " +
                    "  [StructLayout(LayoutKind.Sequential)] public struct SI { public int Id; public IntPtr Name; public int State; } " +
                    "  [DllImport(\"wtsapi32.dll\", CharSet=CharSet.Unicode)] public static extern int WTSEnumerateSessionsW(IntPtr h, int r, int v, out IntPtr p, out int c); " +
                    "  [DllImport(\"wtsapi32.dll\", CharSet=CharSet.Unicode)] public static extern int WTSQuerySessionInformationW(IntPtr h, int id, int cl, out IntPtr b, out int l); " +
                    "  [DllImport(\"wtsapi32.dll\")] public static extern void WTSFreeMemory(IntPtr p); " +
                    "  public static bool Any() { " +
                    "    IntPtr pi; int cnt; if (WTSEnumerateSessionsW(IntPtr.Zero, 0, 1, out pi, out cnt) == 0) return false; " +
                    "    bool any = false; int sz = Marshal.SizeOf(typeof(SI)); long cur = pi.ToInt64(); " +
                    "    for (int i = 0; i < cnt; i++) { " +
                    "      SI si = (SI)Marshal.PtrToStructure((IntPtr)cur, typeof(SI)); cur += sz; " +
                    "      if (si.State != 0 && si.State != 1 && si.State != 4) continue; " +
                    "      IntPtr ub; int ul; string usr = String.Empty; " +
                    "      if (WTSQuerySessionInformationW(IntPtr.Zero, si.Id, 5, out ub, out ul) != 0) { usr = Marshal.PtrToStringUni(ub); WTSFreeMemory(ub); } " +
                    "      if (!String.IsNullOrEmpty(usr)) { any = true; break; } } " +
                    "    WTSFreeMemory(pi); return any; } }' -ErrorAction SilentlyContinue; " +
                    "try { if ([WtsPoll]::Any()) { Write-Output 'SESSIONS_ACTIVE' } else { Write-Output 'SESSIONS_CLEAR' } } catch { Write-Output 'SESSIONS_CLEAR' }"), ct);
                if (poll.Contains("SESSIONS_CLEAR")) { cleanupDone = true; break; }
            }
            // A timeout is only logged; the method still returns null, so imaging goes on.
            Log($"[{target}] {L.Get(cleanupDone ? "Log_LogoffCleanupDone" : "Log_LogoffCleanupTimeout")}");
        }

        Log($"[{target}] {L.Get("Log_NoActiveSessions")}");
        return null;
    }

    // --- MT static IP check ---
    async Task CheckMtStaticIpAsync(string target, string resolvedTarget, CancellationToken ct)
    {
        // Detect adapters with manual/static IPv4 assignment (non-blocking).
        // IPv6 entries are excluded by the script's -notlike '*:*' filter.
        try
        {
            // For each IP-enabled adapter with DHCP off, the script prints "STATIC:" plus the
            // adapter description and its IPv4 addresses, sorted and joined with ", ". The final
            // sort keeps the order of the notification text stable.
            const string cmd =
                "Get-CimInstance Win32_NetworkAdapterConfiguration -Filter 'IPEnabled=true' |" +
                " Where-Object { -not $_.DHCPEnabled } |" +
                " ForEach-Object {" +
                "   $ips = ($_.IPAddress | Where-Object { $_ -notlike '*:*' } | Sort-Object) -join ', ';" +
                "   if ($ips) { Write-Output ('STATIC:' + $_.Description + ' = ' + $ips) }" +
                " } | Sort-Object";

            var (ok, output, _) = await RunPowerShellDetailedAsync(BuildRemoteScript(resolvedTarget, cmd), ct);

            // A failed script run is dropped silently, since this check only warns and never
            // blocks.
            if (!ok) return;

            // l[7..] removes the "STATIC:" prefix. Adapters are then joined with "; " after the
            // target name in one Action notification.
            var lines = output.Split('\n')
                .Select(l => l.Trim())
                .Where(l => l.StartsWith("STATIC:", StringComparison.Ordinal))
                .Select(l => l[7..].Trim())
                .Where(s => s.Length > 0)
                .ToList();

            if (lines.Count > 0)
            {
                NotificationCenter.Add(HelpTopic.MasterTargetStaticIp, NotificationSeverity.Action,
                    $"{target} ({string.Join("; ", lines)})");
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "MT static IP check failed (non-blocking)");
        }
    }

    // --- Style helpers ---
    static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    static void ApplyTextBoxStyle(TextBox tb)
    {
        tb.Background = (Brush)Application.Current.Resources["SurfaceVariantBrush"];
            tb.Foreground = (Brush)Application.Current.Resources["OnSurfaceBrush"];
            tb.BorderBrush = (Brush)Application.Current.Resources["BorderBrush"];
            tb.BorderThickness = new Thickness(1);
        tb.Padding = new Thickness(10, 6, 10, 6);
        tb.FontSize = 13;
    }

    internal static void ApplyComboStyle(ComboBox cb)
    {
        cb.Background = (Brush)Application.Current.Resources["SurfaceVariantBrush"];
        cb.Foreground = (Brush)Application.Current.Resources["OnSurfaceBrush"];
        cb.BorderBrush = (Brush)Application.Current.Resources["BorderBrush"];
        cb.FontSize = 12;
        // Applies the app's implicit ComboBoxItem style only when one is defined, so the dropdown
        // items match the themed combo box.
        var itemStyle = Application.Current.TryFindResource(typeof(ComboBoxItem)) as Style;
        if (itemStyle is not null) cb.ItemContainerStyle = itemStyle;
    }

    static Button MakeButton(string label, bool primary)
    {
        Button b = new()
        {
            Content = label,
            Padding = new Thickness(16, 8, 16, 8),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand
        };
        // Primary buttons are filled with PrimaryBrush and use black text. Others are outlined,
        // with transparent fill and PrimaryBrush for text and a 1-wide border.
        if (primary)
        {
            b.Background = (Brush)Application.Current.Resources["PrimaryBrush"];
            b.Foreground = Brushes.Black;
        }
        else
        {
            b.Background = Brushes.Transparent;
            b.Foreground = (Brush)Application.Current.Resources["PrimaryBrush"];
            b.BorderThickness = new Thickness(1);
            b.BorderBrush = (Brush)Application.Current.Resources["PrimaryBrush"];
        }
        return b;
    }

    static readonly object _savedTargetsLock = new();
    /// <summary>
    /// Property names match without regard to case when JSON is read with these options.
    /// </summary>
    static readonly JsonSerializerOptions _jsonOpts =
        new() { PropertyNameCaseInsensitive = true };

    // These are the shared log palette's own frozen instances.
    static readonly System.Windows.Media.FontFamily _logMonoFont = WelvaTo.App.Views.Controls.LogPalette.MonoFont;
    static readonly System.Windows.Media.FontFamily _logUiFont = WelvaTo.App.Views.Controls.LogPalette.UiFont;
    static readonly SolidColorBrush _logTimeBrush = WelvaTo.App.Views.Controls.LogPalette.TimeBrush;
    static readonly SolidColorBrush _logChipBg = WelvaTo.App.Views.Controls.LogPalette.ChipBg;
    static readonly SolidColorBrush _logChipBorder = WelvaTo.App.Views.Controls.LogPalette.ChipBorder;
    static readonly SolidColorBrush _logChipText = WelvaTo.App.Views.Controls.LogPalette.ChipText;
    static readonly SolidColorBrush _logPhaseHeaderBg = WelvaTo.App.Views.Controls.LogPalette.PhaseHeaderBg;
    /// <summary>
    /// Holds both German and English wording, matched by IsRunningStep against log messages in
    /// either language.
    /// </summary>
    static readonly string[] _spinnerTokens = { "abgemeldet", "logged off", "logging off", "Neustart", "reboot", "restart" };

    int CountWritersOn(string server) => _progressBoard.CountImagingWritersOn(server);

    void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Log lines appended while the page was hidden would otherwise leave the view scrolled
        // away from the newest entry.
        if (IsVisible) _logScroll.ScrollToBottom();
    }

}
