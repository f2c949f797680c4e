using System.Text;
using System.Text.Json;

namespace SydeTor.Agent.Marketing;

/// <summary>One review package of marketing drafts: theme, article, email, three social posts and evidence notes.</summary>
public sealed record MarketingDraftPacket(string Theme, string Article, string Email, string EvidenceNotes, IReadOnlyList<string> SocialPosts)
{
    /// <summary>Reads a model's reply: one JSON object, bare or in a code fence; anything short of a whole package throws.</summary>
    public static MarketingDraftPacket Parse(string reply)
    {
        // Slicing from the first '{' to the last '}' drops code fences and surrounding prose. A
        // brace in that prose spoils the slice, and JsonDocument.Parse then throws JsonException,
        // not FormatException.
        var start = reply.IndexOf('{');
        var end = reply.LastIndexOf('}');
        if (start < 0 || end < start)
            throw new FormatException("The reply holds no JSON object.");

        using var document = JsonDocument.Parse(reply[start..(end + 1)]);
        var root = document.RootElement;
        // Each field must be a non-blank string and is returned trimmed.
        string Field(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()!.Trim()
            : throw new FormatException($"The packet has no {name}.");

        var posts = root.TryGetProperty("socialPosts", out var array) && array.ValueKind == JsonValueKind.Array
            ? array.EnumerateArray().Select(p => p.ValueKind == JsonValueKind.String ? p.GetString()!.Trim() : string.Empty).ToList()
            : throw new FormatException("The packet has no socialPosts.");
        // Exactly three posts, none blank and all different. They are compared exactly, after
        // trimming.
        if (posts.Count != 3 || posts.Any(string.IsNullOrWhiteSpace) || posts.Distinct(StringComparer.Ordinal).Count() != 3)
            throw new FormatException("The packet needs exactly three distinct social posts.");

        // Posts are checked before the other fields, so a packet missing both reports the posts
        // first.
        return new MarketingDraftPacket(Field("theme"), Field("article"), Field("email"), Field("evidenceNotes"), posts);
    }

    public string ToMarkdown()
    {
        // The header states plainly that these are unsent drafts, so a reviewer cannot mistake the
        // file for published copy.
        var markdown = new StringBuilder()
            .AppendLine($"# {Theme}").AppendLine()
            .AppendLine("Drafts for human review: nothing here has been published or sent.").AppendLine()
            .AppendLine("## Article").AppendLine().AppendLine(Article).AppendLine()
            .AppendLine("## Email").AppendLine().AppendLine(Email).AppendLine()
            .AppendLine("## Social posts").AppendLine();
        // Posts are numbered from 1 in list order.
        for (var i = 0; i < SocialPosts.Count; i++)
            markdown.AppendLine($"{i + 1}. {SocialPosts[i]}");
        return markdown.AppendLine().AppendLine("## Evidence notes").AppendLine().AppendLine(EvidenceNotes).ToString();
    }
}
