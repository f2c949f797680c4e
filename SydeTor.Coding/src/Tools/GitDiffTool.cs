using System.Text.Json.Serialization;
using SydeTor.Abstractions.Tools;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Gates;
using SydeTor.Agent.Tools;

namespace SydeTor.Coding.Tools;

/// <summary>Builtin git-diff tool.</summary>
public sealed partial class GitDiffTool
{
    public sealed partial class Output : IToolExecutionEvidence, IToolDispatchEvidence
    {
        /// <summary>Projection of the public diff output, not the eventual approval of a changed hypothesis.</summary>
        [JsonIgnore]
        public bool Succeeded => Error is null;
    }
}
