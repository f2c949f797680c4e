using System.Text.Json.Serialization;

namespace SydeTor.Abstractions.Computer;

/// <summary>The host computer a coding agent may look at and act on: browser tabs and desktop windows.</summary>
public interface ICodingComputer
{
    Task<IReadOnlyList<BrowserTabInfo>> BrowserTabsAsync(CancellationToken ct = default);
    Task<BrowserTabInfo> BrowserOpenAsync(string url, CancellationToken ct = default);
    Task<BrowserObservation> BrowserObserveAsync(string tabId, CancellationToken ct = default);
    Task<ComputerActionResult> BrowserActAsync(ComputerActionBatch batch, CancellationToken ct = default);
    Task<IReadOnlyList<DesktopWindowInfo>> WindowsAsync(CancellationToken ct = default);
    Task<ComputerObservation> DesktopObserveAsync(string windowId, CancellationToken ct = default);
    Task<ComputerActionResult> DesktopActAsync(ComputerActionBatch batch, CancellationToken ct = default);
}

public sealed record BrowserTabInfo(string Id, string Url, string Title);

public sealed record DesktopWindowInfo(string Id, string Title);

public sealed record BrowserScreenshot
{
    /// <summary>Travels beside the serialized value, never inside it.</summary>
    [JsonIgnore]
    public string? PngBase64 { get; init; }
}

public sealed record BrowserObservation(string TabId)
{
    public BrowserScreenshot Screenshot { get; init; } = new();
}

public sealed record ComputerObservation(string WindowId)
{
    /// <summary>Travels beside the serialized value, never inside it.</summary>
    [JsonIgnore]
    public string? PngBase64 { get; init; }
}

/// <summary>The actions to take, in order, on one tab or window.</summary>
public sealed record ComputerActionBatch(string TargetId, IReadOnlyList<string> Actions);

public sealed record ComputerActionResult(bool Succeeded)
{
    public ComputerObservation? Observation { get; init; }
}
