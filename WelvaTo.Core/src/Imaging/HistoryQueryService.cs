/*
 * Declares the imaging phase and Secure Boot certificate verdict enums.
 */
namespace WelvaTo.Core.Imaging;

public enum ImagingPhase
{
    Pending,
    Imaging,
    Done
}

public enum SecureBootCertVerdict
{
    Unknown,
    NotApplicable,
    Ok,
    DbMissing,
    KekMissing,
    KekUpdateBlocked
}
