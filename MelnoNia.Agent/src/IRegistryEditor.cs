/*
 * Lets the sealing cleanup check, list and delete registry keys and values through a replaceable
 * implementation.
 */
using System.Collections.Generic;
using Microsoft.Win32;

namespace MelnoNia.Agent;

internal interface IRegistryEditor
{
    bool KeyExists(string keyPath);
    void DeleteKeyTree(string keyPath);
    IReadOnlyList<string> EnumerateSubKeys(string keyPath);
    bool ValueExists(string keyPath, string valueName);
    void DeleteValue(string keyPath, string valueName);
}
