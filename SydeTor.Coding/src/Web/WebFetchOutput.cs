using System.Text.Json.Serialization;
using SydeTor.Abstractions.Tools;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Tools;

namespace SydeTor.Coding.Web;

/// <summary>
/// Coding-domain web fetch output. This type adds a normalized
/// completion projection for the harness judge.
/// </summary>
public sealed partial class WebFetchOutput : IToolExecutionEvidence, IToolDispatchEvidence
{
    /// <summary>
    /// HTTP fetch completion projection. A 2xx response is transport
    /// evidence of a completed fetch, not evidence that the response body
    /// proved the task hypothesis.
    /// </summary>
    [JsonIgnore]
    public bool Succeeded => StatusCode is >= 200 and < 300;

    /// <summary>
    /// Network fetches are bounded service calls, not tool-authored local
    /// subprocesses.
    /// </summary>
    [JsonIgnore]
    public bool LocalProcessCompleted => false;
}
