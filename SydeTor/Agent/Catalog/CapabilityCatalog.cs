using System.Collections.Concurrent;

namespace SydeTor.Agent.Catalog;

/// <summary>The catalog in memory, keyed by ToolId without regard to case.</summary>
public sealed class CapabilityCatalog : ICapabilityCatalog
{
    private readonly ConcurrentDictionary<string, ToolDescriptor> _tools = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Sorted by ordinal id, so listing order never depends on registration order. The list is a
    /// snapshot.
    /// </summary>
    public IReadOnlyCollection<ToolDescriptor> All() => _tools.Values.OrderBy(t => t.ToolId, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Ids that differ only in case collide, and the later registration replaces the earlier one.
    /// </summary>
    public void Register(ToolDescriptor descriptor) => _tools[descriptor.ToolId] = descriptor;

    public ToolDescriptor? Find(string toolId) => _tools.GetValueOrDefault(toolId);
}
