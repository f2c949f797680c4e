using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Lanverel.McpServer.Tools;

/// <summary>The scopes a client must have been granted to call the tool.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class McpRequiredScopesAttribute(string[] scopes) : Attribute
{
    public IReadOnlyList<string> Scopes { get; } = scopes;
}

/// <summary>
/// Checks a scope against the ones this server was granted: the comma- or space-separated list in
/// its configuration key Mcp:GrantedScopes (for example the environment variable Mcp__GrantedScopes).
/// </summary>
public static class McpPermissionGuard
{
    public const string GrantedScopesKey = "Mcp:GrantedScopes";

    /// <summary>Null when the scope is granted; otherwise the denial, as the tool's JSON result.</summary>
    public static string? DenyIfMissing(IServiceProvider sp, string scope)
    {
        var granted = (sp.GetService<IConfiguration>()?[GrantedScopesKey] ?? string.Empty)
            .Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return granted.Contains(scope, StringComparer.Ordinal)
            ? null
            : JsonSerializer.Serialize(new { error = "permission denied", detail = $"This server was not granted the '{scope}' scope ({GrantedScopesKey})." });
    }
}
