namespace SydeTor.Knowledge;

/// <summary>What a knowledge entity is.</summary>
public enum KnowledgeEntityType
{
    Other,
    Person,
    Company,
    Topic,
    Project,
    Location,
    Commitment,
    Decision,
    Event,
}

/// <summary>How two knowledge entities relate.</summary>
public enum KnowledgeRelationType
{
    Mentions,
    RelatedTo,
    WorksFor,
    Owns,
    Decided,
    CommittedTo,
    Attended,
}
