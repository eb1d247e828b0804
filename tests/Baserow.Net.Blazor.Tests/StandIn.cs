using Baserow.Tests.Shared;

namespace Baserow.Net.Blazor.Tests;

/// <summary>One stand-in server per test class (xunit wants a single constructor on a fixture).</summary>
public sealed class StandIn : IDisposable
{
    private readonly StandInServer _server = new();

    public string BaseUrl => _server.BaseUrl;

    /// <summary>Signs in straight at the stand-in; throws when it refuses.</summary>
    public Task<string> SignInAsync(string email, string password) => _server.SignInAsync(email, password);

    public void Dispose() => _server.Dispose();
}
