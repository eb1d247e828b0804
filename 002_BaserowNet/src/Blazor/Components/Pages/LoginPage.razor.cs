/*
 * Renders a Radzen-styled login page entirely in C# through BuildRenderTree, splitting the tree
 * into helper methods for the page frame, the login card, each form field and the version footer.
 * On initialization it requests a redirect for a user who is already authenticated and loads
 * version data for the footer. Submitting a valid form runs HandleLogin, which signs in through
 * the BaserowAuthenticationStateProvider. After a successful sign-in, LoadAndSetTableClaimsAsync
 * adds per-table claims from the configured Baserow database, and then the page redirects. The
 * shared loginModel carries the bound input values, plus the loading flag and error text that the
 * next render reads.
 */
using Baserow.Net.Abstractions;
using Baserow.Net.Blazor.Auth;
using Baserow.Net.Blazor.Logging;
using Baserow.Net.Blazor.Models;
using Baserow.Net.Blazor.Services.Version.Interface;
using Baserow.Net.Blazor.Services.Version.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Radzen;
using Radzen.Blazor;
using System.Linq.Expressions;
using System.Security.Claims;

namespace Baserow.Net.Blazor.Components.Pages;

public class LoginPage : ComponentBase
{
    /// <summary>
    /// Injected properties are assigned by the renderer before any lifecycle method runs; the null!
    /// initializers only silence nullable warnings.
    /// </summary>
    [Inject]
    private IBaserowService BaserowService { get; set; } = null!;

    [Inject]
    private IConfiguration Configuration { get; set; } = null!;

    [Inject]
    private LoggingCoordinator LoggingCoordinator { get; set; } = null!;

    [Inject]
    private IVersionService VersionService { get; set; } = null!;

    [Inject]
    private NotificationService NotificationService { get; set; } = null!;

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    /// <summary>
    /// At runtime this must be a BaserowAuthenticationStateProvider for sign-in to work, because
    /// HandleLogin casts it directly. LoadAndSetTableClaimsAsync instead uses an as-cast and skips
    /// storing claims when the type differs.
    /// </summary>
    [Inject]
    private AuthenticationStateProvider AuthProvider { get; set; } = null!;

    /// <summary>
    /// When this is left empty, RenderPageContent omits the whole logo card rather than rendering
    /// an img element with no source.
    /// </summary>
    [Parameter]
    public string LogoPath { get; set; } = "";

    [Parameter]
    public string LogoAlt { get; set; } = "Logo";

    /// <summary>
    /// Used twice: as the browser tab title through PageTitle and as the H3 heading inside the
    /// login card.
    /// </summary>
    [Parameter]
    public string Title { get; set; } = "Anmelden";

    [Parameter]
    public string EmailLabel { get; set; } = "E-Mail";

    [Parameter]
    public string EmailPlaceholder { get; set; } = "ihre@email.com";

    [Parameter]
    public string EmailRequiredText { get; set; } = "E-Mail ist erforderlich";

    [Parameter]
    public string EmailInvalidText { get; set; } = "Ungültige E-Mail-Adresse";

    [Parameter]
    public string PasswordLabel { get; set; } = "Passwort";

    [Parameter]
    public string PasswordPlaceholder { get; set; } = "Passwort";

    [Parameter]
    public string PasswordRequiredText { get; set; } = "Passwort ist erforderlich";

    [Parameter]
    public string LoginButtonText { get; set; } = "Anmelden";

    [Parameter]
    public string LoginSuccessTitle { get; set; } = "Erfolg";

    [Parameter]
    public string LoginSuccessMessage { get; set; } = "Erfolgreich angemeldet!";

    [Parameter]
    public string LoginFailedMessage { get; set; } = "Ungültige Anmeldedaten. Bitte versuchen Sie es erneut.";

    [Parameter]
    public string LoginErrorTitle { get; set; } = "Fehler";

    [Parameter]
    public string LoginErrorMessage { get; set; } = "Anmeldung fehlgeschlagen";

    [Parameter]
    public string GenericErrorMessage { get; set; } = "Ein Fehler ist aufgetreten. Bitte versuchen Sie es später erneut.";

    [Parameter]
    public bool ShowVersionInfo { get; set; } = true;

    /// <summary>
    /// Gates every LoggingCoordinator call in this class, including the ones in the finally and
    /// catch blocks.
    /// </summary>
    [Parameter]
    public bool EnableLogging { get; set; } = true;

