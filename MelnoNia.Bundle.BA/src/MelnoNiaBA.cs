/*
 * Runs a WiX bootstrapper with either a WPF wizard or a windowless detect–plan–apply chain,
 * depending on the display mode passed in the command. Run first reads bundle variables and
 * subscribes detection handlers that record whether the main package is present and whether an
 * older bundle is being upgraded; both modes rely on that state. Interactive mode forwards engine
 * events to the MainWindow on its dispatcher, while silent mode chains Plan and Apply from the
 * completion events on a bare dispatcher loop. Both modes end by calling Quit with 0 or -1 from
 * InstallSuccess, which the pages or the silent handlers set. The remaining helpers read and write
 * engine variables, look for an existing server installation in the registry, and delete licence
 * and config data on uninstall.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using WixToolset.Mba.Core;

namespace MelnoNia.Bundle.BA
{
    public sealed class MelnoNiaBA : BootstrapperApplication
    {
        private readonly IEngine _engine;
        /// <summary>
        /// Supplies the requested LaunchAction and the Display mode that decides between the wizard
        /// and silent mode.
        /// </summary>
        private readonly IBootstrapperCommand _command;
        /// <summary>
        /// Compared case-insensitively with the package id reported during detection.
        /// </summary>
        private const string MainPackageId = "MelnoNiaMsi";

        internal bool CreateDesktopShortcut { get; set; } = true;

        public MelnoNiaBA(IEngine engine, IBootstrapperCommand command) : base(engine)
        {
            _engine = engine;
            _command = command;
        }

        // ---------- Zustand ----------
        internal bool InstallSuccess { get; set; }
        internal string ErrorMessage { get; set; }
        internal string BundleVersion { get; private set; }
        internal string BundleVersionShort { get; private set; }
        internal string SelectedInstallFolder { get; set; }
        internal bool RemoveLicense { get; set; }
        internal bool RemoveConfig { get; set; }
        internal bool IsInstalled { get; private set; }
        internal bool IsUpgrade { get; private set; }
        internal string OldVersion { get; private set; }
        internal LaunchAction PlannedAction { get; private set; }
        internal LaunchAction CurrentAction => _command.Action;

        // ---------- Ablauf ----------
        protected override void Run()
        {
            BundleVersion = TryGetVariable("WixBundleVersion") ?? "1.0";
            var release = TryGetVariable("ReleaseTag");
            BundleVersionShort = string.IsNullOrWhiteSpace(release)
                ? ShortenVersion(BundleVersion)
                : $"{release} (Build {BuildShort(BundleVersion)})";

            // Registered before either mode starts, so IsInstalled and IsUpgrade are filled in by
            // the time DetectComplete reaches the window or the silent chain.
            DetectPackageComplete += (s, e) =>
            {
                if (string.Equals(e.PackageId, MainPackageId, StringComparison.OrdinalIgnoreCase) &&
                    e.State == PackageState.Present)
                    IsInstalled = true;
            };
            DetectRelatedBundle += (s, e) =>
            {
                if (e.RelationType == RelationType.Upgrade)
                {
                    IsUpgrade = true;
                    // A null version makes BuildShort return null, so OldVersion becomes just
                    // "Build ".
                    OldVersion = "Build " + BuildShort(e.Version?.ToString());
                }
            };

            // Only Full and Unknown open the wizard; every other display mode runs without UI.
            if (_command.Display == Display.Full || _command.Display == Display.Unknown)
                RunInteractive();
            else
                RunSilent();
        }

        private void RunInteractive()
        {
            var app = new System.Windows.Application();
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            var window = new MainWindow(this);
            var dispatcher = window.Dispatcher;

            // dispatcher.Invoke is synchronous, so the engine callback waits until the window has
            // handled the event and sees any change the window makes to the event args.
            DetectComplete += (s, e) => dispatcher.Invoke(() => window.OnDetectComplete(e));
            PlanComplete += (s, e) => dispatcher.Invoke(() => window.OnPlanComplete(e));
            ApplyBegin += (s, e) => dispatcher.Invoke(() => window.OnApplyBegin(e));
            ApplyComplete += (s, e) => dispatcher.Invoke(() => window.OnApplyComplete(e));
            CacheAcquireProgress += (s, e) => dispatcher.Invoke(() => window.OnCacheProgress(e));
            ExecuteProgress += (s, e) => dispatcher.Invoke(() => window.OnExecuteProgress(e));
            Error += (s, e) => dispatcher.Invoke(() => window.OnError(e));

            _engine.Detect(IntPtr.Zero);
            // Blocks until the main window closes, which ends the application because ShutdownMode
            // is OnMainWindowClose.
            app.Run(window);
            // InstallSuccess is set by the wizard's pages, so it is only meaningful once the
            // window has closed.
            _engine.Quit(InstallSuccess ? 0 : -1);
        }

        private void RunSilent()
        {
            var dispatcher = Dispatcher.CurrentDispatcher;
            var hwnd = IntPtr.Zero;

            // Queues work on the dispatcher that Dispatcher.Run pumps below, and drops it once
            // shutdown has begun so that late callbacks don't throw.
            void Dispatch(Action body)
            {
                try
                {
                    if (!dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished)
                        dispatcher.BeginInvoke(body);
                }
                catch { }
            }

            void ExitLoop()
            {
                try { dispatcher.InvokeShutdown(); }
                catch { }
            }

            try
            {
                // The window is never shown; EnsureHandle creates only its native handle, which
                // Apply receives as parent. If creation fails, Apply gets IntPtr.Zero.
                var hidden = new Window
                {
                    Width = 1,
                    Height = 1,
                    Left = -32000,
                    Top = -32000,
                    WindowStyle = WindowStyle.None,
                    ShowInTaskbar = false,
                    ShowActivated = false
                };
                hwnd = new WindowInteropHelper(hidden).EnsureHandle();
            }
            catch
            {
                hwnd = IntPtr.Zero;
            }

            DetectComplete += (s, e) => Dispatch(() =>
            {
                try
                {
                    // Plans exactly the action from the command line, and records it like the
                    // public Plan does.
                    PlannedAction = _command.Action;
                    _engine.Plan(_command.Action);
                }
                catch
                {
                    InstallSuccess = false;
                    ExitLoop();
                }
            });
            PlanComplete += (s, e) => Dispatch(() =>
            {
                try
                {
                    // A negative status means planning failed, so the loop is ended without
                    // applying.
                    if (e.Status >= 0)
                        _engine.Apply(hwnd);
                    else
                    {
                        InstallSuccess = false;
                        ExitLoop();
                    }
                }
                catch
                {
                    InstallSuccess = false;
                    ExitLoop();
                }
            });
            ApplyComplete += (s, e) => Dispatch(() =>
            {
                InstallSuccess = e.Status >= 0;
                ExitLoop();
            });
            // Any engine error aborts at once, because no one is there to answer a retry prompt.
            Error += (s, e) => { e.Result = Result.Abort; };

            try
            {
                _engine.Detect(IntPtr.Zero);
            }
            catch
            {
                InstallSuccess = false;
                ExitLoop();
            }

            // Pumps queued work until ExitLoop shuts the dispatcher down, which happens after
            // ApplyComplete or after any failure in the chain.
            Dispatcher.Run();
            _engine.Quit(InstallSuccess ? 0 : -1);
        }

        // ---------- Engine-Steuerung ----------
        internal void Plan(LaunchAction action)
        {
            PlannedAction = action;
            _engine.Plan(action);
        }

        internal void Apply(IntPtr parentHwnd)
        {
            _engine.Apply(parentHwnd);
        }

        // ---------- Variablen ----------
        internal string GetInstallFolder()
        {
            // The raw value can hold variable references that FormatString expands; if expansion
            // throws, the raw text is returned, and an empty value returns a fixed default path.
            var raw = TryGetVariable("InstallFolder");
            if (string.IsNullOrEmpty(raw))
                return @"C:\Program Files\Quanenex IT\MelnoNia";
            try { return _engine.FormatString(raw); }
            catch { return raw; }
        }

        internal void SetInstallFolder(string path)
        {
            // The false flag stores the path as a plain string rather than a formatted one;
            // failures are ignored.
            try { _engine.SetVariableString("InstallFolder", path, false); } catch { }
        }

        private string TryGetVariable(string name)
        {
            try { return _engine.GetVariableString(name); }
            catch { return null; }
        }

        // ---------- Erkennung ----------
        internal static bool IsEvbenorServerInstalled()
        {
            // Any one of these keys existing, in either the 64-bit or the 32-bit registry view,
            // counts as installed; keys that can't be opened count as absent.
            const string snapRoot = @"SOFTWARE\Microsoft\PowerShell\1\PowerShellSnapIns\";
            string[] snapInNames =
            {
                "Citrix.EVBENOR.Snapin",
            };
            string[] services =
            {
                @"SYSTEM\CurrentControlSet\Services\StreamService",
                @"SYSTEM\CurrentControlSet\Services\soapserver",
                @"SYSTEM\CurrentControlSet\Services\PVSTSB",
                @"SOFTWARE\Citrix\ProvisioningServices",
            };
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                    foreach (var snapInName in snapInNames)
                    {
                        try
                        {
                            using var sk = hklm.OpenSubKey(snapRoot + snapInName);
                            if (sk != null) return true;
                        }
                        catch { }
                    }
                    foreach (var k in services)
                    {
                        try
                        {
                            using var sk = hklm.OpenSubKey(k);
                            if (sk != null) return true;
                        }
                        catch { }
                    }
                }
                catch { }
            }
            return false;
        }

        private static string ShortenVersion(string v)
        {
            if (string.IsNullOrEmpty(v)) return v;
            var parts = v.Split('.');
            return parts.Length >= 3 ? $"{parts[0]}.{parts[1]}.{parts[2]}" : v;
        }

        internal static string BuildShort(string v)
        {
            if (string.IsNullOrEmpty(v)) return v;
            var p = v.TrimStart('v', 'V').Split('.');
            if (p.Length < 2) return v;
            var core = p[0] + "." + p[1];
            return p.Length >= 4 ? core + "-" + p[3] : core;
        }

        internal void RunUninstallCleanup()
        {
            // Each value is deleted in its own try, and DeleteValue with false ignores a missing
            // value, so one failure doesn't stop the rest. The licence file is removed even if the
            // registry step fails.
            if (RemoveLicense)
            {
                try
                {
                    using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    using var k = hklm.OpenSubKey(@"SOFTWARE\GarsaRen\MelnoNia", true);
                    try { k?.DeleteValue("LicenseData", false); } catch { }
                    try { k?.DeleteValue("TrialMachineMarker", false); } catch { }
                }
                catch { }
                TryDeleteProgramDataFile("license.pvsilic");
            }
            if (RemoveConfig) TryDeleteProgramDataFile("config.json");
        }

        private static void TryDeleteProgramDataFile(string name)
        {
            try
            {
                var root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                var p = Path.Combine(root, "GarsaRen", "MelnoNia", name);
                if (File.Exists(p)) File.Delete(p);
            }
            catch { }
        }

        /// <summary>
        /// Passed to the bundle as numeric 1 or 0; if setting it fails, the previous value stays.
        /// </summary>
        internal void SetOpenFirewall(bool open)
        {
            try { _engine.SetVariableNumeric("OpenFirewall", open ? 1L : 0L); } catch { }
        }
    }
}
