using System.Text.Json.Serialization;
using SydeTor.Abstractions.Tools;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Gates;
using SydeTor.Agent.Tools;

namespace SydeTor.Coding.Tools;

/// <summary>Builtin git-log tool.</summary>
public sealed partial class GitLogTool
{
    public sealed partial class Output : IToolExecutionEvidence, IToolDispatchEvidence
    {
        /// <summary>Projection of git log output, not PR-push follow-up or payload terminality.</summary>
        [JsonIgnore]
        public bool Succeeded => Error is null;
    }
}
