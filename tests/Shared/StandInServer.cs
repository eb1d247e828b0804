using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;

namespace Baserow.Tests.Shared;

/// <summary>
/// Runs the stand-in Baserow server (stubs/BaserowServer) as a child process on a free loopback
/// port, with its seed, for the lifetime of a test class or collection.
/// </summary>
public sealed class StandInServer : IDisposable
{
    private readonly Process _process;

    public string BaseUrl { get; }

    /// <summary>
    /// Defaults the access-token lifetime to 600 seconds.
    /// </summary>
    public StandInServer() : this(600) { }

    public StandInServer(int accessTokenLifetimeSeconds)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";

        // With a base directory such as bin/Debug/net10.0, the parent's name gives "Debug".
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name; // bin/<Configuration>/net10.0
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Baserow.Net.sln"))) root = root.Parent!;
        var dll = Path.Combine(root.FullName, "stubs", "BaserowServer", "bin", configuration, "net10.0", "BaserowServer.dll");

        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(dll)!,
        };
        foreach (var arg in new[] { dll, "--urls", BaseUrl, "--AccessTokenLifetimeSeconds", accessTokenLifetimeSeconds.ToString() })
            start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        // Both streams are drained and discarded so the child never blocks on a full pipe.
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        using var http = new HttpClient();
        var until = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                // Any HTTP answer, even a rejection of the empty credentials, shows the server is
                // listening; only exceptions such as a refused connection lead to another try.
                http.PostAsJsonAsync($"{BaseUrl}/api/user/token-auth/", new { email = "", password = "" }).Result.Dispose();
                break;
            }
            catch (Exception) when (DateTime.UtcNow < until && !_process.HasExited)
            {
                // Retries every 200 ms; after 30 seconds or once the process has exited, the
                // exception escapes the constructor.
                Thread.Sleep(200);
            }
        }
    }

    /// <summary>Signs in as a user of the seed and returns the access token.</summary>
    public async Task<string> SignInAsync(string email, string password)
    {
        using var http = new HttpClient();
        var response = await http.PostAsJsonAsync($"{BaseUrl}/api/user/token-auth/", new { email, password });
        response.EnsureSuccessStatusCode();
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // Fails with an exception if the response body has no access_token property.
        return json.RootElement.GetProperty("access_token").GetString()!;
    }

    public void Dispose()
    {
        // Kills the whole tree so that processes started by dotnet do not keep running.
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        _process.Dispose();
    }
}
