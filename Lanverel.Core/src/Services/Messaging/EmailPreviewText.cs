using System.Net;
using System.Text.RegularExpressions;

namespace Lanverel.Core.Services.Messaging;

/// <summary>The short preview line of a message: plain text, whitespace collapsed, at most MaxLength characters.</summary>
public static partial class EmailPreviewText
{
    public const int MaxLength = 200;

    public static string? BuildFromBodies(string? text, string? html)
        => Clean(string.IsNullOrWhiteSpace(text) ? StripHtml(html) : text);

    public static string? BuildFromPreviewOrBodies(string? preview, string? text, string? html)
        => Clean(preview) ?? BuildFromBodies(text, html);

    private static string? StripHtml(string? html)
        => html is null ? null : WebUtility.HtmlDecode(Tags().Replace(Hidden().Replace(html, " "), " "));

    private static string? Clean(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var text = Whitespace().Replace(value, " ").Trim();
        return text.Length <= MaxLength ? text : text[..MaxLength].TrimEnd() + "…";
    }

    [GeneratedRegex(@"<(script|style|head)\b[^>]*>.*?</\1>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Hidden();

    [GeneratedRegex("<[^>]+>")]
    private static partial Regex Tags();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();
}

/// <summary>The part of the Gmail client that the native sync uses: Gmail's raw MIME comes base64url-encoded.</summary>
public static class GmailNativeEmailClient
{
    public static byte[] DecodeBase64Url(string value)
    {
        var base64 = value.Trim().Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
    }
}
