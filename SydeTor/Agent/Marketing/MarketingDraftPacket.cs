namespace SydeTor.Agent.Marketing;

/// <summary>One review package of marketing drafts: theme, article, email, three social posts and evidence notes.</summary>
public sealed record MarketingDraftPacket(string Theme, string Article, string Email, string EvidenceNotes, IReadOnlyList<string> SocialPosts)
{
    public static MarketingDraftPacket Parse(string reply) => throw new NotImplementedException();

    public string ToMarkdown() => throw new NotImplementedException();
}
