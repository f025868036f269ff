/*
 * Builds the three report definitions of the water treatment demo: daily operations, quality
 * compliance and equipment/energy. Each definition is assembled from sections of rows, an hourly
 * column list and KPI entries, all created through the R, C and K helpers. KPIs and ratio rows
 * refer to other rows by their Id string, so those Ids must stay in step within a definition.
 * Sections and hourly columns keep the order in which they are added.
 */
namespace ModbusDatalogger.Server.Demos;

using ModbusDatalogger.Server.Models.DTOs;

/// <summary>Report definitions for the water treatment demo: daily operations, water quality compliance and equipment/energy.</summary>
public static class WaterTreatmentReports
{
    /// <summary>All demo report definitions.</summary>
    public static List<ProcessReportDefinition> All() => [Daily(), Quality(), Equipment()];

    /// <summary>
    /// Only the first six arguments are needed for a plain statistic row. The trailing optional
    /// ones carry the low and high limits, the spec text, the target percentage and, for ratio
    /// rows, the numerator and denominator row Ids. Callers pass them positionally, so the "spec"
    /// row passes an empty tag, null limits, empty spec, null target, then "kwh" and "vol".
    /// </summary>
    private static ProcessReportRowDef R(string id, string label, string tag, string stat, string unit, int dec,
        double? lo = null, double? hi = null, string spec = "", double? target = null, string num = "", string den = "") =>
        new() { Id = id, Label = label, Tag = tag, Stat = stat, Unit = unit, Decimals = dec,
            Lo = lo, Hi = hi, Spec = spec, TargetPct = target, Num = num, Den = den };

    /// <summary>
    /// Hourly columns carry no limits or spec, only the tag, statistic, unit and decimal places.
    /// </summary>
    private static ProcessReportColumnDef C(string label, string tag, string stat, string unit, int dec) =>
        new() { Label = label, Tag = tag, Stat = stat, Unit = unit, Decimals = dec };

    /// <summary>
    /// The row argument is a row Id, not a tag; "turbOk" must match an Id defined in one of the
    /// same definition's sections.
    /// </summary>
    private static ProcessReportKpiDef K(string label, string row) => new() { Label = label, Row = row };

