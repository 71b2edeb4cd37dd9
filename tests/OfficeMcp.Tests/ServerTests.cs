/*
 * Starts the built server with dotnet as a child process and connects an MCP client over its
 * standard input and output. It then checks the full set of advertised tools and one
 * create-then-read round trip made through real tool calls.
 */
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace OfficeMcp.Tests;

/// <summary>
/// Job 0: the built server runs as its own process and is driven over stdio, as an MCP client does.
/// </summary>
public class ServerTests
{
    [Fact]
    public async Task Server_ListsAllToolsAndRunsThem()
    {
        var transport = new StdioClientTransport(new StdioClientTransportOptions
        {
            Name = "OfficeMcp",
            Command = "dotnet",
            Arguments = [Path.Combine(AppContext.BaseDirectory, "OfficeMcp.dll")]
        });
        // Declared with await using, so the client is disposed when the test ends.
        await using var client = await McpClient.CreateAsync(transport);

        var tools = await client.ListToolsAsync();
        string[] expected =
        [
            "create_document", "get_paragraphs", "get_document_stats", "insert_paragraph", "delete_paragraph",
            "replace_text", "apply_style", "insert_image", "add_comment", "get_comments", "add_table", "add_row",
            "delete_row", "merge_cells", "insert_page_break", "set_margins", "set_orientation"
        ];
        // Both sides are sorted before comparing, so listing order does not matter, but any
        // missing or extra tool name fails the test.
        Assert.Equal(expected.Order(), tools.Select(t => t.Name).Order());

        var file = Path.Combine(Directory.CreateTempSubdirectory("officemcp-server-").FullName, "a.docx");
        await client.CallToolAsync("create_document", new Dictionary<string, object?> { ["filepath"] = file, ["content"] = "Hello", ["title"] = "T" });
        var result = await client.CallToolAsync("get_paragraphs", new Dictionary<string, object?> { ["filepath"] = file });
        var text = Assert.IsType<TextContentBlock>(Assert.Single(result.Content)).Text;
        // Matches raw JSON text, so this relies on compact output with text written before style
        // and no spaces after colons.
        Assert.Contains("\"text\":\"T\",\"style\":\"Title\"", text);
        Assert.Contains("\"text\":\"Hello\"", text);
    }
}
