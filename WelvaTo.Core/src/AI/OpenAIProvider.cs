using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System.Net.Http.Headers;

namespace WelvaTo.Core.AI
{
    /// <summary>
    /// OpenAI integration via the Responses API (/v1/responses)
    /// with native web_search tool support.
    /// </summary>
    public class OpenAIProvider : IAIProvider
    {
        private readonly AIProviderConfig _cfg;
        private readonly AppSettings _settings;

        /// <summary>
        /// Default model used when no explicit model is configured.
        /// </summary>
        public const string DefaultModel = "gpt-5-mini";

        /// <summary>
        /// True when the active model belongs to the GPT-5 / reasoning family,
        /// which gets an extra output token budget and no temperature parameter.
        /// </summary>
        private bool IsReasoningModel =>
            ModelName.StartsWith("gpt-5", StringComparison.OrdinalIgnoreCase) ||
            ModelName.StartsWith("o", StringComparison.OrdinalIgnoreCase);  // o1, o3, o4-mini

        public string ProviderName => "OpenAI";
        public string ModelName => string.IsNullOrEmpty(_cfg.Model) ? DefaultModel : _cfg.Model;
        public bool IsConfigured => !string.IsNullOrEmpty(_cfg.ApiKey);
        public bool SupportsWebSearch => true;

        public OpenAIProvider(AIProviderConfig cfg, AppSettings settings)
        {
            _cfg = cfg; _settings = settings;
        }

        public async Task<AIResponse> CompleteAsync(string prompt, CancellationToken ct = default)
        {
            // Defensive check before building request - gives clearer error than 401
            if (string.IsNullOrEmpty(_cfg.ApiKey) || _cfg.ApiKey.Length < 20)
                return new AIResponse(false, "",
                    $"API-Key nicht konfiguriert oder zu kurz ({_cfg.ApiKey?.Length ?? 0} Zeichen). " +
                    "Bitte vollstaendigen Key in Einstellungen eintragen.", 0, 0);

            try
            {
                const string endpointUrl = "https://api.openai.com/v1/responses";

                var req = new HttpRequestMessage(HttpMethod.Post, endpointUrl);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _cfg.ApiKey);

                // With MaxTokens 0 or below the base is 4000; a reasoning model then gets 16000 in
                // total, and a configured 2000 becomes 14000.
                int maxOut = _cfg.MaxTokens > 0 ? _cfg.MaxTokens : AIProviderConfig.DefaultMaxTokens;
                // Reasoning models (gpt-5 / o-series) get extra output budget so the
                // visible answer is not cut off.
                if (IsReasoningModel) maxOut += 12000;

                var bodyDict = new Dictionary<string, object?>
                {
                    ["model"] = ModelName,
                    ["input"] = prompt,
                    ["max_output_tokens"] = maxOut,
                };

                // Reasoning models (gpt-5 family, o-series) are sent without the temperature parameter
                if (!IsReasoningModel) bodyDict["temperature"] = 0;

                // Only attach web_search when the profile explicitly enables it.
                if (_cfg.EnableWebSearch)
                {
                    var webSearchTool = new Dictionary<string, object?>
                    {
                        ["type"] = "web_search",
                        ["search_context_size"] = "medium"
                    };

                    // Domain allowlist: when configured, restrict web_search to these domains.
                    // Empty/null list = no restriction.
                    if (_cfg.WebSearchAllowedDomains != null && _cfg.WebSearchAllowedDomains.Count > 0)
                    {
                        webSearchTool["filters"] = new Dictionary<string, object?>
                        {
                            ["allowed_domains"] = _cfg.WebSearchAllowedDomains
                        };
                    }

                    bodyDict["tools"] = new[] { webSearchTool };
                }

                var body = JsonConvert.SerializeObject(bodyDict);
                req.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");

                // Effective timeout based on web_search usage; reasoning models are slower.
                int effectiveTimeoutSec = _cfg.EnableWebSearch
                    ? Math.Max(_cfg.TimeoutSec, IsReasoningModel ? 600 : 90)
                    : _cfg.TimeoutSec;
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(effectiveTimeoutSec));
                using var http = HttpClientFactory.CreateForAI(_settings);
                // The client timeout sits 5 s past the linked token so the token's cancellation
                // normally fires first.
                http.Timeout = TimeSpan.FromSeconds(effectiveTimeoutSec + 5);

                // Cancellation from the caller or the timeout throws here and ends in the catch
                // below as a failed AIResponse carrying the exception message.
                var resp = await http.SendAsync(req, cts.Token);
                // Reading the body uses only the caller's token, so the timeout token does not cut
                // off a body that is still arriving.
                var txt = await resp.Content.ReadAsStringAsync(ct);

