/*
 * Renders the engineering alarm-rules page in code: it sets a browser title and then shows the
 * shared alarm component, for Admin and Operator users only.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

// `AlarmRules` is the Engineering-mode shell around the same `Alarms`
// component, opened with `Mode` set to "engineering".
namespace ModbusDatalogger.Client.Pages;

[Authorize(Roles = "Admin,Operator")]
[Layout(typeof(ModbusDatalogger.Client.Layout.EngineeringLayout))]
[Route("/engineering/alarms")]
public class AlarmRules : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per call site so the renderer can match frames between
        // renders, so keep them literal and unique when editing.
        builder.OpenComponent<PageTitle>(0);
        // The title text goes in as the PageTitle's child content fragment.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder =>
            titleBuilder.AddContent(2, "Alarm rules | SENTRIQ Engineering")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenComponent<Alarms>(4);
        builder.AddComponentParameter(5, "Mode", "engineering");
        builder.CloseComponent();
    }
}
