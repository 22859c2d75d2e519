/*
 * Gathers a local machine inventory by running PowerShell scripts and parsing their JSON output,
 * and by scanning the file system and the Start menu directly. Collect calls the section
 * collectors one after another. Every script goes through RunPowerShell, which returns trimmed
 * stdout or an empty string on any failure, so collectors mostly treat empty or malformed output
 * as a missing or default section. Fields are read through GetStr, GetStrList and GetObjList,
 * which absorb missing properties and PowerShell's habit of emitting a lone object instead of a
 * one-element array. Installed software is assembled from uninstall keys, MSIX/AppX packages and
 * Start-menu shortcuts, filtered through static noise tables and merged by token-based name
 * matching.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace MelnoNia.Agent;

/// <summary>
/// Sammelt Disk-Inventar direkt auf dem laufenden System.
/// </summary>
public class InventoryCollector
{
    /// <summary>
    /// Builds one inventory snapshot by calling each section collector in turn. The PowerShell
    /// calls run one after another, so the total runtime is the sum of all calls, and RunPowerShell
    /// caps each call at 120 seconds.
    /// </summary>
    public DiskInventory Collect()
    {
        // The timestamp is taken in UTC before any collection starts, so it marks the start of the
        // run, not its end.
        var inv = new DiskInventory
        {
            CapturedAt = DateTime.UtcNow,
            HostName = Environment.MachineName
        };

        // The sections share no state, so their order only affects timing and log order.
        inv.OS = CollectOS();
        inv.Hotfixes = CollectHotfixes();
        inv.Software = CollectSoftware();
        inv.Services = CollectServices();
        inv.Citrix = CollectCitrix();
        inv.Security = CollectSecurity();

        // A failure inside this collector is logged to stderr, and the inventory is still returned
        // with the other sections filled.
        try { inv.MtConfig = CollectMtConfig(); }
        catch (Exception ex) { Console.Error.WriteLine($"[Agent] MtConfig-Erhebung fehlgeschlagen: {ex.Message}"); }

        return inv;
    }

    /// <summary>
    /// Maschinentyp-relevante False-Positive-Quellen serverseitig einsammeln (EIN PowerShell-Rundruf),
    /// Deploy-Folder (C:\Install etc.) auf Größe und Klartext-Credentials scannen. Jede Teilerhebung ist isoliert.
    /// </summary>
    private MtConfigInfo CollectMtConfig()
    {
        // Gathers machine configuration in a single PowerShell run that emits one compressed JSON
        // object. It then adds the deploy-folder scan, which runs in-process and does not depend
        // on the JSON having parsed.
        var cfg = new MtConfigInfo();
        // Each probe has its own try/catch, so a failing cmdlet only leaves its key out of the
        // ordered hashtable; the key is absent rather than null. defOk and ipOk record whether the
        // Defender and static-IP probes ran at all, which separates "no entries" from "not
        // readable". Depth 4 is deep enough to serialize the nested row objects in run, tasks and
        // profiles.
        string ps =
            "$o = [ordered]@{};\n" +
            "try { $o.pagefile = @(Get-CimInstance Win32_PageFileSetting -ErrorAction Stop | Select-Object -ExpandProperty Name) -join ';' } catch { };\n" +
            "try { $o.spool = (Get-ItemProperty 'HKLM:\\SYSTEM\\CurrentControlSet\\Control\\Print\\Printers' -Name DefaultSpoolDirectory -ErrorAction Stop).DefaultSpoolDirectory } catch { };\n" +
            "try { $o.wem = (Get-ItemProperty 'HKLM:\\SYSTEM\\CurrentControlSet\\Control\\Norskale\\Agent Host' -Name AgentCacheAlternateLocation -ErrorAction SilentlyContinue).AgentCacheAlternateLocation; if (-not $o.wem) { $o.wem = (Get-ItemProperty 'HKLM:\\SOFTWARE\\Citrix\\WEM\\Agent' -Name AgentCacheAlternateLocation -ErrorAction SilentlyContinue).AgentCacheAlternateLocation } } catch { };\n" +
            "try { $o.eventlogs = @(Get-ItemProperty 'HKLM:\\SYSTEM\\CurrentControlSet\\Services\\EventLog\\*' -Name File -ErrorAction SilentlyContinue | Select-Object -ExpandProperty File) } catch { };\n" +
            "try { $o.mc = [bool](Get-MMAgent -ErrorAction Stop).MemoryCompression } catch { };\n" +
            "try { $o.fsx = [bool](Get-Service frxsvc -ErrorAction SilentlyContinue) } catch { $o.fsx = $false };\n" +
            "try { $o.fsxlog = (Get-ItemProperty 'HKLM:\\SOFTWARE\\FSLogix\\Logging' -Name LogDir -ErrorAction Stop).LogDir } catch { };\n" +
            "try { $o.defExcl = @((Get-MpPreference -ErrorAction Stop).ExclusionPath); $o.defOk = $true } catch { $o.defOk = $false };\n" +
            "try { $o.staticIps = @(Get-CimInstance Win32_NetworkAdapterConfiguration -Filter 'IPEnabled=true' -ErrorAction Stop | Where-Object { -not $_.DHCPEnabled } | ForEach-Object { $ips = ($_.IPAddress | Where-Object { $_ -notlike '*:*' } | Sort-Object) -join ', '; if ($ips) { $_.Description + ' = ' + $ips } } | Sort-Object); $o.ipOk = $true } catch { $o.ipOk = $false };\n" +
            "try { $o.run = @(foreach ($p in @('HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run','HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunOnce','HKLM:\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Run')) { $k = Get-Item $p -ErrorAction SilentlyContinue; if ($k) { foreach ($n in $k.GetValueNames()) { [pscustomobject]@{ loc = $p; name = $n; cmd = [string]$k.GetValue($n) } } } }) } catch { };\n" +
            "try { $o.startup = @(Get-ChildItem \"$env:ProgramData\\Microsoft\\Windows\\Start Menu\\Programs\\StartUp\" -File -ErrorAction SilentlyContinue | Select-Object -ExpandProperty Name) } catch { };\n" +
            "try { $o.tasks = @(Get-ScheduledTask -ErrorAction Stop | Where-Object { $_.State -ne 'Disabled' } | ForEach-Object { $t = $_; $t.Triggers | Where-Object { $_.CimClass.CimClassName -match 'BootTrigger|LogonTrigger' } | ForEach-Object { [pscustomobject]@{ name = ($t.TaskPath + $t.TaskName); trig = $_.CimClass.CimClassName } } }) } catch { };\n" +
            "try { $o.profiles = @(Get-ChildItem 'HKLM:\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ProfileList' -ErrorAction Stop | ForEach-Object { [pscustomobject]@{ sid = $_.PSChildName; path = [string](Get-ItemProperty $_.PSPath -Name ProfileImagePath -ErrorAction SilentlyContinue).ProfileImagePath } }) } catch { };\n" +
            "try { $o.profileGuids = @(Get-ChildItem 'HKLM:\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ProfileGuid' -ErrorAction Stop).Count } catch { };\n" +
            "try { $o.gpos = @(Get-ChildItem 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Group Policy\\History' -ErrorAction SilentlyContinue | ForEach-Object { Get-ChildItem $_.PSPath -ErrorAction SilentlyContinue } | ForEach-Object { $dn = (Get-ItemProperty $_.PSPath -Name DisplayName -ErrorAction SilentlyContinue).DisplayName; $gn = (Get-ItemProperty $_.PSPath -Name GPOName -ErrorAction SilentlyContinue).GPOName; if ($dn -and $gn -like '{*}') { $dn } } | Select-Object -Unique) } catch { };\n" +
            "$o | ConvertTo-Json -Depth 4 -Compress";

        // Empty output makes JsonDocument.Parse throw below. The catch then leaves every
        // JSON-based field of cfg at its default.
        string raw = RunPowerShell(ps);
        try
        {
            var root = JsonDocument.Parse(raw).RootElement;
            // GetStr returns the value's text, so the pagefile value arrives as the ';'-joined
            // string built in the script, e.g. "C:\pagefile.sys;D:\pagefile.sys" for two settings.
            cfg.PagefilePath = GetStr(root, "pagefile");
            cfg.SpoolDirectory = GetStr(root, "spool");
            cfg.WemCachePath = GetStr(root, "wem");
            // GetStrList accepts both an array and a single string, which covers PowerShell
            // emitting a lone value instead of a one-element array.
            cfg.EventLogPaths = GetStrList(root, "eventlogs");
            // Assigned only when the value is a JSON boolean; a missing key (Get-MMAgent failed)
            // or a null leaves MemoryCompression untouched.
            if (root.TryGetProperty("mc", out var mc) && (mc.ValueKind == JsonValueKind.True || mc.ValueKind == JsonValueKind.False))
                cfg.MemoryCompression = mc.GetBoolean();
            // The script's catch sets fsx to $false, so this key is normally present; the kind
            // check still guards against null or absence.
            if (root.TryGetProperty("fsx", out var fsx) && (fsx.ValueKind == JsonValueKind.True || fsx.ValueKind == JsonValueKind.False))
                cfg.FsLogixInstalled = fsx.GetBoolean();
            cfg.FsLogixLogDir = GetStr(root, "fsxlog");
            // GetStr renders a JSON true as "True", so the flag is compared against that text. An
            // absent key yields "" and reads as not readable.
            cfg.DefenderExclusionsReadable = GetStr(root, "defOk") == "True";
            cfg.DefenderExclusionPaths = GetStrList(root, "defExcl");
            cfg.StaticIpv4Readable = GetStr(root, "ipOk") == "True";
            cfg.StaticIpv4Addresses = GetStrList(root, "staticIps");
            // Run and RunOnce values become autostart entries whose Location is the registry key
            // path. StartUp-folder files follow with the fixed Location "StartUp" and an empty
            // Command, because the script collects only their file names.
            foreach (var r in GetObjList(root, "run"))
                cfg.Autostarts.Add(new AutostartEntry { Location = GetStr(r, "loc"), Name = GetStr(r, "name"), Command = GetStr(r, "cmd") });
            foreach (var s in GetStrList(root, "startup"))
                cfg.Autostarts.Add(new AutostartEntry { Location = "StartUp", Name = s, Command = "" });
            // Only enabled tasks with a boot or logon trigger reach here. A task with two such
            // triggers yields two rows with the same name.
            foreach (var t in GetObjList(root, "tasks"))
                cfg.BootLogonTasks.Add(new ScheduledTaskEntry { Name = GetStr(t, "name"), Trigger = GetStr(t, "trig") });
            foreach (var p in GetObjList(root, "profiles"))
            {
                var sid = GetStr(p, "sid");
                // A ProfileList key name ending in ".bak" (case-insensitive) marks the profile as
                // a backup copy. GetStr returns "" rather than null for a missing sid, so EndsWith
                // always has a string to work on.
                cfg.Profiles.Add(new ProfileEntry { Sid = sid, Path = GetStr(p, "path"), IsBak = sid.EndsWith(".bak", StringComparison.OrdinalIgnoreCase) });
            }
            // profileGuids is a JSON number, e.g. 3, which GetStr renders as "3". A missing key
            // gives "", which fails TryParse, so ProfileGuidCount keeps its previous value.
            if (int.TryParse(GetStr(root, "profileGuids"), out var guids)) cfg.ProfileGuidCount = guids;
            // The script keeps only history entries whose GPOName is a braced GUID and
            // de-duplicates display names, so each applied policy appears once.
            cfg.AppliedGpos = GetStrList(root, "gpos");
        }
        catch (Exception ex) { Console.Error.WriteLine($"[Agent] MtConfig-Parse: {ex.Message}"); }

        // Runs even when the JSON parse above failed, so deploy-folder findings do not depend on
        // PowerShell output.
        CollectDeployFolders(cfg);
        Console.WriteLine($"[Agent] MtConfig: pagefile={cfg.PagefilePath} autostarts={cfg.Autostarts.Count} tasks={cfg.BootLogonTasks.Count} profiles={cfg.Profiles.Count} gpos={cfg.AppliedGpos.Count} deploy={cfg.DeployFolders.Count} credFindings={cfg.CredentialFindings.Count}");
        return cfg;
    }

    /// <summary>
    /// Fixed top-level folders checked for size and for script credentials; any that do not exist
    /// are skipped.
    /// </summary>
    private static readonly string[] DeployFolders = { @"C:\Install", @"C:\Deploy", @"C:\Sources", @"C:\Software", @"C:\Tools", @"C:\Scripts", @"C:\Temp" };
    /// <summary>
    /// Each pattern pairs a short tag, which is stored in the finding, with a case-insensitive
    /// regex. Order matters because only the first matching pattern per file is recorded. The net
    /// use pattern uses '.' without Singleline, so "net use" and "/user:" must be on the same line.
    /// </summary>
    private static readonly (string Tag, Regex Rx)[] Credential = {
        ("password=", new Regex(@"password\s*=", RegexOptions.IgnoreCase)),
        ("-AsPlainText", new Regex(@"-AsPlainText", RegexOptions.IgnoreCase)),
        ("net use /user:", new Regex(@"net\s+use\s.*?/user:", RegexOptions.IgnoreCase))
    };

    /// <summary>
    /// For each existing deploy folder, walks the tree depth-first with an explicit stack instead
    /// of recursion and sums the file sizes. It then scans script files for plaintext credential
    /// patterns and writes the results into cfg.DeployFolders and cfg.CredentialFindings.
    /// </summary>
    private static void CollectDeployFolders(MtConfigInfo cfg)
    {
        foreach (string folder in DeployFolders)
        {
            try
            {
                if (!Directory.Exists(folder)) continue;
                var files = new List<string>();
                long total = 0;
                bool trunc = false;
                // The 8-second budget restarts for every folder, so walking the seven folders can
                // take roughly 56 seconds in total before any script is read.
                var budget = Stopwatch.StartNew();
                var stack = new Stack<string>();
                stack.Push(folder);
                while (stack.Count > 0)
                {
                    // The budget is checked only between directories. When it runs out, the
                    // partial total is kept and the folder is marked truncated, which adds it to
                    // the findings whatever its size.
                    if (budget.ElapsedMilliseconds > 8000) { trunc = true; break; }
                    string d = stack.Pop();
                    // Unreadable directories and files are skipped silently. A file whose length
                    // cannot be read is still listed for the script scan but adds nothing to the
                    // total.
                    try { foreach (string sub in Directory.GetDirectories(d)) stack.Push(sub); } catch { }
                    try { foreach (string f in Directory.GetFiles(d)) { files.Add(f); try { total += new FileInfo(f).Length; } catch { } } } catch { }
                }
                // Integer division truncates to whole megabytes. For example, 157,286,400 bytes /
                // 1,048,576 gives 150 and is reported, while 104,857,599 bytes gives 99 and is
                // not.
                long mb = total / (1024 * 1024);
                if (mb >= 100 || trunc) cfg.DeployFolders.Add(new FolderFinding { Path = folder, SizeMb = mb, Truncated = trunc });
                // Klartext-Credentials nur in Scripten, erster Treffer gewinnt
                foreach (string f in files.Where(f => f.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".bat", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".vbs", StringComparison.OrdinalIgnoreCase)).Take(200))
                {
                    // At most the first 200 .ps1, .cmd, .bat or .vbs files, in the order the stack
                    // walk listed them, get this far.
                    try
                    {
                        var fi = new FileInfo(f);
                        // Scripts larger than 512,000 bytes are skipped without being read.
                        if (fi.Length > 512_000) continue;
                        string body = File.ReadAllText(f);
                        foreach (var (tag, rx) in Credential)
                        {
                            // A finding has the form "fullpath|tag", e.g. "C:\Scripts\map.cmd|net
                            // use /user:". The break stops after the first pattern, so each file
                            // yields at most one finding.
                            if (rx.IsMatch(body)) { cfg.CredentialFindings.Add(f + "|" + tag); break; }
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex) { Console.Error.WriteLine($"[Agent] Deploy-Scan {folder}: {ex.Message}"); }
        }
    }

    /// <summary>
    /// Returns the property as a list of non-empty strings. An array gives each element's text, a
    /// single string gives a one-item list, and any other kind or a missing property gives an empty
    /// list. JSON null elements render as "" and are dropped by the length check.
    /// </summary>
    private static List<string> GetStrList(JsonElement root, string name)
    {
        var list = new List<string>();
        try
        {
            if (!root.TryGetProperty(name, out var el)) return list;
            if (el.ValueKind == JsonValueKind.Array)
            {
                foreach (var x in el.EnumerateArray())
                {
                    string s = x.ToString();
                    if (s.Length > 0) list.Add(s);
                }
            }
            else if (el.ValueKind == JsonValueKind.String)
            {
                string s = el.GetString() ?? "";
                if (s.Length > 0) list.Add(s);
            }
        }
        catch { }
        return list;
    }

    /// <summary>
    /// Returns the property's objects as a list. An array gives its elements; a single object,
    /// which is how PowerShell serializes a one-row result, becomes a one-item list. Clone detaches
    /// each element so it can be used independently of the parsed document.
    /// </summary>
    private static List<JsonElement> GetObjList(JsonElement root, string name)
    {
        var list = new List<JsonElement>();
        try
        {
            if (!root.TryGetProperty(name, out var el)) return list;
            if (el.ValueKind == JsonValueKind.Array) { foreach (var x in el.EnumerateArray()) list.Add(x.Clone()); }
            else if (el.ValueKind == JsonValueKind.Object) list.Add(el.Clone());
        }
        catch { }
        return list;
    }

    /// <summary>
    /// Reads caption, build, version and architecture from one WMI query. Any parse failure,
    /// including empty output, yields an OSInfo with Caption "Unbekannt" and every other field at
    /// its default.
    /// </summary>
    private OSInfo CollectOS()
    {
        string raw = RunPowerShell("Get-WmiObject Win32_OperatingSystem | Select-Object Caption,BuildNumber,Version,OSArchitecture | ConvertTo-Json");
        try
        {
            var doc = JsonDocument.Parse(raw);
            var el = doc.RootElement;
            return new OSInfo
            {
                Caption = GetStr(el, "Caption"),
                BuildNumber = GetStr(el, "BuildNumber"),
                Version = GetStr(el, "Version"),
                Architecture = GetStr(el, "OSArchitecture")
            };
        }
        catch { return new OSInfo { Caption = "Unbekannt" }; }
    }

    /// <summary>
    /// Tries up to three sources, moving on only when the previous one returned empty text or a
    /// literal "null". All three emit the same HotFixID/Description/InstalledOn shape, so a single
    /// parser handles whichever one produced output.
    /// </summary>
    private List<HotfixInfo> CollectHotfixes()
    {
        // 1) Get-HotFix (Standard)
        string raw = RunPowerShell(
            "Get-HotFix | Select-Object HotFixID,Description," +
            "@{N='InstalledOn';E={ if ($_.InstalledOn) { $_.InstalledOn.ToString('yyyy-MM-dd') } else { '' } }} | ConvertTo-Json -Depth 2");

        // 2) Fallback: Windows-Update-COM-Historie
        if (string.IsNullOrWhiteSpace(raw) || raw == "null")
        {
            // Only the first 50 history entries are queried, and rows are kept by the two filter
            // values. The update title is used as HotFixID.
            raw = RunPowerShell(
                "$s = New-Object -ComObject Microsoft.Update.Session;" +
                "$q = $s.CreateUpdateSearcher();" +
                "$h = $q.QueryHistory(0, 50);" +
                "$h | Where-Object { $_.Operation -eq 1 -and $_.ResultCode -eq 2 } | Select-Object @{N='HotFixID';E={$_.Title}},@{N='Description';E={'Update'}},@{N='InstalledOn';E={ if ($_.Date) { $_.Date.ToString('yyyy-MM-dd') } else { '' } }} | ConvertTo-Json -Depth 2");
        }

        // 3) Fallback: CBS-Registry
        if (string.IsNullOrWhiteSpace(raw) || raw == "null")
        {
            // Takes the first "KB…" segment of each package key name split on '_', drops empty IDs
            // and keeps one row per ID. InstalledOn is always empty for this source.
            raw = RunPowerShell(
                "Get-ChildItem 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Component Based Servicing\\Packages' -ErrorAction SilentlyContinue | Where-Object { $_.Name -like '*KB*' } | Select-Object @{N='HotFixID';E={($_.Name -split '_' | Where-Object { $_ -like 'KB*' }) | Select-Object -First 1}},@{N='Description';E={'CBS Package'}},@{N='InstalledOn';E={''}} | Where-Object { $_.HotFixID -ne '' } | Sort-Object HotFixID -Unique | ConvertTo-Json -Depth 2");
        }

        // Logs only the length of whichever source produced the final text.
        Console.WriteLine($"[Agent] Hotfixes: {raw.Length} Zeichen Output");
        try
        {
            var list = new List<HotfixInfo>();
            // ConvertTo-Json emits a bare object for a single result and nothing for none, so text
            // not starting with '[' is wrapped into an array. Empty output becomes "[]" and yields
            // an empty list.
            string normalized = raw.TrimStart().StartsWith("[") ? raw : $"[{raw}]";
            var doc = JsonDocument.Parse(normalized);
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                list.Add(new HotfixInfo
                {
                    HotFixID = GetStr(el, "HotFixID"),
                    Description = GetStr(el, "Description"),
                    InstalledOn = GetStr(el, "InstalledOn")
                });
            }
            return list;
        }
        catch { return new List<HotfixInfo>(); }
    }

    private List<SoftwareInfo> CollectSoftware()
    {
        // Drei Quellen zusammenführen: klassische Uninstall-Keys (x64 + WOW6432Node), MSIX/AppX
        // (Win10/11-Apps landen NICHT in der Uninstall-Registry) und der Startmenü-Scan
        // (.lnk-Dateien; fängt portable EXEs + Apps ohne Uninstall-Eintrag).
        var registry = CollectSoftwareRegistry();
        var msix = CollectSoftwareMsix();
        var startMenu = CollectSoftwareStartMenu();
        // The order of the three lists matters: MergeSoftwareSources gives registry rows priority,
        // then MSIX rows, then Start-menu rows.
        return MergeSoftwareSources(registry, msix, startMenu);
    }

    private List<SoftwareInfo> CollectSoftwareRegistry()
    {
        // Reads the 64-bit and 32-bit uninstall keys, keeps entries that have a DisplayName and
        // sorts by name. InstallDate is passed through as the raw registry text.
        string raw = RunPowerShell(
            "$paths = @(" +
            "  'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\*'," +
            "  'HKLM:\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\*');" +
            "Get-ItemProperty $paths | Where-Object { $_.DisplayName -ne $null } | " +
            "Select-Object DisplayName,DisplayVersion,Publisher,InstallDate | Sort-Object DisplayName | ConvertTo-Json");
        try
        {
            var list = new List<SoftwareInfo>();
            string normalized = raw.TrimStart().StartsWith("[") ? raw : $"[{raw}]";
            var doc = JsonDocument.Parse(normalized);
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                string name = GetStr(el, "DisplayName");
                // Rauschpackage-Filter wie beim MSIX-Scan (z.B. "UDK Package")
                if (IsNoiseAppxPackage(name)) continue;
                list.Add(new SoftwareInfo
                {
                    Name = name,
                    Version = GetStr(el, "DisplayVersion"),
                    Publisher = GetStr(el, "Publisher"),
                    InstallDate = GetStr(el, "InstallDate"),
                    Source = "Registry"
                });
            }
            return list;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[Agent] Software-Registry-Erhebung fehlgeschlagen: {ex.Message}");
            return new List<SoftwareInfo>();
        }
    }

    /// <summary>
    /// Liefert MSIX/AppX-Pakete der aktuellen Maschine:
    /// 1) installierte Apps (Get-AppxPackage -AllUsers) mit Publisher/InstallDate, Framework- und
    ///    Resource-Packages herausgefiltert; Get-AppxPackageManifest holt den im Manifest
    ///    hinterlegten DisplayName, Ressourcen-Strings ("ms-resource:...") werden durch den Package-Namen ersetzt.
    /// 2) provisionierte Packages (Get-AppxProvisionedPackage -Online) ohne Publisher.
    /// Format pro Zeile: {pkg,name,ver,pub,date}. Ist ein Cmdlet nicht verfügbar, kommt
    /// einfach eine leere Ausgabe zurück.
    /// </summary>
    private List<SoftwareInfo> CollectSoftwareMsix()
    {
        // The manifest DisplayName is preferred; an unresolved "ms-resource:" value or a missing
        // name falls back to the package name. The date is the creation time of the install folder
        // formatted as yyyyMMdd, or empty. The SilentlyContinue preference keeps a failing item
        // from stopping the pipeline.
        string appsRaw = RunPowerShell(
            "$ErrorActionPreference = 'SilentlyContinue';\n" +
            "Get-AppxPackage -AllUsers | Where-Object { -not $_.IsFramework -and -not $_.IsResourcePackage } | " +
            "Sort-Object Name, Version -Unique | ForEach-Object { $p = $_; $disp = $null; " +
            "try { $disp = (Get-AppxPackageManifest $p -ErrorAction Stop).Package.Properties.DisplayName } catch { }; " +
            "if (-not $disp -or $disp -like 'ms-resource:*') { $disp = $p.Name }; $date = ''; " +
            "try { if ($p.InstallLocation) { $date = (Get-Item $p.InstallLocation -ErrorAction Stop).CreationTime.ToString('yyyyMMdd') } } catch { }; " +
            "[pscustomobject]@{ pkg = $p.Name; name = [string]$disp; ver = [string]$p.Version; pub = [string]$p.Publisher; date = $date } } | " +
            "ConvertTo-Json -Compress");
        // Provisioned packages expose only a DisplayName, which is used for both pkg and name;
        // publisher and date are empty.
        string provRaw = RunPowerShell(
            "$ErrorActionPreference = 'SilentlyContinue';\n" +
            "Get-AppxProvisionedPackage -Online | ForEach-Object { [pscustomobject]@{ pkg = [string]$_.DisplayName; name = [string]$_.DisplayName; ver = [string]$_.Version; pub = ''; date = '' } } | " +
            "ConvertTo-Json -Compress");
        // Installed output is passed first so that its rows win over provisioned stubs inside
        // ParseMsixOutputs.
        return ParseMsixOutputs(appsRaw, provRaw);
    }

    /// <summary>
    /// Installierte Pakete werden über Paket-Name+Version dedupliziert; provisionierte Pakete werden nur
    /// aufgenommen, wenn der Paket-Name noch nicht vorkam. Publisher wird auf den CN gekürzt.
    /// </summary>
    public static List<SoftwareInfo> ParseMsixOutputs(string installedJson, string provisionedJson)
    {
        var list = new List<SoftwareInfo>();
        // Zwei-Ebenen-Dedupe: Paket+Version für installierte Pakete, Paket-Name für provisionierte Stubs.
        var seenPkgVer = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenPkgName = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Order matters: the installed pass fills seenPkgName before the provisioned pass checks
        // it, so a provisioned stub for an installed package is dropped.
        ParseInto(installedJson, provisionedStub: false);
        ParseInto(provisionedJson, provisionedStub: true);
        // The final order is by display name, case-insensitive, regardless of which pass added a
        // row.
        list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return list;

        void ParseInto(string output, bool provisionedStub)
        {
            try
            {
                // Same array normalization as the other parsers; empty output becomes "[]" and
                // adds nothing.
                string normalized = output.TrimStart().StartsWith("[") ? output : $"[{output}]";
                foreach (var el in JsonDocument.Parse(normalized).RootElement.EnumerateArray())
                {
                    string pkg = GetStr(el, "pkg");
                    // Rows without a package name are skipped entirely and are not remembered for
                    // later passes.
                    if (pkg.Length == 0) continue;
                    // Both the package id and the display name are tested. A package whose
                    // manifest name is "UDK Package" is therefore dropped even when its id looks
                    // ordinary.
                    if (IsNoiseAppxPackage(pkg) || IsNoiseAppxPackage(GetStr(el, "name")))
                    {
                        // Rauschpackage für den gesamten Lauf merken, damit die gleichnamige
                        // Provisioning-Zeile nicht doch aufgenommen wird.
                        seenPkgName.Add(pkg);
                        continue;
                    }
                    // Provisionierter Stub: nur wenn der Paket-Name nicht schon vorkam.
                    if (provisionedStub)
                    {
                        if (!seenPkgName.Add(pkg)) continue;
                    }
                    else
                    {
                        if (!seenPkgVer.Add($"{pkg}\n{GetStr(el, "ver")}")) continue; // gleicher Paket-Version-Zwilling
                        seenPkgName.Add(pkg);
                    }
                    list.Add(new SoftwareInfo
                    {
                        Name = GetStr(el, "name"),
                        Version = GetStr(el, "ver"),
                        Publisher = ShortenPublisherCn(GetStr(el, "pub")),
                        InstallDate = GetStr(el, "date"),
                        Source = "Msix"
                    });
                }
            }
            catch (Exception ex) { Console.Error.WriteLine($"[Agent] Software-MSIX-Erhebung ({(provisionedStub ? "provisioniert" : "installiert")}) fehlgeschlagen: {ex.Message}"); }
        }
    }

    /// <summary>
    /// Scannt das AllUsers-Startmenü (%ProgramData%\Microsoft\Windows\Start Menu\Programs) rekursiv
    /// nach *.lnk-Dateien. Portable EXEs OHNE .lnk gehen dadurch verloren.
    /// Namens-Konvention: Datei-Basisname ohne .lnk (bspw. "Microsoft Edge" bzw. "Git Bash").
    /// </summary>
    private static List<SoftwareInfo> CollectSoftwareStartMenu()
    {
        var list = new List<SoftwareInfo>();
        try
        {
            // CommonPrograms is the all-users Programs folder. An empty path or a missing folder
            // returns an empty list.
            string root = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return list;
            // IgnoreInaccessible lets the enumeration continue past folders it cannot open instead
            // of throwing partway through.
            var opts = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true };
            foreach (var file in Directory.EnumerateFiles(root, "*.lnk", opts))
            {
                string name = Path.GetFileNameWithoutExtension(file);
                // rel is the shortcut's folder relative to the Programs root, or "." for shortcuts
                // directly in it. For example, …\Programs\Verwaltung\Tool.lnk gives "Verwaltung"
                // and is filtered as a noise folder.
                string rel = Path.GetRelativePath(root, Path.GetDirectoryName(file) ?? root);
                if (IsSystemStartMenuEntry(rel, name)) continue;
                // Only the name is captured; version and publisher stay unset for Start-menu rows.
                list.Add(new SoftwareInfo { Name = name, Source = "StartMenu" });
            }
            list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) { Console.Error.WriteLine($"[Agent] Software-Startmenue-Erhebung fehlgeschlagen: {ex.Message}"); }
        return list;
    }

    // Rauschfilter: Framework-/Runtime-/System-Paketpräfixe ohne Anwendersoftware-Mehrwert.
    private static readonly string[] AppxNoisePrefixes = new[]
    {
        "Microsoft.NET.", "Microsoft.UI.", "Microsoft.VCLibs.", "Microsoft.WindowsAppRuntime.",
        "Microsoft.Services.Store.", "Microsoft.Windows.", "MicrosoftWindows.", "Microsoft.AAD.",
        "Windows.", "WinAppRuntime.", "MicrosoftCorporationII.WinAppRuntime.", "Microsoft.MicrosoftEdge"
    };

    /// <summary>
    /// Exact names, compared case-insensitively, checked after the GUID test and before the
    /// prefixes.
    /// </summary>
    private static readonly string[] AppxNoiseNames = new[]
    {
        "windows.immersivecontrolpanel", "Microsoft.AccountsControl", "Microsoft.AsyncTextService",
        "Microsoft.BioEnrollment", "Microsoft.CredDialogHost", "Microsoft.ECApp", "Microsoft.LockApp",
        "Microsoft.SecHealthUI", "Microsoft.Win32WebViewHost", "UDK Package"
    };

    // Ausnahme: diese Microsoft.Windows.*-Pakete sind echte Anwendersoftware (Fotos-App, Dev Home)
    // und werden trotz Präfix nicht gefiltert.
    private static readonly string[] AppxAllowlist = new[] { "Microsoft.Windows.Photos", "Microsoft.Windows.DevHome" };

    /// <summary>
    /// Matches a bare or braced GUID in 8-4-4-4-12 hex form, anchored at both ends, so a GUID
    /// embedded in a longer name does not match.
    /// </summary>
    private static readonly Regex GuidNameRegex = new(
        @"^\{?[0-9a-fA-F]{8}-([0-9a-fA-F]{4}-){3}[0-9a-fA-F]{12}\}?$");

    /// <summary>
    /// Filtert Rausch-/Infrastruktur-Pakete ohne Anwendersoftware-Mehrwert:
    /// - leere Namen
    /// - Allowlist (Microsoft.Windows.Photos / Microsoft.Windows.DevHome) zuerst schützen
    /// - GUID-Namen
    /// - bekannte System-Einzelnamen (z.B. Microsoft.ECApp, Microsoft.LockApp, UDK Package)
    /// - Framework-/Runtime-Präfixe (z.B. Microsoft.NET., Microsoft.VCLibs., Windows., Microsoft.MicrosoftEdge)
    /// </summary>
    public static bool IsNoiseAppxPackage(string packageName)
    {
        string name = (packageName ?? "").Trim();
        // Null, empty and whitespace-only names count as noise.
        if (name.Length == 0) return true;

        // The allowlist is checked first because both entries start with the noise prefix
        // "Microsoft.Windows.". The match is exact, so "Microsoft.Windows.Photos.Addon" would
        // still be caught by the prefix.
        foreach (string allow in AppxAllowlist)
        {
            if (name.Equals(allow, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        if (GuidNameRegex.IsMatch(name)) return true;
        foreach (string exact in AppxNoiseNames)
        {
            if (name.Equals(exact, StringComparison.OrdinalIgnoreCase)) return true;
        }

        // Most prefixes end in a dot, so "Microsoft.WindowsTerminal" matches neither
        // "Microsoft.Windows." nor "MicrosoftWindows." and is kept. "Microsoft.MicrosoftEdge" has
        // no trailing dot and also catches longer names that begin with it.
        foreach (string prefix in AppxNoisePrefixes)
        {
            if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Extrahiert den Common Name aus einer MSIX-Publisher-DN.
    /// "CN=Norton Security, O=Gen Digital Inc., ..." -> "Norton Security". Werte ohne '=' oder ohne CN bleiben unverändert.
    /// </summary>
    public static string ShortenPublisherCn(string? publisher)
    {
        string dn = (publisher ?? "").Trim();
        // A value without '=' is not treated as a DN, e.g. "Example Ltd", and is returned trimmed
        // without parsing.
        if (!dn.Contains('=')) return dn;
        try
        {
            // X500DistinguishedName handles quoted values and escaped commas that a plain split on
            // ',' would break. Any parse exception falls through to returning the trimmed input.
            var x = new X500DistinguishedName(dn);
            foreach (var rdn in x.EnumerateRelativeDistinguishedNames(reversed: true))
            {
                // Multi-valued RDNs are skipped. The first single-valued CN with non-blank text
                // wins, e.g. "CN=Foo Tools, O=Foo Org" gives "Foo Tools".
                if (rdn.HasMultipleElements) continue;
                if (rdn.GetSingleElementType().Value != "2.5.4.3") continue; // nur CN, nicht O/OU
                string cn = rdn.GetSingleElementValue();
                if (!string.IsNullOrWhiteSpace(cn)) return cn.Trim();
            }
        }
        catch { }
        return dn; // Parser-Fehler oder kein CN: DN unverändert
    }

    // Ordnernamen, deren .lnk keine Anwender-Einstiege sind (Tools/Dienst-Kacheln). EN/DE.
    private static readonly string[] StartMenuNoiseFolders = new[]
    {
        "Administrative Tools", "Verwaltung", "StartUp", "Autostart",
        "System Tools", "Accessories", "Accessibility", "Maintenance",
        "Windows Tools", "Windows PowerShell"
    };

    // Dateibasisnamen, die kein Anwenderprogramm sind (exakt).
    private static readonly string[] StartMenuNoiseNames = new[]
    {
        "File Explorer", "Run", "Task Manager", "Server Manager", "Windows Server Backup",
        "Windows Admin Center Setup", "Azure Arc Setup", "XPS Viewer"
    };

    // Deinstallations-Verknüpfungen in gängigen Sprachvarianten.
    private static readonly string[] UninstallNameTokens = new[]
    {
        "uninstall", "deinstall", "desinstal", "disinstall", "verwijder", "odinstal", "avinstaller", "afinstaller"
    };

    /// <summary>
    /// Liefert true, wenn der Startmenü-Eintrag KEIN Anwenderprogramm ist und vor dem Vergleich entfernt
    /// werden kann (Tool-/Dienst-Ordner, System-Namen, Deinstallations-Einträge).
    /// </summary>
    public static bool IsSystemStartMenuEntry(string? relativeFolder, string? shortcutName)
    {
        string name = (shortcutName ?? "").Trim();
        // A blank shortcut name is treated as a system entry and dropped.
        if (name.Length == 0) return true;

        // Each path segment is compared exactly. "Windows PowerShell\ISE" is filtered through its
        // first segment, while a folder named "My Tools" is not; "." never matches.
        foreach (string seg in (relativeFolder ?? "").Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            foreach (string noise in StartMenuNoiseFolders)
                if (seg.Equals(noise, StringComparison.OrdinalIgnoreCase)) return true; // Teilordner mit Tools

        foreach (string noise in StartMenuNoiseNames)
            if (name.Equals(noise, StringComparison.OrdinalIgnoreCase)) return true; // exakte Systemnamen

        // Matching is a substring test after accents are removed. "Désinstaller X" becomes
        // "Desinstaller X" and contains "desinstal"; "Uninstall Foo" and "Foo Uninstaller" are
        // both filtered.
        string search = RemoveDiacritics(name); // NormalizationForm.FormD, NonSpacingMark droppen
        foreach (string tok in UninstallNameTokens)
            if (search.Contains(tok, StringComparison.OrdinalIgnoreCase)) return true; // Deinstallations-Verknüpfung

        return false;
    }

    /// <summary>Entfernt Akzente/Umlaute für einheitliche Token-Matches.</summary>
    private static string RemoveDiacritics(string value)
    {
        // FormD splits a precomposed letter such as "ü" into "u" plus a combining diaeresis;
        // dropping NonSpacingMark characters leaves "u". The result is not recomposed.
        var decomposed = value.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (char c in decomposed)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString();
    }

    /// <summary>
    /// Drei-Quellen-Merge:
    /// Registry (dedupliziert über Name+Version+Publisher),
    /// dann MSIX-Kandidaten (gleiche Name+Version entfällt, ebenso eine Namen-Variante einer
    /// Registry-Zeile), dann Startmenü-Kandidaten (entfällt, wenn der Name schon abgedeckt ist).
    /// </summary>
    public static List<SoftwareInfo> MergeSoftwareSources(
        List<SoftwareInfo> registry, List<SoftwareInfo> msix, List<SoftwareInfo> startMenu)
    {
        var merged = new List<SoftwareInfo>();
        // The sets track different levels of sameness. seen only de-duplicates registry rows,
        // seenNameVer blocks MSIX rows whose name and version were already taken, and seenNames
        // feeds the Start-menu check. Take updates the last two for every accepted row from any
        // source.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // Name\nVer\nPub
        var seenNameVer = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // Name\nVer
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // versionslos, Namen-Variantenprüfung
        var registryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Registry rows accepted so far; the variant check compares MSIX candidates against these
        // only.
        var acceptedRegistryRows = new List<SoftwareInfo>();

        // Registry rows collapse only when trimmed name, version and publisher all agree, e.g. one
        // product listed under both the 64-bit and the 32-bit uninstall key.
        foreach (var sw in registry)
        {
            string key = $"{Trim(sw.Name)}\n{Trim(sw.Version)}\n{Trim(sw.Publisher)}";
            if (!seen.Add(key)) continue;
            registryNames.Add(Trim(sw.Name));
            acceptedRegistryRows.Add(sw);
            Take(sw);
        }
        foreach (var sw in msix)
        {
            string msixName = Trim(sw.Name);
            // Dropped when any accepted row, from the registry or an earlier MSIX row, has the
            // same trimmed name and version.
            if (seenNameVer.Contains(msixName + "\n" + Trim(sw.Version))) continue; // gleicher Name + Version
            // The variant check runs only when the exact name is not already a registry name, so
            // an MSIX row with a registry name but a different version is kept. Variants are
            // compared with registry rows only, never with earlier MSIX rows.
            if (!registryNames.Contains(msixName))
            {
                bool variantOfRegistry = false;
                foreach (var landed in acceptedRegistryRows)
                {
                    if (IsNameVariantOf(msixName, landed.Name, sw.Publisher, landed.Publisher))
                    { variantOfRegistry = true; break; }
                }
                if (variantOfRegistry) continue;
            }
            Take(sw);
        }
        foreach (var sw in startMenu)
        {
            // Start-menu rows also pass through Take, so a second shortcut with the same name is
            // dropped by the exact-name check.
            if (HasMatchingName(sw.Name)) continue;
            Take(sw);
        }
        return merged;

        void Take(SoftwareInfo sw)
        {
            merged.Add(sw);
            seenNameVer.Add(Trim(sw.Name) + "\n" + Trim(sw.Version));
            seenNames.Add(Trim(sw.Name));
        }
        // Gleicher Name (case-insensitive) ist Treffer; sonst muss der Kandidat als zusammenhängende
        // Token-Folge in einem bereits aufgenommenen Namen vorkommen.
        bool HasMatchingName(string name)
        {
            string candidate = Trim(name);
            if (seenNames.Contains(candidate)) return true;
            // Example: "Git" against an accepted "Git version 2" is a token run and is dropped.
            // "Git Bash" against an accepted "Git" is kept, because [Git, Bash] is not a run
            // inside [Git].
            var candidateTokens = NameTokens(candidate);
            if (candidateTokens.Count == 0) return true; // Namen ohne Buchstaben/Ziffern zählen nicht als neue Programme
            foreach (var ex in seenNames)
                if (ContainsTokenRun(NameTokens(ex), candidateTokens)) return true;
            return false;
        }
    }

    /// <summary>
    /// Strukturierter Namensvergleich statt blindem Substring:
    /// Kandidat und Referenzname teilen sich eine zusammenhängende Token-Folge; die zusätzlichen
    /// Rest-Tokens der LÄNGEREN Referenz müssen Qualifikatoren, Zahlen oder Publisher-Wörter sein.
    /// Damit: "SharePoint" vs "Microsoft SharePoint" -> Variante (Publisher "Microsoft Corporation"
    /// deckt "Microsoft"), aber nicht "Microsoft Teams" vs "Microsoft Teams meeting add-in for Microsoft Office".
    /// </summary>
    public static bool IsNameVariantOf(string? candidate, string? reference,
        string? publisherA = null, string? publisherB = null)
    {
        var cand = NameTokens((candidate ?? "").Trim());
        var refTokens = NameTokens((reference ?? "").Trim());
        // The reference must have strictly more tokens, so identical names never count as
        // variants. The merge handles those by checking exact names first.
        if (cand.Count == 0 || refTokens.Count <= cand.Count) return false; // nur längere Referenz darf auffangen
        // Stamm: erster Treffer der Token-Folge in der Referenz
        int matchStart = FindTokenRun(refTokens, cand);
        if (matchStart < 0) return false;

        // Publisher words from both rows are pooled, so an extra vendor word in the reference is
        // accepted if either publisher contains it.
        var pubTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in NameTokens(publisherA ?? "")) pubTokens.Add(t);
        foreach (var t in NameTokens(publisherB ?? "")) pubTokens.Add(t);

        // Example: candidate "Teams" with reference "Teams x64 2" puts the stem at index 0; "x64"
        // is a qualifier and "2" is all digits, so the result is true. With reference "Teams
        // Toolkit", "Toolkit" fits none of the rules and the result is false.
        for (int i = 0; i < refTokens.Count; i++)
        {
            if (i >= matchStart && i < matchStart + cand.Count) continue; // der eigentliche Stamm
            string t = refTokens[i];
            if (QualifierTokens.Contains(t)) continue; // Architektur-/Sprach-Anhängsel
            // Tokens are never empty, so All(char.IsDigit) cannot succeed vacuously here.
            if (t.All(char.IsDigit)) continue; // Versions-/Ziffern-Anhängsel (4.12.6101.1, 64)
            if (pubTokens.Contains(t)) continue; // Publisher-Wort (Edge-Fall: Microsoft-Prefix)
            return false;
        }
        return true;
    }

    /// <summary>
    /// Splits on every character that is not a letter or digit and drops empty pieces, e.g.
    /// "Foo-Bar 2.0 (x64)" gives [Foo, Bar, 2, 0, x64]. Version dots therefore yield separate
    /// numeric tokens.
    /// </summary>
    private static List<string> NameTokens(string value)
    {
        var tokens = new List<string>();
        var sb = new StringBuilder();
        foreach (char c in value ?? "")
        {
            if (char.IsLetterOrDigit(c)) sb.Append(c); else if (sb.Length > 0) { tokens.Add(sb.ToString()); sb.Clear(); }
        }
        if (sb.Length > 0) tokens.Add(sb.ToString());
        return tokens;
    }

    private static bool ContainsTokenRun(List<string> haystack, List<string> needle) => FindTokenRun(haystack, needle) >= 0;

    /// <summary>
    /// Returns the first index where needle occurs as a contiguous, case-insensitive run, or -1. An
    /// empty needle or one longer than the haystack also gives -1. Example: [Microsoft, Teams,
    /// meeting] with [Teams] gives 1.
    /// </summary>
    private static int FindTokenRun(List<string> haystack, List<string> needle)
    {
        if (needle.Count == 0 || needle.Count > haystack.Count) return -1;
        for (int start = 0; start <= haystack.Count - needle.Count; start++)
        {
            bool match = true;
            for (int i = 0; i < needle.Count; i++)
                if (!haystack[start + i].Equals(needle[i], StringComparison.OrdinalIgnoreCase)) { match = false; break; }
            if (match) return start;
        }
        return -1;
    }

    // Qualifikatoren (Architektur/Sprache), die als Anhängsel einer längeren Referenz zulässig sind.
    private static readonly HashSet<string> QualifierTokens = new(new[]
    {
        "x64", "x86", "arm64", "64", "32", "bit", "bits",
        "en", "de", "us", "gb", "fr", "es", "it", "nl", "pl", "pt", "ru"
    }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Used for every comparison key, so null, "" and whitespace-only values all compare as "".
    /// </summary>
    private static string Trim(string? value) => (value ?? "").Trim();

    private List<ServiceInfo> CollectServices()
    {
        // Status and StartType keep whatever text their JSON values render to, number or name,
        // because GetStr does not interpret them. Empty output becomes "[]" and an empty list.
        string raw = RunPowerShell("Get-Service | Select-Object Name,DisplayName,Status,StartType | ConvertTo-Json");
        try
        {
            var list = new List<ServiceInfo>();
            string normalized = raw.TrimStart().StartsWith("[") ? raw : $"[{raw}]";
            var doc = JsonDocument.Parse(normalized);
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                list.Add(new ServiceInfo
                {
                    Name = GetStr(el, "Name"),
                    DisplayName = GetStr(el, "DisplayName"),
                    Status = GetStr(el, "Status"),
                    StartType = GetStr(el, "StartType")
                });
            }
            return list;
        }
        catch { return new List<ServiceInfo>(); }
    }

    private CitrixInfo CollectCitrix()
    {
        // Each version comes from a chain of lookups, each one a separate PowerShell run. The
        // chain moves on only while the previous step returned an empty string.
        var citrix = new CitrixInfo();

        // VDA: ProductVersion bevorzugt, Version, WOW6432Node und Uninstall-Eintrag als Fallback
        string vda = GetRegistryValue(@"HKLM:\SOFTWARE\Citrix\VirtualDesktopAgent", "ProductVersion");
        if (string.IsNullOrEmpty(vda))
            vda = GetRegistryValue(@"HKLM:\SOFTWARE\Citrix\VirtualDesktopAgent", "Version");
        if (string.IsNullOrEmpty(vda))
            vda = GetRegistryValue(@"HKLM:\SOFTWARE\WOW6432Node\Citrix\VirtualDesktopAgent", "ProductVersion");
        // The last fallback searches uninstall entries by a display-name wildcard and takes the
        // first match's DisplayVersion; with no match the result is "".
        if (string.IsNullOrEmpty(vda))
            vda = RunPowerShell("Get-ItemProperty 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\*','HKLM:\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\*' | Where-Object { $_.DisplayName -like '*Virtual Delivery Agent*' } | Select-Object -First 1 -ExpandProperty DisplayVersion").Trim();
        citrix.VDAVersion = vda;

        // EVBENOR-Target-Device: Version-Registry oder Uninstall-DisplayName
        string evbenor = GetRegistryValue(@"HKLM:\SOFTWARE\Citrix\ProvisioningServices", "Version");
        if (string.IsNullOrEmpty(evbenor))
            evbenor = GetRegistryValue(@"HKLM:\SOFTWARE\Citrix\ProvisioningServices", "ProductVersion");
        if (string.IsNullOrEmpty(evbenor))
            evbenor = RunPowerShell("Get-ItemProperty 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\*','HKLM:\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\*' | Where-Object { $_.DisplayName -like '*Citrix Provisioning*' } | Select-Object -First 1 -ExpandProperty DisplayVersion").Trim();
        citrix.EVBENORAgentVersion = evbenor;

        // CWA
        string cwa = GetRegistryValue(@"HKLM:\SOFTWARE\WOW6432Node\Citrix\ICA Client", "ProductVersion");
        if (string.IsNullOrEmpty(cwa))
            cwa = GetRegistryValue(@"HKLM:\SOFTWARE\Citrix\ICA Client", "ProductVersion");
        citrix.WorkspaceAppVersion = cwa;

        // WEM Agent
        citrix.WEMAgentVersion = GetRegistryValue(@"HKLM:\SOFTWARE\Citrix\WEM", "AgentVersion");

        // FSLogix: InstallVersion, Uninstall-Eintrag als Fallback
        string fslogix = GetRegistryValue(@"HKLM:\SOFTWARE\FSLogix\Apps", "InstallVersion");
        if (string.IsNullOrEmpty(fslogix))
            fslogix = RunPowerShell("Get-ItemProperty 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\*','HKLM:\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\*' | Where-Object { $_.DisplayName -like '*FSLogix*' } | Select-Object -First 1 -ExpandProperty DisplayVersion").Trim();
        // Unlike the other versions, this one is stored as null rather than "" when nothing was
        // found.
        citrix.FSLogixVersion = string.IsNullOrEmpty(fslogix) ? null : fslogix;
        if (!string.IsNullOrEmpty(fslogix))
        {
            // Nur Diagnose-Ausgabe der Profiles-Konfiguration
            string fxEnabled = GetRegistryValue(@"HKLM:\SOFTWARE\FSLogix\Profiles", "Enabled");
            string fxVhd = GetRegistryValue(@"HKLM:\SOFTWARE\FSLogix\Profiles", "VHDLocations");
            Console.WriteLine($"[Agent] FSLogix {fslogix} Profiles Enabled={fxEnabled} VHDLocations={fxVhd}");
        }

        return citrix;
    }

    private SecurityInfo CollectSecurity()
    {
        var security = new SecurityInfo();

        // CrowdStrike
        string cs = GetRegistryValue(@"HKLM:\SYSTEM\CurrentControlSet\Services\CSAgent", "ImagePath");
        // A non-empty ImagePath value under the service key marks the agent as installed;
        // otherwise that property keeps its default.
        if (!string.IsNullOrEmpty(cs))
            security.CrowdStrike = new CrowdStrikeInfo { Installed = true, Version = cs };

        // Defender
        string defender = RunPowerShell("Get-MpComputerStatus | Select-Object AMRunningMode,RealTimeProtectionEnabled | ConvertTo-Json");
        try
        {
            // Empty output, e.g. when the cmdlet is unavailable, makes Parse throw and leaves
            // DefenderEnabled at its default. GetStr renders a JSON true as "True".
            var doc = JsonDocument.Parse(defender);
            var el = doc.RootElement;
            security.DefenderEnabled = GetStr(el, "RealTimeProtectionEnabled") == "True";
        }
        catch { }

        return security;
    }

    private string GetRegistryValue(string path, string name)
    {
        // The path and name are placed inside single quotes in the script. A missing key or value
        // produces no output, so the caller gets "".
        string result = RunPowerShell($"(Get-ItemProperty -Path '{path}' -Name '{name}' -ErrorAction SilentlyContinue).'{name}'").Trim();
        Console.WriteLine($"[Agent] Registry: {path}\\{name} = '{result}'");
        return result;
    }

    /// <summary>
    /// Writes the script to a temporary .ps1 file, runs Windows PowerShell without profile or
    /// prompts, and returns the trimmed stdout. Any exception, including a failed start, returns
    /// "", which the callers treat as no data. Stderr is not redirected, so error text never
    /// appears in the returned string.
    /// </summary>
    internal static string RunPowerShell(string script)
    {
        try
        {
            // Script in Temp-Datei schreiben und mit -File ausführen,
            // verhindert dass PowerShell die Punkte in Versionsnummern als Methodenaufrufe interpretiert
            string tmpFile = Path.Combine(Path.GetTempPath(), $"evbenor_inv_{Guid.NewGuid():N}".Substring(0, 16) + ".ps1");
            File.WriteAllText(tmpFile, script);

            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-ExecutionPolicy Bypass -NoProfile -NonInteractive -File \"{tmpFile}\"",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            using var proc = Process.Start(psi)!;
            // Ausgabe parallel lesen, damit eine volle Pipe den Prozess nicht blockiert;
            // WaitForExit bleibt die harte 120s-Schranke.
            var readTask = proc.StandardOutput.ReadToEndAsync();
            // On timeout the whole process tree is killed and given 5 seconds to exit. Whatever
            // output was read by then is still returned.
            if (!proc.WaitForExit(120_000))
            {
                // Hängenden PowerShell-Aufruf beenden, statt den Agent-Thread zu blockieren.
                try { proc.Kill(entireProcessTree: true); } catch { }
                proc.WaitForExit(5_000);
                Console.Error.WriteLine("[Agent] Inventar-PS-Timeout (120s) - Aufruf gekillt");
            }
            string output = "";
            // The read gets at most 5 more seconds; if it has not completed by then, output stays
            // "".
            try { if (readTask.Wait(TimeSpan.FromSeconds(5))) output = readTask.Result; } catch { }
            // The temporary script is deleted on both the normal and the timeout path; a failed
            // delete is ignored.
            try { File.Delete(tmpFile); } catch { }
            return output.Trim();
        }
        catch { return ""; }
    }

    /// <summary>
    /// Returns the property's JSON text, or "" when the property is missing or the element is not
    /// an object, in which case TryGetProperty throws. Strings come back unquoted, booleans as
    /// "True" or "False", numbers as written, and objects or arrays as raw JSON.
    /// </summary>
    private static string GetStr(JsonElement el, string name)
    {
        try { return el.TryGetProperty(name, out var val) ? val.ToString() : ""; }
        catch { return ""; }
    }
}
