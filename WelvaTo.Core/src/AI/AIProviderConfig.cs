/*
 * Holds connection, request and web-search settings for one AI provider; token and web-search
 * limits start from constants in the partial class's defaults part.
 */
namespace WelvaTo.Core.AI;

public partial class AIProviderConfig
{
    public AIProviderType ProviderType { get; set; }
    public string ApiKey { get; set; } = "";
    public string BaseUrl { get; set; } = "";
    public string Model { get; set; } = "";
    public int MaxTokens { get; set; } = DefaultMaxTokens; // Erhoeht um ausfuehrliche Diagnose-Labels aus Web-Search zuzulassen
    /// <summary>
    /// Timeout in seconds, default 30.
    /// </summary>
    public int TimeoutSec { get; set; } = 30;

    // WebSearch
    public bool EnableWebSearch { get; set; }
    public int WebSearchMaxUses { get; set; } = DefaultWebSearchMaxUses;
    /// <summary>
    /// Null leaves the allowed domains unset.
    /// </summary>
    public List<string>? WebSearchAllowedDomains { get; set; }
}
