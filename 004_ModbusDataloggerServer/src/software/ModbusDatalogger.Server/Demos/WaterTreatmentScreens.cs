/*
 * Builds six fixed HMI screen definitions for a water treatment demo. All returns them as screen
 * DTOs of 1280 × 640 on a 10-unit grid. Screen assembles each one from a shared header banner, a
 * screen-specific body and a footer of navigation buttons. Every widget is made by the single
 * factory W, which gives it a fresh short id and the next value of the static draw counter _z.
 * Widgets bind to live values through tag strings and to other screens through target strings that
 * repeat the screen names, and All resets _z first so Z values restart at 1 on each call.
 */
using ModbusDatalogger.Server.Models.DTOs;

namespace ModbusDatalogger.Server.Demos;

/// <summary>
/// "Riverside WTP" — a surface-water treatment plant demo in the SCADA "control room"
/// idiom: 6 screens, dark charcoal background, header banner, P&amp;ID-style process panels,
/// read-only equipment tables, threshold colouring and trends.
/// </summary>
public static class WaterTreatmentScreens
{
    /// <summary>
    /// Bg fills every screen's Background in Screen. PanelBg is the default fill for Panel and
    /// PanelBorder outlines every Panel. Muted colours secondary captions, and Water colours the
    /// river shapes on the Overview and Intake screens.
    /// </summary>
    private const string Bg = "#18191B";
    private const string PanelBg = "#1C1D20";
    private const string PanelBorder = "#2A2B2F";
    private const string Muted = "#8C9096";
    private const string Water = "#1F3A4A";

    /// <summary>Draw order: every widget gets the next z, so later widgets paint on top.</summary>
    private static int _z;

    /// <summary>
    /// One line of an equipment table. Equip is the prefix from which every cell's tag is built.
    /// IsValve switches the state column to CLOSED/OPEN and drops the motor-only columns, and Vfd
    /// adds the speed cell.
    /// </summary>
    private sealed record Row(string Equip, string Name, bool IsValve, bool Vfd)
    {
        /// <summary>
        /// Motor always sets IsValve false, and Valve sets both flags false, so a valve row can
        /// never get a speed cell.
        /// </summary>
        public static Row Motor(string e, string name, bool vfd = false) => new(e, name, false, vfd);
        public static Row Valve(string e, string name) => new(e, name, true, false);
    }

    /// <summary>
    /// Returns a new list on every call, with freshly generated widget ids. Only the first screen
    /// gets IsHome true.
    /// </summary>
    public static List<HmiScreenDto> All()
    {
        // Without this reset, Z values would keep growing across calls because _z is static. The
        // screens are built one after another, so Z keeps counting across them: the Overview's
        // widgets take the lowest values and the Trends screen the highest.
        _z = 0;
        return
        [
            Screen("WTP Overview", "PLANT OVERVIEW", true, Overview()),
            Screen("WTP 1 · Intake", "AREA 1 · RAW WATER INTAKE", false, Intake()),
            Screen("WTP 2 · Clarification", "AREA 2 · COAGULATION & CLARIFICATION", false, Clarification()),
            Screen("WTP 3 · Filtration", "AREA 3 · FILTRATION", false, Filtration()),
            Screen("WTP 4 · Distribution", "AREA 4 · DISINFECTION & DISTRIBUTION", false, Distribution()),
            Screen("WTP 5 · Trends", "PROCESS TRENDS", false, Trends()),
        ];
    }

    /// <summary>
    /// The body argument is evaluated before this method runs, and every body builder fills its
    /// list eagerly. So body widgets get lower Z values than the header and footer, which are lazy
    /// iterators enumerated below. The regions never overlap (header 0–46, body panels 52–590,
    /// footer 596–640), so this order does not change what paints on top.
    /// </summary>
    private static HmiScreenDto Screen(string name, string area, bool home, IEnumerable<HmiWidgetDto> body)
    {
        // List order is header, body, footer; Z, not position in this list, is what decides the
        // painting order.
        var widgets = new List<HmiWidgetDto>();
        widgets.AddRange(Header(area));
        widgets.AddRange(body);
        widgets.AddRange(Footer());
        // The fixed size matches the chrome: the header and footer panels span the full 1280
        // width, and the footer ends exactly at 596 + 44 = 640.
        return new HmiScreenDto
        {
            Name = name, Width = 1280, Height = 640, Background = Bg,
            GridSize = 10, IsHome = home, Widgets = widgets
        };
    }

    // ── chrome: header banner + tabbed footer ────────────────────────────────

    private static IEnumerable<HmiWidgetDto> Header(string area)
    {
        // The header strip is 46 high and every body panel starts at y 52, which leaves a 6-unit
        // gap under the banner.
        yield return Panel(0, 0, 1280, 46, bg: "#111214");
        // The badge is a filled text widget with radius 6 rather than a Panel, so it gets no
        // border. It ends at x 54, just left of the titles at x 62.
        yield return W("text", 10, 7, 44, 32, "", "WTP", "", 0, 100, 1, "#04141A", fs: 12, bg: "#009999", radius: 6);
        yield return Text(62, 3, "RIVERSIDE WATER TREATMENT WORKS", 13, "#E6E7E9");
        yield return Text(62, 23, area, 11, "#9DA1A7");

        // The comma-separated states string is identical to the one on the Overview's PLANT STATE
        // tile, so both show the same wording for PLANT_STATE.
        yield return W("statetext", 432, 4, 130, 38, "PLANT_STATE", "PLANT", "", 0, 100, 1, "",
            fs: 12, on: 0.5, states: "STOPPED,RUNNING,BACKWASH,FAULT");
        // The three header readouts keep the factory range of 0–100 and pass no thresholds, so
        // every threshold field stays null. They show 0, 0 and 2 decimals.
        yield return W("value", 572, 1, 110, 44, "FIC301_PV", "PLANT FLOW", "m³/h", 0, 100, 0);
        yield return W("value", 686, 1, 96, 44, "LT401", "RESERVOIR", "%", 0, 100, 0);
        yield return W("value", 786, 1, 96, 44, "PIC411_PV", "PRESSURE", "bar", 0, 100, 2);
        // The alarm banner and the clock carry no tag; only their geometry and font size are set.
        yield return W("alarmbanner", 890, 6, 246, 34, "", "", "", 0, 100, 1, fs: 12);
        yield return W("clock", 1140, 2, 134, 42);
    }

