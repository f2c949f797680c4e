namespace SydeTor.Mcp.Models;

/// <summary>What an MCP tool returned: its text content, and whether it reports an error.</summary>
public sealed record McpToolResult(bool IsError, string? Content);
