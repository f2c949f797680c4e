using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.Diagnostics.Resilience;

/// <summary>
/// Interface for resilience policies that handle transient failures automatically.
/// </summary>
public interface IResiliencePolicy
{
    /// <summary>
    /// Executes an async operation with configured resilience (retry, circuit breaker).
    /// </summary>
    /// <typeparam name="T">Return type of the operation</typeparam>
    /// <param name="operation">The async operation to execute</param>
    /// <param name="context">Context identifying the source for circuit breaker state</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Result of the operation, or throws if circuit is open or max retries exhausted</returns>
    Task<T> ExecuteAsync<T>(Func<CancellationToken, Task<T>> operation, ResilienceContext context, CancellationToken ct = default);

    /// <summary>
    /// Executes an async operation with configured resilience (void return version).
    /// </summary>
    Task ExecuteAsync(Func<CancellationToken, Task> operation, ResilienceContext context, CancellationToken ct = default);

    /// <summary>
    /// Classifies an exception to determine if it's recoverable.
    /// </summary>
    ErrorClassification ClassifyError(Exception ex);

    /// <summary>
    /// Gets the current circuit breaker state for a given source.
    /// </summary>
    CircuitStatus GetCircuitState(string source);
}
