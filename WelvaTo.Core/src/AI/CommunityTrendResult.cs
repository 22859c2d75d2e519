namespace WelvaTo.Core.AI;

/// <summary>Outcome of a community-trend call.</summary>
public sealed record CommunityTrendResult(
    CommunityTrendStatus Status,
    string? Markdown,
    int TokensUsed);
