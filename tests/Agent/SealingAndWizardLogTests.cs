/*
 * Tests the sealing hygiene cleanup against an in-memory registry and the imaging wizard log
 * parser against small handmade logs. The registry double holds keys as full paths and values as
 * "key!name", and it can refuse the deletion of one value. The log tests build blocks that each
 * start with a heading line and check which status and cause the parser derives.
 */
using MelnoNia.Agent;
using Xunit;

namespace MelnoNia.Tests.Agent;

public class SealingAndWizardLogTests
{
    /// <summary>
    /// IRegistryEditor over two sets: a key is its full path, and a value is "keyPath!valueName".
    /// Deleting the value named by Locked throws as access denied.
    /// </summary>
    private sealed class MemoryRegistry : IRegistryEditor
    {
        public readonly HashSet<string> Keys = new(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> Values = new(StringComparer.OrdinalIgnoreCase);
        public string? Locked;

        public bool KeyExists(string keyPath) => Keys.Contains(keyPath);
        public void DeleteKeyTree(string keyPath) => Keys.Remove(keyPath);
        /// <summary>
        /// Returns the whole remainder after "keyPath\", so keys more than one level down come back
        /// with their inner backslashes.
        /// </summary>
        public IReadOnlyList<string> EnumerateSubKeys(string keyPath) =>
            Keys.Where(k => k.StartsWith(keyPath + @"\")).Select(k => k[(keyPath.Length + 1)..]).ToList();
        public bool ValueExists(string keyPath, string valueName) => Values.Contains(keyPath + "!" + valueName);
        public void DeleteValue(string keyPath, string valueName)
        {
            // Throws before the Remove, so the locked value stays in the set.
            if (keyPath + "!" + valueName == Locked) throw new UnauthorizedAccessException("access denied");
            Values.Remove(keyPath + "!" + valueName);
        }
    }

    [Fact]
    public void SealingHygiene_RemovesDnsAdaptersAndDhcpValues_AndGoesOnAfterAFailure()
    {
        const string tcpip = @"SYSTEM\ControlSet001\Services\Tcpip\Parameters";
        const string iface = tcpip + @"\Interfaces\{0A1B}";
        // The interface's DhcpServer value is locked so the run meets exactly one failing
        // deletion.
        var reg = new MemoryRegistry { Locked = iface + "!DhcpServer" };
        reg.Keys.UnionWith(new[] { tcpip + @"\DNSRegisteredAdapters", iface });
        reg.Values.UnionWith(new[] { tcpip + "!DhcpDomain", iface + "!DhcpIPAddress", iface + "!DhcpServer", iface + "!DhcpSubnetMask" });

        var result = new SealingHygieneRunner(reg).Run(true, true, SealingHygiene.ParseControlSets("ControlSet001"));

        Assert.Equal(new[] { tcpip + @"\DNSRegisteredAdapters" }, result.RemovedKeys);
        // Removed values are reported as "key : name"; DhcpServer is missing because its deletion
        // failed.
        Assert.Equal(new[] { tcpip + " : DhcpDomain", iface + " : DhcpIPAddress", iface + " : DhcpSubnetMask" }, result.RemovedValues);
        // A failure is kept as a warning, "key : name: message", instead of stopping the run.
        Assert.Equal(iface + " : DhcpServer: access denied", Assert.Single(result.Warnings));
        Assert.Equal(10, result.MissingCount);
        // Only the locked value is left, so the runner went on and deleted the DhcpSubnetMask
        // value after the failure.
        Assert.Equal(new[] { iface + "!DhcpServer" }, reg.Values);
    }

    private const string Header = "Sunday, December 13, 2026 10:40:00\n";

    /// <summary>
    /// Every log test parses with the parser's default success and failure markers and benign
    /// patterns.
    /// </summary>
    private static IwParseResult Parse(string log) => ImagingWizardLogParser.Parse(log,
        ImagingWizardLogParser.DefaultSuccessMarker, ImagingWizardLogParser.DefaultFailureMarker,
        ImagingWizardLogParser.DefaultBenignPatterns);

    [Fact]
    public void WizardLog_LastRunSucceeded_IsSuccess()
    {
        // The first block ends in failure, but a new heading starts a second block ending in
        // success; the status comes from the last block.
        var log = Header + "12/13/26 10:40:01: Failed running ImagingWizard in command-line mode\n" +
                  "Sunday, December 13, 2026 11:00:00\n12/13/26 11:20:00: Success running ImagingWizard in command-line mode\n";
        Assert.Equal(IwParseStatus.Success, Parse(log).Status);
        // A separator line after the last block ends that block.
        Assert.Equal(IwParseStatus.Success, Parse(log + "________________\n").Status);
    }

    [Fact]
    public void WizardLog_Failed_GivesTheCauseWithItsHexCode()
    {
        var log = Header + "12/13/26 10:40:01: A Citrix Provisioning vDisk was not found.\n" +
                  "12/13/26 10:40:02: Failed to create the vDisk file 0x80070003\n" +
                  "12/13/26 10:40:03: Failed running ImagingWizard in command-line mode\n";
        var r = Parse(log);
        Assert.Equal(IwParseStatus.Failed, r.Status);
        // The cause is "CAUSE:<hex> | <line>", taken from the line carrying the hex code and not
        // from the final "Failed running" line or the earlier "not found" line.
        Assert.Equal("CAUSE:0x80070003 | 12/13/26 10:40:02: Failed to create the vDisk file 0x80070003", r.Cause);
    }

    [Fact]
    public void WizardLog_WithoutMarker_IsIncomplete()
    {
        // The only line has neither marker, so the status is Incomplete and the cause carries that
        // line's text.
        var r = Parse(Header + "12/13/26 10:40:01: Imaging Wizard started in command-line mode\n");
        Assert.Equal(IwParseStatus.Incomplete, r.Status);
        Assert.Contains("Imaging Wizard started", r.Cause);
    }
}
