using System.Net;
using System.Text.Json;

namespace SydeTor.Abstractions.Networking;

/// <summary>Tells a Google API quota or rate refusal from other errors.</summary>
public static class GoogleApiQuotaPolicy
{
    private static readonly string[] QuotaReasons = ["rateLimitExceeded", "userRateLimitExceeded", "quotaExceeded", "dailyLimitExceeded"];

    /// <summary>429 always; a 403 when one of its error reasons is a rate or quota reason.</summary>
    public static bool IsQuotaResponse(HttpStatusCode status, string body)
    {
        if (status == HttpStatusCode.TooManyRequests) return true;
        if (status != HttpStatusCode.Forbidden || string.IsNullOrWhiteSpace(body)) return false;
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.TryGetProperty("error", out var error)
                && error.ValueKind == JsonValueKind.Object
                && error.TryGetProperty("errors", out var errors)
                && errors.ValueKind == JsonValueKind.Array
                && errors.EnumerateArray().Any(e => e.ValueKind == JsonValueKind.Object
                    && e.TryGetProperty("reason", out var reason)
                    && reason.ValueKind == JsonValueKind.String
                    && QuotaReasons.Contains(reason.GetString()));
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
