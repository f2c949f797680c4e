using System.Text.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace SydeTor.Diagnostics.Support;

/// <summary>
/// Stored by member name, so renaming a member breaks reading receipts already saved as JSON.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<SupportSubmissionState>))]
public enum SupportSubmissionState
{
    Prepared = 0,
    Submitting = 1,
    Submitted = 2,
    DeliveryUnknown = 3,
    Blocked = 4
}

public interface IRepairSupportReceiptStore
{
    Task<SupportSubmissionReceipt?> ReadAsync(string incidentKey, CancellationToken ct);

    /// <summary>
    /// Returns false when the receipt cannot be reserved, so callers must not submit.
    /// </summary>
    Task<bool> TryReserveAsync(SupportSubmissionReceipt receipt, CancellationToken ct);

    Task SaveAsync(SupportSubmissionReceipt receipt, CancellationToken ct);
}
