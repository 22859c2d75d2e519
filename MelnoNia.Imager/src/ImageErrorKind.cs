/*
 * Lists the kinds of failure of an imaging run, numbered 0 to 7.
 */
namespace MelnoNia.Imager;

/// <summary>Fehlerart eines Imaging-Laufs.</summary>
public enum ImageErrorKind
{
    Cancelled = 0,
    PreflightFailed = 1,
    VssFailed = 2,
    LayoutFailed = 3,
    VhdxCreateFailed = 4,
    BlockCopyFailed = 5,
    BootabilityFailed = 6,
    Unexpected = 7,
}