    private static IEnumerable<HmiWidgetDto> Footer()
    {
        // This panel spans y 596 to 640, which is the bottom edge of the screen.
        yield return Panel(0, 596, 1280, 44, bg: "#111214");
        // Each Target is spelled exactly as a screen Name passed in All, middle dot included.
        // Renaming a screen therefore needs the same change here and in every drill-down and
        // off-page button.
        var tabs = new (string Label, string Target)[]
        {
            ("OVERVIEW", "WTP Overview"),
            ("1 · INTAKE", "WTP 1 · Intake"),
            ("2 · CLARIFICATION", "WTP 2 · Clarification"),
            ("3 · FILTRATION", "WTP 3 · Filtration"),
            ("4 · DISTRIBUTION", "WTP 4 · Distribution"),
            ("TRENDS", "WTP 5 · Trends"),
        };
        // Tabs are 146 wide and stepped by 151, leaving a 5-unit gap. The x positions run 8, 159,
        // 310, 461, 612 and 763, so the sixth tab ends at 909, well clear of ALARMS at 1014.
        double x = 8;
        foreach (var (label, target) in tabs)
        {
            yield return W("navbutton", x, 601, 146, 34, "", label, "", 0, 100, 1, "", fs: 12, target: target);
            x += 151;
        }
        // These two targets are not screen names; W stores them in Target as given.
        yield return W("navbutton", 1014, 601, 126, 34, "", "ALARMS", "", 0, 100, 1, "", fs: 12,
            target: "#alarms");
        yield return W("navbutton", 1146, 601, 126, 34, "", "REPORTS", "", 0, 100, 1, "", fs: 12,
            target: "/reports/process");
    }

    // ── screen 1: Overview ───────────────────────────────────────────────────

