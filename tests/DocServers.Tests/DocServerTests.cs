/*
 * Checks that the documentation servers follow the same JSON-RPC behaviour over standard input and
 * output, and runs every test once per ServerKind key. Each test starts its own DocServer, whose
 * constructor writes the test README and HOWTO into a private HOME, and disposes it when the using
 * scope ends. Requests go out as single lines, and ReadAsync takes the next output line. Tests
 * that send several messages therefore depend on answers arriving in order and on notifications
 * producing no output. AssertError holds the common shape that error answers must have.
 */
using System.Text.Json.Nodes;

namespace DocServers.Tests;

/// <summary>Both servers do the same jobs, so every test runs against each of them.</summary>
public class DocServerTests
{
    static void AssertError(JsonObject answer, JsonNode? id, int code, string message)
    {
        // DeepEquals compares JSON values, so a numeric id 1 does not match the string "1", and
        // two nulls compare equal.
        Assert.True(JsonNode.DeepEquals(id, answer["id"]), $"id {answer["id"]?.ToJsonString() ?? "null"}, expected {id?.ToJsonString() ?? "null"}");
        // The indexer returns null both for a missing key and for a JSON null, so the presence of
        // the key is checked on its own.
        Assert.True(answer.ContainsKey("id"), "the id must be present, also when null");
        Assert.Null(answer["result"]);
        Assert.Equal(code, (int)answer["error"]!["code"]!);
        Assert.Equal(message, (string?)answer["error"]!["message"]);
    }

    /// <summary>
    /// Keys yields "003" and "004", so each theory runs once per server.
    /// </summary>
    [Theory, MemberData(nameof(ServerKind.Keys), MemberType = typeof(ServerKind))]
    public async Task Initialize_AnswersProtocolCapabilitiesAndServerInfo_EchoingAStringId(string key)
    {
        using var server = new DocServer(key);
        // Sent with Send rather than ResultAsync because ResultAsync checks for a numeric id; a
        // string id tests that the server echoes the id unchanged.
        server.Send("initialize", "init-1", new { protocolVersion = "2024-11-05", capabilities = new { } });
        var answer = await server.ReadAsync();

        Assert.Equal("init-1", (string?)answer["id"]);
        var result = answer["result"]!;
        Assert.Equal("2024-11-05", (string?)result["protocolVersion"]);
        Assert.NotNull(result["capabilities"]!["tools"]);
        Assert.NotNull(result["capabilities"]!["resources"]);
        Assert.Equal(server.Kind.ServerName, (string?)result["serverInfo"]!["name"]);
    }

    [Theory, MemberData(nameof(ServerKind.Keys), MemberType = typeof(ServerKind))]
    public async Task ToolsList_OffersTheSearchToolWithARequiredQuery(string key)
    {
        using var server = new DocServer(key);
        // Assert.Single fails unless exactly one tool is listed.
        var tool = Assert.Single((await server.ResultAsync("tools/list"))["tools"]!.AsArray())!;

        Assert.Equal(server.Kind.ToolName, (string?)tool["name"]);
        Assert.Equal("string", (string?)tool["inputSchema"]!["properties"]!["query"]!["type"]);
        // The required list must hold "query" and nothing else.
        Assert.Equal("query", (string?)Assert.Single(tool["inputSchema"]!["required"]!.AsArray()));
    }

    [Theory, MemberData(nameof(ServerKind.Keys), MemberType = typeof(ServerKind))]
    public async Task ResourcesList_ListsDistinctMarkdownResourcesIncludingTheFullDocs(string key)
    {
        using var server = new DocServer(key);
        var resources = (await server.ResultAsync("resources/list"))["resources"]!.AsArray();

        var uris = resources.Select(r => (string)r!["uri"]!).ToList();
        // A duplicate URI would make the distinct count smaller than the full count.
        Assert.Equal(uris.Count, uris.Distinct().Count());
        Assert.All(resources, r =>
        {
            Assert.StartsWith(server.Kind.Scheme, (string)r!["uri"]!);
            Assert.False(string.IsNullOrWhiteSpace((string?)r["name"]));
            Assert.Equal("text/markdown", (string?)r["mimeType"]);
        });
        // These two entries are the ones later expected to carry the packaged README and HOWTO.
        Assert.Contains(server.Kind.Scheme + "full/readme", uris);
        Assert.Contains(server.Kind.Scheme + "full/howto", uris);
    }

    [Theory, MemberData(nameof(ServerKind.Keys), MemberType = typeof(ServerKind))]
    public async Task ResourcesRead_GivesTextForEveryListedUri_AndTheNewestPackageDocsForTheFullOnes(string key)
    {
        using var server = new DocServer(key);
        var uris = (await server.ResultAsync("resources/list"))["resources"]!.AsArray().Select(r => (string)r!["uri"]!);

        foreach (var uri in uris)
        {
            // Each read is its own request with the next numeric id, which ResultAsync checks.
            var content = Assert.Single((await server.ResultAsync("resources/read", new { uri }))["contents"]!.AsArray())!;
            Assert.Equal(uri, (string?)content["uri"]);
            Assert.Equal("text/markdown", (string?)content["mimeType"]);
            var text = (string)content["text"]!;
            // Exact equality with the texts written to version 1.1.0 shows the server chose the
            // newest package folder and not the 1.0.0 one; the other resources only need to start
            // with a Markdown heading.
            if (uri.EndsWith("full/readme")) Assert.Equal(DocServer.Readme, text);
            else if (uri.EndsWith("full/howto")) Assert.Equal(DocServer.Howto, text);
            else Assert.StartsWith("# ", text);
        }
    }

