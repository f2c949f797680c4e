namespace SydeTor.Diagnostics.Support;

/// <summary>The record of one support submission for a repair incident, kept by an <see cref="IRepairSupportReceiptStore"/>.</summary>
public sealed class SupportSubmissionReceipt
{
}
