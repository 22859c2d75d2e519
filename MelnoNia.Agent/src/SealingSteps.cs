namespace MelnoNia.Agent;

/// <summary>
/// The sealing switches of the command line. Each registry value that is set remembers the value
/// it replaced, so Undo puts the master target back once imaging is over; the Adobe updaters are
/// restored from the AdobeSealing marker. A failed step is reported and the next one runs.
/// </summary>
internal sealed class SealingSteps
{
    private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";
    private const int ServiceDisabled = 4;

    /// <summary>
    /// One entry per registry value actually written, in write order. A null Previous means the
    /// value did not exist before, and Undo then deletes it.
    /// </summary>
    private readonly List<(string KeyPath, string ValueName, int? Previous)> _changed = new();
    private readonly Action<string> _log;

    public SealingSteps(Action<string> log)
    {
        _log = log;
    }

    public void Apply(AgentOptions o)
    {
        if (o.DisableMachinePwChange)
            SetDword(ServicesKey + @"Netlogon\Parameters", "DisablePasswordChange", 1);
        if (o.DisableRdsFairShare)
        {
            SetDword(ServicesKey + @"TSFairShare\Disk", "EnableFairShare", 0);
            SetDword(ServicesKey + @"TSFairShare\NetFS", "EnableFairShare", 0);
            SetDword(@"SYSTEM\CurrentControlSet\Control\Session Manager\Quota System", "EnableCpuQuota", 0);
        }
        // SanPolicy 1 = OnlineAll.
        if (o.SetSanPolicyOnline)
            SetDword(ServicesKey + @"partmgr\Parameters", "SanPolicy", 1);
        if (o.DisableUpdates) DisableAdobeUpdates();
        if (o.Cleanup) CleanWindowsTemp();
        if (o.CheckReboot) CheckPendingReboot();
    }

    public void Undo()
    {
        // Walking backwards restores in reverse write order, so if one value was set twice, its
        // earliest Previous is written last and wins.
        for (int i = _changed.Count - 1; i >= 0; i--)
        {
            var (keyPath, valueName, previous) = _changed[i];
            try
            {
                if (previous is null) RegistryHelper.DeleteValue(keyPath, valueName);
                else RegistryHelper.WriteDword(keyPath, valueName, previous.Value);
                _log($"Unseal: HKLM\\{keyPath}\\{valueName} = {previous?.ToString() ?? "(entfernt)"}");
            }
            catch (Exception ex) { _log($"Unseal: HKLM\\{keyPath}\\{valueName}: {ex.Message}"); }
        }
        // Emptied so that a second Undo does not write the old values again.
        _changed.Clear();
        // The Adobe updaters are restored from the registry marker, not from _changed, so this
        // runs even when no DWORD was changed here.
        RestoreAdobeUpdates();
    }

    private void SetDword(string keyPath, string valueName, int value)
    {
        try
        {
            // The old value is read before the write. If either call throws, nothing is added, so
            // Undo never touches a value this step did not change.
            var previous = RegistryHelper.ReadDword(keyPath, valueName);
            RegistryHelper.WriteDword(keyPath, valueName, value);
            _changed.Add((keyPath, valueName, previous));
            _log($"Seal: HKLM\\{keyPath}\\{valueName} = {value} (vorher {previous?.ToString() ?? "-"})");
        }
        catch (Exception ex) { _log($"Seal: HKLM\\{keyPath}\\{valueName}: {ex.Message}"); }
    }

    /// <summary>
    /// Sets the Adobe updater services to disabled and disables the update task. What was changed
    /// is written to the marker value as "service=start;...;task" for RestoreAdobeUpdates.
    /// </summary>
    private void DisableAdobeUpdates()
    {
        var restore = new List<string>();
        foreach (var svc in AdobeSealing.UpdaterServices)
        {
            // A missing service key reads as null: the updater is not installed.
            var start = RegistryHelper.ReadDword(ServicesKey + svc, "Start");
            // Skipped services (absent, or already at 4) get no marker entry, so a restore leaves
            // them as they were.
            if (start is null or ServiceDisabled) continue;
            try
            {
                RegistryHelper.WriteDword(ServicesKey + svc, "Start", ServiceDisabled);
                // Recorded as name=oldStart only after the write succeeded. For example, Start 3
                // gives "svc=3".
                restore.Add(svc + "=" + start);
                _log($"Seal: Dienst {svc} deaktiviert (vorher Start={start})");
            }
            catch (Exception ex) { _log($"Seal: Dienst {svc}: {ex.Message}"); }
        }

        var task = InventoryCollector.RunPowerShell(
            $"$t = Get-ScheduledTask -TaskName '{AdobeSealing.UpdateTask}' -ErrorAction SilentlyContinue; " +
            "if ($t -and $t.State -ne 'Disabled') { $t | Disable-ScheduledTask | Out-Null; 'DISABLED' }");
        // The script prints DISABLED only when it disabled a task that was enabled, so "task" is
        // recorded only then.
        if (task == "DISABLED")
        {
            restore.Add("task");
            _log($"Seal: Aufgabe '{AdobeSealing.UpdateTask}' deaktiviert");
        }

        // With nothing changed, no marker is written, and a marker left from an earlier run stays
        // as it is.
        if (restore.Count == 0) return;
        try { RegistryHelper.WriteStringCreate(AdobeSealing.MarkerKey, AdobeSealing.MarkerValue, string.Join(";", restore)); }
        catch (Exception ex) { _log($"Seal: Marker {AdobeSealing.MarkerValue} nicht geschrieben: {ex.Message}"); }
    }

