using System.Text.Json.Serialization;
using SydeTor.Abstractions.Tools;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Gates;
using SydeTor.Agent.Tools;

namespace SydeTor.Coding.Tools;

/// <summary>Builtin git-status tool.</summary>
public sealed partial class GitStatusTool
{
    public sealed partial class Output : IToolExecutionEvidence, IToolDispatchEvidence
    {
        /// <summary>Projection of status output, not worktree cleanliness or verification closure.</summary>
        [JsonIgnore]
        public bool Succeeded => Error is null;
    }
}