    private static ProcessReportDefinition Daily()
    {
        // Each KPI points at a row defined further down, such as "spec" in the Energy section, so
        // renaming a row Id means renaming its KPI reference too.
        var def = new ProcessReportDefinition
        {
            Key = "wtp-daily",
            Title = "Daily Operations Report",
            Description = "Production, water quality, energy and alarms of the water treatment plant, with an hourly log.",
            Category = "Operations",
            AlarmDevice = "WTP PLC (demo)",
            Kpis =
            {
                K("Treated volume", "vol"),
                K("Average plant flow", "flow"),
                K("Turbidity compliance", "turbOk"),
                K("Chlorine compliance", "clOk"),
                K("Energy", "kwh"),
                K("Specific energy", "spec"),
            },
        };

        // Several rows read the same tag and differ only in the stat string, as "flow" and
        // "flowMax" both use FIC301_PV with "avg" and "max". Rows with only a low limit pass null
        // for the high one, e.g. resMin has lo 20 and hi null.
        def.Sections.Add(new ProcessReportSectionDef
        {
            Title = "Production",
            Rows =
            {
                R("vol", "Treated water volume", "FQ301", "delta", "m³", 0),
                R("dist", "Distributed water volume", "FQ411", "delta", "m³", 0),
                R("flow", "Plant flow, average", "FIC301_PV", "avg", "m³/h", 0),
                R("flowMax", "Plant flow, peak", "FIC301_PV", "max", "m³/h", 0),
                R("demMax", "Distribution demand, peak", "FT411", "max", "m³/h", 0),
                R("resMin", "Reservoir level, minimum", "LT401", "min", "%", 1, 20, null, "≥ 20 %"),
                R("pMin", "Distribution pressure, minimum", "PIC411_PV", "min", "bar", 2, 3, null, "≥ 3.00 bar"),
                R("bw1", "Backwashes, filter F-301", "F301_BWCNT", "delta", "", 0),
                R("bw2", "Backwashes, filter F-302", "F302_BWCNT", "delta", "", 0),
            },
        });

        // The "inrange" compliance rows set both limits plus a target of 95; turbOk uses 0 to 0.3,
        // clOk uses 0.5 to 2. The spec strings repeat these numbers as text, so a limit change
        // must be made in the spec text as well.
        def.Sections.Add(new ProcessReportSectionDef
        {
            Title = "Water quality",
            Rows =
            {
                R("rawMax", "Raw water turbidity, peak", "AT101", "max", "NTU", 1),
                R("clarAvg", "Clarified turbidity, average", "AT201", "avg", "NTU", 2, null, 5, "≤ 5.00 NTU"),
                R("turbAvg", "Filtered turbidity, average", "AT301", "avg", "NTU", 2, null, 0.3, "≤ 0.30 NTU"),
                R("turbMax", "Filtered turbidity, maximum", "AT301", "max", "NTU", 2, null, 0.5, "≤ 0.50 NTU"),
                R("turbOk", "Filtered turbidity, compliance", "AT301", "inrange", "%", 1, 0, 0.3, "≥ 95 % of samples ≤ 0.30 NTU", 95),
                R("clMin", "Chlorine residual, minimum", "AIC401_PV", "min", "mg/L", 2, 0.5, null, "≥ 0.50 mg/L"),
                R("clOk", "Chlorine residual, compliance", "AIC401_PV", "inrange", "%", 1, 0.5, 2, "≥ 95 % within 0.50-2.00 mg/L", 95),
                R("phMin", "Coagulation pH, minimum", "AT202", "min", "", 2, 6.5, null, "≥ 6.50"),
            },
        });

        // The "spec" row has no tag of its own; it divides the "kwh" row of this section by the
        // "vol" row of the Production section. Renaming either Id leaves the ratio without an
        // operand.
        def.Sections.Add(new ProcessReportSectionDef
        {
            Title = "Energy",
            Rows =
            {
                R("kwh", "Energy consumption", "PLANT_KWH", "delta", "kWh", 0),
                R("kwAvg", "Power, average", "PLANT_KW", "avg", "kW", 1),
                R("kwMax", "Power, peak", "PLANT_KW", "max", "kW", 1),
                R("spec", "Specific energy", "", "ratio", "kWh/m³", 3, null, null, "", null, "kwh", "vol"),
            },
        });

        // Hourly columns appear in the order of these Add calls; "Volume" and "Energy" use "delta"
        // while the rest use avg or max.
        def.Hourly.Add(C("Flow", "FIC301_PV", "avg", "m³/h", 0));
        def.Hourly.Add(C("Volume", "FQ301", "delta", "m³", 0));
        def.Hourly.Add(C("Demand", "FT411", "avg", "m³/h", 0));
        def.Hourly.Add(C("Reservoir", "LT401", "avg", "%", 1));
        def.Hourly.Add(C("Raw turb.", "AT101", "avg", "NTU", 1));
        def.Hourly.Add(C("Filt. turb. max", "AT301", "max", "NTU", 2));
        def.Hourly.Add(C("Chlorine", "AIC401_PV", "avg", "mg/L", 2));
        def.Hourly.Add(C("Pressure", "PIC411_PV", "avg", "bar", 2));
        def.Hourly.Add(C("Energy", "PLANT_KWH", "delta", "kWh", 0));

        return def;
    }

