/*
 * Provides two loopback servers for the Core tests. SmtpSink speaks just enough SMTP to accept
 * mail and keeps each mail's transcript. HttpSink answers every request with a settable status and
 * body and records the path, body and headers. Both bind a free port, and their loops run on a
 * background task that ends when Dispose stops the listener. NameValueCollectionCopy snapshots the
 * headers for lookups that ignore case.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MelnoNia.Tests.Core;

/// <summary>Minimal SMTP sink on 127.0.0.1: accepts every command and keeps each mail's session transcript.</summary>
public sealed class SmtpSink : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS choose a free port, which Port reads back after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    public List<string> Sessions { get; } = new();
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public SmtpSink()
    {
        _listener.Start();
        // The loop ends when Dispose stops the listener, which makes the pending accept throw.
        _ = Task.Run(AcceptLoop);
    }

    private async Task AcceptLoop()
    {
        while (true)
        {
            TcpClient c;
            try { c = await _listener.AcceptTcpClientAsync(); } catch { return; }
            // Connections are served one at a time, so a second client waits until the first quits
            // or disconnects.
            using (c) await Serve(c.GetStream());
        }
    }

    private async Task Serve(NetworkStream s)
    {
        var sb = new StringBuilder();
        var reader = new StreamReader(s, Encoding.ASCII);
        var writer = new StreamWriter(s, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
        await writer.WriteLineAsync("220 localhost ESMTP");
        bool data = false;
        string? line;
        while ((line = await reader.ReadLineAsync()) != null)
        {
            sb.AppendLine(line);
            if (data)
            {
                // The mail is recorded before the reply, so it is there when the client's Send returns.
                if (line == ".") { data = false; lock (Sessions) Sessions.Add(sb.ToString()); await writer.WriteLineAsync("250 queued"); }
                continue;
            }
            // The first four characters, upper-cased, are taken as the verb. DATA and QUIT are
            // handled, and every other command, including EHLO, MAIL and RCPT, gets 250.
            var cmd = line.Length >= 4 ? line[..4].ToUpperInvariant() : line;
            if (cmd == "DATA") { data = true; await writer.WriteLineAsync("354 go ahead"); }
            else if (cmd == "QUIT") { await writer.WriteLineAsync("221 bye"); break; }
            else await writer.WriteLineAsync("250 OK");
        }
    }

    public void Dispose() => _listener.Stop();
}

/// <summary>HTTP listener on 127.0.0.1 that records each request and answers with a fixed status and body.</summary>
public sealed class HttpSink : IDisposable
{
    private readonly HttpListener _listener = new();
    public List<(string Path, string Body, NameValueCollectionCopy Headers)> Requests { get; } = new();
    public string BaseUrl { get; }
    public int Status { get; set; } = 200;
    public string ResponseBody { get; set; } = "ok";

    public HttpSink()
    {
        // A TcpListener on port 0 finds a free port and is stopped again at once, because
        // HttpListener needs a prefix with a concrete port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(Loop);
    }

    private async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            // PathAndQuery keeps the query string, so tests can check parameters such as
            // api-version.
            lock (Requests) Requests.Add((ctx.Request.Url!.PathAndQuery, body, new(ctx.Request.Headers)));
            // Status and ResponseBody are read per request, so a test can change them between
            // calls.
            ctx.Response.StatusCode = Status;
            var bytes = Encoding.UTF8.GetBytes(ResponseBody);
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    /// <summary>
    /// Close makes the pending GetContextAsync throw, and the loop then returns.
    /// </summary>
    public void Dispose() => _listener.Close();
}

/// <summary>
/// The headers are copied into a dictionary that ignores case. A missing header reads as null
/// instead of throwing.
/// </summary>
public sealed class NameValueCollectionCopy(System.Collections.Specialized.NameValueCollection src)
{
    private readonly Dictionary<string, string?> _d = src.AllKeys.ToDictionary(k => k!, k => src[k], StringComparer.OrdinalIgnoreCase);
    public string? this[string key] => _d.TryGetValue(key, out var v) ? v : null;
}
