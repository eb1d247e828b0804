using Baserow.Net.Blazor.Auth;
using Baserow.Net.Blazor.Storage.Interface;
using Baserow.Net.Blazor.Storage;
using Baserow.Net.Models;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;

namespace Baserow.Net.Blazor.Extensions;

/// <summary>
/// Erweiterungsmethoden für die Registrierung von Baserow-Authentifizierungsdiensten in IServiceCollection.
/// </summary>
public static class BaserowAuthenticationExtensions
{
    /// <summary>
    /// Registriert die für die Baserow-Authentifizierung erforderlichen Dienste in der IServiceCollection.
    /// </summary>
    /// <param name="services">Die Service-Collection, in der die Dienste registriert werden.</param>
    /// <param name="configureOptions">Eine Aktion zur Konfiguration der Optionen.</param>
    /// <returns>Die konfigurierte Service-Collection.</returns>
    public static IServiceCollection AddBaserowAuthentication(
        this IServiceCollection services,
        Action<BaserowOptions> configureOptions)
    {
        // Optionen registrieren
        services.Configure(configureOptions);

        // Token-Speicher registrieren
        services.AddScoped<ITokenStorage, TokenStorage>();
        
        // AuthenticationStateProvider als Konkrete Klasse registrieren
        services.AddScoped<BaserowAuthenticationStateProvider>();
        
        // BaserowAuthenticationStateProvider als AuthenticationStateProvider registrieren
        services.AddScoped<AuthenticationStateProvider>(sp => 
            sp.GetRequiredService<BaserowAuthenticationStateProvider>());

        // The concrete provider is registered first and the AuthenticationStateProvider factory
        // resolves that same entry, so both types share one instance per scope and a state change
        // raised on one is seen by consumers of the other.
        return services;
    }
}
