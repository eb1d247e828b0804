/*
 * Renders the signed-in layout shell through bUnit against the shared server fixture, then checks
 * the header, the profile menu, theme switching, the settings menu, the mobile sidebar and
 * sign-out. RenderSignedInAsync signs the host in before rendering and waits until the profile
 * menu shows the stored display name, so each test starts from a shell that has finished loading.
 * Clicks run through cut.InvokeAsync so they execute on the renderer's dispatcher. Every later
 * check either waits with WaitForAssertion or follows such a wait, because the shell updates
 * asynchronously after each event.
 */
using Baserow.Net.Blazor.Components;
using Baserow.Net.Blazor.Components.Logging;
using Bunit;
using Bunit.Rendering;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Radzen;

namespace Baserow.Net.Blazor.Tests;

/// <summary>Job 17: the layout shell (BaserowLayoutWrapper) and its mobile sidebar (MobileSidebarContent).</summary>
public class LayoutTests(StandIn server) : IClassFixture<StandIn>
{
    /// <summary>The host's MainLayout: HeadOutlet (as in index.html) and the wrapper around a page.</summary>
    private static async Task<IRenderedComponent<ContainerFragment>> RenderSignedInAsync(BlazorHost host)
    {
        // Signing in before the first render means the wrapper sees an authenticated state from
        // the start rather than switching to it mid-test.
        await host.SignInAsync();
        var cut = host.Render(b =>
        {
            // Content the wrapper places in the page head renders through this outlet, inside the
            // same fragment the tests query.
            b.OpenComponent<HeadOutlet>(0);
            b.CloseComponent();
            b.OpenComponent<BaserowLayoutWrapper>(1);
            b.AddAttribute(2, nameof(BaserowLayoutWrapper.ApplicationTitle), "Test App");
            // Both slots get plain markup probes with their own classes, so tests can tell where
            // each slot ends up: nav-probe inside the mobile sidebar, page-probe still present
            // after sign-out.
            b.AddAttribute(3, nameof(BaserowLayoutWrapper.NavigationContent), (RenderFragment)(n => n.AddMarkupContent(0, "<a class=\"nav-probe\">Tables</a>")));
            b.AddAttribute(4, nameof(BaserowLayoutWrapper.ChildContent), (RenderFragment)(c => c.AddMarkupContent(0, "<p class=\"page-probe\">Page</p>")));
            b.CloseComponent();
        });
        // The profile caption is the stored display name, once the shell has loaded the user.
        cut.WaitForAssertion(() => Assert.Contains("Admin", cut.Find(".rz-profile-menu").TextContent), AuthTests.Wait);
        return cut;
    }

    /// <summary>
    /// Checks the header title, the logout link and version line in the profile menu, and the start
    /// on the dark stylesheet. One toggle must swap to the software stylesheet and store that
    /// choice, and a disposed shell must stop reacting to user changes.
    /// </summary>
    [Fact]
    public async Task SignedIn_ShowsHeaderWithProfileMenu_AndTheThemeToggleSwitchesTheTheme()
    {
        using var host = new BlazorHost(server.BaseUrl);
        var cut = await RenderSignedInAsync(host);

        Assert.Contains("Test App", cut.Find(".rz-header").TextContent);
        Assert.Contains("Logout", cut.Find(".rz-profile-menu").TextContent);
        Assert.NotNull(cut.Find(".rz-profile-menu a[href='logout']"));
        Assert.Contains("Version: ", cut.Find(".rz-profile-menu").TextContent);
        Assert.NotNull(cut.Find(".page-probe"));
        Assert.Contains("/dark-base.css", cut.Find("#radzen-theme-link").GetAttribute("href"));

        // After this click the stylesheet href must change to the software theme, and the same
        // spot must offer the opposite toggle.
        await cut.InvokeAsync(() => cut.Find("button[title='Zu hellem Theme wechseln']").Click());

        cut.WaitForAssertion(() => Assert.Contains("/software-base.css", cut.Find("#radzen-theme-link").GetAttribute("href")), AuthTests.Wait);
        Assert.NotNull(cut.Find("button[title='Zu dunklem Theme wechseln']"));
        // The stored theme is compared with the Base64 of the UTF-8 bytes of "software", so the
        // raw local-storage value is never the plain word.
        Assert.Equal(Convert.ToBase64String("software"u8.ToArray()), host.LocalStorage["baserow_auth_app_theme"]);

        // Once the shell is gone, a change of the signed-in user no longer reaches it.
        int DisplayNameReads() => host.JSInterop.Invocations["localStorage.getItem"].Count(i => (string?)i.Arguments[0] == "baserow_auth_user_display_name");
        var reads = DisplayNameReads();
        // If disposal left the shell subscribed, the claim change would trigger another read and
        // the count compared below would grow.
        await host.DisposeComponentsAsync();
        // The claim is added on the renderer's dispatcher so the change notification runs in the
        // same context a page's call would use.
        await host.Renderer.Dispatcher.InvokeAsync(() => host.Auth.AddClaimAsync("tenant", "north"));   // as a page of the app would
        // The fixed pause gives any late handler time to read the key before the counts are
        // compared.
        await Task.Delay(500);
        Assert.Equal(reads, DisplayNameReads());
    }