    private static IEnumerable<HmiWidgetDto> Overview()
    {
        // Whole-plant process line across the top, then production, quality and control tiles.
        var list = new List<HmiWidgetDto>
        {
            Panel(10, 52, 1260, 300, PanelBg),
        };
        // The section captions sit at x 20, 300, 566 and 868, the same x values as the drill-down
        // buttons further down. This keeps each caption, its stretch of the process line and its
        // button in one column.
        list.Add(Text(20, 58, "1 · RAW WATER INTAKE", 10, Muted));
        list.Add(Text(300, 58, "2 · COAGULATION & CLARIFICATION", 10, Muted));
        list.Add(Text(566, 58, "3 · FILTRATION", 10, Muted));
        list.Add(Text(868, 58, "4 · DISINFECTION & DISTRIBUTION", 10, Muted));

        // A bare shape with geometry and colour only, bound to no tag.
        list.Add(W("shape", 20, 104, 36, 170, color: Water)); // river body
        list.Add(Text(14, 278, "RIVER", 10, Muted));
        // fp and equip only fill the Faceplate and Equip fields. Here they mark the pump as a
        // "motor" asset keyed P101, and the second pump repeats this 94 lower at y 186.
        list.Add(W("pump", 60, 92, 74, 80, "P101_RUN", "P-101", fp: "motor", equip: "P101"));
        list.Add(W("pump", 60, 186, 74, 80, "P102_RUN", "P-102", fp: "motor", equip: "P102"));
        // Only Max is overridden on flow pipes. This pipe on FT101 keeps the default 0–100 range,
        // whereas the pipes on FIC301_PV and FT411 pass 450.
        list.Add(W("flowpipe", 134, 146, 36, 16, "FT101"));
        // Only low-side limits are set, a warning at 25 and an alarm at 15; the high-side
        // threshold fields stay null.
        list.Add(W("vessel", 170, 82, 112, 196, "LT101", "RAW TANK", "%", 0, 100, 0,
            warnLow: 25, alarmLow: 15, fp: "analog", equip: "LT101"));
        // Naming max skips the positional parameters between tag and max, so label, unit and the
        // rest keep their defaults and Min stays 0.
        list.Add(W("flowpipe", 282, 146, 34, 16, "FIC301_PV", max: 450));
        list.Add(W("mixer", 316, 80, 76, 110, "M201_RUN", "M-201", fp: "motor", equip: "M201"));
        list.Add(W("pump", 320, 196, 68, 74, "P201_RUN", "P-201", fp: "motor", equip: "P201"));
        list.Add(W("flowpipe", 392, 146, 32, 16, "FIC301_PV", max: 450));
        list.Add(W("shape", 424, 86, 116, 120, color: "#263038", radius: 10)); // clarifier tank
        list.Add(Text(424, 90, "CLARIFIER", 10, "#9DA1A7", width: 116));
        list.Add(W("instrument", 450, 118, 64, 64, "AT201", "AT-201", fp: "analog", equip: "AT201"));
        list.Add(W("motorvalve", 446, 210, 72, 84, "XV203_OPN", "XV-203", fp: "valve", equip: "XV203"));
        list.Add(W("flowpipe", 540, 146, 26, 16, "FIC301_PV", max: 450));
        // The filter vessels show headloss on a 0–2.5 m scale with two decimals, with a warning at
        // 1.8 and an alarm at 2.4. The five-step states list is repeated word for word on every
        // F301/F302 widget, here and on the Filtration screen.
        list.Add(W("vessel", 566, 82, 94, 164, "F301_DP", "F-301", "m", 0, 2.5, 2,
            warnHigh: 1.8, alarmHigh: 2.4, fp: "sequence", equip: "F301",
            states: "FILTERING,DRAIN DOWN,AIR SCOUR,BACKWASH,RINSE"));
        list.Add(W("vessel", 664, 82, 94, 164, "F302_DP", "F-302", "m", 0, 2.5, 2,
            warnHigh: 1.8, alarmHigh: 2.4, fp: "sequence", equip: "F302",
            states: "FILTERING,DRAIN DOWN,AIR SCOUR,BACKWASH,RINSE"));
        // These are positional arguments after the tag: label, unit, min, max, dec, colour, then
        // font size 9. The empty label and colour leave those fields blank.
        list.Add(W("statetext", 566, 250, 94, 28, "F301_STEP", "", "", 0, 100, 1, "", 9,
            fp: "sequence", equip: "F301", states: "FILTERING,DRAIN DOWN,AIR SCOUR,BACKWASH,RINSE"));
        list.Add(W("statetext", 664, 250, 94, 28, "F302_STEP", "", "", 0, 100, 1, "", 9,
            fp: "sequence", equip: "F302", states: "FILTERING,DRAIN DOWN,AIR SCOUR,BACKWASH,RINSE"));
        list.Add(W("flowpipe", 758, 146, 16, 16, "FIC301_PV", max: 450));
        // The valve body shows FIC301_OUT, the controller output, while the pipes on either side
        // show the measured FIC301_PV.
        list.Add(W("controlvalve", 774, 112, 70, 84, "FIC301_OUT", "FCV-301", fp: "pid", equip: "FIC301"));
        list.Add(W("flowpipe", 844, 146, 24, 16, "FIC301_PV", max: 450));
        list.Add(W("vessel", 868, 82, 104, 196, "LT401", "RESERVOIR", "%", 0, 100, 0,
            warnLow: 25, alarmLow: 20, fp: "analog", equip: "LT401"));
        list.Add(W("flowpipe", 972, 146, 30, 16, "FT411", max: 450));
        list.Add(W("pump", 1002, 84, 70, 76, "P411_RUN", "P-411", fp: "motor", equip: "P411"));
        list.Add(W("pump", 1002, 176, 70, 76, "P412_RUN", "P-412", fp: "motor", equip: "P412"));
        list.Add(W("flowpipe", 1072, 146, 190, 16, "FT411", max: 450));
        // The three instruments and the TO CITY caption form a 2 × 2 block, with columns at x 1106
        // and 1170 and rows at y 80 and 172.
        list.Add(W("instrument", 1106, 80, 58, 58, "PIC411_PV", "PIC-411", "", 0, 100, 2, fp: "pid", equip: "PIC411"));
        list.Add(W("instrument", 1170, 80, 58, 58, "FT411", "FT-411", "", 0, 100, 0, fp: "analog", equip: "FT411"));
        list.Add(W("instrument", 1106, 172, 58, 58, "AIC401_PV", "AIC-401", "", 0, 100, 2, fp: "pid", equip: "AIC401"));
        list.Add(Text(1172, 186, "TO CITY ›", 10, Muted, width: 90));

        // Drill-down from each section to its area screen.
        list.Add(W("navbutton", 20, 314, 262, 30, "", "INTAKE  ›", fs: 11, target: "WTP 1 · Intake"));
        // Each button spans its section. Intake runs 20–282, ending at the raw tank's right edge,
        // then 300–544, 566–846 and 868–1262.
        list.Add(W("navbutton", 300, 314, 244, 30, "", "CLARIFICATION  ›", fs: 11, target: "WTP 2 · Clarification"));
        list.Add(W("navbutton", 566, 314, 280, 30, "", "FILTRATION  ›", fs: 11, target: "WTP 3 · Filtration"));
        list.Add(W("navbutton", 868, 314, 394, 30, "", "DISTRIBUTION  ›", fs: 11, target: "WTP 4 · Distribution"));

        // Three tiles 230 high at x 10, 430 and 860 (widths 410, 420, 410) fill y 360 to 590,
        // leaving 10-unit gutters.
        list.Add(Panel(10, 360, 410, 230, PanelBg));
        list.Add(Text(20, 366, "PRODUCTION", 11, "#9DA1A7"));
        // Only the PLANT FLOW tile carries a faceplate and asset key; the DEMAND and POWER tiles
        // beside it set neither.
        list.Add(W("value", 20, 388, 125, 54, "FIC301_PV", "PLANT FLOW", "m³/h", 0, 100, 0, fp: "pid", equip: "FIC301"));
        list.Add(W("value", 150, 388, 125, 54, "FT411", "DEMAND", "m³/h", 0, 100, 0));
        list.Add(W("value", 280, 388, 130, 54, "PLANT_KW", "POWER", "kW", 0, 100, 0));
        list.Add(W("value", 20, 446, 190, 54, "FQ301", "TREATED TOTAL", "m³", 0, 100, 0));
        list.Add(W("value", 215, 446, 195, 54, "PLANT_KWH", "ENERGY TOTAL", "kWh", 0, 100, 0));
        // A trend 78 high at y 506 ends at 584, inside the tile's bottom edge at 590.
        list.Add(W("trend", 20, 506, 390, 78, "FIC301_PV", "", "", 0, 100, 1, "#9DA1A7"));

        list.Add(Panel(430, 360, 420, 230, PanelBg));
        list.Add(Text(440, 366, "WATER QUALITY", 11, "#9DA1A7"));
        // Each bar has its own scale: raw water 0–80, clarified 0–20 and filtered 0–1 NTU. The
        // limits follow the scale; for example, filtered water warns at 0.3 and alarms at 0.5 on a
        // 0–1 bar.
        list.Add(W("bar", 440, 386, 400, 42, "AT101", "RAW TURBIDITY", "NTU", 0, 80, 1,
            warnHigh: 30, alarmHigh: 40, fp: "analog", equip: "AT101"));
        list.Add(W("bar", 440, 432, 400, 42, "AT201", "CLARIFIED TURBIDITY", "NTU", 0, 20, 2,
            warnHigh: 5, alarmHigh: 8, fp: "analog", equip: "AT201"));
        list.Add(W("bar", 440, 478, 400, 42, "AT301", "FILTERED TURBIDITY", "NTU", 0, 1, 2,
            warnHigh: 0.3, alarmHigh: 0.5, fp: "analog", equip: "AT301"));
        // Chlorine is the only bar with all four thresholds set: a warning at 0.6 low and 1.8
        // high, and an alarm at 0.5 low and 2 high, on a 0–3 scale.
        list.Add(W("bar", 440, 528, 196, 42, "AIC401_PV", "CHLORINE", "mg/L", 0, 3, 2,
            warnLow: 0.6, warnHigh: 1.8, alarmLow: 0.5, alarmHigh: 2, fp: "pid", equip: "AIC401"));
        // The pH bar is the only one that overrides Min, using 5–9 instead of the default 0. It
        // sets low-side limits only.
        list.Add(W("bar", 644, 528, 196, 42, "AT202", "pH", "", 5, 9, 2,
            warnLow: 6.7, alarmLow: 6.5, fp: "analog", equip: "AT202"));

        list.Add(Panel(860, 360, 410, 230, PanelBg));
        list.Add(Text(870, 366, "PLANT CONTROL", 11, "#9DA1A7"));
        list.Add(W("statetext", 870, 388, 190, 54, "PLANT_STATE", "PLANT STATE", "", 0, 100, 1, "", 16,
            states: "STOPPED,RUNNING,BACKWASH,FAULT"));
        // toggle: true is the only write-related option passed here; W fixes WriteValue at 1 and
        // OffValue at 0 for every widget.
        list.Add(W("button", 1070, 392, 190, 46, "PLANT_RUN", "TREATMENT START / STOP", "", 0, 100, 1, "", 12, toggle: true));
        // The pressure gauge uses a 0–8 bar scale with low-side limits of 3.5 (warning) and 3
        // (alarm). It is 136 high, so it ends at 584.
        list.Add(W("gauge", 870, 448, 190, 136, "PIC411_PV", "DIST. PRESSURE", "bar", 0, 8, 2,
            warnLow: 3.5, alarmLow: 3, fp: "pid", equip: "PIC411"));
        list.Add(W("gauge", 1070, 448, 190, 136, "LT401", "RESERVOIR", "%", 0, 100, 0,
            warnLow: 25, alarmLow: 20, fp: "analog", equip: "LT401"));
        return list;
    }

