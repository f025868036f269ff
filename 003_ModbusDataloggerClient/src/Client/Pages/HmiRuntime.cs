/*
 * Maps /hmi, for authorized users only, to the runtime viewer. The page sets its title and renders
 * HmiRuntimeHost in non-full-screen mode, passing the "screen" query-string value as the start
 * screen.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using ModbusDatalogger.Client.Components;
namespace ModbusDatalogger.Client.Pages;

[Route("/hmi")]
[Authorize]
public class HmiRuntime : ComponentBase
{
    [SupplyParameterFromQuery(Name = "screen")] public string? Screen { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Screens | WELVOTIA Runtime")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenComponent<HmiRuntimeHost>(4);
        builder.AddComponentParameter(5, "FullScreen", false);
        // Screen is null when the query string has no "screen" value, and it is passed on
        // unchanged.
        builder.AddComponentParameter(6, "StartScreen", Screen);
        builder.CloseComponent();
    }
}
