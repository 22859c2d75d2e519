using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using WelvaTo.Core.Security;

namespace WelvaTo.App.Services
{
    /// <summary>
    /// Listener on the agent's TCP feedback port. The agent opens a TLS connection back to the
    /// controller and streams JSON lines (hello and progress messages). The listener terminates TLS
    /// using a per-job certificate registered through <see cref="RegisterJob"/>.
    /// </summary>
    /// <remarks>
    /// Single <see cref="TcpListener"/> shared by all build jobs. Each incoming connection routes
    /// to a job via the SNI hostname the agent sends during the TLS handshake: SNI carries the job
    /// GUID, the listener looks up <see cref="_certs"/> by that GUID and picks the matching
    /// per-job cert.
    /// </remarks>
    internal sealed class AgentFeedbackListener : IDisposable
    {
        /// <summary>
        /// One listener serves every job; a connection is tied to a job by the SNI it sends during
        /// the handshake and the hello that follows.
        /// </summary>
        private readonly TcpListener _listener;
        private readonly CancellationTokenSource _cts = new();
        private readonly ConcurrentDictionary<Guid, Action<FeedbackMessage>> _handlers = new();
        // JobId -> the authenticated writer for that job's agent connection. Lets the listener push
        // messages down to the agent (e.g. {"type":"cancel"}) without the Build call-site holding a
        // socket reference. Populated when the hello is authenticated; removed in UnregisterJob (and on
        // channel close below). ConcurrentDictionary because SendCancel runs on a different thread
        // than HandleClientAsync.
        private readonly ConcurrentDictionary<Guid, StreamWriter> _writers = new();

        // Per-job TLS material. The listener does NOT take ownership of the cert lifecycle.
        private readonly ConcurrentDictionary<Guid, X509Certificate2> _certs = new();
        // Pre-encoded credential base64 lives alongside the cert so the hello handler can push
        // {"type":"cred",...} with one synchronous write right after authentication. Stored as a
        // tuple of (userB64, pwdB64). Cleared with the cert in UnregisterJob.
        private readonly ConcurrentDictionary<Guid, (string UserB64, string PwdB64)> _creds = new();
        /// <summary>
        /// The per-job auth secret. A missing or empty secret never authenticates, because
        /// TryAuthenticateHello rejects it before comparing.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, string> _auth = new();
        /// <summary>
        /// Volatile because IsListening can be read on a different thread from the one that calls
        /// Start or Stop.
        /// </summary>
        private volatile bool _started;
        public int Port { get; }
        public bool IsListening => _started && !_cts.IsCancellationRequested;

        public AgentFeedbackListener(int port)
        {
            Port = port;
            // IPAddress.Any binds every interface. Nothing is accepted until Start runs.
            _listener = new TcpListener(IPAddress.Any, port);
        }

        public void Start()
        {
            _listener.Start();
            _started = true;
            _ = Task.Run(() => AcceptLoopAsync(_cts.Token));
        }

        public void Stop()
        {
            _started = false;
            // Cancel first so the accept loop leaves through OperationCanceledException, not the
            // generic catch. Each call is wrapped so a second Stop, or a Stop after Dispose, does
            // not throw.
            try { _cts.Cancel(); } catch { }
            try { _listener.Stop(); } catch { }
        }

        /// <summary>
        /// Register a job: handler receives every progress message addressed to this JobId, the
        /// per-job cert is what the TLS accept loop presents when SNI matches this JobId, and the
        /// auth secret is matched against the auth field in the agent's hello (constant-time).
        /// Removed in <see cref="UnregisterJob"/>.
        /// </summary>
        public void RegisterJob(Guid jobId, Action<FeedbackMessage> handler,
            X509Certificate2 serverCert, string credUserB64, string credPwdB64, string authSecret)
        {
            // Registering the same jobId again overwrites all four entries. A connection that is
            // already authenticated keeps its writer.
            _handlers[jobId] = handler;
            _certs[jobId] = serverCert;
            _creds[jobId] = (credUserB64, credPwdB64);
            _auth[jobId] = authSecret;
        }

        public void UnregisterJob(Guid jobId)
        {
            _handlers.TryRemove(jobId, out _);
            _certs.TryRemove(jobId, out _);
            _creds.TryRemove(jobId, out _);
            _auth.TryRemove(jobId, out _);
            // The writer was created with leaveOpen, so disposing it here does not close the TLS
            // stream. The connection's read loop keeps running until the peer closes it or the
            // listener stops.
            if (_writers.TryRemove(jobId, out var w))
            {
                try { w.Dispose(); } catch { }
            }
        }

