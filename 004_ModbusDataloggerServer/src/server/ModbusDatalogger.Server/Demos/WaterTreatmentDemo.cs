/*
 * Builds one fixed tag list for a simulated water treatment plant, gives each tag a Modbus
 * holding-register address, and derives everything else from that list: the simulator's signals,
 * the non-zero start values, tag DTOs for the device and alarm rules. Tags() builds the list on
 * first call and caches it, and every other tag-based method reads through it, so they all see the
 * same names, types and addresses. The private Motor, Valve, Filter and Loop helpers expand one
 * equipment tag into a family of suffixed tags. Addresses are handed out only after the whole list
 * is assembled and the dashboard flags are patched, so the order of entries decides every address.
 */
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Models.DTOs;

namespace ModbusDatalogger.Server.Demos;

/// <summary>
/// The water treatment plant demo, the closed-loop scenario sandbox: intake &rarr;
/// coagulation &rarr; flocculation &rarr; sedimentation &rarr; filtration &rarr;
/// backwash &rarr; chlorination &rarr; service reservoir &rarr; distribution, served
/// by the built-in simulator as a virtual Modbus TCP PLC.
///
/// One source of truth for the tag map: <see cref="Tags"/> expands into the signals
/// the simulator boots with AND the device/tag DTOs, so the two cannot drift apart.
///
/// Addresses are assigned in list order: a boolean or 16-bit value takes one word,
/// a Float32 two, a Float64 four.
/// </summary>
public static class WaterTreatmentDemo
{
    public const string DeviceName = "WTP PLC (demo)";

    // Graphics screen names:
    public const string ScreenOverview = "WTP Overview";
    public const string ScreenIntake = "WTP 1 · Intake";
    public const string ScreenClarify = "WTP 2 · Clarification";
    public const string ScreenFilter = "WTP 3 · Filtration";
    public const string ScreenDistrib = "WTP 4 · Distribution";
    public const string ScreenTrends = "WTP 5 · Trends";

    /// <summary>
    /// Comma-separated labels whose positions 0 to 3 match the PLANT_STATE values given in that
    /// tag's description.
    /// </summary>
    public const string PlantStates = "STOPPED,RUNNING,BACKWASH,FAULT";
    /// <summary>
    /// Positions 0 to 4 line up with the filter _STEP values, from 0 filtering to 4 rinse.
    /// </summary>
    public const string FilterStates = "FILTERING,DRAIN DOWN,AIR SCOUR,BACKWASH,RINSE";

    /// <summary>
    /// These group names are stored in DemoTag.Group and are the keys TagDtos looks up in groupIds,
    /// so renaming one here changes the lookup key too.
    /// </summary>
    public const string GPlant = "Plant";
    public const string GIntake = "1 Intake";
    public const string GClarify = "2 Clarification";
    public const string GFilter = "3 Filtration";
    public const string GDistrib = "4 Distribution";

    /// <summary>
    /// One register-mapped signal; the positional defaults let most tags be written as short
    /// constructor calls, and the Log letter is turned into a logging mode only in TagDtos.
    /// </summary>
    public sealed record DemoTag(
        string Name, string Type, string Unit, string Description, string Group,
        int Decimals = 1, bool Writable = false, double? WriteMin = null, double? WriteMax = null,
        double Init = 0, double? EngLow = null, double? EngHigh = null,
        char Log = 'a',  // 'a' on change 10 s, 'c' on change 60 s, 'd' on change + timed (300 s max), 'n' none
        bool Dashboard = false)
    {
        /// <summary>
        /// Settable outside the constructor because the address is known only once every preceding
        /// tag's width has been added up in Tags().
        /// </summary>
        public int Address { get; set; }
        /// <summary>
        /// Register count: Float32 takes 2 words, Float64 takes 4, and Boolean, Int16, UInt16 and
        /// any other type name fall through to 1.
        /// </summary>
        public int Width => Type switch { "Float32" => 2, "Float64" => 4, _ => 1 };
    }

    /// <summary>
    /// Cache of the built list; null until the first Tags() call.
    /// </summary>
    private static List<DemoTag>? _tags;

