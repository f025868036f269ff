/*
 * Builds a ready-made demo setup for one simulated station, with no I/O of its own: simulated
 * signals, a Modbus device config on localhost, alarm rules and two HMI screens. The pieces are
 * linked only by matching tag strings: each signal Name reappears as a register TagName and as
 * widget Tag values, and several of those as alarm Tag values. Each public method returns a
 * freshly built list or object. The one shared state is the static `_z` counter, which widget
 * creation bumps. Because nothing in this class resets it, Z values keep rising across screens and
 * across repeated calls.
 */
using ModbusDatalogger.Server.Models.DTOs;

namespace ModbusDatalogger.Server.Demos;

/// <summary>
/// "CIP & water filling plant" demo — a single fictional station (CIP skid +
/// filler) on ONE simulated Modbus device: 15 holding-register signals at
/// addresses 0..22 with deliberately mixed data types (Int16/Float32/Boolean)
/// to exercise the datalogger's byte decoding. The PID screen is a P&ID-style
/// overview; the trend screen binds its trend widgets to the same signal tags
/// as the device registers, so the datalogger charts and the HMI trends
/// display the very same live simulated values.
/// </summary>
public static class CipWaterPlantDemo
{
    /// <summary>
    /// DeviceName is copied into DeviceConfig, and the two screen names become the Name of the
    /// screens built by PidScreen and TrendsScreen.
    /// </summary>
    public const string DeviceName = "CIP Station (demo)";
    public const string ScreenPid = "CIP Station";
    public const string ScreenTrends = "CIP Trends";

    /// <summary>
    /// Z-order counter advanced by W on every widget it creates; nothing here resets it, so its
    /// value depends on how many widgets have been built so far in the process.
    /// </summary>
    static int _z;

    /// <summary>
    /// Addresses follow register width. Each Float32 takes two 16-bit registers, so floats step by
    /// 2 (2, 4, ... 14), while Int16 and Boolean take one (0, 1, 16..19). SupplyPressure starts at
    /// 20, right after the single-register DrainValve at 19. Moving or retyping a signal means
    /// shifting the following addresses and the matching entry in DeviceConfig. DrainValve uses the
    /// same Square period as SupplyValve but with Min and Max swapped.
    /// </summary>
    public static List<SimSignalDto> Signals() => new()
    {
        new() { Name = "CIP_Step",       Address = 0,  DataType = "Int16",   Generator = "Ramp",       Min = 1, Max = 6.4, PeriodSec = 420, Unit = "step" },
        new() { Name = "StepTime_s",     Address = 1,  DataType = "Int16",   Generator = "Ramp",       Min = 60, Max = 0, PeriodSec = 60, Unit = "s" },
        new() { Name = "SupplyTemp",     Address = 2,  DataType = "Float32", Generator = "Sine",       Min = 60, Max = 80, PeriodSec = 150, Unit = "degC" },
        new() { Name = "ReturnTemp",     Address = 4,  DataType = "Float32", Generator = "Sine",       Min = 55, Max = 75, PeriodSec = 150, Unit = "degC" },
        new() { Name = "SupplyFlow",     Address = 6,  DataType = "Float32", Generator = "RandomWalk", Min = 16, Max = 24, PeriodSec = 30, Unit = "m3/h" },
        new() { Name = "Conductivity",   Address = 8,  DataType = "Float32", Generator = "Sine",       Min = 0.5, Max = 45, PeriodSec = 420, Unit = "mS/cm" },
        new() { Name = "CausticLevel",   Address = 10, DataType = "Float32", Generator = "Sine",       Min = 55, Max = 75, PeriodSec = 300, Unit = "%" },
        new() { Name = "HotWaterLevel",  Address = 12, DataType = "Float32", Generator = "RandomWalk", Min = 40, Max = 90, PeriodSec = 30, Unit = "%" },
        new() { Name = "RecoveredLevel", Address = 14, DataType = "Float32", Generator = "RandomWalk", Min = 30, Max = 80, PeriodSec = 30, Unit = "%" },
        new() { Name = "SupplyPump",     Address = 16, DataType = "Boolean", Generator = "Constant",   Min = 1, Max = 1, PeriodSec = 60 },
        new() { Name = "ReturnPump",     Address = 17, DataType = "Boolean", Generator = "Square",     Min = 0, Max = 1, PeriodSec = 360 },
        new() { Name = "SupplyValve",    Address = 18, DataType = "Boolean", Generator = "Square",     Min = 0, Max = 1, PeriodSec = 420 },
        new() { Name = "DrainValve",     Address = 19, DataType = "Boolean", Generator = "Square",     Min = 1, Max = 0, PeriodSec = 420 },
        new() { Name = "SupplyPressure", Address = 20, DataType = "Float32", Generator = "Sine",       Min = 2.2, Max = 3.0, PeriodSec = 90, Unit = "bar" },
        new() { Name = "FillerLevel",    Address = 22, DataType = "Float32", Generator = "RandomWalk", Min = 20, Max = 70, PeriodSec = 30, Unit = "%" },
    };

