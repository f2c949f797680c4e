using SydeTor.Abstractions.Networking;
using System.Text.Json;

namespace Lanverel.Core.Services.Messaging.Sending;

/// <summary>
/// An HTTP failure from the Gmail API, with quota exhaustion distinguished.
/// </summary>
public sealed class GmailApiException : HttpRequestException
{
    /// <summary>True when Gmail refused for a rate/quota reason rather than a
    /// permanent permission/scope error.</summary>
    public bool IsQuota { get; }

    /// <summary>The first recognized Gmail error reason, for diagnostics.</summary>
    public string Reason { get; }

    /// <summary>
    /// The status code is passed to the base class, so callers' StatusCode-based retry checks still
    /// see it.
    /// </summary>
    private GmailApiException(HttpResponseMessage response, bool isQuota, string reason)
        : base($"Gmail API returned HTTP {(int)response.StatusCode} ({reason}).", null, response.StatusCode)
    {
        IsQuota = isQuota;
        Reason = reason;
    }

    /// <summary>Validates a Gmail API response, capturing the status code AND
    /// reason into a single exception. Call in place of
    /// <c>EnsureSuccessStatusCode</c> on any Gmail REST response.</summary>
    public static async Task EnsureSuccessAsync(
        HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
            return;

        // The body is read once and serves both the reason lookup and the quota check.
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        var reason = "unclassified provider error";
        // An empty or non-JSON body throws JsonException, which is caught below, and the default
        // reason stays.
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("error", out var error)
                && error.ValueKind == JsonValueKind.Object
                && error.TryGetProperty("errors", out var errors)
                && errors.ValueKind == JsonValueKind.Array)
            {
                // The first listed reason in array order is kept, and unlisted reasons are
                // skipped. The reason does not set IsQuota; that comes from GoogleApiQuotaPolicy.
                foreach (var item in errors.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.Object
                        && item.TryGetProperty("reason", out var value)
                        && value.ValueKind == JsonValueKind.String
                        && value.GetString() is "rateLimitExceeded"
                            or "userRateLimitExceeded"
                            or "quotaExceeded"
                            or "dailyLimitExceeded"
                            or "insufficientPermissions"
                            or "accessNotConfigured"
                            or "authError"
                            or "forbidden"
                            or "domainPolicy")
                    {
                        reason = value.GetString()!;
                        break;
                    }
                }
            }
        }
        catch (JsonException)
        {
            // Keep the status-owned detail; an unparseable body is still an HTTP error.
        }

        var isQuota = GoogleApiQuotaPolicy.IsQuotaResponse(response.StatusCode, body);
        throw new GmailApiException(response, isQuota, reason);
    }
}
