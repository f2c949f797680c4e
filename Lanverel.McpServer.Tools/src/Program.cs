using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Lanverel.McpServer.Tools;

// The stdio MCP server: standard output carries the protocol, so every log line goes to standard error.
var builder = Host.CreateApplicationBuilder(args);
builder.Logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace);
builder.Services.AddMcpServer().WithStdioServerTransport().WithToolsFromAssembly(typeof(AssistantHarnessTools).Assembly);
await builder.Build().RunAsync();
