using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;
using System.Security.Claims;
using Baserow.Net.Blazor.Components.Logging;
using Baserow.Net.Blazor.Services;
using Baserow.Net.Blazor.Storage.Interface;

namespace Baserow.Net.Blazor.Components;

/// <summary>
/// BaserowLayoutWrapper Component - Standardisiertes geteiltes Layout für alle Baserow-Projekte.
/// 
/// Features:
/// - Radzen Theme Integration mit Umschaltung zwischen hellem und dunklem Theme
/// - Theme-Verwaltung über AppThemeService
/// - Theme-Wechsel per ToggleTheme-Button im Header
/// - Optionale benutzerdefinierte CSS-Dateien (CustomCssPath, CustomDarkCssPath nur im dunklen Theme)
/// - Standard Header mit ApplicationTitle, ThemeToggle und ProfileMenu
/// - Optionaler Logo-Support (LogoPath Parameter)
/// - Standard Sidebar mit SidebarToggle und Einstellungen-Button
/// - Profile Menu mit App-Installation, Logout und Versionsanzeige
/// - Navigation-Content wird vom aufrufenden Projekt bereitgestellt
/// - Mobile Sidebar Support mit Side Dialog
/// - Authentifizierungsprüfung (AuthorizeView)
/// 
/// Standard-Layout Struktur:
/// 
/// Desktop (ab 1025px):
/// ┌─────────────────────────────────────────────────┐
/// │ Header (Logo | Title | Theme | Profile)        │
/// ├──────────┬──────────────────────────────────────┤
/// │          │                                      │
/// │ Sidebar  │  Main Content                        │
/// │          │                                      │
/// │          │                                      │
/// └──────────┴──────────────────────────────────────┘
///
/// Mobile (bis 1024px):
/// ┌─────────────────────────────────────────────────┐
/// │ Header (Menu Toggle | Logo | Title | Profile)   │
/// ├─────────────────────────────────────────────────┤
/// │                                                 │
/// │ Main Content                                    │
/// │                                                 │
/// │                                                 │
/// └─────────────────────────────────────────────────┘
///
/// Verwendung:
/// <code>
/// <BaserowLayoutWrapper
///     ApplicationTitle="Meine Baserow-App"
///     LogoPath="logo.svg"
///     CustomCssPath="/css/styles.css">
///     <NavigationContent>
///         <RadzenPanelMenu>
///             <RadzenPanelMenuItem Text="Dashboard" Icon="dashboard" Path="/dashboard" />
///             <RadzenPanelMenuItem Text="Daten" Icon="table_chart" Path="/data" />
///         </RadzenPanelMenu>
///     </NavigationContent>
///     <!-- Jede Seite verwaltet ihre eigene spezifische Navigation -->
///     <!-- Standard-Navigation wird NICHT automatisch hinzugefügt -->
///     
///     <ChildContent>
///         <MainContent />
///     </ChildContent>
/// </BaserowLayoutWrapper>
/// </code>
/// 
/// Standard Navigation-Template für Baserow-Projekte (in jeder Seite anpassen):
/// <code>
/// <RadzenPanelMenu>
///     <!-- Dashboard - in jeder Seite verfügbar um zum Dashboard zurückzukehren -->
///     <RadzenPanelMenuItem Text="Dashboard" Icon="dashboard" Path="/dashboard" />
///     
///     <!-- Seitenspezifische Menüpunkte - individuell pro Seite anpassen -->
///     <RadzenPanelMenuItem Text="Section 1" Icon="view_module">
///         <ChildContent>
///             <RadzenPanelMenuItem Text="Item 1" Icon="table_chart" Path="/section1/item1" />
///             <RadzenPanelMenuItem Text="Item 2" Icon="view_list" Path="/section1/item2" />
///         </ChildContent>
///     </RadzenPanelMenuItem>
/// </RadzenPanelMenu>
/// </code>
/// 
/// Parameter:
/// - Theme: Radzen Theme-Name (default: "software", wird nicht ausgewertet)
/// - ApplicationTitle: Titel der Anwendung im Header
/// - LogoPath: Pfad zum Logo (optional, z.B. "logo.svg")
/// - CustomCssPath: Pfad zu benutzerdefinierten CSS-Dateien
/// - CustomDarkCssPath: Pfad zu CSS-Dateien, die nur im dunklen Theme geladen werden
/// - CanInstallPwa / OnInstallPwa: Steuerung des Menüpunkts "App installieren"
/// 
/// RenderFragments:
/// - NavigationContent: Menüeinträge für die Sidebar
/// - ChildContent: Hauptinhalt der Seite (@Body Tag)
/// 
/// Authentifizierung:
/// - Authentifizierte Benutzer sehen das vollständige Layout
/// - Nicht authentifizierte Benutzer sehen nur den ChildContent ohne Header und Sidebar
/// - Benutzer mit Rolle "WorkspaceAdmin" oder Claim "is_workspace_admin" erhalten den Menüpunkt Benutzerverwaltung
/// 
/// Theme-Management:
/// - Das Theme wird über AppThemeService verwaltet
/// - Theme-Wechsel per ToggleTheme-Button zwischen hellem und dunklem Theme
/// - Initialisierung über AppThemeService.InitializeAsync()
/// 
/// Automatische Features:
/// - Header mit Application Title, ThemeToggle-Button und ProfileMenu (App installieren, Logout, Version)
/// - Optionales Logo (LogoPath)
/// - Sidebar mit SidebarToggle
/// - NavigationContent für projektspezifische Menüeinträge
/// - Einstellungen-Menü mit System Logs und Benutzerverwaltung
/// - Mobile Responsive: Sidebar als Side Dialog
/// 
/// Technische Details:
/// - Verwendet Radzen Layout-Komponente mit Header, Sidebar und Body
/// - RadzenHeader mit Padding 0.5rem, RadzenStack horizontal
/// - RadzenSidebarToggle für Sidebar-Ein-/Ausblenden
/// - RadzenImage für optionales Logo
/// - RadzenButton für ThemeToggle-Button
/// - RadzenProfileMenu mit Installations-, Logout- und Versions-Einträgen
/// - RadzenSidebar mit Responsive=true
/// - RadzenBody für Hauptinhalt
/// - RadzenContentContainer mit Name="main"
/// - RadzenComponents (Dialog-, Notification- und ContextMenu-Host) einmal im Layout
/// - Subscribe auf OnThemeChanged Event für automatisches Theme-Re-Render
/// </summary>
public class BaserowLayoutWrapper : ComponentBase, IDisposable
{
    // ========================================================================
    // INJECTED PROPERTIES
    // ========================================================================

