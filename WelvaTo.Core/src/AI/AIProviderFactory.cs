/*
 * Maps a configuration's provider type to its concrete IAIProvider and lists the providers offered
 * for selection.
 */
namespace WelvaTo.Core.AI;

public static class AIProviderFactory
{
    public static IAIProvider Create(AIProviderConfig config, AppSettings? settings = null)
    {
        // Without settings a fresh AppSettings with its default values is passed to the provider.
        var actualSettings = settings ?? new AppSettings();

        return config.ProviderType switch
        {
            AIProviderType.Anthropic => new AnthropicProvider(config, actualSettings),
            AIProviderType.AzureOpenAI => new AzureOpenAIProvider(config, actualSettings),
            AIProviderType.OpenAI => new OpenAIProvider(config, actualSettings),
            AIProviderType.Custom => new CustomEndpointProvider(config, actualSettings),
            _ => throw new NotSupportedException($"Provider {config.ProviderType} nicht unterstuetzt.")
        };
    }

    /// <summary>
    /// Lists three providers with display name, default model and an example host for the endpoint;
    /// AzureOpenAI is accepted by Create but is not in this list.
    /// </summary>
    public static IReadOnlyList<(AIProviderType type, string name, string defaultModel, string placeholder)> GetAvailableProviders()
    {
        return
        [
            (AIProviderType.Anthropic, "Anthropic Claude", "claude-haiku-4-5-20251001", "api.anthropic.com"),
            (AIProviderType.OpenAI, "OpenAI", "gpt-5-mini", "api.openai.com"),
            (AIProviderType.Custom, "Eigener Endpunkt", "llama3", "z.B. http://localhost:11434")
        ];
    }
}
