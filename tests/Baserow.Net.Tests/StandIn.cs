using System.Security.Claims;
using Baserow.Net.Abstractions;
using Baserow.Net.Extension;
using Baserow.Net.Models;
using Baserow.Net.Services;
using Baserow.Tests.Shared;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Baserow.Net.Tests;

/// <summary>
/// Test classes that name this collection receive the same StandIn instance, so the server starts
/// once for all of them.
/// </summary>
[CollectionDefinition(Name)]
public class StandInCollection : ICollectionFixture<StandIn>
{
    public const string Name = "stand-in";
}

/// <summary>
/// One stand-in server for all tests, the seed users' tokens, and containers set up the way a
/// caller registers the library: AddBaserow(baseUrl) and a provider whose user carries api_token.
/// </summary>
public sealed class StandIn : IAsyncLifetime, IDisposable
{
    /// <summary>
    /// Every provider handed out by Provider, so Dispose can release them before the server stops.
    /// </summary>
    readonly List<ServiceProvider> _providers = [];

    public StandInServer Server { get; } = new();
    public string AdminToken { get; private set; } = "";
    public string MemberToken { get; private set; } = "";

    public async Task InitializeAsync()
    {
        AdminToken = await Server.SignInAsync("admin@example.com", "admin123");
        MemberToken = await Server.SignInAsync("member@example.com", "member123");
    }

    /// <summary>
    /// Nothing to await at teardown; the synchronous Dispose stops providers and the server.
    /// </summary>
    public Task DisposeAsync() => Task.CompletedTask;

    public void Dispose()
    {
        // Providers are disposed first, while the server they point at is still running.
        foreach (var p in _providers) p.Dispose();
        Server.Dispose();
    }

    /// <summary>A signed-in user (authenticated) with the token as api_token (if given) and further claims.</summary>
    public static ClaimsPrincipal User(string? token, params Claim[] claims) =>
        new(new ClaimsIdentity(token == null ? claims : [new Claim("api_token", token), .. claims], "Baserow"));

    public ServiceProvider Provider(ClaimsPrincipal user, int workspaceId = 1, Action<IServiceCollection>? register = null)
    {
        var services = new ServiceCollection();
        // The base URL appears both here and in AddBaserow, so services that read configuration
        // and the registered client agree on one server; the workspace id defaults to the seed
        // workspace 1.
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Baserow:BaseUrl"] = Server.BaseUrl,
            ["Baserow:WorkspaceId"] = workspaceId.ToString(),
        }).Build());
        // Whatever is resolved from this container sees the given principal as the current user.
        services.AddSingleton<AuthenticationStateProvider>(new SignedInUser(user));
        (register ?? (s => s.AddBaserow(Server.BaseUrl)))(services);
        var provider = services.BuildServiceProvider();
        // The lock keeps concurrent Provider calls from corrupting the shared list.
        lock (_providers) _providers.Add(provider);
        return provider;
    }

    /// <summary>
    /// A null token falls back to AdminToken, so the returned service always has an api_token
    /// claim.
    /// </summary>
    public IBaserowService Baserow(string? token = null) =>
        Provider(User(token ?? AdminToken)).GetRequiredService<IBaserowService>();

    public AdminBaserowService Admin(ClaimsPrincipal user, int workspaceId = 1) =>
        Provider(user, workspaceId).GetRequiredService<AdminBaserowService>();

    /// <summary>A new database in the seed workspace, for tests that create tables.</summary>
    public async Task<BaserowDatabase> NewDatabaseAsync(string name) =>
        (await Baserow().CreateDatabaseAsync(1, name))!;

    /// <summary>
    /// Returns the same fixed principal on every call and never changes it.
    /// </summary>
    sealed class SignedInUser(ClaimsPrincipal user) : AuthenticationStateProvider
    {
        public override Task<AuthenticationState> GetAuthenticationStateAsync() => Task.FromResult(new AuthenticationState(user));
    }
}
