/*
 * Starts a generic host that runs an MCP server over stdin/stdout, with tools discovered in this
 * assembly.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

var builder = Host.CreateApplicationBuilder(args);
builder.Logging.AddConsole(consoleLogOptions =>
{
    // Every log level goes to stderr, which keeps stdout free for protocol messages.
    consoleLogOptions.LogToStandardErrorThreshold = LogLevel.Trace;
});

// Build and configure MCP server using fluent API
builder.Services
    .AddMcpServer()
    .WithStdioServerTransport()
    .WithToolsFromAssembly();

await builder.Build().RunAsync();
