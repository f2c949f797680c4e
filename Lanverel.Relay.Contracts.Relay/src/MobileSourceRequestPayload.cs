using System;

namespace Lanverel.Relay.Contracts.Relay;

/// <summary>
/// Request from the phone for one imported document; RequestId and SourceId default to empty
/// strings so they are never null.
/// </summary>
public sealed class MobileSourceRequestPayload
{
    public Guid? ConnectionId { get; set; }
    public string RequestId { get; set; } = "";
    public string SourceId { get; set; } = "";
}
