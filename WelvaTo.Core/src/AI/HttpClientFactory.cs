/*
 * Builds HttpClients whose handler follows a ProxyConfig: AI clients wait 120 seconds, webhook
 * clients 30 seconds. Both go through BuildHandler, which gives each client its own handler.
 * TestProxyAsync reuses the AI client setup with a 15 second timeout to check that a proxy
 * connection can be made.
 */
using System.Net;
using System.Net.Http;

namespace WelvaTo.Core.AI;

public static class HttpClientFactory
{
    /// <summary>
    /// HttpClient for AI API calls - applies the proxy settings.
    /// </summary>
    public static HttpClient CreateForAI(AppSettings settings)
    {
        var handler = BuildHandler(settings.Proxy);
        // disposeHandler: true ties the handler's lifetime to the client, so disposing the client
        // also disposes its proxy handler.
        return new HttpClient(handler, disposeHandler: true)
        {
            Timeout = TimeSpan.FromSeconds(120),
        };
    }

    /// <summary>
    /// HttpClient for webhook delivery. Uses the given proxy settings.
    /// </summary>
    public static HttpClient CreateForWebhook(ProxyConfig proxy)
    {
        var handler = BuildHandler(proxy);
        return new HttpClient(handler, disposeHandler: true)
        {
            Timeout = TimeSpan.FromSeconds(30),
        };
    }

    private static HttpClientHandler BuildHandler(ProxyConfig cfg)
    {
        var handler = new HttpClientHandler();

        // A Mode outside these three cases leaves the handler at its defaults.
        switch (cfg.Mode)
        {
            case ProxyMode.None:
                handler.UseProxy = false;
                handler.Proxy = null;
                break;

            case ProxyMode.System:
                // .NET respects WinHttp IE proxy by default - set explicit so overrides are clear
                handler.UseProxy = true;
                handler.Proxy = WebRequest.DefaultWebProxy;
                // Default Credentials for NTLM / Kerberos pass-through
                if (cfg.AuthMode == ProxyAuthMode.Basic && !string.IsNullOrEmpty(cfg.User))
                {
                    handler.DefaultProxyCredentials = new NetworkCredential(cfg.User, cfg.Password);
                }
                else
                {
                    // With AuthMode None, Ntlm, or Basic without a user name, the current Windows
                    // user's credentials are sent to the proxy.
                    handler.DefaultProxyCredentials = CredentialCache.DefaultCredentials;
                }
                break;

            case ProxyMode.Custom:
                // Custom mode without a URL disables the proxy instead of failing.
                if (string.IsNullOrWhiteSpace(cfg.Url))
                {
                    handler.UseProxy = false;
                    break;
                }
                var bypasses = string.IsNullOrWhiteSpace(cfg.BypassList)
                    ? Array.Empty<string>()
                    : cfg.BypassList.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                // BypassOnLocal sends requests to local addresses directly, past the proxy.
                var webProxy = new WebProxy(cfg.Url, BypassOnLocal: true)
                {
                    BypassList = bypasses
                };

                // AuthMode None, or Basic without a user name, leaves the proxy without
                // credentials.
                switch (cfg.AuthMode)
                {
                    case ProxyAuthMode.Basic:
                        if (!string.IsNullOrEmpty(cfg.User))
                            webProxy.Credentials = new NetworkCredential(cfg.User, cfg.Password);
                        break;
                    case ProxyAuthMode.Ntlm:
                        webProxy.Credentials = CredentialCache.DefaultCredentials;
                        break;
                }

                handler.UseProxy = true;
                handler.Proxy = webProxy;
                break;
        }

        return handler;
    }

    /// <summary>
    /// Simple test ping that validates proxy connectivity. Returns success + a descriptive message.
    /// Order: any HTTP status means the proxy connection works, even if it's 4xx for anthropic.com.
    /// </summary>
    public static async Task<(bool ok, string message)> TestProxyAsync(AppSettings settings, CancellationToken ct = default)
    {
        try
        {
            using var client = CreateForAI(settings);
            // Replaces the 120 second AI timeout so the test fails quickly.
            client.Timeout = TimeSpan.FromSeconds(15);
            using var req = new HttpRequestMessage(HttpMethod.Get, "https://api.anthropic.com/");
            var resp = await client.SendAsync(req, ct);
            // Any HTTP response, including 4xx, counts as success because only reaching the host
            // through the proxy is tested.
            return (true, $"Proxy erreichbar. HTTP-Status: {(int)resp.StatusCode} (Status 4xx ist OK ohne API-Key - nur Verbindung zaehlt).");
        }
        catch (HttpRequestException hex) when (hex.Message.Contains("407"))
        {
            // Proxy authentication failure is detected by "407" in the exception message text.
            return (false, "Proxy verlangt Authentifizierung (HTTP 407). Bitte Auth-Typ + Credentials pruefen.");
        }
        catch (TaskCanceledException)
        {
            // Reached on the client timeout and also when ct is cancelled.
            return (false, "Timeout - Proxy nicht erreichbar oder zu langsam.");
        }
        catch (Exception ex)
        {
            return (false, $"Fehler: {ex.Message}");
        }
    }
}