    public static IReadOnlyList<DemoTag> Tags()
    {
        // Returning the cached list keeps addresses stable between Signals, InitialValues and
        // TagDtos, since all of them enumerate the same record instances.
        if (_tags is not null) return _tags;
        var t = new List<DemoTag>();

        // Plant level
        t.Add(new("PLANT_RUN", "Boolean", "", "Treatment plant run command", GPlant, 0, true, 0, 1, 1, null, null, 'd'));
        // Holds an index into PlantStates rather than a text state.
        t.Add(new("PLANT_STATE", "Int16", "", "Plant state (0 stopped, 1 running, 2 backwash, 3 fault)", GPlant, 0, false, null, null, 0, null, null, 'd'));
        t.Add(new("PLANT_KW", "Float32", "kW", "Plant power demand", GPlant, 1, false, null, null, 0, 0, 300, 'a', true));
        // The totaliser is a Float64 with a non-zero start value, so it takes four words and is
        // seeded by InitialValues.
        t.Add(new("PLANT_KWH", "Float64", "kWh", "Plant energy (totaliser)", GPlant, 0, false, null, null, 1284560, null, null, 'c'));

        // Intake & static mixing
        t.Add(new("LT101", "Float32", "%", "Raw water tank level", GIntake, 1, false, null, null, 62, 0, 100, 'a', true));
        // The writable bounds 10 to 80 become WriteMin and WriteMax on the tag DTO; no log letter
        // is given, so the default 'a' applies.
        t.Add(new("LT101_START", "Float32", "%", "Duty intake pump start level", GIntake, 0, true, 10, 80, 50, 0, 100));
        t.Add(new("LT101_STOP", "Float32", "%", "Intake pumps stop level", GIntake, 0, true, 50, 98, 85, 0, 100));
        t.Add(new("FT101", "Float32", "m³/h", "Raw water intake flow", GIntake, 1, false, null, null, 0, 0, 500, 'a'));
        t.Add(new("AT101", "Float32", "NTU", "Raw water turbidity", GIntake, 1, false, null, null, 12, 0, 100, 'a', true));
        t.Add(new("TT101", "Float32", "°C", "Raw water temperature", GIntake, 1, false, null, null, 14.5, 0, 40));
        // A non-VFD motor expands to eight tags; a VFD motor adds a ninth, _SPD.
        t.AddRange(Motor("P101", "Intake pump 1", GIntake, vfd: false, ratedA: 68, hours: 12840.5, starts: 1204));
        t.AddRange(Motor("P102", "Intake pump 2", GIntake, vfd: false, ratedA: 68, hours: 11977.2, starts: 1187));
        t.AddRange(Valve("XV101", "Intake isolation valve", GIntake));

        // Coagulation, flocculation, clarification
        t.AddRange(Motor("P201", "Coagulant dosing pump", GClarify, vfd: true, ratedA: 1.8, hours: 8450.2, starts: 312));
        t.Add(new("P201_DOSE", "Float32", "mg/L", "Coagulant dose setpoint", GClarify, 1, true, 0, 120, 25, 0, 120));
        t.AddRange(Motor("M201", "Flash mixer", GClarify, vfd: false, ratedA: 8.2, hours: 20110.7, starts: 145));
        t.AddRange(Valve("XV203", "Clarifier desludge valve", GClarify));
        t.Add(new("AT201", "Float32", "NTU", "Clarified water turbidity", GClarify, 2, false, null, null, 1.2, 0, 50));
        t.Add(new("AT202", "Float32", "pH", "Coagulated water pH", GClarify, 2, false, null, null, 7.35, 4, 10, 'a', true));

        // Filtration & backwash
        t.AddRange(Filter("F301", "Filter 1", bwCount: 1812));
        t.AddRange(Filter("F302", "Filter 2", bwCount: 1797));
        t.AddRange(Motor("P301", "Backwash pump", GFilter, vfd: false, ratedA: 55, hours: 1245.3, starts: 3609));
        t.AddRange(Motor("B301", "Air scour blower", GFilter, vfd: false, ratedA: 34, hours: 980.6, starts: 3609));
        // After the named spWritable the remaining arguments stay positional: setpoint 300, gain
        // 0.12, integral time 6 s, output in % over 0 to 100 starting at 70. With no spMin or
        // spMax, the setpoint write limits fall back to the 0 to 450 process range.
        t.AddRange(Loop("FIC301", "Plant flow", "m³/h", 0, 450, GFilter, spWritable: false, 300, 0.12, 6, "%", 0, 100, 70));
        t.Add(new("AT301", "Float32", "NTU", "Filtered water turbidity", GFilter, 2, false, null, null, 0.12, 0, 2, 'a', true));
        t.Add(new("FQ301", "Float64", "m³", "Treated water volume (totaliser)", GFilter, 0, false, null, null, 4512880, null, null, 'c'));

        // Chlorination, storage, distribution
        t.Add(new("LT401", "Float32", "%", "Treated water reservoir level", GDistrib, 1, false, null, null, 58, 0, 100, 'a', true));
        // Here the output is a flow in m³/h over 0 to 400 starting at 300, and the writable
        // setpoint is clamped to 20 to 90 % instead of the full 0 to 100 range.
        t.AddRange(Loop("LIC401", "Reservoir level", "%", 0, 100, GDistrib, spWritable: true, 60, 6, 600, "m³/h", 0, 400, 300, 20, 90));
        t.AddRange(Motor("P401", "Chlorine dosing pump", GDistrib, vfd: true, ratedA: 1, hours: 7800.4, starts: 298));
        // dec: 2 applies to the PV and SP tags only; Loop always gives OUT one decimal.
        t.AddRange(Loop("AIC401", "Chlorine residual", "mg/L", 0, 5, GDistrib, spWritable: true, 1, 8, 30, "%", 0, 100, 45, 0.2, 3, dec: 2));
        t.AddRange(Motor("P411", "High-lift pump 1", GDistrib, vfd: true, ratedA: 135, hours: 15320.9, starts: 842));
        t.AddRange(Motor("P412", "High-lift pump 2", GDistrib, vfd: true, ratedA: 135, hours: 9870.1, starts: 611));
        t.AddRange(Loop("PIC411", "Distribution pressure", "bar", 0, 8, GDistrib, spWritable: true, 4, 3, 5, "%", 0, 100, 84, 2, 6, dec: 2));
        t.Add(new("FT411", "Float32", "m³/h", "Distribution flow (demand)", GDistrib, 1, false, null, null, 0, 0, 500, 'a', true));
        t.Add(new("FQ411", "Float64", "m³", "Distributed water volume (totaliser)", GDistrib, 0, false, null, null, 4498120, null, null, 'c'));

        // Loop process values shown on the dashboard
        foreach (var name in new[] { "FIC301_PV", "AIC401_PV", "PIC411_PV" })
        {
            // These names must match PV tags produced by Loop; if one is missing, FindIndex
            // returns -1 and the indexer throws.
            var i = t.FindIndex(x => x.Name == name);
            // The record is replaced by a modified copy because its positional properties are
            // init-only.
            t[i] = t[i] with { Dashboard = true };
        }

        // Addresses run contiguously from 0 in list order. PLANT_RUN gets 0, PLANT_STATE 1,
        // PLANT_KW 2 to 3, PLANT_KWH 4 to 7 and LT101 8, so inserting or reordering a tag shifts
        // every later address.
        int addr = 0;
        foreach (var x in t) { x.Address = addr; addr += x.Width; }
        // Stores and returns the list in one step, so later calls skip the build.
        return _tags = t;
    }

