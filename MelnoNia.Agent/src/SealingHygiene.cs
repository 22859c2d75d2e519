/*
 * Clears DNS and DHCP state that the registry keeps for each control set: the
 * DNSRegisteredAdapters key, and the DHCP values under the Tcpip parameters key and each of its
 * interface subkeys. SealingHygiene turns control-set names, given as a semicolon list, into
 * HKLM-relative key paths and value targets. SealingHygieneRunner walks those targets through an
 * IRegistryEditor, and Win32RegistryEditor is the implementation that acts on the live registry.
 * Each target is checked before it is deleted, so absent targets only raise MissingCount. A
 * failure on one target is recorded as a warning and does not stop the rest.
 */
using System.Linq;

namespace MelnoNia.Agent;

/// <summary>
/// Names one value to delete, with KeyPath relative to HKEY_LOCAL_MACHINE.
/// </summary>
internal readonly record struct RegistryValueTarget(string KeyPath, string ValueName);

internal sealed class Win32RegistryEditor : IRegistryEditor
{
    public bool KeyExists(string keyPath)
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath);
        return key is not null;
    }

    public void DeleteKeyTree(string keyPath)
    {
        // Removes the key together with all its subkeys, and a missing key is not an error.
        Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(keyPath, throwOnMissingSubKey: false);
    }

    public System.Collections.Generic.IReadOnlyList<string> EnumerateSubKeys(string keyPath)
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath);
        // A missing key yields an empty list instead of null.
        return key?.GetSubKeyNames() ?? System.Array.Empty<string>();
    }

    public bool ValueExists(string keyPath, string valueName)
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath);
        // A missing key and a missing value both count as absent.
        return key?.GetValue(valueName) is not null;
    }

    public void DeleteValue(string keyPath, string valueName)
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath, writable: true);
        // A missing key means there is nothing to delete.
        if (key is null) return;
        key.DeleteValue(valueName, throwOnMissingValue: false);
    }
}

internal static class SealingHygiene
{
    /// <summary>
    /// Appended after SYSTEM\&lt;control set&gt; to reach the TCP/IP service parameters key.
    /// </summary>
    internal const string TcpipParametersSuffix = @"\Services\Tcpip\Parameters";

    internal static System.Collections.Generic.IReadOnlyList<string> ParseControlSets(string? controlSets)
    {
        // Example: " ControlSet001; ;CurrentControlSet" splits into three pieces, and the blank
        // middle piece survives RemoveEmptyEntries but is dropped after Trim, leaving two names.
        // Null input gives an empty list.
        return ((controlSets ?? "").Split(';', System.StringSplitOptions.RemoveEmptyEntries))
            .Select(cs => cs.Trim())
            .Where(cs => cs.Length > 0)
            .ToList();
    }

