using System;
using System.Threading.Tasks;
using Baserow.Net.Blazor.Storage.Interface;
using Microsoft.AspNetCore.Components;

namespace Baserow.Net.Blazor.Services;

/// <summary>
/// Service for managing application themes and persisting them in local storage.
/// </summary>
public class AppThemeService
{
    private readonly ITokenStorage _tokenStorage;
    private readonly NavigationManager _navigationManager;
    /// <summary>
    /// Stored through ITokenStorage, so the theme lives under the token key prefix and is
    /// Base64-encoded.
    /// </summary>
    private const string ThemeStorageKey = "app_theme";
    private const string DefaultTheme = "dark"; // Dark ist der Standard

    /// <summary>
    /// Gets or sets the current theme of the application.
    /// </summary>
    public string CurrentTheme { get; private set; } = DefaultTheme;

    /// <summary>
    /// Event that gets triggered when the theme changes.
    /// </summary>
    public event Action? OnThemeChanged;

    /// <summary>
    /// Initializes a new instance of the AppThemeService.
    /// </summary>
    /// <param name="tokenStorage">Token storage service for persistence.</param>
    /// <param name="navigationManager">Navigation manager (not used for CSS class approach).</param>
    public AppThemeService(ITokenStorage tokenStorage, NavigationManager navigationManager)
    {
        _tokenStorage = tokenStorage;
        _navigationManager = navigationManager;
    }

    /// <summary>
    /// Initializes the theme service by loading the saved theme.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Any non-empty stored value is accepted as the theme without checking it against known
        // names.
        var savedTheme = await _tokenStorage.GetTokenAsync(ThemeStorageKey);
        
        if (!string.IsNullOrEmpty(savedTheme))
        {
            CurrentTheme = savedTheme;
        }
        else
        {
            // Default theme is already set in the property
            CurrentTheme = DefaultTheme;
        }
    }

    /// <summary>
    /// Changes the current theme and saves it to storage.
    /// </summary>
    /// <param name="theme">The new theme to set.</param>
    public async Task SetThemeAsync(string theme)
    {
        if (string.IsNullOrWhiteSpace(theme))
        {
            // Blank or whitespace input is ignored: no state change, no save, no event.
            return;
        }

        // CurrentTheme changes before the save; if the save fails the in-memory theme still
        // changes.
        CurrentTheme = theme;

        // Save to storage
        await _tokenStorage.SetTokenAsync(ThemeStorageKey, theme);

        // Notify subscribers that the theme has changed
        OnThemeChanged?.Invoke();
    }

    /// <summary>
    /// Toggles between the available themes.
    /// </summary>
    public async Task ToggleThemeAsync()
    {
        // Any theme other than "dark" toggles to "dark"; only "dark" toggles to "software".
        var newTheme = CurrentTheme == DefaultTheme ? "software" : DefaultTheme;
        await SetThemeAsync(newTheme);
    }

    /// <summary>
    /// Checks if the current theme is the dark theme.
    /// </summary>
    public bool IsDarkTheme() => CurrentTheme == DefaultTheme;
}