    /// <summary>A pump/blower block: status, commands, current, run hours and starts; speed only for VFD drives.</summary>
    private static IEnumerable<DemoTag> Motor(string tag, string desc, string group,
        bool vfd, double ratedA, double hours, int starts)
    {
        // Fixed order of the block: status, fault, command, auto, reset, optional speed, current,
        // hours, starts. Because this order sets the addresses, changing it moves every later tag.
        yield return new(tag + "_RUN", "Boolean", "", $"{desc} running", group, 0, false, null, null, 0, null, null, 'd');
        yield return new(tag + "_FLT", "Boolean", "", $"{desc} fault / trip", group, 0, false, null, null, 0, null, null, 'd');
        yield return new(tag + "_CMD", "Boolean", "", $"{desc} start command", group, 0, true, 0, 1, 0, null, null, 'd');
        yield return new(tag + "_AUTO", "Boolean", "", $"{desc} auto mode (1 auto, 0 manual)", group, 0, true, 0, 1, 1, null, null, 'd');
        // The reset pulse is writable but not logged ('n').
        yield return new(tag + "_RST", "Boolean", "", $"{desc} fault reset (pulse)", group, 0, true, 0, 1, 0, null, null, 'n');
        // Only VFD drives get a speed tag, so a VFD motor's later tags sit one word further on
        // than those of a fixed-speed motor.
        if (vfd)
            yield return new(tag + "_SPD", "Float32", "%", $"{desc} speed", group, 1, false, null, null, 0, 0, 100);
        // The current range is rated amps × 1.25 rounded up. For example 68 A gives 85, 1.8 A
        // gives 2.25 and then 3, and 135 A gives 168.75 and then 169.
        yield return new(tag + "_AMP", "Float32", "A", $"{desc} motor current", group, 1, false, null, null, 0, 0, Math.Ceiling(ratedA * 1.25));
        yield return new(tag + "_HRS", "Float64", "h", $"{desc} run hours", group, 1, false, null, null, hours, null, null, 'c');
        // Start counts are stored as UInt16 and logged on change with the 60 s setting ('c').
        yield return new(tag + "_STARTS", "UInt16", "", $"{desc} starts", group, 0, false, null, null, starts, null, null, 'c');
    }