    [Inject]
    private AppThemeService AppThemeService { get; set; } = default!;

    /// <summary>
    /// Read for "user_display_name", which takes precedence over claims in the profile caption.
    /// </summary>
    [Inject]
    private ITokenStorage TokenStorage { get; set; } = default!;

    /// <summary>
    /// Injected DialogService for opening dialogs and modals.
    /// </summary>
    [Inject]
    private DialogService DialogService { get; set; } = default!;

    /// <summary>
    /// Injected NavigationManager for navigation operations.
    /// </summary>
    [Inject]
    private NavigationManager NavigationManager { get; set; } = default!;

    /// <summary>
    /// Injected VersionService for getting application version information.
    /// </summary>
    [Inject]
    private Baserow.Net.Blazor.Services.Version.Interface.IVersionService VersionService { get; set; } = default!;

    /// <summary>
    /// Queried on init and again on every AuthenticationStateChanged.
    /// </summary>
    [Inject]
    private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = default!;

    /// <summary>
    /// Injected ContextMenuService for context menu operations.
    /// </summary>
    [Inject]
    private ContextMenuService ContextMenuService { get; set; } = default!;

    /// <summary>
    /// RadzenTheme reads its Theme parameter only once; later themes are applied through this.
    /// </summary>
    [Inject]
    private ThemeService ThemeService { get; set; } = default!;

    // ========================================================================
    // PARAMETERS
    // ========================================================================

    /// <summary>
    /// Radzen Theme Name (default: "software").
    /// Das aktive Theme wird vom AppThemeService geliefert.
    /// </summary>
    [Parameter]
    public string Theme { get; set; } = "software";

    /// <summary>
    /// Titel der Anwendung im Header
    /// </summary>
    [Parameter]
    public string ApplicationTitle { get; set; } = "Application";

