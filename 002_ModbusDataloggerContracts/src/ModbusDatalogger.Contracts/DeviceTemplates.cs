namespace ModbusDatalogger.Contracts;


/// <summary>
/// Self-contained device template: which protocols a device speaks, which
/// tags it carries and which default tags should drive an alarm.  Files
/// carry a <c>Format</c>/<c>FormatVersion</c> header.
/// </summary>
public class DeviceTemplateDto
{
    public string Format       { get; set; } = "torroria-device-template";
    public int    FormatVersion { get; set; } = 1;

    /// <summary>Stable lowercase id, unique catalogue-wide ("advantech-
    /// adam6052").</summary>
    public string Key          { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string Model        { get; set; } = "";
    /// <summary>I/O Module, Power Meter, Sensor, PLC, HMI, … — free text.
    /// </summary>
    public string Category     { get; set; } = "Other";
    /// <summary>Protocols the device speaks.</summary>
    public List<DeviceProtocol> Protocols { get; set; } = [DeviceProtocol.ModbusTcp, DeviceProtocol.ModbusRtu];
    public string Description  { get; set; } = "";
    /// <summary>Documentation URL: the vendor datasheet the register
    /// addresses can be checked against.</summary>
    public string Source       { get; set; } = "";
    public string Notes        { get; set; } = "";

    /// <summary>Datasheet addressing — register number and bit position,
    /// never a wire offset.</summary>
    public List<TemplateTagDto> Tags { get; set; } = [];

    /// <summary>Alarm rules wired to <see cref="TemplateTagDto.Name"/>s.
    /// </summary>
    public List<TemplateAlarmDto> Alarms { get; set; } = [];

    /// <summary>Shipped with the product rather than imported.</summary>
    public bool BuiltIn { get; set; }
}

/// <summary>Catalogue row for the browse page: no tag lists.</summary>
public class DeviceTemplateSummary
{
    public string Key          { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string Model        { get; set; } = "";
    /// <summary>"Manufacturer Model".</summary>
    public string DisplayName  => $"{Manufacturer} {Model}".Trim();
    public string Category     { get; set; } = "";
    public List<DeviceProtocol> Protocols { get; set; } = [];
    public string Description  { get; set; } = "";
    public int    TagCount     { get; set; }
    public int    AlarmCount   { get; set; }
    public bool   BuiltIn      { get; set; }
}

/// <summary>One tag of a template.</summary>
public class TemplateTagDto
{
    /// <summary>Tag name — also the alarm handle; instantiation prepends
    /// the chosen prefix.</summary>
    public string Name { get; set; } = "";
    /// <summary>What the point measures.</summary>
    public string Description { get; set; } = "";

    public RegisterType RegisterType { get; set; }
    /// <summary>Datasheet register number.
    /// </summary>
    public int Address { get; set; }
    /// <summary>Bit extraction: 0 = LSB.</summary>
    public int? BitIndex { get; set; }
    /// <summary>OPC UA only.</summary>
    public string NodeId { get; set; } = "";

    public TagDataType DataType { get; set; } = TagDataType.Float32;
    public ByteOrder ByteOrder { get; set; }
    public int Length { get; set; }

    /// <summary>Raw → engineering: eng = raw × gain + offset.</summary>
    public double Gain { get; set; } = 1;
    public double Offset { get; set; }
    public string Unit { get; set; } = "";
    public int Decimals { get; set; } = 2;
    public bool Writable { get; set; }
    /// <summary>Range of a scaled engineering point (null field = no
    /// range).</summary>
    public double? EngLow { get; set; }
    public double? EngHigh { get; set; }
    /// <summary>Write-validation bounds for writable points (null = unbounded).
    /// </summary>
    public double? WriteMin { get; set; }
    public double? WriteMax { get; set; }
    /// <summary>Whether instantiated tags are logged.</summary>
    public bool Log { get; set; } = true;
}

/// <summary>Default alarm rule for a template tag.</summary>
public class TemplateAlarmDto
{
    public string Name { get; set; } = "";
    /// <summary>Names a declared <see cref="TemplateTagDto.Name"/>.
    /// </summary>
    public string Tag { get; set; } = "";
    public string ConditionType { get; set; } = "Boolean";
    public string Priority { get; set; } = "High";
    public double Limit { get; set; }
    public double Deadband { get; set; }
    public int OnDelaySec { get; set; }
    public bool AlarmWhenTrue { get; set; } = true;
}

/// <summary>Instantiation request: copy the template's points onto the
/// chosen device with a tag-name <see cref="Prefix"/> and, optionally,
/// its default alarm rules.</summary>
public class ApplyTemplateRequest
{
    public int    DeviceId     { get; set; }
    public bool   CreateAlarms { get; set; }
    public string Prefix       { get; set; } = "";
}

/// <summary>Outcome of applying a template.</summary>
public class ApplyTemplateResult
{
    public int          TagsCreated   { get; set; }
    public int          AlarmsCreated { get; set; }
    public List<string> Errors        { get; set; } = [];
}

/// <summary>Pure rules for validating templates and converting between
/// templates and tags.</summary>
public static class DeviceTemplateRules
{
    public static List<string> Validate(DeviceTemplateDto t)
    {
        var errors = new List<string>();
        if (t.Format != "torroria-device-template")
            errors.Add("Not a Torroria device template (format).");
        if (string.IsNullOrWhiteSpace(t.Key) || t.Key.Length > 60
            || !t.Key.All(c => char.IsLetterOrDigit(c) || c is '-' or '_'))
            errors.Add("Key must be 1-60 letters, digits, - or _.");
        if (string.IsNullOrWhiteSpace(t.Manufacturer) || string.IsNullOrWhiteSpace(t.Model))
            errors.Add("Manufacturer and model are required.");
        if (t.Tags.Count == 0)
            errors.Add("A template needs at least one tag.");
        if (t.Tags.Count > 2000)
            errors.Add("A template can hold at most 2000 tags.");

        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var tag in t.Tags)
            if (!names.Add(tag.Name))
                errors.Add($"Duplicate tag name '{tag.Name}'.");
        foreach (var alarm in t.Alarms)
            if (!names.Contains(alarm.Tag))
                errors.Add($"Alarm '{alarm.Name}' refers to unknown tag '{alarm.Tag}'.");

