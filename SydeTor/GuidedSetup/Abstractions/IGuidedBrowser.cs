namespace SydeTor.GuidedSetup.Abstractions;

/// <summary>A browser that guided setup drives by CSS selector while the user follows along.</summary>
public interface IGuidedBrowser
{
    Task NavigateAsync(string url, CancellationToken cancellationToken = default);
    Task<string> GetCurrentUrlAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// A null timeout leaves the wait length to the implementation.
    /// </summary>
    Task WaitForSelectorAsync(string selector, TimeSpan? timeout = null, CancellationToken cancellationToken = default);
    Task ClickAsync(string selector, CancellationToken cancellationToken = default);
    Task FillAsync(string selector, string value, CancellationToken cancellationToken = default);
    Task<string?> GetTextAsync(string selector, CancellationToken cancellationToken = default);
    Task<string?> GetAttributeAsync(string selector, string attributeName, CancellationToken cancellationToken = default);
    /// <summary>
    /// The condition is handed this browser so it can query the page each time it is checked.
    /// </summary>
    Task WaitForConditionAsync(Func<IGuidedBrowser, CancellationToken, Task<bool>> condition, TimeSpan? timeout = null, CancellationToken cancellationToken = default);
    Task HighlightAsync(string selector, string? hintText = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// The script's result comes back as a string, or null.
    /// </summary>
    Task<string?> EvaluateAsync(string script, CancellationToken cancellationToken = default);
}
