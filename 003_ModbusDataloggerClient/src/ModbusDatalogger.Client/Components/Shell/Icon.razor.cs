/*
 * Renders one inline SVG icon picked by a string key. The root svg element gets a fixed set of
 * presentation attributes, three of them taken from the component's parameters. A switch on Name
 * then appends the matching block of child shapes as raw markup. All drawing happens in
 * BuildRenderTree, and the component keeps no fields of its own beyond the four parameters. A
 * change to any parameter simply rebuilds the same frames with new values, and the renderer's diff
 * patches the DOM. Shapes are drawn in a 24 by 24 coordinate space and take their stroke colour
 * from the surrounding CSS color, so callers size and tint icons without touching the markup.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ModbusDatalogger.Client.Components.Shell;

/// <summary>
/// Shared stroke icon family. Each icon is a 24-unit viewBox, currentColor stroke, 1.9 stroke-width,
/// rounded caps.
/// </summary>
public class Icon : ComponentBase
{
    /// <summary>
    /// Key that selects the shape in BuildRenderTree. The string switch compares ordinally and
    /// case-sensitively, so "Save" or " save" falls to the default dot. EditorRequired only makes
    /// the Razor tooling warn when a caller omits the parameter; at runtime an omitted Name stays
    /// empty. Both an empty Name and an explicitly passed null match no case and render the default
    /// dot.
    /// </summary>
    [Parameter, EditorRequired] public string Name { get; set; } = "";
    /// <summary>
    /// Written unchanged to both width and height, so every icon is square. The viewBox stays 24
    /// units, so the drawing scales by Size / 24; the default 18 gives a factor of 0.75. The value
    /// carries no unit, which SVG reads as CSS pixels. Nothing here checks for zero or negative
    /// values; they are passed through as written.
    /// </summary>
    [Parameter] public int Size { get; set; } = 18;
    /// <summary>
    /// Stroke width in viewBox units, not pixels, so on-screen thickness follows Size. At the
    /// default 1.9 and Size 18 the lines are 1.9 × 0.75 ≈ 1.43 px; at Size 36 they are 3.8 px.
    /// Child elements that set stroke="none" are unaffected by it.
    /// </summary>
    [Parameter] public double Stroke { get; set; } = 1.9;
    /// <summary>
    /// Extra CSS classes appended after the fixed "icon" class. When this is null, C# string
    /// concatenation treats it as empty, so the attribute becomes "icon " with a trailing space.
    /// Browsers ignore that space when splitting class names.
    /// </summary>
    [Parameter] public string? Class { get; set; }

    /// <summary>
    /// Builds the render tree by hand instead of from a .razor template: one svg element, its
    /// attributes, one markup child from the switch, then the close. Blazor calls this on each
    /// render of the component. Nothing here caches output, so every call emits the full set of
    /// frames and the renderer diffs them against the previous tree.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The first argument of each builder call is a sequence number. Each source position keeps
        // a fixed, distinct literal so Blazor's diff can match frames between renders. New code
        // needs its own number that no other call in this method already uses, and the numbers
        // must not be computed at runtime.
        __builder.OpenElement(0, "svg");
        // All attributes must be added right after OpenElement and before any child content,
        // because RenderTreeBuilder rejects attributes once a child frame follows. That is why the
        // switch that adds markup comes last.
        __builder.AddAttribute(1, "class", "icon " + Class);
        // Size is boxed as an int and rendered as its decimal text. Width and height share the
        // value, so the square viewBox maps onto the element without distortion or letterboxing.
        __builder.AddAttribute(2, "width", Size);
        __builder.AddAttribute(3, "height", Size);
        // Every coordinate in the switch assumes this 0–24 space. A shape copied from a set drawn
        // on another grid would appear scaled or clipped. For example, the point 12,12 is always
        // the centre, and at Size 18 it lands 9 px from the top-left corner.
        __builder.AddAttribute(4, "viewBox", "0 0 24 24");
        // With fill off on the root, every child inherits an outline-only look. Shapes that need
        // solid areas override fill, and sometimes stroke, on their own element; examples are the
        // dots in "more" and the triangle in "play-screen".
        __builder.AddAttribute(5, "fill", "none");
        // currentColor makes the strokes follow the CSS color of the icon or its ancestors.
        // Tinting therefore comes from the caller's styles, and the markup holds no colours of its
        // own.
        __builder.AddAttribute(6, "stroke", "currentColor");
        __builder.AddAttribute(7, "stroke-width", Stroke);
        // Round caps matter beyond looks. The very short lines such as x1=6 to x2=6.01 in
        // "server", "tag" or "info" render as round dots about one stroke width across only
        // because of this cap style. With butt caps they would all but vanish.
        __builder.AddAttribute(8, "stroke-linecap", "round");
        // Rounds the corners where segments meet, such as the bends of chevrons and check marks,
        // to match the rounded ends.
        __builder.AddAttribute(9, "stroke-linejoin", "round");
        // Marks the svg as decorative so screen readers skip it. Any label the icon stands for
        // must come from the surrounding element, because nothing here adds a title or role.
        __builder.AddAttribute(10, "aria-hidden", "true");
        // Keeps the svg out of the tab order in browsers that would otherwise make inline SVG
        // focusable. A keyboard user tabbing through buttons then does not stop on the icon inside
        // them.
        __builder.AddAttribute(11, "focusable", "false");

        // Each case emits one fixed markup string, and a string switch runs at most one case, so
        // keys never combine. Adding an icon means adding a case with new markup and a fresh
        // sequence number. Renaming a key here silently turns every caller still using the old
        // name into the default dot.
        switch (Name)
        {
            // ----- nav / platform -----
            case "overview":
                // The string is inserted as raw markup, not as text, so it must be well-formed SVG
                // child elements. A stray quote or unclosed tag here would corrupt the rendered
                // svg rather than show up as visible text.
                __builder.AddMarkupContent(12, "<rect x=\"3\" y=\"3\" width=\"7\" height=\"9\" rx=\"1.5\"></rect><rect x=\"14\" y=\"3\" width=\"7\" height=\"5\" rx=\"1.5\"></rect><rect x=\"14\" y=\"12\" width=\"7\" height=\"9\" rx=\"1.5\"></rect><rect x=\"3\" y=\"16\" width=\"7\" height=\"5\" rx=\"1.5\"></rect>");
                break;
            case "screen":
                // "screen", "screen-edit", "play-screen" and "monitor-play" each repeat the same
                // 20 by 14 frame at 2,3 as their own copy. Editing one outline does not change the
                // others.
                __builder.AddMarkupContent(13, "<rect x=\"2\" y=\"3\" width=\"20\" height=\"14\" rx=\"2\"></rect><line x1=\"8\" y1=\"21\" x2=\"16\" y2=\"21\"></line><line x1=\"12\" y1=\"17\" x2=\"12\" y2=\"21\"></line>");
                break;
            case "screen-edit":
                __builder.AddMarkupContent(14, "<rect x=\"2\" y=\"3\" width=\"20\" height=\"14\" rx=\"2\"></rect><line x1=\"8\" y1=\"21\" x2=\"16\" y2=\"21\"></line><line x1=\"12\" y1=\"17\" x2=\"12\" y2=\"21\"></line><path d=\"M9 12.5l1-3 4.5-4.5 2 2L12 11.5z\"></path>");
                break;
            case "play-screen":
                // The triangle sets fill to currentColor on itself to look solid, overriding the
                // root's fill none. It keeps its stroke, so its corners are rounded like the
                // stroked frame around it.
                __builder.AddMarkupContent(15, "<rect x=\"2\" y=\"3\" width=\"20\" height=\"14\" rx=\"2\"></rect><polygon points=\"10 7.5 15 10 10 12.5\" fill=\"currentColor\"></polygon><line x1=\"8\" y1=\"21\" x2=\"16\" y2=\"21\"></line>");
                break;
            case "cube":
                __builder.AddMarkupContent(16, "<path d=\"M21 16V8a2 2 0 0 0-1-1.73l-7-4a2 2 0 0 0-2 0l-7 4A2 2 0 0 0 3 8v8a2 2 0 0 0 1 1.73l7 4a2 2 0 0 0 2 0l7-4A2 2 0 0 0 21 16z\"></path><polyline points=\"3.27 6.96 12 12.01 20.73 6.96\"></polyline><line x1=\"12\" y1=\"22.08\" x2=\"12\" y2=\"12\"></line>");
                break;
            case "bell":
                __builder.AddMarkupContent(17, "<path d=\"M18 8a6 6 0 0 0-12 0c0 7-3 9-3 9h18s-3-2-3-9\"></path><path d=\"M13.73 21a2 2 0 0 1-3.46 0\"></path>");
                break;
            case "bell-rule":
                // Repeats the "bell" paths and adds a circle at 18.5,5.5 with radius 2.5. Its
                // right edge reaches x = 21, and with half the default stroke added it ends near
                // 21.95, still inside the 24-unit box.
                __builder.AddMarkupContent(18, "<path d=\"M18 8a6 6 0 0 0-12 0c0 7-3 9-3 9h18s-3-2-3-9\"></path><path d=\"M13.73 21a2 2 0 0 1-3.46 0\"></path><circle cx=\"18.5\" cy=\"5.5\" r=\"2.5\"></circle>");
                break;
            case "server":
                // Each 6 → 6.01 line is a 0.01-unit segment. With the root's round caps it renders
                // as a dot about 1.9 units across at the default Stroke, and it grows with the
                // Stroke parameter.
                __builder.AddMarkupContent(19, "<rect x=\"2\" y=\"3\" width=\"20\" height=\"7\" rx=\"1.5\"></rect><rect x=\"2\" y=\"14\" width=\"20\" height=\"7\" rx=\"1.5\"></rect><line x1=\"6\" y1=\"6.5\" x2=\"6.01\" y2=\"6.5\"></line><line x1=\"6\" y1=\"17.5\" x2=\"6.01\" y2=\"17.5\"></line>");
                break;
            case "tag":
                __builder.AddMarkupContent(20, "<path d=\"M20.6 13.4l-7.2 7.2a2 2 0 0 1-2.8 0L2 12V2h10l8.6 8.6a2 2 0 0 1 0 2.8z\"></path><line x1=\"7\" y1=\"7\" x2=\"7.01\" y2=\"7\"></line>");
                break;
            case "sim":
                __builder.AddMarkupContent(21, "<rect x=\"4\" y=\"4\" width=\"16\" height=\"16\" rx=\"2\"></rect><path d=\"M4 13h4l2-4 3 8 2-4h5\"></path>");
                break;
            case "gauge":
                // The first arc covers three quarters of a radius-9 circle around 12,12, running
                // from 12,21 to 21,12. The pivot circle is filled solid, and its stroke adds one
                // stroke width to its apparent size.
                __builder.AddMarkupContent(22, "<path d=\"M12 21a9 9 0 1 1 9-9\"></path><path d=\"M12 12l4-4\"></path><circle cx=\"12\" cy=\"12\" r=\"1.2\" fill=\"currentColor\"></circle><path d=\"M21 12h-2\"></path>");
                break;
            case "factory":
                // The three 0.01-unit lines at y = 17 render as round dots through the cap style,
                // spaced 5 units apart at x = 6, 11 and 16.
                __builder.AddMarkupContent(23, "<path d=\"M2 21V10l6 4V10l6 4V6l8 4v11z\"></path><line x1=\"6\" y1=\"17\" x2=\"6\" y2=\"17.01\"></line><line x1=\"11\" y1=\"17\" x2=\"11\" y2=\"17.01\"></line><line x1=\"16\" y1=\"17\" x2=\"16\" y2=\"17.01\"></line>");
                break;
            case "layers":
                __builder.AddMarkupContent(24, "<path d=\"M3 7l9-4 9 4-9 4-9-4z\"></path><path d=\"M3 12l9 4 9-4\"></path><path d=\"M3 17l9 4 9-4\"></path>");
                break;
            case "share":
                __builder.AddMarkupContent(25, "<circle cx=\"12\" cy=\"5\" r=\"2\"></circle><circle cx=\"5\" cy=\"19\" r=\"2\"></circle><circle cx=\"19\" cy=\"19\" r=\"2\"></circle><line x1=\"12\" y1=\"7\" x2=\"5\" y2=\"17\"></line><line x1=\"12\" y1=\"7\" x2=\"19\" y2=\"17\"></line><line x1=\"7\" y1=\"19\" x2=\"17\" y2=\"19\"></line>");
                break;
            case "report":
                __builder.AddMarkupContent(26, "<path d=\"M14 2H6a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V8z\"></path><polyline points=\"14 2 14 8 20 8\"></polyline><line x1=\"8\" y1=\"17\" x2=\"8\" y2=\"14\"></line><line x1=\"12\" y1=\"17\" x2=\"12\" y2=\"11\"></line><line x1=\"16\" y1=\"17\" x2=\"16\" y2=\"13\"></line>");
                break;
            case "trend":
                __builder.AddMarkupContent(27, "<path d=\"M3 3v18h18\"></path><path d=\"M19 9l-5 5-4-4-3 3\"></path>");
                break;
            case "audit":
                __builder.AddMarkupContent(28, "<path d=\"M14 2H6a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V8z\"></path><polyline points=\"14 2 14 8 20 8\"></polyline><line x1=\"16\" y1=\"13\" x2=\"8\" y2=\"13\"></line><line x1=\"16\" y1=\"17\" x2=\"8\" y2=\"17\"></line>");
                break;
            case "pulse":
                __builder.AddMarkupContent(29, "<path d=\"M22 12h-4l-3 9L9 3l-3 9H2\"></path>");
                break;
            case "license":
                __builder.AddMarkupContent(30, "<path d=\"M12 22s8-4 8-10V5l-8-3-8 3v7c0 6 8 10 8 10z\"></path><path d=\"M9 12l2 2 4-4\"></path>");
                break;
            case "users":
                __builder.AddMarkupContent(31, "<path d=\"M17 21v-2a4 4 0 0 0-4-4H5a4 4 0 0 0-4 4v2\"></path><circle cx=\"9\" cy=\"7\" r=\"4\"></circle><path d=\"M23 21v-2a4 4 0 0 0-3-3.87\"></path><path d=\"M16 3.13a4 4 0 0 1 0 7.75\"></path>");
                break;
            case "database":
                __builder.AddMarkupContent(32, "<ellipse cx=\"12\" cy=\"5\" rx=\"9\" ry=\"3\"></ellipse><path d=\"M21 12c0 1.66-4 3-9 3s-9-1.34-9-3\"></path><path d=\"M3 5v14c0 1.66 4 3 9 3s9-1.34 9-3V5\"></path>");
                break;
            case "home":
                // Three open paths build the outline: a roof from 3,10.5 to 21,10.5 peaking at
                // 12,3, walls from y = 9 to 21, and a door from x = 10 to 14.
                __builder.AddMarkupContent(33, "<path d=\"M3 10.5L12 3l9 7.5\"></path><path d=\"M5 9v12h14V9\"></path><path d=\"M10 21v-6h4v6\"></path>");
                break;
            case "wrench":
                __builder.AddMarkupContent(34, "<path d=\"M14.7 6.3a1 1 0 0 0 0 1.4l1.6 1.6a1 1 0 0 0 1.4 0l3.77-3.77a6 6 0 0 1-7.94 7.94l-6.91 6.91a2.12 2.12 0 0 1-3-3l6.91-6.91a6 6 0 0 1 7.94-7.94l-3.76 3.76z\"></path>");
                break;
            case "monitor-play":
                // Uses a filled path triangle where "play-screen" uses a polygon, and adds the
                // vertical stand line that "play-screen" omits. The two keys look alike but are
                // drawn separately.
                __builder.AddMarkupContent(35, "<rect x=\"2\" y=\"3\" width=\"20\" height=\"14\" rx=\"2\"></rect><path d=\"M10 7.5v5l4-2.5z\" fill=\"currentColor\"></path><line x1=\"12\" y1=\"17\" x2=\"12\" y2=\"21\"></line><line x1=\"8\" y1=\"21\" x2=\"16\" y2=\"21\"></line>");
                break;
            case "lock":
                __builder.AddMarkupContent(36, "<rect x=\"3\" y=\"11\" width=\"18\" height=\"11\" rx=\"2\"></rect><path d=\"M7 11V7a5 5 0 0 1 10 0v4\"></path>");
                break;
            case "logout":
                __builder.AddMarkupContent(37, "<path d=\"M9 21H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h4\"></path><polyline points=\"16 17 21 12 16 7\"></polyline><line x1=\"21\" y1=\"12\" x2=\"9\" y2=\"12\"></line>");
                break;
            case "chevron-down":
                // The three chevrons are one 12-unit-tall V with 6-unit arms, pointed down, right
                // or left. Further down, "back" and "next" draw the same left and right points as
                // polylines instead of paths.
                __builder.AddMarkupContent(38, "<path d=\"M6 9l6 6 6-6\"></path>");
                break;
            case "chevron-right":
                __builder.AddMarkupContent(39, "<path d=\"M9 18l6-6-6-6\"></path>");
                break;
            case "chevron-left":
                __builder.AddMarkupContent(40, "<path d=\"M15 18l-6-6 6-6\"></path>");
                break;
            case "menu":
                // Three full-width lines at y = 6, 12 and 18, evenly spaced 6 units apart and
                // centred on the box.
                __builder.AddMarkupContent(41, "<line x1=\"3\" y1=\"6\" x2=\"21\" y2=\"6\"></line><line x1=\"3\" y1=\"12\" x2=\"21\" y2=\"12\"></line><line x1=\"3\" y1=\"18\" x2=\"21\" y2=\"18\"></line>");
                break;
            case "x":
                __builder.AddMarkupContent(42, "<line x1=\"18\" y1=\"6\" x2=\"6\" y2=\"18\"></line><line x1=\"6\" y1=\"6\" x2=\"18\" y2=\"18\"></line>");
                break;
            case "check":
                __builder.AddMarkupContent(43, "<polyline points=\"20 6 9 17 4 12\"></polyline>");
                break;
            case "plus":
                __builder.AddMarkupContent(44, "<line x1=\"12\" y1=\"5\" x2=\"12\" y2=\"19\"></line><line x1=\"5\" y1=\"12\" x2=\"19\" y2=\"12\"></line>");
                break;
            case "fullscreen":
                __builder.AddMarkupContent(45, "<path d=\"M8 3H5a2 2 0 0 0-2 2v3\"></path><path d=\"M21 8V5a2 2 0 0 0-2-2h-3\"></path><path d=\"M3 16v3a2 2 0 0 0 2 2h3\"></path><path d=\"M16 21h3a2 2 0 0 0 2-2v-3\"></path>");
                break;
            case "alert":
                // "alert" and "warn" carry identical markup, as do "image" and "w-image". Changing
                // one leaves its twin as it was.
                __builder.AddMarkupContent(46, "<path d=\"M10.29 3.86L1.82 18a2 2 0 0 0 1.71 3h16.94a2 2 0 0 0 1.71-3L13.71 3.86a2 2 0 0 0-3.42 0z\"></path><line x1=\"12\" y1=\"9\" x2=\"12\" y2=\"13\"></line><line x1=\"12\" y1=\"17\" x2=\"12.01\" y2=\"17\"></line>");
                break;
            case "info":
                __builder.AddMarkupContent(47, "<circle cx=\"12\" cy=\"12\" r=\"10\"></circle><line x1=\"12\" y1=\"16\" x2=\"12\" y2=\"12\"></line><line x1=\"12\" y1=\"8\" x2=\"12.01\" y2=\"8\"></line>");
                break;
            case "wifi-off":
                // The diagonal runs from 1,1 to 23,23. Round caps extend it half a stroke past
                // each end: 0.95 units at the default, leaving 0.05 units to the viewBox edge. Any
                // Stroke above 2 clips the caps at the border; "eye-off" has the same diagonal.
                __builder.AddMarkupContent(48, "<line x1=\"1\" y1=\"1\" x2=\"23\" y2=\"23\"></line><path d=\"M16.72 11.06A10.94 10.94 0 0 1 19 12.55\"></path><path d=\"M5 12.55a10.94 10.94 0 0 1 5.17-2.39\"></path><path d=\"M10.71 5.05A16 16 0 0 1 22.58 9\"></path><path d=\"M1.42 9a15.91 15.91 0 0 1 4.7-2.88\"></path><path d=\"M8.53 16.11a6 6 0 0 1 6.95 0\"></path><line x1=\"12\" y1=\"20\" x2=\"12.01\" y2=\"20\"></line>");
                break;
            case "clock":
                // The polyline draws the clock hands from the centre: up 5 units to 12,7, then
                // down to the right to 15,14.
                __builder.AddMarkupContent(49, "<circle cx=\"12\" cy=\"12\" r=\"9\"></circle><polyline points=\"12 7 12 12 15 14\"></polyline>");
                break;
            case "arrow-right":
                __builder.AddMarkupContent(50, "<line x1=\"5\" y1=\"12\" x2=\"19\" y2=\"12\"></line><polyline points=\"12 5 19 12 12 19\"></polyline>");
                break;
            case "external":
                __builder.AddMarkupContent(51, "<path d=\"M18 13v6a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V8a2 2 0 0 1 2-2h6\"></path><polyline points=\"15 3 21 3 21 9\"></polyline><line x1=\"10\" y1=\"14\" x2=\"21\" y2=\"3\"></line>");
                break;
            case "upload":
                // The open arrow at the top and the vertical line share the point 12,3, so the
                // arrowhead sits on the end of the shaft.
                __builder.AddMarkupContent(52, "<path d=\"M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4\"></path><polyline points=\"17 8 12 3 7 8\"></polyline><line x1=\"12\" y1=\"3\" x2=\"12\" y2=\"15\"></line>");
                break;
            case "rocket":
                __builder.AddMarkupContent(53, "<path d=\"M4.5 16.5c-1.5 1.26-2 5-2 5s3.74-.5 5-2c.71-.84.7-2.13-.09-2.91a2.18 2.18 0 0 0-2.91-.09z\"></path><path d=\"M12 15l-3-3a22 22 0 0 1 2-3.95A12.88 12.88 0 0 1 22 2c0 2.72-.78 7.5-6 11a22.35 22.35 0 0 1-4 2z\"></path><path d=\"M9 12H4s.55-3.03 2-4c1.62-1.08 5 0 5 0\"></path><path d=\"M12 15v5s3.03-.55 4-2c1.08-1.62 0-5 0-5\"></path>");
                break;

            // ----- actions / editor -----
            case "save":
                // The polylines are open shapes with no fill, thanks to the root. They sit inside
                // the outer path, which has a cut corner between 16,3 and 21,8.
                __builder.AddMarkupContent(54, "<path d=\"M19 21H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h11l5 5v11a2 2 0 0 1-2 2z\"></path><polyline points=\"17 21 17 13 7 13 7 21\"></polyline><polyline points=\"7 3 7 8 15 8\"></polyline>");
                break;
            case "undo":
                __builder.AddMarkupContent(55, "<path d=\"M9 14L4 9l5-5\"></path><path d=\"M4 9h10.5a5.5 5.5 0 0 1 0 11H11\"></path>");
                break;
            case "redo":
                __builder.AddMarkupContent(56, "<path d=\"M15 14l5-5-5-5\"></path><path d=\"M20 9H9.5a5.5 5.5 0 0 0 0 11H13\"></path>");
                break;
            case "copy":
                // The rear sheet is an open path that stops at 15,5 and 5,15, just short of the
                // front square's edges at 9, so the two outlines do not cross.
                __builder.AddMarkupContent(57, "<rect x=\"9\" y=\"9\" width=\"12\" height=\"12\" rx=\"2\"></rect><path d=\"M5 15H4a2 2 0 0 1-2-2V4a2 2 0 0 1 2-2h9a2 2 0 0 1 2 2v1\"></path>");
                break;
            case "clipboard":
                __builder.AddMarkupContent(58, "<path d=\"M16 4h2a2 2 0 0 1 2 2v14a2 2 0 0 1-2 2H6a2 2 0 0 1-2-2V6a2 2 0 0 1 2-2h2\"></path><rect x=\"8\" y=\"2\" width=\"8\" height=\"4\" rx=\"1\"></rect>");
                break;
            case "duplicate":
                __builder.AddMarkupContent(59, "<rect x=\"8\" y=\"8\" width=\"13\" height=\"13\" rx=\"2\"></rect><path d=\"M4 16a1 1 0 0 1-1-1V4a1 1 0 0 1 1-1h11a1 1 0 0 1 1 1\"></path><line x1=\"14.5\" y1=\"12\" x2=\"14.5\" y2=\"17\"></line><line x1=\"12\" y1=\"14.5\" x2=\"17\" y2=\"14.5\"></line>");
                break;
            case "trash":
                // One path element can hold two separate vertical strokes because each M starts a
                // new subpath. The same technique appears in later icons such as "grid", "w-pipe"
                // and "w-expansion".
                __builder.AddMarkupContent(60, "<polyline points=\"3 6 5 6 21 6\"></polyline><path d=\"M19 6l-1 14a2 2 0 0 1-2 2H8a2 2 0 0 1-2-2L5 6\"></path><path d=\"M10 11v6M14 11v6\"></path><path d=\"M9 6V4a1 1 0 0 1 1-1h4a1 1 0 0 1 1 1v2\"></path>");
                break;
            case "unlock":
                __builder.AddMarkupContent(61, "<rect x=\"3\" y=\"11\" width=\"18\" height=\"11\" rx=\"2\"></rect><path d=\"M7 11V7a5 5 0 0 1 9.9-1\"></path>");
                break;
            case "more":
                // The dots set stroke none and fill currentColor, so their size is exactly r = 1.6
                // units and does not change with the Stroke parameter. The 0.01-unit lines used
                // elsewhere do change with it.
                __builder.AddMarkupContent(62, "<circle cx=\"5\" cy=\"12\" r=\"1.6\" fill=\"currentColor\" stroke=\"none\"></circle><circle cx=\"12\" cy=\"12\" r=\"1.6\" fill=\"currentColor\" stroke=\"none\"></circle><circle cx=\"19\" cy=\"12\" r=\"1.6\" fill=\"currentColor\" stroke=\"none\"></circle>");
                break;
            case "search":
                __builder.AddMarkupContent(63, "<circle cx=\"11\" cy=\"11\" r=\"7\"></circle><line x1=\"20.5\" y1=\"20.5\" x2=\"16\" y2=\"16\"></line>");
                break;
            case "minus":
                __builder.AddMarkupContent(64, "<line x1=\"5\" y1=\"12\" x2=\"19\" y2=\"12\"></line>");
                break;
            case "magnet":
                __builder.AddMarkupContent(65, "<path d=\"M6 3h3.5v8a2.5 2.5 0 0 0 5 0V3H18v8a6 6 0 0 1-12 0z\"></path><line x1=\"6\" y1=\"7\" x2=\"9.5\" y2=\"7\"></line><line x1=\"14.5\" y1=\"7\" x2=\"18\" y2=\"7\"></line>");
                break;
            case "grid":
                // The divider lines at 9 and 15 split the 3–21 frame into thirds, giving nine
                // equal 6-unit cells.
                __builder.AddMarkupContent(66, "<rect x=\"3\" y=\"3\" width=\"18\" height=\"18\" rx=\"2\"></rect><path d=\"M3 9h18M3 15h18M9 3v18M15 3v18\"></path>");
                break;
            case "to-front":
                // "to-front" and "to-back" add a horizontal bar to the arrow shapes used by
                // "forward" and "backward". The bar sits at the end the arrow points to.
                __builder.AddMarkupContent(67, "<line x1=\"5\" y1=\"4\" x2=\"19\" y2=\"4\"></line><line x1=\"12\" y1=\"21\" x2=\"12\" y2=\"8\"></line><polyline points=\"7 13 12 8 17 13\"></polyline>");
                break;
            case "forward":
                __builder.AddMarkupContent(68, "<line x1=\"12\" y1=\"19\" x2=\"12\" y2=\"5\"></line><polyline points=\"6 11 12 5 18 11\"></polyline>");
                break;
            case "backward":
                __builder.AddMarkupContent(69, "<line x1=\"12\" y1=\"5\" x2=\"12\" y2=\"19\"></line><polyline points=\"6 13 12 19 18 13\"></polyline>");
                break;
            case "to-back":
                __builder.AddMarkupContent(70, "<line x1=\"5\" y1=\"20\" x2=\"19\" y2=\"20\"></line><line x1=\"12\" y1=\"3\" x2=\"12\" y2=\"16\"></line><polyline points=\"7 11 12 16 17 11\"></polyline>");
                break;
            case "align-left":
                // Each align icon draws a guide line and two bars placed against it. Here both
                // bars start at x = 8, 4 units right of the guide at x = 4; "align-right" mirrors
                // this with both bars ending at x = 16, 4 units left of x = 20.
                __builder.AddMarkupContent(71, "<line x1=\"4\" y1=\"3\" x2=\"4\" y2=\"21\"></line><rect x=\"8\" y=\"6\" width=\"12\" height=\"4\" rx=\"1\"></rect><rect x=\"8\" y=\"14\" width=\"7\" height=\"4\" rx=\"1\"></rect>");
                break;
            case "align-hcenter":
                // Both bars centre on the guide at x = 12: the first spans 5–19 and the second
                // 8–16. "align-vcenter" does the same vertically around y = 12.
                __builder.AddMarkupContent(72, "<line x1=\"12\" y1=\"3\" x2=\"12\" y2=\"21\"></line><rect x=\"5\" y=\"6\" width=\"14\" height=\"4\" rx=\"1\"></rect><rect x=\"8\" y=\"14\" width=\"8\" height=\"4\" rx=\"1\"></rect>");
                break;
            case "align-right":
                __builder.AddMarkupContent(73, "<line x1=\"20\" y1=\"3\" x2=\"20\" y2=\"21\"></line><rect x=\"4\" y=\"6\" width=\"12\" height=\"4\" rx=\"1\"></rect><rect x=\"9\" y=\"14\" width=\"7\" height=\"4\" rx=\"1\"></rect>");
                break;
            case "align-top":
                __builder.AddMarkupContent(74, "<line x1=\"3\" y1=\"4\" x2=\"21\" y2=\"4\"></line><rect x=\"6\" y=\"8\" width=\"4\" height=\"12\" rx=\"1\"></rect><rect x=\"14\" y=\"8\" width=\"4\" height=\"7\" rx=\"1\"></rect>");
                break;
            case "align-vcenter":
                __builder.AddMarkupContent(75, "<line x1=\"3\" y1=\"12\" x2=\"21\" y2=\"12\"></line><rect x=\"6\" y=\"5\" width=\"4\" height=\"14\" rx=\"1\"></rect><rect x=\"14\" y=\"8\" width=\"4\" height=\"8\" rx=\"1\"></rect>");
                break;
            case "align-bottom":
                __builder.AddMarkupContent(76, "<line x1=\"3\" y1=\"20\" x2=\"21\" y2=\"20\"></line><rect x=\"6\" y=\"4\" width=\"4\" height=\"12\" rx=\"1\"></rect><rect x=\"14\" y=\"9\" width=\"4\" height=\"7\" rx=\"1\"></rect>");
                break;
            case "move":
                // Four open arrowheads sit at the ends of two crossing lines that span the full
                // 2–22 range through the centre.
                __builder.AddMarkupContent(77, "<polyline points=\"5 9 2 12 5 15\"></polyline><polyline points=\"9 5 12 2 15 5\"></polyline><polyline points=\"15 19 12 22 9 19\"></polyline><polyline points=\"19 9 22 12 19 15\"></polyline><line x1=\"2\" y1=\"12\" x2=\"22\" y2=\"12\"></line><line x1=\"12\" y1=\"2\" x2=\"12\" y2=\"22\"></line>");
                break;
            case "rotate":
                // The arc is most of a radius-9 circle ending at 21,8. The second path is the
                // arrowhead corner at 21,3, so both pieces meet at the same point.
                __builder.AddMarkupContent(78, "<path d=\"M21 12a9 9 0 1 1-9-9c2.52 0 4.93 1 6.74 2.74L21 8\"></path><path d=\"M21 3v5h-5\"></path>");
                break;
            case "scale":
                __builder.AddMarkupContent(79, "<polyline points=\"15 3 21 3 21 9\"></polyline><polyline points=\"9 21 3 21 3 15\"></polyline><line x1=\"21\" y1=\"3\" x2=\"14\" y2=\"10\"></line><line x1=\"3\" y1=\"21\" x2=\"10\" y2=\"14\"></line>");
                break;
            case "frame":
                // Reuses the four corner brackets of "fullscreen" as copied paths and adds a
                // centre circle of radius 3.
                __builder.AddMarkupContent(80, "<path d=\"M8 3H5a2 2 0 0 0-2 2v3\"></path><path d=\"M21 8V5a2 2 0 0 0-2-2h-3\"></path><path d=\"M3 16v3a2 2 0 0 0 2 2h3\"></path><path d=\"M16 21h3a2 2 0 0 0 2-2v-3\"></path><circle cx=\"12\" cy=\"12\" r=\"3\"></circle>");
                break;
            case "file-plus":
                __builder.AddMarkupContent(81, "<path d=\"M14 2H6a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V8z\"></path><polyline points=\"14 2 14 8 20 8\"></polyline><line x1=\"12\" y1=\"18\" x2=\"12\" y2=\"12\"></line><line x1=\"9\" y1=\"15\" x2=\"15\" y2=\"15\"></line>");
                break;
            case "crosshair":
                __builder.AddMarkupContent(82, "<circle cx=\"12\" cy=\"12\" r=\"8\"></circle><line x1=\"12\" y1=\"1\" x2=\"12\" y2=\"6\"></line><line x1=\"12\" y1=\"18\" x2=\"12\" y2=\"23\"></line><line x1=\"1\" y1=\"12\" x2=\"6\" y2=\"12\"></line><line x1=\"18\" y1=\"12\" x2=\"23\" y2=\"12\"></line>");
                break;

            // ----- designer widgets -----
            case "w-value":
                // Keys with the w- prefix are widget shapes. The prefix is part of the key, so
                // "value" without it falls to the default dot.
                __builder.AddMarkupContent(83, "<rect x=\"2\" y=\"5\" width=\"20\" height=\"14\" rx=\"2\"></rect><path d=\"M6 10l1.5-1v6\"></path><path d=\"M10.5 9h3v3h-3v3h3\"></path><rect x=\"16\" y=\"9\" width=\"2.5\" height=\"6\" rx=\".5\"></rect>");
                break;
            case "w-label":
                __builder.AddMarkupContent(84, "<path d=\"M3 7h12l5 5-5 5H3z\"></path><line x1=\"7\" y1=\"12\" x2=\"12\" y2=\"12\"></line>");
                break;
            case "w-text":
                __builder.AddMarkupContent(85, "<polyline points=\"5 7 5 4 19 4 19 7\"></polyline><line x1=\"12\" y1=\"4\" x2=\"12\" y2=\"20\"></line><line x1=\"9\" y1=\"20\" x2=\"15\" y2=\"20\"></line>");
                break;
            case "w-bar":
                // The inner bar is filled with stroke none, so its edges are exact. It sits 2.5
                // units inside the outline on the left and top: the outline starts at 2,8 and the
                // bar at 4.5,10.5.
                __builder.AddMarkupContent(86, "<rect x=\"2\" y=\"8\" width=\"20\" height=\"8\" rx=\"1.5\"></rect><rect x=\"4.5\" y=\"10.5\" width=\"10\" height=\"3\" rx=\".5\" fill=\"currentColor\" stroke=\"none\"></rect>");
                break;
            case "w-lamp":
                __builder.AddMarkupContent(87, "<path d=\"M9 18h6\"></path><path d=\"M10 21.5h4\"></path><path d=\"M12 2.5a6.5 6.5 0 0 0-3.8 11.8c.5.4.8 1 .8 1.7v.5h6V16c0-.7.3-1.3.8-1.7A6.5 6.5 0 0 0 12 2.5z\"></path>");
                break;
            case "w-button":
                // rx 6 on a 12-unit-high rectangle is half its height, which makes both ends full
                // semicircles. The filled knob sits 3 units from the right end's centre line at x
                // = 15.
                __builder.AddMarkupContent(88, "<rect x=\"3\" y=\"6\" width=\"18\" height=\"12\" rx=\"6\"></rect><circle cx=\"15\" cy=\"12\" r=\"3\" fill=\"currentColor\" stroke=\"none\"></circle>");
                break;
            case "w-setpoint":
                __builder.AddMarkupContent(89, "<rect x=\"2\" y=\"6\" width=\"20\" height=\"12\" rx=\"2\"></rect><line x1=\"6.5\" y1=\"9\" x2=\"6.5\" y2=\"15\"></line><polyline points=\"15 10.5 17 8.5 19 10.5\"></polyline><polyline points=\"15 13.5 17 15.5 19 13.5\"></polyline>");
                break;
            case "w-shape":
                __builder.AddMarkupContent(90, "<rect x=\"3\" y=\"3\" width=\"10\" height=\"10\" rx=\"1.5\"></rect><circle cx=\"16\" cy=\"16\" r=\"5\"></circle>");
                break;
            case "w-motor":
                __builder.AddMarkupContent(91, "<circle cx=\"12\" cy=\"12\" r=\"9\"></circle><polyline points=\"8 16 8 8 12 13 16 8 16 16\"></polyline>");
                break;
            case "w-pump":
                __builder.AddMarkupContent(92, "<circle cx=\"11\" cy=\"13\" r=\"7\"></circle><polyline points=\"11 6 21 6 21 9\"></polyline><path d=\"M6 19l-2 3h14l-2-3\"></path>");
                break;
            case "w-fan":
                // Three curved blades start at the centre 12,12 inside a radius-9.5 ring. Each
                // blade is a closed path, but none sets a fill, so they stay outlines.
                __builder.AddMarkupContent(93, "<circle cx=\"12\" cy=\"12\" r=\"9.5\"></circle><path d=\"M12 12c-.8-3.2.4-6.2 2.8-6.3 2.1-.1 2.4 3.3-2.8 6.3z\"></path><path d=\"M12 12c3.1 1 5 3.5 3.9 5.6-1 1.8-4.1.4-3.9-5.6z\"></path><path d=\"M12 12c-2.3 2.3-5.5 2.8-6.6.7-1-1.9 1.7-3.8 6.6-.7z\"></path>");
                break;
            case "w-mixer":
                __builder.AddMarkupContent(94, "<path d=\"M5 6v11a3 3 0 0 0 3 3h8a3 3 0 0 0 3-3V6\"></path><line x1=\"3\" y1=\"6\" x2=\"21\" y2=\"6\"></line><line x1=\"12\" y1=\"2\" x2=\"12\" y2=\"16\"></line><path d=\"M8 16l4-2 4 2\"></path>");
                break;
            case "w-compressor":
                __builder.AddMarkupContent(95, "<circle cx=\"12\" cy=\"12\" r=\"9\"></circle><line x1=\"4.2\" y1=\"7.5\" x2=\"19.8\" y2=\"10\"></line><line x1=\"4.2\" y1=\"16.5\" x2=\"19.8\" y2=\"14\"></line>");
                break;
            case "w-conveyor":
                // rx 3 on a 6-high belt rounds its ends fully. The three rollers sit on its centre
                // line at y = 15 with fill and no stroke, so they stay 2 units wide at any Stroke.
                __builder.AddMarkupContent(96, "<rect x=\"2\" y=\"12\" width=\"20\" height=\"6\" rx=\"3\"></rect><circle cx=\"5\" cy=\"15\" r=\"1\" fill=\"currentColor\" stroke=\"none\"></circle><circle cx=\"12\" cy=\"15\" r=\"1\" fill=\"currentColor\" stroke=\"none\"></circle><circle cx=\"19\" cy=\"15\" r=\"1\" fill=\"currentColor\" stroke=\"none\"></circle><rect x=\"5\" y=\"6\" width=\"5\" height=\"5\" rx=\".5\"></rect><rect x=\"13\" y=\"7\" width=\"4\" height=\"4\" rx=\".5\"></rect>");
                break;
            case "w-tank":
                __builder.AddMarkupContent(97, "<path d=\"M5 6c0-1.7 3.1-3 7-3s7 1.3 7 3v12c0 1.7-3.1 3-7 3s-7-1.3-7-3z\"></path><path d=\"M5 13c0 1.7 3.1 3 7 3s7-1.3 7-3\"></path>");
                break;
            case "w-vessel":
                // rx 6 on a 12-wide rectangle makes the top and bottom full semicircles. The
                // horizontal line at y = 12 is not at the visual middle of the 2–20 body, which
                // would be 11.
                __builder.AddMarkupContent(98, "<rect x=\"6\" y=\"2\" width=\"12\" height=\"18\" rx=\"6\"></rect><path d=\"M8 20l-1 2M16 20l1 2\"></path><line x1=\"6\" y1=\"12\" x2=\"18\" y2=\"12\"></line>");
                break;
            case "w-silo":
                __builder.AddMarkupContent(99, "<path d=\"M5 3h14v10l-5 6v2h-4v-2l-5-6z\"></path><line x1=\"5\" y1=\"8\" x2=\"19\" y2=\"8\"></line>");
                break;
            case "w-heatx":
                __builder.AddMarkupContent(100, "<circle cx=\"12\" cy=\"12\" r=\"9\"></circle><polyline points=\"3 12 7 12 9 8.5 12 15.5 15 8.5 17 12 21 12\"></polyline>");
                break;
            case "w-valve":
                // The path runs down the left edge, diagonally up to the right, down the right
                // edge and closes back. This forms two triangles meeting at 12,12. The gate,
                // control, motor-operated and check valve keys reuse this outline, shifted lower
                // and sometimes shortened, to leave room above.
                __builder.AddMarkupContent(101, "<path d=\"M3 7v10l18-10v10z\"></path>");
                break;
            case "w-gatevalve":
                __builder.AddMarkupContent(102, "<path d=\"M3 10v10l18-10v10z\"></path><line x1=\"12\" y1=\"15\" x2=\"12\" y2=\"5\"></line><line x1=\"8\" y1=\"5\" x2=\"16\" y2=\"5\"></line>");
                break;
            case "w-ctrlvalve":
                // This valve body is 9 units tall instead of 10, so its crossing point moves to
                // 12,16.5. That is where the stem starts, under a half-ellipse cap from x = 6 to
                // 18 at y = 9.
                __builder.AddMarkupContent(103, "<path d=\"M3 12v9l18-9v9z\"></path><line x1=\"12\" y1=\"16.5\" x2=\"12\" y2=\"9\"></line><path d=\"M6 9a6 5.5 0 0 1 12 0z\"></path>");
                break;
            case "w-mov":
                __builder.AddMarkupContent(104, "<path d=\"M3 13v8l18-8v8z\"></path><line x1=\"12\" y1=\"17\" x2=\"12\" y2=\"10\"></line><rect x=\"7.5\" y=\"2\" width=\"9\" height=\"8\" rx=\"1\"></rect><polyline points=\"9.75 8 9.75 4.5 12 6.5 14.25 4.5 14.25 8\"></polyline>");
                break;
            case "w-pipe":
                __builder.AddMarkupContent(105, "<path d=\"M2 9h20M2 15h20\"></path><path d=\"M6 7v10M18 7v10\"></path>");
                break;
            case "w-flowpipe":
                __builder.AddMarkupContent(106, "<path d=\"M2 12h3M8 12h3M14 12h4\"></path><polyline points=\"15 7 20 12 15 17\"></polyline>");
                break;
            case "w-instrument":
                __builder.AddMarkupContent(107, "<circle cx=\"12\" cy=\"12\" r=\"9\"></circle><line x1=\"3\" y1=\"12\" x2=\"21\" y2=\"12\"></line>");
                break;
            case "w-htank":
                // rx 5.5 on an 11-high rectangle rounds the ends fully. The legs drop from its
                // bottom at y = 16 to feet at y = 20.
                __builder.AddMarkupContent(108, "<rect x=\"2\" y=\"5\" width=\"20\" height=\"11\" rx=\"5.5\"></rect><path d=\"M6 16v4M18 16v4\"></path><line x1=\"4\" y1=\"20\" x2=\"8\" y2=\"20\"></line><line x1=\"16\" y1=\"20\" x2=\"20\" y2=\"20\"></line>");
                break;
            case "w-coolingtower":
                __builder.AddMarkupContent(109, "<path d=\"M5 21c1.8-4.5 1.8-9 0-14h14c-1.8 5-1.8 9.5 0 14z\"></path><path d=\"M9 5c0-1.2 1-1.3 1-2.5M14 5c0-1.2 1-1.3 1-2.5\"></path>");
                break;
            case "w-reactor":
                __builder.AddMarkupContent(110, "<rect x=\"6\" y=\"3\" width=\"12\" height=\"17\" rx=\"5\"></rect><path d=\"M4 8v8M20 8v8\"></path><line x1=\"12\" y1=\"1\" x2=\"12\" y2=\"3\"></line><path d=\"M9 20l-1 2.5M15 20l1 2.5\"></path>");
                break;
            case "w-separator":
                __builder.AddMarkupContent(111, "<path d=\"M6 3h12v6l-4 8v4h-4v-4L6 9z\"></path><path d=\"M18 5h4\"></path><line x1=\"6\" y1=\"9\" x2=\"18\" y2=\"9\"></line>");
                break;
            case "w-scrubber":
                __builder.AddMarkupContent(112, "<rect x=\"7\" y=\"2\" width=\"10\" height=\"20\" rx=\"3\"></rect><line x1=\"7\" y1=\"8\" x2=\"17\" y2=\"8\"></line><line x1=\"7\" y1=\"16\" x2=\"17\" y2=\"16\"></line><path d=\"M7 8l10 8M17 8L7 16\"></path>");
                break;
            case "w-turbine":
                __builder.AddMarkupContent(113, "<path d=\"M5 8l14-4v16L5 16z\"></path><path d=\"M1 12h4M19 12h4\"></path>");
                break;
            case "w-centrifuge":
                __builder.AddMarkupContent(114, "<circle cx=\"12\" cy=\"12\" r=\"9\"></circle><circle cx=\"12\" cy=\"7.5\" r=\"1.6\"></circle><circle cx=\"8.1\" cy=\"14.2\" r=\"1.6\"></circle><circle cx=\"15.9\" cy=\"14.2\" r=\"1.6\"></circle>");
                break;
            case "w-checkvalve":
                // The second path repeats the left half of the valve outline: from 3,7 to 3,17 and
                // to the crossing at 12,12. It fills that half with stroke none, so one side reads
                // solid without a thicker edge.
                __builder.AddMarkupContent(115, "<path d=\"M3 7v10l18-10v10z\"></path><path d=\"M3 7v10l9-5z\" fill=\"currentColor\" stroke=\"none\"></path>");
                break;
            case "w-butterfly":
                __builder.AddMarkupContent(116, "<path d=\"M2 12h4M18 12h4\"></path><circle cx=\"12\" cy=\"12\" r=\"6\"></circle><line x1=\"8\" y1=\"16\" x2=\"16\" y2=\"8\"></line>");
                break;
            case "w-damper":
                __builder.AddMarkupContent(117, "<rect x=\"3\" y=\"4\" width=\"18\" height=\"16\" rx=\"1\"></rect><path d=\"M6 9.5l12-2.5M6 14l12-2.5M6 18.5l12-2.5\"></path>");
                break;
            case "w-elbow":
                __builder.AddMarkupContent(118, "<path d=\"M3 21v-9a9 9 0 0 1 9-9h9\"></path><path d=\"M9 21v-8a4 4 0 0 1 4-4h8\"></path>");
                break;
            case "w-tee":
                __builder.AddMarkupContent(119, "<path d=\"M2 8h20M2 14h7v8M22 14h-7v8\"></path>");
                break;
            case "w-expansion":
                __builder.AddMarkupContent(120, "<path d=\"M2 9h5M2 15h5M17 9h5M17 15h5\"></path><path d=\"M7 7v10M17 7v10\"></path><path d=\"M7 9l2.5-2 2.5 2 2.5-2 2.5 2M7 15l2.5 2 2.5-2 2.5 2 2.5-2\"></path>");
                break;
            case "w-reducer":
                __builder.AddMarkupContent(121, "<path d=\"M2 6h6l8 3h6M2 18h6l8-3h6\"></path>");
                break;
            case "w-transformer":
                // Two radius-6 circles with centres 6 units apart overlap by half their width.
                // Each circle's edge passes through the other's centre.
                __builder.AddMarkupContent(122, "<circle cx=\"9\" cy=\"12\" r=\"6\"></circle><circle cx=\"15\" cy=\"12\" r=\"6\"></circle>");
                break;
            case "w-mcc":
                __builder.AddMarkupContent(123, "<rect x=\"4\" y=\"2\" width=\"16\" height=\"20\" rx=\"1\"></rect><line x1=\"12\" y1=\"2\" x2=\"12\" y2=\"22\"></line><line x1=\"4\" y1=\"8.5\" x2=\"20\" y2=\"8.5\"></line><line x1=\"4\" y1=\"15\" x2=\"20\" y2=\"15\"></line><path d=\"M9.5 5v1.5M14.5 5v1.5M9.5 11.5V13M14.5 11.5V13\"></path>");
                break;
            case "w-vfd":
                // The single path repeats a wave of one up-and-down pair every 4 units from x = 6
                // to 18, inside a frame with rounded corners.
                __builder.AddMarkupContent(124, "<rect x=\"3\" y=\"3\" width=\"18\" height=\"18\" rx=\"2\"></rect><path d=\"M6 12c1-3 3-3 4 0s3 3 4 0 3-3 4 0\"></path>");
                break;
            case "w-generator":
                __builder.AddMarkupContent(125, "<circle cx=\"12\" cy=\"12\" r=\"9\"></circle><path d=\"M15.5 9.5a4 4 0 1 0 .5 3.5h-3.5\"></path>");
                break;
            case "w-stacklight":
                __builder.AddMarkupContent(126, "<rect x=\"9\" y=\"2\" width=\"6\" height=\"15\" rx=\"1.5\"></rect><line x1=\"9\" y1=\"7\" x2=\"15\" y2=\"7\"></line><line x1=\"9\" y1=\"12\" x2=\"15\" y2=\"12\"></line><line x1=\"12\" y1=\"17\" x2=\"12\" y2=\"20\"></line><line x1=\"8\" y1=\"21\" x2=\"16\" y2=\"21\"></line>");
                break;
            case "w-pressgauge":
                __builder.AddMarkupContent(127, "<circle cx=\"12\" cy=\"10\" r=\"7\"></circle><path d=\"M12 10l3-3\"></path><line x1=\"12\" y1=\"17\" x2=\"12\" y2=\"22\"></line>");
                break;
            case "w-tempprobe":
                __builder.AddMarkupContent(128, "<path d=\"M14 14.76V3.5a2.5 2.5 0 0 0-5 0v11.26a4.5 4.5 0 1 0 5 0z\"></path>");
                break;
            case "w-flowmeter":
                __builder.AddMarkupContent(129, "<path d=\"M2 12h4M18 12h4\"></path><circle cx=\"12\" cy=\"12\" r=\"6\"></circle><polyline points=\"10.5 9 13.5 12 10.5 15\"></polyline>");
                break;
            case "w-leveltx":
                __builder.AddMarkupContent(130, "<rect x=\"3\" y=\"3\" width=\"11\" height=\"18\" rx=\"2\"></rect><path d=\"M3 13h11\"></path><path d=\"M19 6v12M17 8l2-2 2 2M17 16l2 2 2-2\"></path>");
                break;
            case "w-beacon":
                __builder.AddMarkupContent(131, "<path d=\"M7 18v-6a5 5 0 0 1 10 0v6\"></path><rect x=\"5\" y=\"18\" width=\"14\" height=\"3\" rx=\"1\"></rect><path d=\"M12 2v2M4.5 5l1.4 1.4M19.5 5l-1.4 1.4\"></path>");
                break;
            case "w-boiler":
                __builder.AddMarkupContent(132, "<rect x=\"4\" y=\"6\" width=\"16\" height=\"15\" rx=\"2\"></rect><path d=\"M8 6V3M16 6V3\"></path><path d=\"M12 18a3 3 0 0 0 3-3c0-2-3-5-3-5s-3 3-3 5a3 3 0 0 0 3 3z\"></path>");
                break;
            case "w-furnace":
                __builder.AddMarkupContent(133, "<path d=\"M3 21V9l9-6 9 6v12z\"></path><path d=\"M12 18a2.5 2.5 0 0 0 2.5-2.5c0-1.6-2.5-4-2.5-4s-2.5 2.4-2.5 4A2.5 2.5 0 0 0 12 18z\"></path>");
                break;
            case "w-chiller":
                __builder.AddMarkupContent(134, "<rect x=\"3\" y=\"3\" width=\"18\" height=\"18\" rx=\"2\"></rect><path d=\"M12 7v10M7.7 9.5l8.6 5M7.7 14.5l8.6-5\"></path>");
                break;

            // ----- script editor / runner -----
            case "code":
                __builder.AddMarkupContent(135, "<polyline points=\"16 18 22 12 16 6\"></polyline><polyline points=\"8 6 2 12 8 18\"></polyline>");
                break;
            case "script":
                // Reuses the document outline from "report", "audit" and "file-plus" as its own
                // copy, and adds a pair of angle brackets centred at x = 12.
                __builder.AddMarkupContent(136, "<path d=\"M14 2H6a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V8z\"></path><polyline points=\"14 2 14 8 20 8\"></polyline><polyline points=\"10 13 8 15 10 17\"></polyline><polyline points=\"14 13 16 15 14 17\"></polyline>");
                break;
            case "play":
                // The polygon closes by itself, so repeating the first point only makes the
                // closing edge zero-length. The shape is still outline-only because the root sets
                // fill none.
                __builder.AddMarkupContent(137, "<polygon points=\"6 4 20 12 6 20 6 4\"></polygon>");
                break;
            case "pause":
                __builder.AddMarkupContent(138, "<rect x=\"6\" y=\"4\" width=\"4\" height=\"16\" rx=\"1\"></rect><rect x=\"14\" y=\"4\" width=\"4\" height=\"16\" rx=\"1\"></rect>");
                break;
            case "stop":
                __builder.AddMarkupContent(139, "<rect x=\"5\" y=\"5\" width=\"14\" height=\"14\" rx=\"1.5\"></rect>");
                break;
            case "link":
                __builder.AddMarkupContent(140, "<path d=\"M10 13a5 5 0 0 0 7.54.54l3-3a5 5 0 0 0-7.07-7.07l-1.72 1.71\"></path><path d=\"M14 11a5 5 0 0 0-7.54-.54l-3 3a5 5 0 0 0 7.07 7.07l1.71-1.71\"></path>");
                break;
            case "zap":
                __builder.AddMarkupContent(141, "<polygon points=\"13 2 3 14 12 14 11 22 21 10 12 10 13 2\"></polygon>");
                break;
            case "eye":
                __builder.AddMarkupContent(142, "<path d=\"M1 12s4-8 11-8 11 8 11 8-4 8-11 8-11-8-11-8z\"></path><circle cx=\"12\" cy=\"12\" r=\"3\"></circle>");
                break;
            case "eye-off":
                __builder.AddMarkupContent(143, "<path d=\"M17.94 17.94A10.07 10.07 0 0 1 12 20c-7 0-11-8-11-8a18.45 18.45 0 0 1 5.06-5.94\"></path><path d=\"M9.9 4.24A9.12 9.12 0 0 1 12 4c7 0 11 8 11 8a18.5 18.5 0 0 1-2.16 3.19\"></path><line x1=\"1\" y1=\"1\" x2=\"23\" y2=\"23\"></line>");
                break;
            case "history":
                __builder.AddMarkupContent(144, "<path d=\"M3 3v5h5\"></path><path d=\"M3.05 13A9 9 0 1 0 6 5.3L3 8\"></path><polyline points=\"12 7 12 12 15 15\"></polyline>");
                break;
            case "folder":
                __builder.AddMarkupContent(145, "<path d=\"M22 19a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h5l2 3h9a2 2 0 0 1 2 2z\"></path>");
                break;
            case "popup":
                // The inner rectangle sits 5 units from the outer frame on the left and top and 2
                // on the right, leaving room at the lower right.
                __builder.AddMarkupContent(146, "<rect x=\"3\" y=\"3\" width=\"18\" height=\"18\" rx=\"2\"></rect><rect x=\"8\" y=\"8\" width=\"11\" height=\"9\" rx=\"1\"></rect>");
                break;
            case "symbol":
                __builder.AddMarkupContent(147, "<path d=\"M12 2l9 5v10l-9 5-9-5V7z\"></path><path d=\"M12 22V12\"></path><path d=\"M21 7l-9 5-9-5\"></path>");
                break;
            case "group":
                __builder.AddMarkupContent(148, "<rect x=\"2\" y=\"2\" width=\"9\" height=\"9\" rx=\"1\"></rect><rect x=\"13\" y=\"13\" width=\"9\" height=\"9\" rx=\"1\"></rect><path d=\"M11 6.5h4.5a1.5 1.5 0 0 1 1.5 1.5v5\"></path>");
                break;
            case "ungroup":
                __builder.AddMarkupContent(149, "<rect x=\"2\" y=\"2\" width=\"9\" height=\"9\" rx=\"1\"></rect><rect x=\"13\" y=\"13\" width=\"9\" height=\"9\" rx=\"1\"></rect>");
                // Draws the same two squares as "group" but without the connecting path, so the
                // two keys differ only by that path.
                break;
            case "distribute-h":
                __builder.AddMarkupContent(150, "<rect x=\"4\" y=\"6\" width=\"4\" height=\"12\" rx=\"1\"></rect><rect x=\"16\" y=\"6\" width=\"4\" height=\"12\" rx=\"1\"></rect><line x1=\"12\" y1=\"3\" x2=\"12\" y2=\"21\"></line>");
                break;
            case "distribute-v":
                __builder.AddMarkupContent(151, "<rect x=\"6\" y=\"4\" width=\"12\" height=\"4\" rx=\"1\"></rect><rect x=\"6\" y=\"16\" width=\"12\" height=\"4\" rx=\"1\"></rect><line x1=\"3\" y1=\"12\" x2=\"21\" y2=\"12\"></line>");
                break;

            // ----- misc -----
            case "back":
                // Draws the same points as "chevron-left", as a polyline rather than a path.
                __builder.AddMarkupContent(152, "<polyline points=\"15 18 9 12 15 6\"></polyline>");
                break;
            case "next":
                __builder.AddMarkupContent(153, "<polyline points=\"9 18 15 12 9 6\"></polyline>");
                break;
            case "warn":
                __builder.AddMarkupContent(154, "<path d=\"M10.29 3.86L1.82 18a2 2 0 0 0 1.71 3h16.94a2 2 0 0 0 1.71-3L13.71 3.86a2 2 0 0 0-3.42 0z\"></path><line x1=\"12\" y1=\"9\" x2=\"12\" y2=\"13\"></line><line x1=\"12\" y1=\"17\" x2=\"12.01\" y2=\"17\"></line>");
                break;
            case "palette":
                __builder.AddMarkupContent(155, "<circle cx=\"13.5\" cy=\"6.5\" r=\"1.5\"></circle><circle cx=\"17.5\" cy=\"10.5\" r=\"1.5\"></circle><circle cx=\"8.5\" cy=\"7.5\" r=\"1.5\"></circle><circle cx=\"6.5\" cy=\"12.5\" r=\"1.5\"></circle><path d=\"M12 2C6.5 2 2 6.5 2 12s4.5 10 10 10c.93 0 1.5-.75 1.5-1.5 0-.4-.15-.74-.4-1-.25-.26-.4-.6-.4-1 0-.83.67-1.5 1.5-1.5H16c3.31 0 6-2.69 6-6 0-4.96-4.49-9-10-9z\"></path>");
                break;
            case "image":
                __builder.AddMarkupContent(156, "<rect x=\"3\" y=\"3\" width=\"18\" height=\"18\" rx=\"2\"></rect><circle cx=\"8.5\" cy=\"8.5\" r=\"1.5\"></circle><polyline points=\"21 15 16 10 5 21\"></polyline>");
                break;
            case "list":
                __builder.AddMarkupContent(157, "<line x1=\"8\" y1=\"6\" x2=\"21\" y2=\"6\"></line><line x1=\"8\" y1=\"12\" x2=\"21\" y2=\"12\"></line><line x1=\"8\" y1=\"18\" x2=\"21\" y2=\"18\"></line><circle cx=\"4\" cy=\"6\" r=\"1\"></circle><circle cx=\"4\" cy=\"12\" r=\"1\"></circle><circle cx=\"4\" cy=\"18\" r=\"1\"></circle>");
                break;
            case "w-chart":
                // opacity .55 dims the second series relative to the first while both still draw
                // in currentColor.
                __builder.AddMarkupContent(158, "<rect x=\"2\" y=\"3\" width=\"20\" height=\"18\" rx=\"2\"></rect><polyline points=\"5 15 9 10 13 13 19 7\"></polyline><polyline points=\"5 18 10 16 14 17 19 14\" opacity=\".55\"></polyline>");
                break;
            case "w-analogbar":
                __builder.AddMarkupContent(159, "<rect x=\"9\" y=\"2\" width=\"6\" height=\"20\" rx=\"1\"></rect><line x1=\"9\" y1=\"7\" x2=\"15\" y2=\"7\"></line><line x1=\"9\" y1=\"17\" x2=\"15\" y2=\"17\"></line><polygon points=\"17 11 21 9 21 13\" fill=\"currentColor\" stroke=\"none\"></polygon>");
                break;
            case "w-alarmlist":
                __builder.AddMarkupContent(160, "<rect x=\"2\" y=\"3\" width=\"20\" height=\"18\" rx=\"2\"></rect><rect x=\"5\" y=\"7\" width=\"3\" height=\"3\" fill=\"currentColor\" stroke=\"none\"></rect><line x1=\"10\" y1=\"8.5\" x2=\"19\" y2=\"8.5\"></line><polygon points=\"6.5 13 8 16 5 16\" fill=\"currentColor\" stroke=\"none\"></polygon><line x1=\"10\" y1=\"15\" x2=\"19\" y2=\"15\"></line>");
                break;
            case "w-embed":
                // The dash pattern draws 3-unit dashes with 2-unit gaps. Round caps extend each
                // dash by half a stroke at both ends, so at the default 1.9 stroke each gap
                // shrinks to about 0.1 units.
                __builder.AddMarkupContent(161, "<rect x=\"2\" y=\"3\" width=\"20\" height=\"18\" rx=\"2\" stroke-dasharray=\"3 2\"></rect><path d=\"M12 7l5 3v5l-5 3-5-3v-5z\"></path>");
                break;
            case "w-image":
                __builder.AddMarkupContent(162, "<rect x=\"3\" y=\"3\" width=\"18\" height=\"18\" rx=\"2\"></rect><circle cx=\"8.5\" cy=\"8.5\" r=\"1.5\"></circle><polyline points=\"21 15 16 10 5 21\"></polyline>");
                break;

            default: // unknown → a small dot so a typo is visible rather than breaking layout
                // At 163 this is the highest sequence number in the method, so a new case should
                // take a value not already used above.
                __builder.AddMarkupContent(163, "<circle cx=\"12\" cy=\"12\" r=\"3\"></circle>");
                break;
        }

        // Closes the svg opened at the top, and runs after every branch including the default.
        // Removing it, or moving it inside a case, would leave the element open, and Blazor
        // rejects render output with unclosed frames.
        __builder.CloseElement();
    }
}
