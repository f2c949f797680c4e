using System.Collections.Generic;
using System.Linq;
using SydeTor.Agent.Runtime;

namespace Lanverel.App.Components.Shared.Help;

public sealed class DesktopApplicationHelpCatalog : IApplicationHelpCatalog
{
    /// <summary>
    /// Built once per instance; unavailable topics are dropped, and each link is "/help/" plus the
    /// slug, e.g. slug "files" gives "/help/files".
    /// </summary>
    public IReadOnlyList<ApplicationHelpTopic> Topics { get; } = HelpRegistry.Topics
        .Where(topic => topic.Available)
        .Select(topic => new ApplicationHelpTopic(
            topic.Title,
            $"/help/{topic.Slug}",
            topic.Summary,
            topic.Keywords,
            topic.Instructions))
        .ToArray();
}