    /// <summary>
    /// A valve adds three one-word tags: limit switch, open command and auto mode.
    /// </summary>
    private static IEnumerable<DemoTag> Valve(string tag, string desc, string group)
    {
        yield return new(tag + "_OPN", "Boolean", "", $"{desc} open (limit switch)", group, 0, false, null, null, 0, null, null, 'd');
        yield return new(tag + "_CMD", "Boolean", "", $"{desc} open command", group, 0, true, 0, 1, 0, null, null, 'd');
        yield return new(tag + "_AUTO", "Boolean", "", $"{desc} auto mode (1 auto, 0 manual)", group, 0, true, 0, 1, 1, null, null, 'd');
    }

    /// <summary>
    /// Every filter tag takes the fixed filtration group; only the name prefix, description and
    /// starting backwash count vary.
    /// </summary>
    private static IEnumerable<DemoTag> Filter(string tag, string desc, int bwCount)
    {
        yield return new(tag + "_DP", "Float32", "m", $"{desc} headloss (differential pressure)", GFilter, 2, false, null, null, 0, 0, 3);
        yield return new(tag + "_FLOW", "Float32", "m³/h", $"{desc} flow", GFilter, 1, false, null, null, 0, 0, 350);
        // Step index 0 to 4, read with the positions in FilterStates.
        yield return new(tag + "_STEP", "Int16", "", $"{desc} backwash step (0 filtering … 4 rinse)", GFilter, 0, false, null, null, 0, null, null, 'd');
        yield return new(tag + "_TIME", "Int16", "s", $"{desc} step time remaining", GFilter, 0, false, null, null, 0, null, null, 'n');
        yield return new(tag + "_SEQ", "Boolean", "", $"{desc} start backwash (pulse)", GFilter, 0, true, 0, 1, 0, null, null, 'n');
        yield return new(tag + "_AUTO", "Boolean", "", $"{desc} automatic backwash on headloss", GFilter, 0, true, 0, 1, 1, null, null, 'd');
        yield return new(tag + "_BWCNT", "UInt16", "", $"{desc} backwash count", GFilter, 0, false, null, null, bwCount, null, null, 'c');
    }

    /// <summary>
    /// A PID loop block: PV, SP, OUT, auto mode plus the tuning pair (proportional
    /// gain, integral time).
    /// </summary>
    private static IEnumerable<DemoTag> Loop(string tag, string desc, string unit, double lo, double hi,
        string group, bool spWritable, double spInit, double kp, double ti,
        string outUnit = "%", double outLo = 0, double outHi = 100, double outInit = 0,
        double? spMin = null, double? spMax = null, int dec = 1)
    {
        // Named EngLow and EngHigh leave Writable false, Init 0 and Log 'a' at their defaults, so
        // the PV is read-only and starts at zero.
        yield return new(tag + "_PV", "Float32", unit, $"{desc}, process value", group, dec, false, EngLow: lo, EngHigh: hi);
        // When spMin or spMax is null, the write limits fall back to the process range lo to hi.
        yield return new(tag + "_SP", "Float32", unit, $"{desc}, setpoint", group, dec, spWritable,
            spMin ?? lo, spMax ?? hi, spInit, lo, hi);
        // The output is always writable across its whole engineering range, so it can be set by
        // hand.
        yield return new(tag + "_OUT", "Float32", outUnit, $"{desc}, controller output", group, 1, true, outLo, outHi, outInit, outLo, outHi);
        yield return new(tag + "_AUTO", "Boolean", "", $"{desc}, auto mode (1 auto, 0 manual)", group, 0, true, 0, 1, 1, null, null, 'd');
        // The gain can be written from 0 to 100; the integral time on the next line from 0.5 to
        // 3600 s. Neither is logged.
        yield return new(tag + "_KP", "Float32", "", $"{desc}, proportional gain", group, 2, true, 0, 100, kp, null, null, 'n');
        yield return new(tag + "_TI", "Float32", "s", $"{desc}, integral time", group, 1, true, 0.5, 3600, ti, null, null, 'n');
    }

