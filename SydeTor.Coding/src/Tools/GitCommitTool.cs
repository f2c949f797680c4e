using System.Text.Json.Serialization;
using SydeTor.Abstractions.Tools;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Gates;
using SydeTor.Agent.Tools;

namespace SydeTor.Coding.Tools;

/// <summary>Builtin git-commit tool.</summary>
public sealed partial class GitCommitTool
{
    public sealed partial class Output : IToolExecutionEvidence, IToolDispatchEvidence
    {
        /// <summary>Projection of the public output envelope: no error and a commit SHA present.</summary>
        [JsonIgnore]
        public bool Succeeded => Error is null && CommitSha is not null;
    }
}
