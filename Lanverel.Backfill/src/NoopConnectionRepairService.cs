using Lanverel.AI.Abstractions;

namespace Lanverel.Backfill;

/// <summary>
/// Minimal <see cref="IConnectionRepairService"/> for the backfill helper. Every
/// method is a no-op that reports an unknown or empty result.
/// </summary>
internal sealed class NoopConnectionRepairService : IConnectionRepairService
{
    public Task<IReadOnlyList<ConnectionSnapshot>> ListAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<ConnectionSnapshot>>(Array.Empty<ConnectionSnapshot>());

    /// <summary>
    /// Diagnosis reports Unknown health and a NotRun signature probe, so callers cannot mistake the
    /// helper for a healthy or failed connection. The Provider role and empty fields are
    /// placeholders; only the account id is echoed back.
    /// </summary>
    public Task<ConnectionDiagnosis> DiagnoseAsync(Guid swarmAccountId, CancellationToken ct = default)
        => Task.FromResult(new ConnectionDiagnosis(
            swarmAccountId, ConnectionRole.Provider, "(backfill stub)", string.Empty,
            ConnectionHealth.Unknown, "Connection repair is unavailable in the backfill helper.",
            null, new SignatureProbeOutcome(SignatureProbeResult.NotRun, null),
            TimeSpan.Zero, DateTime.UtcNow));

    /// <summary>
    /// Success is always false and the advice is RePair, so any caller acting on the outcome stops
    /// retrying repair here.
    /// </summary>
    public Task<RepairOutcome> RepairAsync(Guid swarmAccountId, CancellationToken ct = default)
        => Task.FromResult(new RepairOutcome(
            swarmAccountId, ConnectionRole.Provider, "(backfill stub)", string.Empty,
            false, ConnectionHealth.Unknown, RepairAdvice.RePair,
            "Connection repair is unavailable in the backfill helper.", null, null, null, null));

    /// <summary>
    /// Returns an empty list because ListAsync reports no connections to repair.
    /// </summary>
    public Task<IReadOnlyList<RepairOutcome>> AutoRepairAllAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<RepairOutcome>>(Array.Empty<RepairOutcome>());
}