    public static DeviceConfigDto DeviceConfig(int port) => new()
    {
        DeviceName = DeviceName,
        IpAddress = "127.0.0.1",
        Port = port,
        UnitIdentifier = 0,
        PollingFrequencyValue = 1,
        PollingUnit = "sec",
        Endianness = "BigEndian",
        IsActive = true,
        Registers = new()
        {
            // addr, count, type, tag, unit, decimals, order, color, tileSize
            R(0,  1, "Int16",   "CIP_Step",       "",     decimals: 0, order: 0,  color: "#009999", tile: "small"),
            R(1,  1, "Int16",   "StepTime_s",     "s",    decimals: 0, order: 1,  color: "",        tile: "small"),
            R(2,  2, "Float32", "SupplyTemp",     "°C",   decimals: 1, order: 2,  color: "#f59e0b", tile: "medium"),
            R(4,  2, "Float32", "ReturnTemp",     "°C",   decimals: 1, order: 3,  color: "#f59e0b", tile: "medium"),
            R(6,  2, "Float32", "SupplyFlow",     "m³/h", decimals: 1, order: 4,  color: "#009999", tile: "medium"),
            R(8,  2, "Float32", "Conductivity",   "mS/cm",decimals: 1, order: 5,  color: "#8b5cf6", tile: "medium"),
            R(10, 2, "Float32", "CausticLevel",   "%",    decimals: 0, order: 6,  color: "#f59e0b", tile: "small"),
            R(12, 2, "Float32", "HotWaterLevel",  "%",    decimals: 0, order: 7,  color: "",        tile: "small"),
            R(14, 2, "Float32", "RecoveredLevel", "%",    decimals: 0, order: 8,  color: "#3b82f6", tile: "small"),
            R(16, 1, "Boolean", "SupplyPump",     "",     decimals: 0, order: 9,  color: "#10b981", tile: "small"),
            R(17, 1, "Boolean", "ReturnPump",     "",     decimals: 0, order: 10, color: "#10b981", tile: "small"),
            R(18, 1, "Boolean", "SupplyValve",    "",     decimals: 0, order: 11, color: "",        tile: "small"),
            R(19, 1, "Boolean", "DrainValve",     "",     decimals: 0, order: 12, color: "",        tile: "small"),
            R(20, 2, "Float32", "SupplyPressure", "bar",  decimals: 2, order: 13, color: "",        tile: "small"),
            R(22, 2, "Float32", "FillerLevel",    "%",    decimals: 0, order: 14, color: "#66d1d1", tile: "small"),
        }
    };