        return errors;
    }

    /// <summary>The instantiated tag the device creates, with the prefix
    /// prepended to the template name.</summary>
    public static TagDto ToTag(TemplateTagDto t, int deviceId, string prefix, int scanRateMs) => new()
    {
        Name           = prefix + t.Name,
        DeviceId       = deviceId,
        Description    = t.Description,
        RegisterType   = t.RegisterType,
        Address        = t.Address,
        BitIndex       = t.BitIndex,
        NodeId         = t.NodeId,
        DataType       = t.DataType,
        ByteOrder      = t.ByteOrder,
        Length         = t.Length,
        ScalingType    = t.Gain != 1d || t.Offset != 0d ? ScalingType.ScaleOffset : ScalingType.None,
        Gain           = t.Gain,
        Offset         = t.Offset,
        Unit           = t.Unit,
        Decimals       = t.Decimals,
        EngLow         = t.EngLow,
        EngHigh        = t.EngHigh,
        Access         = t.Writable ? TagAccess.ReadWrite : TagAccess.ReadOnly,
        WriteMin       = t.WriteMin,
        WriteMax       = t.WriteMax,
        // Logged tags log on change; string tags are never logged this way.
        LogMode        = t.Log && t.DataType != TagDataType.String ? LogMode.OnChange : LogMode.Disabled,
        LogIntervalMs  = scanRateMs,
        LogMaxIntervalSec = 600,
        IsEnabled      = true,
        TileSize       = "medium",
        ShowOnDashboard = t.Log,
    };

    /// <summary>Export side of the round-trip: a device's tags back to
    /// template form (names relative to the shared prefix so
    /// instantiation can re-apply one).</summary>
    public static DeviceTemplateDto FromDevice(
        DeviceDto d,
        IEnumerable<TagDto> tags,
        string key,
        string manufacturer,
        string model)
    {
        var all    = tags.ToList();
        var prefix = CommonPrefix(all.Select(t => t.Name).ToList());
        return new DeviceTemplateDto
        {
            Key          = key,
            Manufacturer = manufacturer,
            Model        = model,
            Category     = "Other",
            Protocols    = [d.Protocol],
            Description  = $"Exported from device '{d.Name}'.",
            Tags         = all.Select(t => new TemplateTagDto
            {
                Name         = t.Name[prefix.Length..],
                Description  = t.Description,
                RegisterType = t.RegisterType,
                Address      = t.Address,
                BitIndex     = t.BitIndex,
                NodeId       = t.NodeId,
                DataType     = t.DataType,
                ByteOrder    = t.ByteOrder,
                Length       = t.Length,
                Gain         = t.ScalingType == ScalingType.ScaleOffset ? t.Gain : 1,
                Offset       = t.ScalingType == ScalingType.ScaleOffset ? t.Offset : 0,
                Unit         = t.Unit,
                Decimals     = t.Decimals,
                EngLow       = t.EngLow,
                EngHigh      = t.EngHigh,
                Writable     = t.Access == TagAccess.ReadWrite,
                WriteMin     = t.WriteMin,
                WriteMax     = t.WriteMax,
                Log          = t.LogMode != LogMode.Disabled,
            }).ToList(),
        };
    }

    /// <summary>Longest common prefix of all names, cut back to its last
    /// underscore so segments stay whole (CLXB_PWR_ / CLXB_ALM_ share
    /// "CLXB_"), case-insensitively; "" for a single tag.</summary>
    private static string CommonPrefix(List<string> names)
    {
        if (names.Count < 2) return "";
        var prefix = names[0];
        foreach (var name in names.Skip(1))
        {
            var i = 0;
            while (i < prefix.Length && i < name.Length
                   && char.ToUpperInvariant(prefix[i]) == char.ToUpperInvariant(name[i]))
                i++;
            prefix = prefix[..i];
        }
        var cut = prefix.LastIndexOf('_');
        return cut < 0 ? "" : prefix[..(cut + 1)];
    }
}
