/*
 * Sends one user prompt to the Anthropic Messages endpoint and turns the JSON reply into an
 * AIResponse. CompleteAsync checks the key, then builds a payload. The payload holds the
 * configured or default model, max tokens with a fallback, temperature 0 and, when enabled, a web
 * search tool. It enforces a timeout through a linked token and maps known error bodies to German
 * messages. On success it collects text blocks, citation sources, search counts, output tokens and
 * a truncation flag. No exception escapes: cancellation becomes a timeout message, and any other
 * exception becomes a connection error.
 */
using System.Net.Http;
using Serilog;
using WelvaTo.Core.EVBENOR;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WelvaTo.Core.AI;

public class AnthropicProvider : IAIProvider
{
    private readonly AIProviderConfig _cfg;
    private readonly AppSettings _settings;
    /// <summary>
    /// ModelName falls back to this when the configured Model is null or empty.
    /// </summary>
    public const string DefaultModel = "claude-haiku-4-5-20251001";

    public string ProviderName => "Anthropic Claude";
    public string ModelName => !string.IsNullOrEmpty(_cfg.Model) ? _cfg.Model : DefaultModel;
    /// <summary>
    /// This only checks that the key is non-empty; CompleteAsync also rejects keys shorter than 20
    /// characters.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrEmpty(_cfg.ApiKey);
    public bool SupportsWebSearch => true;

    public AnthropicProvider(AIProviderConfig cfg, AppSettings settings)
    {
        _cfg = cfg;
        _settings = settings;
    }

