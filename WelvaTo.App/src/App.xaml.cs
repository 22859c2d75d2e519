using System.IO;
using System.Security.Principal;
using System.Windows;
using System.Windows.Threading;
using WelvaTo.Core;
using Serilog;
using Serilog.Events;
using WelvaTo.Licensing;
using WelvaTo.App.Services;
using WelvaTo.App.Views;
using WelvaTo.Core.Help;

namespace WelvaTo.App;

public partial class App : System.Windows.Application
{
    // Single-Instance-Guard: wird einmalig in OnStartup erstellt
    // und im OnExit aufgeraeumt, sodass der Mutex bei normalem
    // Beenden freigegeben wird.
    private Core.SingleInstance.SingleInstanceGuard? _singleInstanceGuard;

    // Splash ist ein Feld, damit OnDispatcherUnhandledException (das auch
    // waehrend der Splash-Phase laeuft) ihn schliessen kann, falls ein
    // Crash dazwischenkommt.
    private Views.SplashWindow? _splash;

    // Vorab instanziierte Page-Singletons; werden an MainWindow uebergeben.
    private Views.Pages.ImagingPage?   _imagingPage;
    private Views.Pages.ComparePage?   _comparePage;
    private Views.Pages.HistoryPage?   _historyPage;
    private Views.Pages.StoragePage?   _storagePage;

