using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using SydeTor.GuidedSetup.ChromeMcp;
using SydeTor.Mcp.Abstractions;
using SydeTor.Mcp.Models;

namespace Lanverel.Tests.GuidedSetup;

public class GuidedBrowserTests
{
    private static readonly Guid Connection = Guid.NewGuid();

    [Fact]
    public async Task BrowserCallsGoToTheConfiguredToolsWithTheirArguments()
    {
        var connector = new TestConnector();
        var bindings = new ServiceCollection()
            .AddChromeMcpGuidedBrowser(b => b.FillTool = "browser_fill")
            .BuildServiceProvider().GetRequiredService<ChromeMcpToolBindings>();
        var browser = new ChromeMcpGuidedBrowser(connector, Connection, bindings, NullLogger<ChromeMcpGuidedBrowser>.Instance);

        await browser.NavigateAsync("https://console.example.test/");
        await browser.FillAsync("#api-key", "secret");
        await browser.ClickAsync("button[type=submit]");
        // This reply is set after the first three calls, which got "ok". The JSON string text is
        // decoded to plain Key saved.
        connector.Reply = new McpToolResult(false, "\"Key saved\"");
        var text = await browser.GetTextAsync("#status");

        Assert.Equal("Key saved", text);
        Assert.Equal(
            [
                "browser_navigate url=https://console.example.test/",
                "browser_fill selector=#api-key text=secret",
                "browser_click selector=button[type=submit]",
            ],
            connector.Calls.Take(3));
        // GetTextAsync runs browser_evaluate with a script that names the selector.
        var (tool, args) = connector.Last;
        Assert.Equal("browser_evaluate", tool);
        Assert.Contains("#status", (string)args!["script"]!);
        Assert.All(connector.Connections, id => Assert.Equal(Connection, id));
    }

    [Fact]
    public async Task AnMcpErrorResultBecomesTheBrowsersError()
    {
        // A result flagged as an error (first argument true) is thrown as an exception naming the
        // tool and carrying the returned text.
        var connector = new TestConnector { Reply = new McpToolResult(true, "No element matches #missing") };
        var browser = new ChromeMcpGuidedBrowser(connector, Connection, new ChromeMcpToolBindings(), NullLogger<ChromeMcpGuidedBrowser>.Instance);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => browser.ClickAsync("#missing"));

        Assert.Equal("Chrome MCP tool 'browser_click' returned an error: No element matches #missing", error.Message);
    }

    private sealed class TestConnector : IMcpConnectorManager
    {
        public List<string> Calls { get; } = [];
        public List<Guid> Connections { get; } = [];
        public (string Tool, IDictionary<string, object?>? Args) Last { get; private set; }
        public McpToolResult Reply { get; set; } = new(false, "ok");

        public Task<McpToolResult> InvokeToolAsync(Guid connectionId, string toolName, IDictionary<string, object?>? args, CancellationToken cancellationToken = default)
        {
            Connections.Add(connectionId);
            Last = (toolName, args);
            // Each call is recorded as the tool name followed by " key=value" for every argument,
            // in dictionary order.
            Calls.Add(toolName + string.Concat((args ?? new Dictionary<string, object?>()).Select(a => $" {a.Key}={a.Value}")));
            return Task.FromResult(Reply);
        }
    }
}
