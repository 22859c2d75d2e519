/*
 * Lists the phases of an imaging run, numbered 0 to 4.
 */
namespace MelnoNia.Imager;

/// <summary>Phase eines Imaging-Laufs.</summary>
public enum ImagePhase
{
    Preflight = 0,
    Vss = 1,
    Read = 2,
    Write = 3,
    BootCheck = 4,
}
