/*
 * Sends one prompt as a single user message to an OpenAI-style chat completions endpoint under the
 * configured base URL and turns the reply into an AIResponse. CompleteAsync builds the JSON body
 * from the model name, token limit and prompt, adds a bearer header only when a key is set, and
 * posts it with a client from HttpClientFactory. Inside the try block, a non-success status, a
 * timeout or any exception comes back as an unsuccessful AIResponse instead of being thrown.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;

namespace WelvaTo.Core.AI
{
    /// <summary>
    /// OpenAI-compatible custom endpoint provider.
    /// Supports: LocalAI, Text-Generation-WebUI, LM Studio, vLLM, any OpenAI-compatible API
    /// </summary>
    public class CustomEndpointProvider : IAIProvider
    {
        private readonly AIProviderConfig _cfg;
        private readonly AppSettings _settings;

        public string ProviderName => "Eigener Endpunkt";
        /// <summary>
        /// Falls back to "llama3" when no model is configured, and this name is what goes into the
        /// request body.
        /// </summary>
        public string ModelName => string.IsNullOrEmpty(_cfg.Model) ? "llama3" : _cfg.Model;
        public bool IsConfigured => !string.IsNullOrEmpty(_cfg.BaseUrl);
        // Custom endpoints are local/self-hosted; the OpenAI web_search tool is OpenAI-only.
        public bool SupportsWebSearch => false;

        public CustomEndpointProvider(AIProviderConfig cfg, AppSettings settings)
        {
            _cfg = cfg; _settings = settings;
        }

        public async Task<AIResponse> CompleteAsync(string prompt, CancellationToken ct = default)
        {
            if (string.IsNullOrEmpty(_cfg.BaseUrl))
                return new AIResponse(false, "", "Endpunkt-URL nicht konfiguriert.", 0, 0);

            try
            {
                var url = _cfg.BaseUrl.TrimEnd('/') + "/v1/chat/completions";

                var req = new HttpRequestMessage(HttpMethod.Post, url);
                if (!string.IsNullOrEmpty(_cfg.ApiKey))
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _cfg.ApiKey);

                var body = JsonConvert.SerializeObject(new
                {
                    model = ModelName,
                    max_tokens = _cfg.MaxTokens,
                    messages = new[] { new { role = "user", content = prompt } },
                    stream = false
                });
                req.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");

                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Only this token enforces the timeout; the client's own timeout is disabled so
                // the configured timeout applies.
                cts.CancelAfter(TimeSpan.FromSeconds(_cfg.TimeoutSec));
                using var http = HttpClientFactory.CreateForAI(_settings);
                http.Timeout = Timeout.InfiniteTimeSpan;
                var resp = await http.SendAsync(req, cts.Token);
                // Reading the body uses only the caller's token, so the configured timeout does
                // not cover this step.
                var txt = await resp.Content.ReadAsStringAsync(ct);

                if (!resp.IsSuccessStatusCode)
                    return new AIResponse(false, "", $"Endpunkt Fehler {resp.StatusCode}: {txt}", 0, 0);

                // Text is taken from choices[0].message.content, then from a top-level "response",
                // else empty, so a success reply with neither still counts as success with no
                // text.
                var jo = JObject.Parse(txt);
                // OpenAI format
                string? content = jo["choices"]?[0]?["message"]?["content"]?.Value<string>();
                // LocalAI / Ollama-OpenAI format fallback
                if (content == null) content = jo["response"]?.Value<string>() ?? "";
                // Missing usage data gives 0 tokens rather than an error.
                int tokens = jo["usage"]?["completion_tokens"]?.Value<int>() ?? 0;

                return new AIResponse(true, content, null, tokens);
            }
            catch (OperationCanceledException)
            {
                // Caller cancellation through ct also lands here and gets the same timeout
                // message.
                return new AIResponse(false, "", $"Timeout nach {_cfg.TimeoutSec}s. Ist der Endpunkt erreichbar?", 0, 0);
            }
            catch (Exception ex)
            {
                return new AIResponse(false, "", $"Verbindung zu '{_cfg.BaseUrl}' fehlgeschlagen: {ex.Message}", 0, 0);
            }
        }
    }
}