    /// <summary>
    /// Reuses Ids such as turbOk, clMin, phMin and rawMax with the same tags and limits as the
    /// daily report, so KPIs with the same label read the same kind of value in both reports.
    /// </summary>
    private static ProcessReportDefinition Quality()
    {
        var def = new ProcessReportDefinition
        {
            Key = "wtp-quality",
            Title = "Water Quality Compliance Report",
            Description = "Turbidity, chlorine residual and pH against their limits through every treatment stage.",
            Category = "Quality",
            AlarmDevice = "WTP PLC (demo)",
            Kpis =
            {
                K("Turbidity compliance", "turbOk"),
                K("Filtered turbidity max", "turbMax"),
                K("Chlorine compliance", "clOk"),
                K("Chlorine minimum", "clMin"),
                K("pH minimum", "phMin"),
                K("Raw turbidity peak", "rawMax"),
            },
        };

        def.Sections.Add(new ProcessReportSectionDef
        {
            Title = "Raw water",
            Rows =
            {
                R("rawAvg", "Turbidity, average", "AT101", "avg", "NTU", 1),
                R("rawMax", "Turbidity, peak", "AT101", "max", "NTU", 1),
                R("tAvg", "Temperature, average", "TT101", "avg", "°C", 1),
            },
        });

        // phAvg is the only row here with both limits (6.5 and 8.5), while phMin keeps only the
        // lower one.
        def.Sections.Add(new ProcessReportSectionDef
        {
            Title = "Coagulation & clarification",
            Rows =
            {
                R("dose", "Coagulant dose setpoint, average", "P201_DOSE", "avg", "mg/L", 1),
                R("clarAvg", "Clarified turbidity, average", "AT201", "avg", "NTU", 2, null, 5, "≤ 5.00 NTU"),
                R("clarMax", "Clarified turbidity, maximum", "AT201", "max", "NTU", 2, null, 8, "≤ 8.00 NTU"),
                R("phAvg", "pH, average", "AT202", "avg", "", 2, 6.5, 8.5, "6.50-8.50"),
                R("phMin", "pH, minimum", "AT202", "min", "", 2, 6.5, null, "≥ 6.50"),
            },
        });

        // The headloss rows dp1 and dp2 also appear, with identical definitions, in the equipment
        // report's Filters section.
        def.Sections.Add(new ProcessReportSectionDef
        {
            Title = "Filtration",
            Rows =
            {
                R("turbAvg", "Filtered turbidity, average", "AT301", "avg", "NTU", 2, null, 0.3, "≤ 0.30 NTU"),
                R("turbMax", "Filtered turbidity, maximum", "AT301", "max", "NTU", 2, null, 0.5, "≤ 0.50 NTU"),
                R("turbOk", "Filtered turbidity, compliance", "AT301", "inrange", "%", 1, 0, 0.3, "≥ 95 % of samples ≤ 0.30 NTU", 95),
                R("dp1", "Filter F-301 headloss, maximum", "F301_DP", "max", "m", 2, null, 2.4, "≤ 2.40 m"),
                R("dp2", "Filter F-302 headloss, maximum", "F302_DP", "max", "m", 2, null, 2.4, "≤ 2.40 m"),
            },
        });

        // clMax's upper limit of 2.0 and clOk's range of 0.5 to 2 express the same ceiling and
        // should be changed together.
        def.Sections.Add(new ProcessReportSectionDef
        {
            Title = "Disinfection",
            Rows =
            {
                R("clAvg", "Chlorine residual, average", "AIC401_PV", "avg", "mg/L", 2, 0.5, 2, "0.50-2.00 mg/L"),
                R("clMin", "Chlorine residual, minimum", "AIC401_PV", "min", "mg/L", 2, 0.5, null, "≥ 0.50 mg/L"),
                R("clMax", "Chlorine residual, maximum", "AIC401_PV", "max", "mg/L", 2, null, 2.0, "≤ 2.00 mg/L"),
                R("clOk", "Chlorine residual, compliance", "AIC401_PV", "inrange", "%", 1, 0.5, 2, "≥ 95 % within 0.50-2.00 mg/L", 95),
            },
        });

        def.Hourly.Add(C("Raw turb.", "AT101", "avg", "NTU", 1));
        def.Hourly.Add(C("Dose SP", "P201_DOSE", "avg", "mg/L", 1));
        def.Hourly.Add(C("Clarified", "AT201", "avg", "NTU", 2));
        def.Hourly.Add(C("pH min", "AT202", "min", "", 2));
        def.Hourly.Add(C("Filtered avg", "AT301", "avg", "NTU", 2));
        def.Hourly.Add(C("Filtered max", "AT301", "max", "NTU", 2));
        def.Hourly.Add(C("Chlorine min", "AIC401_PV", "min", "mg/L", 2));
        def.Hourly.Add(C("Chlorine avg", "AIC401_PV", "avg", "mg/L", 2));

        return def;
    }

