/*
 * Lays out a full-height vertical sidebar with two parts: a growing region that shows whatever
 * NavigationContent the parent passes, and below it a bordered footer with a single settings
 * button that forwards its click to OnSettingsClick.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;

namespace Baserow.Net.Blazor.Components;

public partial class MobileSidebarContent : ComponentBase
{
    [Parameter]
    public RenderFragment? NavigationContent { get; set; }
    
    [Parameter]
    public EventCallback<MouseEventArgs> OnSettingsClick { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenStack>(0);
        builder.AddComponentParameter(1, "Orientation", Orientation.Vertical);
        builder.AddComponentParameter(2, "class", "rz-h-100");
        builder.AddAttribute(3, "ChildContent", new RenderFragment(sidebar =>
        {
            sidebar.OpenComponent<RadzenStack>(4);
            sidebar.AddComponentParameter(5, "Gap", "0");
            // flex: 1 lets the navigation region take the remaining height, which pushes the
            // footer to the bottom of the full-height outer stack.
            sidebar.AddComponentParameter(6, "Style", "flex: 1;");
            // When NavigationContent is null, AddContent renders nothing and the region stays
            // empty but still takes up the space.
            sidebar.AddAttribute(7, "ChildContent", new RenderFragment(navigation => navigation.AddContent(8, NavigationContent)));
            sidebar.CloseComponent();

            sidebar.OpenComponent<RadzenStack>(10);
            sidebar.AddComponentParameter(11, "Gap", "0");
            sidebar.AddComponentParameter(12, "Style", "border-top: 1px solid var(--rz-border-color); padding-top: 0.5rem;");
            sidebar.AddAttribute(13, "ChildContent", new RenderFragment(footer =>
            {
                footer.OpenComponent<RadzenButton>(14);
                footer.AddComponentParameter(15, "Text", "Einstellungen");
                footer.AddComponentParameter(16, "Icon", "settings");
                footer.AddComponentParameter(17, "ButtonStyle", ButtonStyle.Light);
                footer.AddComponentParameter(18, "Variant", Variant.Text);
                // Passing the parent's EventCallback through the factory reuses it as is; if no
                // handler was bound, clicking completes without doing anything.
                footer.AddComponentParameter(19, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, OnSettingsClick));
                footer.AddComponentParameter(20, "Style", "width: 100%; justify-content: flex-start;");
                footer.CloseComponent();
            }));
            sidebar.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