    /// <summary>
    /// Opens the settings menu from the sidebar and the log viewer from it, then closes the menu.
    /// Repeats from the mobile sidebar to reach user management, and finally logs out while the
    /// page content stays.
    /// </summary>
    [Fact]
    public async Task SettingsMenu_AndMobileSidebar_OpenOnce_AndSignOutLeavesOnlyThePage()
    {
        using var host = new BlazorHost(server.BaseUrl);
        var cut = await RenderSignedInAsync(host);

        // The first button under .rz-sidebar is taken as the settings button, so another button
        // placed before it would change what this clicks.
        await cut.InvokeAsync(() => cut.Find(".rz-sidebar button").Click());   // "Einstellungen"
        var menu = cut.WaitForElement(".rz-context-menu", AuthTests.Wait);
        Assert.Contains("System Logs", menu.TextContent);
        Assert.Contains("Benutzerverwaltung", menu.TextContent);
        // Single fails on zero or on several System Logs links, so a duplicated menu entry breaks
        // the test too.
        await cut.InvokeAsync(() => cut.FindAll(".rz-context-menu .rz-navigation-item-link").Single(e => e.TextContent.Contains("System Logs")).Click());
        cut.WaitForAssertion(() => Assert.Single(cut.FindComponents<LogViewer>()), AuthTests.Wait);
        // Closing goes through the service on the dispatcher, and the wait that follows makes sure
        // no menu is open before the mobile sidebar's button opens one again.
        await cut.InvokeAsync(host.Services.GetRequiredService<ContextMenuService>().Close);
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".rz-context-menu")), AuthTests.Wait);

        await cut.InvokeAsync(() => cut.Find("button.sidebar-toggle-mobile").Click());
        cut.WaitForAssertion(() => Assert.Single(cut.FindComponents<MobileSidebarContent>()), AuthTests.Wait);
        var mobile = cut.FindComponent<MobileSidebarContent>();
        Assert.NotNull(mobile.Find(".nav-probe"));
        // mobile.Find("button") takes the first button inside the mobile sidebar only, not one
        // from the desktop sidebar.
        await cut.InvokeAsync(() => mobile.Find("button").Click());   // its "Einstellungen" opens the same settings menu
        cut.WaitForElement(".rz-context-menu", AuthTests.Wait);
        await cut.InvokeAsync(() => cut.FindAll(".rz-context-menu .rz-navigation-item-link").Single(e => e.TextContent.Contains("Benutzerverwaltung")).Click());
        host.AssertNavigatedTo("http://localhost/baserow-users");

        // After logout the header must leave the markup while ChildContent still renders, so a
        // signed-out visitor keeps seeing the page.
        await cut.InvokeAsync(host.Auth.LogoutAsync);
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".rz-header")), AuthTests.Wait);
        Assert.NotNull(cut.Find(".page-probe"));
    }
}