    /// <summary>Equipment table: header row + one row per asset with name, mode and state,
    /// and for motors protection, speed (VFD only), current, run-hours and starts.</summary>
    private static IEnumerable<HmiWidgetDto> EquipmentTable(double x, double y, IEnumerable<Row> rows)
    {
        // Column header, x offset and width.
        (string H, double Xdp, double Wdp)[] cols =
        [
            ("EQUIPMENT", 0, 170), ("MODE", 176, 86), ("STATE", 266, 96), ("PROTECTION", 366, 96),
            ("SPEED", 466, 80), ("CURRENT", 550, 84), ("RUN HOURS", 638, 112), ("STARTS", 754, 76),
        ];
        // Header captions get the column width explicitly, so Text skips its length-based width
        // estimate.
        foreach (var (h, cx, cw) in cols)
            yield return Text(x + cx, y, h, 9, Muted, width: cw);
        // Data rows start 20 below the header row and step by 27 with 24-high cells, leaving 3
        // between rows. On the Intake screen (y 478) the three rows sit at 498, 525 and 552 and
        // end at 576, inside the panel's bottom edge at 590.
        double ry = y + 20;
        foreach (var r in rows)
        {
            // Name cell → opens that asset's faceplate.
            string fp = r.IsValve ? "valve" : "motor";
            yield return W("text", x, ry, 170, 24, "", r.Name, "", 0, 100, 1, "#C9CCD0", 11,
                fp: fp, equip: r.Equip, bg: "#232427", border: "#34363A", radius: 4);
            // Cell tags are the Equip prefix plus a suffix. Row.Motor("P201", …, true) binds
            // P201_AUTO, P201_RUN, P201_FLT, P201_SPD, P201_AMP, P201_HRS and P201_STARTS, while
            // Row.Valve("XV101", …) binds only XV101_AUTO and XV101_OPN.
            yield return W("statetext", x + 176, ry, 86, 24, r.Equip + "_AUTO", "", "", 0, 100, 1, "", 10,
                fp: fp, equip: r.Equip, states: "MANUAL,AUTO");
            yield return W("statetext", x + 266, ry, 96, 24, r.Equip + (r.IsValve ? "_OPN" : "_RUN"), "", "", 0, 100, 1, "", 10,
                fp: fp, equip: r.Equip, states: r.IsValve ? "CLOSED,OPEN" : "STOPPED,RUNNING");
            // Valve rows stop after the STATE column, leaving PROTECTION through STARTS empty. A
            // motor without a VFD leaves only SPEED empty, because each cell uses its column's
            // fixed offset.
            if (!r.IsValve)
            {
                yield return W("statetext", x + 366, ry, 96, 24, r.Equip + "_FLT", "", "", 0, 100, 1, "", 10,
                    fp: fp, equip: r.Equip, states: "HEALTHY,TRIPPED");
                if (r.Vfd)
                    yield return W("value", x + 466, ry, 80, 24, r.Equip + "_SPD", "", "%", 0, 100, 1, "", 13);
                // The numeric cells use font 13. STARTS shows 0 decimals and the other values 1.
                yield return W("value", x + 550, ry, 84, 24, r.Equip + "_AMP", "", "A", 0, 100, 1, "", 13);
                yield return W("value", x + 638, ry, 112, 24, r.Equip + "_HRS", "", "h", 0, 100, 1, "", 13);
                yield return W("value", x + 754, ry, 76, 24, r.Equip + "_STARTS", "", "", 0, 100, 0, "", 13);
            }
            // The step is applied for every row, valve or motor, so rows stay evenly spaced
            // whatever columns they fill.
            ry += 27;
        }
    }

    /// <summary>
    /// The caption takes the top 18 units, and the trend fills the remaining h − 18, so the tile
    /// stays exactly h tall. For example, (890, 336, 370, 116) puts a 98-high trend at y 354 that
    /// ends at 452.
    /// </summary>
    private static IEnumerable<HmiWidgetDto> TrendTile(double x, double y, double w, double h, string tag, string title)
    {
        yield return Text(x, y, title, 10, Muted);
        // Only the tag and colour are named, so the trend keeps the factory range of 0–100, the
        // empty label and 1 decimal.
        yield return W("trend", x, y + 18, w, h - 18, tag, color: "#C9CCD0");
    }

    // ── screen 2: Intake ─────────────────────────────────────────────────────

