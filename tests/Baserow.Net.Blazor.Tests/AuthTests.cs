using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using Baserow.Net.Blazor.Components.Pages;
using Baserow.Net.Blazor.Logging;
using Baserow.Tests.Shared;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace Baserow.Net.Blazor.Tests;

/// <summary>Job 16: sign-in page, sign-out, auth state with claims, token refresh, extra claims and table ids.</summary>
public class AuthTests(StandIn server) : IClassFixture<StandIn>
{
    /// <summary>
    /// Bound for waiting on navigation and on asynchronous markup; BlazorHost.AssertNavigatedTo and
    /// ControlTests use it too.
    /// </summary>
    internal static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    [Fact]
    public async Task LoginPage_SignsIn_WithClaimsTableIdsAndStoredTokens()
    {
        using var host = new BlazorHost(server.BaseUrl);
        // Starting on the login URI lets the later check on the root URI prove that the page
        // navigated away after a successful submit.
        host.Services.GetRequiredService<NavigationManager>().NavigateTo("login");
        host.AssertNavigatedTo("http://localhost/login");
        var page = host.Render<LoginPage>();

        await page.InvokeAsync(() => page.Find("input[name=Email]").Change("admin@example.com"));
        await page.InvokeAsync(() => page.Find("input[name=Password]").Change("admin123"));
        await page.InvokeAsync(() => page.Find("form").Submit());
        host.AssertNavigatedTo("http://localhost/");

        var user = (await host.Auth.GetAuthenticationStateAsync()).User;
        Assert.Equal("admin@example.com", user.Identity!.Name);
        Assert.True(user.IsInRole("Staff") && user.IsInRole("WorkspaceAdmin"));
        // The api_token claim holds the same access token that TokenStorage wrote; StoredToken
        // decodes the base64 value kept in localStorage.
        Assert.Equal(host.StoredToken("access_token"), user.FindFirst("api_token")?.Value);
        Assert.NotNull(host.StoredToken("refresh_token"));
        // The workspace id matches the Baserow:WorkspaceId that BlazorHost configures, while the
        // projects and logs table claims come from LoginPage, which SignInAsync alone does not
        // add.
        Assert.Equal("1", user.FindFirst("baserow_workspace_id")?.Value);
        Assert.Equal(server.BaseUrl, user.FindFirst("baserow_base_url")?.Value);
        Assert.Equal("2", user.FindFirst("baserow_table_projects_id")?.Value);
        Assert.Equal(3, await host.Auth.GetTableIdAsync("Logs"));
        // No invoices table claim exists yet, so the throwing lookup fails; the same claim is
        // added further down and then resolves to 9.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Auth.GetTableIdOrThrowAsync("Invoices"));

        ClaimsPrincipal? notified = null;
        // Records the principal from the next state-change notification, so the check below sees
        // what subscribers receive after AddClaimAsync.
        host.Auth.AuthenticationStateChanged += async state => notified = (await state).User;
        Assert.True(await host.Auth.AddClaimAsync("tenant", "north"));
        Assert.Equal("north", notified?.FindFirst("tenant")?.Value);
        Assert.Equal("admin@example.com", notified?.Identity?.Name);

        // A table claim added later is kept beside those of the sign-in when the state is rebuilt.
        Assert.True(await host.Auth.AddClaimAsync("baserow_table_invoices_id", "9"));
        Assert.Equal(9, await host.Auth.GetTableIdAsync("Invoices"));
        Assert.Equal(2, await host.Auth.GetTableIdAsync("Projects"));
    }

