/*
 * Checks three places where the agent meets other programs: the argument line it hands to the
 * imaging wizard, the command line the App builds for the agent, and the inventory and storage
 * payloads that the App's repository reads back from a store. Each test feeds one side fixed or
 * freshly collected input and compares the result with what the other side reads.
 */
using System.Text.Json;
using MelnoNia.Agent;
using Xunit;

namespace MelnoNia.Tests.Agent;

public class AgentRunTests
{
    [Fact]
    public void WizardArguments_KeepATrailingBackslashOfTheStore()
    {
        // The check needs the printf binary and the runtime's Unix argument splitting, so on any
        // other system the test returns early and counts as passed.
        if (!OperatingSystem.IsLinux()) return;
        // The argument line is split by the same quoting rules the wizard uses; printf shows each part.
        var psi = new System.Diagnostics.ProcessStartInfo("printf", "\"%s|\" " + ImagingRunner.BuildArguments("Win11-Gold", @"\\evbenor01\Stores\"))
            { RedirectStandardOutput = true };
        // Process.Start may return null, hence the null-forgiving operator; ReadToEnd only returns
        // once printf has closed its output.
        using var p = System.Diagnostics.Process.Start(psi)!;
        // printf writes each argument followed by a bar, so four bars mean four arguments; the
        // store part must keep its trailing backslash and must not run into the "/QuitWhenDone"
        // that follows.
        Assert.Equal(@"p2vhdx|Win11-Gold|\\evbenor01\Stores\|/QuitWhenDone|", p.StandardOutput.ReadToEnd());
    }

    [Fact]
    public void CommandLine_AsTheAppBuildsIt_IsParsedIntoTheRun()
    {
        // A fresh Guid means JobId can only match if it was really parsed from the "D" string
        // passed below.
        var jobId = Guid.NewGuid();
        // The switch order and quoting of ImagingPage.RunJob.cs, with an empty post-sealing script
        // and both bare flags right before a switch that takes a value.
        string[] args =
        [
            "--store", @"\\evbenor01\D$\Stores\Win11", "--name", "Win11-Gold", "--wizard", @"C:\Program Files\Citrix\ImagingWizard.exe",
            "--speed", "25", "--disable-machine-pw-change", "true", "--disable-rds-fairshare", "false", "--set-san-policy-online", "true",
            "--sealing-script", @"%LOGONSERVER%\NETLOGON\seal.ps1", "--post-sealing-script", "", "--script-timeout", "120",
            "--hygiene-dns", "true", "--hygiene-dhcp", "false", "--hygiene-controlsets", "ControlSet001;ControlSet002",
            "--cleanup", "true", "--disable-updates", "true", "--check-reboot", "true", "--lang", "en", "--debug-log", "--seal-debug",
            "--feedback-ip", "127.0.0.1", "--feedback-port", "47001", "--job-id", jobId.ToString("D"),
            "--feedback-pin", "AB12", "--feedback-auth", "CD34",
        ];

        var o = AgentOptions.Parse(args);

        Assert.Equal(@"\\evbenor01\D$\Stores\Win11", o.Store);
        Assert.Equal("Win11-Gold", o.Name);
        Assert.Equal(25, o.Speed);
        Assert.True(o.DisableMachinePwChange);
        Assert.False(o.DisableRdsFairShare);
        Assert.True(o.SetSanPolicyOnline);
        Assert.Equal(@"%LOGONSERVER%\NETLOGON\seal.ps1", o.SealingScript);
        // The empty value must come back as an empty string, and the parser must not take the next
        // switch, "--script-timeout", as the value; the next assert shows that switch is still
        // read as 120.
        Assert.Equal("", o.PostSealingScript);
        Assert.Equal(120, o.ScriptTimeout);
        Assert.True(o.HygieneDns);
        Assert.False(o.HygieneDhcp);
        // The option keeps the raw text, and SealingHygiene.ParseControlSets splits it at the
        // semicolon into the two control set names.
        Assert.Equal(new[] { "ControlSet001", "ControlSet002" }, SealingHygiene.ParseControlSets(o.HygieneControlSets));
        Assert.True(o.Cleanup && o.DisableUpdates && o.CheckReboot);
        // Both bare flags are followed by switches that take values, so this fails if either flag
        // swallowed the next token.
        Assert.True(o.DebugLog && o.SealDebug);
        Assert.Equal("127.0.0.1", o.FeedbackIp);
        Assert.Equal(47001, o.FeedbackPort);
        Assert.Equal(jobId, o.JobId);
        Assert.Equal("AB12", o.FeedbackPin);
        Assert.Equal("CD34", o.FeedbackAuth);
    }

    [Fact]
    public void Inventory_AndStorageLayout_AreReadBackByCoreRepository()
    {
        // A unique temp directory stands in for the store and is deleted in the finally block even
        // if an assert fails.
        var store = Directory.CreateTempSubdirectory("agent-inv-").FullName;
        try
        {
            // The inventory is collected from the machine that runs the test, so later asserts
            // compare against this object rather than fixed values.
            var inv = new InventoryCollector().Collect();
            inv.VDiskName = "Win11-Gold";
            // 40L << 30 is 40 GiB, 42,949,672,960 bytes, and 127L << 30 is 127 GiB.
            var da = new DiskAnalysis { UsedBytes = 40L << 30, TotalBytes = 127L << 30 };
            // The payloads as FeedbackSender puts them on the wire and the App writes them to the store.
            File.WriteAllText(Path.Combine(store, "Win11-Gold.inventory.json"), JsonSerializer.SerializeToElement(inv).GetRawText());
            File.WriteAllText(Path.Combine(store, "Win11-Gold.storage.json"), JsonSerializer.SerializeToElement(Program.BuildStorageLayout(da)).GetRawText());

            // Load finds both files by the vdisk name, "<name>.inventory.json" and
            // "<name>.storage.json", in the store directory.
            var loaded = new WelvaTo.Core.Compare.InventoryRepository().Load(store, "Win11-Gold");

            Assert.NotNull(loaded);
            Assert.Equal("Win11-Gold", loaded.VDiskName);
            Assert.Equal(inv.HostName, loaded.HostName);
            Assert.Equal(inv.OS.Caption, loaded.OS.Caption);
            Assert.Equal(inv.Software.Count, loaded.Software.Count);
            // The used and total bytes come only from the storage file, so they show that Load
            // merges it into the loaded inventory.
            Assert.Equal(da.UsedBytes, loaded.InternalUsedBytes);
            Assert.Equal(da.TotalBytes, loaded.InternalCapacityBytes);
        }
        finally { Directory.Delete(store, recursive: true); }
    }
}