    private static IEnumerable<HmiWidgetDto> Intake()
    {
        // Screens 2–5 share this frame: a P&ID panel 860 wide at x 10 and a 390-wide panel at x
        // 880, both 538 tall from y 52 to 590.
        var left = new List<HmiWidgetDto> { Panel(10, 52, 860, 538, PanelBg) };

        left.Add(Text(20, 58, "RAW WATER INTAKE · P&ID", 11, "#9DA1A7"));
        left.Add(W("shape", 24, 104, 90, 316, color: Water, radius: 8)); // river body
        left.Add(Text(24, 254, "RIVER", 12, "#9DA1A7", 90));
        left.Add(W("instrument", 34, 116, 70, 70, "AT101", "AT-101", fp: "analog", equip: "AT101"));
        left.Add(W("instrument", 34, 336, 70, 70, "TT101", "TT-101", fp: "analog", equip: "TT101"));
        // Duty/standby pump pair, each with its own suction and discharge line
        left.Add(W("flowpipe", 114, 182, 86, 18, "P101_RUN"));
        // The suction and discharge pipes of each pump are bound to that pump's run tag rather
        // than to a flow measurement.
        left.Add(W("pump", 200, 132, 104, 112, "P101_RUN", "P-101", fp: "motor", equip: "P101"));
        left.Add(W("flowpipe", 304, 182, 76, 18, "P101_RUN"));
        left.Add(W("flowpipe", 114, 322, 86, 18, "P102_RUN"));
        // The second pump repeats the first 140 lower: pipes at y 322 instead of 182 and the pump
        // at 272 instead of 132.
        left.Add(W("pump", 200, 272, 104, 112, "P102_RUN", "P-102", fp: "motor", equip: "P102"));
        left.Add(W("flowpipe", 304, 322, 76, 18, "P102_RUN"));
        // This vertical pipe, 380–398 wide, runs from y 182 to 340 and joins both discharge lines,
        // which sit at y 182 and 322.
        left.Add(W("pipe", 380, 182, 18, 158)); // common header
        left.Add(W("flowpipe", 398, 252, 70, 18, "FT101", max: 450));
        left.Add(W("motorvalve", 468, 214, 92, 94, "XV101_OPN", "XV-101", fp: "valve", equip: "XV101"));
        left.Add(W("flowpipe", 560, 252, 92, 18, "FT101", max: 450));
        left.Add(W("instrument", 574, 168, 66, 66, "FT101", "FT-101", "", 0, 100, 0, fp: "analog", equip: "FT101"));
        // Unlike the Overview's tank, this vessel also sets a high alarm of 96 and shows 1
        // decimal.
        left.Add(W("vessel", 652, 112, 150, 300, "LT101", "RAW WATER TANK", "%", 0, 100, 1,
            warnLow: 25, alarmLow: 15, alarmHigh: 96, fp: "analog", equip: "LT101"));
        // The LT-101 instrument sits at x 802, the tank's right edge (652 + 150).
        left.Add(W("instrument", 802, 150, 60, 60, "LT101", "LT-101", fp: "analog", equip: "LT101"));
        left.Add(W("flowpipe", 720, 414, 142, 18, "FIC301_PV", max: 450)); // line to the clarifier screen
        left.Add(W("navbutton", 712, 438, 150, 28, "", "TO CLARIFICATION  ›", fs: 10,
            target: "WTP 2 · Clarification"));

        // EquipmentTable is a lazy iterator. AddRange enumerates it here, so its cells take Z
        // values after the P&ID widgets above.
        left.AddRange(EquipmentTable(20, 478, new[]
        {
            Row.Motor("P101", "P-101 Intake pump 1"),
            Row.Motor("P102", "P-102 Intake pump 2"),
            Row.Valve("XV101", "XV-101 Isolation valve"),
        }));

        // The right column is built after the left, so all its widgets get higher Z values.
        var right = new List<HmiWidgetDto> { Panel(880, 52, 390, 538, PanelBg) };
        right.Add(Text(890, 58, "RAW WATER", 11, "#9DA1A7"));
        right.Add(W("value", 890, 80, 180, 60, "LT101", "RAW TANK LEVEL", "%", 0, 100, 1,
            warnLow: 25, alarmLow: 15, fp: "analog", equip: "LT101"));
        right.Add(W("value", 1080, 80, 180, 60, "FT101", "INTAKE FLOW", "m³/h", 0, 100, 0));
        // This readout passes warning and alarm limits but no fp or equip, unlike the raw tank
        // level readout above it.
        right.Add(W("value", 890, 146, 180, 60, "AT101", "RAW TURBIDITY", "NTU", 0, 100, 1,
            warnHigh: 30, alarmHigh: 40));
        right.Add(W("value", 1080, 146, 180, 60, "TT101", "TEMPERATURE", "°C", 0, 100, 1));
        // Pump-station level control: start/stop thresholds on LT101
        right.Add(Text(890, 214, "PUMP LEVEL CONTROL", 11, "#9DA1A7"));
        // The setpoints bind LT101_START and LT101_STOP with 0 decimals on the default 0–100
        // range.
        right.Add(W("setpoint", 890, 234, 180, 62, "LT101_START", "DUTY START LEVEL", "%", 0, 100, 0));
        right.Add(W("setpoint", 1080, 234, 180, 62, "LT101_STOP", "STOP LEVEL", "%", 0, 100, 0));
        // A static text widget bound to no tag. Muted and font 10 are passed positionally after
        // the decimals.
        right.Add(W("text", 890, 300, 370, 30, "", "The lag pump starts 20 % below the duty start level; duty alternates on every start.",
            "", 0, 100, 1, Muted, 10));
        // The two tiles fill 336–452 and 460–582, ending 8 above the panel's bottom edge.
        right.AddRange(TrendTile(890, 336, 370, 116, "LT101", "RAW TANK LEVEL · LIVE"));
        right.AddRange(TrendTile(890, 460, 370, 122, "AT101", "RAW TURBIDITY · LIVE"));

        // Both lists are already complete, so Concat only joins them in order: left panel first,
        // right panel second.
        return left.Concat(right);
    }

    // ── screen 3: Clarification ──────────────────────────────────────────────

    private static IEnumerable<HmiWidgetDto> Clarification()
    {
        var left = new List<HmiWidgetDto> { Panel(10, 52, 860, 538, PanelBg) };
        left.Add(Text(20, 58, "COAGULATION & CLARIFICATION · P&ID", 11, "#9DA1A7"));
        // Screens 2–4 put a back link to the previous stage on the left edge and a forward link on
        // the right, each targeting an exact screen name.
        left.Add(W("navbutton", 20, 150, 140, 28, "", "‹  FROM INTAKE", fs: 10,
            target: "WTP 1 · Intake")); // off-page link from the intake screen
        left.Add(W("flowpipe", 20, 186, 160, 18, "FIC301_PV", max: 450)); // feed from intake
        left.Add(Text(46, 268, "COAGULANT (ALUM)", 10, Muted));
        left.Add(W("pump", 60, 290, 100, 104, "P201_RUN", "P-201", fp: "motor", equip: "P201")); // alum dosing pump
        // The dosing line is bound to the pump speed tag P201_SPD, not to a run state.
        left.Add(W("flowpipe", 160, 336, 62, 14, "P201_SPD"));
        left.Add(W("pipe", 222, 254, 14, 96)); // dosing line up to the mixer
        left.Add(W("mixer", 180, 104, 120, 152, "M201_RUN", "M-201 FLASH MIXER", fp: "motor", equip: "M201"));
        left.Add(W("instrument", 304, 216, 62, 62, "AT202", "AT-202", "", 0, 100, 2, fp: "analog", equip: "AT202"));
        left.Add(W("flowpipe", 300, 186, 70, 18, "FIC301_PV", max: 450)); // mixer → clarifier inlet
        left.Add(W("shape", 370, 104, 280, 226, color: "#263038", radius: 12)); // clarifier tank
        left.Add(Text(370, 110, "CLARIFIER", 12, "#9DA1A7", width: 280));
        left.Add(W("instrument", 470, 160, 82, 82, "AT201", "AT-201", "", 0, 100, 2, fp: "analog", equip: "AT201"));
        // Sludge-removal line, routed under the clarifier.
        left.Add(W("pipe", 503, 330, 16, 34));
        // The desludge valve is fed by the short vertical pipe from the clarifier's bottom edge at
        // y 330 (104 + 226).
        left.Add(W("motorvalve", 466, 360, 90, 92, "XV203_OPN", "XV-203 DESLUDGE", fp: "valve", equip: "XV203"));
        left.Add(W("flowpipe", 556, 398, 120, 16, "XV203_OPN"));
        left.Add(Text(680, 396, "TO SLUDGE", 10, Muted));
        left.Add(W("flowpipe", 650, 186, 210, 18, "FIC301_PV", max: 450));
        // stage link to the next area screen (WTP 3 · Filtration)
        left.Add(W("navbutton", 704, 150, 156, 28, "", "TO FILTRATION  ›", fs: 10,
            target: "WTP 3 · Filtration"));

        // Only P201 is flagged as having a VFD, so it alone gets a SPEED cell; M201 leaves that
        // column empty.
        left.AddRange(EquipmentTable(20, 478, new[]
        {
            Row.Motor("P201", "P-201 Coagulant pump", true),
            Row.Motor("M201", "M-201 Flash mixer"),
            Row.Valve("XV203", "XV-203 Desludge valve"),
        }));

        var right = new List<HmiWidgetDto> { Panel(880, 52, 390, 538, PanelBg) };
        right.Add(Text(890, 58, "COAGULATION", 11, "#9DA1A7"));
        // A writable setpoint on P201_DOSE with 1 decimal, paired with the read-only pump speed to
        // its right.
        right.Add(W("setpoint", 890, 80, 180, 62, "P201_DOSE", "COAGULANT DOSE SP", "mg/L", 0, 100, 1));
        right.Add(W("value", 1080, 80, 180, 62, "P201_SPD", "DOSING PUMP SPEED", "%", 0, 100, 1, fp: "motor", equip: "P201"));
        right.Add(W("value", 890, 148, 180, 60, "AT201", "CLARIFIED TURBIDITY", "NTU", 0, 100, 2,
            warnHigh: 5, alarmHigh: 8));
        right.Add(W("value", 1080, 148, 180, 60, "AT202", "COAGULATION pH", "", 0, 100, 2,
            warnLow: 6.7, alarmLow: 6.5));
        right.Add(W("value", 890, 214, 180, 60, "AT101", "RAW TURBIDITY", "NTU", 0, 100, 1,
            warnHigh: 30, alarmHigh: 40));
        right.Add(W("value", 1080, 214, 180, 60, "FIC301_PV", "PLANT FLOW", "m³/h", 0, 100, 0));
        // Static guidance text 40 high, bound to no tag.
        right.Add(W("text", 890, 278, 370, 40, "", "Storm events every 25 min lift raw turbidity: raise the dose to keep clarified water below 5 NTU. An overdose drops the pH.",
            "", 0, 100, 1, Muted, 10));
        // trending: clarified quality and coagulation pH
        right.AddRange(TrendTile(890, 324, 370, 124, "AT201", "CLARIFIED TURBIDITY · LIVE"));
        right.AddRange(TrendTile(890, 456, 370, 126, "AT202", "COAGULATION pH · LIVE"));

        return left.Concat(right);
    }

