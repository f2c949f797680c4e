namespace SydeTor.Agent.Runtime;

/// <summary>One help topic the agent can point the user to.</summary>
public sealed record ApplicationHelpTopic(
    string Title,
    string Link,
    string Summary,
    IReadOnlyList<string> Keywords,
    string? Instructions);

/// <summary>The application's help, as the agent sees it.</summary>
public interface IApplicationHelpCatalog
{
    IReadOnlyList<ApplicationHelpTopic> Topics { get; }
}