    [Fact]
    public async Task LoginPage_RefusesEmptyEmail_WrongPassword_AndUserOutsideTheWorkspace()
    {
        using var host = new BlazorHost(server.BaseUrl);
        // Distinct texts for each failure path make the cause of each refusal recognizable in the
        // markup.
        var page = host.Render<LoginPage>(p => p
            .Add(x => x.EmailRequiredText, "E-mail needed")
            .Add(x => x.LoginFailedMessage, "Wrong credentials")
            .Add(x => x.GenericErrorMessage, "Not allowed"));
        var logs = host.Services.GetRequiredService<LoggingCoordinator>();
        // Baseline of browser log entries, compared after the submit with an empty email.
        var logCount = (await logs.GetBrowserLogsAsync()).Count;

        await page.InvokeAsync(() => page.Find("input[name=Password]").Change("admin123"));
        await page.InvokeAsync(() => page.Find("form").Submit());
        Assert.Contains("E-mail needed", page.Markup);
        Assert.Equal(logCount, (await logs.GetBrowserLogsAsync()).Count);   // no sign-in attempt was started

        await page.InvokeAsync(() => page.Find("input[name=Email]").Change("admin@example.com"));
        await page.InvokeAsync(() => page.Find("input[name=Password]").Change("wrong-password"));
        await page.InvokeAsync(() => page.Find("form").Submit());
        page.WaitForAssertion(() => Assert.Contains("Wrong credentials", page.Markup), Wait);
        Assert.Null(host.StoredToken("access_token"));

        // A user outside the configured workspace gets the generic message, not the
        // wrong-credentials one, and no token remains stored.
        await page.InvokeAsync(() => page.Find("input[name=Email]").Change("outsider@example.com"));
        await page.InvokeAsync(() => page.Find("input[name=Password]").Change("outsider123"));
        await page.InvokeAsync(() => page.Find("form").Submit());
        page.WaitForAssertion(() => Assert.Contains("Not allowed", page.Markup), Wait);
        Assert.Null(host.StoredToken("access_token"));
        Assert.False((await host.Auth.GetAuthenticationStateAsync()).User.Identity?.IsAuthenticated);
    }

    [Fact]
    public async Task LogoutPage_SignsOut_AndClearsTheTokens()
    {
        using var host = new BlazorHost(server.BaseUrl);
        await host.SignInAsync();
        Assert.NotNull(host.StoredToken("access_token"));
        host.Services.GetRequiredService<NavigationManager>().NavigateTo("logout");
        host.AssertNavigatedTo("http://localhost/logout");

        host.Render<LogoutPage>();

        host.AssertNavigatedTo("http://localhost/");
        // Checking the whole baserow_auth_ prefix covers both the access and the refresh token.
        Assert.DoesNotContain(host.LocalStorage.Keys, k => k.StartsWith("baserow_auth_"));
        Assert.False((await host.Auth.GetAuthenticationStateAsync()).User.Identity?.IsAuthenticated);
    }

    [Fact]
    public async Task LostWorkspace_GivesTheAnonymousState_AndSignsOut()
    {
        using var http = new HttpClient { BaseAddress = new Uri(server.BaseUrl) };
        // Signs in over plain HTTP with the JWT scheme to create a workspace; the host is then
        // configured to use that workspace.
        http.DefaultRequestHeaders.Authorization = new("JWT", await server.SignInAsync("admin@example.com", "admin123"));
        var workspace = await (await http.PostAsJsonAsync("/api/workspaces/", new { name = "Short-lived" })).Content.ReadFromJsonAsync<JsonElement>();
        var id = workspace.GetProperty("id").GetInt32();
        // Overrides the default workspace id 1, so the host's session depends on the workspace
        // that is deleted below.
        using var host = new BlazorHost(server.BaseUrl, new Dictionary<string, string?> { ["Baserow:WorkspaceId"] = id.ToString() });
        await host.SignInAsync();

        (await http.DeleteAsync($"/api/workspaces/{id}/")).EnsureSuccessStatusCode();

        // Once the workspace is gone, the next state query yields the anonymous user and the
        // stored access token is cleared.
        Assert.False((await host.Auth.GetAuthenticationStateAsync()).User.Identity?.IsAuthenticated);
        Assert.Null(host.StoredToken("access_token"));
    }

    [Fact]
    public async Task ExpiredAccessToken_IsRefreshed()
    {
        using var shortLived = new StandInServer(accessTokenLifetimeSeconds: 2);
        using var host = new BlazorHost(shortLived.BaseUrl);
        await host.SignInAsync();
        var first = host.StoredToken("access_token");

        await Task.Delay(2500);   // the stand-in no longer takes the first access token
        var user = (await host.Auth.GetAuthenticationStateAsync()).User;

        Assert.True(user.Identity?.IsAuthenticated);
        var second = host.StoredToken("access_token");
        // A different stored token shows that the provider refreshed instead of reusing the
        // expired one, and the claim follows the new token.
        Assert.NotEqual(first, second);
        Assert.Equal(second, user.FindFirst("api_token")?.Value);
    }
}
