using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Baserow.Net.Blazor;
using Baserow.Net.Blazor.Components;

namespace Baserow.Net.Blazor;

/// <summary>
/// Execute has an empty body; the class holds the shared using directives for the namespace.
/// </summary>
public class _Imports
{
    protected void Execute() { }
}