    protected override async void OnStartup(StartupEventArgs e)
    {
        // Sprachdatei laden bevor irgendetwas anderes gestartet wird.
        try
        {
            var path = Core.SettingsManager.ActiveConfigPath;
            if (File.Exists(path))
            {
                // This early read applies German before the admin warning so that dialog is
                // already localised; any other value or a parse error keeps the default culture
                // until ApplyLanguage runs below.
                using var doc  = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
                var       root = doc.RootElement;
                if (root.TryGetProperty("Language", out var langEl) && langEl.GetString() == "de")
                    ApplyLanguage("de");
            }
            // Noch keine Settings -> erst nach Load() (unten) setzen, siehe Autodetect.
        }
        catch { /* use default culture */ }

        // Administrator-Hinweis anzeigen wenn kein Admin.
        if (!IsRunningElevated())
        {
            System.Windows.MessageBox.Show(
                L.Get("App_NoAdmin_Text"),
                L.Get("App_NoAdmin_Title"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Debug-Log-Schalter aus der settings.json lesen (Standard: aus).
        bool debugLogEnabled = false;
        try
        {
            var path = WelvaTo.Core.SettingsManager.ActiveConfigPath;
            if (File.Exists(path))
            {
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
                if (doc.RootElement.TryGetProperty("MelnoNia_Debug_Log", out var d))
                    debugLogEnabled = d.GetBoolean();
            }
        }
        catch { /* default off */ }

        var loggingDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var defaultLogsDir = Path.Combine(loggingDir, "GarsaRen", "MelnoNia", "logs");
        var logFilePath = Path.Combine(defaultLogsDir, "evbenor-forge-.log");
        var logDebugFilePath = Path.Combine(defaultLogsDir, "evbenor-forge-debug-.log");
        // The global minimum is Debug so the optional debug sink receives Debug events; the main
        // file still keeps only Information and above. The trailing dash lets the daily roll
        // append the date to the file name.
        var loggerConfig = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(
                logFilePath,
                restrictedToMinimumLevel: LogEventLevel.Information,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 30,
                outputTemplate: "[{Level:u3}]{Timestamp:yyyy-MM-dd HH:mm:ss}  {Message:lj}{NewLine}{Exception}");
        if (debugLogEnabled)
        {
            loggerConfig = loggerConfig.WriteTo.File(
                logDebugFilePath,
                restrictedToMinimumLevel: LogEventLevel.Debug,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 7,
                outputTemplate: "[{Level:u3}]{Timestamp:yyyy-MM-dd HH:mm:ss}  {Message:lj}{NewLine}{Exception}");
        }
        Log.Logger = loggerConfig.CreateLogger();
        Log.Information("EVBENOR Forge started");

        // Handlers are registered after the logger exists so that every handler can write to it.
        RegisterGlobalExceptionHandlers();

        // Sprache entscheiden - Reihenfolge:
        //   1. settings.json gibt eine Sprache vor -> die nehmen (User-Wahl gewinnt)
        //   2. keine Sprache gesetzt -> Autodetect anhand der UI-Culture des OS
        //      deutsches Windows -> "de", alles andere -> "en"
        var s = SettingsManager.Load();
        if (string.IsNullOrEmpty(s.Language))
        {
            // Erster Start: Autodetect ueber OS-UI-Culture.
            // Deutsches Windows -> de, alles andere -> en. Das Ergebnis wird
            // sofort in die settings.json gespeichert.
            var osLanguage = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // Any OS UI language other than German becomes "en"; saving here means the autodetect
            // runs only while Language is empty.
            s.Language = osLanguage == "de" ? "de" : "en";
            SettingsManager.Save(s);
            Log.Information("Language set via autodetect: {Lang}", s.Language);
        }
        ApplyLanguage(s.Language);
        Log.Information("Language active: {Lang}", s.Language);

        // ── Single-Instance-Check ────────────────────────────────────────
        _singleInstanceGuard = new Core.SingleInstance.SingleInstanceGuard();
        var acquire = _singleInstanceGuard.TryAcquire();
        if (acquire == Core.SingleInstance.AcquireResult.AlreadyRunning)
        {
            // Holder info is read before Dispose because the guard is released afterwards.
            var holder  = _singleInstanceGuard.ReadHolderInfo();
            _singleInstanceGuard.Dispose();
            _singleInstanceGuard = null;

            string msg = holder is null
                ? L.Get("App_SingleInstance_Generic")
                : string.Format(L.Get("App_SingleInstance_WithHolder"),
                                holder.SessionName, holder.UserName,
                                holder.StartedUtc.ToLocalTime().ToString("g"));

            // Adds a warning when the other instance reports imaging in progress.
            var pubState = Core.SingleInstance.ImagingStatePublisher.Read();
            if (pubState.Active)
                msg += "\n\n" + L.Get("App_SingleInstance_ImagingWarn");

            System.Windows.MessageBox.Show(msg, L.Get("App_SingleInstance_Title"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            // Exit code 1 marks the refused second start.
            Shutdown(exitCode: 1);
            return;
        }
        Log.Information("Single-Instance-Check OK ({Result})", acquire);

        // Imaging-State-Datei bereinigen (z.B. wenn vorheriger Instance nach Crash
        // keine explizite Release-Markierung hat). Wir sind der einzige Schreiber
        // von diesem Moment; Konsumenten davor sehen den veralteten Zustand.
        Core.SingleInstance.ImagingStatePublisher.Reset();

        // Installer-Lizenz-Import: eine vom Installer abgelegte .pvsilic wird beim
        // Start ausgelesen und aktiviert.
        // Idempotent: steckt keine Lizenz (oder ist sie ungueltig), passiert
        // nichts (der Pruef-/Demo-Mechanismus regelt das).
        TryImportInstallerLicense();

        // base.OnStartup runs only after the single-instance check, so a second instance shuts
        // down without going further.
        base.OnStartup(e);

        // Splash zu Beginn anzeigen; das MainWindow wird danach aufgebaut.
        _splash = new Views.SplashWindow();
        _splash.Show();

        // Splash in einem try/finally: falls irgendwas zwischen Show und Close
        // eine Exception wirft (z.B. ein Page-Init oder eine Render-
        // Exception im MainWindow), darf der Splash NICHT am
        // Bildschirm bleiben.
        try
        {
        // Phasen:
        //   Verbindung  - EvbenorVersionHelper.InitFromRegistry + EvbenorDataCache.Get
        //   Erreichbarkeit - MT-Reachability-Preflight aus SettingsManager
        //                 SavedTargets -> laeuft parallel im Hintergrund
        //   Imaging     - ImagingPage-Instanz erzeugen
        //   Compare     - ComparePage-Instanz erzeugen
        //   History     - HistoryPage-Instanz erzeugen
        //   Storage     - StoragePage-Instanz erzeugen
        //   Danach      - MainWindow-Instanz aufbauen, Splash schliessen
        bool evbenorUnavailable = false;
        // Verbindung + Erreichbarkeit laufen parallel - jeweils als eigener
        // Task, damit wir beide explizit abwarten koennen.
        var workConnection = Task.Run(() =>
        {
            WelvaTo.Core.EVBENOR.EvbenorVersionHelper.InitFromRegistry();
            Log.Information("EVBENOR Server version: {V}",
                WelvaTo.Core.EVBENOR.EvbenorVersionHelper.LocalServerVersionDisplay ?? "(not detected)");
            try
            {
                var info = WelvaTo.Core.EVBENOR.EvbenorDataCache.Get(forceRefresh: false);
                if (info?.IsEvbenorUnavailable == true)
                {
                    // Written from a worker thread and read only after workConnection is awaited,
                    // so the value is visible by the time the Connection phase result is shown.
                    evbenorUnavailable = true;
                    // Zentrale Notification in der Glocke.
                    NotificationCenter.Add(HelpTopic.EvbenorUnavailable,
                        NotificationSeverity.Error, "");
                }
            }
            catch (Exception ex) { Log.Information(ex, "EVBENOR-Verbindung im Splash fehlgeschlagen (DevMode)"); }
        });

        // MT-Reachability-Preflight: jedes SavedTarget wird einmal vorab
        // geprueft, damit der erste Connect-Klick schon einen aktuellen
        // Reachability-Status vorfindet.
        var workReachability = Task.Run(async () =>
        {
            try
            {
                var targets = SettingsManager.Load().SavedTargets
                    ?.Where(s => !string.IsNullOrWhiteSpace(s.Fqdn))
                    .Select(s => s.Fqdn)
                    .ToList();
                if (targets is { Count: > 0 })
                {
                    await WelvaTo.Core.EVBENOR.MtReachabilityCache.RunBulkPreFlightAsync(targets);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "MT reachability check during splash failed");
            }
        });

        _splash.SetPhase(SplashWindow.PhaseId.Connection, SplashWindow.PhaseState.Running);
        // The 800 ms delay sets a minimum display time per phase; the phase ends only when both
        // the connection task and the delay finish, so a fast connection still shows for 800 ms.
        await Task.WhenAll(workConnection, Task.Delay(800));
        _splash.SetPhase(SplashWindow.PhaseId.Connection,
            evbenorUnavailable ? SplashWindow.PhaseState.Failed : SplashWindow.PhaseState.Done);

        _splash.SetPhase(SplashWindow.PhaseId.Reachability, SplashWindow.PhaseState.Running);
        // Reachability already runs alongside the connection work; this await only waits for
        // whatever remains, with the same 800 ms minimum.
        await Task.WhenAll(workReachability, Task.Delay(800));
        _splash.SetPhase(SplashWindow.PhaseId.Reachability, SplashWindow.PhaseState.Done);

        _splash.SetPhase(SplashWindow.PhaseId.Imaging, SplashWindow.PhaseState.Running);
        // The short delay lets the splash render the Running state before the page constructor
        // blocks the UI thread.
        await Task.Delay(50);
        // Pages are WPF objects and must be built on the dispatcher thread; a failed constructor
        // leaves the field null and MainWindow receives null for that page.
        await Current.Dispatcher.InvokeAsync(() =>
        {
            try { _imagingPage = new Views.Pages.ImagingPage(); }
            catch (Exception ex) { Log.Warning(ex, "ImagingPage Init"); }
        }, DispatcherPriority.Normal);
        await Task.Delay(750);
        _splash.SetPhase(SplashWindow.PhaseId.Imaging, SplashWindow.PhaseState.Done);

        _splash.SetPhase(SplashWindow.PhaseId.Compare, SplashWindow.PhaseState.Running);
        await Task.Delay(50);
        await Current.Dispatcher.InvokeAsync(() =>
        {
            try { _comparePage = new Views.Pages.ComparePage(); }
            catch (Exception ex) { Log.Warning(ex, "ComparePage Init"); }
        }, DispatcherPriority.Normal);
        await Task.Delay(750);
        _splash.SetPhase(SplashWindow.PhaseId.Compare, SplashWindow.PhaseState.Done);

        _splash.SetPhase(SplashWindow.PhaseId.History, SplashWindow.PhaseState.Running);
        await Task.Delay(50);
        await Current.Dispatcher.InvokeAsync(() =>
        {
            try { _historyPage = new Views.Pages.HistoryPage(); }
            catch (Exception ex) { Log.Warning(ex, "HistoryPage Init"); }
        }, DispatcherPriority.Normal);
        await Task.Delay(750);
        _splash.SetPhase(SplashWindow.PhaseId.History, SplashWindow.PhaseState.Done);

        _splash.SetPhase(SplashWindow.PhaseId.Storage, SplashWindow.PhaseState.Running);
        await Task.Delay(50);
        await Current.Dispatcher.InvokeAsync(() =>
        {
            try { _storagePage = new Views.Pages.StoragePage(); }
            catch (Exception ex) { Log.Warning(ex, "StoragePage Init"); }
        }, DispatcherPriority.Normal);
        await Task.Delay(750);
        _splash.SetPhase(SplashWindow.PhaseId.Storage, SplashWindow.PhaseState.Done);

        // Nach kurzer Pause MainWindow aufbauen, dann Splash schliessen.
        await Task.Delay(300);
        var mainWindow = new MainWindow();
        mainWindow.AttachPreloadedPages(_imagingPage, _comparePage, _historyPage, _storagePage);
        MainWindow = mainWindow;
        // Feedback-Listener kommt im Hintergrund nach (sperrt nicht den UI-Thread).
        if (_imagingPage is not null)
        {
            // Copied into a local so the background task keeps this instance even if the field
            // changes later.
            var imaging = _imagingPage;
            _ = Task.Run(() => imaging.EnsureFeedbackListenerAsync());
        }
        // The splash closes before the main window is shown; the finally block repeats the close
        // only when an exception skipped this point.
        _splash?.Close();
        _splash = null;
        mainWindow.Show();
        }
        finally
        {
            // Wenn irgendwas zwischen Show und Close eine Exception geworfen hat,
            // Splash hier nachtraeglich schliessen und die Referenz loeschen.
            _splash?.Close();
            _splash = null;
        }
    }

    private void RegisterGlobalExceptionHandlers()
    {
        // UI-Thread-Exceptions: alles was im WPF-Dispatcher hochkommt
        // (ICommand-Handler, Event-Handler, Timer-Callbacks). Default
        // WPF-Verhalten = App crasht ohne Trace, User sieht Absturz ohne
        // Erklaerung. Mit Handler: Logeintrag + MessageBox, App laeuft weiter.
        DispatcherUnhandledException += OnDispatcherUnhandledException;

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            // Async void, vergessene Task.Run, anonyme Tasks - alles was
            // sonst stumm stirbt. Hier wenigstens ins Log damit Spuren
            // da sind.
            Log.Error(args.Exception, "Unobserved task exception");
            // Marking the exception observed stops it from being escalated further after it has
            // been logged.
            args.SetObserved();
        };

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // Fatal-Level mit Stack-Trace, danach Flush, damit der File-Sink
            // beim Crash den finalen Block schreiben kann.
            Log.Fatal(args.ExceptionObject as Exception, "Unhandled AppDomain exception (IsTerminating={T})", args.IsTerminating);
            // The process may be terminating, so the log is flushed here; nothing can be logged
            // after this point.
            Log.CloseAndFlush();
        };
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Wichtig: NIEMALS e.Handled = true OHNE Logging - sonst ist die
        // eigentliche Exception mit Stack-Trace weg.
        e.Handled = true;

        // Wenn der Crash noch im Startup-Pfad passiert (MainWindow wurde
        // nie gesetzt oder ist nicht geladen), zeigen wir eine
        // Startup-Fehlermeldung und beenden.
        if (MainWindow is null || !MainWindow.IsLoaded)
        {
            Log.Fatal(e.Exception, "Unhandled dispatcher exception during startup");
            try
            {
                // Splash schliessen: ein Crash waehrend des Starts
                // darf den Splash nicht beim User stehen lassen.
                _splash?.Close();
                _splash = null;
                System.Windows.MessageBox.Show(
                    string.Format(L.Get("App_StartupError_Text"), e.Exception.Message),
                    L.Get("App_UnhandledError_Title"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch { /* keine UI mehr */ }
            Shutdown(exitCode: 1);
            return;
        }

        // Storm-Schutz: dieselbe Exception kann unter Last mehrfach
        // hochkommen. Wir loggen so selten wie moeglich die echte Exception,
        // dazwischen nur einen Zaehler.
        // Cooldown 5s fuer die Log-Eintraege, 30s fuer den Dialog.
        if ((DateTime.UtcNow - _lastCrashLogUtc).TotalSeconds >= 5)
        {
            if (_suppressedCrashLogs > 0)
            {
                Log.Error("Unhandled dispatcher exception repeated {Count} more times (suppressed)", _suppressedCrashLogs);
            }
            _suppressedCrashLogs = 0;
            _lastCrashLogUtc = DateTime.UtcNow;
            Log.Error(e.Exception, "Unhandled dispatcher exception");
        }
        else
        {
            _suppressedCrashLogs++;
        }

        // The open flag stops a nested dialog while MessageBox pumps messages and a new exception
        // arrives; the 30 s cooldown throttles further dialogs.
        if (_crashDialogOpen || (DateTime.UtcNow - _lastCrashDialogUtc).TotalSeconds < 30)
            return;
        _lastCrashDialogUtc = DateTime.UtcNow;
        _crashDialogOpen = true;
        try
        {
            System.Windows.MessageBox.Show(MainWindow,
                string.Format(L.Get("App_UnhandledError_Text"), e.Exception.Message),
                L.Get("App_UnhandledError_Title"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch { /* falls kein Owner verfuegbar - dann stumm */ }
        finally
        {
            _crashDialogOpen = false;
        }
    }

    private bool _crashDialogOpen;
    private DateTime _lastCrashDialogUtc = DateTime.MinValue;
    private DateTime _lastCrashLogUtc = DateTime.MinValue;
    private int _suppressedCrashLogs;

    protected override void OnExit(ExitEventArgs e)
    {
        // Releases the mutex on a normal exit; the second-instance path already disposed the guard
        // and set it to null.
        _singleInstanceGuard?.Release();
        Log.CloseAndFlush();
        base.OnExit(e);
    }

    /// <summary>
    /// Only "de" selects German; any other value, including null, gives en-US.
    /// </summary>
    private static void ApplyLanguage(string lang)
    {
        var culture = new System.Globalization.CultureInfo(lang == "de" ? "de-DE" : "en-US");
        System.Threading.Thread.CurrentThread.CurrentUICulture          = culture;
        // DefaultThreadCurrentUICulture also covers threads created later, such as Task.Run
        // workers.
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture  = culture;
        L.SetCulture(culture);
    }

    // Vom Installer abgelegte Lizenz einspielen. Die Datei license.pvsilic unter
    // CommonApplicationData wird beim Start verifiziert + importiert; danach entfernt.
    // Ungueltige Lizenzen werden ignoriert (kein Crash) - der Demo-/Pruef-Mechanismus
    // greift dann regulaer weiter.
    private static void TryImportInstallerLicense()
    {
        try
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                       "GarsaRen", "MelnoNia", "license.pvsilic");
            if (!File.Exists(path)) return;

            var mgr = new LicenseManager();
            // An already valid licence makes the installer file redundant, so it is deleted
            // without importing.
            if (mgr.GetCurrentLicense().IsValid) { TryDelete(path); return; }   // schon gueltig

            string blob = File.ReadAllText(path).Trim();
            var result = mgr.Activate(blob);
            if (result.Success)
            {
                Serilog.Log.Information("Installer-Lizenz importiert: Edition {Edition}",
                    result.Edition);
                TryDelete(path);                                  // einmaliges Side-Load
            }
            else
            {
                Serilog.Log.Warning("Installer-Lizenz nicht aktivierbar: {Error}",
                    result.Error);
                // bleibt liegen - naechster Start versucht erneut.
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Installer-Lizenz-Import fehlgeschlagen");
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { /* best effort; nicht kritisch */ }
    }

    private static bool IsRunningElevated()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }
}