    /// <summary>The simulator's signal list: writable tags are inputs, the rest come from the plant model.</summary>
    public static List<SimSignalDto> Signals() => Tags().Select(t => new SimSignalDto
    {
        Name = t.Name, Address = t.Address, DataType = t.Type,
        Generator = t.Writable ? "Input" : "Model",
        Min = t.EngLow ?? 0, Max = t.EngHigh ?? 1, PeriodSec = 60, Unit = t.Unit, CurrentValue = t.Init,
    }).ToList();

    /// <summary>The non-zero initial values, keyed by tag name.</summary>
    public static Dictionary<string, double> InitialValues() => Tags()
        .Where(t => t.Init != 0).ToDictionary(t => t.Name, t => t.Init);

    /// <summary>
    /// Points the device at the local simulator on the given port with unit id 0, a 2 s timeout and
    /// a 1 s default scan.
    /// </summary>
    public static DeviceDto Device(int port) => new()
    {
        Name = DeviceName,
        Description = "Simulated water treatment plant PLC (built-in simulator, closed-loop process model).",
        Protocol = DeviceProtocol.ModbusTcp,
        Settings = new ModbusTcpSettings { Host = "127.0.0.1", Port = port, UnitId = 0, TimeoutMs = 2000 },
        IsEnabled = true,
        DefaultScanRateMs = 1000,
    };

    /// <summary>The tag set as TagDtos. Groups express by NAME (resolved to ids by the caller).</summary>
    public static List<TagDto> TagDtos(int deviceId, IReadOnlyDictionary<string, int> groupIds) =>
        Tags().Select((t, i) =>
        {
            // A group name missing from groupIds leaves GroupId null instead of throwing.
            // SortOrder is the list index, so the DTO order follows the address order.
            var dto = new TagDto
            {
                Name = t.Name, DeviceId = deviceId, Description = t.Description,
                GroupId = groupIds.TryGetValue(t.Group, out var gid) ? gid : null, SortOrder = i,
                RegisterType = RegisterType.HoldingRegister, Address = t.Address,
                DataType = t.Type switch { "Boolean" => TagDataType.Bool, "Float32" => TagDataType.Float32, "Float64" => TagDataType.Float64, "UInt16" => TagDataType.UInt16, _ => TagDataType.Int16 },
                ByteOrder = ByteOrder.ABCD,
                Unit = t.Unit, Decimals = t.Decimals, EngLow = t.EngLow, EngHigh = t.EngHigh,
                Access = t.Writable ? TagAccess.ReadWrite : TagAccess.ReadOnly,
                WriteMin = t.WriteMin, WriteMax = t.WriteMax,
                ShowOnDashboard = t.Dashboard, TileSize = "medium",
            };
            // 'a' and 'c' differ only in the interval (10 s against 60 s). 'd' sets just a 300 s
            // maximum interval and leaves LogIntervalMs unset. 'n' and any other letter turn
            // logging off.
            switch (t.Log)
            {
                case 'a': dto.LogMode = LogMode.OnChange; dto.LogIntervalMs = 10000; break;
                case 'c': dto.LogMode = LogMode.OnChange; dto.LogIntervalMs = 60000; break;
                case 'd': dto.LogMode = LogMode.OnChange; dto.LogMaxIntervalSec = 300; break;
                default: dto.LogMode = LogMode.Disabled; break;
            }
            return dto;
        }).ToList();

    /// <summary>
    /// The five group names in process order; they must match the DemoTag.Group values for the
    /// groupIds lookup in TagDtos to succeed.
    /// </summary>
    public static readonly string[] Groups = { GPlant, GIntake, GClarify, GFilter, GDistrib };

