using System;
using System.Collections.Generic;

namespace Lanverel.Relay.Contracts.Relay;

/// <summary>
/// Reply to a source request; RequestId and SourceId echo the request so the phone can match the
/// answer.
/// </summary>
public sealed class MobileSourceContentPayload
{
    public string RequestId { get; set; } = "";
    public string SourceId { get; set; } = "";
    public string? Title { get; set; }
    public string? Text { get; set; }
    public string? Error { get; set; }

    public string? EmailRoute { get; set; }
    public string? FallbackMessage { get; set; }
    /// <summary>
    /// Initialized empty, so callers can iterate it without a null check.
    /// </summary>
    public List<MobileSourceAttachment> Attachments { get; set; } = new();

    public string? FileName { get; set; }
    public Guid? BlobId { get; set; }
    /// <summary>
    /// Stays zero unless the reply describes a chunked blob transfer.
    /// </summary>
    public int ChunkCount { get; set; }
    public string? PlaintextSha256 { get; set; }
    public string? CiphertextSha256 { get; set; }
}

public sealed record MobileSourceAttachment(string SourceId, string FileName);