    private static ProcessReportDefinition Equipment()
    {
        // Each tuple is an equipment code and display name; the code is used below both as the Id
        // prefix and the tag prefix.
        var pumps = new[]
        {
            ("P101", "Intake pump P-101"),
            ("P102", "Intake pump P-102"),
            ("P201", "Coagulant pump P-201"),
            ("M201", "Flash mixer M-201"),
            ("P301", "Backwash pump P-301"),
            ("B301", "Air blower B-301"),
            ("P401", "Chlorine pump P-401"),
            ("P411", "High-lift pump P-411"),
            ("P412", "High-lift pump P-412"),
        };

        var def = new ProcessReportDefinition
        {
            Key = "wtp-equipment",
            Title = "Equipment & Energy Report",
            Description = "Run hours, starts and backwashes in the period, power and specific energy, for maintenance planning.",
            Category = "Maintenance",
            AlarmDevice = "WTP PLC (demo)",
            Kpis =
            {
                K("Energy", "kwh"),
                K("Specific energy", "spec"),
                K("Average power", "kwAvg"),
                K("Treated volume", "vol"),
            },
        };

        // Both sections are filled by one loop and then added before Filters and Energy, so they
        // come first in the report.
        var hrs = new ProcessReportSectionDef { Title = "Run hours in period" };
        var starts = new ProcessReportSectionDef { Title = "Starts in period" };
        foreach (var (code, name) in pumps)
        {
            // For ("P101", "Intake pump P-101") this yields row "P101h" on tag P101_HRS and row
            // "P101s" on tag P101_STARTS. Adding a tuple therefore adds one row to each section.
            hrs.Rows.Add(R(code + "h", name, code + "_HRS", "delta", "h", 2));
            starts.Rows.Add(R(code + "s", name, code + "_STARTS", "delta", "", 0));
        }
        def.Sections.Add(hrs);
        def.Sections.Add(starts);

        def.Sections.Add(new ProcessReportSectionDef
        {
            Title = "Filters",
            Rows =
            {
                R("bw1", "Backwashes, filter F-301", "F301_BWCNT", "delta", "", 0),
                R("bw2", "Backwashes, filter F-302", "F302_BWCNT", "delta", "", 0),
                R("dp1", "Filter F-301 headloss, maximum", "F301_DP", "max", "m", 2, null, 2.4, "≤ 2.40 m"),
                R("dp2", "Filter F-302 headloss, maximum", "F302_DP", "max", "m", 2, null, 2.4, "≤ 2.40 m"),
            },
        });

        // This definition has no Production section, so "vol" is defined here. The "spec" ratio
        // and the "Treated volume" KPI both depend on it.
        def.Sections.Add(new ProcessReportSectionDef
        {
            Title = "Energy",
            Rows =
            {
                R("vol", "Treated water volume", "FQ301", "delta", "m³", 0),
                R("kwh", "Energy consumption", "PLANT_KWH", "delta", "kWh", 0),
                R("kwAvg", "Power, average", "PLANT_KW", "avg", "kW", 1),
                R("kwMax", "Power, peak", "PLANT_KW", "max", "kW", 1),
                R("spec", "Specific energy", "", "ratio", "kWh/m³", 3, null, null, "", null, "kwh", "vol"),
                R("spd1", "High-lift P-411 speed, average", "P411_SPD", "avg", "%", 1),
                R("spd2", "High-lift P-412 speed, average", "P412_SPD", "avg", "%", 1),
            },
        });

        def.Hourly.Add(C("Power", "PLANT_KW", "avg", "kW", 1));
        def.Hourly.Add(C("Energy", "PLANT_KWH", "delta", "kWh", 0));
        // Only five of the nine units get an hourly run column, in the order listed, e.g. "P301
        // run" on P301_HRS. The tuples' second items are empty and discarded.
        foreach (var (code, _) in new[] { ("P101", ""), ("P102", ""), ("P411", ""), ("P412", ""), ("P301", "") })
            def.Hourly.Add(C(code + " run", code + "_HRS", "delta", "h", 2));
        def.Hourly.Add(C("P411 speed", "P411_SPD", "avg", "%", 1));
        return def;
    }
}
