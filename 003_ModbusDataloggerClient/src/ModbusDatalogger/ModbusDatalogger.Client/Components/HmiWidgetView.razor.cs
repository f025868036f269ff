/*
 * Renders one HMI widget as a Blazor render tree, picking its markup from the widget's Type string
 * and filling it from the live value, quality, alarm and history parameters the parent passes in.
 * BuildRenderTree writes an outer div carrying alarm and faceplate classes, an inner styled frame,
 * a type-specific body chosen by a switch, and last an alarm glyph outside the frame. The bodies
 * draw through shared helpers: Frac and OnState turn the value into a fill fraction or an
 * on/off/unknown state, TextColor and ValueText pick colour and text, and Caption picks the label.
 * Analog bars lay out a track with the Mai helpers, charts come from ChartModel and the Series
 * callback, and alarm lists from FilteredAlarms. No state is kept between renders; every helper
 * recomputes from the current parameters, so output changes only when the component re-renders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using ModbusDatalogger.Client.Services;

namespace ModbusDatalogger.Client.Components;

/// <summary>
/// Markup is written by hand in BuildRenderTree. Every visual is recomputed from the parameters
/// below on each render, and the only other member data is the static pen colour table.
/// </summary>
public class HmiWidgetView : ComponentBase
{
    // The trend pens are distinct on the neutral dark shell, so they
    // never borrow the alarm semantic red/amber/yellow/orange.
    private static readonly string[] PenColors =
        { "#7CB7FF", "#9AD1C8", "#C8B6FF", "#E6E7E9", "#A3BE8C", "#88C0D0", "#B4A7A0", "#9FB3C8" };

    /// <summary>
    /// Widget carries the authored settings: type, tag, label, limits, colours and size. It
    /// defaults to an empty HmiWidget, so the helpers can read its members before a parent has set
    /// it.
    /// </summary>
    [Parameter] public HmiWidget Widget { get; set; } = new HmiWidget();
    /// <summary>
    /// Null means no sample has arrived yet. Helpers then read V as 0 while HasVal is false, so
    /// text shows "--", states show "?" and TextColor ignores the limits.
    /// </summary>
    [Parameter] public double? Value { get; set; }
    /// <summary>
    /// Only the "trend" type reads History. Sparkline needs at least two entries before it draws
    /// anything other than a flat line.
    /// </summary>
    [Parameter] public List<double>? History { get; set; }
    /// <summary>
    /// Any string other than exactly "Good" counts as bad, but only while Value is non-null.
    /// "Stale" picks the STALE badge, and every other bad quality shows COMMS.
    /// </summary>
    [Parameter] public string Quality { get; set; } = "Good";
    /// <summary>
    /// In this class the flag changes only the button cursor and the setpoint hint text; no input
    /// handlers are attached here.
    /// </summary>
    [Parameter] public bool Interactive { get; set; } = true;
    /// <summary>
    /// A non-empty priority turns on the alarm glyph and the alarm CSS. ZoneFill also matches this
    /// string against "Critical", "Medium" and "Low", with anything else taking its fallback
    /// colour.
    /// </summary>
    [Parameter] public string? AlarmPriority { get; set; }
    /// <summary>
    /// Only "Unacked" and "RtnUnacked" are acted on; any other value, null included, reads as
    /// acknowledged in the glyph and its title.
    /// </summary>
    [Parameter] public string? AlarmState { get; set; }
    /// <summary>
    /// AlarmCount and AlarmTop feed only the "alarmbanner" type. A count above zero switches the
    /// banner to its alarm styling and shows AlarmTop beside the count.
    /// </summary>
    [Parameter] public int AlarmCount { get; set; }
    [Parameter] public string? AlarmTop { get; set; }
    /// <summary>
    /// Compared case-insensitively with a navbutton's Target to mark the button for the current
    /// screen as active.
    /// </summary>
    [Parameter] public string? ActiveScreen { get; set; }
    /// <summary>
    /// True in the running HMI. It enables the faceplate class and tooltip, and it makes StateName
    /// show "STATE n" for an out-of-range index instead of the first configured name.
    /// </summary>
    [Parameter] public bool Runtime { get; set; }
    /// <summary>
    /// When set, ValueText shows this text verbatim instead of the formatted number, for every type
    /// that calls ValueText.
    /// </summary>
    [Parameter] public string? TextValue { get; set; }
    /// <summary>
    /// Source for the "alarmlist" type; null is treated as an empty list.
    /// </summary>
    [Parameter] public IReadOnlyList<ActiveAlarm>? Alarms { get; set; }
    /// <summary>
    /// Called once per chart tag with the window length in minutes, which is 0 when TrendMinutes is
    /// not positive. The polyline joins points in the order returned and the legend shows the final
    /// entry, so the list has to be in time order for both to read right. A null callback or a null
    /// result gives an empty pen.
    /// </summary>
    [Parameter] public Func<string, int, IReadOnlyList<(DateTime Ts, double Value)>>? Series { get; set; }
    /// <summary>
    /// Fixes the right edge of a chart's time axis. When null the chart ends at DateTime.Now at
    /// render time, so every re-render slides the window forward.
    /// </summary>
    [Parameter] public DateTime? ChartEnd { get; set; }
    /// <summary>
    /// Looks up a live value by tag. Only the analog bar's setpoint pointer uses it, reading the
    /// first entry in Pens.
    /// </summary>
    [Parameter] public Func<string, double?>? ValueOf { get; set; }

    /// <summary>
    /// Writes the whole component in one pass. The integer in each builder call is a sequence
    /// number that Blazor uses to match frames between renders. Each call site keeps its own fixed
    /// number, growing in source order, and call sites inside loops reuse theirs on every pass, so
    /// a newly added element needs a number of its own that does not renumber its neighbours.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Outer element: carries the alarm classes and, in the running HMI, the faceplate class.
        // Passing null as the title makes Blazor leave the attribute out, so design mode gets no
        // tooltip.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "hmi-wv " + AlarmCss() + " " + (Runtime && HasFaceplate ? "hmi-fp" : ""));
        builder.AddAttribute(2, "title", Runtime && HasFaceplate ? "Open faceplate" : null);

        // Inner frame: fills the widget box, centres the body and applies the authored look.
        builder.OpenElement(3, "div");
        // Builds the frame CSS in a fixed order. Example: bad quality, CornerRadius 0, Opacity 0.5
        // and Rotation 15 give grayscale with opacity 0.55, then radius 6px, then opacity 0.5,
        // then rotate(15deg). The later opacity declaration wins, so an authored opacity replaces
        // the 0.55 dimming of a bad tile. An opacity outside the open range 0..1 is not written at
        // all, and a radius of 0 or less falls back to 6px.
        string frameStyle = "width:100%;height:100%;display:flex;align-items:center;justify-content:center;overflow:hidden;position:relative;\r\n            "
            + (IsBad ? "filter:grayscale(1);opacity:0.55;" : "")
            + "\r\n            border-radius:" + (Widget.CornerRadius > 0 ? Widget.CornerRadius : 6) + "px;\r\n            "
            + (Widget.Opacity > 0 && Widget.Opacity < 1 ? "opacity:" + Widget.Opacity.ToString("0.##", CultureInfo.InvariantCulture) + ";" : "")
            + "\r\n            "
            + (Widget.Rotation != 0 ? $"transform:rotate({Widget.Rotation}deg);" : "")
            + "\r\n            "
            + (string.IsNullOrEmpty(Widget.BgColor) ? "" : "background:" + Widget.BgColor + ";")
            + "\r\n            "
            + (string.IsNullOrEmpty(Widget.BorderColor) ? "" : "border:1px solid " + Widget.BorderColor + ";");
        builder.AddAttribute(4, "style", frameStyle);

        // The badge shows whenever IsBad holds, and IsBad needs a value to be present: a tile with
        // bad quality that has never had a sample is neither badged nor greyed.
        if (IsBad)
        {
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "style", "position:absolute;top:2px;right:2px;z-index:2;font-size:9px;font-weight:800;letter-spacing:0.5px;padding:1px 4px;border-radius:3px;background:#4D5056;color:#fff;");
            builder.AddAttribute(7, "title", Quality == "Stale" ? "No fresh sample. The value is stale." : "Read failed or device offline. Showing the last known value.");
            builder.AddContent(8, Quality == "Stale" ? "STALE" : "COMMS");
            builder.CloseElement();
        }

        // Widget.Type selects the body. Types not listed fall to the default branch, which prints
        // the type name so the widget is still visible on the screen.
        switch (Widget.Type)
        {
            case "alarmbanner":
                builder.OpenElement(9, "div");
                // While AlarmCount is above zero the banner border takes the alarm colour and its
                // left edge thickens to 4px; otherwise it keeps a 1px neutral border.
                builder.AddAttribute(10, "style", "width:100%;height:100%;display:flex;align-items:center;gap:8px;padding:0 10px;border-radius:6px;\r\n                    background:#212225;border:1px solid "
                    + (AlarmCount > 0 ? "#D32F2F" : "#3A3C40") + ";border-left-width:" + (AlarmCount > 0 ? 4 : 1) + "px;");
                // With alarms present the banner shows a badge, the count with its plural suffix
                // and AlarmTop; with none it shows a single muted line.
                if (AlarmCount > 0)
                {
                    builder.AddMarkupContent(11, "<span style=\"display:inline-flex;align-items:center;justify-content:center;width:18px;height:18px;background:#D32F2F;color:#fff;font-weight:800;font-size:11px;border-radius:2px;\">!</span>\r\n                ");
                    builder.OpenElement(12, "span");
                    builder.AddAttribute(13, "style", "color:#E6E7E9;font-weight:700;font-size:" + Fs(14) + "px;");
                    // The count and its suffix go in as three text frames: a count of 1 gives "1
                    // alarm" and 3 gives "3 alarms".
                    builder.AddContent(14, AlarmCount);
                    builder.AddContent(15, " alarm");
                    builder.AddContent(16, AlarmCount == 1 ? "" : "s");
                    builder.CloseElement();
                    builder.AddMarkupContent(17, "\r\n                ");
                    builder.OpenElement(18, "span");
                    // AlarmTop is clipped with an ellipsis so a long message stays on one line
                    // beside the count.
                    builder.AddAttribute(19, "style", "color:#B4B7BC;font-size:" + Fs(12) + "px;overflow:hidden;text-overflow:ellipsis;white-space:nowrap;");
                    builder.AddContent(20, AlarmTop);
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(21, "span");
                    builder.AddAttribute(22, "style", "color:#8C9096;font-weight:600;font-size:" + Fs(14) + "px;");
                    builder.AddContent(23, "No active alarms");
                    builder.CloseElement();
                }
                builder.CloseElement();
                break;

            case "label":
                builder.OpenElement(24, "div");
                // Caption falls back to the tag when no label is set, and the text colour follows
                // the bound value's limits through TextColor.
                builder.AddAttribute(25, "style", "text-align:center;color:" + TextColor() + ";font-size:" + Fs(16) + "px;font-weight:600;");
                builder.AddContent(26, Caption());
                builder.CloseElement();
                break;

            case "navbutton":
                builder.OpenElement(27, "div");
                // IsActiveNav adds the "active" class when this button's Target matches
                // ActiveScreen.
                builder.AddAttribute(28, "class", "hmi-nav " + (IsActiveNav ? "active" : ""));
                builder.AddAttribute(29, "style", "font-size:" + Fs(12) + "px;");
                // An icon is drawn only for targets starting with "#" or "/". "#alarms" and
                // "#trends" get their own icons and any other such target gets the page icon; a
                // plain screen name gets text only.
                if (Widget.Target.StartsWith('#') || Widget.Target.StartsWith('/'))
                {
                    builder.OpenElement(30, "svg");
                    builder.AddAttribute(31, "width", "13");
                    builder.AddAttribute(32, "height", "13");
                    builder.AddAttribute(33, "viewBox", "0 0 24 24");
                    builder.AddAttribute(34, "fill", "none");
                    builder.AddAttribute(35, "stroke", "currentColor");
                    builder.AddAttribute(36, "stroke-width", "2.2");
                    builder.AddAttribute(37, "aria-hidden", "true");
                    if (Widget.Target == "#alarms")
                        builder.AddMarkupContent(38, "<path d=\"M18 8a6 6 0 0 0-12 0c0 7-3 9-3 9h18s-3-2-3-9\"></path><path d=\"M13.73 21a2 2 0 0 1-3.46 0\"></path>");
                    else if (Widget.Target == "#trends")
                        builder.AddMarkupContent(39, "<path d=\"M3 3v18h18\"></path><path d=\"M19 9l-5 5-4-4-3 3\"></path>");
                    else
                        builder.AddMarkupContent(40, "<path d=\"M14 2H6a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V8z\"></path><polyline points=\"14 2 14 8 20 8\"></polyline>");
                    builder.CloseElement();
                }
                builder.OpenElement(41, "span");
                // Text falls back from Label to Target to the word "Screen".
                builder.AddContent(42, string.IsNullOrEmpty(Widget.Label)
                    ? (string.IsNullOrEmpty(Widget.Target) ? "Screen" : Widget.Target)
                    : Widget.Label);
                builder.CloseElement();
                builder.CloseElement();
                break;

            case "statetext":
            {
                // StateName is computed once and used for both the text and the CSS class, so the
                // two always agree.
                string stateName = StateName();
                builder.OpenElement(43, "div");
                builder.AddAttribute(44, "style", "width:100%;height:100%;display:flex;flex-direction:column;align-items:center;justify-content:center;gap:2px;");
                if (!string.IsNullOrEmpty(Widget.Label))
                {
                    builder.OpenElement(45, "div");
                    builder.AddAttribute(46, "style", "font-size:10px;color:var(--text-muted,#9DA1A7);text-transform:uppercase;letter-spacing:0.5px;line-height:1.1;");
                    builder.AddContent(47, Widget.Label);
                    builder.CloseElement();
                }
                builder.OpenElement(48, "div");
                // StateClass maps the shown name to one of five classes: unk, bad, man, off or on.
                builder.AddAttribute(49, "class", "hmi-state " + StateClass(stateName));
                builder.AddAttribute(50, "style", "font-size:" + Fs(13) + "px;");
                builder.AddContent(51, stateName);
                builder.CloseElement();
                builder.CloseElement();
                break;
            }

            // Shows static text: the label, or the tag name when no label is set. The value itself
            // is not read, only its colour through TextColor.
            case "text":
                builder.OpenElement(52, "div");
                builder.AddAttribute(53, "style", "width:100%;height:100%;display:flex;align-items:center;justify-content:center;text-align:center;padding:2px 6px;\r\n                    color:"
                    + TextColor() + ";font-size:" + Fs(16) + "px;font-weight:600;line-height:1.2;overflow:hidden;");
                builder.AddContent(54, string.IsNullOrEmpty(Widget.Label) ? Widget.Tag : Widget.Label);
                builder.CloseElement();
                break;

            // Reads DateTime.Now while rendering, so the time shown is the moment of the last
            // render and advances only when the parent re-renders this component. Both strings
            // format with the current culture, which sets the day and month names.
            case "clock":
                builder.OpenElement(55, "div");
                builder.AddAttribute(56, "style", "width:100%;height:100%;display:flex;flex-direction:column;align-items:center;justify-content:center;");
                builder.OpenElement(57, "div");
                builder.AddAttribute(58, "style", "color:" + TextColor() + ";font-weight:700;font-size:" + Fs(22) + "px;font-variant-numeric:tabular-nums;line-height:1;");
                builder.AddContent(59, DateTime.Now.ToString("HH:mm:ss"));
                builder.CloseElement();
                builder.AddMarkupContent(60, "\r\n            ");
                builder.OpenElement(61, "div");
                builder.AddAttribute(62, "style", "color:var(--text-muted,#9DA1A7);font-size:" + Fs(10) + "px;margin-top:2px;");
                builder.AddContent(63, DateTime.Now.ToString("ddd, dd MMM yyyy"));
                builder.CloseElement();
                builder.CloseElement();
                break;

            case "bar":
                builder.OpenElement(64, "div");
                builder.AddAttribute(65, "style", "width:100%;height:100%;display:flex;flex-direction:column;justify-content:center;gap:3px;padding:4px 8px;");
                builder.OpenElement(66, "div");
                builder.AddAttribute(67, "style", "display:flex;justify-content:space-between;font-size:" + Fs(10) + "px;color:var(--text-muted,#9DA1A7);");
                builder.OpenElement(68, "span");
                builder.AddAttribute(69, "style", "overflow:hidden;text-overflow:ellipsis;white-space:nowrap;");
                builder.AddContent(70, Caption());
                builder.CloseElement();
                builder.AddMarkupContent(71, "\r\n                ");
                builder.OpenElement(72, "span");
                builder.AddAttribute(73, "style", "color:" + TextColor() + ";font-weight:700;");
                builder.AddContent(74, ValueText());
                builder.OpenElement(75, "span");
                builder.AddAttribute(76, "style", "color:var(--text-muted,#9DA1A7);");
                builder.AddContent(77, Widget.Unit);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(78, "\r\n            ");
                builder.OpenElement(79, "div");
                builder.AddAttribute(80, "style", "position:relative;height:12px;background:#2A2B2F;border-radius:6px;overflow:hidden;");
                builder.OpenElement(81, "div");
                // Fill width is Frac as a percentage with one decimal, written with the invariant
                // culture so the CSS always uses a dot. Example: Min 0, Max 200, value 50 give
                // width:25.0%. The fill uses TextColor, so it changes to the warn or alarm colour
                // together with the text.
                builder.AddAttribute(82, "style", "position:absolute;left:0;top:0;bottom:0;width:"
                    + (Frac() * 100).ToString("F1", CultureInfo.InvariantCulture)
                    + "%;background:" + TextColor() + ";border-radius:6px;transition:width 0.3s;");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                break;

            case "value":
                builder.OpenElement(83, "div");
                builder.AddAttribute(84, "style", "text-align:center;");
                if (!string.IsNullOrEmpty(Widget.Label))
                {
                    builder.OpenElement(85, "div");
                    builder.AddAttribute(86, "style", "font-size:" + Fs(11) + "px;color:var(--text-muted,#9DA1A7);text-transform:uppercase;letter-spacing:0.5px;");
                    builder.AddContent(87, Widget.Label);
                    builder.CloseElement();
                }
                builder.OpenElement(88, "div");
                // The value is drawn in TextColor with its unit as a half-size muted span inside
                // the same block, so the unit stays on the value's line.
                builder.AddAttribute(89, "style", "font-weight:700;color:" + TextColor() + ";font-size:" + Fs(26) + "px;line-height:1.1;");
                builder.AddContent(90, ValueText());
                builder.OpenElement(91, "span");
                builder.AddAttribute(92, "style", "font-size:0.5em;color:var(--text-muted,#9DA1A7);margin-left:3px;");
                builder.AddContent(93, Widget.Unit);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                break;

            case "lamp":
                builder.OpenElement(94, "div");
                builder.AddAttribute(95, "style", "text-align:center;");
                builder.OpenElement(96, "svg");
                builder.AddAttribute(97, "viewBox", "0 0 40 40");
                builder.AddAttribute(98, "width", "100%");
                builder.AddAttribute(99, "height", "70%");
                builder.AddAttribute(100, "style", "max-height:70%;");
                builder.OpenElement(101, "circle");
                builder.AddAttribute(102, "cx", "20");
                builder.AddAttribute(103, "cy", "20");
                builder.AddAttribute(104, "r", "15");
                // The lamp has three looks from OnState. On fills with OnColor. Unknown, meaning
                // no value or bad quality, uses a darker fill and a dashed rim, hides the
                // highlight dot and prints "?". Off uses the plain dark fill with a solid rim.
                builder.AddAttribute(105, "fill", On() ? OnColor() : Unknown ? "#2A2B2F" : "#3A3C40");
                builder.AddAttribute(106, "stroke", Unknown ? "#8C9096" : "#111214");
                builder.AddAttribute(107, "stroke-width", "2");
                builder.AddAttribute(108, "stroke-dasharray", Unknown ? "3 2" : "none");
                builder.CloseElement();
                builder.AddMarkupContent(109, "\r\n                ");
                builder.OpenElement(110, "circle");
                builder.AddAttribute(111, "cx", "15");
                builder.AddAttribute(112, "cy", "15");
                builder.AddAttribute(113, "r", "4");
                builder.AddAttribute(114, "fill", "rgba(255,255,255,0.35)");
                builder.AddAttribute(115, "opacity", Unknown ? "0" : "1");
                builder.CloseElement();
                builder.AddMarkupContent(116, "\r\n                ");
                builder.OpenElement(117, "text");
                builder.AddAttribute(118, "x", "20");
                builder.AddAttribute(119, "y", "25");
                builder.AddAttribute(120, "text-anchor", "middle");
                builder.AddAttribute(121, "fill", "#B4B7BC");
                builder.AddAttribute(122, "font-size", "14");
                builder.AddAttribute(123, "font-weight", "800");
                builder.AddContent(124, Unknown ? "?" : "");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(125, "\r\n            ");
                builder.OpenElement(126, "div");
                builder.AddAttribute(127, "style", "font-size:" + Fs(11) + "px;color:var(--text-muted,#9DA1A7);");
                builder.AddContent(128, Caption());
                // StateSuffix appends " · ?" only while the state is unknown, so a known lamp
                // shows just its caption.
                builder.AddContent(129, StateSuffix());
                builder.CloseElement();
                builder.CloseElement();
                break;

            case "gauge":
                builder.OpenElement(130, "div");
                builder.AddAttribute(131, "style", "text-align:center;width:100%;");
                builder.OpenElement(132, "svg");
                builder.AddAttribute(133, "viewBox", "0 0 100 64");
                builder.AddAttribute(134, "width", "100%");
                builder.AddAttribute(135, "height", "100%");
                builder.OpenElement(136, "path");
                // Both arcs use one geometry from Arc: this one always spans the full half circle
                // as the track, the next spans 0..Frac for the value. Arc(0, 1) gives "M 10.0 52.0
                // A 40 40 0 0 1 90.0 52.0".
                builder.AddAttribute(137, "d", Arc(0, 1));
                builder.AddAttribute(138, "fill", "none");
                builder.AddAttribute(139, "stroke", "#3A3C40");
                builder.AddAttribute(140, "stroke-width", "9");
                builder.AddAttribute(141, "stroke-linecap", "round");
                builder.CloseElement();
                builder.AddMarkupContent(142, "\r\n                ");
                builder.OpenElement(143, "path");
                // At Frac 0 the start and end points coincide, and SVG treats an arc with
                // identical endpoints as omitted, so no value arc appears.
                builder.AddAttribute(144, "d", Arc(0, Frac()));
                builder.AddAttribute(145, "fill", "none");
                builder.AddAttribute(146, "stroke", TextColor());
                builder.AddAttribute(147, "stroke-width", "9");
                builder.AddAttribute(148, "stroke-linecap", "round");
                builder.CloseElement();
                builder.AddMarkupContent(149, "\r\n                ");
                builder.OpenElement(150, "line");
                builder.AddAttribute(151, "x1", "50");
                builder.AddAttribute(152, "y1", "52");
                // The needle runs from the hub at (50,52) to 82% of the way to the arc point for
                // Frac; NeedleX and NeedleY compute the tip.
                builder.AddAttribute(153, "x2", NeedleX());
                builder.AddAttribute(154, "y2", NeedleY());
                builder.AddAttribute(155, "stroke", "#E6E7E9");
                builder.AddAttribute(156, "stroke-width", "2.5");
                builder.CloseElement();
                builder.AddMarkupContent(157, "\r\n                <circle cx=\"50\" cy=\"52\" r=\"3.5\" fill=\"#E6E7E9\"></circle>\r\n                ");
                // Value text sits inside the arc above the hub; the unit goes below it near the
                // bottom of the viewBox.
                builder.OpenElement(158, "text");
                builder.AddAttribute(159, "x", "50");
                builder.AddAttribute(160, "y", "40");
                builder.AddAttribute(161, "text-anchor", "middle");
                builder.AddAttribute(162, "fill", TextColor());
                builder.AddAttribute(163, "font-size", "13");
                builder.AddAttribute(164, "font-weight", "700");
                builder.AddContent(165, ValueText());
                builder.CloseElement();
                builder.AddMarkupContent(166, "\r\n                ");
                builder.OpenElement(167, "text");
                builder.AddAttribute(168, "x", "50");
                builder.AddAttribute(169, "y", "62");
                builder.AddAttribute(170, "text-anchor", "middle");
                builder.AddAttribute(171, "fill", "#9DA1A7");
                builder.AddAttribute(172, "font-size", "7");
                builder.AddContent(173, Widget.Unit);
                builder.CloseElement();
                builder.CloseElement();
                if (!string.IsNullOrEmpty(Widget.Label))
                {
                    builder.OpenElement(174, "div");
                    builder.AddAttribute(175, "style", "font-size:" + Fs(11) + "px;color:var(--text-muted,#9DA1A7);margin-top:-4px;");
                    builder.AddContent(176, Widget.Label);
                    builder.CloseElement();
                }
                builder.CloseElement();
                break;

            case "tank":
                builder.OpenElement(177, "div");
                builder.AddAttribute(178, "style", "display:flex;gap:6px;align-items:center;height:100%;width:100%;justify-content:center;");
                builder.OpenElement(179, "svg");
                builder.AddAttribute(180, "viewBox", "0 0 40 80");
                builder.AddAttribute(181, "width", "40%");
                builder.AddAttribute(182, "height", "100%");
                builder.AddAttribute(183, "preserveAspectRatio", "none");
                builder.AddMarkupContent(184, "<rect x=\"4\" y=\"4\" width=\"32\" height=\"72\" rx=\"5\" fill=\"#2A2B2F\" stroke=\"#4D5056\" stroke-width=\"2\"></rect>\r\n                ");
                builder.OpenElement(185, "rect");
                builder.AddAttribute(186, "x", "6");
                // The fill grows upward from a fixed bottom at y 74 inside a 68-unit well.
                // Example: Frac 0.25 gives y = 6 + 0.75 × 68 = 57 and height 17, and 57 + 17 = 74.
                // The viewBox stretches with preserveAspectRatio none, so these are shape units,
                // not pixels.
                builder.AddAttribute(187, "y", 6 + (1 - Frac()) * 68);
                builder.AddAttribute(188, "width", "28");
                builder.AddAttribute(189, "height", Frac() * 68);
                builder.AddAttribute(190, "rx", "3");
                builder.AddAttribute(191, "fill", TextColor());
                builder.AddAttribute(192, "opacity", "0.85");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(193, "\r\n            ");
                builder.OpenElement(194, "div");
                builder.AddAttribute(195, "style", "text-align:center;");
                builder.OpenElement(196, "div");
                builder.AddAttribute(197, "style", "font-weight:700;color:" + TextColor() + ";font-size:" + Fs(18) + "px;");
                builder.AddContent(198, ValueText());
                builder.OpenElement(199, "span");
                builder.AddAttribute(200, "style", "font-size:0.6em;color:#9DA1A7;");
                builder.AddContent(201, Widget.Unit);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(202, "\r\n                ");
                builder.OpenElement(203, "div");
                builder.AddAttribute(204, "style", "font-size:" + Fs(10) + "px;color:#9DA1A7;");
                builder.AddContent(205, Caption());
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                break;

            case "pump":
                builder.OpenElement(206, "div");
                builder.AddAttribute(207, "style", "text-align:center;width:100%;height:100%;");
                builder.OpenElement(208, "svg");
                builder.AddAttribute(209, "viewBox", "0 0 60 60");
                builder.AddAttribute(210, "width", "100%");
                builder.AddAttribute(211, "height", "80%");
                // The pump spins its whole SVG at a fixed 1.2s while on, unlike the motor, fan,
                // compressor and mixer, which rotate only an inner group at a speed taken from
                // SpinDur.
                builder.AddAttribute(212, "style", On() ? "animation:hmi-spin 1.2s linear infinite;transform-origin:50% 50%;" : "");
                builder.OpenElement(213, "circle");
                builder.AddAttribute(214, "cx", "30");
                builder.AddAttribute(215, "cy", "30");
                builder.AddAttribute(216, "r", "22");
                builder.AddAttribute(217, "fill", On() ? OnColor() : "#4D5056");
                builder.AddAttribute(218, "stroke", "#111214");
                builder.AddAttribute(219, "stroke-width", "2");
                builder.CloseElement();
                builder.AddMarkupContent(220, "\r\n                <path d=\"M30 10 L30 30 L46 38 M30 30 L14 38 M30 30 L30 50\" stroke=\"#111214\" stroke-width=\"3\" fill=\"none\"></path>");
                builder.CloseElement();
                builder.AddMarkupContent(221, "\r\n            ");
                builder.OpenElement(222, "div");
                builder.AddAttribute(223, "style", "font-size:" + Fs(10) + "px;color:#9DA1A7;");
                builder.AddContent(224, Caption());
                builder.AddMarkupContent(225, " · ");
                // StateText shows RUN or STOP from OnState and "?" while the state is unknown.
                builder.AddContent(226, StateText("RUN", "STOP"));
                builder.CloseElement();
                builder.CloseElement();
                break;

            case "valve":
                builder.OpenElement(227, "div");
                builder.AddAttribute(228, "style", "text-align:center;width:100%;height:100%;");
                builder.OpenElement(229, "svg");
                builder.AddAttribute(230, "viewBox", "0 0 60 40");
                builder.AddAttribute(231, "width", "100%");
                builder.AddAttribute(232, "height", "75%");
                builder.OpenElement(233, "polygon");
                builder.AddAttribute(234, "points", "6,8 6,32 28,20");
                // Both halves of the bow-tie share the on/off fill; the value itself is not
                // printed, only OPEN, SHUT or "?".
                builder.AddAttribute(235, "fill", On() ? OnColor() : "#4D5056");
                builder.AddAttribute(236, "stroke", "#111214");
                builder.AddAttribute(237, "stroke-width", "2");
                builder.CloseElement();
                builder.AddMarkupContent(238, "\r\n                ");
                builder.OpenElement(239, "polygon");
                builder.AddAttribute(240, "points", "54,8 54,32 32,20");
                builder.AddAttribute(241, "fill", On() ? OnColor() : "#4D5056");
                builder.AddAttribute(242, "stroke", "#111214");
                builder.AddAttribute(243, "stroke-width", "2");
                builder.CloseElement();
                builder.AddMarkupContent(244, "\r\n                <rect x=\"28\" y=\"17\" width=\"4\" height=\"6\" fill=\"#111214\"></rect>");
                builder.CloseElement();
                builder.AddMarkupContent(245, "\r\n            ");
                builder.OpenElement(246, "div");
                builder.AddAttribute(247, "style", "font-size:" + Fs(10) + "px;color:#9DA1A7;");
                builder.AddContent(248, Caption());
                builder.AddMarkupContent(249, " · ");
                builder.AddContent(250, StateText("OPEN", "SHUT"));
                builder.CloseElement();
                builder.CloseElement();
                break;

            case "pipe":
                builder.OpenElement(251, "div");
                // A plain bar in the widget colour or a default fill; it reads neither value nor
                // quality.
                builder.AddAttribute(252, "style", "width:100%;height:100%;background:"
                    + (string.IsNullOrEmpty(Widget.Color) ? "#8C9096" : Widget.Color) + ";border-radius:4px;opacity:0.85;");
                builder.CloseElement();
                break;

            case "shape":
                // "circle" and "line" get their own forms; any other Shape, empty included, draws
                // a rounded rectangle. All three use TextColor, so a bound value past its limits
                // recolours the shape.
                if (Widget.Shape == "circle")
                {
                    builder.OpenElement(253, "div");
                    builder.AddAttribute(254, "style", "width:100%;height:100%;border-radius:50%;background:" + TextColor() + ";opacity:0.85;");
                    builder.CloseElement();
                }
                else if (Widget.Shape == "line")
                {
                    builder.OpenElement(255, "div");
                    builder.AddAttribute(256, "style", "width:100%;height:4px;background:" + TextColor() + ";");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(257, "div");
                    builder.AddAttribute(258, "style", "width:100%;height:100%;border-radius:4px;background:" + TextColor() + ";opacity:0.85;");
                    builder.CloseElement();
                }
                break;

            case "button":
                builder.OpenElement(259, "div");
                // Background order: the on state uses OnColor, an unknown toggle uses the dark
                // unknown fill, otherwise Widget.Color or the default fill. The text turns dark
                // only while on, to stay readable against OnColor.
                builder.AddAttribute(260, "style", "width:100%;height:100%;display:flex;align-items:center;justify-content:center;border-radius:8px;\r\n                    background:"
                    + (On() ? OnColor() : Unknown && Widget.Toggle ? "#2A2B2F" : string.IsNullOrEmpty(Widget.Color) ? "#4D5056" : Widget.Color)
                    + ";\r\n                    color:" + (On() ? "#111214" : "#F4F5F6")
                    + ";border:1px solid #5E6268;font-weight:700;font-size:" + Fs(14)
                    + "px;cursor:" + (Interactive ? "pointer" : "default")
                    + ";user-select:none;box-shadow:0 1px 0 rgba(255,255,255,0.08) inset, 0 1px 2px rgba(0,0,0,0.4);");
                // Without a label a toggle shows ON, OFF or "?" and a momentary button shows SET;
                // with a label, a toggle in the unknown state gets " ?" appended.
                builder.AddContent(261, string.IsNullOrEmpty(Widget.Label)
                    ? (Widget.Toggle ? StateText("ON", "OFF") : "SET")
                    : Widget.Label + (Widget.Toggle && Unknown ? " ?" : ""));
                builder.CloseElement();
                break;

            case "setpoint":
                builder.OpenElement(262, "div");
                builder.AddAttribute(263, "style", "text-align:center;");
                builder.OpenElement(264, "div");
                builder.AddAttribute(265, "style", "font-size:" + Fs(10) + "px;color:#9DA1A7;text-transform:uppercase;");
                builder.AddContent(266, Caption());
                builder.CloseElement();
                builder.AddMarkupContent(267, "\r\n            ");
                builder.OpenElement(268, "div");
                builder.AddAttribute(269, "style", "font-weight:700;color:" + TextColor() + ";font-size:" + Fs(20) + "px;");
                builder.AddContent(270, ValueText());
                builder.OpenElement(271, "span");
                builder.AddAttribute(272, "style", "font-size:0.55em;color:#9DA1A7;");
                builder.AddContent(273, Widget.Unit);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(274, "\r\n            ");
                builder.OpenElement(275, "div");
                builder.AddAttribute(276, "style", "font-size:" + Fs(9) + "px;color:#8C9096;");
                // The hint follows Interactive only; whether a click does anything is decided
                // outside this component.
                builder.AddContent(277, Interactive ? "click to set" : "read only");
                builder.CloseElement();
                builder.CloseElement();
                break;

            case "trend":
                // The sparkline lives in a 100×50 box stretched to the widget, so the coordinates
                // from Sparkline are box units.
                builder.OpenElement(278, "svg");
                builder.AddAttribute(279, "viewBox", "0 0 100 50");
                builder.AddAttribute(280, "width", "100%");
                builder.AddAttribute(281, "height", "100%");
                builder.AddAttribute(282, "preserveAspectRatio", "none");
                builder.OpenElement(283, "polyline");
                builder.AddAttribute(284, "points", Sparkline());
                builder.AddAttribute(285, "fill", "none");
                builder.AddAttribute(286, "stroke", TextColor());
                builder.AddAttribute(287, "stroke-width", "1.5");
                builder.CloseElement();
                builder.CloseElement();
                break;

            case "analogbar":
            {
                builder.OpenElement(288, "svg");
                // The viewBox equals the widget's own W×H, so the Mai geometry below is in widget
                // units and the bar keeps its proportions. Num writes every coordinate with the
                // invariant culture.
                builder.AddAttribute(289, "viewBox", "0 0 " + Num(Widget.W) + " " + Num(Widget.H));
                builder.AddAttribute(290, "width", "100%");
                builder.AddAttribute(291, "height", "100%");
                builder.AddAttribute(292, "class", "hmi-mai");
                builder.AddAttribute(293, "aria-label", Caption() + " " + ValueText() + " " + Widget.Unit);
                // MaiGeometry is computed once and passed to every span, tick and pointer helper,
                // so all of them share one track.
                Mai geo = MaiGeometry();
                builder.OpenElement(294, "rect");
                builder.AddAttribute(295, "x", Num(geo.Tx));
                builder.AddAttribute(296, "y", Num(geo.Ty));
                builder.AddAttribute(297, "width", Num(geo.Tw));
                builder.AddAttribute(298, "height", Num(geo.Th));
                builder.AddAttribute(299, "rx", "2");
                builder.AddAttribute(300, "fill", "#2A2B2F");
                builder.AddAttribute(301, "stroke", "#4D5056");
                builder.AddAttribute(302, "stroke-width", "1");
                builder.CloseElement();

                // Warn band first, then alarm zones, then ticks and pointers: later SVG elements
                // paint over earlier ones, so alarm zones cover the warn band where they overlap.
                // A missing warn side extends the band to Min or Max; for example Min 0, Max 100
                // and only WarnHigh 80 give a band from 0 to 80.
                if (Widget.WarnLow.HasValue || Widget.WarnHigh.HasValue)
                {
                    var warn = MaiSpan(Widget.WarnLow ?? Widget.Min, Widget.WarnHigh ?? Widget.Max, geo);
                    builder.OpenElement(303, "rect");
                    builder.AddAttribute(304, "x", Num(warn.X));
                    builder.AddAttribute(305, "y", Num(warn.Y));
                    builder.AddAttribute(306, "width", Num(warn.W));
                    builder.AddAttribute(307, "height", Num(warn.H));
                    builder.AddAttribute(308, "fill", "#4D5056");
                    builder.AddAttribute(309, "opacity", "0.9");
                    builder.CloseElement();
                }

                // The high zone runs from AlarmHigh to Max and is skipped when the limit is at or
                // above Max. ZoneFill lights it with the priority colour only while the value is
                // at or above the limit: AlarmHigh 90 with value 95 lights it, 85 leaves it in the
                // idle fill.
                if (Widget.AlarmHigh is double high && high < Widget.Max)
                {
                    var zone = MaiSpan(high, Widget.Max, geo);
                    builder.OpenElement(310, "rect");
                    builder.AddAttribute(311, "x", Num(zone.X));
                    builder.AddAttribute(312, "y", Num(zone.Y));
                    builder.AddAttribute(313, "width", Num(zone.W));
                    builder.AddAttribute(314, "height", Num(zone.H));
                    builder.AddAttribute(315, "fill", ZoneFill(HasVal && V >= high));
                    builder.CloseElement();
                }

                // Mirror of the high zone: from Min to AlarmLow, skipped when the limit is at or
                // below Min, lit while the value is at or below the limit.
                if (Widget.AlarmLow is double low && low > Widget.Min)
                {
                    var zone = MaiSpan(Widget.Min, low, geo);
                    builder.OpenElement(316, "rect");
                    builder.AddAttribute(317, "x", Num(zone.X));
                    builder.AddAttribute(318, "y", Num(zone.Y));
                    builder.AddAttribute(319, "width", Num(zone.W));
                    builder.AddAttribute(320, "height", Num(zone.H));
                    builder.AddAttribute(321, "fill", ZoneFill(HasVal && V <= low));
                    builder.CloseElement();
                }

                // One tick per configured limit lying strictly inside Min..Max. Limits at or past
                // the ends would clamp onto the track edges in MaiFrac, so they are skipped.
                foreach (double? limit in new[] { Widget.AlarmLow, Widget.WarnLow, Widget.WarnHigh, Widget.AlarmHigh })
                {
                    if (limit is not double t || t <= Widget.Min || t >= Widget.Max) continue;
                    var tick = MaiTick(t, geo);
                    builder.OpenElement(322, "line");
                    builder.AddAttribute(323, "x1", Num(tick.X1));
                    builder.AddAttribute(324, "y1", Num(tick.Y1));
                    builder.AddAttribute(325, "x2", Num(tick.X2));
                    builder.AddAttribute(326, "y2", Num(tick.Y2));
                    builder.AddAttribute(327, "stroke", "#8C9096");
                    builder.AddAttribute(328, "stroke-width", "1.2");
                    builder.CloseElement();
                }

                // The hollow setpoint pointer takes its value from the first tag in Pens through
                // ValueOf; with no pens, no callback or no value for that tag it is omitted.
                if (SetpointValue is double setpoint)
                {
                    builder.OpenElement(329, "polygon");
                    builder.AddAttribute(330, "points", MaiPointer(setpoint, geo, true));
                    builder.AddAttribute(331, "fill", "none");
                    builder.AddAttribute(332, "stroke", "#C9CCD0");
                    builder.AddAttribute(333, "stroke-width", "1.4");
                    builder.CloseElement();
                }

                // The filled value pointer is hidden while quality is bad, whereas the value text
                // below still shows the last value.
                if (HasVal && !IsBad)
                {
                    builder.OpenElement(334, "polygon");
                    builder.AddAttribute(335, "points", MaiPointer(V, geo, false));
                    builder.AddAttribute(336, "fill", "#E6E7E9");
                    builder.AddAttribute(337, "stroke", "#111214");
                    builder.AddAttribute(338, "stroke-width", "0.8");
                    builder.CloseElement();
                }

                builder.OpenElement(339, "text");
                // Caption sits above the track, left-aligned for a horizontal bar or centred for a
                // vertical one; the value with its unit as a tspan sits at the right or below.
                builder.AddAttribute(340, "x", Num(geo.LabelX));
                builder.AddAttribute(341, "y", Num(geo.LabelY));
                builder.AddAttribute(342, "text-anchor", Widget.Vertical ? "middle" : "start");
                builder.AddAttribute(343, "fill", "#9DA1A7");
                builder.AddAttribute(344, "font-size", Fs(10));
                builder.AddContent(345, Caption());
                builder.CloseElement();
                builder.AddMarkupContent(346, "\r\n            ");
                builder.OpenElement(347, "text");
                builder.AddAttribute(348, "x", Num(geo.ValueX));
                builder.AddAttribute(349, "y", Num(geo.ValueY));
                builder.AddAttribute(350, "text-anchor", Widget.Vertical ? "middle" : "end");
                builder.AddAttribute(351, "fill", TextColor());
                builder.AddAttribute(352, "font-size", Fs(13));
                builder.AddAttribute(353, "font-weight", "700");
                builder.AddContent(354, ValueText());
                builder.OpenElement(355, "tspan");
                builder.AddAttribute(356, "fill", "#8C9096");
                builder.AddAttribute(357, "font-size", Fs(9));
                builder.AddAttribute(358, "font-weight", "400");
                builder.AddContent(359, Widget.Unit);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                break;
            }

            case "chart":
            {
                builder.OpenElement(360, "svg");
                // The viewBox is W×H and preserveAspectRatio none stretches it to the box, so
                // ChartModel can work directly in widget units.
                builder.AddAttribute(361, "viewBox", "0 0 " + Num(Widget.W) + " " + Num(Widget.H));
                builder.AddAttribute(362, "width", "100%");
                builder.AddAttribute(363, "height", "100%");
                builder.AddAttribute(364, "class", "hmi-chart");
                builder.AddAttribute(365, "preserveAspectRatio", "none");
                builder.AddAttribute(366, "aria-label", "Trend " + Widget.Pens);
                // ChartModel returns the plot edges, value range, time window and one ready
                // polyline string per pen.
                ChartData chart = ChartModel();
                builder.OpenElement(367, "rect");
                builder.AddAttribute(368, "x", "0");
                builder.AddAttribute(369, "y", "0");
                builder.AddAttribute(370, "width", Num(Widget.W));
                builder.AddAttribute(371, "height", Num(Widget.H));
                builder.AddAttribute(372, "fill", string.IsNullOrEmpty(Widget.BgColor) ? "#1C1D20" : Widget.BgColor);
                builder.CloseElement();

                // Five gridlines from Top to Bottom, labelled from Max down to Min; Min 0 and Max
                // 100 give 100, 75, 50, 25 and 0. Each label is right-aligned 4 units left of the
                // plot and moved down 3 so it sits on its line.
                for (int row = 0; row <= 4; row++)
                {
                    double y = chart.Top + (chart.Bottom - chart.Top) * row / 4.0;
                    builder.OpenElement(373, "g");
                    builder.OpenElement(374, "line");
                    builder.AddAttribute(375, "x1", Num(chart.Left));
                    builder.AddAttribute(376, "y1", Num(y));
                    builder.AddAttribute(377, "x2", Num(chart.Right));
                    builder.AddAttribute(378, "y2", Num(y));
                    builder.AddAttribute(379, "stroke", "#2E3034");
                    builder.AddAttribute(380, "stroke-width", "1");
                    builder.CloseElement();
                    builder.AddMarkupContent(381, "\r\n                    ");
                    builder.OpenElement(382, "text");
                    builder.AddAttribute(383, "x", Num(chart.Left - 4));
                    builder.AddAttribute(384, "y", Num(y + 3));
                    builder.AddAttribute(385, "text-anchor", "end");
                    builder.AddAttribute(386, "fill", "#8C9096");
                    builder.AddAttribute(387, "font-size", "9");
                    builder.AddContent(388, AxisText(chart.Max - (chart.Max - chart.Min) * row / 4.0));
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // Start and end of the time window under the plot, both as HH:mm:ss.
                builder.OpenElement(389, "text");
                builder.AddAttribute(390, "x", Num(chart.Left));
                builder.AddAttribute(391, "y", Num(Widget.H - 3.0));
                builder.AddAttribute(392, "fill", "#8C9096");
                builder.AddAttribute(393, "font-size", "9");
                builder.AddContent(394, chart.From.ToString("HH:mm:ss"));
                builder.CloseElement();
                builder.AddMarkupContent(395, "\r\n            ");
                builder.OpenElement(396, "text");
                builder.AddAttribute(397, "x", Num(chart.Right));
                builder.AddAttribute(398, "y", Num(Widget.H - 3.0));
                builder.AddAttribute(399, "text-anchor", "end");
                builder.AddAttribute(400, "fill", "#8C9096");
                builder.AddAttribute(401, "font-size", "9");
                builder.AddContent(402, chart.To.ToString("HH:mm:ss"));
                builder.CloseElement();

                foreach (ChartPen pen in chart.Pens)
                {
                    // A pen with no points in the window draws no line, but the legend loop below
                    // still gives it an entry.
                    if (string.IsNullOrEmpty(pen.Points)) continue;
                    builder.OpenElement(403, "polyline");
                    builder.AddAttribute(404, "points", pen.Points);
                    builder.AddAttribute(405, "fill", "none");
                    builder.AddAttribute(406, "stroke", pen.Color);
                    builder.AddAttribute(407, "stroke-width", "1.6");
                    builder.AddAttribute(408, "stroke-linejoin", "round");
                    // non-scaling-stroke keeps the 1.6 stroke width steady even though the viewBox
                    // is stretched unevenly.
                    builder.AddAttribute(409, "vector-effect", "non-scaling-stroke");
                    builder.CloseElement();
                }

                // Legend entries run left to right along the top, starting at the plot's left
                // edge.
                double legendX = chart.Left;
                foreach (ChartPen pen in chart.Pens)
                {
                    builder.OpenElement(410, "g");
                    builder.OpenElement(411, "rect");
                    builder.AddAttribute(412, "x", Num(legendX));
                    builder.AddAttribute(413, "y", "4");
                    builder.AddAttribute(414, "width", "8");
                    builder.AddAttribute(415, "height", "3");
                    builder.AddAttribute(416, "fill", pen.Color);
                    builder.CloseElement();
                    builder.AddMarkupContent(417, "\r\n                    ");
                    builder.OpenElement(418, "text");
                    builder.AddAttribute(419, "x", Num(legendX + 11));
                    builder.AddAttribute(420, "y", "10");
                    builder.AddAttribute(421, "fill", "#C9CCD0");
                    builder.AddAttribute(422, "font-size", "9.5");
                    builder.AddContent(423, pen.Tag);
                    builder.AddContent(424, " ");
                    builder.OpenElement(425, "tspan");
                    builder.AddAttribute(426, "fill", "#E6E7E9");
                    builder.AddAttribute(427, "font-weight", "700");
                    builder.AddContent(428, pen.Last);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    // Advances by an estimate of the entry's text width with a floor of 70.
                    // Example: tag "TT101" and readout "21.50" give (5 + 5) × 5.6 + 22 = 78.
                    legendX += Math.Max(70, (pen.Tag.Length + pen.Last.Length) * 5.6 + 22);
                }
                builder.CloseElement();
                break;
            }

            case "alarmlist":
            {
                builder.OpenElement(429, "div");
                builder.AddAttribute(430, "class", "hmi-alist");
                builder.OpenElement(431, "div");
                builder.AddAttribute(432, "class", "hmi-alist-head");
                builder.OpenElement(433, "span");
                builder.AddContent(434, string.IsNullOrEmpty(Widget.Label) ? "Alarms" : Widget.Label);
                builder.CloseElement();
                builder.AddMarkupContent(435, "\r\n                ");
                builder.OpenElement(436, "span");
                builder.AddAttribute(437, "class", "hmi-alist-count");
                // The header counts every filtered alarm while the rows are cut to what fits, so
                // the count can exceed the visible rows. FilteredAlarms is enumerated again for
                // the rows.
                builder.AddContent(438, FilteredAlarms().Count());
                builder.CloseElement();
                builder.CloseElement();

                // Rows that fit: 26 units for the header, 22 per row, at least one. Example: H 200
                // gives (200 − 26) / 22 = 7.9, truncated to 7 rows.
                List<ActiveAlarm> rows = FilteredAlarms().Take(Math.Max(1, (int)((Widget.H - 26.0) / 22.0))).ToList();
                if (rows.Count == 0)
                    builder.AddMarkupContent(439, "<div class=\"hmi-alist-empty\">No active alarms</div>");
                foreach (ActiveAlarm alarm in rows)
                {
                    builder.OpenElement(440, "div");
                    // Acknowledged rows get the "acked" class and their priority marker stops
                    // blinking; every other state blinks. Class and number text for the marker
                    // come from Shell.AlarmBanner.
                    builder.AddAttribute(441, "class", "hmi-alist-row " + (alarm.State == "Acked" ? "acked" : ""));
                    builder.OpenElement(442, "i");
                    builder.AddAttribute(443, "class", "alm-pri " + Shell.AlarmBanner.PriClass(alarm.Priority) + " " + (alarm.State != "Acked" ? "blink" : ""));
                    builder.AddContent(444, Shell.AlarmBanner.PriNum(alarm.Priority));
                    builder.CloseElement();
                    builder.AddMarkupContent(445, "\r\n                    ");
                    builder.OpenElement(446, "span");
                    builder.AddAttribute(447, "class", "t");
                    // RaisedAt goes through ToLocalTime before formatting, so the row time is
                    // local.
                    builder.AddContent(448, alarm.RaisedAt.ToLocalTime().ToString("HH:mm:ss"));
                    builder.CloseElement();
                    builder.AddMarkupContent(449, "\r\n                    ");
                    builder.OpenElement(450, "span");
                    builder.AddAttribute(451, "class", "n");
                    builder.AddContent(452, alarm.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(453, "\r\n                    ");
                    builder.OpenElement(454, "span");
                    builder.AddAttribute(455, "class", "m");
                    builder.AddContent(456, alarm.Message);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                break;
            }

            case "image":
            {
                // ImageUrl returns null for any source it does not accept, which shows the
                // placeholder instead of an image.
                string? url = ImageUrl();
                if (url == null)
                {
                    builder.AddMarkupContent(462, "<div class=\"hmi-placeholder\"><span>Image</span><small>choose an uploaded asset</small></div>");
                }
                else
                {
                    builder.OpenElement(457, "img");
                    builder.AddAttribute(458, "src", url);
                    builder.AddAttribute(459, "alt", Caption());
                    // pointer-events none and draggable false keep the image from catching the
                    // mouse or starting a native drag.
                    builder.AddAttribute(460, "style", "width:100%;height:100%;object-fit:contain;pointer-events:none;");
                    builder.AddAttribute(461, "draggable", "false");
                    builder.CloseElement();
                }
                break;
            }

            case "motor":
                builder.OpenElement(463, "div");
                builder.AddAttribute(464, "style", "text-align:center;width:100%;height:100%;");
                builder.OpenElement(465, "svg");
                builder.AddAttribute(466, "viewBox", "0 0 60 60");
                builder.AddAttribute(467, "width", "100%");
                builder.AddAttribute(468, "height", "80%");
                builder.OpenElement(469, "circle");
                builder.AddAttribute(470, "cx", "30");
                builder.AddAttribute(471, "cy", "30");
                builder.AddAttribute(472, "r", "21");
                builder.AddAttribute(473, "fill", On() ? OnColor() : "#4D5056");
                builder.AddAttribute(474, "stroke", "#111214");
                builder.AddAttribute(475, "stroke-width", "2");
                builder.CloseElement();
                builder.AddMarkupContent(476, "\r\n                ");
                builder.OpenElement(477, "g");
                // Spin returns an empty style while off, so the cross rotates only while running,
                // at a speed set by the value.
                builder.AddAttribute(478, "style", Spin());
                builder.AddMarkupContent(479, "<line x1=\"30\" y1=\"12\" x2=\"30\" y2=\"48\" stroke=\"#111214\" stroke-width=\"3\"></line>\r\n                    <line x1=\"12\" y1=\"30\" x2=\"48\" y2=\"30\" stroke=\"#111214\" stroke-width=\"3\"></line>");
                builder.CloseElement();
                builder.AddMarkupContent(480, "\r\n                ");
                builder.AddMarkupContent(481, "<text x=\"30\" y=\"35\" text-anchor=\"middle\" fill=\"#111214\" font-size=\"15\" font-weight=\"800\">M</text>");
                builder.CloseElement();
                builder.AddMarkupContent(482, "\r\n            ");
                builder.OpenElement(483, "div");
                builder.AddAttribute(484, "style", "font-size:" + Fs(10) + "px;color:#9DA1A7;");
                builder.AddContent(485, Caption());
                builder.AddMarkupContent(486, " · ");
                builder.AddContent(487, StateText("RUN", "STOP"));
                builder.CloseElement();
                builder.CloseElement();
                break;

            case "fan":
                builder.OpenElement(488, "div");
                builder.AddAttribute(489, "style", "text-align:center;width:100%;height:100%;");
                builder.OpenElement(490, "svg");
                builder.AddAttribute(491, "viewBox", "0 0 60 60");
                builder.AddAttribute(492, "width", "100%");
                builder.AddAttribute(493, "height", "82%");
                builder.AddMarkupContent(494, "<circle cx=\"30\" cy=\"30\" r=\"25\" fill=\"#2A2B2F\" stroke=\"#4D5056\" stroke-width=\"2\"></circle>\r\n                ");
                builder.OpenElement(495, "g");
                // All three blades share one rotating group; each is the same ellipse turned by 0,
                // 120 or 240 degrees about the hub.
                builder.AddAttribute(496, "style", Spin());
                builder.OpenElement(497, "ellipse");
                builder.AddAttribute(498, "cx", "30");
                builder.AddAttribute(499, "cy", "18");
                builder.AddAttribute(500, "rx", "5");
                builder.AddAttribute(501, "ry", "11");
                builder.AddAttribute(502, "fill", On() ? OnColor() : "#8C9096");
                builder.CloseElement();
                builder.AddMarkupContent(503, "\r\n                    ");
                builder.OpenElement(504, "ellipse");
                builder.AddAttribute(505, "cx", "30");
                builder.AddAttribute(506, "cy", "18");
                builder.AddAttribute(507, "rx", "5");
                builder.AddAttribute(508, "ry", "11");
                builder.AddAttribute(509, "fill", On() ? OnColor() : "#8C9096");
                builder.AddAttribute(510, "transform", "rotate(120 30 30)");
                builder.CloseElement();
                builder.AddMarkupContent(511, "\r\n                    ");
                builder.OpenElement(512, "ellipse");
                builder.AddAttribute(513, "cx", "30");
                builder.AddAttribute(514, "cy", "18");
                builder.AddAttribute(515, "rx", "5");
                builder.AddAttribute(516, "ry", "11");
                builder.AddAttribute(517, "fill", On() ? OnColor() : "#8C9096");
                builder.AddAttribute(518, "transform", "rotate(240 30 30)");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(519, "\r\n                <circle cx=\"30\" cy=\"30\" r=\"4\" fill=\"#111214\"></circle>");
                builder.CloseElement();
                builder.AddMarkupContent(520, "\r\n            ");
                builder.OpenElement(521, "div");
                builder.AddAttribute(522, "style", "font-size:" + Fs(10) + "px;color:#9DA1A7;");
                builder.AddContent(523, Caption());
                builder.AddContent(524, StateSuffix());
                builder.CloseElement();
                builder.CloseElement();
                break;

            case "compressor":
                builder.OpenElement(525, "div");
                builder.AddAttribute(526, "style", "text-align:center;width:100%;height:100%;");
                builder.OpenElement(527, "svg");
                builder.AddAttribute(528, "viewBox", "0 0 64 60");
                builder.AddAttribute(529, "width", "100%");
                builder.AddAttribute(530, "height", "82%");
                builder.OpenElement(531, "circle");
                builder.AddAttribute(532, "cx", "32");
                builder.AddAttribute(533, "cy", "30");
                builder.AddAttribute(534, "r", "24");
                builder.AddAttribute(535, "fill", On() ? OnColor() : "#4D5056");
                builder.AddAttribute(536, "stroke", "#111214");
                builder.AddAttribute(537, "stroke-width", "2");
                builder.CloseElement();
                builder.AddMarkupContent(538, "\r\n                ");
                builder.OpenElement(539, "g");
                builder.AddAttribute(540, "style", Spin());
                // Only the shaded segment sits in the spinning group; the body circle and hub stay
                // still.
                builder.AddMarkupContent(541, "<path d=\"M32 30 L32 8 A22 22 0 0 1 52 40 Z\" fill=\"rgba(15,23,42,0.55)\"></path>");
                builder.CloseElement();
                builder.AddMarkupContent(542, "\r\n                <circle cx=\"32\" cy=\"30\" r=\"4\" fill=\"#111214\"></circle>");
                builder.CloseElement();
                builder.AddMarkupContent(543, "\r\n            ");
                builder.OpenElement(544, "div");
                builder.AddAttribute(545, "style", "font-size:" + Fs(10) + "px;color:#9DA1A7;");
                builder.AddContent(546, Caption());
                builder.AddMarkupContent(547, " · ");
                builder.AddContent(548, StateText("RUN", "STOP"));
                builder.CloseElement();
                builder.CloseElement();
                break;

            case "mixer":
                builder.OpenElement(549, "div");
                builder.AddAttribute(550, "style", "text-align:center;width:100%;height:100%;");
                builder.OpenElement(551, "svg");
                builder.AddAttribute(552, "viewBox", "0 0 60 66");
                builder.AddAttribute(553, "width", "100%");
                builder.AddAttribute(554, "height", "86%");
                builder.AddMarkupContent(555, "<path d=\"M10 10 L50 10 L50 46 Q30 60 10 46 Z\" fill=\"#2A2B2F\" stroke=\"#4D5056\" stroke-width=\"2\"></path>\r\n                <line x1=\"30\" y1=\"2\" x2=\"30\" y2=\"42\" stroke=\"#9DA1A7\" stroke-width=\"3\"></line>\r\n                ");
                builder.OpenElement(556, "g");
                // The two agitator blades rotate in one group while on; the shaft drawn above
                // stays fixed.
                builder.AddAttribute(557, "style", Spin());
                builder.OpenElement(558, "line");
                builder.AddAttribute(559, "x1", "18");
                builder.AddAttribute(560, "y1", "42");
                builder.AddAttribute(561, "x2", "42");
                builder.AddAttribute(562, "y2", "42");
                builder.AddAttribute(563, "stroke", On() ? OnColor() : "#8C9096");
                builder.AddAttribute(564, "stroke-width", "3");
                builder.CloseElement();
                builder.AddMarkupContent(565, "\r\n                    ");
                builder.OpenElement(566, "line");
                builder.AddAttribute(567, "x1", "22");
                builder.AddAttribute(568, "y1", "47");
                builder.AddAttribute(569, "x2", "38");
                builder.AddAttribute(570, "y2", "37");
                builder.AddAttribute(571, "stroke", On() ? OnColor() : "#8C9096");
                builder.AddAttribute(572, "stroke-width", "3");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(573, "\r\n            ");
                builder.OpenElement(574, "div");
                builder.AddAttribute(575, "style", "font-size:" + Fs(10) + "px;color:#9DA1A7;");
                builder.AddContent(576, Caption());
                builder.AddContent(577, StateSuffix());
                builder.CloseElement();
                builder.CloseElement();
                break;

            case "conveyor":
                builder.OpenElement(578, "div");
                builder.AddAttribute(579, "style", "text-align:center;width:100%;height:100%;");
                builder.OpenElement(580, "svg");
                builder.AddAttribute(581, "viewBox", "0 0 100 40");
                builder.AddAttribute(582, "width", "100%");
                builder.AddAttribute(583, "height", "80%");
                builder.AddMarkupContent(584, "<circle cx=\"14\" cy=\"24\" r=\"9\" fill=\"#3A3C40\" stroke=\"#111214\" stroke-width=\"2\"></circle>\r\n                <circle cx=\"86\" cy=\"24\" r=\"9\" fill=\"#3A3C40\" stroke=\"#111214\" stroke-width=\"2\"></circle>\r\n                <line x1=\"14\" y1=\"15\" x2=\"86\" y2=\"15\" stroke=\"#4D5056\" stroke-width=\"4\"></line>\r\n                <line x1=\"14\" y1=\"33\" x2=\"86\" y2=\"33\" stroke=\"#4D5056\" stroke-width=\"4\"></line>\r\n                ");
                builder.OpenElement(585, "line");
                builder.AddAttribute(586, "x1", "14");
                builder.AddAttribute(587, "y1", "15");
                builder.AddAttribute(588, "x2", "86");
                builder.AddAttribute(589, "y2", "15");
                builder.AddAttribute(590, "stroke", On() ? OnColor() : "#8C9096");
                builder.AddAttribute(591, "stroke-width", "3");
                builder.AddAttribute(592, "stroke-dasharray", "10 8");
                // The dashed top belt animates with FlowAnim while on, always in the forward
                // direction.
                builder.AddAttribute(593, "style", FlowAnim(On(), false));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(594, "\r\n            ");
                builder.OpenElement(595, "div");
                builder.AddAttribute(596, "style", "font-size:" + Fs(10) + "px;color:#9DA1A7;");
                builder.AddContent(597, Caption());
                builder.AddMarkupContent(598, " · ");
                builder.AddContent(599, StateText("RUN", "STOP"));
                builder.CloseElement();
                builder.CloseElement();
                break;

            case "flowpipe":
                builder.OpenElement(600, "svg");
                builder.AddAttribute(601, "viewBox", "0 0 100 24");
                builder.AddAttribute(602, "width", "100%");
                builder.AddAttribute(603, "height", "100%");
                builder.AddAttribute(604, "preserveAspectRatio", "none");
                builder.OpenElement(605, "rect");
                builder.AddAttribute(606, "x", "0");
                builder.AddAttribute(607, "y", "7");
                builder.AddAttribute(608, "width", "100");
                builder.AddAttribute(609, "height", "10");
                builder.AddAttribute(610, "rx", "2");
                builder.AddAttribute(611, "fill", string.IsNullOrEmpty(Widget.Color) ? "#8C9096" : Widget.Color);
                builder.CloseElement();
                builder.AddMarkupContent(612, "\r\n            ");
                builder.OpenElement(613, "line");
                builder.AddAttribute(614, "x1", "0");
                builder.AddAttribute(615, "y1", "12");
                builder.AddAttribute(616, "x2", "100");
                builder.AddAttribute(617, "y2", "12");
                builder.AddAttribute(618, "stroke", "#E6E7E9");
                builder.AddAttribute(619, "stroke-width", "3");
                builder.AddAttribute(620, "stroke-dasharray", "10 10");
                builder.AddAttribute(621, "opacity", "0.7");
                // Flowing needs a good, non-zero value, and a negative value picks the reverse
                // keyframes. FlowDur sets the speed from Frac, so it follows how far the value
                // sits above Min.
                builder.AddAttribute(622, "style", FlowAnim(Flowing(), V < 0));
                builder.CloseElement();
                builder.CloseElement();
                break;

            case "gatevalve":
                builder.OpenElement(623, "div");
                builder.AddAttribute(624, "style", "text-align:center;width:100%;height:100%;");
                builder.OpenElement(625, "svg");
                builder.AddAttribute(626, "viewBox", "0 0 60 48");
                builder.AddAttribute(627, "width", "100%");
                builder.AddAttribute(628, "height", "82%");
                builder.AddMarkupContent(629, "<rect x=\"22\" y=\"0\" width=\"16\" height=\"4\" fill=\"#9DA1A7\"></rect>\r\n                <line x1=\"30\" y1=\"4\" x2=\"30\" y2=\"18\" stroke=\"#9DA1A7\" stroke-width=\"2\"></line>\r\n                ");
                builder.OpenElement(630, "polygon");
                builder.AddAttribute(631, "points", "8,18 8,42 30,30");
                builder.AddAttribute(632, "fill", On() ? OnColor() : "#4D5056");
                builder.AddAttribute(633, "stroke", "#111214");
                builder.AddAttribute(634, "stroke-width", "2");
                builder.CloseElement();
                builder.AddMarkupContent(635, "\r\n                ");
                builder.OpenElement(636, "polygon");
                builder.AddAttribute(637, "points", "52,18 52,42 30,30");
                builder.AddAttribute(638, "fill", On() ? OnColor() : "#4D5056");
                builder.AddAttribute(639, "stroke", "#111214");
                builder.AddAttribute(640, "stroke-width", "2");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(641, "\r\n            ");
                builder.OpenElement(642, "div");
                builder.AddAttribute(643, "style", "font-size:" + Fs(10) + "px;color:#9DA1A7;");
                builder.AddContent(644, Caption());
                builder.AddMarkupContent(645, " · ");
                builder.AddContent(646, StateText("OPEN", "SHUT"));
                builder.CloseElement();
                builder.CloseElement();
                break;

            case "controlvalve":
                builder.OpenElement(647, "div");
                builder.AddAttribute(648, "style", "text-align:center;width:100%;height:100%;");
                builder.OpenElement(649, "svg");
                builder.AddAttribute(650, "viewBox", "0 0 60 50");
                builder.AddAttribute(651, "width", "100%");
                builder.AddAttribute(652, "height", "82%");
                builder.AddMarkupContent(653, "<path d=\"M17 8 Q30 -3 43 8 Z\" fill=\"#3A3C40\" stroke=\"#111214\" stroke-width=\"1.5\"></path>\r\n                <rect x=\"27\" y=\"8\" width=\"6\" height=\"12\" fill=\"#9DA1A7\"></rect>\r\n                ");
                builder.OpenElement(654, "polygon");
                builder.AddAttribute(655, "points", "8,20 8,44 30,32");
                // The body takes TextColor rather than an on/off fill, so limits recolour the
                // valve.
                builder.AddAttribute(656, "fill", TextColor());
                builder.AddAttribute(657, "stroke", "#111214");
                builder.AddAttribute(658, "stroke-width", "2");
                builder.CloseElement();
                builder.AddMarkupContent(659, "\r\n                ");
                builder.OpenElement(660, "polygon");
                builder.AddAttribute(661, "points", "52,20 52,44 30,32");
                builder.AddAttribute(662, "fill", TextColor());
                builder.AddAttribute(663, "stroke", "#111214");
                builder.AddAttribute(664, "stroke-width", "2");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(665, "\r\n            ");
                builder.OpenElement(666, "div");
                builder.AddAttribute(667, "style", "font-size:" + Fs(9) + "px;color:#9DA1A7;");
                builder.AddContent(668, Caption());
                builder.AddMarkupContent(669, " · ");
                // Opening is Frac as a whole percent; Frac 0.456 shows 46%.
                builder.AddContent(670, (int)Math.Round(Frac() * 100));
                builder.AddContent(671, "%");
                builder.CloseElement();
                builder.CloseElement();
                break;

            case "motorvalve":
                builder.OpenElement(672, "div");
                builder.AddAttribute(673, "style", "text-align:center;width:100%;height:100%;");
                builder.OpenElement(674, "svg");
                builder.AddAttribute(675, "viewBox", "0 0 60 50");
                builder.AddAttribute(676, "width", "100%");
                builder.AddAttribute(677, "height", "82%");
                builder.OpenElement(678, "rect");
                builder.AddAttribute(679, "x", "21");
                builder.AddAttribute(680, "y", "0");
                builder.AddAttribute(681, "width", "18");
                builder.AddAttribute(682, "height", "13");
                builder.AddAttribute(683, "rx", "2");
                // Actuator box and both body halves share the on/off fill.
                builder.AddAttribute(684, "fill", On() ? OnColor() : "#4D5056");
                builder.AddAttribute(685, "stroke", "#111214");
                builder.AddAttribute(686, "stroke-width", "1.5");
                builder.CloseElement();
                builder.AddMarkupContent(687, "\r\n                ");
                builder.AddMarkupContent(688, "<text x=\"30\" y=\"10\" text-anchor=\"middle\" fill=\"#111214\" font-size=\"9\" font-weight=\"800\">M</text>\r\n                <line x1=\"30\" y1=\"13\" x2=\"30\" y2=\"20\" stroke=\"#9DA1A7\" stroke-width=\"2\"></line>\r\n                ");
                builder.OpenElement(689, "polygon");
                builder.AddAttribute(690, "points", "8,20 8,44 30,32");
                builder.AddAttribute(691, "fill", On() ? OnColor() : "#4D5056");
                builder.AddAttribute(692, "stroke", "#111214");
                builder.AddAttribute(693, "stroke-width", "2");
                builder.CloseElement();
                builder.AddMarkupContent(694, "\r\n                ");
                builder.OpenElement(695, "polygon");
                builder.AddAttribute(696, "points", "52,20 52,44 30,32");
                builder.AddAttribute(697, "fill", On() ? OnColor() : "#4D5056");
                builder.AddAttribute(698, "stroke", "#111214");
                builder.AddAttribute(699, "stroke-width", "2");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(700, "\r\n            ");
                builder.OpenElement(701, "div");
                builder.AddAttribute(702, "style", "font-size:" + Fs(10) + "px;color:#9DA1A7;");
                builder.AddContent(703, Caption());
                builder.AddMarkupContent(704, " · ");
                builder.AddContent(705, StateText("OPEN", "SHUT"));
                builder.CloseElement();
                builder.CloseElement();
                break;

            case "vessel":
                builder.OpenElement(706, "div");
                builder.AddAttribute(707, "style", "display:flex;gap:6px;align-items:center;height:100%;width:100%;justify-content:center;");
                builder.OpenElement(708, "svg");
                builder.AddAttribute(709, "viewBox", "0 0 44 80");
                builder.AddAttribute(710, "width", "40%");
                builder.AddAttribute(711, "height", "100%");
                builder.AddAttribute(712, "preserveAspectRatio", "none");
                builder.AddMarkupContent(713, "<rect x=\"6\" y=\"4\" width=\"32\" height=\"72\" rx=\"15\" fill=\"#2A2B2F\" stroke=\"#4D5056\" stroke-width=\"2\"></rect>\r\n                ");
                builder.OpenElement(714, "rect");
                builder.AddAttribute(715, "x", "8");
                // Same fill rule as the tank, in a well with rounded ends.
                builder.AddAttribute(716, "y", 6 + (1 - Frac()) * 68);
                builder.AddAttribute(717, "width", "28");
                builder.AddAttribute(718, "height", Frac() * 68);
                builder.AddAttribute(719, "rx", "13");
                builder.AddAttribute(720, "fill", TextColor());
                builder.AddAttribute(721, "opacity", "0.85");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(722, "\r\n            ");
                builder.OpenElement(723, "div");
                builder.AddAttribute(724, "style", "text-align:center;");
                builder.OpenElement(725, "div");
                builder.AddAttribute(726, "style", "font-weight:700;color:" + TextColor() + ";font-size:" + Fs(16) + "px;");
                builder.AddContent(727, ValueText());
                builder.OpenElement(728, "span");
                builder.AddAttribute(729, "style", "font-size:0.6em;color:#9DA1A7;");
                builder.AddContent(730, Widget.Unit);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(731, "\r\n                ");
                builder.OpenElement(732, "div");
                builder.AddAttribute(733, "style", "font-size:" + Fs(10) + "px;color:#9DA1A7;");
                builder.AddContent(734, Caption());
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                break;

            case "silo":
                builder.OpenElement(735, "div");
                builder.AddAttribute(736, "style", "display:flex;gap:6px;align-items:center;height:100%;width:100%;justify-content:center;");
                builder.OpenElement(737, "svg");
                builder.AddAttribute(738, "viewBox", "0 0 48 80");
                builder.AddAttribute(739, "width", "42%");
                builder.AddAttribute(740, "height", "100%");
                builder.AddAttribute(741, "preserveAspectRatio", "none");
                builder.AddMarkupContent(742, "<path d=\"M6 8 L42 8 L42 54 L30 74 L18 74 L6 54 Z\" fill=\"#2A2B2F\" stroke=\"#4D5056\" stroke-width=\"2\"></path>\r\n                ");
                builder.OpenElement(743, "rect");
                builder.AddAttribute(744, "x", "8");
                // Only the straight section of the silo, y 8 to 54, fills; Frac 0.5 gives y 31 and
                // height 23. The cone below stays empty.
                builder.AddAttribute(745, "y", 8 + (1 - Frac()) * 46);
                builder.AddAttribute(746, "width", "32");
                builder.AddAttribute(747, "height", Frac() * 46);
                builder.AddAttribute(748, "fill", TextColor());
                builder.AddAttribute(749, "opacity", "0.85");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(750, "\r\n            ");
                builder.OpenElement(751, "div");
                builder.AddAttribute(752, "style", "text-align:center;");
                builder.OpenElement(753, "div");
                builder.AddAttribute(754, "style", "font-weight:700;color:" + TextColor() + ";font-size:" + Fs(16) + "px;");
                builder.AddContent(755, ValueText());
                builder.OpenElement(756, "span");
                builder.AddAttribute(757, "style", "font-size:0.6em;color:#9DA1A7;");
                builder.AddContent(758, Widget.Unit);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(759, "\r\n                ");
                builder.OpenElement(760, "div");
                builder.AddAttribute(761, "style", "font-size:" + Fs(10) + "px;color:#9DA1A7;");
                builder.AddContent(762, Caption());
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                break;

            case "heatexchanger":
                builder.OpenElement(763, "div");
                builder.AddAttribute(764, "style", "text-align:center;width:100%;height:100%;");
                builder.OpenElement(765, "svg");
                builder.AddAttribute(766, "viewBox", "0 0 90 50");
                builder.AddAttribute(767, "width", "100%");
                builder.AddAttribute(768, "height", "82%");
                builder.AddMarkupContent(769, "<line x1=\"0\" y1=\"15\" x2=\"12\" y2=\"15\" stroke=\"#4D5056\" stroke-width=\"3\"></line>\r\n                <line x1=\"78\" y1=\"35\" x2=\"90\" y2=\"35\" stroke=\"#4D5056\" stroke-width=\"3\"></line>\r\n                <rect x=\"10\" y=\"8\" width=\"70\" height=\"34\" rx=\"6\" fill=\"#2A2B2F\" stroke=\"#4D5056\" stroke-width=\"2\"></rect>\r\n                ");
                builder.OpenElement(770, "line");
                builder.AddAttribute(771, "x1", "16");
                builder.AddAttribute(772, "y1", "17");
                builder.AddAttribute(773, "x2", "74");
                builder.AddAttribute(774, "y2", "17");
                // The three tube lines use TextColor; the value itself is not printed.
                builder.AddAttribute(775, "stroke", TextColor());
                builder.AddAttribute(776, "stroke-width", "2");
                builder.AddAttribute(777, "opacity", "0.8");
                builder.CloseElement();
                builder.AddMarkupContent(778, "\r\n                ");
                builder.OpenElement(779, "line");
                builder.AddAttribute(780, "x1", "16");
                builder.AddAttribute(781, "y1", "25");
                builder.AddAttribute(782, "x2", "74");
                builder.AddAttribute(783, "y2", "25");
                builder.AddAttribute(784, "stroke", TextColor());
                builder.AddAttribute(785, "stroke-width", "2");
                builder.AddAttribute(786, "opacity", "0.8");
                builder.CloseElement();
                builder.AddMarkupContent(787, "\r\n                ");
                builder.OpenElement(788, "line");
                builder.AddAttribute(789, "x1", "16");
                builder.AddAttribute(790, "y1", "33");
                builder.AddAttribute(791, "x2", "74");
                builder.AddAttribute(792, "y2", "33");
                builder.AddAttribute(793, "stroke", TextColor());
                builder.AddAttribute(794, "stroke-width", "2");
                builder.AddAttribute(795, "opacity", "0.8");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(796, "\r\n            ");
                builder.OpenElement(797, "div");
                builder.AddAttribute(798, "style", "font-size:" + Fs(10) + "px;color:#9DA1A7;");
                builder.AddContent(799, Caption());
                builder.CloseElement();
                builder.CloseElement();
                break;

            case "instrument":
                builder.OpenElement(800, "div");
                builder.AddAttribute(801, "style", "width:100%;height:100%;display:flex;align-items:center;justify-content:center;");
                builder.OpenElement(802, "svg");
                builder.AddAttribute(803, "viewBox", "0 0 64 64");
                builder.AddAttribute(804, "width", "88%");
                builder.AddAttribute(805, "height", "88%");
                builder.OpenElement(806, "circle");
                builder.AddAttribute(807, "cx", "32");
                builder.AddAttribute(808, "cy", "32");
                builder.AddAttribute(809, "r", "28");
                builder.AddAttribute(810, "fill", string.IsNullOrEmpty(Widget.BgColor) ? "#111214" : Widget.BgColor);
                builder.AddAttribute(811, "stroke", TextColor());
                builder.AddAttribute(812, "stroke-width", "2");
                builder.CloseElement();
                builder.AddMarkupContent(813, "\r\n                ");
                builder.OpenElement(814, "line");
                builder.AddAttribute(815, "x1", "6");
                builder.AddAttribute(816, "y1", "32");
                builder.AddAttribute(817, "x2", "58");
                builder.AddAttribute(818, "y2", "32");
                builder.AddAttribute(819, "stroke", TextColor());
                builder.AddAttribute(820, "stroke-width", "1.2");
                builder.AddAttribute(821, "opacity", "0.55");
                builder.CloseElement();
                builder.AddMarkupContent(822, "\r\n                ");
                builder.OpenElement(823, "text");
                builder.AddAttribute(824, "x", "32");
                builder.AddAttribute(825, "y", "24");
                builder.AddAttribute(826, "text-anchor", "middle");
                builder.AddAttribute(827, "fill", TextColor());
                builder.AddAttribute(828, "font-size", "13");
                builder.AddAttribute(829, "font-weight", "700");
                // InstrTag prints the label, or the tag when no label is set, above the divider;
                // the value goes below it.
                builder.AddContent(830, InstrTag());
                builder.CloseElement();
                builder.AddMarkupContent(831, "\r\n                ");
                builder.OpenElement(832, "text");
                builder.AddAttribute(833, "x", "32");
                builder.AddAttribute(834, "y", "48");
                builder.AddAttribute(835, "text-anchor", "middle");
                builder.AddAttribute(836, "fill", "#E6E7E9");
                builder.AddAttribute(837, "font-size", "12");
                builder.AddAttribute(838, "font-weight", "700");
                builder.AddContent(839, ValueText());
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                break;

            default:
                builder.OpenElement(840, "div");
                builder.AddAttribute(841, "style", "color:#9DA1A7;font-size:11px;");
                // Unknown types print their own Type string in muted text.
                builder.AddContent(842, Widget.Type);
                builder.CloseElement();
                break;
        }

        // Closes the frame. The alarm glyph that follows sits outside it, so the frame's
        // grayscale, clipping and rotation do not touch the glyph.
        builder.CloseElement();

        // The glyph shows whenever a priority is set. It blinks while unacknowledged and takes the
        // rtn class after return to normal; title and aria-label share AlarmTitle's text.
        if (HasAlarm)
        {
            builder.OpenElement(843, "i");
            builder.AddAttribute(844, "class", "alm-pri " + Shell.AlarmBanner.PriClass(AlarmPriority) + " hmi-alm-glyph "
                + (NeedsAck ? "blink" : "") + " " + (IsRtn ? "rtn" : ""));
            builder.AddAttribute(845, "title", AlarmTitle());
            builder.AddAttribute(846, "aria-label", AlarmTitle());
            builder.AddContent(847, Shell.AlarmBanner.PriNum(AlarmPriority));
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Keeps at most two decimals, drops trailing zeros and always uses a dot: 3 gives "3", 2.25
    /// gives "2.25", 12.5 gives "12.5". SVG attributes need the dot, which the current culture may
    /// not supply.
    /// </summary>
    private static string Num(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Analog bar geometry in widget coordinates. A horizontal bar runs
    /// left to right; a vertical one runs bottom (minimum) to top (maximum).
    /// </summary>
    private readonly record struct Mai(double Tx, double Ty, double Tw, double Th,
        double LabelX, double LabelY, double ValueX, double ValueY);

    /// <summary>
    /// Lays out the analog bar inside a box of at least 20×20. Vertical: the track is 22% of the
    /// width clamped to 8..22, centred, from y 16 to 24 units above the bottom, label on top and
    /// value at the foot. Example W 60, H 200: track x 23.4, width 13.2, y 16, height 160, value at
    /// y 194.
    /// </summary>
    private Mai MaiGeometry()
    {
        double w = Math.Max(20, Widget.W);
        double h = Math.Max(20, Widget.H);
        if (Widget.Vertical)
        {
            double ab = Math.Clamp(w * 0.22, 8, 22);
            return new Mai(Tx: w / 2 - ab / 2, Ty: 16, Tw: ab, Th: Math.Max(10, h - 40),
                LabelX: w / 2, LabelY: 11, ValueX: w / 2, ValueY: h - 6);
        }
        // Horizontal: track height is 26% of the height clamped to 8..18, placed 4 below centre so
        // label and value fit above it. Example W 200, H 50: height 13, track at x 6, y 22.5,
        // width 188, with label and value baseline at y 14.5.
        double bh = Math.Clamp(h * 0.26, 8, 18);
        return new Mai(Tx: 6, Ty: h / 2 - bh / 2 + 4, Tw: Math.Max(10, w - 12), Th: bh,
            LabelX: 6, LabelY: h / 2 - bh / 2 - 4, ValueX: w - 6, ValueY: h / 2 - bh / 2 - 4);
    }

    /// <summary>
    /// Maps a value to 0..1 along Min..Max, clamped; an empty or inverted range gives 0. Example:
    /// Min 0, Max 100 and value 130 give 1.
    /// </summary>
    private double MaiFrac(double v)
    {
        double range = Widget.Max - Widget.Min;
        return range <= 0 ? 0 : Math.Clamp((v - Widget.Min) / range, 0, 1);
    }

    /// <summary>
    /// Rectangle for a value band on the track; from and to may come in either order. Horizontal
    /// example on a track at x 6, width 188: band 80..100 of 0..100 gives x 156.4 and width 37.6.
    /// Vertically the band is measured up from the bottom, so y uses 1 − b.
    /// </summary>
    private (double X, double Y, double W, double H) MaiSpan(double from, double to, Mai g)
    {
        double a = MaiFrac(Math.Min(from, to));
        double b = MaiFrac(Math.Max(from, to));
        return Widget.Vertical
            ? (g.Tx, g.Ty + g.Th * (1 - b), g.Tw, g.Th * (b - a))
            : (g.Tx + g.Tw * a, g.Ty, g.Tw * (b - a), g.Th);
    }

    /// <summary>
    /// A line across the track at the value, overhanging 3 units on each side so it shows past the
    /// track edge.
    /// </summary>
    private (double X1, double Y1, double X2, double Y2) MaiTick(double v, Mai g)
    {
        double f = MaiFrac(v);
        return Widget.Vertical
            ? (g.Tx - 3, g.Ty + g.Th * (1 - f), g.Tx + g.Tw + 3, g.Ty + g.Th * (1 - f))
            : (g.Tx + g.Tw * f, g.Ty - 3, g.Tx + g.Tw * f, g.Ty + g.Th + 3);
    }

    /// <summary>
    /// Triangle pointing at the track, its tip 1 unit off the edge and its base 6 units further
    /// out. The hollow setpoint pointer sits left of a vertical track or above a horizontal one;
    /// the filled value pointer sits on the opposite side, so both show at once without
    /// overlapping.
    /// </summary>
    private string MaiPointer(double v, Mai g, bool hollow)
    {
        double f = MaiFrac(v);
        if (Widget.Vertical)
        {
            double cy = g.Ty + g.Th * (1 - f);
            return hollow
                ? $"{Num(g.Tx - 1)},{Num(cy)} {Num(g.Tx - 1 - 6)},{Num(cy - 4.285714285714286)} {Num(g.Tx - 1 - 6)},{Num(cy + 4.285714285714286)}"
                : $"{Num(g.Tx + g.Tw + 1)},{Num(cy)} {Num(g.Tx + g.Tw + 1 + 6)},{Num(cy - 4.285714285714286)} {Num(g.Tx + g.Tw + 1 + 6)},{Num(cy + 4.285714285714286)}";
        }
        double cx = g.Tx + g.Tw * f;
        return hollow
            ? $"{Num(cx)},{Num(g.Ty - 1)} {Num(cx - 4.285714285714286)},{Num(g.Ty - 1 - 6)} {Num(cx + 4.285714285714286)},{Num(g.Ty - 1 - 6)}"
            : $"{Num(cx)},{Num(g.Ty + g.Th + 1)} {Num(cx - 4.285714285714286)},{Num(g.Ty + g.Th + 1 + 6)} {Num(cx + 4.285714285714286)},{Num(g.Ty + g.Th + 1 + 6)}";
    }

    private string ZoneFill(bool active)
    {
        // A lit zone takes a colour by AlarmPriority: "Critical", "Medium" and "Low" each have
        // their own, and anything else, null included, takes the fallback. An unlit zone always
        // gets the idle fill.
        string col = AlarmPriority switch
        {
            "Critical" => "#D32F2F",
            "Medium" => "#F2D024",
            "Low" => "#C061CB",
            _ => "#F28C28",
        };
        return active ? col : "#3A3C40";
    }

    /// <summary>The value the setpoint pointer is drawn for: the first chart pen.</summary>
    private double? SetpointValue
    {
        // Uses the first non-empty trimmed entry of the comma list Pens, so " a , b" gives "a".
        // Empty Pens or a null ValueOf give null.
        get
        {
            string tag = Widget.Pens.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .FirstOrDefault() ?? "";
            return string.IsNullOrEmpty(tag) ? null : ValueOf?.Invoke(tag);
        }
    }

    /// <summary>
    /// Normalises the series into an SVG polyline for the configured window.
    /// The time axis is fixed to the requested range, so the line slides
    /// across the widget; without a configured range the value axis
    /// autoscales the visible points.
    /// </summary>
    private ChartData ChartModel()
    {
        // Tags come from Pens, falling back to the single Tag when Pens has no entries.
        List<string> tags = Widget.Pens
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        if (tags.Count == 0 && !string.IsNullOrEmpty(Widget.Tag)) tags.Add(Widget.Tag);
        // Negative minutes become 0, and 0 draws a two-minute window while still passing 0 to
        // Series. Example: TrendMinutes 10 and ChartEnd null put the start ten minutes before now.
        int minutes = Math.Max(0, Widget.TrendMinutes);
        DateTime to = ChartEnd ?? DateTime.Now;
        DateTime from = to.AddMinutes(minutes > 0 ? -minutes : -2);

        // One Series call per tag, materialised once so the range check and the drawing loop read
        // the same points.
        var series = tags.Select(t => (Tag: t, Points: Series?.Invoke(t, minutes)
            ?? Array.Empty<(DateTime Ts, double Value)>())).ToList();

        double min, max;
        // Plot margins in widget units: 34 on the left for axis labels, 16 on top for the legend,
        // 6 on the right, 14 at the bottom for time labels. w and h are the right and bottom edges
        // of the plot, not its size.
        const double pad = 34, top = 16, right = 6, bottom = 14;
        double w = Math.Max(pad + 10, Widget.W - right), h = Math.Max(top + 10, Widget.H - bottom);

        // A valid fixed Min..Max is used, except that the pair 0..100 gives way to autoscale once
        // any point lies outside 0..100. Example: 0..100 with a point at 150 autoscales, while
        // 0..200 is kept even when values exceed it and the line clamps to the edges. This test
        // reads every returned point, including those before the window.
        if (Widget.Max > Widget.Min && (Widget.Min != 0 || Widget.Max != 100
            || !series.Any(s => s.Points.Any(p => p.Value > 100 || p.Value < 0))))
        {
            min = Widget.Min;
            max = Widget.Max;
        }
        else
        {
            // Auto-range from the points that are actually on screen, so a
            // quiet old history never flattens the visible signal.
            List<double> vis = series.SelectMany(s => s.Points.Where(p => p.Ts >= from).Select(p => p.Value)).ToList();
            // Example: visible values 20..30 give a pad of 1 and a range of 19..31. No visible
            // points give 0..1, widened to −0.1..1.1; a flat signal gets the 1e-6 floor so min and
            // max still differ.
            min = vis.Count > 0 ? vis.Min() : 0;
            max = vis.Count > 0 ? vis.Max() : 1;
            double span = Math.Max(1e-6, (max - min) * 0.1);
            min -= span;
            max += span;
        }

        double plotWidth = Math.Max(10, w - pad);
        double plotHeight = Math.Max(10, h - top);
        // windowMs is at least 1, so the time mapping below never divides by zero.
        double windowMs = Math.Max(1, (to - from).TotalMilliseconds);
        List<ChartPen> pens = new();
        for (int i = 0; i < series.Count; i++)
        {
            var (tag, data) = series[i];
            StringBuilder line = new();
            foreach (var (ts, value) in data)
            {
                // Points older than the window start are skipped; later points are not filtered.
                if (ts < from) continue;
                // x runs from pad at the window start to w at its end, y from h at min up to top
                // at max, with values outside the range clamped to the edges. Example W 300, H
                // 150: w 294, h 136, plot 260×120, and a point halfway through the window at
                // mid-range lands at 164,76.
                double tn = pad + plotWidth * ((ts - from).TotalMilliseconds / windowMs);
                double vn = h - plotHeight * Math.Clamp((value - min) / Math.Max(1e-9, max - min), 0, 1);
                line.Append(Num(tn)).Append(',').Append(Num(vn)).Append(' ');
            }
            // The readout is the last returned point even when it falls outside the window,
            // formatted with Decimals clamped to 0..6; an empty series shows "--".
            string last = data.Count == 0 ? "--"
                : data[^1].Value.ToString("F" + Math.Clamp(Widget.Decimals, 0, 6).ToString(), CultureInfo.InvariantCulture);
            // Pen colours cycle through the eight table entries by index, so a ninth pen reuses
            // the first colour.
            pens.Add(new ChartPen(tag, PenColors[i % PenColors.Length], line.ToString().TrimEnd(), last));
        }
        // Left is pad, Right is w, Top is top and Bottom is h, matching the polyline mapping above
        // so gridlines and lines line up.
        return new ChartData(pad, w, top, h, min, max, from, to, pens);
    }

    /// <summary>
    /// Fewer decimals for larger labels: 1234.6 gives "1235", 12.34 gives "12.3", 2.5 gives "2.5".
    /// </summary>
    private string AxisText(double v)
        => Math.Abs(v) >= 1000 ? v.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
        : Math.Abs(v) >= 10 ? v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
        : v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    private IEnumerable<ActiveAlarm> FilteredAlarms()
    {
        IEnumerable<ActiveAlarm> all = Alarms ?? Array.Empty<ActiveAlarm>();
        string prefix = Widget.Equip;
        // Equip acts as a case-insensitive filter: an alarm stays when its tag starts with it or
        // its name contains it. An empty Equip keeps every alarm.
        if (!string.IsNullOrEmpty(prefix))
            all = all.Where(a => a.Tag.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                || a.Name.Contains(prefix, StringComparison.OrdinalIgnoreCase));
        // Unacknowledged first, then ShellState.PriorityRank ascending, then newest first. The
        // result is lazy, so each enumeration reruns the filter and sort.
        return all.OrderBy(a => a.State == "Acked" ? 1 : 0)
                  .ThenBy(a => ShellState.PriorityRank(a.Priority))
                  .ThenByDescending(a => a.RaisedAt);
    }

    private string? ImageUrl()
    {
        // Two forms are accepted. "asset:42" becomes ApiClient.AssetUrl(42), and a non-numeric id
        // such as "asset:x" is rejected. "/img/a.png" loses its leading slash and comes back as
        // "img/a.png", which the browser resolves against the page's base address. A value
        // starting "//" and every other form give null.
        string src = Widget.Src?.Trim() ?? "";
        if (src.StartsWith("asset:", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(src[6..], out int assetId)) return ApiClient.AssetUrl(assetId);
        if (src.StartsWith('/') && !src.StartsWith("//")) return src.TrimStart('/');
        return null;
    }

    /// <summary>
    /// A faceplate needs its name plus an equipment or a tag to open it for; only then does the
    /// runtime add the hmi-fp class and the tooltip.
    /// </summary>
    private bool HasFaceplate => !string.IsNullOrEmpty(Widget.Faceplate)
        && (!string.IsNullOrEmpty(Widget.Equip) || !string.IsNullOrEmpty(Widget.Tag));

    /// <summary>
    /// An empty target never counts as active.
    /// </summary>
    private bool IsActiveNav => !string.IsNullOrEmpty(Widget.Target)
        && string.Equals(Widget.Target, ActiveScreen, StringComparison.OrdinalIgnoreCase);

    private string StateName()
    {
        // A missing or bad value shows "?".
        if (!HasVal || IsBad) return "?";
        // Rounds to the nearest index; Math.Round sends halves to the even neighbour, so 2.5 gives
        // 2.
        int raw = (int)Math.Round(V);
        var states = Widget.States.Split(',');
        // Without configured States the rounded number itself is shown.
        if (string.IsNullOrWhiteSpace(Widget.States))
            return raw.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Out of range: the running HMI shows "STATE 7" for an index of 7, while the editor shows
        // the first configured name.
        if (raw < 0 || raw >= states.Length)
            return Runtime ? $"STATE {raw}" : states[0].Trim();
        // Example: States "Stopped,Running,Fault" and value 1.4 give "Running".
        return states[raw].Trim();
    }

    private static string StateClass(string name)
    {
        // Checks run in order and the first match wins, so "MANUAL FAULT" is bad, not man.
        // ToUpperInvariant makes matching case-insensitive, and names that match nothing, such as
        // "RUNNING", count as on.
        string u = name.ToUpperInvariant();
        if (u == "?") return "unk";
        if (u.Contains("FAULT") || u.Contains("TRIP") || u.Contains("FAIL") || u.Contains("ALARM")) return "bad";
        if (u.StartsWith("MAN") || u.Contains("LOCAL") || u.Contains("HOLD")) return "man";
        if (u == "STOPPED" || u == "CLOSED" || u == "OFF" || u == "IDLE" || u == "HEALTHY" || u == "AUTO") return "off";
        return "on";
    }

    // ---------------------------------------------------------------
    // State helpers shared by the equipment symbols and the value widget.
    // ---------------------------------------------------------------

    private bool IsBad => Quality != "Good" && Value.HasValue;
    /// <summary>
    /// V reads a missing value as 0; most callers test HasVal first, but Frac and the flowpipe's
    /// reverse test use it directly. IsBad above also needs a value, so quality alone never marks a
    /// tile bad.
    /// </summary>
    private double V => Value ?? 0;
    private bool HasVal => Value.HasValue;

    /// <summary>
    /// Maps the current value into Min..Max, clamped: Min 0, Max 200 and value 50 give 0.25. An
    /// empty or inverted range gives 0, and a missing value maps as 0.
    /// </summary>
    private double Frac()
    {
        double range = Widget.Max - Widget.Min;
        if (range <= 0) return 0;
        return Math.Clamp((V - Widget.Min) / range, 0, 1);
    }

    /// <summary>True/false once both comms and a sample are known, null when unknown.</summary>
    private bool? OnState() => HasVal && !IsBad ? V >= Widget.OnThreshold : null;

    /// <summary>
    /// OnState is null while the value is missing or bad, otherwise whether V reaches OnThreshold;
    /// with OnThreshold 0.5 a value of 1 is on and 0 is off. On and Unknown split that three-way
    /// result.
    /// </summary>
    private bool On() => OnState() == true;
    private bool Unknown => OnState() == null;
    /// <summary>
    /// StateText("RUN", "STOP") gives RUN, STOP or "?".
    /// </summary>
    private string StateText(string on, string off) => OnState() is bool s ? (s ? on : off) : "?";
    private string StateSuffix() => Unknown ? " · ?" : "";

    // ---------------------------------------------------------------
    // Alarm glyph on a hosted live tile.
    // ---------------------------------------------------------------

    private bool HasAlarm => !string.IsNullOrEmpty(AlarmPriority);
    /// <summary>
    /// IsRtn means returned to normal but not yet acknowledged. NeedsAck covers both unacknowledged
    /// states and drives the blink.
    /// </summary>
    private bool IsRtn => AlarmState == "RtnUnacked";
    private bool NeedsAck => AlarmState is "Unacked" or "RtnUnacked";

    /// <summary>
    /// Outer classes: "alm", the priority class, and "rtn" after return to normal; empty when no
    /// alarm is set.
    /// </summary>
    private string AlarmCss() => HasAlarm
        ? "alm " + Shell.AlarmBanner.PriClass(AlarmPriority) + (IsRtn ? " rtn" : "") : "";

    /// <summary>
    /// Example: priority "High", tag "PT3" and state "Unacked" read "High alarm on PT3:
    /// unacknowledged".
    /// </summary>
    private string AlarmTitle() => $"{AlarmPriority} alarm on {Widget.Tag}: " +
        (IsRtn ? "returned to normal, awaiting acknowledgement"
        : NeedsAck ? "unacknowledged" : "acknowledged");

    /// <summary>CSS animation durations scale with the measured value, so a
    /// fast pump visibly spins faster and a fast propeller blurs.</summary>
    private string SpinDur() => Math.Clamp(1.5 - 1.1 * Frac(), 0.35, 1.6)
        .ToString("0.0", CultureInfo.InvariantCulture) + "s";

    /// <summary>
    /// SpinDur shortens the period as Frac rises: Frac 0 gives 1.5s, 0.25 gives 1.2s, 1 gives 0.4s.
    /// fill-box with a centre origin turns each group about its own middle instead of the SVG
    /// origin.
    /// </summary>
    private string Spin() => On() ? $"animation:hmi-spin {SpinDur()} linear infinite;transform-box:fill-box;transform-origin:center;" : "";

    /// <summary>
    /// Any magnitude above 1e-9 counts as flow, in either direction.
    /// </summary>
    private bool Flowing() => HasVal && !IsBad && Math.Abs(V) > 1e-9;

    /// <summary>
    /// From 2.4s at Frac 0 down to 0.5s at Frac 1, written with one decimal.
    /// </summary>
    private string FlowDur() => Math.Clamp(2.4 - 1.9 * Frac(), 0.4, 2.4).ToString("0.0", CultureInfo.InvariantCulture) + "s";

    /// <summary>
    /// An empty style when inactive; otherwise the forward or reverse keyframes by name, at
    /// FlowDur's speed.
    /// </summary>
    private string FlowAnim(bool active, bool reverse)
        => active ? $"animation:{(reverse ? "hmi-flow-rev" : "hmi-flow")} {FlowDur()} linear infinite;" : "";

    private string InstrTag() => !string.IsNullOrEmpty(Widget.Label) ? Widget.Label : Widget.Tag;

    /// <summary>
    /// Caption falls back to the tag and OnColor to a light default when their widget fields are
    /// empty.
    /// </summary>
    private string Caption() => !string.IsNullOrEmpty(Widget.Label) ? Widget.Label : Widget.Tag;
    private string OnColor() => !string.IsNullOrEmpty(Widget.Color) ? Widget.Color : "#C9CCD0";

    /// <summary>
    /// Alarm limits win over warn limits and both are inclusive. Example AlarmHigh 90, WarnHigh 80:
    /// 85 gives the warn colour, 90 the alarm colour and 70 the widget Color or the default. Only
    /// HasVal is tested, so a bad-quality value is still coloured by its limits.
    /// </summary>
    private string TextColor()
    {
        if (HasVal && ((Widget.AlarmHigh is double ah && V >= ah) || (Widget.AlarmLow is double al && V <= al)))
            return "#F05A57";
        if (HasVal && ((Widget.WarnHigh is double wh && V >= wh) || (Widget.WarnLow is double wl && V <= wl)))
            return "#F28C28";
        return !string.IsNullOrEmpty(Widget.Color) ? Widget.Color : "#E6E7E9";
    }

    /// <summary>
    /// Example: Decimals 1 and value 3.14159 give "3.1"; Decimals outside 0..6 are clamped, so 9
    /// acts as 6.
    /// </summary>
    private string ValueText() => TextValue
        ?? (HasVal ? V.ToString("F" + Math.Clamp(Widget.Decimals, 0, 6).ToString(), CultureInfo.InvariantCulture) : "--");

    /// <summary>FontSize authored in an inspector; 0 keeps the caller's default.</summary>
    private int Fs(int def) => Widget.FontSize > 0 ? Widget.FontSize : def;

    // The gauge sweeps a half circle. Angle 180 deg maps to Min (9 o'clock)
    // and 0 deg to Max (3 o'clock); the needle tip lies on the arc.
    private (double X, double Y) Polar(double frac)
    {
        // frac 0 is 180° and frac 1 is 0°, on a radius-40 circle centred at (50,52). Example: frac
        // 0.25 is 135°, about (21.7, 23.7).
        double a = (180 - frac * 180) * Math.PI / 180;
        return (50 + 40 * Math.Cos(a), 52 - 40 * Math.Sin(a));
    }

    /// <summary>
    /// Moves to the point for f0 and draws a clockwise small arc of radius 40 to the point for f1.
    /// The small-arc flag suffices because the sweep never passes 180°.
    /// </summary>
    private string Arc(double f0, double f1)
    {
        var (x0, y0) = Polar(f0);
        var (x1, y1) = Polar(f1);
        return $"M {x0.ToString("F1", CultureInfo.InvariantCulture)} {y0.ToString("F1", CultureInfo.InvariantCulture)} " +
               $"A 40 40 0 0 1 {x1.ToString("F1", CultureInfo.InvariantCulture)} {y1.ToString("F1", CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Places the tip 82% of the way from the hub to the arc point, so it stays inside the track.
    /// Example: Frac 0.25 turns arc point (21.7, 23.7) into a tip near (26.8, 28.8).
    /// </summary>
    private string NeedleX() { var (x, _) = Polar(Frac()); return (50 + (x - 50) * 0.82).ToString("F1", CultureInfo.InvariantCulture); }
    private string NeedleY() { var (_, y) = Polar(Frac()); return (52 + (y - 52) * 0.82).ToString("F1", CultureInfo.InvariantCulture); }

    /// <summary>Normalise the trend history into an SVG polyline within a 100x50 box.</summary>
    private string Sparkline()
    {
        var pts = History;
        // Fewer than two points give a flat line at y 25 across the box.
        if (pts == null || pts.Count < 2)
        {
            // No trend yet: show a flat centre line so the widget still
            // reads as "measuring", not "broken".
            return HasVal ? "0,25 100,25" : "0,25 100,25";
        }
        // Min maps to y 48 and max to y 4; a flat series gets range 1, so every point sits at 48.
        // Example: [10, 20, 30] gives "0.0,48.0 50.0,26.0 100.0,4.0".
        double min = pts.Min(), max = pts.Max();
        double range = max - min;
        if (range <= 0) range = 1;
        int n = pts.Count;
        var sb = new List<string>(n);
        for (int i = 0; i < n; i++)
        {
            // x spreads the points evenly by index, not by time.
            double x = (double)i / (n - 1) * 100;
            double y = 48 - (pts[i] - min) / range * 44; // leave 2 px top/bottom
            sb.Add(x.ToString("F1", CultureInfo.InvariantCulture) + "," + y.ToString("F1", CultureInfo.InvariantCulture));
        }
        return string.Join(" ", sb);
    }

    // ---------------------------------------------------------------
    // Chart geometry types.
    // ---------------------------------------------------------------

    /// <summary>One trend line in the scene, with its live readout.</summary>
    private sealed record ChartPen(string Tag, string Color, string Points, string Last);

    /// <summary>The plot area and the normalised, point-ready trend lines.</summary>
    private sealed record ChartData(double Left, double Right, double Top, double Bottom,
        double Min, double Max, DateTime From, DateTime To, List<ChartPen> Pens);
}
