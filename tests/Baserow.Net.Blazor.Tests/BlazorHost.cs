using System.Collections.Concurrent;
using Baserow.Net.Blazor.Auth;
using Baserow.Net.Blazor.Extensions;
using Baserow.Net.Extension;
using Bunit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.JSInterop.Infrastructure;
using Radzen;

namespace Baserow.Net.Blazor.Tests;

/// <summary>
/// A bUnit context joined the way a Blazor WebAssembly host joins the library (HOWTO, Program.cs),
/// pointed at the stand-in. The browser's localStorage is a dictionary behind the JS calls that
/// TokenStorage and the log services make; every other JS call is answered loosely.
/// </summary>
public sealed class BlazorHost : BunitContext
{
    /// <summary>The browser's localStorage: key to stored value.</summary>
    public ConcurrentDictionary<string, string> LocalStorage { get; } = new();

    public BlazorHost(string baseUrl, IDictionary<string, string?>? settings = null)
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        JSInterop.AddInvocationHandler(new GetItem(LocalStorage));
        JSInterop.AddInvocationHandler(new Write("localStorage.setItem", (s, a) => s[(string)a[0]!] = (string)a[1]!, LocalStorage));
        JSInterop.AddInvocationHandler(new Write("localStorage.removeItem", (s, a) => s.TryRemove((string)a[0]!, out _), LocalStorage));

        var configuration = new Dictionary<string, string?>
        {
            ["Baserow:BaseUrl"] = baseUrl,
            ["Baserow:WorkspaceId"] = "1",
            ["Baserow:DatabaseId"] = "1",
            ["Logging:BaserowLogging:Enabled"] = "true",
            ["Logging:BaserowLogging:LogTableId"] = "3",
            ["Logging:BaserowLogging:MinimumLevel"] = "Warning",
        };
        foreach (var (key, value) in settings ?? new Dictionary<string, string?>()) configuration[key] = value;
        Services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(configuration).Build());

        // bUnit's placeholder would shadow the real authorization service that AuthorizeView needs.
        Services.RemoveAll<IAuthorizationService>();
        Services.AddScoped(_ => new HttpClient { BaseAddress = new Uri("http://localhost/") });
        Services.AddRadzenComponents();
        Services.AddAuthorizationCore();
        Services.AddCascadingAuthenticationState();
        Services.AddBaserow(baseUrl);
        Services.AddBaserowBlazor(baseUrl);
    }

    public BaserowAuthenticationStateProvider Auth => Services.GetRequiredService<BaserowAuthenticationStateProvider>();

    /// <summary>Waits (bounded) until the app has navigated to the URI; bUnit completes navigations on the renderer's dispatcher.</summary>
    public void AssertNavigatedTo(string uri)
    {
        var navigation = Services.GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>();
        for (var until = DateTime.UtcNow + AuthTests.Wait; navigation.Uri != uri && DateTime.UtcNow < until;) Thread.Sleep(20);
        Assert.Equal(uri, navigation.Uri);
    }

    /// <summary>Signs in through the provider, as LoginPage does (without its table claims).</summary>
    public async Task SignInAsync(string email = "admin@example.com", string password = "admin123") =>
        Assert.True(await Auth.LoginAsync(email, password));

    /// <summary>The value TokenStorage keeps for a token type, decoded.</summary>
    public string? StoredToken(string type) =>
        LocalStorage.TryGetValue("baserow_auth_" + type, out var v) ? System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(v)) : null;

    private sealed class GetItem : JSRuntimeInvocationHandler<string>
    {
        private readonly ConcurrentDictionary<string, string> _store;
        public GetItem(ConcurrentDictionary<string, string> store) : base(i => i.Identifier == "localStorage.getItem", false) => _store = store;

        protected override Task<string> HandleAsync(JSRuntimeInvocation invocation)
        {
            _ = base.HandleAsync(invocation);
            return Task.FromResult(_store.GetValueOrDefault((string)invocation.Arguments[0]!)!);
        }
    }

    private sealed class Write : JSRuntimeInvocationHandler
    {
        private readonly Action<ConcurrentDictionary<string, string>, IReadOnlyList<object?>> _apply;
        private readonly ConcurrentDictionary<string, string> _store;

        public Write(string identifier, Action<ConcurrentDictionary<string, string>, IReadOnlyList<object?>> apply, ConcurrentDictionary<string, string> store)
            : base(i => i.Identifier == identifier, false)
        {
            _apply = apply;
            _store = store;
            SetVoidResult();
        }

        protected override Task<IJSVoidResult> HandleAsync(JSRuntimeInvocation invocation)
        {
            _apply(_store, invocation.Arguments);
            return base.HandleAsync(invocation);
        }
    }
}