    /// <summary>
    /// A single instance is bound to the form for the component's lifetime. The input ValueChanged
    /// callbacks write Email and Password into it, and IsLoading and ErrorMessage control the
    /// button busy state and the alert on the next render.
    /// </summary>
    private LoginViewModel loginModel = new();
    /// <summary>
    /// Any render that happens before OnInitializedAsync reaches its assignment shows this default
    /// instance in the version footer.
    /// </summary>
    private VersionInfo versionInfo = new();

    /// <summary>
    /// Sequence numbers are hard-coded per source position so that Blazor's diff can match frames
    /// between renders. When editing, keep them constant literals that increase through each
    /// method; never compute them.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, Title)));
        builder.CloseComponent();

        // Emits the stylesheet link from the library's static web assets path as part of this
        // component's own output, so it is present whenever the page renders.
        builder.AddMarkupContent(3, "<link href=\"_content/Baserow.Net.Blazor/css/login.css\" rel=\"stylesheet\">");

        builder.OpenComponent<RadzenStack>(4);
        builder.AddComponentParameter(5, "JustifyContent", JustifyContent.Center);
        builder.AddComponentParameter(6, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(7, "Style", "min-height: 100vh; background: linear-gradient(135deg, var(--rz-header-primary) 0%, var(--rz-header-secondary) 100%); padding: 1rem;");
        // A method group cast to RenderFragment lets the child content be produced by a separate
        // method that receives the child builder.
        builder.AddAttribute(8, "ChildContent", (RenderFragment)RenderPageContent);
        builder.CloseComponent();
    }