    private void RestoreAdobeUpdates()
    {
        var marker = RegistryHelper.ReadString(AdobeSealing.MarkerKey, AdobeSealing.MarkerValue);
        if (string.IsNullOrEmpty(marker)) return;
        foreach (var item in marker.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            if (item == "task")
            {
                InventoryCollector.RunPowerShell($"Enable-ScheduledTask -TaskName '{AdobeSealing.UpdateTask}' -ErrorAction SilentlyContinue | Out-Null");
                _log($"Unseal: Aufgabe '{AdobeSealing.UpdateTask}' aktiviert");
                continue;
            }
            // "svc=3" splits into the name and 3. An item without "=" or with a non-number throws
            // inside the try and is only logged.
            var parts = item.Split('=');
            try
            {
                RegistryHelper.WriteDword(ServicesKey + parts[0], "Start", int.Parse(parts[1]));
                _log($"Unseal: Dienst {parts[0]} Start={parts[1]}");
            }
            catch (Exception ex) { _log($"Unseal: Dienst {parts[0]}: {ex.Message}"); }
        }
        // The marker is removed even when some entries failed, so the next Undo does not repeat
        // the restore.
        RegistryHelper.DeleteValue(AdobeSealing.MarkerKey, AdobeSealing.MarkerValue);
    }

    /// <summary>
    /// Empties %SystemRoot%\Temp; files in use stay.
    /// </summary>
    private void CleanWindowsTemp()
    {
        var root = Environment.GetEnvironmentVariable("SystemRoot");
        if (string.IsNullOrEmpty(root))
        {
            _log("Cleanup: SystemRoot nicht gesetzt, uebersprungen");
            return;
        }
        var temp = Path.Combine(root, "Temp");
        int deleted = 0;
        try
        {
            // Each entry has its own try, so a file in use is skipped and not counted. The outer
            // catch covers a missing or unreadable Temp folder.
            foreach (var entry in Directory.EnumerateFileSystemEntries(temp))
            {
                try
                {
                    // A recursive delete can remove part of a directory tree before it throws. The
                    // entry is then not counted.
                    if (Directory.Exists(entry)) Directory.Delete(entry, recursive: true);
                    else File.Delete(entry);
                    deleted++;
                }
                catch { }
            }
            _log($"Cleanup: {deleted} Eintraege in {temp} geloescht");
        }
        catch (Exception ex) { _log($"Cleanup: {temp}: {ex.Message}"); }
    }

    /// <summary>
    /// The same pending-reboot markers the App checks before imaging; a pending reboot is reported,
    /// imaging goes on.
    /// </summary>
    private void CheckPendingReboot()
    {
        var registry = new Win32RegistryEditor();
        try
        {
            var reasons = new List<string>();
            if (registry.KeyExists(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
                reasons.Add("WindowsUpdate");
            if (registry.ValueExists(@"SYSTEM\CurrentControlSet\Control\Session Manager", "PendingFileRenameOperations"))
                reasons.Add("PendingFileRename");
            if (registry.KeyExists(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
                reasons.Add("ServicingStack-CBS");
            // Only logged. A pending reboot neither blocks nor stops the other sealing steps.
            _log(reasons.Count > 0
                ? "Warnung: Neustart ausstehend (" + string.Join(",", reasons) + ")"
                : "Kein Neustart ausstehend");
        }
        catch (Exception ex) { _log("Neustart-Pruefung fehlgeschlagen: " + ex.Message); }
    }
}