    /// <summary>
    /// Every register built here is a HoldingRegister with ScaleFactor 1 and Offset 0. Only
    /// address, count, data type, tag, unit, decimals, display order, color and tile size vary per
    /// row.
    /// </summary>
    static RegisterDefinitionDto R(int addr, int count, string dt, string tag, string unit,
        int decimals, int order, string color, string tile) => new()
    {
        RegisterAddress = addr, RegisterCount = count, RegisterType = "HoldingRegister", DataType = dt,
        TagName = tag, Unit = unit, ScaleFactor = 1, Offset = 0, Decimals = decimals,
        DisplayOrder = order, Color = color, TileSize = tile
    };

    /// <summary>
    /// Alarm limits are plain numbers, separate from the gauge thresholds on the P&amp;ID screen.
    /// The SupplyTemp limit of 62 and the Conductivity limit of 40 are repeated there as alarmLow
    /// and alarmHigh, so change both places together. The caustic rule sets no on/off delays, so
    /// those fields keep the AlarmRuleDto defaults. The NoData message hard-codes "30 s" rather
    /// than using a placeholder, so it must be edited by hand if NoDataSeconds changes.
    /// </summary>
    public static List<AlarmRuleDto> AlarmRules() => new()
    {
        new() { Name = "CIP Supply Temp Low", Tag = "SupplyTemp", ConditionType = "Low",
                Limit = 62, Deadband = 1.5, OnDelaySec = 5, OffDelaySec = 5, Priority = "High",
                MessageTemplate = "CIP supply {value} °C below wash minimum {limit} °C" },
        new() { Name = "Rinse Conductivity High", Tag = "Conductivity", ConditionType = "High",
                Limit = 40, Deadband = 2, OnDelaySec = 5, OffDelaySec = 5, Priority = "Medium",
                MessageTemplate = "Return conductivity {value} mS/cm above rinse limit {limit}" },
        new() { Name = "Caustic Tank Level Low", Tag = "CausticLevel", ConditionType = "Low",
                Limit = 25, Deadband = 2, Priority = "Critical",
                MessageTemplate = "Caustic tank at {value}%: refill required" },
        new() { Name = "CIP Comms Loss", Tag = "SupplyTemp", ConditionType = "NoData",
                NoDataSeconds = 30, Priority = "High",
                MessageTemplate = "No data from CIP station for 30 s" },
    };

    /// <summary>
    /// Order matters for Z: PidScreen runs first, so its widgets get the lower Z values. On the
    /// first call in a process, its 33 widgets get Z 1..33, and the Trends screen's 13 widgets get
    /// 34..46.
    /// </summary>
    public static List<HmiScreenDto> Screens() => new() { PidScreen(), TrendsScreen() };

