using System.Collections.Generic;

namespace SydeTor.InstitutionalKnowledge
{
    /// <summary>
    /// Result of assessing relevance of conversation content for knowledge extraction
    /// </summary>
    public record RelevanceAssessment
    {
        public bool IsRelevant { get; init; }
        public double Confidence { get; init; }
        public List<string> PotentialKnowledgeTypes { get; init; } = new();
        public string? Reasoning { get; init; }
        /// <summary>
        /// Defaults to medium when no priority is given; other values are free-form strings.
        /// </summary>
        public string Priority { get; init; } = "medium";
    }
}
