using Microsoft.Extensions.Logging.Abstractions;
using SydeTor.Abstractions.Crm;
using SydeTor.Diagnostics.Resilience;
using SydeTor.Diagnostics.Support;

namespace Lanverel.Tests.Diagnostics;

public class DiagnosticsTests
{
    [Fact]
    public void HealthDegradesAsFailuresCrossItsThresholdsAndRaisesHealthChanged()
    {
        var monitor = new AgentHealthMonitorService(NullLogger<AgentHealthMonitorService>.Instance);
        var changes = new List<string>();
        monitor.HealthChanged += (_, e) => changes.Add($"{e.EntityId}:{e.OldStatus}->{e.NewStatus}");

        // With 2 failures out of 10 runs the agent is still Healthy. The third failure, making 3
        // of 11, degrades it.
        for (var i = 0; i < 8; i++) monitor.RecordAgentExecution("triage", TimeSpan.FromMilliseconds(100), success: true);
        monitor.RecordAgentExecution("triage", TimeSpan.FromMilliseconds(300), success: false, "timeout");
        monitor.RecordAgentExecution("triage", TimeSpan.FromMilliseconds(300), success: false, "timeout");
        Assert.Equal(HealthStatus.Healthy, monitor.GetAgentHealth("triage")!.Status);

        monitor.RecordAgentExecution("triage", TimeSpan.FromMilliseconds(300), success: false, "timeout");
        monitor.RecordServiceHeartbeat("sync");
        var report = monitor.GetHealthReport();

        // The first record moves the agent from Unknown to Healthy. The first two failures raise
        // no event.
        Assert.Equal(["triage:Unknown->Healthy", "triage:Healthy->Degraded"], changes);
        var health = report.Agents["triage"];
        Assert.Equal(HealthStatus.Degraded, health.Status);
        Assert.Equal(11, health.TotalExecutions);
        // 8 × 100 ms + 3 × 300 ms = 1,700 ms over 11 runs, about 154.545 ms, compared to 3
        // decimals.
        Assert.Equal(1700.0 / 11, health.AverageExecutionTime.TotalMilliseconds, 3);
        Assert.Equal("timeout", health.LastErrorMessage);
        Assert.Equal(HealthStatus.Healthy, report.Services["sync"].Status);
        // One degraded agent makes the overall status Degraded even though the service is healthy.
        Assert.Equal(HealthStatus.Degraded, report.OverallStatus);
        Assert.Equal(["triage"], monitor.GetUnhealthyAgents());
        Assert.Null(monitor.GetAgentHealth("unknown"));

        // Six more failures make 9 failed out of 17, and the agent turns Unhealthy.
        for (var i = 0; i < 6; i++) monitor.RecordAgentExecution("triage", TimeSpan.FromMilliseconds(300), success: false);
        Assert.Equal("triage:Degraded->Unhealthy", changes[^1]);
    }

