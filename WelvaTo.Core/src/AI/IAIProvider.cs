/*
 * Declares provider kinds, the result record every provider returns, and the IAIProvider contract
 * with a single prompt-completion call.
 */
namespace WelvaTo.Core.AI;

public enum CommunityTrendStatus 
{
    Ok = 0,      
    NoHits = 1,  
    Unavailable = 2  
}

public enum AIProviderType
{
    Anthropic = 0,
    AzureOpenAI = 1,
    OpenAI = 2,
    Custom = 3
}

/// <summary>
/// A completion result; on failure ErrorMessage carries the reason, while token, search and
/// citation fields default to empty.
/// </summary>
public record AIResponse(
    bool Success,
    string Content,
    string ErrorMessage = "",
    int TokensUsed = 0,
    int WebSearchesUsed = 0,
    List<string>? Citations = null,
    bool Truncated = false
);

public interface IAIProvider
{
    string ProviderName { get; }
    string ModelName { get; }
    bool IsConfigured { get; }
    bool SupportsWebSearch { get; }

    Task<AIResponse> CompleteAsync(string prompt, CancellationToken ct = default);
}
