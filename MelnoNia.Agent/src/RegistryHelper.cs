/*
 * Reads, writes and deletes DWORD and string values under HKEY_LOCAL_MACHINE, with key paths given
 * relative to that hive. The read methods and DeleteValue swallow every exception and return null
 * or do nothing. The write methods throw InvalidOperationException when the key cannot be opened
 * or created, and otherwise let registry errors through.
 */
using Microsoft.Win32;

namespace MelnoNia.Agent;

internal static class RegistryHelper
{
    internal static int? ReadDword(string keyPath, string valueName)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(keyPath);
            // A value stored with another type, such as a string "1" or a QWORD, is not an int and
            // yields null, the same as a missing key or value.
            return key?.GetValue(valueName) is int value ? value : null;
        }
        catch
        {
            return null;
        }
    }

    internal static void WriteDword(string keyPath, string valueName, int value)
    {
        // Unlike WriteDwordCreate, a missing key is an error here and is not created.
        using var key = Registry.LocalMachine.OpenSubKey(keyPath, writable: true)
            ?? throw new InvalidOperationException("Registry-Key nicht gefunden: " + keyPath);
        key.SetValue(valueName, value, RegistryValueKind.DWord);
    }

    internal static void WriteDwordCreate(string keyPath, string valueName, int value)
    {
        // CreateSubKey opens the key if it exists and creates any missing part of the path
        // otherwise.
        using var key = Registry.LocalMachine.CreateSubKey(keyPath)
            ?? throw new InvalidOperationException("Registry-Key nicht anlegbar: " + keyPath);
        key.SetValue(valueName, value, RegistryValueKind.DWord);
    }

    internal static string? ReadString(string keyPath, string valueName)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(keyPath);
            // Non-string data such as a DWORD yields null rather than being converted.
            return key?.GetValue(valueName) as string;
        }
        catch
        {
            return null;
        }
    }

    internal static void WriteStringCreate(string keyPath, string valueName, string value)
    {
        using var key = Registry.LocalMachine.CreateSubKey(keyPath)
            ?? throw new InvalidOperationException("Registry-Key nicht anlegbar: " + keyPath);
        key.SetValue(valueName, value, RegistryValueKind.String);
    }

    internal static void DeleteValue(string keyPath, string valueName)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(keyPath, writable: true);
            // A missing key or value is a no-op, and any other failure is silently ignored.
            key?.DeleteValue(valueName, throwOnMissingValue: false);
        }
        catch
        {
        }
    }
}