    /// <summary>
    /// A key shorter than 20 characters, for example 15, returns a failure before any HTTP request
    /// is built.
    /// </summary>
    public async Task<AIResponse> CompleteAsync(string prompt, CancellationToken ct = default)
    {
        // The message is also built when the key is missing, so its length is read null-safely
        // and shown as 0 in that case.
        if (string.IsNullOrEmpty(_cfg.ApiKey) || _cfg.ApiKey.Length < 20)
            return new AIResponse(false, "", $"API-Key nicht konfiguriert oder zu kurz ({_cfg.ApiKey?.Length ?? 0} Zeichen). Bitte vollstaendigen Key in Einstellungen eintragen.");

        try
        {
            var req = new HttpRequestMessage(HttpMethod.Post, "https://api.anthropic.com/v1/messages");
            req.Headers.Add("x-api-key",           _cfg.ApiKey);
            req.Headers.Add("anthropic-version",   "2023-06-01");

            // max_tokens falls back to AIProviderConfig.DefaultMaxTokens when MaxTokens is zero or
            // negative.
            var payload = new Dictionary<string, object>
            {
                ["model"]       = ModelName,
                ["max_tokens"]  = _cfg.MaxTokens > 0 ? _cfg.MaxTokens : AIProviderConfig.DefaultMaxTokens,
                ["temperature"] = 0,
                ["messages"]    = new[] { new { role = "user", content = prompt } },
            };

            // max_uses defaults to 5 when WebSearchMaxUses is not positive; allowed_domains is
            // only added when the list is non-empty and is left out otherwise.
            if (_cfg.EnableWebSearch)
            {
                var webTool = new Dictionary<string, object>
                {
                    ["type"]     = "web_search_20250305",
                    ["name"]     = "web_search",
                    ["max_uses"] = _cfg.WebSearchMaxUses > 0 ? _cfg.WebSearchMaxUses : 5,
                };
                if (_cfg.WebSearchAllowedDomains is { Count: > 0 })
                    webTool["allowed_domains"] = _cfg.WebSearchAllowedDomains;
                payload["tools"] = new object[] { webTool };
            }

            req.Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

            // Web search raises the timeout to at least 90 seconds, so TimeoutSec 30 becomes 90
            // and TimeoutSec 120 stays 120; without web search, TimeoutSec is used as is.
            var effectiveTimeout = _cfg.EnableWebSearch
                ? Math.Max(_cfg.TimeoutSec, 90)
                : _cfg.TimeoutSec;

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(effectiveTimeout));

            using var client = HttpClientFactory.CreateForAI(_settings);
            // The client timeout is 5 seconds above the token's limit, so the linked token
            // normally fires first. A client timeout surfaces as a TaskCanceledException, which is
            // also caught as a timeout.
            client.Timeout = TimeSpan.FromSeconds(effectiveTimeout + 5);
            var resp = await client.SendAsync(req, cts.Token);
            var body = await resp.Content.ReadAsStringAsync(ct);

            if (!resp.IsSuccessStatusCode)
            {
                Log.Error("Anthropic API error: Status={Status} Body={Body}", (int)resp.StatusCode, body);

                // Error bodies are tested by substring in this order, and the first match wins;
                // the web search message applies only when web search is enabled, and anything
                // else reports the status code with the raw body.
                if (body.Contains("credit balance is too low"))
                    return new AIResponse(false, "", "Kein API-Guthaben. Bitte auf console.anthropic.com unter 'Plans & Billing' Credits kaufen.\nHinweis: Claude Max (claude.ai) ist vom API-Zugang getrennt.");
                if (body.Contains("invalid_api_key"))
                    return new AIResponse(false, "", "API-Key ungueltig. Bitte in Einstellungen pruefen.");
                if (body.Contains("overloaded"))
                    return new AIResponse(false, "", "Anthropic API ueberlastet. Bitte spaeter versuchen.");
                if (_cfg.EnableWebSearch && body.Contains("web_search"))
                    return new AIResponse(false, "", $"Web-Recherche fehlgeschlagen: {body}\nTipp: Web-Recherche in Einstellungen deaktivieren.");

                return new AIResponse(false, "", $"API Fehler {(int)resp.StatusCode}: {body}");
            }

            var obj          = JObject.Parse(body);
            var contentArray = obj["content"] as JArray;
            var textBuilder  = new StringBuilder();
            var sources      = new List<string>();
            int searchCount  = 0;

            if (contentArray != null)
            {
                // Only "text" and "server_tool_use" blocks are read. Each text block is appended
                // on its own line, and each citation with a non-empty url becomes "title - url",
                // or just the url when there is no title.
                foreach (var block in contentArray)
                {
                    var type = block["type"]?.Value<string>();
                    if (type == "text")
                    {
                        textBuilder.AppendLine(block["text"]?.Value<string>() ?? "");

                        var citations = block["citations"] as JArray;
                        if (citations != null)
                        {
                            foreach (var c in citations)
                            {
                                var url   = c["url"]?.Value<string>();
                                var title = c["title"]?.Value<string>();
                                if (!string.IsNullOrEmpty(url))
                                    sources.Add(string.IsNullOrEmpty(title) ? url : $"{title} - {url}");
                            }
                        }
                    }
                    else if (type == "server_tool_use")
                    {
                        searchCount++;
                    }
                }
            }

            int tokens    = obj["usage"]?["output_tokens"]?.Value<int>() ?? 0;
            int webSearch = obj["usage"]?["server_tool_use"]?["web_search_requests"]?.Value<int>() ?? 0;
            // A positive web_search_requests count from usage replaces the block count, so 2
            // tool-use blocks with a usage figure of 3 report 3.
            if (webSearch > 0) searchCount = webSearch;

            // Duplicate source strings are removed; Citations is passed as null rather than an
            // empty list when none were found.
            var distinctSources = sources.Distinct().ToList();

            var stopReason = obj["stop_reason"]?.Value<string>();
            // A max_tokens stop still returns success with the partial text, but sets Truncated so
            // callers can tell.
            var truncated  = string.Equals(stopReason, "max_tokens", StringComparison.Ordinal);
            if (truncated)
                Log.Warning("Anthropic response truncated at max_tokens={Max}", _cfg.MaxTokens);

            return new AIResponse(
                true,
                textBuilder.ToString().Trim(),
                TokensUsed: tokens,
                WebSearchesUsed: searchCount,
                Citations: distinctSources.Count > 0 ? distinctSources : null,
                Truncated: truncated
            );
        }
        catch (OperationCanceledException) { return new AIResponse(false, "", "Timeout: KI-Anfrage dauerte zu lange."); }
        catch (Exception ex) { return new AIResponse(false, "", $"Verbindungsfehler: {ex.Message}"); }
    }
}