    [Theory, MemberData(nameof(ServerKind.Keys), MemberType = typeof(ServerKind))]
    public async Task ToolsCall_Search_FindsLinesOfReadmeAndHowto_IgnoringCase(string key)
    {
        using var server = new DocServer(key);
        // The query is upper case, but the expected header below is lower case, so matching and
        // the echoed query must both ignore case.
        var result = await server.ResultAsync("tools/call", new { name = server.Kind.ToolName, arguments = new { query = "MARKER line" } });

        var content = Assert.Single(result["content"]!.AsArray())!;
        Assert.Equal("text", (string?)content["type"]);
        var text = (string)content["text"]!;
        // Two matches means one marker line in each file; the 1.0.0 docs contain no marker, so
        // they add none.
        Assert.StartsWith("## Found 2 match(es) for 'marker line':", text);
        // README and HOWTO are searched as one text: the HOWTO's line 2 follows the README's 4 lines.
        Assert.Contains("**Line 2:**", text);
        Assert.Contains("Readme marker line ZEBRA-42", text);
        Assert.Contains("**Line 6:**", text);
        Assert.Contains("Howto marker line QUOKKA-7", text);
    }

    [Theory, MemberData(nameof(ServerKind.Keys), MemberType = typeof(ServerKind))]
    public async Task ToolsCall_Search_WithoutMatch_SaysSo(string key)
    {
        using var server = new DocServer(key);
        var result = await server.ResultAsync("tools/call", new { name = server.Kind.ToolName, arguments = new { query = "nowhere-to-be-found" } });

        // Only the first content item is checked here, not the number of items.
        Assert.StartsWith("No matches for 'nowhere-to-be-found'.", (string)result["content"]![0]!["text"]!);
    }

    [Theory, MemberData(nameof(ServerKind.Keys), MemberType = typeof(ServerKind))]
    public async Task UnknownMethod_IsMethodNotFound_WithTheRequestId(string key)
    {
        using var server = new DocServer(key);
        // A fresh server's first RequestAsync uses id 1; -32601 is the JSON-RPC code for an
        // unknown method.
        AssertError(await server.RequestAsync("no/such"), 1, -32601, "Method not found: no/such");
    }

    [Theory, MemberData(nameof(ServerKind.Keys), MemberType = typeof(ServerKind))]
    public async Task LineThatIsNotJson_IsInternalError_WithNullId_AndTheServerGoesOn(string key)
    {
        using var server = new DocServer(key);
        server.SendLine("this is { not json");
        var answer = await server.ReadAsync();

        // -32603 is the JSON-RPC internal error code; no id can be read from an unparsable line,
        // so the answer carries a null id.
        Assert.Equal(-32603, (int)answer["error"]!["code"]!);
        Assert.Null(answer["id"]);
        Assert.True(answer.ContainsKey("id"));
        // A normal answer after the bad line shows the process keeps reading input; its id is 1
        // because SendLine did not use the counter.
        await server.ResultAsync("tools/list");
    }

    [Theory, MemberData(nameof(ServerKind.Keys), MemberType = typeof(ServerKind))]
    public async Task UnknownUriOrTool_IsInternalError_WithTheRequestId(string key)
    {
        using var server = new DocServer(key);
        var uri = server.Kind.Scheme + "nope";
        // The ids 1 and 2 follow from the fresh server's counter, one per RequestAsync.
        AssertError(await server.RequestAsync("resources/read", new { uri }), 1, -32603, $"Resource not found: {uri}");
        AssertError(await server.RequestAsync("tools/call", new { name = "nope", arguments = new { query = "x" } }), 2, -32603, "Unknown tool: nope");
    }

    [Theory, MemberData(nameof(ServerKind.Keys), MemberType = typeof(ServerKind))]
    public async Task NotificationsAndBlankLines_GetNoAnswer(string key)
    {
        using var server = new DocServer(key);
        // Any output for these three messages would be read before the answer to id 42 and fail
        // the id check, so the test proves that none of them was answered.
        server.Send("notifications/initialized", id: null);
        server.Send("no/such", id: null);
        server.SendLine("   ");
        server.Send("tools/list", id: 42);

        var answer = await server.ReadAsync();
        Assert.Equal(42, (int)answer["id"]!);
        Assert.NotNull(answer["result"]);
    }

    [Theory, MemberData(nameof(ServerKind.Keys), MemberType = typeof(ServerKind))]
    public async Task EndOfInput_EndsTheServer(string key)
    {
        using var server = new DocServer(key);
        // CloseInputAsync waits at most the DocServer timeout, so a server that ignores end of
        // input fails the test instead of hanging it.
        Assert.Equal(0, await server.CloseInputAsync());
    }
}
