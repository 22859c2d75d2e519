/*
 * Reports job progress to a controller over TLS, accepting the server certificate only if its
 * SHA-256 hash matches a pinned hex string. TryConnect opens the socket and completes the
 * handshake. It then sends a hello carrying the auth value and starts a background reader that
 * reacts to cancel and cred messages. Status messages go as one JSON object per line on that
 * single connection and are dropped once it fails, while done, error and cancelled fall back to a
 * one-off fresh connection built from the stored parameters. Credentials pushed by the server
 * reach WaitForCredential through a one-shot completion source.
 */
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelnoNia.Agent;

/// <summary>
/// Shape of each JSON line in both directions; Type selects the handling, and Payload carries
/// event-specific JSON such as auth, inventory or base64 credentials.
/// </summary>
internal sealed class FeedbackMessage
{
    [JsonPropertyName("type")]    public string Type    { get; init; } = "status";
    [JsonPropertyName("jobId")]   public Guid   JobId   { get; init; }
    [JsonPropertyName("mt")]      public string Mt      { get; init; } = "";
    [JsonPropertyName("state")]   public string State   { get; init; } = "";
    [JsonPropertyName("percent")] public int    Percent { get; init; }
    [JsonPropertyName("message")] public string Message { get; init; }
    [JsonPropertyName("payload")] public JsonElement? Payload { get; init; }
}

internal sealed class FeedbackSender : IDisposable
{
    /// <summary>
    /// Serializes writes so concurrent sends cannot interleave lines on the stream.
    /// </summary>
    private readonly object _writeLock = new();
    private readonly CancellationTokenSource _readerCts = new();
    private TcpClient? _tcp;
    private SslStream? _ssl;
    private StreamWriter? _writer;
    private int _port;
    private Guid _jobId;
    /// <summary>
    /// Last percent sent by SendRunning; starting at -1 ensures the first update, even 0, is sent.
    /// </summary>
    private int _lastPercent = -1;
    private string _ip = "";
    private string _pin = "";
    private string _auth = "";

    /// <summary>
    /// Completed at most once by the reader; RunContinuationsAsynchronously keeps waiters'
    /// continuations off the reader thread.
    /// </summary>
    private readonly TaskCompletionSource<(string User, string Pwd)> _credTcs =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Action<string>? OnLog { get; set; }
    public bool IsConnected { get; private set; }
    public Action? OnCancelReceived { get; set; }

    /// <summary>
    /// Versucht TLS-Verbindung herzustellen. Gibt bei Fehler false zurueck -
    /// Agent darf offline weiterarbeiten.
    /// </summary>
    public bool TryConnect(string ip, int port, Guid jobId, string pin, string auth)
    {
        // Parameters are stored before any attempt, so a later terminal event can still reconnect
        // even if this first connect fails.
        _ip = ip; _port = port; _jobId = jobId; _pin = pin; _auth = auth;

        try
        {
            _tcp = new TcpClient();
            // Connect is bounded to 3 seconds; on timeout the client is disposed and false lets
            // the agent continue offline.
            if (!_tcp.ConnectAsync(ip, port).Wait(TimeSpan.FromSeconds(3)))
            {
                Cleanup();
                return false;
            }

            _ssl = new SslStream(_tcp.GetStream(), leaveInnerStreamOpen: false,
                userCertificateValidationCallback: (_, cert, _, _) => PinnedCertOk(cert, pin));

            var sslOpts = new SslClientAuthenticationOptions
            {
                TargetHost = jobId.ToString("D"),
                EnabledSslProtocols =
                    System.Security.Authentication.SslProtocols.Tls12 |
                    System.Security.Authentication.SslProtocols.Tls13
            };

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // The handshake gets 10 seconds; a timeout or rejected certificate throws into the
            // catch below.
            _ssl.AuthenticateAsClientAsync(sslOpts, cts.Token).GetAwaiter().GetResult();

            _writer = new StreamWriter(_ssl, Encoding.UTF8, leaveOpen: true)
            {
                AutoFlush = true
            };

            // IsConnected must be true before SendHello, because TryWriteExisting refuses to write
            // otherwise.
            IsConnected = true;
            // Hello is written before the reader starts and before any status message, so the
            // server sees the auth payload first.
            SendHello(jobId, auth);
            StartReader();
            return true;
        }
        catch
        {
            Cleanup();
            IsConnected = false;
            return false;
        }
    }