    /// <summary>Alarm rules over the tag map, plus a trip alarm for every motor.</summary>
    public static List<AlarmRuleDto> AlarmRules()
    {
        // Limit alarms are built through A, which defaults the on-delay to 3 s; the comms-loss
        // rule instead fires when PLANT_KW gets no data for 30 s.
        var r = new List<AlarmRuleDto>
        {
            A("WTP Raw Tank Level Low", "LT101", "Low", 15, "Medium", "Raw water tank at {value}%, below {limit}%", db: 2),
            A("WTP Raw Tank Level High", "LT101", "High", 96, "Low", "Raw water tank at {value}%: overflow risk", db: 1),
            A("WTP Raw Turbidity High", "AT101", "High", 40, "Low", "Raw water turbidity {value} NTU: storm event, check coagulant dose", db: 3, on: 10),
            A("WTP Clarified Turbidity High", "AT201", "High", 8, "Medium", "Clarified water {value} NTU above {limit} NTU: coagulation under-dosed?", db: 1, on: 10),
            A("WTP Filtered Turbidity High", "AT301", "High", 0.5, "High", "Filtered water {value} NTU above the {limit} NTU limit", db: 0.05, on: 10),
            A("WTP Coagulation pH Low", "AT202", "Low", 6.5, "Medium", "Coagulated water pH {value} below {limit}: coagulant overdose", db: 0.05, on: 10),
            A("WTP Filter 1 Headloss High", "F301_DP", "High", 2.4, "Medium", "Filter 1 headloss {value} m: backwash overdue", db: 0.1, on: 5),
            A("WTP Filter 2 Headloss High", "F302_DP", "High", 2.4, "Medium", "Filter 2 headloss {value} m: backwash overdue", db: 0.1, on: 5),
            A("WTP Chlorine Residual Low", "AIC401_PV", "Low", 0.5, "High", "Chlorine residual {value} mg/L below {limit} mg/L", db: 0.05, on: 10),
            A("WTP Chlorine Residual High", "AIC401_PV", "High", 2.0, "Medium", "Chlorine residual {value} mg/L above {limit} mg/L", db: 0.05, on: 10),
            A("WTP Reservoir Level Low", "LT401", "Low", 20, "High", "Treated water reservoir at {value}%, below {limit}%", db: 2),
            A("WTP Distribution Pressure Low", "PIC411_PV", "Low", 3, "Critical", "Distribution pressure {value} bar below {limit} bar", db: 0.1, on: 8),
            new AlarmRuleDto { Name = "WTP PLC Comms Loss", Tag = "PLANT_KW", ConditionType = "NoData", NoDataSeconds = 30,
                Priority = "High", MessageTemplate = "No data from the WTP PLC for 30 s" },
        };
        // One trip alarm per motor. Each prefix must match a Motor() call in Tags() so that its
        // _FLT tag exists, and the priority is set per motor.
        foreach (var (motor, name, pri) in new[] { ("P101", "Intake pump P-101", "High"), ("P102", "Intake pump P-102", "High"), ("P201", "Coagulant pump P-201", "High"),
                ("M201", "Flash mixer M-201", "Medium"), ("P301", "Backwash pump P-301", "Medium"), ("B301", "Air blower B-301", "Medium"),
                ("P401", "Chlorine pump P-401", "High"), ("P411", "High-lift pump P-411", "High"), ("P412", "High-lift pump P-412", "High") })
        {
            // A Boolean condition with AlarmWhenTrue raises the alarm while the fault bit is set.
            r.Add(new AlarmRuleDto { Name = "WTP " + motor + " Trip", Tag = motor + "_FLT", ConditionType = "Boolean",
                AlarmWhenTrue = true, Priority = pri, MessageTemplate = name + " tripped. Reset from the faceplate." });
        }
        return r;
    }

    /// <summary>
    /// Shared builder for limit alarms: deadband defaults to 0, on-delay to 3 s, and the off-delay
    /// is always 5 s.
    /// </summary>
    private static AlarmRuleDto A(string name, string tag, string cond, double limit, string pri, string msg,
        double db = 0, int on = 3) => new()
    {
        Name = name, Tag = tag, ConditionType = cond, Limit = limit, Deadband = db,
        OnDelaySec = on, OffDelaySec = 5, Priority = pri, MessageTemplate = msg,
    };
}
