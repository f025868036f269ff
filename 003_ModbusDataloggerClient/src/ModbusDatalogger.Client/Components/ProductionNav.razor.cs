using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;

namespace ModbusDatalogger.Client.Components;

/// <summary>
/// Code-behind for the production sub-navigation strip rendered on each production
/// page. Decides the active tab from the current URL.
/// </summary>
public class ProductionNav : ComponentBase
{
    [Inject]
    private NavigationManager Nav { get; set; } = null!;

    /// <summary>The destinations, in workflow order.</summary>
    private static readonly (string Href, string Label)[] Items =
    {
        ("/oee", "OEE overview"),
        ("/oee/shifts", "Shift report"),
        ("/batches", "Batches & lots"),
        ("/recipes", "Recipes"),
        ("/oee/terminal", "Downtime terminal"),
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "nav");
        builder.AddAttribute(1, "class", "tabs");
        builder.AddAttribute(2, "aria-label", "Production");
        foreach (var (href, label) in Items)
        {
            builder.OpenElement(3, "a");
            builder.AddAttribute(4, "href", href);
            builder.AddAttribute(5, "class", "tab-item " + (IsActive(href) ? "active" : ""));
            builder.AddAttribute(6, "style", "text-decoration:none;");
            builder.AddAttribute(7, "aria-current", IsActive(href) ? "page" : null);
            builder.AddContent(8, label);
            builder.CloseElement();
        }

        // Only roles that may change the production model see the setup link.
        builder.OpenComponent<AuthorizeView>(9);
        builder.AddComponentParameter(10, "Roles", "Admin,Operator");
        builder.AddComponentParameter(11, "ChildContent", (RenderFragment<AuthenticationState>)(_ => links =>
        {
            links.AddMarkupContent(12, "<span class=\"tabs-spacer\"></span>\r\n        ");
            links.AddMarkupContent(13, "<a class=\"tabs-link\" href=\"/oee/setup\">Configure production model →</a>");
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Active when the current URL path equals the tab's href. Query string and
    /// trailing slash are ignored. Exact match only — there are no nested routes here.
    /// </summary>
    private bool IsActive(string href)
    {
        var current = Nav.ToBaseRelativePath(Nav.Uri).Split('?', 2)[0].TrimEnd('/');
        return ("/" + current).Equals(href, StringComparison.OrdinalIgnoreCase);
    }
}
