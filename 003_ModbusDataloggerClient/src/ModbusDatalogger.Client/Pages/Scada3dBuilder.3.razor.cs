/*
 * Holds the static catalogues and small data shapes that the 3D builder page draws on: a
 * categorised palette of equipment types, two flat lookups derived from it, descriptors that pair
 * each tag aspect with a getter and setter on Obj3dProps, the list of bindable display properties,
 * shared JSON options, and node, camera and transform shapes. The flat lookups are computed from
 * the palette when the class's static fields initialise, so the palette is the one place where a
 * type and its label are declared.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using System.Security.Cryptography;
using ModbusDatalogger.Client.Services;
using ModbusDatalogger.Client.Layout;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Authorization;
using Microsoft.JSInterop;

namespace ModbusDatalogger.Client.Pages;

public partial class Scada3dBuilder : IAsyncDisposable
{
    // ------------------------------------------------------------------
    // Palette: built-in presets grouped by discipline (ISA-5.1-style).
    // Each entry is (Type, Label).
    // ------------------------------------------------------------------
    private record PaletteCategory(string Category, (string Type, string Label)[] Items);

    /// <summary>
    /// Type keys must be unique across all categories: the lookups below build dictionaries from
    /// them, and a repeated key makes ToDictionary throw while the class's static fields are being
    /// initialised.
    /// </summary>
    private static readonly PaletteCategory[] PaletteCategories = new[]
    {
        new PaletteCategory("Fluid handling", new[] {
            ("tank", "Storage tank"), ("silo", "Silo / hopper"),
            ("htank", "Horizontal tank"), ("mixer", "Mixer / CSTR"),
            ("coolingtower", "Cooling tower"), ("reactor", "Reactor vessel"),
            ("separator", "Cyclone separator"), ("scrubber", "Scrubber column") }),
        new PaletteCategory("Rotating equipment", new[] {
            ("pump", "Pump"), ("motor", "Motor"), ("blower", "Blower / fan"),
            ("compressor", "Compressor"), ("turbine", "Turbine"), ("centrifuge", "Centrifuge") }),
        new PaletteCategory("Process control", new[] {
            ("valve", "Manual valve"), ("ctrlvalve", "Control valve"),
            ("checkvalve", "Check valve"), ("butterfly", "Butterfly valve"),
            ("damper", "Damper / louver") }),
        new PaletteCategory("Piping & flow", new[] {
            ("pipe", "Pipe run"), ("elbow", "Pipe elbow"), ("tee", "Tee junction"),
            ("expansion", "Expansion joint"), ("reducer", "Pipe reducer") }),
        new PaletteCategory("Electrical", new[] {
            ("transformer", "Transformer"), ("mcc", "MCC panel"),
            ("vfd", "VFD / drive"), ("generator", "Generator") }),
        new PaletteCategory("Instrumentation", new[] {
            ("display", "Value display"), ("stacklight", "Stack light"),
            ("pressgauge", "Pressure gauge"), ("tempprobe", "Temp probe"),
            ("flowmeter", "Flow meter"), ("leveltx", "Level transmitter"),
            ("beacon", "Alarm beacon") }),
        new PaletteCategory("Thermal & process", new[] {
            ("heatx", "Heat exchanger"), ("conveyor", "Conveyor"),
            ("boiler", "Boiler"), ("furnace", "Furnace / kiln"), ("chiller", "Chiller") })
    };

    // Flat lookup tables derived from the palette.
    private static readonly Dictionary<string, string> TypeLabels =
        PaletteCategories.SelectMany(c => c.Items).ToDictionary(i => i.Type, i => i.Label);
    /// <summary>
    /// Maps each type to its category name, e.g. "pump" gives "Rotating equipment". Both lookups
    /// read PaletteCategories, so they must stay below it, because static fields initialise in
    /// textual order and would otherwise see null.
    /// </summary>
    private static readonly Dictionary<string, string> TypeCats =
        PaletteCategories.SelectMany(c => c.Items.Select(i => (i.Type, c.Category)))
                         .ToDictionary(x => x.Type, x => x.Category);

    // Default tag bindings: each entry maps an object aspect to the tag
    // property it is read from and written to.
    private record TagField(string Aspect, string Label, string Hint,
        Func<Obj3dProps, string?> Get, Action<Obj3dProps, string?> Set);

    /// <summary>
    /// Each row pairs an aspect with lambdas that read and write the matching Obj3dProps property,
    /// e.g. "run" reads and writes RunTag; an empty Hint means no value convention is shown for
    /// that aspect.
    /// </summary>
    private static readonly TagField[] TagFields = new[]
    {
        new TagField("level", "Level tag", "", p => p.LevelTag, (p, v) => p.LevelTag = v),
        new TagField("run", "Run tag", "≠0 = running", p => p.RunTag, (p, v) => p.RunTag = v),
        new TagField("open", "Open tag", "0/1 or 0-100 %", p => p.OpenTag, (p, v) => p.OpenTag = v),
        new TagField("flow", "Flow tag", "≠0 = flowing", p => p.FlowTag, (p, v) => p.FlowTag = v),
        new TagField("speed", "Speed tag", "", p => p.SpeedTag, (p, v) => p.SpeedTag = v),
        new TagField("value", "Value tag", "", p => p.ValueTag, (p, v) => p.ValueTag = v),
        new TagField("pressure", "Pressure tag", "", p => p.PressureTag, (p, v) => p.PressureTag = v),
        new TagField("temp", "Temp. tag", "", p => p.TempTag, (p, v) => p.TempTag = v)
    };

    /// <summary>
    /// Bindable display properties as (Prop, Label, Hint); the colour hint shows the expression
    /// form, with a tag name in braces and a ternary choosing between two colours.
    /// </summary>
    private static readonly (string Prop, string Label, string Hint)[] BindProps = new[]
    {
        ("visible", "Visible", "Hide the object while false"),
        ("color", "Colour", "Tint, e.g. {P1_RUN} ? '#A7AEB5' : '#5E656D'"),
        ("label", "Label text", "Replaces the value shown on the floating label"),
        ("blink", "Attention pulse", "Pulse while true (use for alarms only, ISA-101)"),
    };

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; WhenWritingNull drops null
    /// properties from output, so unset optional values such as a node's Tag or Params are omitted
    /// rather than written as null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpt = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// One node of a loaded model, flattened with a Depth and a Children count instead of nested
    /// child objects.
    /// </summary>
    private sealed class ModelNode
    {
        public string Path { get; set; } = "";
        public string Name { get; set; } = "";
        public int Depth { get; set; }
        public bool Mesh { get; set; }
        public int Children { get; set; }
        /// <summary>
        /// Segs is a public field, not a property, and System.Text.Json skips fields unless
        /// IncludeFields is set, so it is not serialised with JsonOpt.
        /// </summary>
        public string[]? Segs;
        public string? Tag { get; set; }
        public string? Behavior { get; set; }
        public Dictionary<string, JsonElement>? Params { get; set; }
    }

    private sealed class CameraState
    {
        /// <summary>
        /// Default eye position as x, y, z; each instance gets its own arrays, so changing one
        /// camera's values leaves others untouched.
        /// </summary>
        public double[] Pos { get; set; } = new[] { 9.0, 7.5, 12.0 };
        /// <summary>
        /// Point the camera looks at, one unit above the origin by default.
        /// </summary>
        public double[] Target { get; set; } = new[] { 0.0, 1.0, 0.0 };
    }

    /// <summary>
    /// Positional record, so two instances with the same Id and values compare equal; holds
    /// position, rotation about Y only, and a separate scale per axis.
    /// </summary>
    private sealed record Xf(string Id, double X, double Y, double Z, double RotY, double Sx, double Sy, double Sz);
}