    /// <summary>P&ID-style overview: tanks, supply line with pump, heat exchanger and motor valve, return line with drain valve and return pump, instruments, gauges, bars and a supply temperature trend.</summary>
    static HmiScreenDto PidScreen()
    {
        // Widgets are placed by absolute pixel coordinates on a 1280x640 canvas. Supply-line
        // pieces are lined up end to end with small gaps. For example, the first pipe spans x
        // 468..540 and the pump starts at 545, and the 963-wide-92 pipe ends at 1055 just before
        // the filler at 1060. All flowpipes, including the return line at y 322 (x 468..1060), are
        // bound to SupplyFlow. Gauges pass min, max, decimals, color, font size and on-threshold
        // positionally, in W's parameter order.
        var s = new HmiScreenDto
        {
            Name = ScreenPid, Width = 1280, Height = 640, Background = "#0b1220", GridSize = 10, IsHome = true,
            Widgets = new()
            {
                // ---- Header band: title ----
                W("text", 16, 10, 530, 38, "", "CIP STATION · WATER FILLING PLANT", color: "#e2e8f0", fs: 18),

                // ---- Live alarm band ----
                W("alarmbanner", 560, 10, 290, 40, ""),

                // ---- CIP state / clock ----
                W("value", 862, 6, 120, 52, "CIP_Step", "CIP STEP", dec: 0, color: "#009999"),
                W("value", 990, 6, 130, 52, "StepTime_s", "STEP TIME", "s", dec: 0),
                W("clock", 1130, 6, 140, 52, ""),
                // ---- Program reference strip ----
                W("text", 16, 52, 860, 20, "", "1 PRE-RINSE · 2 CAUSTIC WASH · 3 INT. RINSE · 4 ACID WASH · 5 FINAL RINSE · 6 DRAIN", color: "#64748b", fs: 11),

                // ---- TANK ROW ----
                W("vessel", 30, 82, 130, 170, "CausticLevel", "CAUSTIC 2%", "%", dec: 0, color: "#f59e0b"),
                W("vessel", 180, 82, 130, 170, "HotWaterLevel", "HOT WATER", "%", dec: 0, color: "#f97316"),
                W("vessel", 330, 82, 130, 170, "RecoveredLevel", "RECOVERED", "%", dec: 0, color: "#3b82f6"),

                // ---- Supply line: pump, heat exchanger, motor valve ----
                W("flowpipe", 468, 146, 72, 20, "SupplyFlow"),
                W("pump", 545, 108, 85, 90, "SupplyPump", "P-201 SUPPLY"),

                W("flowpipe", 633, 146, 40, 20, "SupplyFlow"),

                W("heatexchanger", 676, 112, 150, 86, "SupplyTemp", "HX-201 STEAM"),

                W("flowpipe", 829, 146, 38, 20, "SupplyFlow"),
                W("motorvalve", 870, 108, 90, 90, "SupplyValve", "MOV-201"),
                W("flowpipe", 963, 146, 92, 20, "SupplyFlow"),

                // ---- FILLER ----
                W("vessel", 1060, 68, 110, 190, "FillerLevel", "FILLER BOWL", "%", dec: 0, color: "#66d1d1"),

                // ---- Supply line instruments ----
                W("instrument", 545, 212, 74, 74, "SupplyFlow", "FT-201"),
                W("instrument", 680, 212, 74, 74, "SupplyTemp", "TT-201"),
                W("instrument", 870, 212, 74, 74, "SupplyPressure", "PT-201", dec: 2),

                // ---- Return line ----
                W("flowpipe", 468, 322, 592, 18, "SupplyFlow"),
                W("text", 470, 344, 120, 18, "", "CIP RETURN", color: "#64748b", fs: 10),

                // ---- Drain valve, return pump and return instruments ----
                W("gatevalve", 545, 352, 90, 85, "DrainValve", "V-209 DRAIN"),
                W("pump", 700, 352, 85, 85, "ReturnPump", "P-202 RETURN"),
                W("instrument", 810, 354, 74, 74, "Conductivity", "CT-201"),
                W("instrument", 900, 354, 74, 74, "ReturnTemp", "TT-202"),

                // ---- Gauges and bars ----
                W("gauge", 30, 462, 175, 130, "SupplyTemp", "SUPPLY TEMP", "°C", 0, 100, 1, "", 0, 0.5,
                   warnLow: 65, alarmLow: 62),
                W("gauge", 215, 462, 175, 130, "Conductivity", "CONDUCTIVITY", "mS/cm", 0, 50, 1, "", 0, 0.5,
                   warnHigh: 35, alarmHigh: 40),
                W("gauge", 400, 462, 175, 130, "ReturnTemp", "RETURN TEMP", "°C", 0, 100, 1, "", 0, 0.5,
                   warnLow: 60),
                W("bar", 600, 470, 280, 46, "SupplyFlow", "SUPPLY FLOW", "m³/h", 0, 30),
                W("bar", 600, 522, 280, 46, "SupplyPressure", "PRESSURE", "bar", 0, 4, 2),

                // ---- Supply temperature trend ----
                W("text", 905, 450, 220, 16, "", "SUPPLY TEMP TREND", color: "#64748b", fs: 10),

                W("trend", 905, 470, 355, 125, "SupplyTemp", "", "", 0, 100, 1, "#f59e0b", 0, 0.5),
            }
        };
        // W creates a new GUID-based Id for every widget, so each call returns a screen whose
        // widget Ids differ from any earlier call.
        return s;
    }