    [Fact]
    public async Task ErrorBusDeliversToMatchingSubscribersQueuesTheRestAndListsRecentNewestFirst()
    {
        var bus = new ErrorEventBus(NullLogger<ErrorEventBus>.Instance);
        var delivered = new TaskCompletionSource<ErrorEvent>();
        // Only mail events match this subscriber. The calendar event matches none and goes to the
        // unhandled stream.
        using var subscription = bus.Subscribe(e => e.Source == "mail", e => { delivered.TrySetResult(e); return Task.CompletedTask; });

        var mail = Event("mail", "fetch");
        var calendar = Event("calendar", "sync");
        bus.Publish(mail);
        bus.Publish(calendar);

        Assert.Same(mail, await delivered.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        await using var unhandled = bus.GetUnhandledErrorsAsync(cts.Token).GetAsyncEnumerator();
        Assert.True(await unhandled.MoveNextAsync());
        Assert.Same(calendar, unhandled.Current);
        Assert.False(calendar.WasHandled);
        // Recent errors are listed newest first, and the argument caps how many come back.
        Assert.Equal([calendar, mail], bus.GetRecentErrors());
        Assert.Equal([calendar], bus.GetRecentErrors(1));

        // Once unsubscribed, mail events no longer reach a handler and go to the unhandled stream
        // too.
        subscription.Dispose();
        var later = Event("mail", "fetch");
        bus.Publish(later);
        Assert.True(await unhandled.MoveNextAsync());
        Assert.Same(later, unhandled.Current);
    }

    [Theory]
    [InlineData("2.3.9", null, 1, 1, false, true, ImprovementOriginAction.Wait)]             // the fix is not installed
    [InlineData("2.4.1", null, 1, 1, false, true, ImprovementOriginAction.RequestRetry)]     // installed, no retry asked yet
    [InlineData("2.5.0", 10, 1, 1, false, true, ImprovementOriginAction.Wait)]              // retry asked, no newer attempt yet
    [InlineData("2.5.0", 10, 2, 1, true, true, ImprovementOriginAction.VerifyPassed)]         // a newer attempt completed
    [InlineData("2.5.0", 10, 2, 1, false, false, ImprovementOriginAction.Wait)]             // a newer attempt still running
    [InlineData("2.5.0", 0, 2, 1, true, true, ImprovementOriginAction.Wait)]                // updated before the retry request
    public void ImprovementOriginPolicyDecides(string installed, int? retryMinutesAgo, int attempt, int reportedAttempt, bool completed, bool retryable, ImprovementOriginAction expected)
    {
        var now = DateTimeOffset.UtcNow;
        var retryRequestedAt = retryMinutesAgo is { } minutes ? now.AddMinutes(-minutes) : (DateTimeOffset?)null;

        // The fourth time argument is always five minutes ago. A retry asked 10 minutes ago comes
        // before it, and one asked 0 minutes ago comes after it.
        var action = ImprovementOriginPolicy.Decide(Ticket(), installed, attempt, reportedAttempt, now.AddMinutes(-5), retryRequestedAt, completed, retryable, definitivelyFailed: false);

        Assert.Equal(expected, action);
    }

    [Fact]
    public void ADefinitelyFailedNewAttemptFailsVerification()
    {
        var now = DateTimeOffset.UtcNow;
        Assert.Equal(ImprovementOriginAction.VerifyFailed,
            ImprovementOriginPolicy.Decide(Ticket(), "2.4.1", 2, 1, now, now.AddMinutes(-1), completed: false, retryable: false, definitivelyFailed: true));
        // These are the same inputs, but the ticket is released only for windows while the report
        // came from macos. The policy waits instead of failing.
        Assert.Equal(ImprovementOriginAction.Wait,
            ImprovementOriginPolicy.Decide(Ticket() with { ReleasedPlatforms = ["windows"] }, "2.4.1", 2, 1, now, now.AddMinutes(-1), false, false, true));
    }

    [Fact]
    public void TheOriginalTaskResumesOnlyAfterARetryOnTheObservedRelease()
    {
        var asked = DateTimeOffset.UtcNow;
        Assert.True(ImprovementOriginPolicy.CanResumeOriginalTask(Ticket(), "2.4.0", asked, "2.4.0"));
        Assert.False(ImprovementOriginPolicy.CanResumeOriginalTask(Ticket(), "2.4.0", null, "2.4.0"));
        // 2.3.9 is below the ticket's 2.4.0, and in either version argument it blocks resuming.
        Assert.False(ImprovementOriginPolicy.CanResumeOriginalTask(Ticket(), "2.4.0", asked, "2.3.9"));
        Assert.False(ImprovementOriginPolicy.CanResumeOriginalTask(Ticket(), "2.3.9", asked, "2.4.0"));
        Assert.False(ImprovementOriginPolicy.CanResumeOriginalTask(Ticket() with { Stage = ImprovementStage.InProgress }, "2.4.0", asked, "2.4.0"));
    }

    /// <summary>
    /// This ticket is reported from macos and released in 2.4.0 for macos and windows.
    /// </summary>
    private static ImprovementTicket Ticket() => new(new ImprovementReport("macos"), ImprovementStage.Released, "2.4.0", ["macos", "windows"]);

    private static ErrorEvent Event(string source, string operation)
        => new() { Source = source, OperationName = operation, Exception = new IOException("boom"), Classification = ErrorClassification.Transient };
}
