using System.Collections.Generic;

namespace SydeTor.InstitutionalKnowledge
{
    /// <summary>
    /// Result of analyzing text for knowledge-related topics
    /// </summary>
    public record TopicAnalysis
    {
        public List<string> PrimaryTopics { get; init; } = new();
        public List<string> SecondaryTopics { get; init; } = new();
        /// <summary>
        /// Keyed by topic; nothing here requires every listed topic to have an entry.
        /// </summary>
        public Dictionary<string, double> TopicConfidence { get; init; } = new();
    }
}