    internal static System.Collections.Generic.IReadOnlyList<string> BuildDnsRegisteredAdapterKeyPaths(
        System.Collections.Generic.IEnumerable<string> controlSets)
    {
        // Blank names are skipped and the rest trimmed, so "ControlSet001" gives
        // SYSTEM\ControlSet001\Services\Tcpip\Parameters\DNSRegisteredAdapters.
        return controlSets
            .Where(cs => !string.IsNullOrWhiteSpace(cs))
            .Select(cs => @"SYSTEM\" + cs.Trim() + TcpipParametersSuffix + @"\DNSRegisteredAdapters")
            .ToList();
    }

    internal static System.Collections.Generic.IReadOnlyList<string> BuildTcpipParameterKeyPaths(
        System.Collections.Generic.IEnumerable<string> controlSets)
    {
        return controlSets
            .Where(cs => !string.IsNullOrWhiteSpace(cs))
            .Select(cs => @"SYSTEM\" + cs.Trim() + TcpipParametersSuffix)
            .ToList();
    }

    /// <summary>
    /// These names are deleted both from the Tcpip Parameters key and from every subkey under its
    /// Interfaces key.
    /// </summary>
    internal static readonly string[] DhcpValueNames = new[]
    {
        "DhcpDefaultGateway",
        "DhcpDomain",
        "DhcpIPAddress",
        "DhcpNameServer",
        "DhcpServer",
        "DhcpSubnetMask",
        "DhcpSubnetMaskOpt",
    };

    internal static System.Collections.Generic.IReadOnlyList<RegistryValueTarget> BuildDhcpValueTargets(
        System.Collections.Generic.IEnumerable<string> controlSets)
    {
        // Pairs every parameters key with all seven names, so two control sets give 14 targets.
        return BuildTcpipParameterKeyPaths(controlSets)
            .SelectMany(key => DhcpValueNames.Select(n => new RegistryValueTarget(key, n)))
            .ToList();
    }
}

internal sealed class SealingHygieneRunner
{
    private readonly IRegistryEditor _registry;

    public SealingHygieneRunner(IRegistryEditor registry)
    {
        _registry = registry;
    }

    public SealingHygieneResult Run(
        bool clearDnsRegisteredAdapters,
        bool clearDhcpCache,
        System.Collections.Generic.IEnumerable<string> controlSets)
    {
        // Blank entries are dropped here, so callers may pass unfiltered names.
        var cs = controlSets
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c.Trim())
            .ToList();
        var result = new SealingHygieneResult();

        if (clearDnsRegisteredAdapters)
        {
            foreach (var keyPath in SealingHygiene.BuildDnsRegisteredAdapterKeyPaths(cs))
            {
                try
                {
                    // Checking first lets an absent key be counted as missing, because
                    // DeleteKeyTree by itself would silently accept it.
                    if (!_registry.KeyExists(keyPath))
                    {
                        result.MissingCount++;
                        continue;
                    }
                    _registry.DeleteKeyTree(keyPath);
                    result.RemovedKeys.Add(keyPath);
                }
                catch (System.Exception ex)
                {
                    // The failure is recorded and the loop continues with the next control set.
                    result.Warnings.Add(keyPath + ": " + ex.Message);
                }
            }
        }

        if (clearDhcpCache)
        {
            DeleteValueTargets(SealingHygiene.BuildDhcpValueTargets(cs), result);

            // Interface subkeys are enumerated at run time because their names are not known in
            // advance, and each subkey found gets all the DHCP value names.
            foreach (var tcpipKey in SealingHygiene.BuildTcpipParameterKeyPaths(cs))
            {
                var interfacesKey = tcpipKey + @"\Interfaces";
                var extra = new System.Collections.Generic.List<RegistryValueTarget>();
                try
                {
                    foreach (var sub in _registry.EnumerateSubKeys(interfacesKey))
                    {
                        foreach (var dhcpName in SealingHygiene.DhcpValueNames)
                            extra.Add(new RegistryValueTarget(interfacesKey + @"\" + sub, dhcpName));
                    }
                }
                catch (System.Exception ex)
                {
                    // Enumeration fails before anything is added, so extra stays empty and the
                    // call below does nothing for this key.
                    result.Warnings.Add(interfacesKey + ": " + ex.Message);
                }
                DeleteValueTargets(extra, result);
            }
        }

        return result;
    }

    private void DeleteValueTargets(
        System.Collections.Generic.IEnumerable<RegistryValueTarget> targets,
        SealingHygieneResult result)
    {
        foreach (var target in targets)
        {
            try
            {
                // Uses the same check-then-delete pattern as for keys, so MissingCount adds up
                // absent keys and absent values together.
                if (!_registry.ValueExists(target.KeyPath, target.ValueName))
                {
                    result.MissingCount++;
                    continue;
                }
                _registry.DeleteValue(target.KeyPath, target.ValueName);
                // Entries are formatted as "key : value".
                result.RemovedValues.Add(target.KeyPath + @" : " + target.ValueName);
            }
            catch (System.Exception ex)
            {
                result.Warnings.Add(target.KeyPath + @" : " + target.ValueName + ": " + ex.Message);
            }
        }
    }
}

/// <summary>
/// What one hygiene run removed, how many targets were already absent, and what failed.
/// </summary>
internal sealed class SealingHygieneResult
{
    public System.Collections.Generic.List<string> RemovedKeys { get; } = new();
    public System.Collections.Generic.List<string> RemovedValues { get; } = new();
    public int MissingCount { get; set; }
    public System.Collections.Generic.List<string> Warnings { get; } = new();
}
