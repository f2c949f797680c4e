// Stand-in: subscription command-line model connections are sign-in services that this code does
// not hold, so this service never has a sign-in to ask the user for.
using Microsoft.Extensions.Hosting;

namespace Lanverel.AI.Services;

/// <summary>
/// Tells the user when a subscription command-line connection needs them to sign in again. Those
/// connections are sign-in services that are not in this code, so there is never anything to tell.
/// </summary>
public sealed class SubscriptionCliAuthAttentionService : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
