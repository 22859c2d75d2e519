/*
 * Tests SingleInstanceGuard and FeedbackTls. SingleInstanceGuard pairs a named lock with a holder
 * file that describes the owning process. FeedbackTls creates per-job server certificates and lets
 * a client accept only the certificate whose fingerprint it was given. HandshakeAsync runs a real
 * TLS handshake over loopback TCP, and each case checks either the bytes that arrive or the
 * exception that is thrown.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using WelvaTo.Core.Security;
using WelvaTo.Core.SingleInstance;
using Xunit;

namespace MelnoNia.Tests.Core;

public class InstanceAndTlsTests
{
    [Fact]
    public void SingleInstanceGuardRefusesSecondHolderAndPublishesHolderInfo()
    {
        var dir = Directory.CreateTempSubdirectory("core-guard-").FullName;
        var lockFile = Path.Combine(dir, "sub", "instance.lock");
        // A fresh name per run keeps this test clear of other guards. The lock file's "sub" folder
        // does not exist yet, and it must exist by the time the file is checked.
        var name = "MelnoNia_Test_" + Guid.NewGuid().ToString("N");
        try
        {
            using var first = new SingleInstanceGuard(name, lockFile);
            Assert.Equal(AcquireResult.Acquired, first.TryAcquire());

            using var second = new SingleInstanceGuard(name, lockFile);
            // A second guard in the same process is refused, so the lock belongs to the guard
            // instance, not to the process.
            Assert.Equal(AcquireResult.AlreadyRunning, second.TryAcquire());
            var holder = second.ReadHolderInfo();
            Assert.NotNull(holder);
            Assert.Equal(Environment.ProcessId, holder!.ProcessId);
            // EndsWith allows a prefix in front of the user name.
            Assert.EndsWith(Environment.UserName, holder.UserName);

            // Only the owner's release frees the name and removes the holder file.
            second.Release();
            Assert.True(File.Exists(lockFile));
            first.Release();
            Assert.False(File.Exists(lockFile));
            // After the owner releases, the holder file is gone and reading it yields null.
            Assert.Null(second.ReadHolderInfo());

            using var third = new SingleInstanceGuard(name, lockFile);
            Assert.Equal(AcquireResult.Acquired, third.TryAcquire());

            // Holder JSON with an empty user name, or text that is not JSON, parses to null.
            Assert.Null(SingleInstanceGuard.TryParseHolderInfo("{\"UserName\":\"\"}"));
            Assert.Null(SingleInstanceGuard.TryParseHolderInfo("not json"));
        }
        finally { Directory.Delete(dir, true); }
    }

    /// <summary>
    /// The server side accepts a single loopback connection on a free port. It picks its
    /// certificate by SNI (only "job-1" is known) and writes one byte. The client side
    /// authenticates against the given pin and SNI name. The server task is returned so the caller
    /// can await it and see its errors.
    /// </summary>
    private static async Task<(Task Server, SslStream Client)> HandshakeAsync(
        X509Certificate2 cert, string pin, string sni)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var server = Task.Run(async () =>
        {
            using var tcp = await listener.AcceptTcpClientAsync();
            // Only one connection is needed, so the listener stops after the first accept.
            listener.Stop();
            using var ssl = new SslStream(tcp.GetStream());
            await FeedbackTls.AuthenticateServerAsync(ssl, host => host == "job-1" ? cert : null, CancellationToken.None);
            await ssl.WriteAsync(new byte[] { 42 });
            await ssl.FlushAsync();
        });
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        var clientSsl = FeedbackTls.CreateClientStream(client.GetStream(), leaveOpen: false, pin);
        try { await FeedbackTls.AuthenticateClientPinnedAsync(clientSsl, sni, CancellationToken.None); }
        catch { clientSsl.Dispose(); client.Dispose(); throw; }
        return (server, clientSsl);
    }

    [Fact]
    public async Task FeedbackChannelAcceptsOnlyThePinnedPerJobCertificate()
    {
        var (cert, fingerprint) = FeedbackTls.CreateServerCert();
        using (cert)
        {
            Assert.True(cert.HasPrivateKey);
            Assert.Equal(64, fingerprint.Length);
            // The certificate must expire about four hours from now, within a tolerance of six
            // minutes either way.
            Assert.InRange(cert.NotAfter.ToUniversalTime(), DateTime.UtcNow.AddHours(3.9), DateTime.UtcNow.AddHours(4.1));

            // A lower-case pin with blanks still matches.
            var (server, client) = await HandshakeAsync(cert, " " + fingerprint.ToLowerInvariant() + " ", "job-1");
            using (client)
            {
                var buf = new byte[1];
                // Reading the server's single byte 42 shows that data flows over the pinned
                // channel.
                Assert.Equal(1, await client.ReadAsync(buf));
                Assert.Equal(42, buf[0]);
                await server;
            }

            var (other, otherFp) = FeedbackTls.CreateServerCert();
            using (other)
            {
                Assert.NotEqual(fingerprint, otherFp);
                // Pinning another certificate's fingerprint makes the client fail with
                // AuthenticationException.
                await Assert.ThrowsAsync<AuthenticationException>(() => HandshakeAsync(cert, otherFp, "job-1"));
                Assert.False(FeedbackTls.PinnedCertOk(cert, ""));
                Assert.False(FeedbackTls.PinnedCertOk(null, fingerprint));
                // An empty pin, a null certificate and a truncated fingerprint are all rejected.
                Assert.False(FeedbackTls.PinnedCertOk(cert, fingerprint[..10]));
            }

            // An SNI name without a per-job certificate aborts the handshake.
            await Assert.ThrowsAnyAsync<Exception>(() => HandshakeAsync(cert, fingerprint, "unknown-job"));
        }
    }
}
