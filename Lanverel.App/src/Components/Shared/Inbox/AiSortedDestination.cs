using System.Collections.Generic;

namespace Lanverel.App.Components.Shared.Inbox;

/// <summary>
/// Sealed record, so equality compares Key, Label, Icon and the Destinations reference, not the
/// collection's contents.
/// </summary>
public sealed record AiSortedDestination(
    string Key,
    string Label,
    string Icon,
    IReadOnlyCollection<string> Destinations);
