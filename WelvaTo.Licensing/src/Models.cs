/*
 * Shared licensing types: edition and error codes, the parsed key payload, the activation result,
 * and the screen context chosen by DetermineScreenContext.
 */
using System;
using System.Text.Json;

namespace WelvaTo.Licensing
{
    /// <summary>
    /// StoredLicense serialises this as its number, so renumbering members changes the meaning of
    /// licenses already stored.
    /// </summary>
    public enum LicenseEdition
    {
        Unlicensed = 0,
        Standard = 1,
        Wachstum = 2
    }

    /// <summary>
    /// Returned by Activate, VerifyKey and the startup checks; None means no objection.
    /// </summary>
    public enum ActivationError
    {
        None = 0,
        InvalidKey = 1,
        InvalidSignature = 2,
        UnsupportedVersion = 3,
        Expired = 4,
        WrongMachine = 5,
        TrialAlreadyUsed = 6,
        WrongFarm = 7,
        FarmUnknown = 8
    }

    /// <summary>Lizenz-Metadaten (Key-Payload v1 bzw. v2) nach erfolgreicher Signaturprüfung.</summary>
    public record LicensePayload(
        int Ver,
        string Lid,
        LicenseEdition Edition,
        DateTime? Expiry,
        string Binding,
        DateTime? IssuedLocal,
        DateTime? UpdatesUntil,
        string? FarmGuid);

    /// <summary>
    /// Error defaults to None, which the successful path of Activate relies on.
    /// </summary>
    public record ActivationResult(bool Success, LicenseEdition Edition, ActivationError Error = ActivationError.None);

    /// <summary>
    /// Valid "M" keys also map to BuyOptions.
    /// </summary>
    public enum LicenseScreenContext
    {
        BuyOptions = 0,        // Nichts Gekauftes aktiv → Kaufauswahl
        StandardPurchased = 1, // Standard-Kaufkey (Bindung F/G)
        WachstumPurchased = 2  // Wachstum-Kaufkey (Bindung F/G)
    }
}
