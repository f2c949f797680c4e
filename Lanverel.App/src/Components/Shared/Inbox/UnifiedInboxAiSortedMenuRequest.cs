using Microsoft.AspNetCore.Components.Web;

namespace Lanverel.App.Components.Shared.Inbox;

/// <summary>
/// Readonly struct pairing a destination with the triggering click, whose coordinates can position
/// the context menu.
/// </summary>
public readonly record struct UnifiedInboxAiSortedMenuRequest(AiSortedDestination Destination, MouseEventArgs Args);