    // ── screen 4: Filtration ─────────────────────────────────────────────────

    private static IEnumerable<HmiWidgetDto> Filtration()
    {
        var left = new List<HmiWidgetDto> { Panel(10, 52, 860, 538, PanelBg) };
        left.Add(Text(20, 58, "FILTRATION · P&ID", 11, "#9DA1A7"));
        left.Add(W("navbutton", 20, 70, 150, 28, "", "‹  FROM CLARIFIER", fs: 10,
            target: "WTP 2 · Clarification")); // off-page link from the previous stage
        left.Add(W("flowpipe", 20, 104, 560, 18, "FIC301_PV", max: 450)); // clarified feed
        // The drop pipes are 12 wide at x 189 and 429, centred on the filters below: 120 + 150 / 2
        // = 195 and 360 + 75 = 435.
        left.Add(W("pipe", 189, 122, 12, 30));
        left.Add(W("pipe", 429, 122, 12, 30));
        // Two filters, each running its own backwash sequence.
        left.Add(W("vessel", 120, 152, 150, 200, "F301_DP", "F-301", "m", 0, 2.5, 2,
            warnHigh: 1.8, alarmHigh: 2.4, fp: "sequence", equip: "F301",
            states: "FILTERING,DRAIN DOWN,AIR SCOUR,BACKWASH,RINSE"));
        left.Add(W("vessel", 360, 152, 150, 200, "F302_DP", "F-302", "m", 0, 2.5, 2,
            warnHigh: 1.8, alarmHigh: 2.4, fp: "sequence", equip: "F302",
            states: "FILTERING,DRAIN DOWN,AIR SCOUR,BACKWASH,RINSE"));
        left.Add(W("statetext", 120, 356, 150, 44, "F301_STEP", "F-301 SEQUENCE", "", 0, 100, 1, "", 11,
            fp: "sequence", equip: "F301", states: "FILTERING,DRAIN DOWN,AIR SCOUR,BACKWASH,RINSE"));
        left.Add(W("statetext", 360, 356, 150, 44, "F302_STEP", "F-302 SEQUENCE", "", 0, 100, 1, "", 11,
            fp: "sequence", equip: "F302", states: "FILTERING,DRAIN DOWN,AIR SCOUR,BACKWASH,RINSE"));
        // backwash air blower + wash pump
        left.Add(Text(600, 132, "BACKWASH SYSTEM", 10, Muted, 230));
        // Blower and wash pump each drive a pipe bound to their own run tag. The wash pump's pipe
        // drops from 258 to 308 to meet the line at y 296.
        left.Add(W("fan", 600, 154, 100, 104, "B301_RUN", "B-301 AIR", fp: "motor", equip: "B301"));
        left.Add(W("pump", 730, 154, 100, 104, "P301_RUN", "P-301 WASH", fp: "motor", equip: "P301"));
        left.Add(W("flowpipe", 510, 230, 90, 14, "B301_RUN"));
        left.Add(W("pipe", 774, 258, 12, 50));
        left.Add(W("flowpipe", 510, 296, 276, 14, "P301_RUN"));
        // Filtered line with the plant flow control valve FCV-301.
        left.Add(W("flowpipe", 120, 440, 470, 16, "FIC301_PV", max: 450));
        // The pipes overlap the valve body: the left pipe ends at 590, inside the valve's 586–670
        // span, and the right pipe starts at 666.
        left.Add(W("controlvalve", 586, 404, 84, 90, "FIC301_OUT", "FCV-301", fp: "pid", equip: "FIC301"));
        left.Add(W("flowpipe", 666, 440, 194, 16, "FIC301_PV", max: 450));
        left.Add(W("instrument", 690, 370, 60, 60, "FIC301_PV", "FIC-301", "", 0, 100, 0, fp: "pid", equip: "FIC301"));
        left.Add(W("instrument", 770, 370, 60, 60, "AT301", "AT-301", "", 0, 100, 2, fp: "analog", equip: "AT301"));
        left.Add(W("navbutton", 704, 462, 156, 24, "", "TO DISTRIBUTION  ›", fs: 10,
            target: "WTP 4 · Distribution")); // off-page link to the next stage

        // The table starts at y 496, below the distribution link that ends at 486 (462 + 24). Its
        // two rows sit at 516 and 543.
        left.AddRange(EquipmentTable(20, 496, new[]
        {
            Row.Motor("P301", "P-301 Backwash pump"),
            Row.Motor("B301", "B-301 Air blower"),
        }));

        var right = new List<HmiWidgetDto> { Panel(880, 52, 390, 538, PanelBg) };
        // One tile per filter: headloss, flow, backwash count, step time and backwash buttons.
        double by = 58;
        // by starts at 58 and steps by 172, so the filter tiles span 58–214 and 230–386. Each tile
        // binds its tags by suffixing the prefix, for example F301_DP, F301_FLOW, F301_BWCNT,
        // F301_TIME, F301_SEQ and F301_AUTO.
        foreach (var (tag, title) in new[] { ("F301", "FILTER F-301"), ("F302", "FILTER F-302") })
        {
            right.Add(Text(890, by, title, 11, "#9DA1A7"));
            // The headloss bar carries the same sequence faceplate and states list as the filter
            // vessels on the left.
            right.Add(W("bar", 890, by + 20, 370, 42, tag + "_DP", "HEADLOSS", "m", 0, 2.5, 2,
                warnHigh: 1.8, alarmHigh: 2.4,
                fp: "sequence", equip: tag, states: "FILTERING,DRAIN DOWN,AIR SCOUR,BACKWASH,RINSE"));
            right.Add(W("value", 890, by + 66, 120, 50, tag + "_FLOW", "FLOW", "m³/h", 0, 100, 0));
            right.Add(W("value", 1015, by + 66, 120, 50, tag + "_BWCNT", "BACKWASHES", "", 0, 100, 0));
            right.Add(W("value", 1140, by + 66, 120, 50, tag + "_TIME", "STEP TIME", "s", 0, 100, 0));
            // START BACKWASH keeps the default toggle false, while AUTO BACKWASH sets toggle true.
            // Both get WriteValue 1 and OffValue 0 from W.
            right.Add(W("button", 890, by + 122, 180, 34, tag + "_SEQ", "START BACKWASH", "", 0, 100, 1, fs: 12));
            right.Add(W("button", 1080, by + 122, 180, 34, tag + "_AUTO", "AUTO BACKWASH", "", 0, 100, 1, fs: 12, toggle: true));
            by += 172;
        }

        // This section starts at 404, just below the second filter tile, which ends at 386.
        right.Add(Text(890, 404, "PLANT FLOW CONTROL · FIC-301", 11, "#9DA1A7"));
        right.Add(W("value", 890, 424, 120, 50, "FIC301_PV", "PV", "m³/h", 0, 100, 0, fp: "pid", equip: "FIC301"));
        // The setpoint is shown as a read-only value widget here, whereas the Distribution screen
        // uses setpoint widgets.
        right.Add(W("value", 1015, 424, 120, 50, "FIC301_SP", "SP (LIC-401)", "m³/h", 0, 100, 0, fp: "pid", equip: "FIC301"));
        right.Add(W("value", 1140, 424, 120, 50, "FIC301_OUT", "VALVE", "%", 0, 100, 1, fp: "pid", equip: "FIC301"));
        right.Add(W("value", 890, 482, 150, 54, "AT301", "FILTERED", "NTU", 0, 100, 2,
            warnHigh: 0.3, alarmHigh: 0.5, fp: "analog", equip: "AT301"));
        // A bare trend with no caption, 98 high, ending at 580.
        right.Add(W("trend", 1046, 482, 214, 98, "AT301", "", "", 0, 100, 1, "#9DA1A7"));
        right.Add(W("text", 890, 542, 150, 38, "", "Auto backwash at 1.75 m headloss", "", 0, 100, 1, Muted, 10));
        // The right column ends with the static note at 542–580, inside the panel's bottom edge at
        // 590.
        return left.Concat(right);
    }

