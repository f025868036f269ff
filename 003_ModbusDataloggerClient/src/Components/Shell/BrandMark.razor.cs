/*
 * Renders the brand: a span wrapping a fixed inline SVG mark, followed by an optional wordmark and
 * product label. Size sets both width and height against a 44×44 viewBox, so the mark scales
 * evenly, and the extra Class is appended after "brand".
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ModbusDatalogger.Client.Components.Shell;

public class BrandMark : ComponentBase
{
    [Parameter] public string?  Product      { get; set; }          // e.g. "Modbus"
    [Parameter] public string?  Class        { get; set; }          // extra wrapper class
    [Parameter] public int      Size         { get; set; } = 28;
    [Parameter] public bool     ShowWordmark { get; set; } = true;

    /// <summary>
    /// Raw SVG child markup, inserted unescaped by AddMarkupContent inside the svg element that
    /// carries the viewBox.
    /// </summary>
    private const string MarkSvg =
        "<path class=\"bm-frame\" d=\"M22 2.6 L38.8 12.3 V31.7 L22 41.4 L5.2 31.7 V12.3 Z\" fill=\"#009999\" stroke=\"#000028\" stroke-width=\"2.5\" stroke-linejoin=\"round\"></path>\n        " +
        "<path d=\"M7.4 22 C12.6 13.2 31.4 13.2 36.6 22 C31.4 30.8 12.6 30.8 7.4 22 Z\" fill=\"#FFFFFF\" stroke=\"#000028\" stroke-width=\"1.6\" stroke-linejoin=\"round\"></path>\n        " +
        "<circle cx=\"22\" cy=\"22\" r=\"6\" fill=\"#009999\" stroke=\"#000028\" stroke-width=\"1.6\"></circle>\n        " +
        "<circle cx=\"22\" cy=\"22\" r=\"2.5\" fill=\"#000028\"></circle>\n        " +
        "<circle cx=\"24.1\" cy=\"19.9\" r=\"1.1\" fill=\"#FFFFFF\"></circle>";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        // With a null Class, this renders "brand " with a trailing space, which browsers ignore.
        builder.AddAttribute(1, "class", "brand " + Class);

        builder.OpenElement(2, "svg");
        builder.AddAttribute(3, "class", "brand-mark");
        builder.AddAttribute(4, "viewBox", "0 0 44 44");
        builder.AddAttribute(5, "width", Size);
        builder.AddAttribute(6, "height", Size);
        builder.AddAttribute(7, "role", "img");
        builder.AddAttribute(8, "aria-label", "Torroria SENTRIQ");
        builder.AddAttribute(9, "style", "flex:0 0 auto;");
        builder.AddMarkupContent(10, MarkSvg);
        builder.CloseElement();

        if (ShowWordmark)
        {
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "brand-word");
            builder.AddMarkupContent(13, "<span class=\"brand-name\">SENTR<span class=\"brand-accent\">IQ</span></span>");
            // Product is added through AddContent, so it renders as text rather than markup. An
            // empty or null value omits the product span entirely.
            if (!string.IsNullOrEmpty(Product))
            {
                builder.OpenElement(14, "span");
                builder.AddAttribute(15, "class", "brand-product");
                builder.AddContent(16, Product);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
