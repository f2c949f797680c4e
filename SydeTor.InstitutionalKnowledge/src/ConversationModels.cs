namespace SydeTor.InstitutionalKnowledge;

/// <summary>Where a conversation came from and who took part, for the records extracted from it.</summary>
public record ConversationMetadata;

/// <summary>Result of extracting action items from conversation content.</summary>
public record ActionItemExtractionResult;

/// <summary>A conversation summed up for context storage.</summary>
public record ConversationSummary;

/// <summary>Filters for action items.</summary>
public record ActionItemQuery;
