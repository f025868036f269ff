/*
 * Builds an HMI screen's Blazor render tree by hand: a sized canvas div, then one absolutely
 * positioned wrapper per visible widget, taken in ascending Z order. Each widget is bound to live
 * data through HmiBinder before it is drawn. Ordinary widgets go to HmiWidgetView with their bound
 * value, quality and alarm state. Embed widgets resolve another screen and render a nested
 * HmiCanvas inside a scaled box, passing down the same data, callbacks and grants with Depth
 * raised by one. Clicks and right-clicks reach the page as HmiWidgetEvent only when Runtime is
 * true.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ModbusDatalogger.Client.Services;

namespace ModbusDatalogger.Client.Components;

/// <summary>Renders one <see cref="HmiScreen"/> as a free-form, absolutely-positioned canvas.
/// Each visible widget is bound to live data and wrapped in <c>.hmi-widget</c>; an embed renders
/// the referenced screen (symbol or full screen) scaled to fit its box.</summary>
public class HmiCanvas : ComponentBase
{
    /// <summary>
    /// Screen and Data start as empty instances, so a render that runs before the parent sets them
    /// does not hit a null.
    /// </summary>
    [Parameter, EditorRequired] public HmiScreen Screen { get; set; } = new();
    [Parameter, EditorRequired] public HmiLiveData Data { get; set; } = new();
    /// <summary>
    /// Passed to HmiBinder.Bind and into every raised event; a nested canvas receives the
    /// dictionary built by MergeParams.
    /// </summary>
    [Parameter] public IReadOnlyDictionary<string, string>? Params { get; set; }
    /// <summary>
    /// When false, clicks and context menus are not forwarded, tooltips are null, the is-clickable
    /// class is never added and the browser menu is left alone.
    /// </summary>
    [Parameter] public bool Runtime { get; set; } = true;
    [Parameter] public bool ShowBackground { get; set; } = true;

    /// <summary>Resolves an embed's screen reference (symbol or screen id) to its
    /// definition; null → a placeholder.</summary>
    [Parameter] public Func<string, HmiScreen?>? Resolve { get; set; }

    /// <summary>Embed nesting level — circular symbols are broken by this cap.</summary>
    [Parameter] public int Depth { get; set; }

    /// <summary>
    /// An embed is resolved only while Depth is below this value, so a depth-4 canvas shows
    /// "nesting too deep" for any embed and a chain of embeds ends after four nested levels.
    /// </summary>
    public const int MaxDepth = 4;

    /// <summary>Screen-level grant for run-mode control. When false, buttons and setpoints
    /// are not clickable and widgets are rendered non-interactive.</summary>
    [Parameter] public bool CanControl { get; set; }

    /// <summary>Id of the currently shown run-mode screen, for nav-button highlight.</summary>
    [Parameter] public string? ActiveScreen { get; set; }

    /// <summary>Fires when a widget action (goto/setpoint/ack) should be handled by the page.</summary>
    [Parameter] public EventCallback<HmiWidgetEvent> OnWidgetClick { get; set; }

    /// <summary>Fires on a widget right-click in run mode; the browser menu is suppressed there.</summary>
    [Parameter] public EventCallback<HmiWidgetEvent> OnWidgetContext { get; set; }

    /// <summary>Recent history for spark widgets, supplied by the page.</summary>
    [Parameter] public Func<HmiWidget, List<double>?>? SparkHistory { get; set; }

    /// <summary>Timestamped samples for a tag over the last given number of minutes
    /// (oldest → newest), supplied by the page.</summary>
    [Parameter] public Func<string, int, IReadOnlyList<(DateTime T, double V)>>? Series { get; set; }

    /// <summary>
    /// Sequence numbers are fixed literals per source position, as Blazor's diffing expects; the
    /// loop reuses the same numbers for every widget.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "hmi-canvas");
        builder.AddAttribute(2, "style", "width:" + Px(Screen.Width) + ";height:" + Px(Screen.Height) + ";"
            + (ShowBackground ? "background:" + Screen.Background + ";" : ""));

        // OrderBy is stable, so widgets with equal Z keep their list order in the DOM.
        foreach (var src in Screen.Widgets.OrderBy(x => x.Z))
        {
            // Layout, alarm lookup and rendering use the bound copy b.W, while events also carry
            // the unbound src.
            var b = HmiBinder.Bind(src, Data, Params);
            if (!b.Visible) continue;

            var w = b.W;
            // May be null when no alarm applies; its priority and state then reach the view as
            // null.
            var alarm = AlarmIndication.ForWidget(Data.TagAlarms, w);
            var clickable = Runtime && IsClickable(w);

            builder.OpenElement(3, "div");
            // When a flag is false its slot stays empty, leaving extra spaces in the class string.
            builder.AddAttribute(4, "class", "hmi-widget " + (b.Blink ? "hmi-attn" : "") + " " + (clickable ? "is-clickable" : ""));
            builder.AddAttribute(5, "style", "left:" + Px(w.X) + ";top:" + Px(w.Y) + ";width:" + Px(w.W) + ";height:" + Px(w.H)
                + ";z-index:" + w.Z.ToString() + ";");
            builder.AddAttribute(6, "title", TooltipFor(b));
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => Click(src, b, e)));
            // Stopping propagation keeps a click on a widget inside an embed from also firing the
            // outer embed wrapper's handler.
            builder.AddEventStopPropagationAttribute(8, "onclick", true);
            builder.AddAttribute(9, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, e => Context(src, b, e)));
            // The browser menu is suppressed only in runtime; in edit mode the Context handler
            // does nothing and the native menu still opens.
            builder.AddEventPreventDefaultAttribute(10, "oncontextmenu", Runtime);
            builder.AddEventStopPropagationAttribute(11, "oncontextmenu", true);

            if (w.Type == "embed")
            {
                // inner is null when the depth cap is reached, no resolver is set, the target is
                // blank, or the resolver finds nothing; the placeholder text below tells these
                // cases apart, except that a missing resolver reads as "not found".
                var inner = Depth < MaxDepth && Resolve is not null && !string.IsNullOrWhiteSpace(w.Target) ? Resolve(w.Target) : null;
                if (inner is not null)
                {
                    // The smaller ratio keeps the aspect ratio, and Math.Max(1, …) guards a
                    // zero-sized inner screen; leftover space is split evenly, so a scaled width
                    // of 150 in a 200-wide box gives left 25.
                    double scale = Math.Min(w.W / Math.Max(1, inner.Width), w.H / Math.Max(1, inner.Height));
                    double left = (w.W - inner.Width * scale) / 2d;
                    double top = (w.H - inner.Height * scale) / 2d;

                    builder.OpenElement(12, "div");
                    builder.AddAttribute(13, "class", "hmi-embed");
                    builder.OpenElement(14, "div");
                    // The inner div keeps the screen's unscaled size; transform-origin 0 0 shrinks
                    // it toward its top-left corner, which the left/top offsets then move into the
                    // centre.
                    builder.AddAttribute(15, "style", "position:absolute;left:" + Px(left) + ";top:" + Px(top) + ";width:" + Px(inner.Width)
                        + ";height:" + Px(inner.Height) + ";transform:scale(" + N(scale) + ");transform-origin:0 0;");
                    builder.OpenComponent<HmiCanvas>(16);
                    builder.AddComponentParameter(17, nameof(Screen), inner);
                    builder.AddComponentParameter(18, nameof(Data), Data);
                    builder.AddComponentParameter(19, nameof(Params), MergeParams(inner, w.Params));
                    builder.AddComponentParameter(20, nameof(Resolve), Resolve);
                    builder.AddComponentParameter(21, nameof(Depth), Depth + 1);
                    builder.AddComponentParameter(22, nameof(Runtime), Runtime);
                    builder.AddComponentParameter(23, nameof(CanControl), CanControl);
                    builder.AddComponentParameter(24, nameof(ActiveScreen), ActiveScreen);
                    builder.AddComponentParameter(25, nameof(OnWidgetClick), OnWidgetClick);
                    builder.AddComponentParameter(26, nameof(OnWidgetContext), OnWidgetContext);
                    builder.AddComponentParameter(27, nameof(SparkHistory), SparkHistory);
                    builder.AddComponentParameter(28, nameof(Series), Series);
                    // Symbols draw without their own background so they blend into the host
                    // screen; other screens keep theirs.
                    builder.AddComponentParameter(29, nameof(ShowBackground), inner.Kind != "symbol");
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(30, "div");
                    builder.AddAttribute(31, "class", "hmi-placeholder");
                    builder.OpenElement(32, "span");
                    builder.AddContent(33, string.IsNullOrWhiteSpace(w.Target) ? "Embedded view" : w.Target);
                    builder.CloseElement();
                    builder.AddMarkupContent(34, " ");
                    builder.OpenElement(35, "small");
                    builder.AddContent(36, Depth >= MaxDepth ? "nesting too deep"
                        : string.IsNullOrWhiteSpace(w.Target) ? "choose a symbol or screen" : "not found");
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            else
            {
                builder.OpenComponent<HmiWidgetView>(37);
                builder.AddComponentParameter(38, "Widget", w);
                builder.AddComponentParameter(39, "Value", b.Value);
                builder.AddComponentParameter(40, "TextValue", b.Text);
                builder.AddComponentParameter(41, "Quality", b.Quality);
                // Invoked for each widget on every render; null when the page supplies no history.
                builder.AddComponentParameter(42, "History", SparkHistory?.Invoke(w));
                builder.AddComponentParameter(43, "Series", Series);
                // Lets the widget read values of other tags through Data.
                builder.AddComponentParameter(44, "ValueOf", new Func<string, double?>(Data.Value));
                builder.AddComponentParameter(45, "Alarms", (IReadOnlyList<ActiveAlarm>)Data.Alarms);
                // Depends on CanControl alone; Runtime is passed separately below.
                builder.AddComponentParameter(46, "Interactive", CanControl);
                builder.AddComponentParameter(47, "AlarmPriority", alarm?.Priority);
                builder.AddComponentParameter(48, "AlarmState", alarm?.State);
                // Counts every non-acked alarm in Data, so each widget gets the same number; it
                // and TopAlarm are recomputed per widget.
                builder.AddComponentParameter(49, "AlarmCount", Data.Alarms.Count(a => a.State != "Acked"));
                builder.AddComponentParameter(50, "AlarmTop", TopAlarm());
                builder.AddComponentParameter(51, "ActiveScreen", ActiveScreen);
                builder.AddComponentParameter(52, "Runtime", Runtime);
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Click actions, nav buttons and alarm lists always count; buttons and setpoints only with the
    /// control grant; a faceplate counts only when an equipment or tag is also set.
    /// </summary>
    bool IsClickable(HmiWidget w)
        => HmiActionRunner.HasActions(w.Events, "click") || w.Type is "navbutton" or "alarmlist"
           || (CanControl && w.Type is "button" or "setpoint")
           || (!string.IsNullOrEmpty(w.Faceplate) && (!string.IsNullOrEmpty(w.Equip) || !string.IsNullOrEmpty(w.Tag)));

    /// <summary>
    /// Raised for every widget in runtime, not only for those styled as clickable, so the page's
    /// handler decides what applies.
    /// </summary>
    Task Click(HmiWidget src, BoundWidget b, Microsoft.AspNetCore.Components.Web.MouseEventArgs e)
        => Runtime ? OnWidgetClick.InvokeAsync(new HmiWidgetEvent(src, b, Screen, Params, e)) : Task.CompletedTask;

    Task Context(HmiWidget src, BoundWidget b, Microsoft.AspNetCore.Components.Web.MouseEventArgs e)
        => Runtime ? OnWidgetContext.InvokeAsync(new HmiWidgetEvent(src, b, Screen, Params, e)) : Task.CompletedTask;

    /// <summary>Merge the screen's declared params' DEFAULTS with the embed instance's
    /// (instance wins) → the inner screen's parameter scope.</summary>
    static IReadOnlyDictionary<string, string> MergeParams(HmiScreen child, Dictionary<string, string>? instance)
    {
        // Keys compare case-insensitively and blank declared names are skipped. If the child
        // declares Pump with default "P1" and the instance passes pump = "P2", the merged value
        // under Pump is "P2". Instance keys the child does not declare are added as well.
        var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in child.Params)
            if (!string.IsNullOrWhiteSpace(p.Name)) merged[p.Name] = p.Default;
        if (instance is not null) foreach (var (k, v) in instance) merged[k] = v;
        return merged;
    }

    /// <summary>
    /// In runtime, a widget with a tag and non-Good quality shows the tag, "stale" or "bad quality
    /// / comms lost", and the last update time in local time when Data.Times has one; otherwise the
    /// binder's tooltip is used.
    /// </summary>
    string? TooltipFor(BoundWidget b)
        => !Runtime ? null
        : b.Quality != "Good" && !string.IsNullOrEmpty(b.W.Tag)
            ? b.W.Tag + ": " + (b.Quality == "Stale" ? "stale" : "bad quality / comms lost")
              + (Data.Times.TryGetValue(b.W.Tag, out var dt) ? $" (last update {dt.ToLocalTime():HH:mm:ss})" : "")
            : b.Tooltip;

    /// <summary>
    /// Picks the unacknowledged alarm with the lowest PriorityRank, breaking ties by the newest
    /// RaisedAt, and returns its name, or null when none is open.
    /// </summary>
    string? TopAlarm()
        => Data.Alarms.Where(a => a.State != "Acked").OrderBy(a => ShellState.PriorityRank(a.Priority))
            .ThenByDescending(a => a.RaisedAt).FirstOrDefault()?.Name;

    static string Px(double v) => N(v) + "px";
    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator in CSS; up to four decimals with
    /// trailing zeros dropped, so 33.333333 gives "33.3333" and 12.0 gives "12".
    /// </summary>
    static string N(double v) => v.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
}