    /// <summary>Trends view with the tank level bars.</summary>
    static HmiScreenDto TrendsScreen()
    {
        // This is the non-home screen, with the same size and background as the P&ID screen. Its
        // trend widgets pass only tag and color, so they take W's defaults of min 0, max 100 and 1
        // decimal. Each trend is stacked 18 px below its text caption, for example caption at y
        // 122 and trend at y 140.
        var s = new HmiScreenDto
        {
            Name = ScreenTrends, Width = 1280, Height = 640, Background = "#0b1220", GridSize = 10, IsHome = false,
            Widgets = new()
            {
                W("text", 16, 10, 520, 38, "", "CIP TRENDS & TANK STATUS", color: "#e2e8f0", fs: 18),
                W("clock", 1130, 6, 140, 52, ""),

                // Tank fill-level bars (caustic, hot water, recovered water)
                W("bar", 20, 62, 400, 46, "CausticLevel", "CAUSTIC TANK", "%", dec: 0, color: "#f59e0b"),
                W("bar", 440, 62, 400, 46, "HotWaterLevel", "HOT WATER TANK", "%", dec: 0, color: "#f97316"),
                W("bar", 860, 62, 400, 46, "RecoveredLevel", "RECOVERED WATER", "%", dec: 0, color: "#3b82f6"),

                // Supply temperature, conductivity, supply flow and return temperature trends
                W("text", 20, 122, 250, 16, "", "SUPPLY TEMP °C", color: "#94a3b8", fs: 11),
                W("trend", 20, 140, 610, 210, "SupplyTemp", color: "#f59e0b"),
                W("text", 650, 122, 250, 16, "", "CONDUCTIVITY mS/cm", color: "#94a3b8", fs: 11),
                W("trend", 650, 140, 610, 210, "Conductivity", color: "#8b5cf6"),

                W("text", 20, 362, 250, 16, "", "SUPPLY FLOW m³/h", color: "#94a3b8", fs: 11),
                W("trend", 20, 380, 610, 210, "SupplyFlow", color: "#009999"),
                W("text", 650, 362, 250, 16, "", "RETURN TEMP °C", color: "#94a3b8", fs: 11),
                W("trend", 650, 380, 610, 210, "ReturnTemp", color: "#ef4444"),
            }
        };
        // The Z values on this screen continue from wherever `_z` stood after the P&ID screen.
        return s;
    }

    /// <summary>
    /// Id is the first 8 characters of the GUID's "N" form, which is 32 hex digits without hyphens.
    /// Z uses pre-increment, so the first widget ever built gets 1. Defaults cover most widgets:
    /// range 0..100, 1 decimal, no color or font size, and OnThreshold 0.5. The warn and alarm
    /// limits stay null unless named arguments supply them, as the gauges do.
    /// </summary>
    static HmiWidgetDto W(string type, double x, double y, double w, double h, string tag,
        string label = "", string unit = "", double min = 0, double max = 100, int dec = 1,
        string color = "", int fs = 0, double on = 0.5,
        double? warnLow = null, double? warnHigh = null, double? alarmLow = null, double? alarmHigh = null)
        => new()
        {
            Id = Guid.NewGuid().ToString("N")[..8], Type = type, X = x, Y = y, W = w, H = h,
            Z = ++_z, Tag = tag, Label = label, Unit = unit, Min = min, Max = max, Decimals = dec,
            Color = color, FontSize = fs, OnThreshold = on, WarnLow = warnLow, WarnHigh = warnHigh,
            AlarmLow = alarmLow, AlarmHigh = alarmHigh
        };
}
