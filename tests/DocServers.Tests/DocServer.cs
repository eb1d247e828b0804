using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DocServers.Tests;

/// <summary>What differs between the two documentation servers.</summary>
public sealed record ServerKind(string ProjectDir, string AssemblyName, string PackageId, string Scheme, string ToolName, string ServerName)
{
    public static readonly IReadOnlyDictionary<string, ServerKind> All = new Dictionary<string, ServerKind>
    {
        ["003"] = new("003_part", "Baserow.Net.Blazor.Docs", "baserow.net.blazor", "baserow-blazor://", "baserow_blazor_search", "baserow-net-blazor-mcp"),
        ["004"] = new("004_part", "Baserow.Net.Docs", "baserow.net", "baserow-net://", "baserow_net_search", "baserow-net-mcp"),
    };

    public static TheoryData<string> Keys => new(All.Keys);
}

/// <summary>
/// Runs a built documentation server as a child process with a HOME of its own, in which the
/// package README.md and HOWTO.md written here are the ones the server finds.
/// </summary>
public sealed class DocServer : IDisposable
{
    public const string Readme = "# Test README\nReadme marker line ZEBRA-42\nend of readme\n";
    public const string Howto = "# Test HOWTO\nHowto marker line QUOKKA-7\nend of howto\n";
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    readonly Process _process;
    readonly DirectoryInfo _home = Directory.CreateTempSubdirectory("docservers-tests-");
    readonly StringBuilder _stderr = new();
    int _nextId = 1;

    public ServerKind Kind { get; }

    public DocServer(string key)
    {
        Kind = ServerKind.All[key];
        var packages = Path.Combine(_home.FullName, ".nuget", "packages", Kind.PackageId);
        // An older version with other text: the server must pick the newest one.
        WriteDocs(Path.Combine(packages, "1.0.0"), "old readme\n", "old howto\n");
        WriteDocs(Path.Combine(packages, "1.1.0"), Readme, Howto);

        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = new UTF8Encoding(false),
        };
        start.ArgumentList.Add(FindDll(Kind));
        start.Environment["HOME"] = _home.FullName;
        start.Environment["USERPROFILE"] = _home.FullName;
        start.Environment.Remove("NUGET_PACKAGES");
        _process = Process.Start(start)!;
        _process.ErrorDataReceived += (_, e) => { lock (_stderr) _stderr.AppendLine(e.Data); };
        _process.BeginErrorReadLine();
    }

    static void WriteDocs(string dir, string readme, string howto)
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "README.md"), readme);
        File.WriteAllText(Path.Combine(dir, "HOWTO.md"), howto);
    }

    /// <summary>The server's dll in its own bin folder, built with this test project's configuration.</summary>
    static string FindDll(ServerKind kind)
    {
        var configuration = typeof(DocServer).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration;
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            if (!File.Exists(Path.Combine(dir.FullName, "Baserow.Net.sln"))) continue;
            var dll = Path.Combine(dir.FullName, kind.ProjectDir, "bin", configuration, "net10.0", kind.AssemblyName + ".dll");
            return File.Exists(dll) ? dll : throw new FileNotFoundException("Server not built", dll);
        }
        throw new DirectoryNotFoundException("Baserow.Net.sln not found above " + AppContext.BaseDirectory);
    }

    public void SendLine(string line) => _process.StandardInput.WriteLine(line);

    /// <summary>Sends a message; an id of null makes it a notification.</summary>
    public void Send(string method, JsonNode? id, object? @params = null)
    {
        var message = new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method };
        if (id != null) message["id"] = id;
        if (@params != null) message["params"] = JsonSerializer.SerializeToNode(@params);
        SendLine(message.ToJsonString());
    }

    /// <summary>Sends a request with a fresh numeric id and returns the next answer line.</summary>
    public async Task<JsonObject> RequestAsync(string method, object? @params = null)
    {
        Send(method, _nextId++, @params);
        return await ReadAsync();
    }

    /// <summary>Sends a request and returns its result, failing if the answer is an error or has another id.</summary>
    public async Task<JsonNode> ResultAsync(string method, object? @params = null)
    {
        var answer = await RequestAsync(method, @params);
        Assert.Equal(_nextId - 1, (int)answer["id"]!);
        Assert.Null(answer["error"]);
        return answer["result"]!;
    }

    public async Task<JsonObject> ReadAsync()
    {
        string? line;
        try { line = await _process.StandardOutput.ReadLineAsync().WaitAsync(Timeout); }
        catch (TimeoutException) { throw new TimeoutException($"No answer within {Timeout}. stderr:\n{StdErr}"); }
        Assert.True(line != null, "Server closed its output. stderr:\n" + StdErr);
        var answer = JsonNode.Parse(line)!.AsObject();
        Assert.Equal("2.0", (string?)answer["jsonrpc"]);
        return answer;
    }

    /// <summary>Closes the server's input and returns its exit code.</summary>
    public async Task<int> CloseInputAsync()
    {
        _process.StandardInput.Close();
        await _process.WaitForExitAsync().WaitAsync(Timeout);
        return _process.ExitCode;
    }

    string StdErr { get { lock (_stderr) return _stderr.ToString(); } }

    public void Dispose()
    {
        try { if (!_process.HasExited) _process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        _process.WaitForExit(5000);
        _process.Dispose();
        try { _home.Delete(recursive: true); } catch (IOException) { }
    }
}
