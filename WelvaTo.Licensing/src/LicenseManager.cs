/*
 * Verifies RSA-signed offline license keys, stores the activated license and a trial marker in
 * HKLM, and answers startup and UI queries about the current license. Stored values are
 * AES-encrypted with a key derived from a hashed hardware fingerprint. Activate first runs
 * VerifyKey (split, base64url decode, signature check, schema parse), then checks expiry against a
 * clock that never drops below a stored high-water mark, then farm binding, then for "M" keys the
 * machine-bound trial marker, and only then writes. Reading the license back re-verifies the
 * stored key's signature and compares its fields with the stored copy. The fingerprint is cached
 * per process, so each encrypt and decrypt in one run uses the same AES key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.IO;
using Newtonsoft.Json;
using Microsoft.Win32;
using System.Management;

namespace WelvaTo.Licensing
{
    /// Verantwortlich für:
    /// - Lizenz laden/aktivieren/signaturprüfen
    /// - Hardware-Fingerprint
    /// - Verschlüsselung an Ort & Stelle (HKLM Licensing)
    public class LicenseManager
    {
        /// <summary>
        /// Registry subkey under HKLM that holds the license, trial-marker and high-water-mark
        /// values; reads use OpenSubKey and writes use CreateSubKey on it.
        /// </summary>
        private const string RegForgeRoot = "SOFTWARE\\GarsaRen\\MelnoNia";
        private const string RegLicense = "LicenseData";
        private const string RegTrialMarker = "TrialMachineMarker";
        /// <summary>
        /// Holds the encrypted round-trip ("o") UTC timestamp that EffectiveNowUtc uses as a floor
        /// for the current time.
        /// </summary>
        private const string RegHwm = "LastSeenUtc"; // High-Water-Mark (stall-resistant clock)

        // NO PRIVATE KEY HERE — public key only.
        internal const string PublicKeyXml = "<RSAKeyValue><Modulus>woa8ZUHd69qPYw1nTtdfvOiilj56Arz7Bmu86gZNZXMAzh/fHpRGqbf9Za/oeib5zzU5oC/Dspembz++91NT1O+vbjPDGVUdBt4AMkn2yJyqYdODPo9qdqEJT17RPgTKPJO7lM9bpvJIMyDjFBJll9SLSbCw2imZC++L0ZKVQySL/GRN0zk7Gj/zsR271npH7UhDvkL1EDmNfpMCi1NRObFEFOHPY94wXHcw2oUbz4BSRO0dSOFKEApZfsIo2bDXNn0832K3wT2AM7xiHOmYlSrv8pu7CVPuxdWsGXF2+CFiPPhh5Y1bX1vsyOrXCmZcmvA2OXE2hlsRExWHS2AIGQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Appended to the fingerprint before SHA-256 to form the AES key; changing it makes every
        /// value stored so far undecryptable, which the loaders report as null (no license, no
        /// marker, no high-water mark).
        /// </summary>
        private const string KeySalt = "HWKEY_SALT_PLACEHOLDER";

        /// <summary>
        /// Public key used by VerifySignature, fixed once in the constructor.
        /// </summary>
        private readonly string _publicKeyXml;
        /// <summary>
        /// Static, so it is shared by all instances; it is set only after a successful computation,
        /// so a failed attempt is retried on the next call.
        /// </summary>
        private static string? _cachedFingerprint;

        public LicenseManager() : this((string?)null) { }

        public LicenseManager(string? publicKeyXml)
        {
            // Precedence is the explicit argument, then LoadDebugPublicKeyOverride (which returns
            // null as written), then the embedded PublicKeyXml.
            _publicKeyXml = publicKeyXml ?? LoadDebugPublicKeyOverride() ?? PublicKeyXml;
        }

        private static string? LoadDebugPublicKeyOverride() => null;

        /// <summary>
        /// Liest die Registry (verschlüsselt via Fingerprint).
        /// Wenn nichts oder invalid → direkt freundlichen Kauf-/Stufen-Screen.
        /// </summary>
        public LicenseInfo GetCurrentLicense()
        {
            var stored = LoadStoredLicense();
            // If no fingerprint can be computed, decryption already fails inside
            // LoadStoredLicense, so stored is null and the Unlicensed branch is taken.
            if (stored != null && ValidateStoredLicense(stored))
            {
                return new LicenseInfo(
                    stored.Edition,
                    stored.ExpiryDate,
                    stored.LicenseId,
                    true,
                    stored.Binding,
                    stored.UpdatesUntil,
                    stored.FarmGuid,
                    stored.FarmName);
            }
            // DetermineScreenContext maps this unlicensed, invalid result to BuyOptions.
            return new LicenseInfo(LicenseEdition.Unlicensed, null, null, false, null, null, null, null);
        }

        /// <summary>
        /// Lizenz aktivieren. Benutzer kann jederzeit upgraden/downgraden.
        /// Alter Key wird einfach überschrieben, solange der neue gültig ist.
        /// </summary>
        public ActivationResult Activate(string licenseKey)
        {
            // Without a farm GUID, a "G" key fails in EvaluateFarmBinding with FarmUnknown,
            // because Guid.TryParse(null) returns false.
            return Activate(licenseKey, null);
        }

        public ActivationResult Activate(string licenseKey, string? currentFarmGuid, string? currentFarmName = null)
        {
            // When payload is null, error is InvalidKey, InvalidSignature or UnsupportedVersion.
            var (payload, error) = VerifyKey(licenseKey);
            if (payload == null)
                return new ActivationResult(false, LicenseEdition.Unlicensed, error);

            // May also write a new high-water mark as a side effect.
            var now = EffectiveNowUtc();
            // Expiry is compared by date only, so a key expiring on day D is accepted until the
            // end of day D and rejected from day D+1 on.
            if (IsExpired(payload.Expiry, now))
                return new ActivationResult(false, LicenseEdition.Unlicensed, ActivationError.Expired);

            var farmError = EvaluateFarmBinding(payload, currentFarmGuid);
            if (farmError != ActivationError.None)
                return new ActivationResult(false, LicenseEdition.Unlicensed, farmError);

            string fingerprint;
            try
            {
                // The fingerprint is needed for the trial marker and as the encryption key in
                // SaveLicense; if it cannot be computed, activation reports WrongMachine and
                // writes nothing.
                fingerprint = GetHardwareFingerprint();
            }
            catch (InvalidOperationException)
            {
                // Hardware nicht sicher ermittelbar → nicht entschlüsseln/schreiben
                return new ActivationResult(false, LicenseEdition.Unlicensed, ActivationError.WrongMachine);
            }

            // Trial der Teststufe maschinengebunden ENTSCHLÜSSELN und prüfen, BEVOR irgendetwas
            // geschrieben/umlizenziert wird. Andernfalls kann ein abgelaufener Testschlüssel mit
            // neuem Datum die Trial-Bindung überschreiben (Uhr-Manipulations-Bypass).
            if (payload.Binding == "M")
            {
                // LoadTrialMarker also rewrites whichever of the registry or file copy is missing.
                var existingMarker = LoadTrialMarker();
                // The check uses the marker's expiry, not the new key's, so once a trial has
                // started, a fresh "M" key with a later date cannot extend it. A marker from
                // another fingerprint gives WrongMachine.
                var trialError = EvaluateMachineBinding(payload.Binding, existingMarker, fingerprint, now);
                if (trialError != ActivationError.None)
                    return new ActivationResult(false, LicenseEdition.Unlicensed, trialError);

                // The marker is written only once; activating another "M" key later keeps the
                // first key's Lid and expiry in the marker.
                if (existingMarker == null)
                {
                    // Erster Aktivierungsversuch derselben Teststufe: Trial starten
                    SaveTrialMarker(new TrialMarker
                    {
                        Lid = payload.Lid,
                        ExpiryDate = payload.Expiry,
                        HardwareFingerprint = fingerprint,
                        CreatedAt = DateTime.UtcNow
                    });
                }
            }

            // SaveLicense replaces the single LicenseData value, so any earlier license is
            // overwritten (upgrade or downgrade).
            var stored = new StoredLicense
            {
                Edition = payload.Edition,
                LicenseKey = licenseKey.Trim(),
                LicenseId = payload.Lid,
                Binding = payload.Binding,
                ExpiryDate = payload.Expiry,
                UpdatesUntil = payload.UpdatesUntil,
                FarmGuid = payload.FarmGuid,
                FarmName = payload.Binding == "G" ? currentFarmName : null,
                HardwareFingerprint = fingerprint,
                ActivatedAt = DateTime.UtcNow
            };
            // Unlike the marker and high-water-mark writers, SaveLicense has no try/catch, so a
            // registry exception propagates to the caller of Activate.
            SaveLicense(stored);

            return new ActivationResult(true, payload.Edition);
        }

        /// <summary>
        /// Startup-Prüfung: Verhindert "unendlich Testen mit demselben Schlüssel".
        /// Ablaufdatum + Trial-Marker.
        /// </summary>
        public ActivationError CheckStartup()
        {
            // Only InvalidOperationException is caught here; the loaders already turn their own
            // failures into null.
            try
            {
                var stored = LoadStoredLicense();
                var marker = LoadTrialMarker();
                var fingerprint = GetHardwareFingerprint();
                // No usable fingerprint means decryption cannot work either, so startup is not
                // blocked in that case.
                return EvaluateStartup(stored, marker, fingerprint, EffectiveNowUtc());
            }
            catch (InvalidOperationException) { return ActivationError.None; } // kein verwertbarer Fingerprint → nichts blockieren
        }

        /// <summary>
        /// Trial-Abschnitt des Startups (testbarer Kern). Gewertet wird ausschließlich der
        /// maschinengebundene Trial-Marker – ein stale oder sonst manipulierter Registry-Store
        /// auf einem anderen Rechner öffnet den abgelaufenen Trial daher nicht.
        /// </summary>
        public static ActivationError EvaluateMachineBinding(string? binding, TrialMarker? marker, string currentFingerprint, DateTime utcNow)
        {
            // Only machine-bound keys with an existing marker are evaluated; otherwise the result
            // is None.
            if (binding != "M" || marker == null)
                return ActivationError.None;
            if (marker.HardwareFingerprint != currentFingerprint)
                return ActivationError.WrongMachine;
            // Example: a marker expiring on day D checked on day D+1 gives TrialAlreadyUsed.
            return IsExpired(marker.ExpiryDate, utcNow)
                ? ActivationError.TrialAlreadyUsed
                : ActivationError.None;
        }

        /// <summary>Prüft ob der angegebene Key an die aktuelle Farm-GUID gebunden ist.</summary>
        public static ActivationError EvaluateFarmBinding(LicensePayload payload, string? currentFarmGuid)
        {
            if (payload.Binding != "G")
                return ActivationError.None;
            // Null, empty or non-GUID input yields FarmUnknown rather than WrongFarm.
            if (!Guid.TryParse(currentFarmGuid, out var currentGuid))
                return ActivationError.FarmUnknown;
            // ParsePayload stores FarmGuid in "D" form, and the current GUID is reformatted the
            // same way, so braces or upper case in the input still match.
            return string.Equals(payload.FarmGuid, currentGuid.ToString("D"), StringComparison.OrdinalIgnoreCase)
                ? ActivationError.None
                : ActivationError.WrongFarm;
        }

        /// <summary>
        /// A stored license for this machine fails on its own expiry, or, when it is "M"-bound, on
        /// an expired marker from this machine. Without a matching stored license, only an expired
        /// local marker blocks. Example: a stored license whose fingerprint differs, plus an
        /// expired local marker, gives Expired.
        /// </summary>
        internal static ActivationError EvaluateStartup(StoredLicense? stored, TrialMarker? marker, string currentFingerprint, DateTime utcNow)
        {
            if (stored != null && stored.HardwareFingerprint == currentFingerprint)
            {
                if (IsExpired(stored.ExpiryDate, utcNow))
                    return ActivationError.Expired;
                if (stored.Binding == "M"
                    && marker != null
                    && marker.HardwareFingerprint == currentFingerprint
                    && IsExpired(marker.ExpiryDate, utcNow))
                    return ActivationError.Expired;
                return ActivationError.None;
            }

            if (marker != null && marker.HardwareFingerprint == currentFingerprint && IsExpired(marker.ExpiryDate, utcNow))
                return ActivationError.Expired;
            return ActivationError.None;
        }

        public (LicensePayload? payload, ActivationError error) VerifyKey(string? licenseKey)
        {
            // Null for blank input or for anything other than three dot-separated parts starting
            // with "pvsi".
            var split = SplitKey(licenseKey);
            if (split == null)
                return (null, ActivationError.InvalidKey);

            byte[] payloadBytes;
            byte[] signatureBytes;
            try
            {
                // Both calls throw FormatException for standard-base64 characters or an impossible
                // length.
                payloadBytes = Base64UrlDecode(split.Value.payload);
                signatureBytes = Base64UrlDecode(split.Value.signature);
            }
            catch (FormatException)
            {
                return (null, ActivationError.InvalidKey);
            }

            // Signatur über die exakt signierten Bytes – entscheidet allein Gültigkeit
            if (!VerifySignature(payloadBytes, signatureBytes))
                return (null, ActivationError.InvalidSignature);

            // The signature was checked before this point, so unsigned JSON is never interpreted.
            var payload = ParsePayload(payloadBytes);
            // Example: a signed payload with "ver":3 gives UnsupportedVersion; a signed ver 2
            // payload with binding "M" gives InvalidKey.
            if (payload == null)
            {
                // Signatur ok, aber v1/v2-Schema nicht erfüllt. Nur eine unbekannte
                // Versionszahl wird als "veraltet" gemeldet, alles andere als "kein Schlüssel".
                return TryReadVer(payloadBytes, out var ver) && ver != 1 && ver != 2
                    ? (null, ActivationError.UnsupportedVersion)
                    : (null, ActivationError.InvalidKey);
            }

            return (payload, ActivationError.None);
        }

        /// <summary>
        /// Checks a PKCS#1 v1.5 RSA signature over the SHA-256 of the exact payload bytes; any
        /// exception, such as a malformed key XML or a wrong signature length, yields false.
        /// </summary>
        private bool VerifySignature(byte[] payloadBytes, byte[] signatureBytes)
        {
            try
            {
                using var rsa = RSA.Create();
                rsa.FromXmlString(_publicKeyXml);
                return rsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch { return false; }
        }

        /// <summary>
        /// Only separates an unknown version from other schema failures; it returns false when
        /// "ver" is absent, not a number, not an Int32, or the JSON is malformed.
        /// </summary>
        private static bool TryReadVer(byte[] payloadBytes, out int ver)
        {
            ver = 0;
            try
            {
                using var doc = JsonDocument.Parse(payloadBytes);
                return doc.RootElement.ValueKind == JsonValueKind.Object
                       && doc.RootElement.TryGetProperty("ver", out var v)
                       && v.ValueKind == JsonValueKind.Number
                       && v.TryGetInt32(out ver);
            }
            catch (System.Text.Json.JsonException) { return false; }
        }

        /// <summary>
        /// An unknown or missing code yields null, which makes ParsePayload reject the payload.
        /// </summary>
        public static LicenseEdition? MapEdition(string? code) => code switch
        {
            "S" => LicenseEdition.Standard,
            "W" => LicenseEdition.Wachstum,
            _ => null
        };

        /// <summary>
        /// Only valid keys with binding "F" or "G" count as purchased; valid "M" keys and
        /// everything else fall through to BuyOptions.
        /// </summary>
        public static LicenseScreenContext DetermineScreenContext(LicenseInfo info)
        {
            if (info.IsValid)
            {
                if (info.Binding == "F" || info.Binding == "G")
                {
                    if (info.Edition == LicenseEdition.Standard)
                        return LicenseScreenContext.StandardPurchased;
                    if (info.Edition == LicenseEdition.Wachstum)
                        return LicenseScreenContext.WachstumPurchased;
                }
            }
            return LicenseScreenContext.BuyOptions;
        }

        public static (string payload, string signature)? SplitKey(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return null;
            // All whitespace is removed first, so wrapped keys still parse. Example: "pvsi.ab
            // cd.ef" gives ("abcd","ef"), while "pvsi.a.b.c" has four parts and gives null.
            var parts = string.Concat(raw.Where(c => !char.IsWhiteSpace(c))).Split('.');
            if (parts.Length != 3 || parts[0] != "pvsi" || parts[1].Length == 0 || parts[2].Length == 0)
                return null;
            return (parts[1], parts[2]);
        }

        public static byte[] Base64UrlDecode(string s)
        {
            // Strikt base64url: -, _ und padding-freies (auffüllbares) =.
            // Standard-base64 (+ / =) ist abgewiesen, NICHT still umcodiert –
            // sonst könnten unendlich viele Textvarianten dieselben signierten Bytes treffen.
            if (s.Contains('+') || s.Contains('/') || s.Contains('='))
                throw new FormatException("Kein gueltiges base64url (enthaelt +, / oder =).");

            // Since '+', '/' and '=' were rejected above, each decoded string maps to exactly one
            // base64url text.
            var b = s.Replace('-', '+').Replace('_', '/');
            // A length remainder of 1 can never be valid base64. Example: 5 characters give
            // remainder 1 and throw; 6 give remainder 2 and get "==" appended.
            b = (s.Length % 4) switch
            {
                0 => b,
                2 => b + "==",
                3 => b + "=",
                _ => throw new FormatException("Ungueltige base64url-Laenge.")
            };
            // Can still throw FormatException for other invalid characters, which VerifyKey
            // catches.
            return Convert.FromBase64String(b);
        }

        /// <summary>
        /// Returns null on any schema violation or malformed JSON. Version 1 allows bindings "M"
        /// and "F" and may carry "upd"; version 2 requires binding "G" and a parsable "fguid".
        /// </summary>
        public static LicensePayload? ParsePayload(byte[] payloadBytes)
        {
            try
            {
                using var doc = JsonDocument.Parse(payloadBytes);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                    return null;

                // Explizite Versionszahl – Primärschalter. v1 (alt) und v2 (neu)
                // gleichzeitig akzeptiert, ergänzend rückwärtskompatibel.
                if (!root.TryGetProperty("ver", out var verEl)
                    || verEl.ValueKind != JsonValueKind.Number
                    || !verEl.TryGetInt32(out var ver)
                    || (ver != 1 && ver != 2))
                    return null;

                // A missing, non-string or blank "lid" rejects the payload.
                var lid = GetStringField(root, "lid");
                if (string.IsNullOrWhiteSpace(lid))
                    return null;

                var edition = MapEdition(GetStringField(root, "edition"));
                if (edition == null)
                    return null;

                var binding = GetStringField(root, "binding");
                if (ver == 1)
                {
                    if (binding != "M" && binding != "F")
                        return null;
                }
                else
                {
                    if (binding != "G")
                        return null;
                }

                string? fguid = null;
                if (ver == 2)
                {
                    if (!Guid.TryParse(GetStringField(root, "fguid"), out var parsedGuid))
                        return null;
                    // The GUID is normalised to lowercase hyphenated form, so later comparisons do
                    // not depend on how the issuer wrote it.
                    fguid = parsedGuid.ToString("D");
                }

                DateTime? expiry = null;
                // An absent or JSON-null expiry means the key never expires; any other value that
                // is not a "yyyyMMdd" string rejects the whole payload.
                if (root.TryGetProperty("expiry", out var expEl) && expEl.ValueKind != JsonValueKind.Null)
                {
                    if (expEl.ValueKind != JsonValueKind.String ||
                        !DateTime.TryParseExact(expEl.GetString(), "yyyyMMdd",
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out var expDt))
                        return null;
                    expiry = expDt;
                }

                DateTime? issued = null;
                // "issued" is optional and lenient: an unparsable value is ignored, not rejected.
                if (root.TryGetProperty("issued", out var issEl) && issEl.ValueKind == JsonValueKind.String &&
                    DateTime.TryParseExact(issEl.GetString(), "yyyyMMdd",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var issDt))
                    issued = issDt;

                DateTime? upd = null;
                // "upd" is read only for version 1, so version 2 payloads always have UpdatesUntil
                // null.
                if (ver == 1 &&
                    root.TryGetProperty("upd", out var updEl) && updEl.ValueKind == JsonValueKind.String &&
                    DateTime.TryParseExact(updEl.GetString(), "yyyyMMdd",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var updDt))
                    upd = updDt;

                // binding is non-null here because the checks above required "M", "F" or "G".
                return new LicensePayload(ver, lid, edition.Value, expiry, binding, issued, upd, fguid);
            }
            catch (System.Text.Json.JsonException) { return null; }
        }

        /// <summary>
        /// Only calendar dates are compared, and a null expiry never expires. Example: expiry on
        /// day D and now at 23:59 on day D gives false; now at 00:00 on day D+1 gives true.
        /// </summary>
        public static bool IsExpired(DateTime? expiry, DateTime utcNow)
            => expiry.HasValue && expiry.Value.Date < utcNow.Date;

        /// <summary>
        /// Treats a property of the wrong JSON type, such as a number, the same as a missing one.
        /// </summary>
        private static string? GetStringField(JsonElement root, string name)
        {
            return root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
                ? el.GetString()
                : null;
        }

        // -----------------------
        // Storage & Crypto
        // -----------------------
        private StoredLicense? LoadStoredLicense()
        {
            // A missing key or value, a missing fingerprint, a wrong AES key or bad JSON all come
            // back as null.
            try
            {
                using var root = Registry.LocalMachine.OpenSubKey(RegForgeRoot);
                var encrypted = root?.GetValue(RegLicense) as string;
                if (encrypted == null)
                    return null;
                var json = DecryptWithFingerprint(encrypted);
                return JsonConvert.DeserializeObject<StoredLicense>(json);
            }
            catch { return null; }
        }

        private void SaveLicense(StoredLicense data)
        {
            var json = JsonConvert.SerializeObject(data);
            var encrypted = EncryptWithFingerprint(json);
            // CreateSubKey opens or creates the key; writing to HKLM usually needs elevated
            // rights.
            using var root = Registry.LocalMachine.CreateSubKey(RegForgeRoot);
            if (root == null) return;
            root.SetValue(RegLicense, encrypted);
        }

        // Der Trial-Marker liegt an zwei Orten: Registry (Produktiv) UND verschlüsselt in einer
        // versteckten Datei unter %ProgramData%. Nur die Registry-Löschung setzt den Trial
        // sonst zurück – die Spiegel-Datei macht genau das rückgängig. Bindung an den Hardware-
        // Fingerprint hält den Marker maschinenlokal (kein roaming-tauglicher Phish-Bypass).
        private static string TrialMarkerFilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "GarsaRen", "MelnoNia", ".tm");

        /// <summary>
        /// The registry copy wins when both copies exist. If they differ, the file is left as it
        /// is; only a missing copy is rewritten.
        /// </summary>
        private TrialMarker? LoadTrialMarker()
        {
            var reg = LoadTrialMarkerFromRegistry();
            var file = LoadTrialMarkerFromFile();
            var result = reg ?? file;
            if (result == null)
                return null;
            // Beide Spiegel synchron halten: fehlenden bzw. von Hand verschobenen Spiegel rekonstruieren
            if (reg == null)
                SaveTrialMarkerToRegistry(result);
            if (file == null)
                SaveTrialMarkerToFile(result);
            return result;
        }

        /// <summary>
        /// Writes both copies; each writer swallows its own errors, so either copy may be missing
        /// afterwards.
        /// </summary>
        private void SaveTrialMarker(TrialMarker marker)
        {
            SaveTrialMarkerToRegistry(marker);
            SaveTrialMarkerToFile(marker);
        }

        /// <summary>
        /// Any failure, including decryption under another machine's fingerprint, reads as no
        /// marker.
        /// </summary>
        private TrialMarker? LoadTrialMarkerFromRegistry()
        {
            try
            {
                using var root = Registry.LocalMachine.OpenSubKey(RegForgeRoot);
                var encrypted = root?.GetValue(RegTrialMarker) as string;
                if (encrypted == null)
                    return null;
                var json = DecryptWithFingerprint(encrypted);
                return JsonConvert.DeserializeObject<TrialMarker>(json);
            }
            catch { return null; }
        }

        private void SaveTrialMarkerToRegistry(TrialMarker marker)
        {
            try
            {
                var json = JsonConvert.SerializeObject(marker);
                var encrypted = EncryptWithFingerprint(json);
                using var root = Registry.LocalMachine.CreateSubKey(RegForgeRoot);
                root?.SetValue(RegTrialMarker, encrypted);
            }
            catch { /* Registry-Spiegel best effort */ }
        }

        /// <summary>
        /// Same decryption and deserialisation as the registry copy, so a copy from another machine
        /// reads as null.
        /// </summary>
        private TrialMarker? LoadTrialMarkerFromFile()
        {
            try
            {
                var path = TrialMarkerFilePath;
                if (!File.Exists(path))
                    return null;
                return JsonConvert.DeserializeObject<TrialMarker>(DecryptWithFingerprint(File.ReadAllText(path)));
            }
            catch { return null; }
        }

        private void SaveTrialMarkerToFile(TrialMarker marker)
        {
            try
            {
                var path = TrialMarkerFilePath;
                // ProgramData\GarsaRen\MelnoNia is created if needed; the ! asserts
                // GetDirectoryName is non-null, since the path has a parent directory.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var encrypted = EncryptWithFingerprint(JsonConvert.SerializeObject(marker));
                File.WriteAllText(path, encrypted);
                // Setting the hidden attribute is optional; a failure there does not undo the
                // write.
                try { File.SetAttributes(path, FileAttributes.Hidden); } catch { }
            }
            catch { /* Datei-Spiegel best effort (z.B. keine Schreibrechte) */ }
        }

        // Monotone, stall-resistente Uhr: nie unter den höchsten je gesehenen Wert fallen.
        // Schützt vor Rückstellen der Systemzeit während laufender Lizenzprüfung.
        // Ein Sprung um mehr als ein Jahr wird nicht als neuer Höchstwert gespeichert.
        private DateTime EffectiveNowUtc()
        {
            // Example: with a mark at 10:00 and now at 09:00 (clock set back), 10:00 is returned
            // and nothing is saved. At 11:00, 11:00 is returned and saved. A jump of two years
            // past the mark is returned but not saved, so a later run on a normal clock falls back
            // to the older mark.
            var now = DateTime.UtcNow;
            try
            {
                var hwm = LoadHighWaterMark();
                // No readable mark, including one that fails to decrypt, is treated as a first
                // run: the current time becomes the floor.
                if (hwm == null)
                {
                    SaveHighWaterMark(now);
                    return now;
                }
                var effective = hwm.Value > now ? hwm.Value : now;
                if (now > hwm.Value)
                {
                    if (now <= hwm.Value.AddYears(1))
                        SaveHighWaterMark(now);
                }
                return effective;
            }
            catch { return now; }
        }

        /// <summary>
        /// The decrypted text is parsed as UTC with the invariant culture, matching the "o" format
        /// written by SaveHighWaterMark; a parse or decrypt failure returns null.
        /// </summary>
        private DateTime? LoadHighWaterMark()
        {
            try
            {
                using var root = Registry.LocalMachine.OpenSubKey(RegForgeRoot);
                var encrypted = root?.GetValue(RegHwm) as string;
                if (encrypted == null)
                    return null;
                var iso = DecryptWithFingerprint(encrypted);
                return DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                    out var dt)
                    ? dt
                    : null;
            }
            catch { return null; }
        }

        private void SaveHighWaterMark(DateTime utc)
        {
            try
            {
                var encrypted = EncryptWithFingerprint(utc.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
                using var root = Registry.LocalMachine.CreateSubKey(RegForgeRoot);
                root?.SetValue(RegHwm, encrypted);
            }
            catch { /* persist best effort */ }
        }

        /// <summary>
        /// Called only from GetCurrentLicense after a successful load, so the fingerprint below
        /// normally comes from the cache.
        /// </summary>
        private bool ValidateStoredLicense(StoredLicense stored)
        {
            var fingerprint = GetHardwareFingerprint();
            if (stored.HardwareFingerprint != fingerprint)
                return false;

            if (string.IsNullOrWhiteSpace(stored.LicenseKey))
                return false;

            // Stored key must still be a valid, correctly signed offline license
            var (payload, _) = VerifyKey(stored.LicenseKey);
            // The signature is re-verified on every read, so editing decrypted fields such as
            // edition or expiry without a matching signed key is rejected.
            if (payload == null ||
                payload.Edition != stored.Edition ||
                payload.Binding != stored.Binding ||
                payload.Lid != stored.LicenseId ||
                payload.Expiry != stored.ExpiryDate)
                return false;

            // For "G" keys this compares the key's GUID with the stored one only; it does not
            // check which farm is currently open.
            if (payload.Binding == "G" && !string.Equals(payload.FarmGuid, stored.FarmGuid, StringComparison.OrdinalIgnoreCase))
                return false;

            // Expiry is enforced at use (stall-resistant clock: never goes backwards)
            return !IsExpired(stored.ExpiryDate, EffectiveNowUtc());
        }

        /// <summary>
        /// Hardware-Fingerprint – kombiniert mehrere schwer fälschbare Attribute.
        /// </summary>
        public static string GetHardwareFingerprint()
        {
            // After the first success, the WMI queries are not repeated in this process.
            if (_cachedFingerprint != null) return _cachedFingerprint;

            var components = new List<string>();

            // UUID (Motherboard)
            var uuid = QueryWmiFirst("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID");
            // An all-F UUID is excluded here, and IsUsableId also excludes empty and all-zero
            // values.
            if (IsUsableId(uuid) && !uuid.Trim().Equals("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF", StringComparison.OrdinalIgnoreCase))
                components.Add("UUID:" + uuid.Trim());

            // CPU-ID
            var cpu = QueryWmiFirst("SELECT ProcessorId FROM Win32_Processor", "ProcessorId");
            if (IsUsableId(cpu))
                components.Add("CPU:" + cpu.Trim());

            // Board serial
            var board = QueryWmiFirst("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber");
            if (IsUsableId(board))
                components.Add("BOARD:" + board.Trim());

            // Kein verwertbares Element → KEINE Ersatzkennung! Eine fortlaufende Ausweichkennung
            // (z.B. "TM-<Tick>") nach jedem Neustart hätte zur Folge, dass marker.HardwareFingerprint
            // nie übereinstimmt → die Trial-Bindung wäre neustart-/umgehungsfähig. Daher wird
            // eine derart fehlende Kennung als unmöglich gemeldet; der Aufrufer behandelt diesen Fall
            // als "kein verwertbarer Fingerprint" (UNgebundene Lizenz, nie entschlüsselt/geschrieben).
            if (components.Count == 0)
                throw new InvalidOperationException(
                    "Hardware-Fingerprint nicht ermittelbar (WMI liefert keine verwertbare Kennung).");

            // The prefixes keep components apart and the order is fixed, e.g. "UUID:x|CPU:y"; a
            // machine lacking one component still yields a fingerprint from the rest.
            var fingerprint = string.Join("|", components);
            // The first 16 hex characters (8 bytes) of the uppercase SHA-256. This string is
            // stored in records and also feeds the AES key, so changing the components or the
            // format invalidates all stored data on existing machines.
            _cachedFingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint)))[..16];
            return _cachedFingerprint;
        }

        /// <summary>
        /// Rejects null, blank and all-zero strings, e.g. "0000" or " 000 ".
        /// </summary>
        private static bool IsUsableId(string? s)
            => !string.IsNullOrWhiteSpace(s) && !s.Trim().All(c => c == '0');

        /// <summary>
        /// Returns the first non-blank value among the results, or "" when the query fails or
        /// matches nothing; the fingerprint then just lacks that component.
        /// </summary>
        private static string QueryWmiFirst(string query, string field)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher(query);
                foreach (ManagementBaseObject obj in searcher.Get())
                {
                    var val = obj[field]?.ToString() ?? "";
                    if (!string.IsNullOrWhiteSpace(val))
                        return val;
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// The output is base64 of a 16-byte IV followed by AES ciphertext in the .NET default mode
        /// (CBC with PKCS7 padding). The key is SHA-256(fingerprint + KeySalt), which is 32 bytes
        /// and so selects AES-256.
        /// </summary>
        private static string EncryptWithFingerprint(string plaintext)
        {
            var fp = GetHardwareFingerprint();
            var keyMaterial = SHA256.HashData(Encoding.UTF8.GetBytes(fp + KeySalt));
            // A fresh random IV per call means equal plaintexts produce different stored strings.
            var iv = RandomNumberGenerator.GetBytes(16);
            var data = Encoding.UTF8.GetBytes(plaintext);

            using var aes = Aes.Create();
            aes.Key = keyMaterial;
            aes.IV = iv;

            using var ms = new MemoryStream();
            ms.Write(iv, 0, 16);
            using var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write);
            cs.Write(data);
            // FlushFinalBlock writes the final padded block before ms.ToArray; without it the last
            // block would be missing.
            cs.FlushFinalBlock();
            return Convert.ToBase64String(ms.ToArray());
        }

        /// <summary>
        /// Reverses EncryptWithFingerprint. Input shorter than 16 bytes throws, and a key from
        /// another fingerprint usually fails with a CryptographicException on padding; the callers'
        /// catch blocks turn these into null.
        /// </summary>
        private static string DecryptWithFingerprint(string ciphertext)
        {
            var fp = GetHardwareFingerprint();
            var keyMaterial = SHA256.HashData(Encoding.UTF8.GetBytes(fp + KeySalt));
            var all = Convert.FromBase64String(ciphertext);
            var iv = all[..16];
            var data = all[16..];

            using var aes = Aes.Create();
            aes.Key = keyMaterial;
            aes.IV = iv;

            using var ms = new MemoryStream(data);
            using var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read);
            using var sr = new StreamReader(cs);
            return sr.ReadToEnd();
        }
    }

    /// <summary>
    /// Serialised with Newtonsoft.Json into the encrypted LicenseData value; LicenseKey and
    /// HardwareFingerprint let ValidateStoredLicense re-check the signature and the machine.
    /// </summary>
    internal class StoredLicense
    {
        public LicenseEdition Edition { get; set; }
        public string? LicenseKey { get; set; }
        public string? LicenseId { get; set; }
        public string? Binding { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public DateTime? UpdatesUntil { get; set; }
        public string? FarmGuid { get; set; }
        public string? FarmName { get; set; }
        public string? HardwareFingerprint { get; set; }
        public DateTime ActivatedAt { get; set; }
    }
}
