// Example host for Baserow.Net.Blazor: a Blazor WebAssembly app that does the host's part
// (service registration, router, layout, the pages the library navigates to) and no more.
// Settings come from wwwroot/appsettings.json.
using Baserow.Net.Blazor.Example;
using Baserow.Net.Blazor.Extensions;
using Baserow.Net.Extension;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Radzen;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<App>("#app");
builder.RootComponents.Add<HeadOutlet>("head::after");

// The Baserow server, without a trailing slash (wwwroot/appsettings.json).
var baseUrl = builder.Configuration["Baserow:BaseUrl"]
    ?? throw new InvalidOperationException("Baserow:BaseUrl is not set");

// The HttpClient that the auth state provider takes; it sends absolute URLs built from baseUrl.
builder.Services.AddScoped(sp => new HttpClient { BaseAddress = new Uri(builder.HostEnvironment.BaseAddress) });
builder.Services.AddRadzenComponents();
builder.Services.AddAuthorizationCore();
builder.Services.AddCascadingAuthenticationState();
builder.Services.AddBaserow(baseUrl);
builder.Services.AddBaserowBlazor(baseUrl);

await builder.Build().RunAsync();
