/*
 * Three companion kinds, with implicit values Inventory 0, Storage 1 and SealUnsealLog 2.
 */
namespace WelvaTo.Core.Storage;

/// <summary>Companion-Typ.</summary>
public enum CompanionType
{
    Inventory,
    Storage,
    SealUnsealLog,
}
