/*
 * Runs one full feedback session over loopback between the App's listener and the agent's sender.
 * The listener registers a job with its certificate, credentials and auth secret. The sender
 * connects pinned to the certificate's fingerprint, receives the credentials, then sends progress
 * messages that must arrive in order. Finally a cancel travels the other way.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MelnoNia.Agent;
using WelvaTo.App.Services;
using WelvaTo.Core.Security;
using Xunit;

namespace MelnoNia.Tests.Agent;

public class FeedbackExchangeTests
{
    [Fact]
    public void Agent_TalksToTheAppListener_OverPinnedTls()
    {
        // Binding to port 0 lets the OS pick a free port; the probe is stopped right away so the
        // listener can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        using var listener = new AgentFeedbackListener(port);
        listener.Start();
        // The sender pins the fingerprint returned with the generated certificate, so a different
        // certificate would make TryConnect fail.
        var (cert, fingerprint) = FeedbackTls.CreateServerCert();
        var jobId = Guid.NewGuid();
        var auth = "0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF";
        var received = new BlockingCollection<WelvaTo.App.Services.FeedbackMessage>();
        // Credentials are registered base64 encoded over UTF-8 bytes; the sender is expected to
        // hand back the decoded plain text.
        listener.RegisterJob(jobId, received.Add, cert,
            credUserB64: Convert.ToBase64String(Encoding.UTF8.GetBytes(@"CORP\svc-imaging")),
            credPwdB64: Convert.ToBase64String(Encoding.UTF8.GetBytes("s3cret")), authSecret: auth);

        using var sender = new FeedbackSender();
        using var cancelled = new ManualResetEventSlim();
        sender.OnCancelReceived = cancelled.Set;

        Assert.True(sender.TryConnect("127.0.0.1", port, jobId, fingerprint, auth));
        Assert.Equal((@"CORP\svc-imaging", "s3cret"), sender.WaitForCredential(TimeSpan.FromSeconds(10)));

        sender.SendStarted(jobId, "MT01");
        sender.SendInventory(jobId, "MT01", new DiskInventory { VDiskName = "Win11-Gold" });
        sender.SendRunning(jobId, "MT01", 10, "Disk: Belegt: 40.0 GB");
        // Messages are taken in the order they were sent, so a reordering on the way fails the
        // state checks below.
        var started = Take(received);
        var inventory = Take(received);
        var running = Take(received);
        Assert.Equal("started", started.State);
        Assert.Equal("Win11-Gold", inventory.Payload!.Value.GetProperty("VDiskName").GetString());
        Assert.Equal(10, running.Percent);
        Assert.StartsWith("Disk: ", running.Message);

        // Cancel goes from listener to agent and must reach the OnCancelReceived callback within
        // ten seconds.
        listener.SendCancel(jobId);
        Assert.True(cancelled.Wait(TimeSpan.FromSeconds(10)));
    }

    private static WelvaTo.App.Services.FeedbackMessage Take(BlockingCollection<WelvaTo.App.Services.FeedbackMessage> messages)
    {
        // A ten-second timeout turns a missing message into a failed assert instead of a hung
        // test.
        Assert.True(messages.TryTake(out var msg, TimeSpan.FromSeconds(10)));
        return msg;
    }
}
