namespace Lanverel.Core.Models.Contacts;

/// <summary>How a contact was seen in a conversation.</summary>
public enum ContactObservationKind
{
    IncomingConversation,
    OutgoingConversation,
}
