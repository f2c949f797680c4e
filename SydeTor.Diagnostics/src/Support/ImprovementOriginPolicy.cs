using SydeTor.Abstractions.Crm;

namespace SydeTor.Diagnostics.Support;

public static class ImprovementOriginPolicy
{
    /// <summary>
    /// Resuming also requires the observed release to equal the released version exactly.
    /// </summary>
    public static bool CanResumeOriginalTask(ImprovementTicket ticket,string installedVersion,DateTimeOffset? retryRequestedAt,string? observedRelease)=>retryRequestedAt is not null&&observedRelease==ticket.ReleasedVersion&&ContainsInstalledRepair(ticket,installedVersion);
    /// <summary>
    /// Repair counts only when released for the report's platform (ordinal match) and both versions
    /// parse; installed 2.4.1 against released 2.4.0 passes, an unparsable version waits.
    /// </summary>
    private static bool ContainsInstalledRepair(ImprovementTicket ticket,string installedVersion)=>ticket.Stage==ImprovementStage.Released&&ticket.ReleasedPlatforms?.Contains(ticket.Report.Platform,StringComparer.Ordinal)==true&&Version.TryParse(ticket.ReleasedVersion,out var releasedVersion)&&Version.TryParse(installedVersion,out var actualVersion)&&actualVersion>=releasedVersion;
    public static ImprovementOriginAction Decide(ImprovementTicket ticket,string installedVersion,int attempt,int reportedAttempt,DateTimeOffset updatedAt,DateTimeOffset? retryRequestedAt,bool completed,bool retryable,bool definitivelyFailed)
    {
        if(!ContainsInstalledRepair(ticket,installedVersion))return ImprovementOriginAction.Wait;
        if(retryRequestedAt is null)return retryable?ImprovementOriginAction.RequestRetry:ImprovementOriginAction.Wait;
        // Once a retry was asked for, only an attempt newer than the reported one, updated no
        // earlier than the retry request, counts as evidence; an older record says nothing about
        // the fixed build.
        if(attempt<=reportedAttempt||updatedAt<retryRequestedAt)return ImprovementOriginAction.Wait;
        if(completed)return ImprovementOriginAction.VerifyPassed;
        return definitivelyFailed?ImprovementOriginAction.VerifyFailed:ImprovementOriginAction.Wait;
    }
}
