/*
 * Signs the user out when /logout is visited. The page casts the injected provider to
 * BaserowAuthenticationStateProvider, awaits its LogoutAsync, and then force-loads the base URI,
 * so the browser fully reloads the app instead of using client-side navigation.
 */
using Baserow.Net.Blazor.Auth;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;

namespace Baserow.Net.Blazor.Components.Pages;

[Route("/logout")]
public class LogoutPage : ComponentBase
{
    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Inject]
    private AuthenticationStateProvider AuthProvider { get; set; } = null!;

    protected override async Task OnInitializedAsync()
    {
        // Logout ausführen
        var authProvider = (BaserowAuthenticationStateProvider)AuthProvider;
        await authProvider.LogoutAsync();
        
        // Weiterleitung zur Startseite
        Navigation.NavigateTo(Navigation.BaseUri, true);
    }
}