    // ── screen 5: Distribution ───────────────────────────────────────────────

    private static IEnumerable<HmiWidgetDto> Distribution()
    {
        var left = new List<HmiWidgetDto> { Panel(10, 52, 860, 538, PanelBg) };
        left.Add(Text(20, 58, "DISINFECTION, STORAGE & DISTRIBUTION · P&ID", 11, "#9DA1A7"));
        left.Add(W("navbutton", 20, 110, 160, 28, "", "‹  FROM FILTRATION", fs: 10,
            target: "WTP 3 · Filtration"));
        // Filtered water enters at the left, and the chlorine line joins it through the vertical
        // pipe at x 216 to 228.
        left.Add(W("flowpipe", 20, 150, 220, 18, "FIC301_PV", max: 450));   // filtered water
        left.Add(Text(30, 212, "CHLORINE (NaOCl)", 10, Muted));
        left.Add(W("pump", 50, 234, 100, 104, "P401_RUN", "P-401", fp: "motor", equip: "P401")); // dosing pump
        left.Add(W("flowpipe", 150, 280, 66, 14, "P401_SPD")); // NaOCl line
        left.Add(W("pipe", 216, 168, 12, 126));
        // The reservoir occupies 240–410, and its controller instruments sit just right of it at x
        // 418.
        left.Add(W("vessel", 240, 96, 170, 320, "LT401", "RESERVOIR", "%", 0, 100, 1,
            warnLow: 25, alarmLow: 20, fp: "analog", equip: "LT401"));
        left.Add(W("instrument", 418, 96, 64, 64, "LIC401_PV", "LIC-401", fp: "pid", equip: "LIC401"));
        left.Add(W("instrument", 418, 168, 64, 64, "AIC401_PV", "AIC-401", "", 0, 100, 2, fp: "pid", equip: "AIC401"));
        // Booster station: reservoir → high-lift pumps → distribution main.
        left.Add(W("flowpipe", 410, 330, 80, 18, "FT411", max: 450));
        // The suction header runs from y 244 to 410 and feeds both high-lift pumps through the
        // short pipes at y 244 and 386.
        left.Add(W("pipe", 490, 244, 14, 166));    // suction header
        left.Add(W("flowpipe", 504, 244, 18, 16, "P411_RUN"));
        left.Add(W("pump", 520, 196, 110, 112, "P411_RUN", "P-411", fp: "motor", equip: "P411")); // high-lift pump 1
        left.Add(W("flowpipe", 630, 244, 62, 16, "P411_RUN"));
        left.Add(W("flowpipe", 504, 386, 18, 16, "P412_RUN"));
        left.Add(W("pump", 520, 338, 110, 112, "P412_RUN", "P-412", fp: "motor", equip: "P412")); // high-lift pump 2
        left.Add(W("flowpipe", 630, 386, 62, 16, "P412_RUN"));
        // The discharge header spans y 244 to 402 and gathers both pump outlets into the
        // distribution main at y 312.
        left.Add(W("pipe", 690, 244, 14, 158));    // discharge header
        left.Add(W("flowpipe", 704, 312, 156, 18, "FT411", max: 450)); // distribution main
        left.Add(W("instrument", 712, 232, 64, 64, "PIC411_PV", "PIC-411", "", 0, 100, 2, fp: "pid", equip: "PIC411"));
        left.Add(W("instrument", 790, 232, 64, 64, "FT411", "FT-411", "", 0, 100, 0, fp: "analog", equip: "FT411"));
        left.Add(Text(716, 336, "TO CITY NETWORK  ›", 10, Muted, 140));

        // All three rows are flagged as having a VFD, so every row shows a SPEED cell.
        left.AddRange(EquipmentTable(20, 470, new[]
        {
            Row.Motor("P401", "P-401 Chlorine pump", true),
            Row.Motor("P411", "P-411 High-lift pump 1", true),
            Row.Motor("P412", "P-412 High-lift pump 2", true),
        }));

        var right = new List<HmiWidgetDto> { Panel(880, 52, 390, 538, PanelBg) };
        right.Add(Text(890, 58, "DISTRIBUTION", 11, "#9DA1A7"));
        // Pressure shows on a 0–8 bar gauge with low-side limits of 3.5 and 3.
        right.Add(W("gauge", 890, 78, 180, 130, "PIC411_PV", "PRESSURE", "bar", 0, 8, 2,
            warnLow: 3.5, alarmLow: 3, fp: "pid", equip: "PIC411"));
        // Here LT401 is linked to the level controller (pid, LIC401), while the Overview's
        // reservoir widgets link it as an analog LT401.
        right.Add(W("gauge", 1080, 78, 180, 130, "LT401", "RESERVOIR", "%", 0, 100, 0,
            warnLow: 25, alarmLow: 20, fp: "pid", equip: "LIC401"));
        // Three writable setpoints bound to the pressure, level and chlorine controllers' _SP
        // tags, with 2, 0 and 2 decimals.
        right.Add(W("setpoint", 890, 214, 180, 60, "PIC411_SP", "PRESSURE SP", "bar", 0, 100, 2));
        right.Add(W("setpoint", 1080, 214, 180, 60, "LIC401_SP", "RESERVOIR LEVEL SP", "%", 0, 100, 0));
        right.Add(W("setpoint", 890, 280, 180, 60, "AIC401_SP", "CHLORINE SP", "mg/L", 0, 100, 2));
        right.Add(W("value", 1080, 280, 180, 60, "AIC401_PV", "CHLORINE RESIDUAL", "mg/L", 0, 100, 2,
            warnLow: 0.6, warnHigh: 1.8, alarmLow: 0.5, alarmHigh: 2, fp: "pid", equip: "AIC401"));
        right.Add(W("value", 890, 346, 180, 56, "FT411", "DEMAND", "m³/h", 0, 100, 0));
        // Two read-only totals share the row: demand flow and the distributed total.
        right.Add(W("value", 1080, 346, 180, 56, "FQ411", "DISTRIBUTED TOTAL", "m³", 0, 100, 0));
        // live trace of the distribution pressure
        right.AddRange(TrendTile(890, 410, 370, 172, "PIC411_PV", "DISTRIBUTION PRESSURE · LIVE"));
        return left.Concat(right);
    }

