/*
 * Builds AI providers through AIProviderFactory, points them at a local HttpSink and checks both
 * the parsed result and the HTTP request that was sent. The custom endpoint is covered for
 * success, a fallback answer field, an error status and a missing URL. The Azure provider is
 * covered for success and for a key that is too short.
 */
using System.Text.Json;
using WelvaTo.Core;
using WelvaTo.Core.AI;
using Xunit;

namespace MelnoNia.Tests.Core;

public class AiProviderTests
{
    /// <summary>
    /// The tests expect the answer text from choices[0].message.content ("All good.") and the token
    /// count from usage.completion_tokens (7).
    /// </summary>
    private const string OpenAiStyleAnswer =
        "{\"choices\":[{\"message\":{\"role\":\"assistant\",\"content\":\"All good.\"}}],\"usage\":{\"completion_tokens\":7}}";

    [Fact]
    public async Task CustomEndpointPostsChatCompletionAndReadsAnswer()
    {
        using var server = new HttpSink { ResponseBody = OpenAiStyleAnswer };
        // No Model is set, yet the request body must name llama3, so that is the custom provider's
        // model when none is given. MaxTokens is sent as max_tokens.
        var cfg = new AIProviderConfig { ProviderType = AIProviderType.Custom, BaseUrl = server.BaseUrl, ApiKey = "local-key", MaxTokens = 123 };
        var provider = AIProviderFactory.Create(cfg, new AppSettings());
        Assert.True(provider.IsConfigured);

        var r = await provider.CompleteAsync("Describe the disk");

        Assert.True(r.Success, r.ErrorMessage);
        Assert.Equal("All good.", r.Content);
        Assert.Equal(7, r.TokensUsed);
        var req = Assert.Single(server.Requests);
        Assert.Equal("/v1/chat/completions", req.Path);
        Assert.Equal("Bearer local-key", req.Headers["Authorization"]);
        using var body = JsonDocument.Parse(req.Body);
        Assert.Equal("llama3", body.RootElement.GetProperty("model").GetString());
        Assert.Equal(123, body.RootElement.GetProperty("max_tokens").GetInt32());
        Assert.Equal("Describe the disk", body.RootElement.GetProperty("messages")[0].GetProperty("content").GetString());
    }

    [Fact]
    public async Task CustomEndpointFallsBackToResponseFieldAndReportsErrors()
    {
        using var server = new HttpSink { ResponseBody = "{\"response\":\"from ollama\"}" };
        // The trailing slash is trimmed and no ApiKey is set. Because the body has no choices, the
        // answer is read from its response field.
        var cfg = new AIProviderConfig { ProviderType = AIProviderType.Custom, BaseUrl = server.BaseUrl.TrimEnd('/') };
        var provider = AIProviderFactory.Create(cfg);
        Assert.Equal("from ollama", (await provider.CompleteAsync("x")).Content);
        // The header copy returns null for an absent key, so this proves that no Authorization
        // header was sent.
        Assert.Null(server.Requests[0].Headers["Authorization"]);

        // The sink reads Status and ResponseBody for each request, so these values apply from the
        // next call on.
        server.Status = 500;
        server.ResponseBody = "boom";
        var failed = await provider.CompleteAsync("x");
        Assert.False(failed.Success);
        // The error text holds the status name followed by the response body.
        Assert.Contains("InternalServerError: boom", failed.ErrorMessage);

        var unset = await AIProviderFactory.Create(new AIProviderConfig { ProviderType = AIProviderType.Custom }).CompleteAsync("x");
        Assert.False(unset.Success);
        Assert.Equal("Endpunkt-URL nicht konfiguriert.", unset.ErrorMessage);
    }

    [Fact]
    public async Task AzureProviderUsesDeploymentPathAndApiKeyHeader()
    {
        using var server = new HttpSink { ResponseBody = OpenAiStyleAnswer };
        // A 32-character key is accepted, while "short" is refused further down.
        var key = new string('k', 32);
        var cfg = new AIProviderConfig { ProviderType = AIProviderType.AzureOpenAI, BaseUrl = server.BaseUrl, ApiKey = key, Model = "dep1" };

        var r = await AIProviderFactory.Create(cfg).CompleteAsync("hi");

        Assert.True(r.Success, r.ErrorMessage);
        Assert.Equal(("All good.", 7), (r.Content, r.TokensUsed));
        var req = Assert.Single(server.Requests);
        // Model becomes the deployment segment of the path, and the api-version query is appended.
        Assert.Equal("/openai/deployments/dep1/chat/completions?api-version=2024-02-01", req.Path);
        Assert.Equal(key, req.Headers["api-key"]);

        var shortKey = await AIProviderFactory.Create(new AIProviderConfig { ProviderType = AIProviderType.AzureOpenAI, BaseUrl = server.BaseUrl, ApiKey = "short" }).CompleteAsync("hi");
        Assert.False(shortKey.Success);
        // There is still only one request, so the short key fails before anything is sent.
        Assert.Single(server.Requests);
    }
}