        // Pushes the per-job username + password to the agent right after its hello is authenticated.
        // Synchronous so it lands before any further lines are processed on the connection.
        // Failures are swallowed.
        private void SendCredential(StreamWriter writer, Guid jobId)
        {
            // If no credential is registered for the job, nothing is sent.
            if (!_creds.TryGetValue(jobId, out var pair)) return;
            try
            {
                var msg = new FeedbackMessage
                {
                    Type = "cred",
                    JobId = jobId,
                    State = "cred",
                    Payload = JsonSerializer.SerializeToElement(new { userB64 = pair.UserB64, pwdB64 = pair.PwdB64 })
                };
                // Locks on the writer itself, the same lock SendCancel takes, so a cred line and a
                // cancel line never interleave.
                lock (writer)
                {
                    writer.WriteLine(JsonSerializer.Serialize(msg));
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns null for a null or non-GUID SNI and for a job that is not registered. In all
        /// three cases the handshake gets no certificate.
        /// </summary>
        private X509Certificate2? SelectCert(string? sniHost)
        {
            // The agent sets SNI to its job GUID. If no matching cert is registered, fall through to
            // no cert - the TLS handshake fails and the connection goes nowhere.
            return Guid.TryParse(sniHost, out var jobId) && _certs.TryGetValue(jobId, out var cert)
                ? cert
                : null;
        }

        private bool TryAuthenticateHello(FeedbackMessage msg, string remoteIp, Stream stream, out Guid jobId, out StreamWriter? writer)
        {
            jobId = Guid.Empty;
            writer = null;
            // The first parsed line must be a hello with a non-empty job id. Any other first line
            // makes HandleClientAsync close the connection.
            if (msg.Type != "hello" || msg.JobId == Guid.Empty) return false;
            if (!_auth.TryGetValue(msg.JobId, out var expectedAuth) || string.IsNullOrEmpty(expectedAuth)) return false;

            var actualAuth = "";
            try
            {
                if (msg.Payload.HasValue && msg.Payload.Value.TryGetProperty("auth", out var authEl))
                    actualAuth = authEl.GetString() ?? "";
            }
            catch { }

            // The ASCII encoding turns non-ASCII characters into '?'. FixedTimeEquals compares the
            // content without an early exit, but buffers of different lengths fail at once.
            var actualBytes = System.Text.Encoding.ASCII.GetBytes(actualAuth);
            var expectedBytes = System.Text.Encoding.ASCII.GetBytes(expectedAuth);
            if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(actualBytes, expectedBytes))
            {
                Serilog.Log.Warning("Feedback: client rejected from {RemoteIp} for job {JobId} (auth mismatch)", remoteIp, msg.JobId);
                return false;
            }

            jobId = msg.JobId;
            // leaveOpen because the SslStream is owned by HandleClientAsync's using. AutoFlush
            // makes each WriteLine reach the agent as soon as it is written.
            writer = new StreamWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true) { AutoFlush = true };
            // Replaces any writer an earlier connection registered for the same job. That
            // connection's finally block then sees a different reference and leaves this entry
            // alone.
            _writers[jobId] = writer;
            Serilog.Log.Debug("Feedback: client authenticated from {RemoteIp} for job {JobId}", remoteIp, jobId);
            // Sent before returning, so the cred line goes out before any later line from the
            // agent is handled.
            SendCredential(writer, jobId);
            return true;
        }

        /// <summary>
        /// Pushes a one-line JSON <c>{"type":"cancel",...}</c> to the agent for the given job.
        /// Best-effort: if the agent has already disconnected the write throws and is swallowed -
        /// this method is fire-and-forget by design.
        /// </summary>
        public void SendCancel(Guid jobId)
        {
            // If no authenticated connection exists for the job, this does nothing.
            if (!_writers.TryGetValue(jobId, out var writer)) return;
            try
            {
                var msg = new FeedbackMessage { Type = "cancel", JobId = jobId, State = "cancel" };
                lock (writer)
                {
                    writer.WriteLine(JsonSerializer.Serialize(msg));
                }
            }
            catch { /* agent already gone */ }
        }

        private async Task AcceptLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    // The token lets Stop cancel a pending accept.
                    client = await _listener.AcceptTcpClientAsync(ct);
                    var captured = client;
                    // Each client runs on its own task, so a slow TLS handshake does not block the
                    // next accept.
                    _ = Task.Run(() => HandleClientAsync(captured, ct));
                }
                catch (OperationCanceledException) { break; }
                catch { /* listener stopped */ }
            }
        }

        private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
        {
            using (client)
            {
                var remoteIp = (client.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? "?";
                Guid registeredJobId = Guid.Empty;
                StreamWriter? registeredWriter = null;
                try
                {
                    // Wrap the wire in TLS BEFORE reading lines. SelectCert pulls per-job cert by the
                    // SNI hostname so a single listener serves multiple concurrent builds. If no cert
                    // matches, the handshake fails and we drop the connection  -  no JSON is ever
                    // parsed from a non-TLS peer.
                    using var ssl = new SslStream(client.GetStream(), leaveInnerStreamOpen: false);
                    await FeedbackTls.AuthenticateServerAsync(ssl, SelectCert, ct);

                    // Lines are decoded as ASCII, so non-ASCII bytes arrive as '?'.
                    using var reader = new StreamReader(ssl, System.Text.Encoding.ASCII, leaveOpen: false);
                    bool authenticated = false;
                    while (!ct.IsCancellationRequested)
                    {
                        var line = await reader.ReadLineAsync(ct);
                        if (line is null) break;
                        line = line.Trim();
                        if (string.IsNullOrEmpty(line)) continue;
                        FeedbackMessage? msg = null;
                        // A malformed line is skipped, not treated as fatal. This applies before
                        // the hello as well.
                        try { msg = JsonSerializer.Deserialize<FeedbackMessage>(line); } catch { continue; }
                        if (msg == null) continue;

                        if (!authenticated)
                        {
                            // A failed hello ends the connection. The agent gets no reply.
                            if (!TryAuthenticateHello(msg, remoteIp, ssl, out registeredJobId, out registeredWriter))
                                break;
                            authenticated = true;
                            continue;
                        }
                        // Once authenticated, a connection can only deliver messages for its own
                        // job; lines carrying any other JobId are dropped.
                        if (msg.JobId != registeredJobId) continue;
                        // The handler runs on this connection's pool task, not the UI thread.
                        // Handlers must marshal UI work themselves.
                        if (_handlers.TryGetValue(registeredJobId, out var handler))
                            handler(msg);
                    }
                }
                catch { }
                finally
                {
                    // Remove our writer from the dispatch map ONLY if it's still ours  -  a fresh
                    // connection from the same agent could already have replaced it. Compare by
                    // reference.
                    if (registeredJobId != Guid.Empty && registeredWriter != null
                        && _writers.TryGetValue(registeredJobId, out var current)
                        && ReferenceEquals(current, registeredWriter))
                    {
                        _writers.TryRemove(registeredJobId, out _);
                    }
                    // The writer is disposed even when the map already holds a newer one.
                    // leaveOpen keeps this from touching the stream twice.
                    try { registeredWriter?.Dispose(); } catch { }
                }
            }
        }

        public void Dispose()
        {
            Stop();
            // Runs after Stop, so the accept loop is no longer adding writers.
            foreach (var w in _writers.Values) { try { w.Dispose(); } catch { } }
            _writers.Clear();
            _cts.Dispose();
        }
    }

    /// <summary>
    /// Wire protocol for the TCP feedback channel: one JSON message per line. The first line from
    /// the agent is a <c>hello</c> carrying the job's auth secret in its payload; the listener may
    /// reply with <c>cred</c> and <c>cancel</c> messages.
    /// </summary>
    internal sealed class FeedbackMessage
    {
        [JsonPropertyName("jobId")] public Guid JobId { get; init; }
        /// <summary>
        /// A line without a "type" field deserialises as "status".
        /// </summary>
        [JsonPropertyName("type")] public string Type { get; init; } = "status";
        [JsonPropertyName("mt")] public string Mt { get; init; } = "";
        [JsonPropertyName("state")] public string State { get; init; } = "";
        [JsonPropertyName("percent")] public int Percent { get; init; }
        [JsonPropertyName("message")] public string Message { get; init; }
        [JsonPropertyName("payload")] public JsonElement? Payload { get; init; }
    }
}
