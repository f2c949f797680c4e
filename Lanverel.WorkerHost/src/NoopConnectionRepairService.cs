using Lanverel.AI;
using Lanverel.AI.Abstractions;
using Lanverel.Core.Abstractions;

namespace Lanverel.WorkerHost;

/// <summary>
/// Connection-repair stub for the worker host: listings are empty and every
/// diagnosis or repair reports that repair is unavailable here.
/// </summary>
internal sealed class NoopConnectionRepairService : IConnectionRepairService
{
    public Task<IReadOnlyList<ConnectionSnapshot>> ListAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<ConnectionSnapshot>>(Array.Empty<ConnectionSnapshot>());

    /// <summary>
    /// Every call returns the same fixed diagnosis, whatever the account ID, with the role always
    /// Master, health Offline and a zero duration; only the account ID and the UtcNow timestamp
    /// vary.
    /// </summary>
    public Task<ConnectionDiagnosis> DiagnoseAsync(Guid swarmAccountId, CancellationToken ct = default) =>
        Task.FromResult(new ConnectionDiagnosis(
            swarmAccountId,
            ConnectionRole.Master,
            "(worker host stub)",
            string.Empty,
            ConnectionHealth.Offline,
            "Connection repair is unavailable in the worker host.",
            null,
            new SignatureProbeOutcome(SignatureProbeResult.NoInstruments, null),
            TimeSpan.Zero,
            DateTime.UtcNow));

    /// <summary>
    /// Repair is never attempted: the success flag is always false and the advice points to
    /// diagnostics, so callers should not retry here.
    /// </summary>
    public Task<RepairOutcome> RepairAsync(Guid swarmAccountId, CancellationToken ct = default) =>
        Task.FromResult(new RepairOutcome(
            swarmAccountId,
            ConnectionRole.Master,
            "(worker host stub)",
            string.Empty,
            false,
            ConnectionHealth.Offline,
            RepairAdvice.ViewDiagnostics,
            "Connection repair is unavailable in the worker host.",
            null, null, null, null));

    /// <summary>
    /// An empty list means bulk repair touched no accounts, not that every account failed.
    /// </summary>
    public Task<IReadOnlyList<RepairOutcome>> AutoRepairAllAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<RepairOutcome>>(Array.Empty<RepairOutcome>());
}
