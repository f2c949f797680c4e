using SydeTor.Mcp.Models;

namespace SydeTor.Mcp.Abstractions;

/// <summary>The MCP connections the caller opened, each by its id.</summary>
public interface IMcpConnectorManager
{
    Task<McpToolResult> InvokeToolAsync(Guid connectionId, string toolName, IDictionary<string, object?>? args, CancellationToken cancellationToken = default);
}
