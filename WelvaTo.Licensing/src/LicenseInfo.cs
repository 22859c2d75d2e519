using System;

namespace WelvaTo.Licensing
{
    /// <summary>Die aktuell gültige (oder fehlende) Lizenz, wie GetCurrentLicense sie liefert.</summary>
    public record LicenseInfo(
        LicenseEdition Edition,
        DateTime? ExpiryDate,
        string? LicenseId,
        bool IsValid,
        string? Binding,
        DateTime? UpdatesUntil,
        string? FarmGuid,
        string? FarmName);
}
