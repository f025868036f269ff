/*
 * Draws one device's live view as a floating panel and turns its buttons into commands for the
 * shell. The shell supplies the widget definition, live values, qualities, active alarms, a
 * history callback and the panel's position. At initialization the component loads the tag
 * catalog, and the alarm rules when the body is analog. Device slots are named from the device
 * name plus a suffix, and each slot is drawn only when it appears in the live values or the
 * catalog. Every control except alarm acknowledgement raises a temporary HmiWidget through
 * OnCommand. Acknowledgement goes straight to the API.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ModbusDatalogger.Client.Services;
using ModbusDatalogger.Contracts;

namespace ModbusDatalogger.Client.Components;

/// <summary>
/// The HMI faceplate: one device's live process in a floating panel that can be dragged and
/// brought to the front.
///
/// The body follows the widget's <see cref="HmiWidget.Faceplate"/> kind (motor, valve, pid,
/// sequence, else analog): state pills, bars, controls, a short trend, the device's other tags
/// as parameters and its alarms. Commands are handed to the shell through OnCommand, exactly as
/// a tile's, and controls are only enabled while CanControl is set.
/// </summary>
public class HmiFaceplate : ComponentBase
{
    /// <summary>
    /// Used for two calls: loading alarm rules at initialization, only for the analog kind, and
    /// acknowledging alarms. Failures of both are swallowed.
    /// </summary>
    [Inject] private ApiClient Api { get; set; } = null!;
    /// <summary>
    /// Read once at initialization into _cat. Every unit, decimal count, range, writability flag
    /// and caption below comes from that copy.
    /// </summary>
    [Inject] private TagCatalogService Catalog { get; set; } = null!;

    /// <summary>
    /// The shell's widget definition. Faceplate, Equip, Tag, Label, Min, Max, WarnHigh, AlarmHigh
    /// and States decide what the body draws.
    /// </summary>
    [Parameter] public HmiWidget Widget { get; set; } = new();
    /// <summary>
    /// Live value per tag name. A tag absent here reads as missing (N/A, null bit, no bar fill),
    /// not as zero.
    /// </summary>
    [Parameter] public IReadOnlyDictionary<string, double> Values { get; set; } = new Dictionary<string, double>();
    /// <summary>
    /// A tag with no entry here counts as good. Any entry other than exactly "Good" makes the value
    /// suspect: Fmt appends " ?", and Bit and Step return null.
    /// </summary>
    [Parameter] public IReadOnlyDictionary<string, string> Qualities { get; set; } = new Dictionary<string, string>();
    /// <summary>
    /// The shell's whole active alarm list. MyAlarms filters it to this device on every render, so
    /// the faceplate keeps no alarm state of its own.
    /// </summary>
    [Parameter] public IReadOnlyList<ActiveAlarm> Alarms { get; set; } = Array.Empty<ActiveAlarm>();
    /// <summary>
    /// Returns the retained samples for a tag name. The trend is drawn only when this returns more
    /// than one point. For a PID it is also called for the SP slot.
    /// </summary>
    [Parameter] public Func<string, List<double>>? HistoryFor { get; set; }
    /// <summary>
    /// Gates every button and the ACK action. When it is false, a view-only note is added at the
    /// bottom of the panel.
    /// </summary>
    [Parameter] public bool CanControl { get; set; }
    /// <summary>
    /// Left edge in pixels, written through Px, so 123.6 becomes "124px".
    /// </summary>
    [Parameter] public double X { get; set; }
    /// <summary>
    /// Top edge in pixels. It also caps the panel's height so the panel ends 10px above the bottom
    /// of the viewport.
    /// </summary>
    [Parameter] public double Y { get; set; }
    /// <summary>
    /// Stacking order among open panels, added to 70 for the z-index, so Z = 3 gives z-index 73.
    /// </summary>
    [Parameter] public int Z { get; set; }
    /// <summary>A command from the faceplate's own control row: the shell sends it exactly as a
    /// tile button's press.</summary>
    [Parameter] public EventCallback<HmiWidget> OnCommand { get; set; }
    /// <summary>
    /// Raised by the header's close button on click. Its pointer-down is stopped so it neither
    /// drags nor focuses the panel.
    /// </summary>
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>Raised on the panel: brings this window to the front.</summary>
    [Parameter] public EventCallback OnFocus { get; set; }
    /// <summary>Raised on the header: starts a drag. The close button does not pass it on and the
    /// body below does not carry it, so working the panel never moves it.</summary>
    [Parameter] public EventCallback<PointerEventArgs> OnDragStart { get; set; }

    // Device slots the faceplate draws itself, keyed by suffix; they are left out of the
    // parameter list.
    private static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
    {
        "RUN", "CMD", "AUTO", "FLT", "RST", "SPD", "AMP", "HRS", "STARTS",
        "OPN", "POS", "PV", "SP", "OUT", "KP", "TI", "STEP", "TIME", "SEQ",
    };

    /// <summary>
    /// The catalog keyed by tag name, case-insensitively. It stays empty until the load finishes,
    /// and for good if the load fails. In that case Has relies on Values alone, Writable is false,
    /// Unit is empty, Dec is 2 and captions fall back to slot suffixes.
    /// </summary>
    private Dictionary<string, TagCatalogItem> _cat = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Rules from the API, loaded only when the kind was analog at initialization. Only Limits
    /// reads them, so other kinds draw no limit ticks.
    /// </summary>
    private List<AlarmRule> _rules = new();

    #region What it is

    // What to build the body from: the widget's own pick when it is a known kind, else analog.
    private string Kind => Widget.Faceplate is "motor" or "valve" or "pid" or "sequence" ? Widget.Faceplate : "analog";
    /// <summary>The device this window is about: the widget's equipment, else its tag.</summary>
    private string E => !string.IsNullOrEmpty(Widget.Equip) ? Widget.Equip : Widget.Tag;
    /// <summary>
    /// Builds a slot name: device "P43" with suffix "RUN" gives "P43_RUN". Every device-specific
    /// read and command goes through here.
    /// </summary>
    private string T(string suffix) => E + "_" + suffix;
    /// <summary>The tag the headline gauge and the limits describe: the widget's own tag when it is
    /// a plain analog one, else the device name itself.</summary>
    private string MainTag => !string.IsNullOrEmpty(Widget.Tag) && Kind == "analog" ? Widget.Tag : E;

    /// <summary>The device name, made readable: P43 -> P-43, AI103 -> AI-103.</summary>
    private string Title
    {
        get
        {
            // Matches leading letters followed by a digit and the rest. "P43" gives P-43, "ai103"
            // gives AI-103 (only the letters are uppercased) and "P43A" gives P-43A. "TANK_A" has
            // no digit right after its letters, so it is shown unchanged.
            var m = System.Text.RegularExpressions.Regex.Match(E, @"^([A-Za-z]+)(\d.*)$");
            return m.Success ? m.Groups[1].Value.ToUpperInvariant() + "-" + m.Groups[2].Value : E;
        }
    }

    /// <summary>The subtitle: the plant's own words for the device, taken from the device's tags.
    ///
    /// Device tags describe themselves uniformly ("P43_OUT - P-43 process value"), so the longest
    /// common prefix of those descriptions, cut back to a word boundary, is the name the plant gave
    /// the device. Where the descriptions share too little, the headline tag's own description, the
    /// widget's label or the device kind is shown instead.</summary>
    private string Subtitle
    {
        get
        {
            // Descriptions of every catalog tag under the device prefix. This is recomputed on
            // each read of Subtitle, and Caption reads Subtitle once per row, so the catalog is
            // scanned for every caption drawn.
            var prefix = _cat.Values
                .Where(t => t.Name.StartsWith(E + "_", StringComparison.OrdinalIgnoreCase)
                            && !string.IsNullOrEmpty(t.Description))
                .Select(t => t.Description!).ToList();

            // With fewer than two descriptions there is no shared part to find, and the fallbacks
            // below apply.
            if (prefix.Count >= 2)
            {
                // Starts from the first description and shortens p against each of the others in
                // turn, so p can only get shorter.
                var p = prefix[0];
                foreach (var q in prefix.Skip(1))
                {
                    // Counts matching leading characters. "Feed pump P-43 run" and "Feed pump P-43
                    // speed" agree for 15 characters, leaving "Feed pump P-43 ".
                    int i = 0;
                    while (i < p.Length && i < q.Length && p[i] == q[i]) i++;
                    p = p[..i];
                }
                // Cut back to a word boundary, then drop the separators a plant writes around the
                // generic descriptor (" - P-09 process value", "P-09 process value,", " (P-09 ")
                var cut = p.LastIndexOf(' ');
                // Drops a partly shared word: "Feed pump P-43 s" becomes "Feed pump P-43". When no
                // space appears past index 0, the prefix is kept whole and only trimmed.
                if (cut > 0) p = p[..cut];
                p = p.TrimEnd(' ', '—', '-', ':', ',', '/', '(');
                // Under three characters is treated as too little shared, for example "P" from
                // unrelated descriptions, and control falls through to the fallbacks.
                if (p.Length >= 3) return p;
            }
            // Fallback order: the headline tag's catalog description, then the widget's label,
            // then the kind name itself ("motor", "analog" and so on).
            if (_cat.TryGetValue(MainTag, out var v) && !string.IsNullOrEmpty(v.Description)) return v.Description!;
            return !string.IsNullOrEmpty(Widget.Label) ? Widget.Label! : Kind;
        }
    }

    /// <summary>A short mark for the header badge: the kind of the device at a glance.</summary>
    private string KindGlyph => Kind switch
    {
        "motor" => "M", "valve" => "V", "pid" => "PID", "sequence" => "SEQ", _ => "AI",
    };

    #endregion

    #region Reading the live data

    /// <summary>True when the device provides this slot at all. An equipment widget may point at
    /// something it does not have (a tank with no level switch), and the faceplate quietly skips it.</summary>
    private bool Has(string tag) => Values.ContainsKey(tag) || _cat.ContainsKey(tag);

    /// <summary>
    /// The raw value, whatever its quality. Callers that must not show a suspect reading also check
    /// Good.
    /// </summary>
    private double? Val(string tag) => Values.TryGetValue(tag, out var v) ? v : null;
    /// <summary>
    /// True when the tag has no quality entry, or its entry is exactly "Good".
    /// </summary>
    private bool Good(string tag) => !Qualities.TryGetValue(tag, out var q) || q == "Good";

    /// <summary>A digital slot, or null while its value is missing or suspect.</summary>
    private bool? Bit(string tag)
    {
        var v = Val(tag);
        // Uses a 0.5 threshold, so 0.7 reads as true and 0.2 as false. A missing or suspect value
        // gives null, which the pills show as unknown.
        return v is null || !Good(tag) ? null : v.Value >= 0.5;
    }

    private TagCatalogItem? Item(string tag) => _cat.TryGetValue(tag, out var t) ? t : null;
    /// <summary>
    /// True only for catalog entries flagged writable. A tag absent from the catalog is never
    /// writable, so its SET buttons do not appear.
    /// </summary>
    private bool Writable(string tag) => Item(tag)?.Writable == true;
    private string Unit(string tag) => Item(tag)?.Unit ?? "";
    /// <summary>
    /// The catalog's decimal count, 2 when absent, clamped to 0–6. For example, 9 becomes 6 and -1
    /// becomes 0.
    /// </summary>
    private int Dec(string tag) => Math.Clamp(Item(tag)?.Decimals ?? 2, 0, 6);

    /// <summary>The bar's scale for a tag: its own engineering range when the instance defines one,
    /// else the widget's own min/max.</summary>
    private double Lo(string tag) => Item(tag)?.EngLow ?? Widget.Min;
    /// <summary>
    /// The catalog's high end, used only when it lies above Lo. Otherwise it is the widget's Max,
    /// raised to at least Lo + 1. With EngLow 0, no EngHigh and Widget.Max 0, the result is 1, so a
    /// bar never has a zero or negative span.
    /// </summary>
    private double Hi(string tag)
    {
        var hi = Item(tag)?.EngHigh;
        return hi is not null && hi > Lo(tag) ? hi.Value : Math.Max(Widget.Max, Lo(tag) + 1);
    }

    /// <summary>
    /// Uses the "N" format in the invariant culture. 1234.5 with 2 decimals gives "1,234.50", a
    /// suspect value gives "1,234.50 ?" and a missing value gives "N/A".
    /// </summary>
    private string Fmt(string tag) => Val(tag) is { } v
        ? v.ToString("N" + Dec(tag), System.Globalization.CultureInfo.InvariantCulture) + (Good(tag) ? "" : " ?")
        : "N/A";

    /// <summary>A slot's own words: the instance's description with the device name and its leading
    /// dash stripped ("P43_OUT - P-43 process value" -> "Process value"), else the slot suffix.</summary>
    private string Caption(string tag)
    {
        // Strips the subtitle from the front of the description. With head "Feed pump P-43" and
        // description "Feed pump P-43 - speed", the remainder " - speed" is trimmed to "speed" and
        // shown as "Speed".
        var d = Item(tag)?.Description;
        if (!string.IsNullOrEmpty(d))
        {
            // The instance descriptions follow the template's: "<Device> - <the thing it is>", so
            // the device name is ceremony here and the rest is exactly what the row is about.
            var head = Subtitle;
            // The length check needs more than two characters past the head, so a description that
            // is just the device name plus a separator is left whole.
            if (d.StartsWith(head, StringComparison.OrdinalIgnoreCase) && d.Length > head.Length + 2)
                d = d[head.Length..].TrimStart(' ', '—', '-', ':', ',');
            // Only the first character is uppercased; the rest keeps the catalog's own casing.
            return char.ToUpperInvariant(d[0]) + d[1..];
        }
        // Without a description the caption is the slot suffix, so "P43_SPD" gives "SPD". A tag
        // from outside the device keeps its full name.
        return tag.StartsWith(E + "_", StringComparison.OrdinalIgnoreCase) ? tag[(E.Length + 1)..] : tag;
    }

    // The device's own state, in whichever slot its template uses.
    private bool? Auto => Has(T("AUTO")) ? Bit(T("AUTO")) : null;
    /// <summary>
    /// The feedback bit. Null while it is missing or suspect, and the motor pill then shows "?".
    /// </summary>
    private bool? RunState => Bit(T("RUN"));
    /// <summary>
    /// The commanded state in the CMD slot. Motors use it for start and stop, valves for open and
    /// close, and both disable the button that matches the current command.
    /// </summary>
    private bool? RunCmd => Bit(T("CMD"));
    /// <summary>
    /// Only a good FLT bit that is set counts. A missing or suspect fault bit reads as not faulted.
    /// </summary>
    private bool Faulted => Bit(T("FLT"))?.Equals(true) == true;

    /// <summary>
    /// "MODE ?" covers both a suspect AUTO bit and a device with no AUTO slot at all, because Auto
    /// is null in both cases.
    /// </summary>
    private string ModeText => Auto switch { true => "AUTO", false => "MANUAL", _ => "MODE ?" };

    #endregion

    /// <summary>
    /// Runs once per component instance. Blazor renders after the first await yields, so the first
    /// paint uses the empty-catalog fallbacks, and a later render picks up the loaded data.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Any failure here leaves _cat empty, and the panel still draws from Values alone.
            var cat = await Catalog.GetAsync();
            // Duplicate names differing only in case collapse into one entry, and the first item
            // listed wins.
            _cat = cat.GroupBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                      .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        }
        catch { }
        // The active alarm list is the shell's; the limits drawer shows the device's own limits.
        if (Kind == "analog")
        {
            try
            {
                // Only analog bodies draw limits, so the rule request is skipped for every other
                // kind. A failed or empty response keeps _rules empty.
                var r = await Api.GetAlarmRulesAsync();
                if (r.Success && r.Data is not null) _rules = r.Data;
            }
            catch { }
        }
    }

    #region Commands

    // Every control here goes out through OnCommand, the same way a tile's command does.

    private Task Cmd(string tag, double value, string label) =>
        OnCommand.InvokeAsync(new HmiWidget
        {
            Type = "button", Tag = tag, Label = label,
            WriteValue = value, OffValue = value, Toggle = false, Decimals = 0,
        });

    /// <summary>Operator entry for an analog setpoint, prompted in <i>engineering</i> units and
    /// bounded by the tag's own range, the same way the tile's setpoint widget behaves.</summary>
    private Task SetValue(string tag, string label) => OnCommand.InvokeAsync(new HmiWidget
    {
        Type = "setpoint", Tag = tag, Label = label, Unit = Unit(tag), Decimals = Dec(tag),
        Min = Lo(tag), Max = Hi(tag), WriteValue = Val(tag) ?? 0,
    });

    /// <summary>
    /// Acknowledgement goes straight to the API rather than through OnCommand. The row's state
    /// changes only when the shell passes an updated Alarms list.
    /// </summary>
    private async Task Ack(int ruleId)
    {
        // The result is discarded and exceptions are swallowed, so a failed acknowledgement leaves
        // the ACK button in place with no message.
        try { _ = await Api.AckAlarmAsync(ruleId); } catch { }
    }

    #endregion

    #region Shared fragments

    /// <summary>Mode switch: Auto releases the device to its control logic, Manual is the operator's.</summary>
    private RenderFragment ModeControl() => __builder =>
    {
        // A device without an AUTO slot gets no mode row at all.
        if (!Has(T("AUTO"))) return;
        __builder.OpenElement(328, "div");
        __builder.AddAttribute(329, "class", "fp-ctl");
        __builder.AddMarkupContent(330, "<span class=\"fp-ctl-l\">Mode</span>\n            ");
        __builder.OpenElement(331, "div");
        __builder.AddAttribute(332, "class", "fp-seg");
        __builder.OpenElement(333, "button");
        __builder.AddAttribute(334, "class", Auto == true ? "sel" : "");
        // The button for the current mode is disabled. While Auto is null, both buttons stay
        // enabled for a user with control rights.
        __builder.AddAttribute(335, "disabled", !CanControl || Auto is true);
        // AUTO writes 1 and MANUAL writes 0 to the same slot. The label carries the readable title
        // for the shell's prompt.
        __builder.AddAttribute(336, "onclick", EventCallback.Factory.Create(this, () => Cmd(T("AUTO"), 1, "Switch " + Title + " to AUTO")));
        __builder.AddContent(337, "AUTO");
        __builder.CloseElement();
        __builder.AddMarkupContent(338, "\n                ");
        __builder.OpenElement(339, "button");
        __builder.AddAttribute(340, "class", Auto == false ? "sel" : "");
        __builder.AddAttribute(341, "disabled", !CanControl || Auto is false);
        __builder.AddAttribute(342, "onclick", EventCallback.Factory.Create(this, () => Cmd(T("AUTO"), 0, "Switch " + Title + " to MANUAL")));
        __builder.AddContent(343, "MANUAL");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    };

    /// <summary>One figure: run hours, starts, and the like.</summary>
    private RenderFragment Stat(string label, string tag) => __builder =>
    {
        // Skipped when the device lacks the slot, so the motor's stat row shows only the figures
        // the device has.
        if (!Has(tag)) return;
        __builder.OpenElement(344, "div");
        __builder.AddAttribute(345, "class", "fp-stat");
        __builder.OpenElement(346, "span");
        __builder.AddContent(347, label);
        __builder.CloseElement();
        __builder.OpenElement(348, "strong");
        __builder.AddContent(349, Fmt(tag));
        __builder.AddContent(350, " ");
        __builder.OpenElement(351, "small");
        __builder.AddContent(352, Unit(tag));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    };

    /// <summary>One device parameter, with a setpoint prompt where the plant left it writable.</summary>
    private RenderFragment ParamRow(string tag, string label) => __builder =>
    {
        // Skipped when the device lacks the slot, which lets the tuning section list Kp and Ti
        // without checking each one.
        if (!Has(tag)) return;
        __builder.OpenElement(353, "div");
        __builder.AddAttribute(354, "class", "fp-param");
        __builder.OpenElement(355, "span");
        __builder.AddAttribute(356, "class", "n");
        __builder.AddContent(357, label);
        __builder.CloseElement();
        __builder.AddMarkupContent(358, "\n            ");
        __builder.OpenElement(359, "span");
        __builder.AddAttribute(360, "class", "v");
        __builder.AddContent(361, Fmt(tag));
        __builder.AddContent(362, " ");
        __builder.OpenElement(363, "small");
        __builder.AddContent(364, Unit(tag));
        __builder.CloseElement();
        __builder.CloseElement();
        // The SET button appears only for writable tags. Without control rights it stays visible
        // but disabled.
        if (Writable(tag))
        {
            __builder.OpenElement(365, "button");
            __builder.AddAttribute(366, "class", "fp-btn sm");
            __builder.AddAttribute(367, "disabled", !CanControl);
            // The prompt label joins title and row label, for example "P-43: Gain Kp". SetValue
            // bounds the entry by the tag's own Lo and Hi.
            __builder.AddAttribute(368, "onclick", EventCallback.Factory.Create(this, () => SetValue(tag, Title + ": " + label)));
            __builder.AddMarkupContent(369, "SET…");
            __builder.CloseElement();
        }
        __builder.CloseElement();
    };

    /// <summary>A value as a bar between the range ends, with a marker where the setpoint sits and
    /// ticks at the given alarm limits. The fill turns "bad" at or past the alarm level or a
    /// limit, and "warn" at or above the warn level. Each level in engineering units; null = not
    /// used.</summary>
    private RenderFragment Bar(string label, string tag, double lo, double hi,
                               double? marker = null, double? warn = null, double? alarm = null,
                               List<AlarmRule>? limits = null) => __builder =>
    {
        // Guards against a zero or inverted range by using a span of 1, so Pos never divides by
        // zero.
        double span = hi - lo <= 0 ? 1 : hi - lo;
        // Maps a value to a percentage of the bar, clamped to 0–100. With lo 0 and hi 200, a value
        // of 50 gives "25%" and 250 gives "100%".
        string Pos(double x) => (Math.Clamp((x - lo) / span, 0.0, 1.0) * 100).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "%";
        var v = Val(tag);
        // "bad" wins over "warn". It applies at or above the alarm level, at or above any High or
        // HighHigh limit, or at or below any Low or LowLow limit. For example, with a Low limit of
        // 25, a value of 20 is bad. Without a value, the class stays empty.
        string cls = v is { } x2 && ((alarm is double a && x2 >= a)
                               || (limits?.Any(r => (r.ConditionType is "High" or "HighHigh") && x2 >= r.Limit
                                                 || (r.ConditionType is "Low" or "LowLow") && x2 <= r.Limit) == true))
                                ? "bad"
                                : v is { } x && warn is double w && x >= w
                                    ? "warn"
                                    : "";

        __builder.OpenElement(370, "div");
        __builder.AddAttribute(371, "class", "fp-bar");
        __builder.OpenElement(372, "div");
        __builder.AddAttribute(373, "class", "fp-bar-l");
        __builder.OpenElement(374, "span");
        __builder.AddContent(375, label);
        __builder.CloseElement();
        __builder.OpenElement(376, "span");
        __builder.AddContent(377, Fmt(tag));
        __builder.AddContent(378, " ");
        __builder.AddContent(379, Unit(tag));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(380, "\n            ");
        __builder.OpenElement(381, "div");
        __builder.AddAttribute(382, "class", "fp-bar-t");
        // No fill is drawn while the value is missing, so an empty track means no data, not zero.
        if (v is { } val)
        {
            __builder.OpenElement(383, "div");
            __builder.AddAttribute(384, "class", "fp-bar-f " + cls);
            __builder.AddAttribute(385, "style", "width:" + Pos(val) + ";");
            __builder.CloseElement();
        }
        // The setpoint marker is placed with the same clamped mapping, so a setpoint outside the
        // range sits at an end.
        if (marker is { } m)
        {
            __builder.OpenElement(386, "div");
            __builder.AddAttribute(387, "class", "fp-bar-m");
            __builder.AddAttribute(388, "style", "left:" + Pos(m) + ";");
            __builder.AddAttribute(389, "title", "Setpoint");
            __builder.CloseElement();
        }
        // The device's own limits, drawn where they mean: a tank at 20% with a 25% low limit and a
        // 95% high one shows how close it is to either, which is the whole alarm picture.
        foreach (var r in limits ?? new List<AlarmRule>())
        {
            __builder.OpenElement(390, "div");
            // Ticks take the alarm banner's priority classes, so a tick's colour matches the
            // priority shown in the banner.
            __builder.AddAttribute(391, "class", "fp-bar-lim " + ModbusDatalogger.Client.Components.Shell.AlarmBanner.PriClass(r.Priority));
            __builder.AddAttribute(392, "style", "left:" + Pos(r.Limit) + ";");
            // The tooltip reads in short form, for example "HH 95".
            __builder.AddAttribute(393, "title", LimitLabel(r.ConditionType) + " " + r.Limit);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(394, "\n            ");
        __builder.OpenElement(395, "div");
        __builder.AddAttribute(396, "class", "fp-bar-s");
        __builder.OpenElement(397, "span");
        // The scale ends are shown with at most two decimals in the invariant culture.
        __builder.AddContent(398, lo.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
        __builder.CloseElement();
        __builder.OpenElement(399, "span");
        __builder.AddContent(400, hi.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    };

    /// <summary>ISA short form for a limit condition: the operator reads "HH 95", not "High High 95".</summary>
    private static string LimitLabel(string c) => c switch
    {
        "HighHigh" => "HH", "High" => "H", "Low" => "L", "LowLow" => "LL", _ => c,
    };

    #endregion

    #region Trend and the spec drawer

    /// <summary>The enabled high and low limit rules on the headline tag, highest first.</summary>
    private List<AlarmRule> Limits => _rules
        .Where(r => r.Enabled && string.Equals(r.Tag, MainTag, StringComparison.OrdinalIgnoreCase)
                                  && r.ConditionType is "HighHigh" or "High" or "Low" or "LowLow")
        .OrderByDescending(r => r.Limit).ToList();

    /// <summary>This device's alarms, active first: what the operator came here to deal with.</summary>
    private List<ActiveAlarm> MyAlarms => Alarms
        .Where(a => string.Equals(a.Tag, MainTag, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(a.Tag, Widget.Tag, StringComparison.OrdinalIgnoreCase)
                    || a.Tag.StartsWith(E + "_", StringComparison.OrdinalIgnoreCase))
        .OrderBy(a => a.State == "Acked").ThenByDescending(a => a.RaisedAt).ToList();

    /// <summary>The device, in time: what it does over the retained minutes.
    /// A PID draws its SP behind its PV when the device has one.</summary>
    private string? TrendTag => Kind switch
    {
        "pid" => T("PV"),
        "motor" => Has(T("SPD")) ? T("SPD") : Has(T("AMP")) ? T("AMP") : null,
        "valve" => Has(T("POS")) ? T("POS") : null,
        "sequence" => SeqValue,
        _ => MainTag,
    };

    /// <summary>The tag a sequence's bar and trend show: the widget's own tag, unless it has none
    /// or points at one of the device's reserved slots; then the device's first numeric parameter.</summary>
    private string? SeqValue
    {
        get
        {
            // An empty widget tag, or one naming a reserved slot such as "P43_STEP", falls back to
            // a parameter.
            if (string.IsNullOrEmpty(Widget.Tag) || IsReserved(Widget.Tag))
                return Params.FirstOrDefault(p => p.DataType is TagDataType.Int32 or TagDataType.Float32)?.Name;
            return Widget.Tag;
        }
    }

    /// <summary>
    /// "P43_RUN" is reserved and "P43_LEVEL" is not. A tag from another device is never reserved,
    /// whatever its suffix.
    /// </summary>
    private bool IsReserved(string tag)
        => tag.StartsWith(E + "_", StringComparison.OrdinalIgnoreCase)
           && Reserved.Contains(tag[(E.Length + 1)..]);

    /// <summary>The device's specification: everything it carries under its prefix that the body
    /// does not already show, sorted out of the device's own instance catalog.</summary>
    private List<TagCatalogItem> Params => _cat.Values
        .Where(t => t.Name.StartsWith(E + "_", StringComparison.OrdinalIgnoreCase)
                    && !Reserved.Contains(t.Name[(E.Length + 1)..])
                    // A widget sitting on one of the device's other tags is already what the body
                    // shows: drawing it again as a specification row is the same tag twice.
                    && !string.Equals(t.Name, Widget.Tag, StringComparison.OrdinalIgnoreCase))
        .OrderBy(t => t.DataType is TagDataType.Int32 or TagDataType.Float32 ? 0 : 1)   // numeric values first
        .ThenBy(t => t.Name).ToList();

    #endregion

    #region Render

    // gauge + controls + the device's specification.
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The panel root: absolutely placed from X and Y and stacked by Z.
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "fp");
        // With X 40, Y 120 and Z 2, this gives left 40px, top 120px, z-index 72 and a max-height
        // of calc(100vh - 120px - 10px).
        __builder.AddAttribute(2, "style", "left:" + Px(X) + ";top:" + Px(Y) + ";z-index:" + (70 + Z) + ";max-height:calc(100vh - " + Px(Y) + " - 10px);");
        __builder.AddAttribute(3, "role", "dialog");
        __builder.AddAttribute(4, "aria-label", Title + " faceplate");
        // Any pointer-down inside the panel raises OnFocus, including a header press that also
        // starts a drag, because the header's event bubbles up to here.
        __builder.AddAttribute(5, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, () => OnFocus.InvokeAsync()));

        // Header (drag handle)
        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "fp-head");
        // The header starts a drag; the close button stops its pointer-down from reaching it.
        __builder.AddAttribute(8, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, e => OnDragStart.InvokeAsync(e)));
        __builder.OpenElement(9, "span");
        __builder.AddAttribute(10, "class", "fp-kind");
        __builder.AddAttribute(11, "aria-hidden", "true");
        __builder.AddContent(12, KindGlyph);
        __builder.CloseElement();
        __builder.AddMarkupContent(13, "\n        ");
        __builder.OpenElement(14, "div");
        __builder.AddAttribute(15, "class", "fp-title");
        __builder.OpenElement(16, "strong");
        __builder.AddContent(17, Title);
        __builder.CloseElement();
        __builder.AddMarkupContent(18, "\n            ");
        __builder.OpenElement(19, "span");
        __builder.AddContent(20, Subtitle);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(21, "\n        ");
        __builder.OpenElement(22, "button");
        __builder.AddAttribute(23, "class", "fp-x");
        __builder.AddAttribute(24, "title", "Close");
        __builder.AddAttribute(25, "aria-label", "Close faceplate");
        // Stopping propagation here keeps a click on close from reaching the header's drag handler
        // or the panel's focus handler.
        __builder.AddEventStopPropagationAttribute(26, "onpointerdown", true);
        __builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnClose.InvokeAsync()));
        __builder.AddMarkupContent(28, "×");
        __builder.CloseElement();
        __builder.CloseElement();

        // Body: the device's face, built from its kind.
        __builder.AddMarkupContent(29, "\n\n    ");
        __builder.OpenElement(30, "div");
        __builder.AddAttribute(31, "class", "fp-body");
        // Kind has already folded unknown or differently cased names into "analog", which the
        // default case draws.
        switch (Kind)
        {
            case "motor":
                __builder.OpenElement(32, "div");
                __builder.AddAttribute(33, "class", "fp-sec");
                __builder.OpenElement(34, "div");
                __builder.AddAttribute(35, "class", "fp-pills");
                __builder.OpenElement(36, "span");
                // A fault outranks the run feedback: TRIPPED shows even while RUN reads true.
                // Unknown run feedback shows "?".
                __builder.AddAttribute(37, "class", "fp-pill " + (Faulted ? "bad" : RunState is true ? "on" : RunState is false ? "off" : "unk"));
                __builder.AddContent(38, Faulted ? "TRIPPED" : RunState is true ? "RUNNING" : RunState is false ? "STOPPED" : "?");
                __builder.CloseElement();
                if (Has(T("AUTO")))
                {
                    __builder.OpenElement(39, "span");
                    // "man" marks manual. Auto and an unknown mode both use the neutral "off"
                    // look, and the text tells them apart.
                    __builder.AddAttribute(40, "class", "fp-pill " + (Auto == false ? "man" : "off"));
                    __builder.AddContent(41, ModeText);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                if (Faulted) __builder.AddMarkupContent(42, "<div class=\"fp-alert\">Protection tripped. The drive is locked out until the fault is reset.</div>");
                // Speed is drawn on a fixed 0–100 scale, not the tag's engineering range.
                if (Has(T("SPD"))) __builder.AddContent(43, Bar("Speed", T("SPD"), 0, 100));
                __builder.OpenElement(44, "div");
                __builder.AddAttribute(45, "class", "fp-stats");
                // Each stat skips itself when the slot is absent, so the row may be empty.
                __builder.AddContent(46, Stat("Current", T("AMP")));
                __builder.AddMarkupContent(47, "\n                        ");
                __builder.AddContent(48, Stat("Run hours", T("HRS")));
                __builder.AddMarkupContent(49, "\n                        ");
                __builder.AddContent(50, Stat("Starts", T("STARTS")));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(51, "\n                ");
                __builder.OpenElement(52, "div");
                __builder.AddAttribute(53, "class", "fp-sec");
                __builder.AddMarkupContent(54, "<h4>Control</h4>\n                    ");
                __builder.AddContent(55, ModeControl());
                __builder.AddMarkupContent(56, "\n                    ");
                __builder.OpenElement(57, "div");
                __builder.AddAttribute(58, "class", "fp-ctl");
                __builder.AddMarkupContent(59, "<span class=\"fp-ctl-l\">Command</span>\n                        ");
                __builder.OpenElement(60, "div");
                __builder.AddAttribute(61, "class", "fp-btns");
                __builder.OpenElement(62, "button");
                __builder.AddAttribute(63, "class", "fp-btn");
                // START is disabled when CanCommand is false or the command already reads 1. While
                // RunCmd is unknown, both START and STOP stay enabled under CanCommand.
                __builder.AddAttribute(64, "disabled", !CanCommand || RunCmd == true);
                __builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Cmd(T("CMD"), 1, "Start " + Title)));
                __builder.AddContent(66, "START");
                __builder.CloseElement();
                __builder.AddMarkupContent(67, "\n                            ");
                __builder.OpenElement(68, "button");
                __builder.AddAttribute(69, "class", "fp-btn");
                __builder.AddAttribute(70, "disabled", !CanCommand || RunCmd == false);
                __builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Cmd(T("CMD"), 0, "Stop " + Title)));
                __builder.AddContent(72, "STOP");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                // The reset row is drawn only when the device has an RST slot.
                if (Has(T("RST")))
                {
                    __builder.OpenElement(73, "div");
                    __builder.AddAttribute(74, "class", "fp-ctl");
                    __builder.AddMarkupContent(75, "<span class=\"fp-ctl-l\">Fault</span>\n                            ");
                    __builder.OpenElement(76, "div");
                    __builder.AddAttribute(77, "class", "fp-btns");
                    __builder.OpenElement(78, "button");
                    __builder.AddAttribute(79, "class", "fp-btn warn");
                    // Enabled only while a fault is actually set. It does not depend on mode,
                    // because CanCommand is not used here.
                    __builder.AddAttribute(80, "disabled", !CanControl || !Faulted);
                    __builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Cmd(T("RST"), 1, "Reset fault on " + Title)));
                    __builder.AddContent(82, "RESET FAULT");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.OpenElement(83, "div");
                __builder.AddAttribute(84, "class", "fp-hint");
                // The hint covers the same three cases that gate the buttons: faulted, not in
                // auto, and auto.
                __builder.AddContent(85, CommandHint);
                __builder.CloseElement();
                __builder.CloseElement();
                break;

            case "valve":
                __builder.OpenElement(86, "div");
                __builder.AddAttribute(87, "class", "fp-sec");
                __builder.OpenElement(88, "div");
                __builder.AddAttribute(89, "class", "fp-pills");
                __builder.OpenElement(90, "span");
                // OPEN and CLOSED get on and off styles, travel gets the "man" style, and unknown
                // gets "unk".
                __builder.AddAttribute(91, "class", "fp-pill " + ValveClass);
                __builder.AddContent(92, ValveText);
                __builder.CloseElement();
                if (Has(T("AUTO")))
                {
                    __builder.OpenElement(93, "span");
                    __builder.AddAttribute(94, "class", "fp-pill " + (Auto == false ? "man" : "off"));
                    __builder.AddContent(95, ModeText);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                // Position uses a fixed 0–100 scale, like motor speed.
                if (Has(T("POS"))) __builder.AddContent(96, Bar("Position", T("POS"), 0, 100));
                __builder.CloseElement();
                __builder.AddMarkupContent(97, "\n                ");
                __builder.OpenElement(98, "div");
                __builder.AddAttribute(99, "class", "fp-sec");
                __builder.AddMarkupContent(100, "<h4>Control</h4>\n                    ");
                __builder.AddContent(101, ModeControl());
                __builder.AddMarkupContent(102, "\n                    ");
                __builder.OpenElement(103, "div");
                __builder.AddAttribute(104, "class", "fp-ctl");
                __builder.AddMarkupContent(105, "<span class=\"fp-ctl-l\">Command</span>\n                        ");
                __builder.OpenElement(106, "div");
                __builder.AddAttribute(107, "class", "fp-btns");
                __builder.OpenElement(108, "button");
                __builder.AddAttribute(109, "class", "fp-btn");
                // The valve reuses the CMD slot: OPEN writes 1 and CLOSE writes 0, under the same
                // CanCommand gate as a motor.
                __builder.AddAttribute(110, "disabled", !CanCommand || RunCmd == true);
                __builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Cmd(T("CMD"), 1, "Open " + Title)));
                __builder.AddContent(112, "OPEN");
                __builder.CloseElement();
                __builder.AddMarkupContent(113, "\n                            ");
                __builder.OpenElement(114, "button");
                __builder.AddAttribute(115, "class", "fp-btn");
                __builder.AddAttribute(116, "disabled", !CanCommand || RunCmd == false);
                __builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Cmd(T("CMD"), 0, "Close " + Title)));
                __builder.AddContent(118, "CLOSE");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(119, "\n                    ");
                __builder.OpenElement(120, "div");
                __builder.AddAttribute(121, "class", "fp-hint");
                __builder.AddContent(122, CommandHint);
                __builder.CloseElement();
                __builder.CloseElement();
                break;

            case "pid":
                // Read once for the PV bar's setpoint marker. It is null when SP is missing, and
                // the marker is then omitted.
                var sp = Val(T("SP"));
                __builder.OpenElement(123, "div");
                __builder.AddAttribute(124, "class", "fp-sec");
                __builder.OpenElement(125, "div");
                __builder.AddAttribute(126, "class", "fp-pills");
                __builder.OpenElement(127, "span");
                // A PID always shows the mode pill, so a controller without an AUTO slot reads
                // "MODE ?".
                __builder.AddAttribute(128, "class", "fp-pill " + (Auto == false ? "man" : "off"));
                __builder.AddContent(129, ModeText);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(130, "\n                    ");
                __builder.OpenElement(131, "div");
                __builder.AddAttribute(132, "class", "fp-pv");
                __builder.OpenElement(133, "div");
                __builder.AddMarkupContent(134, "<span class=\"lbl\">PV</span>");
                __builder.OpenElement(135, "span");
                __builder.AddAttribute(136, "class", "big");
                __builder.AddContent(137, Fmt(T("PV")));
                __builder.CloseElement();
                __builder.OpenElement(138, "span");
                __builder.AddAttribute(139, "class", "u");
                __builder.AddContent(140, Unit(T("PV")));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(141, "\n                        ");
                __builder.OpenElement(142, "div");
                __builder.AddMarkupContent(143, "<span class=\"lbl\">SP</span>");
                __builder.OpenElement(144, "span");
                __builder.AddAttribute(145, "class", "mid");
                __builder.AddContent(146, Fmt(T("SP")));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(147, "\n                        ");
                __builder.OpenElement(148, "div");
                __builder.AddMarkupContent(149, "<span class=\"lbl\">OUT</span>");
                __builder.OpenElement(150, "span");
                __builder.AddAttribute(151, "class", "mid");
                __builder.AddContent(152, Fmt(T("OUT")));
                __builder.CloseElement();
                __builder.OpenElement(153, "span");
                __builder.AddAttribute(154, "class", "u");
                __builder.AddContent(155, Unit(T("OUT")));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(156, "\n                    ");
                // The PV bar uses PV's own engineering range, with the SP marker on it. No warn
                // level applies here.
                __builder.AddContent(157, Bar("Process value · setpoint", T("PV"), Lo(T("PV")), Hi(T("PV")), marker: sp, warn: null));
                __builder.AddMarkupContent(158, "\n                    ");
                __builder.AddContent(159, Bar("Output", T("OUT"), Lo(T("OUT")), Hi(T("OUT"))));
                __builder.CloseElement();
                __builder.AddMarkupContent(160, "\n                ");
                __builder.OpenElement(161, "div");
                __builder.AddAttribute(162, "class", "fp-sec");
                __builder.AddMarkupContent(163, "<h4>Control</h4>\n                    ");
                __builder.AddContent(164, ModeControl());
                __builder.AddMarkupContent(165, "\n                    ");
                __builder.OpenElement(166, "div");
                __builder.AddAttribute(167, "class", "fp-ctl");
                __builder.AddMarkupContent(168, "<span class=\"fp-ctl-l\">Setpoint</span>\n                        ");
                __builder.OpenElement(169, "div");
                __builder.AddAttribute(170, "class", "fp-btns");
                __builder.OpenElement(171, "button");
                __builder.AddAttribute(172, "class", "fp-btn");
                // Disabled when SP is not writable, which the hint below explains as a cascade
                // setpoint.
                __builder.AddAttribute(173, "disabled", !CanControl || !Writable(T("SP")));
                __builder.AddAttribute(174, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetValue(T("SP"), Title + " setpoint")));
                __builder.AddMarkupContent(175, "SET SP…");
                __builder.CloseElement();
                __builder.AddMarkupContent(176, "\n                            ");
                __builder.OpenElement(177, "button");
                __builder.AddAttribute(178, "class", "fp-btn");
                // Output can be set only in manual, meaning Auto is exactly false. Unknown mode
                // disables it too.
                __builder.AddAttribute(179, "disabled", !CanControl || !Writable(T("OUT")) || Auto is not false);
                __builder.AddAttribute(180, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetValue(T("OUT"), Title + " output (manual)")));
                __builder.AddMarkupContent(181, "SET OUTPUT…");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(182, "\n                    ");
                __builder.OpenElement(183, "div");
                __builder.AddAttribute(184, "class", "fp-hint");
                // The two hint parts are joined: the cascade sentence when SP is read-only, then
                // the manual or auto sentence.
                __builder.AddContent(185, !Writable(T("SP")) ? "The setpoint comes from a cascade (master controller). " : "");
                __builder.AddContent(186, Auto is not false
                        ? "Switch to Manual to set the output directly."
                        : "Manual: the output holds the operator's value.");
                __builder.CloseElement();
                __builder.CloseElement();
                // Tuning, collapsed: it is settings, not something to watch.
                if (Has(T("KP")) || Has(T("TI")))
                {
                    // A collapsed details element. Each row inside still skips itself when its
                    // slot is absent.
                    __builder.OpenElement(187, "details");
                    __builder.AddAttribute(188, "class", "fp-sec fp-tuning");
                    __builder.AddMarkupContent(189, "<summary><h4>Tuning</h4></summary>\n                        ");
                    __builder.AddContent(190, ParamRow(T("KP"), "Gain Kp"));
                    __builder.AddMarkupContent(191, "\n                        ");
                    __builder.AddContent(192, ParamRow(T("TI"), "Integral time Ti"));
                    __builder.CloseElement();
                }
                break;

            case "sequence":
                __builder.OpenElement(193, "div");
                __builder.AddAttribute(194, "class", "fp-sec");
                __builder.OpenElement(195, "div");
                __builder.AddAttribute(196, "class", "fp-pills");
                __builder.OpenElement(197, "span");
                // Any step above 0 is "on". Idle (0), an unknown step and negative steps all use
                // the neutral look.
                __builder.AddAttribute(198, "class", "fp-pill " + (Step is > 0 ? "on" : "off"));
                __builder.AddContent(199, StepName(Step));
                __builder.CloseElement();
                // The time left is shown only while a step runs. It is rounded to whole seconds
                // and shown even when its quality is suspect, because Val ignores quality.
                if (Step is > 0 && Val(T("TIME")) is { } t)
                {
                    __builder.OpenElement(200, "span");
                    __builder.AddAttribute(201, "class", "fp-pill off");
                    __builder.AddContent(202, t.ToString("0", System.Globalization.CultureInfo.InvariantCulture));
                    __builder.AddContent(203, " s left");
                    __builder.CloseElement();
                }
                if (Has(T("AUTO")))
                {
                    __builder.OpenElement(204, "span");
                    __builder.AddAttribute(205, "class", "fp-pill " + (Auto == false ? "man" : "off"));
                    // For a sequence the AUTO slot means automatic start, so the pill is worded
                    // that way rather than with ModeText.
                    __builder.AddContent(206, Auto == false ? "AUTO START OFF" : "AUTO START");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                // The phases in order: the current one marked, the earlier ones done.
                if (StepNames.Length > 1)
                {
                    __builder.OpenElement(207, "ol");
                    __builder.AddAttribute(208, "class", "fp-steps");
                    // Starts at 1 because entry 0 of STATES names the idle state, which is not a
                    // phase to list.
                    for (int i = 1; i < StepNames.Length; i++)
                    {
                        var n = i;
                        __builder.OpenElement(209, "li");
                        // With Step 3, phases 1 and 2 are "done" and phase 3 is "cur". While Step
                        // is null, both comparisons are false and no phase is marked.
                        __builder.AddAttribute(210, "class", Step == n ? "cur" : Step > n ? "done" : "");
                        __builder.OpenElement(211, "span");
                        __builder.AddContent(212, n);
                        __builder.CloseElement();
                        __builder.AddContent(213, StepNames[n]);
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                // The sequence's process value is drawn with the widget's own warn and alarm
                // levels, and its caption comes from Caption.
                if (SeqValue is { } sq) __builder.AddContent(214, Bar(Caption(sq), sq, Lo(sq), Hi(sq), warn: Widget.WarnHigh, alarm: Widget.AlarmHigh));
                __builder.CloseElement();
                __builder.AddMarkupContent(215, "\n                ");
                __builder.OpenElement(216, "div");
                __builder.AddAttribute(217, "class", "fp-sec");
                __builder.AddMarkupContent(218, "<h4>Control</h4>");
                if (Has(T("SEQ")))
                {
                    __builder.OpenElement(219, "div");
                    __builder.AddAttribute(220, "class", "fp-ctl");
                    __builder.AddMarkupContent(221, "<span class=\"fp-ctl-l\">Sequence</span>\n                            ");
                    __builder.OpenElement(222, "div");
                    __builder.AddAttribute(223, "class", "fp-btns");
                    __builder.OpenElement(224, "button");
                    __builder.AddAttribute(225, "class", "fp-btn");
                    // Enabled only when the step reads exactly 0. A running sequence, or an
                    // unknown or suspect step, keeps it disabled.
                    __builder.AddAttribute(226, "disabled", !CanControl || Step is not 0);
                    // The label names phase 1. With STATES "Idle,Preheat,Run" it reads "Start
                    // preheat sequence on P-43"; with no STATES it reads "Start step 1 sequence on
                    // P-43".
                    __builder.AddAttribute(227, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Cmd(T("SEQ"), 1, "Start " + StepName(1).ToLowerInvariant() + " sequence on " + Title)));
                    __builder.AddContent(228, "START SEQUENCE");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                if (Has(T("AUTO")))
                {
                    __builder.OpenElement(229, "div");
                    __builder.AddAttribute(230, "class", "fp-ctl");
                    __builder.AddMarkupContent(231, "<span class=\"fp-ctl-l\">Auto start</span>\n                            ");
                    __builder.OpenElement(232, "div");
                    __builder.AddAttribute(233, "class", "fp-seg");
                    __builder.OpenElement(234, "button");
                    __builder.AddAttribute(235, "class", Auto == true ? "sel" : "");
                    __builder.AddAttribute(236, "disabled", !CanControl || Auto is true);
                    __builder.AddAttribute(237, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Cmd(T("AUTO"), 1, "Enable automatic sequence start on " + Title)));
                    __builder.AddContent(238, "ON");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(239, "\n                                ");
                    __builder.OpenElement(240, "button");
                    __builder.AddAttribute(241, "class", Auto == false ? "sel" : "");
                    __builder.AddAttribute(242, "disabled", !CanControl || Auto is false);
                    __builder.AddAttribute(243, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Cmd(T("AUTO"), 0, "Disable automatic sequence start on " + Title)));
                    __builder.AddContent(244, "OFF");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.OpenElement(245, "div");
                __builder.AddAttribute(246, "class", "fp-hint");
                // The idle wording is fixed text shown for every sequence device, whatever its
                // interlocks.
                __builder.AddContent(247, Step is > 0 ? "Sequence running. The unit is out of service until it completes." : "Starts only while the other unit is in service (interlock).");
                __builder.CloseElement();
                __builder.CloseElement();
                break;

            default:
                __builder.OpenElement(248, "div");
                __builder.AddAttribute(249, "class", "fp-sec");
                __builder.OpenElement(250, "div");
                __builder.AddAttribute(251, "class", "fp-pv");
                __builder.OpenElement(252, "div");
                __builder.OpenElement(253, "span");
                __builder.AddAttribute(254, "class", "lbl");
                // The analog headline: caption, formatted value and unit of MainTag.
                __builder.AddContent(255, Caption(MainTag));
                __builder.CloseElement();
                __builder.OpenElement(256, "span");
                __builder.AddAttribute(257, "class", "big");
                __builder.AddContent(258, Fmt(MainTag));
                __builder.CloseElement();
                __builder.OpenElement(259, "span");
                __builder.AddAttribute(260, "class", "u");
                __builder.AddContent(261, Unit(MainTag));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(262, "\n                    ");
                // Only this bar receives limit rules, so only analog bodies show limit ticks and
                // limit colouring.
                __builder.AddContent(263, Bar("Range", MainTag, Lo(MainTag), Hi(MainTag), limits: Limits));
                // Limits is rebuilt from _rules on each read. It keeps enabled High, HighHigh, Low
                // and LowLow rules on MainTag, highest first, so the chips list top to bottom.
                if (Limits.Count > 0)
                {
                    __builder.OpenElement(264, "div");
                    __builder.AddAttribute(265, "class", "fp-limits");
                    foreach (var r in Limits)
                    {
                        __builder.OpenElement(266, "span");
                        __builder.OpenElement(267, "i");
                        __builder.AddAttribute(268, "class", "alm-pri " + ModbusDatalogger.Client.Components.Shell.AlarmBanner.PriClass(r.Priority));
                        // Each chip shows the rule's priority number, then the short condition and
                        // the limit, for example "HH 95".
                        __builder.AddContent(269, ModbusDatalogger.Client.Components.Shell.AlarmBanner.PriNum(r.Priority));
                        __builder.CloseElement();
                        __builder.AddContent(270, LimitLabel(r.ConditionType));
                        __builder.AddContent(271, " ");
                        __builder.AddContent(272, r.Limit.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                break;
        }

        // The device over time, so the faceplate shows what it is doing without a separate trend
        // being opened.
        if (TrendTag is { } trend && HistoryFor?.Invoke(trend) is { Count: > 1 } hist)
        {
            // TrendTag chooses the traced slot by kind: PV for a PID, then SPD or AMP for a motor,
            // POS for a valve, SeqValue for a sequence, and MainTag otherwise.
            __builder.OpenElement(273, "div");
            __builder.AddAttribute(274, "class", "fp-sec");
            __builder.OpenElement(275, "h4");
            __builder.AddMarkupContent(276, "Trend · ");
            __builder.AddContent(277, Caption(trend));
            __builder.AddContent(278, " ");
            // The "last 2 min" wording is fixed. How many samples HistoryFor returns decides the
            // span actually drawn.
            __builder.AddMarkupContent(279, "<span class=\"fp-h-sub\">last 2 min</span>");
            __builder.CloseElement();
            __builder.AddMarkupContent(280, "\n                ");
            __builder.OpenElement(281, "svg");
            __builder.AddAttribute(282, "class", "fp-trend");
            __builder.AddAttribute(283, "viewBox", "0 0 300 70");
            __builder.AddAttribute(284, "preserveAspectRatio", "none");
            // Only a PID fetches a second series, from its SP slot. It may be null or short, and
            // it is drawn only with more than one point.
            var sp = Kind == "pid" ? HistoryFor(T("SP")) : null;
            // Both traces share one vertical range, so PV and SP line up against the same scale.
            var (lo, hi) = Span(hist, sp);
            if (sp is { Count: > 1 })
            {
                // SP is drawn before PV, so the PV line paints on top where they overlap.
                __builder.OpenElement(285, "polyline");
                __builder.AddAttribute(286, "points", Points(sp, lo, hi));
                __builder.AddAttribute(287, "class", "sp");
                __builder.CloseElement();
            }
            __builder.OpenElement(288, "polyline");
            __builder.AddAttribute(289, "points", Points(hist, lo, hi));
            __builder.AddAttribute(290, "class", "pv");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(291, "\n                ");
            __builder.OpenElement(292, "div");
            __builder.AddAttribute(293, "class", "fp-trend-axis");
            __builder.OpenElement(294, "span");
            // The axis labels show the padded range from Span, not the raw minimum and maximum.
            __builder.AddContent(295, lo.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            __builder.CloseElement();
            __builder.OpenElement(296, "span");
            __builder.AddContent(297, hi.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // Specification and live alarms follow the controls: what to do, then why and what it is.
        if (Params.Count > 0)
        {
            // The specification lists every catalog tag under the device prefix, except reserved
            // slots and the widget's own tag, with numeric tags first and then by name.
            __builder.OpenElement(298, "div");
            __builder.AddAttribute(299, "class", "fp-sec");
            __builder.AddMarkupContent(300, "<h4>Parameters</h4>");
            // Rows come from the catalog, so a tag without a live value still shows, as "N/A".
            foreach (var p in Params) __builder.AddContent(301, ParamRow(p.Name, Caption(p.Name)));
            __builder.CloseElement();
        }

        // Alarms match MainTag, the widget's tag, or any tag under the device prefix.
        // Unacknowledged ones come first, newest first within each group.
        if (MyAlarms.Count > 0)
        {
            __builder.OpenElement(302, "div");
            __builder.AddAttribute(303, "class", "fp-sec");
            __builder.OpenElement(304, "h4");
            __builder.AddContent(305, "Alarms (");
            __builder.AddContent(306, MyAlarms.Count);
            __builder.AddContent(307, ")");
            __builder.CloseElement();
            foreach (var a in MyAlarms)
            {
                __builder.OpenElement(308, "div");
                __builder.AddAttribute(309, "class", "fp-alarm");
                __builder.OpenElement(310, "i");
                // Unacknowledged alarms blink; acknowledged ones keep only their priority class.
                __builder.AddAttribute(311, "class", "alm-pri " + ModbusDatalogger.Client.Components.Shell.AlarmBanner.PriClass(a.Priority) + " " + (a.State == "Acked" ? "" : "blink"));
                __builder.AddContent(312, ModbusDatalogger.Client.Components.Shell.AlarmBanner.PriNum(a.Priority));
                __builder.CloseElement();
                __builder.AddMarkupContent(313, "\n                        ");
                __builder.OpenElement(314, "div");
                __builder.AddAttribute(315, "class", "fp-alarm-t");
                __builder.OpenElement(316, "strong");
                __builder.AddContent(317, a.Name);
                __builder.CloseElement();
                __builder.OpenElement(318, "span");
                __builder.AddContent(319, a.Message);
                __builder.AddMarkupContent(320, " · ");
                // Raise times are converted to the browser's local time and shown to the second.
                __builder.AddContent(321, a.RaisedAt.ToLocalTime().ToString("HH:mm:ss"));
                __builder.CloseElement();
                __builder.CloseElement();
                // ACK appears only for an unacknowledged alarm and a user with control rights.
                // Without rights, such an alarm gets no marker at all.
                if (a.State != "Acked" && CanControl)
                {
                    __builder.OpenElement(322, "button");
                    __builder.AddAttribute(323, "class", "fp-btn sm");
                    __builder.AddAttribute(324, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ack(a.RuleId)));
                    __builder.AddContent(325, "ACK");
                    __builder.CloseElement();
                }
                else if (a.State == "Acked")
                {
                    // An acknowledged alarm shows a static "ACK" mark instead of the button.
                    __builder.AddMarkupContent(326, "<span class=\"fp-h-sub\">ACK</span>");
                }
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }

        // This note explains why every button above is disabled for this user.
        if (!CanControl)
        {
            // Without control rights the panel says so instead of leaving the buttons unexplained.
            __builder.AddMarkupContent(327, "<div class=\"fp-hint\" style=\"padding:6px 12px 10px;\">View only. Commands require an Operator or Admin account.</div>");
        }

        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Start, stop, open and close need control rights, a CMD slot, no fault, and either manual
    /// mode or a device with no AUTO slot. An AUTO slot whose bit is unknown blocks commands,
    /// because Auto is then not false.
    /// </summary>
    private bool CanCommand => CanControl && Has(T("CMD")) && (Auto is false || !Has(T("AUTO"))) && !Faulted;

    /// <summary>
    /// Every case except a confirmed Auto state, including an unknown mode, reads as manual here.
    /// </summary>
    private string CommandHint => Faulted
        ? "Reset the fault before the drive can run."
        : Auto is not true
            ? "Manual: the operator's command holds. Return to Auto when done."
            : "Auto: the control logic starts and stops it. Switch to Manual to command it.";

    private string ValveText
    {
        get
        {
            // Combines the OPN feedback with the CMD command. Unknown feedback gives "?". Command
            // 1 with feedback 0 gives OPENING, and command 0 with feedback 1 gives CLOSING.
            // Otherwise feedback 0 gives CLOSED and feedback 1 gives OPEN, including when the
            // command is unknown.
            var f = Bit(T("OPN"));
            var c = RunCmd;
            return f is null ? "?" : c == true && f == false ? "OPENING" : c == false && f == true ? "CLOSING" : f == false ? "CLOSED" : "OPEN";
        }
    }

    /// <summary>
    /// Keys on ValveText, so the pill colour always matches its wording.
    /// </summary>
    private string ValveClass => ValveText switch { "OPEN" => "on", "CLOSED" => "off", "?" => "unk", _ => "man" };

    /// <summary>The sequencer's step from the device's STEP slot, rounded: 0 = idle, 1..n = the
    /// phase named at that place in the widget's STATES list ("Idle,Preheat,Start 1,Run"); null
    /// while the value is missing or suspect.</summary>
    private int? Step
    {
        get
        {
            // Rounds with Math.Round's default to-even rule: 2.6 gives 3 and 2.5 gives 2. A
            // missing or suspect STEP gives null.
            var s = Val(T("STEP"));
            return s is not null && Good(T("STEP")) ? (int)Math.Round(s.Value) : null;
        }
    }

    /// <summary>
    /// Splits STATES on commas and trims each entry, so "Idle, Preheat ,Run" gives Idle, Preheat
    /// and Run. Empty entries are kept as blank names.
    /// </summary>
    private string[] StepNames => !string.IsNullOrWhiteSpace(Widget.States)
        ? Widget.States!.Split(',').Select(s => s.Trim()).ToArray()
        : Array.Empty<string>();

    /// <summary>
    /// Steps inside the STATES list get their name. For example, with four names, step 7 becomes
    /// "STEP 7" and step -1 becomes "STEP -1". A null step gives "?".
    /// </summary>
    private string StepName(int? i) => i is { } k && k >= 0 && k < StepNames.Length ? StepNames[k] : i is { } n ? $"STEP {n}" : "?";

    // The trend's value range over both traces, widened when flat and padded 8% either side.
    private static (double, double) Span(List<double> a, List<double>? b)
    {
        // The SP series is included only when it has points. The PV series always has more than
        // one point here, so Min and Max never see an empty list.
        var xs = b is { Count: > 0 } ? a.Concat(b) : a;
        double lo = xs.Min(), hi = xs.Max();
        // A flat trace gets one unit either side: all values at 50 give 49–51.
        if (hi - lo < 1e-9) { lo -= 1; hi += 1; }
        // Pads 8% of the span at each end: 49–51 becomes 48.84–51.16, keeping the line off the box
        // edges.
        var pad = (hi - lo) * 0.08;
        return (lo - pad, hi + pad);
    }

    // Values to the 300x70 viewBox, inverted since SVG y grows down; coordinates are written with
    // one decimal in the invariant culture.
    private static string Points(List<double> h, double min, double max)
    {
        // Needs at least two points, which both callers ensure, so n - 1 is never zero. With three
        // points, x runs 0.0, 150.0 and 300.0. The padded minimum maps to y = 68 and the padded
        // maximum to y = 2.
        int n = h.Count;
        return string.Join(" ", h.Select((v, i) =>
            ((double)i / (n - 1) * 300).ToString("F1", System.Globalization.CultureInfo.InvariantCulture)
            + "," + (68 - (v - min) / (max - min) * 66).ToString("F1", System.Globalization.CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// The "0" format rounds to a whole pixel in the invariant culture, so 12.5 gives "13px", and a
    /// decimal comma never reaches the style string.
    /// </summary>
    private static string Px(double v) => v.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "px";

    #endregion
}
