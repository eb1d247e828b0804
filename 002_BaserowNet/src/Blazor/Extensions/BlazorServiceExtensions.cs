using Baserow.Net.Blazor.Extensions;
using Baserow.Net.Blazor.Logging;
using Baserow.Net.Blazor.NavigationHelper;
using Baserow.Net.Blazor.NavigationHelper.Interface;
using Baserow.Net.Blazor.Services;
using Baserow.Net.Blazor.Services.Version;
using Baserow.Net.Blazor.Services.Version.Interface;
using Baserow.Net.Models;
using Baserow.Net.Services;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;

namespace Baserow.Net.Blazor.Extensions;

/// <summary>
/// Erweiterungsmethoden für die Registrierung von Blazor-spezifischen Baserow-Diensten
/// </summary>
public static class BlazorServiceExtensions
{
    /// <summary>
    /// Registriert alle Baserow-spezifischen Dienste für Blazor WebAssembly mit Authentifizierung
    /// </summary>
    /// <param name="services">Die Service-Collection</param>
    /// <param name="baseUrl">Die Basis-URL der Baserow-API</param>
    /// <returns>Die Service-Collection für Method-Chaining</returns>
    public static IServiceCollection AddBaserowBlazor(this IServiceCollection services, string baseUrl)
    {
        // Rejects null, empty and whitespace-only input before anything is registered, so a bad
        // base URL fails at startup rather than on the first API call.
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new ArgumentException("Base URL cannot be null or empty", nameof(baseUrl));

        // Registriere Baserow-Basis-Authentifizierungsdienste mit den übergebenen Optionen
        // WICHTIG: Diese müssen zuerst registriert werden, da die Blazor-Dienste davon abhängen
        services.AddBaserowAuthentication(options =>
        {
            // The lambda runs only when the options are first resolved, so the URL is read late; a
            // later Configure call on BaserowOptions can still override it.
            options.BaseUrl = baseUrl;
        });

        // Registriere die Standard-Blazor-Dienste
        return services.AddBaserowBlazor();
    }
    
    /// <summary>
    /// Registriert alle Baserow-spezifischen Dienste für Blazor WebAssembly
    /// </summary>
    /// <param name="services">Die Service-Collection</param>
    /// <returns>Die Service-Collection für Method-Chaining</returns>
    public static IServiceCollection AddBaserowBlazor(this IServiceCollection services)
    {
        // Registriere AdminBaserowService
        services.AddScoped<AdminBaserowService>();
        
        // Navigation-Dienste
        services.AddScoped<IBaserowNavigationHelper, BaserowNavigationHelper>();

        // Logging-Dienste
        services.AddScoped<BrowserCacheLogService>();
        // Scoped like BrowserCacheLogService, so each scope gets its own log service and browser
        // cache logger pair.
        services.AddScoped<BaserowLogService>();
        // Comes last because it sits on top of the log services; all three share the same scoped
        // lifetime, so none captures a shorter-lived dependency.
        services.AddScoped<LoggingCoordinator>();

        // Tabellen-Routing
        services.AddScoped<ITableRoutingService, TableRoutingService>();

        // Theme und Version
        services.AddScoped<AppThemeService>();
        // Every registration here is scoped, so each circuit or browser session gets its own
        // instance; this overload adds no options, so BaserowOptions must be configured elsewhere,
        // as the baseUrl overload does.
        services.AddScoped<IVersionService, VersionService>();
        return services;
    }
    
    /// <summary>
    /// Registriert den AdminBaserowService
    /// </summary>
    /// <param name="services">Die Service-Collection</param>
    /// <returns>Die Service-Collection für Method-Chaining</returns>
    public static IServiceCollection AddAdminBaserowService(this IServiceCollection services)
    {
        // Also registered by AddBaserowBlazor; calling both adds a second descriptor, and the last
        // one added is the one that gets resolved.
        services.AddScoped<AdminBaserowService>();
        
        return services;
    }
    
    /// <summary>
    /// Registriert den BaserowNavigationHelper
    /// </summary>
    /// <param name="services">Die Service-Collection</param>
    /// <returns>Die Service-Collection für Method-Chaining</returns>
    public static IServiceCollection AddNavigationServices(this IServiceCollection services)
    {
        // Same duplicate-registration rule as AddAdminBaserowService: combining this with
        // AddBaserowBlazor leaves two descriptors for the interface.
        services.AddScoped<IBaserowNavigationHelper, BaserowNavigationHelper>();
        return services;
    }
    
    /// <summary>
    /// Registriert die BaserowLogService und LoggingCoordinator Dienste
    /// </summary>
    /// <param name="services">Die Service-Collection</param>
    /// <returns>Die Service-Collection für Method-Chaining</returns>
    public static IServiceCollection AddBaserowLogging(this IServiceCollection services)
    {
        // Browser-Cache-Logger first (needed by BaserowLogService)
        services.AddScoped<BrowserCacheLogService>();
        
        // BaserowLogService (depends on BrowserCacheLogService)
        services.AddScoped<BaserowLogService>();
        
        // Schließlich den LoggingCoordinator mit Zugriff auf AuthenticationStateProvider
        services.AddScoped<LoggingCoordinator>();
        
        // Registration order does not affect resolution; the container builds dependencies on
        // demand regardless of the order in which they were added.
        return services;
    }

    /// <summary>
    /// Registriert den TableRoutingService für Tabellen-Navigation
    /// </summary>
    /// <param name="services">Die Service-Collection</param>
    /// <returns>Die Service-Collection für Method-Chaining</returns>
    public static IServiceCollection AddTableRoutingService(this IServiceCollection services)
    {
        // Repeats the registration made in AddBaserowBlazor; use one or the other to avoid
        // duplicate descriptors.
        services.AddScoped<ITableRoutingService, TableRoutingService>();
        return services;
    }
    
    /// <summary>
    /// Registriert den AppThemeService
    /// </summary>
    /// <param name="services">Die Service-Collection</param>
    /// <returns>Die Service-Collection für Method-Chaining</returns>
    public static IServiceCollection AddThemeService(this IServiceCollection services)
    {
        // Scoped, so theme state lives per user scope and is not shared across sessions.
        services.AddScoped<AppThemeService>();
        return services;
    }

    /// <summary>
    /// Registriert den VersionsService
    /// </summary>
    /// <param name="services">Die Service-Collection</param>
    /// <returns>Die Service-Collection für Method-Chaining</returns>
    public static IServiceCollection AddVersionService(this IServiceCollection services)
    {
        // Repeats the IVersionService registration in AddBaserowBlazor; the last descriptor added
        // wins on resolution.
        services.AddScoped<IVersionService, VersionService>();
        return services;
    }
}