    private void RenderPageContent(RenderTreeBuilder builder)
    {
        if (!string.IsNullOrEmpty(LogoPath))
        {
            builder.OpenComponent<RadzenCard>(9);
            builder.AddComponentParameter(10, "class", "baserow-login-logo-container");
            builder.AddAttribute(11, "ChildContent", (RenderFragment)(logo =>
            {
                logo.OpenElement(12, "img");
                logo.AddAttribute(13, "src", LogoPath);
                logo.AddAttribute(14, "alt", LogoAlt);
                logo.AddAttribute(15, "class", "baserow-login-logo");
                logo.CloseElement();
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<RadzenCard>(16);
        builder.AddComponentParameter(17, "class", "baserow-login-card");
        builder.AddAttribute(18, "ChildContent", (RenderFragment)RenderLoginCard);
        builder.CloseComponent();

        // The footer card is built only when ShowVersionInfo is true; RenderVersionInfo then
        // decides which badges to add.
        if (ShowVersionInfo)
        {
            builder.OpenComponent<RadzenCard>(83);
            builder.AddComponentParameter(84, "Style", "background: rgba(255,255,255,0.1); border: 1px solid rgba(255,255,255,0.2); box-shadow: none; backdrop-filter: blur(5px);");
            builder.AddAttribute(85, "ChildContent", (RenderFragment)RenderVersionInfo);
            builder.CloseComponent();
        }
    }

    private void RenderLoginCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenStack>(19);
        builder.AddComponentParameter(20, "Gap", "0");
        builder.AddAttribute(21, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<RadzenText>(22);
            card.AddComponentParameter(23, "TextStyle", TextStyle.H3);
            card.AddAttribute(24, "ChildContent", (RenderFragment)(heading => heading.AddContent(25, Title)));
            card.CloseComponent();

            // RadzenTemplateForm invokes Submit only when every validator inside the form passes,
            // so HandleLogin never sees an empty or malformed email.
            card.OpenComponent<RadzenTemplateForm<LoginViewModel>>(27);
            card.AddComponentParameter(28, "Data", loginModel);
            card.AddComponentParameter(29, "Submit", EventCallback.Factory.Create<LoginViewModel>(this, HandleLogin));
            // The EditContext argument is ignored. Each render returns the same RenderLoginForm
            // method as the fragment, and it reads loginModel directly.
            card.AddAttribute(30, "ChildContent", (RenderFragment<EditContext>)(context => RenderLoginForm));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderLoginForm(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenStack>(31);
        builder.AddComponentParameter(32, "Gap", "1rem");
        builder.AddAttribute(33, "ChildContent", (RenderFragment)(form =>
        {
            form.OpenComponent<RadzenFormField>(34);
            form.AddComponentParameter(35, "Text", EmailLabel);
            form.AddComponentParameter(36, "Variant", Variant.Text);
            form.AddAttribute(37, "ChildContent", (RenderFragment)RenderEmailField);
            form.CloseComponent();

            form.OpenComponent<RadzenFormField>(54);
            form.AddComponentParameter(55, "Text", PasswordLabel);
            form.AddComponentParameter(56, "Variant", Variant.Text);
            form.AddAttribute(57, "ChildContent", (RenderFragment)RenderPasswordField);
            form.CloseComponent();

            // The alert appears only after a failed or erroring attempt has set ErrorMessage.
            // HandleLogin clears it at the start of each attempt, so a stale message disappears on
            // resubmit.
            if (!string.IsNullOrEmpty(loginModel.ErrorMessage))
            {
                form.OpenComponent<RadzenAlert>(69);
                form.AddComponentParameter(70, "AlertStyle", AlertStyle.Danger);
                form.AddComponentParameter(71, "Variant", Variant.Flat);
                form.AddComponentParameter(72, "Size", AlertSize.Small);
                form.AddAttribute(73, "ChildContent", (RenderFragment)(alert => alert.AddContent(74, loginModel.ErrorMessage)));
                form.CloseComponent();
            }

            form.OpenComponent<RadzenButton>(75);
            form.AddComponentParameter(76, "ButtonType", ButtonType.Submit);
            form.AddComponentParameter(77, "Size", ButtonSize.Large);
            form.AddComponentParameter(78, "Style", "width: 100%;");
            // Set from IsLoading, so the button shows its busy state while HandleLogin is awaiting
            // and returns to normal after the finally block resets the flag.
            form.AddComponentParameter(79, "IsBusy", loginModel.IsLoading);
            form.AddComponentParameter(80, "ButtonStyle", ButtonStyle.Primary);
            form.AddComponentParameter(81, "Icon", "login");
            form.AddComponentParameter(82, "Text", LoginButtonText);
            form.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderEmailField(RenderTreeBuilder builder)
    {
        // The ValueExpression lets the form's EditContext identify which model field this input
        // edits, so that validation messages attach to loginModel.Email.
        Expression<Func<string>> emailExpression = () => loginModel.Email;

        builder.OpenComponent<RadzenTextBox>(38);
        builder.AddComponentParameter(39, "Name", "Email");
        builder.AddComponentParameter(40, "Placeholder", EmailPlaceholder);
        builder.AddComponentParameter(41, "Style", "width: 100%;");
        builder.AddComponentParameter(42, "Value", loginModel.Email);
        // Writes each change back into the shared model; without this callback the typed value
        // would not reach loginModel.
        builder.AddComponentParameter(43, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { loginModel.Email = value; }));
        builder.AddComponentParameter(44, "ValueExpression", emailExpression);
        builder.CloseComponent();

        // Radzen validators locate their input by matching Component against the Name given to the
        // input ("Email"). Renaming one without the other disconnects the validation.
        builder.OpenComponent<RadzenRequiredValidator>(46);
        builder.AddComponentParameter(47, "Component", "Email");
        builder.AddComponentParameter(48, "Text", EmailRequiredText);
        builder.CloseComponent();

        builder.OpenComponent<RadzenEmailValidator>(50);
        builder.AddComponentParameter(51, "Component", "Email");
        builder.AddComponentParameter(52, "Text", EmailInvalidText);
        builder.CloseComponent();
    }

    private void RenderPasswordField(RenderTreeBuilder builder)
    {
        Expression<Func<string>> passwordExpression = () => loginModel.Password;

        builder.OpenComponent<RadzenPassword>(58);
        builder.AddComponentParameter(59, "Name", "Password");
        builder.AddComponentParameter(60, "Placeholder", PasswordPlaceholder);
        builder.AddComponentParameter(61, "Style", "width: 100%;");
        builder.AddComponentParameter(62, "Value", loginModel.Password);
        builder.AddComponentParameter(63, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { loginModel.Password = value; }));
        builder.AddComponentParameter(64, "ValueExpression", passwordExpression);
        builder.CloseComponent();

        // Same name matching as the email validators; "Password" must equal the Name set on the
        // RadzenPassword above.
        builder.OpenComponent<RadzenRequiredValidator>(66);
        builder.AddComponentParameter(67, "Component", "Password");
        builder.AddComponentParameter(68, "Text", PasswordRequiredText);
        builder.CloseComponent();
    }

    private void RenderVersionInfo(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenStack>(86);
        builder.AddComponentParameter(87, "Orientation", Orientation.Horizontal);
        builder.AddComponentParameter(88, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(89, "Gap", "0.5rem");
        builder.AddComponentParameter(90, "JustifyContent", JustifyContent.Center);
        builder.AddAttribute(91, "ChildContent", (RenderFragment)(version =>
        {
            version.OpenComponent<RadzenIcon>(92);
            version.AddComponentParameter(93, "Icon", "info");
            version.AddComponentParameter(94, "Style", "font-size: 14px;");
            version.CloseComponent();

            version.OpenComponent<RadzenText>(96);
            version.AddComponentParameter(97, "TextStyle", TextStyle.Caption);
            version.AddComponentParameter(98, "Style", " margin: 0; font-weight: 500;");
            version.AddAttribute(99, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(100, "Version ");
                text.AddContent(101, versionInfo.SemanticVersion);
            }));
            version.CloseComponent();

            // The commit badge is hidden both when CommitId is empty and when it holds the literal
            // "Unknown".
            if (!string.IsNullOrEmpty(versionInfo.CommitId) && versionInfo.CommitId != "Unknown")
            {
                version.OpenComponent<RadzenBadge>(102);
                version.AddComponentParameter(103, "BadgeStyle", BadgeStyle.Light);
                version.AddComponentParameter(104, "Variant", Variant.Outlined);
                version.AddComponentParameter(105, "Style", "background: rgba(255,255,255,0.15); color: rgba(255,255,255,0.9); font-size: 10px; padding: 2px 6px;");
                version.AddAttribute(106, "ChildContent", (RenderFragment)(badge => badge.AddContent(107, versionInfo.CommitId)));
                version.CloseComponent();
            }

            if (versionInfo.IsPrerelease)
            {
                version.OpenComponent<RadzenBadge>(108);
                version.AddComponentParameter(109, "BadgeStyle", BadgeStyle.Warning);
                version.AddComponentParameter(110, "Variant", Variant.Outlined);
                version.AddComponentParameter(111, "Text", "BETA");
                version.AddComponentParameter(112, "Style", "font-size: 10px; padding: 2px 6px;");
                version.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders can occur at each await that yields, so the first paint may happen before
    /// versionInfo is assigned.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (EnableLogging)
            await LoggingCoordinator.LogAsync(LogLevel.Information, "Login", "Login-Seite wird initialisiert");
        
        var authState = await AuthProvider.GetAuthenticationStateAsync();
        if (authState.User.Identity?.IsAuthenticated == true)
        {
            if (EnableLogging)
                await LoggingCoordinator.LogAsync(LogLevel.Information, "Login", "Benutzer bereits angemeldet, Weiterleitung zur Startseite");
            // NavigateTo does not end this method. Version loading and the final log entry still
            // run after the redirect has been requested.
            Navigation.NavigateTo(Navigation.BaseUri);
        }
        
        // Version-Informationen laden
        versionInfo = VersionService.GetVersionInfo();
        
        if (EnableLogging)
            await LoggingCoordinator.LogAsync(LogLevel.Information, "Login", "Login-Seite erfolgreich initialisiert");
    }

    /// <summary>
    /// Runs through an EventCallback whose receiver is this component. ComponentBase therefore
    /// re-renders when the handler first yields, which shows the busy button, and again once it
    /// completes.
    /// </summary>
    private async Task HandleLogin()
    {
        loginModel.IsLoading = true;
        loginModel.ErrorMessage = null;

        if (EnableLogging)
            await LoggingCoordinator.LogAsync(LogLevel.Information, "Login", $"Login-Versuch gestartet für E-Mail: {loginModel.Email}");

        try
        {
            // A direct cast throws InvalidCastException for any other provider type. The catch
            // below handles it, showing GenericErrorMessage inline and the exception text in the
            // notification.
            var authProvider = (BaserowAuthenticationStateProvider)AuthProvider;
            var success = await authProvider.LoginAsync(loginModel.Email, loginModel.Password);
            
            // LoginAsync returning false means the credentials were rejected. That is handled
            // separately from exceptions, which take the catch path.
            if (success)
            {
                if (EnableLogging)
                    await LoggingCoordinator.LogAsync(LogLevel.Information, "Login", $"Login erfolgreich für Benutzer: {loginModel.Email}");
                
                // Tabellen-IDs laden und Claims setzen
                await LoadAndSetTableClaimsAsync();
                
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = LoginSuccessTitle,
                    Detail = LoginSuccessMessage,
                    Duration = 3000
                });
                
                // Weiterleitung zur Startseite
                Navigation.NavigateTo(Navigation.BaseUri);
            }
            else
            {
                if (EnableLogging)
                    await LoggingCoordinator.LogAsync(LogLevel.Warning, "Login", $"Login fehlgeschlagen für Benutzer: {loginModel.Email} - Ungültige Anmeldedaten");
                // The inline alert shows LoginFailedMessage, while the notification below shows
                // the separate LoginErrorTitle and LoginErrorMessage texts.
                loginModel.ErrorMessage = LoginFailedMessage;
                
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = LoginErrorTitle,
                    Detail = LoginErrorMessage,
                    Duration = 3000
                });
            }
        }
        catch (Exception ex)
        {
            if (EnableLogging)
                await LoggingCoordinator.LogAsync(LogLevel.Error, "Login", $"Login-Fehler für Benutzer: {loginModel.Email}", ex);
            loginModel.ErrorMessage = GenericErrorMessage;
            
            // Detail carries ex.Message, so the notification shows the exception's own text rather
            // than a configured parameter.
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = LoginErrorTitle,
                Detail = ex.Message,
                Duration = 3000
            });
        }
        finally
        {
            // Resets the busy state on every path, including after a successful redirect request
            // and after an exception.
            loginModel.IsLoading = false;
            if (EnableLogging)
                await LoggingCoordinator.LogAsync(LogLevel.Information, "Login", $"Login-Versuch abgeschlossen für E-Mail: {loginModel.Email}");
        }
        }

        /// <summary>
        /// Lädt die Tabellen-IDs von Baserow und setzt sie als Claims im AuthenticationStateProvider.
        /// </summary>
        private async Task LoadAndSetTableClaimsAsync()
        {
            // Every exception in this method is caught below and only logged, so a claim-loading
            // failure cannot undo or abort a login that already succeeded.
            try
            {
                // DatabaseId aus der Konfiguration abrufen
                var databaseId = Configuration.GetValue<int>("Baserow:DatabaseId");
                
                // GetValue<int> yields 0 when the key is missing, so 0 or a negative number counts
                // as unconfigured and the method returns early. A value that cannot be converted
                // to int makes GetValue throw, which the catch turns into a warning.
                if (databaseId <= 0)
                {
                    if (EnableLogging)
                        await LoggingCoordinator.LogAsync(LogLevel.Warning, "Login", "DatabaseId ist nicht konfiguriert. Tabellen-Claims werden nicht geladen.");
                    return;
                }

                if (EnableLogging)
                    await LoggingCoordinator.LogAsync(LogLevel.Information, "Login", $"Lade Tabellen für DatabaseId: {databaseId}");

                // Tabellen aus Baserow laden
                var tables = await BaserowService.GetTablesAsync(databaseId);
                
                // A null result and an empty list take the same branch and log "Keine Tabellen"
                // instead of building claims.
                if (tables != null && tables.Any())
                {
                    // Tabellen-IDs und Namen als Claims erstellen
                    var tableClaims = new List<Claim>();
                    
                    // Each table adds two claims whose type is built from the normalized table
                    // name. For example, table "Kunden" with id 12 gives "baserow_table_kunden_id"
                    // = "12" and "baserow_table_kunden_name" = "Kunden". Two names that normalize
                    // alike produce the same claim types.
                    foreach (var table in tables)
                    {
                        var normalizedName = BaserowAuthenticationStateProvider.NormalizeTableName(table.Name);

                        // Claim für Table ID (normalisierter Name)
                        tableClaims.Add(new Claim($"baserow_table_{normalizedName}_id", table.Id.ToString()));
                        
                        // Claim für Table Name
                        tableClaims.Add(new Claim($"baserow_table_{normalizedName}_name", table.Name));
                    }
                    
                    // Claims im AuthenticationStateProvider setzen
                    var authProvider = AuthProvider as BaserowAuthenticationStateProvider;
                    // With an as-cast, a provider of another type yields null. The built claims
                    // are then discarded without a log entry, while the method still returns
                    // normally.
                    if (authProvider != null)
                    {
                        await authProvider.ExtendUserClaimsAsync(tableClaims);
                        
                        if (EnableLogging)
                        {
                            // Each table adds exactly two claims, so halving the count gives the
                            // table count; for example, 3 tables produce 6 claims and the log
                            // reports 3.
                            await LoggingCoordinator.LogAsync(LogLevel.Information, "Login", $"{tableClaims.Count / 2} Tabellen-Claims wurden erfolgreich geladen und gespeichert");
                        }
                    }
                }
                else
                {
                    if (EnableLogging)
                        await LoggingCoordinator.LogAsync(LogLevel.Warning, "Login", "Keine Tabellen in der Datenbank gefunden");
                }
            }
            catch (Exception ex)
            {
                // Logged at Warning rather than Error because HandleLogin continues with
                // notification and redirect after this returns.
                if (EnableLogging)
                {
                    await LoggingCoordinator.LogAsync(LogLevel.Warning, "Login", "Fehler beim Laden der Tabellen-Claims. Login war erfolgreich, aber Tabellen-IDs sind nicht verfügbar.", ex);
                }
                // Login-Prozess sollte nicht fehlschlagen, wenn Tabellen-Laden fehlschlägt
            }
        }
}