    /// <summary>
    /// Pfad zu benutzerdefinierten CSS-Dateien (z.B. "/css/app.css")
    /// </summary>
    [Parameter]
    public string? CustomCssPath { get; set; }
    
    /// <summary>
    /// Added as a second stylesheet only while AppThemeService reports a dark theme, after
    /// CustomCssPath so its rules win on equal specificity.
    /// </summary>
    [Parameter]
    public string? CustomDarkCssPath { get; set; }

    /// <summary>
    /// Pfad zum Logo (optional, z.B. "logo.svg" wird zu wwwroot/logo.svg)
    /// </summary>
    [Parameter]
    public string? LogoPath { get; set; }
    
    /// <summary>
    /// Navigation Menüeinträge für die Sidebar
    /// </summary>
    [Parameter]
    public RenderFragment? NavigationContent { get; set; }

    /// <summary>
    /// Hauptinhalt der Seite (@Body)
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    // ========================================================================
    // PRIVATE FIELDS
    // ========================================================================

    /// <summary>
    /// Version information for the current application.
    /// </summary>
    private Baserow.Net.Blazor.Services.Version.Model.VersionInfo VersionInfo = new Baserow.Net.Blazor.Services.Version.Model.VersionInfo();

    /// <summary>
    /// Benutzer-Anzeigename aus TokenStorage oder Claims
    /// </summary>
    private string userDisplayName = string.Empty;
    /// <summary>
    /// Only the desktop toggle and the sidebar's ExpandedChanged write this.
    /// </summary>
    private bool sidebarExpanded;
    /// <summary>
    /// Holds "software" only until InitializeAsync completes in OnInitializedAsync.
    /// </summary>
    private string currentTheme = "software";
    /// <summary>
    /// Null until LoadUserIfExists runs in OnInitializedAsync.
    /// </summary>
    private System.Security.Claims.ClaimsPrincipal user;
    /// <summary>
    /// Recomputed whenever the authentication state changes.
    /// </summary>
    private bool isAdmin;
    private AuthenticationStateChangedHandler? authenticationStateChanged;

    /// <summary>
    /// Responsive Styles für Header, Sidebar und Side Dialog
    /// </summary>
    private const string LayoutStyles = """
        <style>
            /* Generelle Mobile-Optimierung */
            *, *::before, *::after {
                box-sizing: border-box;
            }

            html, body {
                max-width: 100vw;
                overflow-x: hidden;
            }

            /* Touch-optimierte Buttons für alle mobilen Geräte */
            @media (max-width: 1024px) {
                .rz-button {
                    min-height: 44px; /* Apple's empfohlene Mindestgröße für Touch-Targets */
                    min-width: 44px;
                }
            }

            /* Tablet & Mobile (max 1024px) - iPad Pro, Surface Pro, etc. */
            @media (max-width: 1024px) {
                .rz-header {
                    padding: 0.5rem !important;
                }

                .rz-header .rz-text {
                    font-size: 0.9rem !important;
                }

                .rz-body {
                    padding: 0 !important;
                    width: 100% !important;
                    margin-left: 0 !important;
                }

                .rz-content-container {
                    padding: 0.25rem !important;
                }

                /* Sidebar im Mobile Mode ausblenden */
                .rz-sidebar {
                    display: none !important;
                }

                /* Desktop Toggle ausblenden, Mobile Toggle anzeigen */
                .sidebar-toggle-desktop {
                    display: none !important;
                }

                .sidebar-toggle-mobile {
                    display: block !important;
                }
            }

            /* Desktop Mode */
            @media (min-width: 1025px) {
                /* Mobile Toggle ausblenden, Desktop Toggle anzeigen */
                .sidebar-toggle-desktop {
                    display: block !important;
                }

                .sidebar-toggle-mobile {
                    display: none !important;
                }
            }

            /* Smartphone Portrait (max 480px) - Extra kleine Bildschirme */
            @media (max-width: 480px) {
                .rz-header {
                    padding: 0.375rem !important;
                }

                .rz-header .rz-text {
                    font-size: 0.85rem !important;
                    max-width: 150px; /* Verhindert zu lange Titel */
                }

                .rz-header .rz-image {
                    width: 1.5rem !important;
                    height: 1.5rem !important;
                }

                /* Kompaktere Profile-Menu */
                .rz-profile-menu {
                    padding: 0.25rem !important;
                }

                /* Kleinere Icons auf sehr kleinen Bildschirmen */
                .rz-icon {
                    font-size: 1.25rem !important;
                }

                .rz-content-container {
                    padding: 0 !important;
                }
            }

            /* Side Dialog als Sidebar stylen */
            .rz-side-dialog {
                background-color: var(--rz-sidebar-background-color) !important;
                max-width: 80vw !important; /* Verhindert zu breite Sidebars auf kleinen Bildschirmen */
            }

            .rz-side-dialog .rz-dialog-content {
                background-color: transparent !important;
                padding: 0 !important;
            }

            /* NavMenu Styling im Side Dialog beibehalten */
            .rz-side-dialog .panel-menu,
            .rz-side-dialog .navigation-menu {
                background-color: inherit;
            }

            /* Optimierung für Landscape-Modus auf Smartphones */
            @media (max-height: 500px) and (orientation: landscape) {
                .rz-header {
                    padding: 0.25rem !important;
                }

                .rz-header .rz-text {
                    font-size: 0.8rem !important;
                }

                .rz-sidebar-toggle,
                .rz-profile-menu {
                    scale: 0.9;
                }
            }

            /* Verhindert Zoom bei Input-Focus auf iOS */
            @media (max-width: 768px) {
                input, select, textarea {
                    font-size: 16px !important;
                }
            }

            /* Smooth Transitions für bessere UX */
            .rz-sidebar,
            .rz-body,
            .rz-header {
                transition: all 0.3s ease-in-out;
            }
        </style>
        """;

