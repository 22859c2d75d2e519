/*
 * Sends a prompt to an Azure OpenAI chat completions deployment and returns the first choice's
 * text with its completion token count. ModelName is used as the deployment name in the request
 * path. CompleteAsync requires a key of at least 20 characters and a BaseUrl. Any failure,
 * including timeouts and bad status codes, comes back as an AIResponse with success false rather
 * than as an exception.
 */
using System.Net.Http;
using Serilog;
using WelvaTo.Core.EVBENOR;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WelvaTo.Core.AI;

public class AzureOpenAIProvider : IAIProvider
{
    private readonly AIProviderConfig _cfg;
    private readonly AppSettings _settings;

    public string ProviderName => "Azure OpenAI";
    /// <summary>
    /// This value is placed in the URL as the deployment name and defaults to "gpt-4o".
    /// </summary>
    public string ModelName => !string.IsNullOrEmpty(_cfg.Model) ? _cfg.Model : "gpt-4o";
    /// <summary>
    /// This checks only for non-empty values; CompleteAsync also rejects keys shorter than 20
    /// characters.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrEmpty(_cfg.ApiKey) && !string.IsNullOrEmpty(_cfg.BaseUrl);
    public bool SupportsWebSearch => false;

    public AzureOpenAIProvider(AIProviderConfig cfg, AppSettings settings)
    {
        _cfg = cfg;
        _settings = settings;
    }

    public async Task<AIResponse> CompleteAsync(string prompt, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(_cfg.ApiKey) || _cfg.ApiKey.Length < 20)
            return new AIResponse(false, "", $"API-Key nicht konfiguriert oder zu kurz ({_cfg.ApiKey?.Length ?? 0} Zeichen). Bitte vollstaendigen Key in Einstellungen eintragen.");

        if (string.IsNullOrEmpty(_cfg.BaseUrl))
            return new AIResponse(false, "", "Azure-Endpunkt-URL nicht konfiguriert.");

        try
        {
            // Trailing slashes are trimmed, so a BaseUrl ending in '/' still gives a single slash
            // before the path.
            var url = _cfg.BaseUrl.TrimEnd('/') + $"/openai/deployments/{ModelName}/chat/completions?api-version=2024-02-01";
            var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.Add("api-key", _cfg.ApiKey);

            // max_tokens is sent as configured with no fallback, and no temperature is set.
            var payload = new
            {
                messages = new[] { new { role = "user", content = prompt } },
                max_tokens = _cfg.MaxTokens,
            };
            req.Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Only this token enforces TimeoutSec; the client's own timeout is disabled so the
            // configured timeout applies.
            cts.CancelAfter(TimeSpan.FromSeconds(_cfg.TimeoutSec));

            using var client = HttpClientFactory.CreateForAI(_settings);
            client.Timeout = Timeout.InfiniteTimeSpan;
            var resp = await client.SendAsync(req, cts.Token);
            var body = await resp.Content.ReadAsStringAsync(ct);

            if (!resp.IsSuccessStatusCode)
            {
                // A 401 gets a dedicated message that includes the key length; other statuses
                // report the status name and the raw body.
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    return new AIResponse(false, "", $"Unauthorized (401): API-Key ungueltig oder abgelaufen. Bitte Key in Einstellungen pruefen. Key-Laenge: {_cfg.ApiKey.Length} Zeichen.");
                return new AIResponse(false, "", $"Azure API Fehler {resp.StatusCode}: {body}");
            }

            var obj = JObject.Parse(body);
            // Only the first choice is read; missing fields give empty content and 0 tokens.
            var content = obj["choices"]?[0]?["message"]?["content"]?.Value<string>() ?? "";
            var tokens = obj["usage"]?["completion_tokens"]?.Value<int>() ?? 0;

            return new AIResponse(true, content, null, tokens);
        }
        catch (Exception ex)
        {
            return new AIResponse(false, "", ex.Message);
        }
    }
}