    // Auth-Payload wird als erste Nachricht VOR jedem Status-Update gesendet
    private void SendHello(Guid jobId, string auth)
    {
        Send(new FeedbackMessage
        {
            Type    = "hello",
            JobId   = jobId,
            State   = "hello",
            Payload = JsonSerializer.SerializeToElement(new { auth })
        });
    }
    /// <summary>
    /// Does not reset IsConnected or the writer; callers set that state themselves.
    /// </summary>
    private void Cleanup()
    {
        try { _ssl?.Dispose(); } catch { }
        try { _tcp?.Dispose(); } catch { }
        _ssl = null; _tcp = null;
    }

    // Zertifikat-Pinning: SHA-256 des Server-Zertifikats muss dem Pin entsprechen.
    // Ohne Pin wird keine Verbindung akzeptiert.
    private static bool PinnedCertOk(X509Certificate? cert, string pin)
    {
        // A missing certificate or empty pin always rejects.
        if (cert is null || string.IsNullOrEmpty(pin)) return false;

        // ToHexString yields uppercase hex, so the pin is trimmed and uppercased before the
        // fixed-time comparison; different lengths compare as unequal.
        var hash = Convert.ToHexString(SHA256.HashData(cert.GetRawCertData()));
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(hash),
            Encoding.ASCII.GetBytes(pin.Trim().ToUpperInvariant()));
    }

    private void StartReader()
    {
        // Captures the current stream so the reader task keeps its own reference.
        var ssl = _ssl!;
        _ = Task.Run(async () =>
        {
            using var reader = new StreamReader(ssl, Encoding.UTF8, leaveOpen: true);
            try
            {
                while (!_readerCts.IsCancellationRequested)
                {
                    var line = await reader.ReadLineAsync(_readerCts.Token);
                    // Null means the server closed the stream; the loop ends and no further cancel
                    // or cred messages are seen.
                    if (line is null) break;
                    line = line.Trim();
                    if (string.IsNullOrEmpty(line)) continue;
                    try
                    {
                        // Unparsable lines and unknown types are ignored; only cancel and cred
                        // trigger actions.
                        var msg = JsonSerializer.Deserialize<FeedbackMessage>(line);
                        if (msg?.Type == "cancel") OnCancelReceived?.Invoke();
                        else if (msg?.Type == "cred") { if (msg.Payload is { } p) TrySetCredential(p); }
                    }
                    catch { }
                }
            }
            catch (OperationCanceledException) { }
            catch { }
        });
    }

    private void TrySetCredential(JsonElement payload)
    {
        try
        {
            // Both fields are base64 of UTF-8 text; a missing property or bad base64 throws and is
            // swallowed, leaving the completion source unset.
            var user = Encoding.UTF8.GetString(Convert.FromBase64String(payload.GetProperty("userB64").GetString() ?? ""));
            var pwd  = Encoding.UTF8.GetString(Convert.FromBase64String(payload.GetProperty("pwdB64").GetString() ?? ""));
            // TrySetResult keeps the first valid credential, so later cred messages have no
            // effect.
            _credTcs.TrySetResult((user, pwd));
        }
        catch { }
    }

    public (string User, string Pwd)? WaitForCredential(TimeSpan timeout)
    {
        try
        {
            // Blocks the calling thread up to the timeout; null means no credential arrived in
            // time.
            if (!_credTcs.Task.Wait(timeout)) return null;
            return _credTcs.Task.Result;
        }
        catch { return null; }
    }

    private void Send(FeedbackMessage msg) => TryWriteExisting(msg);

    /// <summary>Schreibt auf die EXISTIERENDE Verbindung - nie reconnecten.</summary>
    private bool TryWriteExisting(FeedbackMessage msg)
    {
        // After a failed write IsConnected stays false, so every later non-terminal send returns
        // false without trying.
        if (!IsConnected || _writer is null) return false;
        lock (_writeLock)
        {
            try
            {
                _writer.WriteLine(JsonSerializer.Serialize(msg));
                return true;
            }
            catch (Exception ex)
            {
                IsConnected = false;
                OnLog?.Invoke($"Feedback: send '{msg.Type}' failed: {ex.Message}");
                return false;
            }
        }
    }

    // Terminal-Events: bei totem Kanal ueber eine frische Verbindung zustellen
    private void SendTerminal(FeedbackMessage msg)
    {
        // Terminal events try the existing channel first, then one fresh connection; either way
        // the method does not throw.
        if (TryWriteExisting(msg)) return;

        OnLog?.Invoke($"Feedback: primary channel down, reconnecting to deliver '{msg.Type}' ...");
        if (TryDeliverViaFreshConnection(msg))
        {
            OnLog?.Invoke($"Feedback: '{msg.Type}' delivered via reconnect.");
            return;
        }
        OnLog?.Invoke($"Feedback: FAILED to deliver '{msg.Type}' - result lost, EVBENOR will time out.");
    }

    private bool TryDeliverViaFreshConnection(FeedbackMessage msg)
    {
        // Every stored parameter must be present; if any is missing, false is returned without a
        // network attempt.
        if (string.IsNullOrEmpty(_ip) || _port <= 0 || _jobId == Guid.Empty ||
            string.IsNullOrEmpty(_pin) || string.IsNullOrEmpty(_auth))
            return false;

        TcpClient? tcp = null;
        SslStream? ssl = null;
        try
        {
            tcp = new TcpClient();
            if (!tcp.ConnectAsync(_ip, _port).Wait(TimeSpan.FromSeconds(3))) return false;

            ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false,
                userCertificateValidationCallback: (_, cert, _, _) => PinnedCertOk(cert, _pin));

            var sslOpts = new SslClientAuthenticationOptions
            {
                TargetHost = _jobId.ToString("D"),
                EnabledSslProtocols =
                    System.Security.Authentication.SslProtocols.Tls12 |
                    System.Security.Authentication.SslProtocols.Tls13
            };
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                ssl.AuthenticateAsClientAsync(sslOpts, cts.Token).GetAwaiter().GetResult();

            // hello VOR der Nachricht
            using var writer = new StreamWriter(ssl, Encoding.UTF8, leaveOpen: true) { AutoFlush = true };
            // The new connection also starts with hello and auth, then carries the terminal
            // message.
            writer.WriteLine(JsonSerializer.Serialize(new FeedbackMessage
            {
                Type = "hello", JobId = _jobId, State = "hello",
                Payload = JsonSerializer.SerializeToElement(new { auth = _auth })
            }));
            writer.WriteLine(JsonSerializer.Serialize(msg));

            // Kurz warten bevor Dispose, damit die letzten Bytes beim Server ankommen.
            Thread.Sleep(300);
            return true;
        }
        catch { return false; }
        finally
        {
            try { ssl?.Dispose(); } catch { }
            try { tcp?.Dispose(); } catch { }
        }
    }

    public void SendStarted(Guid jobId, string mt) =>
        Send(new FeedbackMessage { Type = "started", JobId = jobId, Mt = mt, State = "started" });

    public void SendRunning(Guid jobId, string mt, int percent, string message)
    {
        // Repeated percentages are suppressed, e.g. 40, 40, 41 sends only 40 and 41.
        if (percent == _lastPercent) return;
        _lastPercent = percent;
        Send(new FeedbackMessage { Type = "running", JobId = jobId, Mt = mt, State = "running", Percent = percent, Message = message });
    }

    public void SendDone(Guid jobId, string mt, string message) =>
        SendTerminal(new FeedbackMessage { Type = "done", JobId = jobId, Mt = mt, State = "done", Message = message });

    public void SendError(Guid jobId, string mt, string message) =>
        SendTerminal(new FeedbackMessage { Type = "error", JobId = jobId, Mt = mt, State = "error", Message = message });

    public void SendCancelled(Guid jobId, string mt) =>
        SendTerminal(new FeedbackMessage { Type = "cancelled", JobId = jobId, Mt = mt, State = "cancelled" });

    /// <summary>
    /// The object is serialized by its runtime type into Payload; since it goes through Send, it is
    /// lost if the channel is down.
    /// </summary>
    public void SendInventory(Guid jobId, string mt, object inventory) =>
        Send(new FeedbackMessage
        {
            Type = "inventory", JobId = jobId, Mt = mt, State = "inventory",
            Payload = JsonSerializer.SerializeToElement(inventory)
        });

    // Disk-Layout als eigenes Event
    public void SendStorage(Guid jobId, string mt, object diskLayout) =>
        Send(new FeedbackMessage
        {
            Type = "storage", JobId = jobId, Mt = mt, State = "storage",
            Payload = JsonSerializer.SerializeToElement(diskLayout)
        });

    public void Dispose()
    {
        // Cancelling first ends the reader's pending ReadLineAsync before the streams are
        // disposed.
        try { _readerCts.Cancel(); } catch { }
        try { _writer?.Dispose(); } catch { }
        try { _ssl?.Dispose(); } catch { }
        try { _tcp?.Dispose(); } catch { }
        _readerCts.Dispose();
    }
}
