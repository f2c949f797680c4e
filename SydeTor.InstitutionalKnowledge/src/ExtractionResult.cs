using System.Collections.Generic;
using SydeTor.InstitutionalKnowledge.Models;

namespace SydeTor.InstitutionalKnowledge
{
    /// <summary>
    /// Result of extracting knowledge from conversation content
    /// </summary>
    public record ExtractionResult
    {
        public List<Decision> Decisions { get; init; } = new();
        public Dictionary<string, DecisionContext> Contexts { get; init; } = new();
        public List<ActionItem> ActionItems { get; init; } = new();
        public double OverallConfidence { get; init; }
        /// <summary>
        /// Only decisions or action items count; a result holding only contexts or warnings still
        /// reports no knowledge.
        /// </summary>
        public bool HasKnowledge => Decisions.Count > 0 || ActionItems.Count > 0;
        public List<string> Warnings { get; init; } = new();
        public long ProcessingTimeMs { get; init; }
    }
}