    // ── screen 6: Trends ─────────────────────────────────────────────────────

    private static IEnumerable<HmiWidgetDto> Trends()
    {
        // Each tuple holds the tag, caption, unit, decimals for the readout, and the minutes
        // assigned to the trend's TrendMinutes.
        var tags = new[]
        {
            ("FIC301_PV", "PLANT FLOW", "m³/h", 0, 0),
            ("LT401", "RESERVOIR LEVEL", "%", 1, 0),
            ("PIC411_PV", "DISTRIBUTION PRESSURE", "bar", 2, 0),
            ("AT301", "FILTERED TURBIDITY · 1 h", "NTU", 2, 60),
            ("AIC401_PV", "CHLORINE RESIDUAL · 1 h", "mg/L", 2, 60),
            ("AT101", "RAW TURBIDITY · 1 h", "NTU", 1, 60),
        };
        var list = new List<HmiWidgetDto>();
        for (int i = 0; i < tags.Length; i++)
        {
            var (tag, title, unit, dec, min) = tags[i];
            // This lays out a 3 × 2 grid: the column is i % 3 at a 423 step, and the row is i / 3
            // at a 272 step. For example, i = 4 gives column 1 and row 1, so the panel sits at
            // (433, 324) and ends at 588.
            double x = 10 + (i % 3) * 423, y = 52 + (i / 3) * 272;
            // Panel is called without a fill, so it uses the default PanelBg.
            list.Add(Panel(x, y, 414, 264));
            list.Add(Text(x + 10, y + 8, title, 11, "#9DA1A7"));
            // The readout sits in the panel's top-right corner, 264 in from its left edge, with an
            // empty label and a large font of 20.
            list.Add(W("value", x + 264, y + 2, 140, 44, tag, "", unit, 0, 100, dec, "", 20));
            // W has no TrendMinutes parameter, so the value is set on the returned DTO afterwards.
            // The first three panels get 0 and the last three get 60.
            var trend = W("trend", x + 8, y + 50, 398, 206, tag, color: "#C9CCD0");
            trend.TrendMinutes = min;
            list.Add(trend);
        }
        return list;
    }

    // ── primitives ───────────────────────────────────────────────────────────

    private static HmiWidgetDto Panel(double x, double y, double w, double h, string bg = PanelBg)
        => W("text", x, y, w, h, bg: bg, border: PanelBorder, radius: 6);

    /// <summary>
    /// When no width is given, it is estimated from the text length: ceil(characters × font size ×
    /// 0.7 + 18). For example, "RIVER" at size 10 gives 5 × 10 × 0.7 + 18 = 53. The height is
    /// always the font size + 8, so 18 for size 10.
    /// </summary>
    private static HmiWidgetDto Text(double x, double y, string text, int fs, string color, double? width = null)
        => W("text", x, y, width ?? Math.Ceiling(text.Length * fs * 0.7 + 18), fs + 8, label: text, color: color, fs: fs);

    /// <summary>
    /// Every parameter maps to exactly one DTO field. Min 0, max 100, 1 decimal and OnThreshold 0.5
    /// are the defaults, and the four thresholds stay null unless passed. Id is the first 8 hex
    /// characters of a new GUID, so ids differ on every build, while WriteValue 1 and OffValue 0
    /// are the same for all widgets.
    /// </summary>
    private static HmiWidgetDto W(string type, double x, double y, double w, double h,
        string tag = "", string label = "", string unit = "", double min = 0, double max = 100, int dec = 1,
        string color = "", int fs = 0, double on = 0.5, double? warnLow = null, double? warnHigh = null,
        double? alarmLow = null, double? alarmHigh = null, string fp = "", string equip = "", string target = "",
        string states = "", string bg = "", string border = "", bool toggle = false, int radius = 0)
    {
        // _z is globally monotonic, so widgets created later always paint above
        // widgets created earlier.
        return new HmiWidgetDto
        {
            Id = Guid.NewGuid().ToString("N")[..8], Type = type, X = x, Y = y, W = w, H = h,
            Z = ++_z, Tag = tag, Label = label, Unit = unit, Min = min, Max = max, Decimals = dec,
            Color = color, BgColor = bg, BorderColor = border, FontSize = fs, OnThreshold = on,
            CornerRadius = radius, WarnLow = warnLow, WarnHigh = warnHigh, AlarmLow = alarmLow, AlarmHigh = alarmHigh,
            WriteValue = 1, OffValue = 0, Toggle = toggle,
            Faceplate = fp, Equip = equip, Target = target, States = states
        };
    }
}
