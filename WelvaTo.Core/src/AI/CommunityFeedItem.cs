namespace WelvaTo.Core.AI;

/// <summary>
/// One community feed item: title, link to the original, published date and display text.
/// </summary>
public sealed record CommunityFeedItem(string Title, string Link, DateTime Published, string Text);