    // ========================================================================
    // RENDERING
    // ========================================================================

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // HeadContent only takes effect if the app renders a HeadOutlet.
        builder.OpenComponent<HeadContent>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(head =>
        {
            // Disabling zoom pairs with the 16px input rule in LayoutStyles, which keeps iOS from
            // zooming on focus.
            head.AddMarkupContent(2, "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0, maximum-scale=1.0, user-scalable=no\">");

            head.OpenComponent<RadzenTheme>(3);
            head.AddAttribute(4, "Theme", currentTheme);
            head.CloseComponent();

            // Placed after RadzenTheme so its rules can override the theme's. The dark-only file
            // comes after it, and LayoutStyles comes last.
            if (!string.IsNullOrEmpty(CustomCssPath))
            {
                head.OpenElement(5, "link");
                head.AddAttribute(6, "rel", "stylesheet");
                head.AddAttribute(7, "href", CustomCssPath);
                head.CloseElement();
            }

            // Re-evaluated on every render. After a theme change, OnThemeChanged calls
            // StateHasChanged, which adds or removes this link.
            if (!string.IsNullOrEmpty(CustomDarkCssPath) && AppThemeService.IsDarkTheme())
            {
                head.OpenElement(8, "link");
                head.AddAttribute(9, "rel", "stylesheet");
                head.AddAttribute(10, "href", CustomDarkCssPath);
                head.CloseElement();
            }

            // Inserted as raw markup, so the style block's media queries apply to the whole page,
            // not just this component.
            head.AddMarkupContent(11, LayoutStyles);
        }));
        builder.CloseComponent();

        // Rendered outside AuthorizeView, so the Radzen hosts it brings, including the context
        // menu that ShowSettingsMenu opens, exist in both the signed-in and signed-out trees.
        builder.OpenComponent<RadzenComponents>(13);
        builder.CloseComponent();

        builder.OpenComponent<AuthorizeView>(15);
        // Both branches are built with hand-picked sequence numbers. Keep them fixed literals so
        // Blazor's diff can match frames between renders. The Authorized fragment ignores the
        // AuthenticationState and reads the fields loaded in OnInitializedAsync instead.
        builder.AddAttribute(16, "Authorized", (RenderFragment<AuthenticationState>)(context => RenderAuthorizedLayout));
        // Signed-out users get only ChildContent, with no header, sidebar or settings menu, but
        // still inside HeadContent and RadzenComponents.
        builder.AddAttribute(130, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => content =>
        {
            content.AddContent(131, ChildContent);
        }));
        builder.CloseComponent();
    }

    private void RenderAuthorizedLayout(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenLayout>(17);
        builder.AddAttribute(18, "ChildContent", (RenderFragment)(layout =>
        {
            RenderHeader(layout);
            RenderSidebar(layout);
            RenderBody(layout);
        }));
        builder.CloseComponent();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenHeader>(19);
        builder.AddAttribute(20, "Style", "padding: 0.5rem;");
        builder.AddAttribute(21, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<RadzenStack>(22);
            header.AddAttribute(23, "Orientation", Orientation.Horizontal);
            header.AddAttribute(24, "AlignItems", AlignItems.Center);
            header.AddAttribute(25, "Gap", "0.5rem");
            header.AddAttribute(26, "Style", "width: 100%;");
            header.AddAttribute(27, "ChildContent", (RenderFragment)(stack =>
            {
                // Both toggles are always rendered. The media queries in LayoutStyles show this
                // one from 1025px up and the menu button up to 1024px. Below 1025px .rz-sidebar is
                // hidden, so the mobile button opens a side dialog instead of flipping
                // sidebarExpanded.
                stack.OpenComponent<RadzenSidebarToggle>(28);
                stack.AddAttribute(29, "Click", EventCallback.Factory.Create<EventArgs>(this, SidebarToggle));
                stack.AddAttribute(30, "Class", "sidebar-toggle-desktop");
                stack.CloseComponent();

                stack.OpenComponent<RadzenButton>(32);
                stack.AddAttribute(33, "Icon", "menu");
                stack.AddAttribute(34, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, SidebarToggleMobile));
                stack.AddAttribute(35, "ButtonStyle", ButtonStyle.Light);
                stack.AddAttribute(36, "Class", "sidebar-toggle-mobile");
                stack.CloseComponent();

                // min-width: 0 lets this flex child shrink below its content width, so the title
                // can ellipsize. Logo, theme button and profile menu use flex-shrink: 0 so only
                // the title gives way.
                stack.OpenElement(38, "div");
                stack.AddAttribute(39, "style", "flex: 1; display: flex; justify-content: center; align-items: center; gap: 0.5rem; min-width: 0;");
                if (!string.IsNullOrEmpty(LogoPath))
                {
                    stack.OpenComponent<RadzenImage>(40);
                    stack.AddAttribute(41, "Path", LogoPath);
                    stack.AddAttribute(42, "Style", "width: 2rem; height: 2rem; flex-shrink: 0;");
                    stack.AddAttribute(43, "AlternateText", ApplicationTitle);
                    stack.CloseComponent();
                }
                stack.OpenComponent<RadzenText>(44);
                stack.AddAttribute(45, "Text", ApplicationTitle);
                stack.AddAttribute(46, "TextStyle", TextStyle.H6);
                stack.AddAttribute(47, "Style", "margin-block-end: 0; white-space: nowrap; overflow: hidden; text-overflow: ellipsis;");
                stack.CloseComponent();
                stack.CloseElement();

                stack.OpenComponent<RadzenButton>(49);
                // The icon names the theme the click switches to, so the dark theme shows
                // light_mode.
                stack.AddAttribute(50, "Icon", AppThemeService.IsDarkTheme() ? "light_mode" : "dark_mode");
                stack.AddAttribute(51, "ButtonStyle", ButtonStyle.Light);
                stack.AddAttribute(52, "Variant", Variant.Text);
                stack.AddAttribute(53, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
                stack.AddAttribute(54, "title", AppThemeService.IsDarkTheme() ? "Zu hellem Theme wechseln" : "Zu dunklem Theme wechseln");
                stack.AddAttribute(55, "Style", "flex-shrink: 0;");
                stack.CloseComponent();

                RenderProfileMenu(stack);
            }));
            header.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderProfileMenu(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenProfileMenu>(57);
        builder.AddAttribute(58, "Style", "flex-shrink: 0;");
        builder.AddAttribute(59, "Template", (RenderFragment)(template =>
        {
            template.OpenComponent<RadzenStack>(60);
            template.AddAttribute(61, "AlignItems", AlignItems.Center);
            template.AddAttribute(62, "Gap", "0.25rem");
            template.AddAttribute(63, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<RadzenIcon>(64);
                stack.AddAttribute(65, "Icon", "person");
                stack.AddAttribute(66, "Style", "padding: 0;");
                stack.CloseComponent();

                stack.OpenComponent<RadzenText>(68);
                stack.AddAttribute(69, "Text", userDisplayName);
                stack.AddAttribute(70, "TextStyle", TextStyle.Caption);
                stack.AddAttribute(71, "Style", "margin: 0; white-space: nowrap;");
                stack.CloseComponent();
            }));
            template.CloseComponent();
        }));
        builder.AddAttribute(72, "ChildContent", (RenderFragment)(items =>
        {
            items.OpenComponent<RadzenProfileMenuItem>(73);
            items.AddAttribute(74, "Text", "App installieren");
            items.AddAttribute(75, "Icon", "get_app");
            // The item stays disabled unless the parent sets CanInstallPwa. Even when enabled, a
            // click does nothing without a bound OnInstallPwa.
            items.AddAttribute(76, "Disabled", !CanInstallPwa);
            items.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnInstallPwaClick));
            items.CloseComponent();

            items.OpenComponent<RadzenProfileMenuItem>(79);
            items.AddAttribute(80, "Text", "Logout");
            items.AddAttribute(81, "Icon", "logout");
            // Relative path, resolved against the app's base URI.
            items.AddAttribute(82, "Path", "logout");
            items.CloseComponent();

            items.OpenComponent<RadzenProfileMenuItem>(84);
            // Rendered as "Version: " plus SemanticVersion. VersionInfo starts as a new instance
            // so this never dereferences null.
            items.AddAttribute(85, "Text", "Version: " + VersionInfo.SemanticVersion);
            items.AddAttribute(86, "Icon", "info");
            items.AddAttribute(87, "Disabled", "true");
            items.AddAttribute(88, "Style", "font-size: 12px; opacity: 0.7; margin-top:6px;");
            items.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderSidebar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenSidebar>(90);
        // Lets Radzen collapse the sidebar by itself on narrow widths, in addition to the CSS
        // hiding rule.
        builder.AddAttribute(91, "Responsive", true);
        // Sizes the sidebar to its widest menu entry instead of a fixed width.
        builder.AddAttribute(92, "Style", "width: max-content;");
        // Two-way binding: ExpandedChanged writes back the state Radzen's responsive sidebar sets
        // itself, so the next SidebarToggle flips the real current value.
        builder.AddAttribute(93, "Expanded", sidebarExpanded);
        builder.AddAttribute(94, "ExpandedChanged", EventCallback.Factory.Create<bool>(this, (bool value) => sidebarExpanded = value));
        builder.AddAttribute(95, "ChildContent", (RenderFragment)(sidebar =>
        {
            sidebar.OpenComponent<RadzenStack>(96);
            sidebar.AddAttribute(97, "Orientation", Orientation.Vertical);
            sidebar.AddAttribute(98, "class", "rz-h-100");
            sidebar.AddAttribute(99, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<RadzenStack>(100);
                stack.AddAttribute(101, "Gap", "0");
                stack.AddAttribute(102, "Style", "flex: 1;");
                stack.AddAttribute(103, "ChildContent", (RenderFragment)(navigation =>
                {
                    // A null NavigationContent renders nothing, leaving only the settings footer.
                    navigation.AddContent(104, NavigationContent);
                }));
                stack.CloseComponent();

                stack.OpenComponent<RadzenStack>(106);
                stack.AddAttribute(107, "Gap", "0");
                stack.AddAttribute(108, "Style", "border-top: 1px solid var(--rz-border-color); padding-top: 0.5rem;");
                stack.AddAttribute(109, "ChildContent", (RenderFragment)(footer =>
                {
                    footer.OpenComponent<RadzenButton>(110);
                    footer.AddAttribute(111, "Text", "Einstellungen");
                    footer.AddAttribute(112, "Icon", "settings");
                    footer.AddAttribute(113, "ButtonStyle", ButtonStyle.Light);
                    footer.AddAttribute(114, "Variant", Variant.Text);
                    footer.AddAttribute(115, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ShowSettingsMenu));
                    footer.AddAttribute(116, "Style", "width: 100%; justify-content: flex-start;");
                    footer.CloseComponent();
                }));
                stack.CloseComponent();
            }));
            sidebar.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderBody(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenBody>(118);
        // Zero padding here and on the container lets the mobile CSS rules set spacing without the
        // defaults adding to them.
        builder.AddAttribute(119, "Style", "padding: 0;");
        builder.AddAttribute(120, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenComponent<RadzenContentContainer>(121);
            body.AddAttribute(122, "Name", "main");
            body.AddAttribute(123, "Style", "padding: 0; max-width: 100vw;");
            body.AddAttribute(124, "ChildContent", (RenderFragment)(container =>
            {
                // The same ChildContent the NotAuthorized branch renders directly.
                container.AddContent(125, ChildContent);
            }));
            body.CloseComponent();
        }));
        builder.CloseComponent();
    }

    // ========================================================================
    // LIFECYCLE METHODS
    // ========================================================================

    protected override void OnInitialized()
    {
        // The desktop sidebar starts collapsed on every new instance.
        sidebarExpanded = false;

        // Subscribe to THEME changes from AppThemeService
        AppThemeService.OnThemeChanged += OnThemeChanged;
        
        // The theme subscription happens once per instance and is removed in Dispose.
        base.OnInitialized();
    }

    protected override async Task OnInitializedAsync()
    {
        // Must run before the first await so VersionInfo is set when the first render happens
        // during the await.
        VersionInfo = VersionService.GetVersionInfo();
        // user has to be loaded before isAdmin and the display name are computed, because both
        // read it.
        user = await LoadUserIfExists();
        // Either the role or the claim with the exact string value "true" grants admin; "True" or
        // "1" does not.
        isAdmin = user.IsInRole("WorkspaceAdmin") || user.HasClaim("is_workspace_admin", "true");
        userDisplayName = await GetUserDisplayName();

        // Initialize AppThemeService
        await AppThemeService.InitializeAsync();

        // Get current theme from AppThemeService
        currentTheme = AppThemeService.CurrentTheme;
        ThemeService.SetTheme(currentTheme);

        // Subscribe to authentication state changes; Dispose removes the handler again.
        authenticationStateChanged = async (task) =>
        {
            // Re-reads the principal on every login or logout and recomputes admin and display
            // name, so the settings menu and profile caption follow the new user without a reload.
            user = (await AuthenticationStateProvider.GetAuthenticationStateAsync()).User;
            isAdmin = user.IsInRole("WorkspaceAdmin") || user.HasClaim("is_workspace_admin", "true");
            userDisplayName = await GetUserDisplayName();
            StateHasChanged();
        };
        AuthenticationStateProvider.AuthenticationStateChanged += authenticationStateChanged;

        await base.OnInitializedAsync();
    }

    /// <summary>
    /// Handle theme change events from AppThemeService
    /// </summary>
    private void OnThemeChanged()
    {
        // Copying CurrentTheme here feeds the RadzenTheme attribute; RadzenTheme reads it only
        // once, so the theme CSS itself changes through ThemeService.
        currentTheme = AppThemeService.CurrentTheme;
        ThemeService.SetTheme(currentTheme);
        StateHasChanged();
    }

    /// <summary>
    /// Toggle between light and dark theme
    /// </summary>
    private async Task ToggleTheme()
    {
        // currentTheme is not set here; it only changes through OnThemeChanged.
        await AppThemeService.ToggleThemeAsync();
    }

    /// <summary>
    /// Cleanup event subscriptions
    /// </summary>
    public void Dispose()
    {
        // Without this the services would keep calling StateHasChanged on a disposed instance.
        AppThemeService.OnThemeChanged -= OnThemeChanged;
        AuthenticationStateProvider.AuthenticationStateChanged -= authenticationStateChanged;
    }

    /// <summary>
    /// Controls only the Disabled state of the install item.
    /// </summary>
    [Parameter] public bool CanInstallPwa { get; set; }
    /// <summary>
    /// Invoked with no arguments from the profile menu's install item.
    /// </summary>
    [Parameter] public EventCallback OnInstallPwa { get; set; }

    private async Task OnInstallPwaClick()
    {
        // Guards against invoking an unbound EventCallback when the parent passed no handler.
        if (OnInstallPwa.HasDelegate)
            await OnInstallPwa.InvokeAsync();
    }

    private async Task OnInstallClick()
    {
        await OnInstallPwaClick();
    }

    /// <summary>
    /// Only the desktop toggle calls this. Below 1025px the sidebar is hidden by CSS whatever this
    /// value is.
    /// </summary>
    private void SidebarToggle()
    {
        sidebarExpanded = !sidebarExpanded;
    }

    private async Task SidebarToggleMobile()
    {
        await ShowMobileSidebar();
    }

    private async Task ShowMobileSidebar()
    {
        // The mobile panel gets the same NavigationContent and the same settings handler as the
        // desktop sidebar, so both show identical menus.
        await DialogService.OpenSideAsync<MobileSidebarContent>("", new Dictionary<string, object>
        {
            { "NavigationContent", NavigationContent! },
            { "OnSettingsClick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowSettingsMenu) }
        }, new SideDialogOptions
        {
            Position = DialogPosition.Left,
            ShowTitle = false,
            ShowClose = true,
            CloseDialogOnOverlayClick = true,
            Style = "background-color: var(--rz-sidebar-background-color);color: white;",
        });
    }

    private void ShowSettingsMenu(MouseEventArgs args)
    {
        // System Logs is always offered. User management is added only while isAdmin is true at
        // the moment of the click.
        List<ContextMenuItem> menuItems = new List<ContextMenuItem>
        {
            new ContextMenuItem { Text = "System Logs", Icon = "bug_report", Value = "show_logs" }
        };
        if (isAdmin)
        {
            menuItems.Add(new ContextMenuItem { Text = "Benutzerverwaltung", Icon = "people", Value = "user_management" });
        }

        ContextMenuService.Open(args, menuItems, OnContextMenuClick);
    }

    private void OnContextMenuClick(MenuItemEventArgs args)
    {
        // Value is an object set from the strings in ShowSettingsMenu. Any other value falls
        // through the switch and does nothing.
        string? value = args.Value.ToString();
        switch (value)
        {
            case "show_logs":
                    // The context menu callback is synchronous, so the dialog is started through
                    // InvokeAsync and not awaited. OpenAsync only completes when the dialog
                    // closes.
                    _ = InvokeAsync(ShowLogsDialog); 
                break;
            case "user_management":
                NavigateToUserManagement();
                break;
        }
    }

    private void NavigateToUserManagement()
    {
        // Relative to the base URI, with forceLoad and replace both false: client-side navigation
        // that keeps a history entry.
        NavigationManager.NavigateTo("baserow-users", false, false);
    }

    private async Task ShowLogsDialog()
    {
        // Only the close button or code can close it, because overlay clicks are ignored to keep
        // the resizable viewer from closing by accident.
        await DialogService.OpenAsync<LogViewer>("System Logs", new Dictionary<string, object>(), new DialogOptions { Width = "1000px", Height = "780px", Resizable = true, Draggable = true, ShowClose = true, CloseDialogOnOverlayClick = false });
    }

    private async Task<ClaimsPrincipal> LoadUserIfExists()
    {
        // Sets the field as well as returning it, so callers and GetUserDisplayName see the same
        // principal.
        user = (await AuthenticationStateProvider.GetAuthenticationStateAsync()).User;
        return user;
    }

    private async Task<string> GetUserDisplayName()
    {
        // A stored "user_display_name" token wins over every claim. An empty value counts as
        // missing.
        string? displayName = await TokenStorage.GetTokenAsync("user_display_name");
        if (!String.IsNullOrEmpty(displayName))
            return displayName;

        // user is null only if the principal was never loaded. After reloading, an empty string is
        // returned only if it is still null.
        if (user == null)
        {
            user = await LoadUserIfExists();

            if (user == null)
            return String.Empty;
        }

        // Try WS-Federation claims first
        string? displayname = user.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name")?.Value
            ?? user.FindFirst("preferred_username")?.Value
            ?? user.FindFirst("name")?.Value
            ?? user.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress")?.Value
            ?? user.Identity?.Name
            ?? "Benutzer";

        // Never null or empty here, because the claim chain ends with "Benutzer" as the last
        // fallback.
        return displayname;
    }
}
