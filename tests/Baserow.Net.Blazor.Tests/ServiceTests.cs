/*
 * Tests AppThemeService, VersionService and ITokenStorage on hosts whose base URL is never
 * contacted. The theme test copies one host's local storage into a second host so the stored
 * choice survives a simulated reload. The token test shows that values are prefixed and encoded in
 * local storage and that clearing spares non-auth keys.
 */
using Baserow.Net.Blazor.Services;
using Baserow.Net.Blazor.Services.Version;
using Baserow.Net.Blazor.Services.Version.Interface;
using Baserow.Net.Blazor.Storage.Interface;
using Microsoft.Extensions.DependencyInjection;

namespace Baserow.Net.Blazor.Tests;

/// <summary>Job 22: AppThemeService, VersionService and the token storage.</summary>
public class ServiceTests
{
    // No call here reaches the server; the host only needs a base URL.
    private static BlazorHost NewHost() => new("http://127.0.0.1:9");

    /// <summary>
    /// A fresh host starts on dark, and one toggle switches to software and raises OnThemeChanged
    /// once. A reloaded host must start from the stored software theme and toggle back to dark.
    /// </summary>
    [Fact]
    public async Task ThemeService_TogglesBetweenDarkAndSoftware_AndKeepsTheChoice()
    {
        using var host = NewHost();
        var theme = host.Services.GetRequiredService<AppThemeService>();
        var changes = 0;
        theme.OnThemeChanged += () => changes++;

        await theme.InitializeAsync();
        Assert.Equal("dark", theme.CurrentTheme);
        Assert.True(theme.IsDarkTheme());

        await theme.ToggleThemeAsync();
        Assert.Equal("software", theme.CurrentTheme);
        Assert.False(theme.IsDarkTheme());
        // Exactly one event must fire: none from InitializeAsync and one from the toggle.
        Assert.Equal(1, changes);

        using var reloaded = NewHost();   // the same browser after a reload
        // Copying the storage entries is all the reloaded host carries over from the first one.
        foreach (var (key, value) in host.LocalStorage) reloaded.LocalStorage[key] = value;
        var again = reloaded.Services.GetRequiredService<AppThemeService>();
        await again.InitializeAsync();
        Assert.Equal("software", again.CurrentTheme);
        await again.ToggleThemeAsync();
        Assert.Equal("dark", again.CurrentTheme);
    }

    [Fact]
    public void VersionService_ReadsTheVersionOfTheAppAssembly()
    {
        using var host = NewHost();
        var service = (VersionService)host.Services.GetRequiredService<IVersionService>();
        // Reading from the test assembly makes its version attributes supply the expected values
        // below.
        service.SetVersionAssembly(typeof(ServiceTests).Assembly);   // the test host is not the app

        var info = service.GetVersionInfo();
        Assert.Equal("1.2.3.0", info.Version);
        // From "1.2.3-beta+abcdef1234567890" the test expects three results: the semantic version
        // cut at the "+" ("1.2.3-beta"), the commit id as the first eight characters after it
        // ("abcdef12"), and a prerelease flag because of the "-beta" part.
        Assert.Equal("1.2.3-beta+abcdef1234567890", info.InformationalVersion);
        Assert.Equal("1.2.3-beta", info.SemanticVersion);
        Assert.Equal("abcdef12", info.CommitId);
        Assert.True(info.IsPrerelease);
    }

    [Fact]
    public async Task TokenStorage_RoundTripsThroughLocalStorage_AndClearsOnlyTheAuthTokens()
    {
        using var host = NewHost();
        var storage = host.Services.GetRequiredService<ITokenStorage>();

        await storage.SetTokenAsync("access_token", "abc.def");
        await storage.SetTokenAsync("refresh_token", "r-1");
        await storage.SetTokenAsync("app_theme", "software");
        Assert.Equal("abc.def", await storage.GetTokenAsync("access_token"));
        Assert.True(host.LocalStorage.ContainsKey("baserow_auth_access_token"));
        // The key is stored with a baserow_auth_ prefix, and the stored value must differ from the
        // token given.
        Assert.NotEqual("abc.def", host.LocalStorage["baserow_auth_access_token"]);   // not kept as plain text

        await storage.RemoveTokenAsync("refresh_token");
        Assert.Null(await storage.GetTokenAsync("refresh_token"));

        // ClearAllTokensAsync must remove the auth tokens but leave app_theme in place, while a
        // key never written reads as null.
        await storage.ClearAllTokensAsync();
        Assert.Null(await storage.GetTokenAsync("access_token"));
        Assert.Equal("software", await storage.GetTokenAsync("app_theme"));
        Assert.Null(await storage.GetTokenAsync("never_set"));
    }
}
