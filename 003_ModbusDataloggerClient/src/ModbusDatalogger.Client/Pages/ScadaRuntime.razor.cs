/*
 * Renders the signed-in /runtime page by building its render tree directly: a fixed browser tab
 * title, then the HMI runtime host in full-screen mode, starting on the screen named in the query
 * string.
 */
namespace ModbusDatalogger.Client.Pages;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ModbusDatalogger.Client.Components;
using ModbusDatalogger.Client.Layout;

[Authorize]
[Layout(typeof(ScadaLayout))]
[Route("/runtime")]
public class ScadaRuntime : ComponentBase
{
    /// <summary>
    /// Filled from the "screen" query value, and null when it is absent; either way it is passed on
    /// as StartScreen.
    /// </summary>
    [SupplyParameterFromQuery(Name = "screen")]
    public string? Screen { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers 0–6 are fixed literals so that Blazor's diffing can match these frames
        // across re-renders.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "WELVOTIA SCADA")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenComponent<HmiRuntimeHost>(4);
        builder.AddComponentParameter(5, "FullScreen", true);
        builder.AddComponentParameter(6, "StartScreen", Screen);
        builder.CloseComponent();
    }
}
