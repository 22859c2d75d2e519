/*
 * Tests that SettingsManager keeps settings across a save and a reload, and that
 * ReachabilityChecker probes TCP ports. TempConfig points the static ActiveConfigPath at a fresh
 * temp folder for one test and restores it on dispose, so each test starts with no config file and
 * never touches the real one. The settings test saves, inspects the raw JSON, reloads, and then
 * corrupts the file and loads again, so its steps depend on that order.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using WelvaTo.Core;
using WelvaTo.Core.EVBENOR;
using Xunit;

namespace MelnoNia.Tests.Core;

/// <summary>Points SettingsManager at a config.json in a temp folder for the test's lifetime.</summary>
public sealed class TempConfig : IDisposable
{
    /// <summary>
    /// The field initializer runs before the constructor body replaces the path, so this holds the
    /// previous value that Dispose puts back.
    /// </summary>
    private readonly string _old = SettingsManager.ActiveConfigPath;
    public string Dir { get; } = Directory.CreateTempSubdirectory("core-settings-").FullName;
    /// <summary>
    /// The MelnoNia subfolder does not exist yet, so the first Load in a test finds no file.
    /// </summary>
    public TempConfig() => SettingsManager.ActiveConfigPath = Path.Combine(Dir, "MelnoNia", "config.json");
    public void Dispose()
    {
        SettingsManager.ActiveConfigPath = _old;
        // Cleanup errors are swallowed so that a locked file cannot fail a test whose assertions
        // have already passed.
        try { Directory.Delete(Dir, true); } catch { }
    }
}

/// <summary>
/// ActiveConfigPath is process-wide, and tests in one xUnit collection run one at a time, so two
/// TempConfig instances never overwrite each other's path.
/// </summary>
[Collection("CoreProcessState")]
public class SettingsTests
{
    [Fact]
    public void SettingsRoundTripWithProtectedPasswordsAndRawReadableKeys()
    {
        using var tmp = new TempConfig();
        // With no file present, Load returns defaults: auto import on, listener port 8745 and an
        // empty language.
        var fresh = SettingsManager.Load();
        Assert.True(fresh.AutoImportToEvbenor);
        Assert.Equal(8745, fresh.FeedbackListenerPort);
        Assert.Equal("", fresh.Language);

        fresh.Language = "de";
        fresh.MelnoNia_Debug_Log = true;
        fresh.ImagingUser = "CORP\\svc";
        fresh.ImagingPassword = "s3cret!";
        fresh.Proxy.Password = "proxy-pw";
        fresh.Notifications.Smtp.Password = "smtp-pw";
        fresh.SmbFirewallRule = SmbFirewallRuleMode.Permanent;
        fresh.SavedTargets!.Add(new SavedTarget { Fqdn = "mt1.corp", StoreName = "Store1", Position = 1 });
        fresh.DismissedHelpHints.Add("SmbBlocked|mt1");
        fresh.AI.MaxTokens = 1024;                       // old default, raised on load
        SettingsManager.Save(fresh);
        Assert.Equal("s3cret!", fresh.ImagingPassword);  // the caller's object keeps the plain value

        // The file is read as written, so the three passwords may appear only in protected form.
        var raw = File.ReadAllText(SettingsManager.ActiveConfigPath);
        Assert.DoesNotContain("s3cret!", raw);
        Assert.DoesNotContain("proxy-pw", raw);
        Assert.DoesNotContain("smtp-pw", raw);
        // The app reads these two keys straight from the file at startup.
        using (var doc = JsonDocument.Parse(raw))
        {
            Assert.Equal("de", doc.RootElement.GetProperty("Language").GetString());
            Assert.True(doc.RootElement.GetProperty("MelnoNia_Debug_Log").GetBoolean());
            // Off Windows, the test checks the protected form exactly as Base64 of the UTF-8
            // bytes. On Windows it checks only that the plain text is absent.
            if (!OperatingSystem.IsWindows())
                Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes("s3cret!")), doc.RootElement.GetProperty("ImagingPassword").GetString());
        }

        var back = SettingsManager.Load();
        Assert.Equal(("CORP\\svc", "s3cret!"), (back.ImagingUser, back.ImagingPassword));
        Assert.Equal("proxy-pw", back.Proxy.Password);
        Assert.Equal("smtp-pw", back.Notifications.Smtp.Password);
        Assert.Equal(SmbFirewallRuleMode.Permanent, back.SmbFirewallRule);
        Assert.Equal("Store1", Assert.Single(back.SavedTargets!).StoreName);
        Assert.Contains("SmbBlocked|mt1", back.DismissedHelpHints);
        // Load replaces the saved 1024 with 4000 and writes the file again, which the next line
        // checks in the raw text.
        Assert.Equal(4000, back.AI.MaxTokens);
        Assert.Contains("\"MaxTokens\": 4000", File.ReadAllText(SettingsManager.ActiveConfigPath));

        // Store credentials fall back to the imaging account until a store user is set.
        Assert.Equal(("CORP\\svc", "s3cret!"), back.GetStoreCredentials());
        back.EvbenorStoreUser = "store";
        back.EvbenorStorePassword = "pw2";
        Assert.Equal(("store", "pw2"), back.GetStoreCredentials());

        // Unparsable JSON does not throw. Load falls back to defaults, which shows in the port
        // being 8745 again.
        File.WriteAllText(SettingsManager.ActiveConfigPath, "{ broken");
        Assert.Equal(8745, SettingsManager.Load().FeedbackListenerPort);
    }

    [Fact]
    public async Task ReachabilityCheckerProbesTcpPortsOnLoopback()
    {
        using var tmp = new TempConfig();
        // Port 0 lets the system pick a free port, and the running listener keeps that port open
        // for the probe.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var open = ((IPEndPoint)listener.LocalEndpoint).Port;
        // A second listener takes a port and stops at once, which leaves a port number with
        // nothing listening on it.
        var closedProbe = new TcpListener(IPAddress.Loopback, 0);
        closedProbe.Start();
        var closed = ((IPEndPoint)closedProbe.LocalEndpoint).Port;
        closedProbe.Stop();
        try
        {
            var checker = new ReachabilityChecker();
            Assert.True(await checker.CheckPortAsync("127.0.0.1", open, CancellationToken.None));
            Assert.False(await checker.CheckPortAsync("127.0.0.1", closed, CancellationToken.None));

            // A name that does not resolve is unreachable over TCP, with the host in the detail.
            var r = await checker.CheckAsync("no-such-host.invalid", CancellationToken.None);
            Assert.Equal((false, "TCP"), (r.IsReachable, r.Method));
            Assert.Contains("no-such-host.invalid", r.Detail);
        }
        finally { listener.Stop(); }
    }
}
