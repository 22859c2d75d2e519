/*
 * Looks up wizard text by string key in one of two in-memory tables, German or English, chosen by
 * a static current-language value. At type initialization the language comes from the UI culture's
 * two-letter code; after that, setting Current switches tables and raises CultureChanged so
 * subscribers can reread their text. Get reads whichever table Current selects on every call, so
 * text fetched before a switch stays in the old language until it is fetched again. Some entries
 * carry composite-format placeholders such as {0} or {1:X8}, which Get returns untouched for the
 * caller to fill with string.Format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MelnoNia.Bundle.BA
{
    /// <summary>Setup UI language. German when Windows' primary UI language is German, otherwise English.</summary>
    internal enum CultureKind { De, En }

    /// <summary>
    /// Localization for the native EVBENOR Forge Burn wizard: German when Windows'
    /// primary UI language is German, English otherwise; switchable at runtime
    /// via <see cref="Current"/>, which fires <see cref="CultureChanged"/>.
    /// </summary>
    internal static class L
    {
        /// <summary>
        /// English table, used when Current is En and as the fallback for any key the German table
        /// lacks. Keys use the dictionary's default ordinal, case-sensitive comparer, so "btn_next"
        /// does not find "Btn_Next". The collection initializer calls Add for each pair, so a
        /// repeated key throws during type initialization, and every later use of L then fails with
        /// TypeInitializationException. A \n inside a value gives a line break, and \\ gives a
        /// single backslash.
        /// </summary>
        private static readonly Dictionary<string, string> En = new Dictionary<string, string>
        {
            // Header
            { "Title_Setup", "EVBENOR Forge {0} Setup - Quanenex IT" },
            { "Sidebar_Subtitle", "vDisk lifecycle automation for Citrix EVBENOR" },
            { "Sidebar_Version", "Version {0}" },
            { "Footer_Step", "Step {0} of {1}" },
            // Buttons
            { "Btn_Back", "< Back" }, { "Btn_Next", "Next >" }, { "Btn_Cancel", "Cancel" },
            { "Btn_Install", "Install" }, { "Btn_Finish", "Finish" }, { "Btn_Browse", "Browse..." },
            { "Btn_Repair", "Repair" }, { "Btn_Uninstall", "Uninstall" }, { "Btn_Close", "Close" },
            { "Btn_Upgrade", "Upgrade" },
            // Welcome
            { "Welcome_Title", "Welcome to EVBENOR Forge {0} Setup" },
            { "Welcome_Body", "This wizard installs EVBENOR Forge on your EVBENOR server. EVBENOR Forge automates the Citrix EVBENOR vDisk lifecycle - sealing, imaging, and import." },
            { "Welcome_CardTitle", "This setup will install:" },
            { "Welcome_Item_App", "EVBENOR Forge application" },
            { "Welcome_Item_Agent", "MelnoNia.Agent" },
            { "Welcome_Item_Runtime", "Microsoft .NET 8.0 Desktop Runtime (if not present)" },
            { "Welcome_Item_Shortcut", "Desktop shortcut for all users" },
            { "Welcome_Hint", "Click Next to continue, or Cancel to exit Setup." },
            // No EVBENOR server
            { "NoEvbenor_Title", "This is not a EVBENOR server" },
            { "NoEvbenor_Body", "EVBENOR Forge runs on a Citrix Provisioning (EVBENOR) server. This system does not appear to have EVBENOR server software installed (Citrix EVBENOR services / Citrix.EVBENOR.Snapin not found), so Setup was stopped.\n\nPlease run this installer directly on your EVBENOR server." },
            { "NoEvbenor_Hint", "Installing on the wrong machine could bind a trial license key to this system. Setup was aborted to prevent that." },
            // Maintenance
            { "Maint_Title", "Manage EVBENOR Forge" },
            { "Maint_Body", "EVBENOR Forge {0} is already installed on this computer.\nYou can repair the installation or remove EVBENOR Forge." },
            { "Uninst_Title", "Uninstall EVBENOR Forge" },
            { "Uninst_Body", "EVBENOR Forge {0} will be removed from your system.\nBy default settings and license are kept - tick below to remove them." },
            { "Uninst_RemoveLicense", "Remove license" },
            { "Uninst_RemoveConfig", "Remove configuration and settings" },
            { "Repair_Title", "Repair EVBENOR Forge" },
            { "Repair_Body", "EVBENOR Forge {0} will be repaired.\nMissing or damaged files are restored." },
            { "Upgrade_Title", "Upgrade EVBENOR Forge" },
            { "Upgrade_Body", "Installed:  {0}\nNew:  {1}\n\nUpgrade now? The previous version is removed automatically." },
            // EULA
            { "Eula_Title", "License Agreement" },
            { "Eula_Subtitle", "Please read the following license agreement carefully." },
            { "Eula_Accept", "I accept the terms of the License Agreement" },
            { "Eula_Decline", "I do not accept the terms of the License Agreement" },
            // Folder
            { "Folder_Title", "Installation Folder" },
            { "Folder_Subtitle", "Choose the folder where EVBENOR Forge will be installed." },
            { "Folder_Prompt", "Install EVBENOR Forge to the following folder:" },
            { "Folder_Required", "Required disk space:" },
            { "Folder_Available", "Available (C:):" },
            { "Folder_Shortcut", "Create desktop shortcut for all users" },
            { "Folder_BrowseTitle", "Choose installation folder for EVBENOR Forge" },
            // Ready
            { "Ready_Title", "Ready to Install" },
            { "Ready_Subtitle", "Click Install to begin the installation of EVBENOR Forge." },
            { "Ready_Hint", "Click Install to start. Click Back to review settings." },
            { "Ready_Summary", "Installation summary" },
            { "Ready_Destination", "Destination:" },
            { "Ready_Application", "Application:" },
            { "Ready_Agent", "Agent:" },
            { "Ready_Prerequisites", "Prerequisites:" },
            { "Ready_Shortcut", "Desktop shortcut:" },
            { "Ready_AppValue", "EVBENOR Forge {0}" },
            { "Ready_AgentValue", "MelnoNia.Agent {0}" },
            { "Ready_Prereq", ".NET 8.0 Desktop Runtime" },
            { "Ready_Yes", "Yes" },
            { "Ready_No", "No" },
            { "Ready_FirewallInfo", "EVBENOR Forge needs inbound TCP 8745 for the imaging feedback channel." },
            { "Ready_OpenFirewall", "Open port 8745 in the Windows Firewall now (rule MelnoNia Exchange)" },
            // Progress
            { "Inst_Title", "Installing EVBENOR Forge" },
            { "Inst_Subtitle", "Please wait while Setup installs EVBENOR Forge on your computer." },
            { "Inst_Prepare", "Preparing..." },
            { "Inst_Extract", "Extracting application files..." },
            { "Uninst_Status", "Removing application files..." },
            { "Repair_Status", "Restoring files..." },
            { "Uninst_Progress_Title", "Removing EVBENOR Forge" },
            { "Uninst_Progress_Subtitle", "Please wait while Setup removes EVBENOR Forge." },
            { "Repair_Progress_Title", "Repairing EVBENOR Forge" },
            { "Repair_Progress_Subtitle", "Please wait while Setup repairs EVBENOR Forge." },
            { "Word_Install", "Installation" }, { "Word_Uninstall", "Uninstallation" }, { "Word_Repair", "Repair" },
            // Finish
            { "Finish_OkTitle", "Installation complete" },
            { "Finish_ErrTitle", "Installation failed" },
            { "Finish_UninstOkTitle", "Uninstall complete" },
            { "Finish_RepairOkTitle", "Repair complete" },
            { "Finish_OkBody", "EVBENOR Forge {0} was successfully installed on this computer." },
            { "Finish_UninstBody", "EVBENOR Forge {0} was successfully removed." },
            { "Finish_RepairBody", "EVBENOR Forge {0} was successfully repaired." },
            { "Finish_ErrBody", "{0} failed (HRESULT 0x{1:X8}).\nPlease check the log." },
            { "Finish_TrialNote", "EVBENOR Forge runs without a license, but imaging requires a valid license key. Request a free trial at www.setup-portal.example (sent by email), or enter a purchased key - here in Setup or later in the app under License." },
            { "Finish_Launch", "Launch EVBENOR Forge" },
            { "Finish_ReleaseNotes", "Open release notes in browser" },
            { "Finish_Hint", "Click Finish to exit Setup." },
            { "Finish_Available", "EVBENOR Forge is available under C:\\Program Files\\Quanenex IT\\MelnoNia\\.\nA desktop shortcut was created." },
            // License
            { "License_Title", "Activate license" },
            { "License_Subtitle", "Optional - your key is sent by email after purchase." },
            { "License_Body", "Enter your license key, or skip this step and activate it later in the app under License." },
            { "License_Label", "License key:" },
            { "License_Placeholder", "pvsi.xxxxxxxxxxxxxxxx.xxxxxxxxxxxxxxxx" },
            { "License_FormatHint", "Format: pvsi.<payload>.<signature> - from the purchase email or .pvsilic file" },
            { "License_TrialNote", "No key yet? Request a free trial at www.setup-portal.example - it is sent by email. Without a license the app runs, but imaging is locked." },
            { "License_Skip", "Skip - activate later in the app under License" },
            { "License_BrowseTitle", "Choose license file" },
            { "License_ErrInvalid", "Invalid key format. Expected: pvsi.<payload>.<signature>." },
            { "License_ErrWrite", "Could not write the license file: {0}" }
        };

        /// <summary>
        /// German table, picked by Get when Current is De. It writes umlauts as ae, oe and ue, and
        /// ß as ss. Its placeholders match the English entries, so callers pass the same arguments
        /// whichever table answers: string.Format(Get("Footer_Step"), 2, 5) gives "Step 2 of 5"
        /// under En and "Schritt 2 von 5" under De. In Finish_ErrBody, {1:X8} writes an integer as
        /// eight uppercase hex digits, so 255 becomes 000000FF.
        /// </summary>
        private static readonly Dictionary<string, string> De = new Dictionary<string, string>
        {
            // Header
            { "Title_Setup", "EVBENOR Forge {0} Setup - Quanenex IT" },
            { "Sidebar_Subtitle", "vDisk-Lifecycle-Automatisierung fuer Citrix EVBENOR" },
            { "Sidebar_Version", "Version {0}" },
            { "Footer_Step", "Schritt {0} von {1}" },
            // Buttons
            { "Btn_Back", "< Zurueck" }, { "Btn_Next", "Weiter >" }, { "Btn_Cancel", "Abbrechen" },
            { "Btn_Install", "Installieren" }, { "Btn_Finish", "Fertigstellen" }, { "Btn_Browse", "Durchsuchen..." },
            { "Btn_Repair", "Reparieren" }, { "Btn_Uninstall", "Deinstallieren" }, { "Btn_Close", "Schliessen" },
            { "Btn_Upgrade", "Aktualisieren" },
            // Welcome
            { "Welcome_Title", "Willkommen zu EVBENOR Forge {0} Setup" },
            { "Welcome_Body", "Dieser Assistent installiert EVBENOR Forge auf Ihrem EVBENOR-Server. EVBENOR Forge automatisiert den Citrix-EVBENOR-vDisk-Lebenszyklus - Sealing, Imaging und Import." },
            { "Welcome_CardTitle", "Dieses Setup installiert:" },
            { "Welcome_Item_App", "EVBENOR Forge Anwendung" },
            { "Welcome_Item_Agent", "MelnoNia.Agent" },
            { "Welcome_Item_Runtime", "Microsoft .NET 8.0 Desktop Runtime (falls nicht vorhanden)" },
            { "Welcome_Item_Shortcut", "Desktop-Verknuepfung fuer alle Benutzer" },
            { "Welcome_Hint", "Klicken Sie auf Weiter, um fortzufahren, oder Abbrechen zum Beenden." },
            // Kein EVBENOR-Server
            { "NoEvbenor_Title", "Kein EVBENOR-Server" },
            { "NoEvbenor_Body", "EVBENOR Forge laeuft auf einem Citrix-Provisioning-(EVBENOR-)Server. Auf diesem System ist offenbar keine EVBENOR-Server-Software installiert (Citrix-EVBENOR-Dienste / Citrix.EVBENOR.Snapin nicht gefunden), daher wurde Setup gestoppt.\n\nBitte fuehren Sie diesen Installer direkt auf Ihrem EVBENOR-Server aus." },
            { "NoEvbenor_Hint", "Eine Installation auf der falschen Maschine koennte einen Trial-Lizenzschluessel an dieses System binden. Setup wurde abgebrochen, um das zu verhindern." },
            // Maintenance
            { "Maint_Title", "EVBENOR Forge verwalten" },
            { "Maint_Body", "EVBENOR Forge {0} ist bereits auf diesem System installiert.\nSie koennen die Installation reparieren oder EVBENOR Forge entfernen." },
            { "Uninst_Title", "EVBENOR Forge deinstallieren" },
            { "Uninst_Body", "EVBENOR Forge {0} wird von Ihrem System entfernt.\nEinstellungen und Lizenz bleiben standardmaessig erhalten - zum Entfernen unten anhaken." },
            { "Uninst_RemoveLicense", "Lizenz entfernen" },
            { "Uninst_RemoveConfig", "Konfiguration und Einstellungen entfernen" },
            { "Repair_Title", "EVBENOR Forge reparieren" },
            { "Repair_Body", "EVBENOR Forge {0} wird repariert.\nFehlende oder beschaedigte Dateien werden wiederhergestellt." },
            { "Upgrade_Title", "EVBENOR Forge aktualisieren" },
            { "Upgrade_Body", "Installiert:  {0}\nNeu:  {1}\n\nJetzt aktualisieren? Die alte Version wird automatisch entfernt." },
            // EULA
            { "Eula_Title", "Lizenzvereinbarung" },
            { "Eula_Subtitle", "Bitte lesen Sie die folgende Lizenzvereinbarung sorgfaeltig." },
            { "Eula_Accept", "Ich akzeptiere die Bedingungen der Lizenzvereinbarung" },
            { "Eula_Decline", "Ich akzeptiere die Bedingungen der Lizenzvereinbarung nicht" },
            // Folder
            { "Folder_Title", "Installationsverzeichnis" },
            { "Folder_Subtitle", "Waehlen Sie das Verzeichnis, in das EVBENOR Forge installiert wird." },
            { "Folder_Prompt", "EVBENOR Forge in folgendes Verzeichnis installieren:" },
            { "Folder_Required", "Benoetigter Speicher:" },
            { "Folder_Available", "Verfuegbar (C:):" },
            { "Folder_Shortcut", "Desktop-Verknuepfung fuer alle Benutzer anlegen" },
            { "Folder_BrowseTitle", "Installationsverzeichnis fuer EVBENOR Forge waehlen" },
            // Ready
            { "Ready_Title", "Bereit zur Installation" },
            { "Ready_Subtitle", "Klicken Sie auf Installieren, um die Installation von EVBENOR Forge zu starten." },
            { "Ready_Hint", "Klicken Sie auf Installieren zum Starten. Mit Zurueck koennen Sie die Einstellungen pruefen." },
            { "Ready_Summary", "Installations-Zusammenfassung" },
            { "Ready_Destination", "Ziel:" },
            { "Ready_Application", "Anwendung:" },
            { "Ready_Agent", "Agent:" },
            { "Ready_Prerequisites", "Voraussetzungen:" },
            { "Ready_Shortcut", "Desktop-Verknuepfung:" },
            { "Ready_AppValue", "EVBENOR Forge {0}" },
            { "Ready_AgentValue", "MelnoNia.Agent {0}" },
            { "Ready_Prereq", ".NET 8.0 Desktop Runtime" },
            { "Ready_Yes", "Ja" },
            { "Ready_No", "Nein" },
            { "Ready_FirewallInfo", "EVBENOR Forge benoetigt fuer den Imaging-Feedback-Kanal eingehend TCP 8745." },
            { "Ready_OpenFirewall", "Port 8745 jetzt in der Windows-Firewall oeffnen (Regel MelnoNia Exchange)" },
            // Progress
            { "Inst_Title", "EVBENOR Forge wird installiert" },
            { "Inst_Subtitle", "Bitte warten Sie, waehrend Setup EVBENOR Forge installiert." },
            { "Inst_Prepare", "Vorbereitung..." },
            { "Inst_Extract", "Anwendungsdateien werden entpackt..." },
            { "Uninst_Status", "Anwendungsdateien werden entfernt..." },
            { "Repair_Status", "Dateien werden wiederhergestellt..." },
            { "Uninst_Progress_Title", "EVBENOR Forge wird entfernt" },
            { "Uninst_Progress_Subtitle", "Bitte warten Sie, waehrend Setup EVBENOR Forge entfernt." },
            { "Repair_Progress_Title", "EVBENOR Forge wird repariert" },
            { "Repair_Progress_Subtitle", "Bitte warten Sie, waehrend Setup EVBENOR Forge repariert." },
            { "Word_Install", "Installation" }, { "Word_Uninstall", "Deinstallation" }, { "Word_Repair", "Reparatur" },
            // Finish
            { "Finish_OkTitle", "Installation abgeschlossen" },
            { "Finish_ErrTitle", "Installation fehlgeschlagen" },
            { "Finish_UninstOkTitle", "Deinstallation abgeschlossen" },
            { "Finish_RepairOkTitle", "Reparatur abgeschlossen" },
            { "Finish_OkBody", "EVBENOR Forge {0} wurde erfolgreich auf diesem Computer installiert." },
            { "Finish_UninstBody", "EVBENOR Forge {0} wurde erfolgreich entfernt." },
            { "Finish_RepairBody", "EVBENOR Forge {0} wurde erfolgreich repariert." },
            { "Finish_ErrBody", "{0} fehlgeschlagen (HRESULT 0x{1:X8}).\nBitte pruefen Sie das Protokoll." },
            { "Finish_TrialNote", "EVBENOR Forge laeuft auch ohne Lizenz - fuer das Imaging ist jedoch ein gueltiger Lizenzschluessel noetig. Fordern Sie einen kostenlosen Trial auf www.setup-portal.example an (kommt per E-Mail) oder geben Sie einen gekauften Schluessel ein - hier im Setup oder spaeter in der App unter Lizenz." },
            { "Finish_Launch", "EVBENOR Forge starten" },
            { "Finish_ReleaseNotes", "Release Notes im Browser oeffnen" },
            { "Finish_Hint", "Klicken Sie auf Fertigstellen, um Setup zu beenden." },
            { "Finish_Available", "EVBENOR Forge ist unter C:\\Program Files\\Quanenex IT\\MelnoNia\\ verfuegbar.\nAuf dem Desktop wurde eine Verknuepfung angelegt." },
            // License
            { "License_Title", "Lizenzschluessel aktivieren" },
            { "License_Subtitle", "Optional - Sie erhalten den Schluessel per E-Mail nach dem Kauf." },
            { "License_Body", "Geben Sie Ihren Lizenzschluessel ein, oder ueberspringen Sie diesen Schritt und aktivieren Sie ihn spaeter in der App unter Lizenz." },
            { "License_Label", "Lizenzschluessel:" },
            { "License_Placeholder", "pvsi.xxxxxxxxxxxxxxxx.xxxxxxxxxxxxxxxx" },
            { "License_FormatHint", "Format: pvsi.<payload>.<signatur> - aus der Kauf-E-Mail oder .pvsilic-Datei" },
            { "License_TrialNote", "Noch keinen Schluessel? Fordern Sie einen kostenlosen Trial auf www.setup-portal.example an - er kommt per E-Mail. Ohne Lizenz laeuft die App, aber das Imaging ist gesperrt." },
            { "License_Skip", "Ueberspringen - spaeter in der App unter Lizenz aktivieren" },
            { "License_BrowseTitle", "Lizenzdatei waehlen" },
            { "License_ErrInvalid", "Ungueltiges Schluesselformat. Erwartet: pvsi.<payload>.<signatur>." },
            { "License_ErrWrite", "Lizenzdatei konnte nicht geschrieben werden: {0}" }
        };

        /// <summary>
        /// Set once at type initialization by DetectDefault, so the starting language follows the
        /// UI culture of the thread that first touches L. Later changes go only through Current.
        /// </summary>
        private static CultureKind _current = DetectDefault();

        /// <summary>Fired when <see cref="Current"/> changes; windows refresh their labels.</summary>
        internal static event Action CultureChanged;

        /// <summary>The current UI culture. Setting a different value fires <see cref="CultureChanged"/>.</summary>
        internal static CultureKind Current
        {
            get { return _current; }
            set
            {
                // Assigning the value already held returns at once, so handlers run only on a real
                // change; setting De while De is current raises nothing.
                if (_current == value)
                {
                    return;
                }
                // The field is updated before handlers run, so a handler that calls Get already
                // receives text in the new language.
                _current = value;
                // With no subscribers the event field is null, and invoking it would throw
                // NullReferenceException, so the check comes first.
                if (CultureChanged != null)
                {
                    // Handlers run synchronously on the setter's thread, in subscription order,
                    // before the setter returns. If one throws, the exception leaves the setter
                    // and later handlers are skipped, although _current has already changed.
                    CultureChanged();
                }
            }
        }

        /// <summary>
        /// Reduces the thread's UI culture to its two-letter ISO code, so every German variant
        /// (de-DE, de-AT, de-CH) maps to De. Any other language maps to En; fr-FR, for example,
        /// gives "fr".
        /// </summary>
        private static CultureKind DetectDefault()
        {
            try
            {
                string two = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                // The comparison ignores case, so "DE" would also select German.
                return string.Equals(two, "de", StringComparison.OrdinalIgnoreCase) ? CultureKind.De : CultureKind.En;
            }
            catch
            {
                // Any exception while reading the culture falls back to English instead of
                // escaping, which would fail type initialization and make L unusable.
                return CultureKind.En;
            }
        }

        /// <summary>
        /// Returns text for key in the current language by trying three sources in order: the table
        /// Current selects, then English, then the key itself. Under De, a key that only En holds
        /// returns the English text. A key in neither table, such as "Foo_Bar", comes back
        /// unchanged, so a misspelt key shows on screen instead of throwing. A null key makes
        /// TryGetValue throw ArgumentNullException.
        /// </summary>
        internal static string Get(string key)
        {
            // Current is read on every call instead of being cached, so text fetched after a
            // switch uses the new table.
            Dictionary<string, string> dict = (_current == CultureKind.De) ? De : En;
            // Receives the text from whichever TryGetValue succeeds; the English lookup below
            // reuses it.
            string value;
            // TryGetValue avoids the KeyNotFoundException the indexer would raise for an absent
            // key.
            if (dict.TryGetValue(key, out value))
            {
                return value;
            }
            // Fall back to English, then the key itself.
            if (En.TryGetValue(key, out value))
            {
                // Reached only when Current is De and the German table lacks the key. Under En
                // this second lookup repeats the first one, which already missed.
                return value;
            }
            // Returning the key instead of null lets callers use the result directly, as a label
            // or a format string, without a null check.
            return key;
        }
    }
}