                // Retry bei 429 Rate-Limit
                if (resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                {
                    Log.Warning("OpenAI 429 rate limit - retry in 10 s");
                    // The delay honours only the caller's token, but the 10 s still count against
                    // the timeout token used by the second send.
                    await Task.Delay(TimeSpan.FromSeconds(10), ct);
                    // Request neu aufbauen (HttpRequestMessage kann nicht wiederverwendet werden)
                    req = new HttpRequestMessage(HttpMethod.Post, endpointUrl);
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _cfg.ApiKey);
                    req.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
                    // Only one retry is made; a second 429 falls through to the error branch
                    // below.
                    resp = await http.SendAsync(req, cts.Token);
                    txt = await resp.Content.ReadAsStringAsync(ct);
                }

                if (!resp.IsSuccessStatusCode)
                {
                    Log.Error("OpenAI API error: Status={Status} Body={Body}", (int)resp.StatusCode, txt);
                    // 401 Unauthorized explizit behandeln - Key falsch/nicht gesetzt
                    if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        return new AIResponse(false, "", "Unauthorized (401): API-Key ungueltig oder abgelaufen. Bitte Key in Einstellungen pruefen. Key-Laenge: " + (_cfg.ApiKey?.Length ?? 0) + " Zeichen.", 0, 0);
                    // A body that is not JSON or has no error message leaves eMsg empty, and the
                    // raw body is shown instead.
                    string eMsg = ""; try { eMsg = JObject.Parse(txt)["error"]?["message"]?.Value<string>() ?? ""; } catch { }

                    return new AIResponse(false, "", $"OpenAI Fehler {(int)resp.StatusCode}: {(eMsg.Length > 0 ? eMsg : txt)}", 0, 0);
                }

                // The Responses API wraps content inside output[].message.content[].text
                var jo = JObject.Parse(txt);
                // A missing or non-array output yields an empty answer that is still reported as a
                // success.
                var outputArr = jo["output"] as JArray;
                var sb = new System.Text.StringBuilder();
                var sources = new List<string>();
                int searchCount = 0;

                if (outputArr != null)
                {
                    // Text from every message item and every output_text block is joined in order
                    // without a separator.
                    foreach (var item in outputArr)
                    {
                        var itemType = item["type"]?.Value<string>() ?? "";

                        // web_search_call items are counted, the answer comes from message items
                        if (itemType == "web_search_call")
                        {
                            // Each web_search_call item counts as one search, whatever its status.
                            searchCount++;
                            continue;
                        }

                        if (itemType != "message") continue;

                        var content = item["content"] as JArray;
                        if (content == null) continue;

                        foreach (var block in content)
                        {
                            var blockType = block["type"]?.Value<string>() ?? "";
                            if (blockType != "output_text") continue;

                            // Visible answer text
                            sb.Append(block["text"]?.Value<string>() ?? "");

                            // URL annotations carry the citations - extract as attribution sources
                            var annotations = block["annotations"] as JArray;
                            if (annotations == null) continue;

                            foreach (var ann in annotations)
                            {
                                if ((ann["type"]?.Value<string>() ?? "") != "url_citation") continue;

                                var annUrl = ann["url"]?.Value<string>();
                                var annTitle = ann["title"]?.Value<string>();
                                // An annotation without a URL is skipped; without a title only the
                                // URL is listed.
                                if (!string.IsNullOrEmpty(annUrl))
                                    sources.Add(string.IsNullOrEmpty(annTitle) ? annUrl : $"{annTitle} - {annUrl}");
                            }
                        }
                    }
                }

                // Usage metadata: output_tokens
                int tokens = jo["usage"]?["output_tokens"]?.Value<int>() ?? 0;

                // Detect a reply truncated at the output token limit
                string respStatus = jo["status"]?.Value<string>() ?? "";
                // Only status incomplete with reason max_output_tokens counts as truncated; other
                // incomplete reasons are returned as a normal answer.
                bool truncated = string.Equals(respStatus, "incomplete", StringComparison.Ordinal)
                              && string.Equals(
                                    jo["incomplete_details"]?["reason"]?.Value<string>() ?? "",
                                    "max_output_tokens",
                                    StringComparison.Ordinal);
                if (truncated)
                    Log.Warning("OpenAI response truncated at max_output_tokens={Max}", _cfg.MaxTokens);

                // The same citation may appear in several blocks; duplicates are removed. No
                // sources at all is returned as null rather than an empty list.
                var distinctSources = sources.Distinct().ToList();
                return new AIResponse(true, sb.ToString().Trim(), null, tokens,
                    searchCount,
                    distinctSources.Count > 0 ? distinctSources : null,
                    truncated);
            }
            catch (Exception ex) { return new AIResponse(false, "", ex.Message, 0, 0); }
        }
    }
}
