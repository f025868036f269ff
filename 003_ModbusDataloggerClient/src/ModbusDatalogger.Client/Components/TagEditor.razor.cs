/*
 * Renders a slide-over drawer that edits one TagDto in place, split into tabs for identity, the
 * protocol-specific address, scaling, historian logging, alarm rules, write access with the
 * dashboard tile, and the places that reference the tag. The parent owns both the tag and the
 * saving: every input writes straight into the Tag object it passed in, Save runs the client-side
 * checks and then hands that same object back through OnSave, and closing only raises OnClose. The
 * editor fetches only two things itself through ApiClient: alarm rules, when a saved tag is
 * loaded, and references, the first time the Used by tab is opened. Fields that depend on each
 * other (address text, register table, data type, bit index, access) are kept consistent by the
 * change handlers as the user edits. The markup is built by hand in BuildRenderTree, with one
 * switch branch per tab and a shared header and footer.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ModbusDatalogger.Client.Services;
using ModbusDatalogger.Contracts;

namespace ModbusDatalogger.Client.Components;

/// <summary>
/// Slide-over editor for one tag: identity, address, data type, scaling, logging, alarms,
/// write access and the tile that puts it on the dashboard.
/// </summary>
public class TagEditor : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    /// <summary>
    /// Serves the alarm-rule list, the add and delete calls and the lazily fetched reference list;
    /// the tag itself is never saved from here, only handed back through OnSave.
    /// </summary>
    [Inject] private ApiClient Api { get; set; } = default!;

    /// <summary>The tag being edited (Id 0 = create).</summary>
    [Parameter, EditorRequired] public TagDto Tag { get; set; } = new();
    /// <summary>
    /// Chooses which Address branch is rendered (internal definition, PLC symbol, MQTT topic, OPC
    /// UA node id, or the register table and address pair in the final else). It is also passed to
    /// TagRules for validation, allowed data types and whether addresses are symbolic.
    /// </summary>
    [Parameter] public DeviceProtocol Protocol { get; set; }
    /// <summary>
    /// Only shown in the header line next to 'Tag' or 'New tag'; it plays no part in validation or
    /// saving.
    /// </summary>
    [Parameter] public string DeviceName { get; set; } = "";
    /// <summary>The device's default scan rate, shown when a tag has none of its own.</summary>
    [Parameter] public int DeviceScanRateMs { get; set; } = 1000;
    /// <summary>
    /// Numbering style for the register address box: it drives ModbusAddress.Format and TryParse
    /// and picks the placeholder text, so the same stored register can be displayed and typed
    /// differently depending on this value.
    /// </summary>
    [Parameter] public AddressStyle Style { get; set; }
    /// <summary>
    /// Folders for all devices. The folder dropdown filters them by the tag's DeviceId, while
    /// GroupLabel looks parents up in the whole list, so a parent must be present here for its name
    /// to appear in a path.
    /// </summary>
    [Parameter] public List<TagGroupDto> Groups { get; set; } = new();
    /// <summary>
    /// The device dropdown is rendered only when this holds more than one entry; with one device or
    /// none, DeviceId cannot be changed from this editor.
    /// </summary>
    [Parameter] public List<DeviceSummaryDto> Devices { get; set; } = new();
    /// <summary>Live value and quality for the header.</summary>
    [Parameter] public LiveDataPoint? Live { get; set; }
    /// <summary>
    /// Disables the whole form fieldset, hides the save button and relabels Cancel as Close. The
    /// tab bar and the footer sit outside the fieldset, so navigating between tabs and closing
    /// still work.
    /// </summary>
    [Parameter] public bool ReadOnly { get; set; }
    /// <summary>
    /// Supplied by the parent while its save is in flight; it disables the save button and shows a
    /// spinner inside it, but does not disable the form fields.
    /// </summary>
    [Parameter] public bool Busy { get; set; }
    /// <summary>
    /// Server-side message from the parent, shown in the footer independently of the client-side
    /// Errors list and of whether Save was pressed here.
    /// </summary>
    [Parameter] public string? Error { get; set; }
    /// <summary>Which section to open first.</summary>
    [Parameter] public string? InitialSection { get; set; }
    /// <summary>
    /// Receives the same Tag instance the parent passed in, and only after Save's address and
    /// validation checks pass.
    /// </summary>
    [Parameter] public EventCallback<TagDto> OnSave { get; set; }
    /// <summary>
    /// Raised by the backdrop, the × button, the Escape key and the Cancel/Close button. Edits
    /// already written into Tag are not reverted by this class when it fires.
    /// </summary>
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>
    /// Raised after a device dropdown change has already set Tag.DeviceId and cleared Tag.GroupId,
    /// so the parent sees the updated tag.
    /// </summary>
    [Parameter] public EventCallback<int> OnDeviceChanged { get; set; }

    /// <summary>
    /// Current tab name. It must equal one of the Sections strings exactly, since the body switch
    /// renders nothing for any other value; SelectSection and OnParametersSetAsync only ever assign
    /// such values.
    /// </summary>
    private string _section = "General";
    /// <summary>
    /// Text shown in the register address box. It is kept apart from Tag's address fields so an
    /// unparseable entry survives re-renders; TableChanged, TypeChanged and BitChanged rewrite it
    /// from the Tag fields, discarding anything typed.
    /// </summary>
    private string _addressText = "";
    /// <summary>
    /// Parse message for _addressText. While non-null it replaces the address hint, blocks Save and
    /// makes Save switch to the Address tab.
    /// </summary>
    private string? _addressError;
    /// <summary>
    /// Raw input for the scaling preview only; it is never written into Tag and is reset whenever
    /// the editor initialises for a tag.
    /// </summary>
    private double _testRaw;
    /// <summary>
    /// Id of the tag the editor was last initialised for; it starts at -1 so the first parameter
    /// set always runs the initialisation.
    /// </summary>
    private int _loadedFor = -1;
    /// <summary>
    /// Set by the first Save attempt so footer validation stays hidden until then; nothing in this
    /// class clears it again, even when a different tag is loaded.
    /// </summary>
    private bool _touched;
    /// <summary>
    /// Root aside element captured during rendering and focused once after the first render.
    /// </summary>
    private ElementReference _root;

    /// <summary>The sections of the editor, in tab order.</summary>
    private static readonly string[] Sections = ["General", "Address", "Scaling", "Logging", "Alarms", "Access", "Used by"];


    /// <summary>True while a tag is being created (no id yet).</summary>
    private bool IsNew => Tag.Id == 0;

    /// <summary>Client-side problems the UI shows before the user saves.</summary>
    public List<string> Errors => TagRules.Validate(Tag, Protocol);

    /// <summary>
    /// Blazor calls this after every parameter update from the parent. A tag with Id 0 never passes
    /// the guard below, so while creating, each parent re-render runs the whole block again and
    /// resets the tab, the address text, the address error and the test value.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Re-initialise only when the underlying tag changes, not on every parent render
        // (which would wipe whatever section the user navigated to).
        if (_loadedFor == Tag.Id && Tag.Id != 0) return;
        _loadedFor = Tag.Id;

        // An unknown or null InitialSection falls back to General; Contains here is an exact,
        // case-sensitive match against the Sections strings.
        _section = InitialSection is not null && Sections.Contains(InitialSection)
            ? InitialSection : "General";
        // Seeds the address box from the stored register fields in the current Style, and the next
        // line drops any parse message left over from a previous tag.
        _addressText = ModbusAddress.Format(Tag.RegisterType, Tag.Address, Tag.BitIndex, Style);
        _addressError = null;
        // The test raw value starts mid-span for the two-point scalings: with RawHigh 27648 the
        // preview opens at 13824. Every other scaling starts at 100. RawLow is not used in this
        // midpoint.
        _testRaw = Tag.ScalingType is ScalingType.Linear or ScalingType.SquareRoot
            ? Tag.RawHigh / 2.0 : 100.0;
        // References and rules belong to the previously shown tag, so both are dropped here;
        // references are refetched lazily by SelectSection only when Used by is opened.
        _refs = null;
        _rules = [];
        // Rules are only fetched for saved tags. Because this call is awaited, Blazor renders once
        // before the fetch completes and again afterwards, so the Alarms tab count can appear a
        // moment later.
        if (!IsNew) await LoadRulesAsync();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs only on the first render of this component instance. The aside has tabindex -1 so
        // it can receive focus; any failure of the focus call is swallowed, which makes focusing
        // best-effort rather than required.
        if (firstRender)
        {
            // Move focus into the drawer so keyboard users land on it.
            try { await _root.FocusAsync(); } catch { }
        }
    }

    // ---- Used by --------------------------------------------------------

    private List<TagReferenceDto>? _refs;

    /// <summary>
    /// Switching tabs is plain state; only the Used by tab triggers a fetch, and only when no
    /// reference list is cached and the tag has been saved.
    /// </summary>
    private async Task SelectSection(string s)
    {
        _section = s;
        // Because _refs stays non-null after the first fetch, later visits reuse the same list
        // until OnParametersSetAsync resets it for another tag. While the request is running the
        // tab shows the skeleton placeholder.
        if (s == "Used by" && _refs is null && !IsNew)
        {
            var r = await Api.GetTagReferencesAsync(Tag.Id);
            // A response without data is treated as an empty list, which renders the 'not
            // referenced' message instead of leaving the skeleton showing.
            _refs = r.Data ?? [];
        }
    }

    // ---- Alarms ---------------------------------------------------------

    private List<AlarmRule> _rules = [];
    /// <summary>
    /// Form model for the add-alarm row; it starts as a High condition with High priority and is
    /// reset to these defaults after each successful save.
    /// </summary>
    private AlarmRule _newRule = new() { ConditionType = "High", Priority = "High" };
    /// <summary>
    /// When set, the Alarms tab shows only this message instead of the rule list and the add form.
    /// </summary>
    private string? _alarmsError;
    /// <summary>
    /// Disables the Add alarm button for the duration of the save call so the same rule is not
    /// submitted twice.
    /// </summary>
    private bool _ruleBusy;

    /// <summary>
    /// Fetches every alarm rule and keeps those whose Tag field matches the current Tag.Name
    /// ignoring case, so rules are linked by name, not by id. A name edited but not yet saved is
    /// what the next reload filters by.
    /// </summary>
    private async Task LoadRulesAsync()
    {
        var r = await Api.GetAlarmRulesAsync();
        // On failure the previous _rules are left in place; the message, or the fixed fallback
        // text when the response has none, hides them because the Alarms tab renders only the
        // error.
        if (!r.Success)
        {
            _alarmsError = r.Message ?? "Alarms are not available in this license edition.";
            return;
        }
        _alarmsError = null;
        // Null Data becomes an empty list. For example, rules whose Tag is 'tt101' and 'TT101'
        // both match a tag named TT101, while 'TT101_A' does not.
        _rules = (r.Data ?? []).Where(x => string.Equals(x.Tag, Tag.Name, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>Short suffix for a generated rule name, e.g. "Temperature H".</summary>
    private static string RuleShortName(string c) => c switch
    {
        "HighHigh" => "HH", "High" => "H", "Low" => "L", "LowLow" => "LL",
        "Boolean" => "state", "NoData" => "no data", "RateOfChange" => "rate", _ => "deviation",
    };

    /// <summary>
    /// Saves _newRule for this tag and then reloads the list from the server. The rule is bound to
    /// the tag by its name at the moment of the call.
    /// </summary>
    private async Task AddRule()
    {
        _ruleBusy = true;
        _newRule.Tag = Tag.Name;
        // A blank name, or the literal 'New Alarm', is replaced by the tag name plus
        // RuleShortName: tag Temperature with condition HighHigh becomes 'Temperature HH', and
        // Deviation becomes 'Temperature deviation'. Any other typed name is kept.
        if (string.IsNullOrWhiteSpace(_newRule.Name) || _newRule.Name == "New Alarm")
            _newRule.Name = Tag.Name + " " + RuleShortName(_newRule.ConditionType);
        var r = await Api.SaveAlarmRuleAsync(_newRule);
        // The busy flag is cleared before success is checked, so the button re-enables on both
        // outcomes.
        _ruleBusy = false;
        if (!r.Success)
        {
            // On failure the form keeps its values, including a generated name, so the user can
            // correct them and retry.
            _alarmsError = r.Message ?? "Could not save the alarm.";
            return;
        }
        // The form is reset only after a successful save, so the next rule starts again from a
        // High condition with High priority.
        _newRule = new AlarmRule { ConditionType = "High", Priority = "High" };
        await LoadRulesAsync();
    }

    /// <summary>
    /// Deletes by rule id and then reloads from the server rather than removing the row locally;
    /// the reloaded list, not the delete response, decides what remains shown.
    /// </summary>
    private async Task DeleteRule(AlarmRule r)
    {
        await Api.DeleteAlarmRuleAsync(r.Id);
        await LoadRulesAsync();
    }

    /// <summary>A readable one-liner for an existing rule.</summary>
    private static string RuleText(AlarmRule r) => r.ConditionType switch
    {
        "High" or "HighHigh" => $"> {r.Limit}",
        "Low" or "LowLow" => $"< {r.Limit}",
        "Boolean" => r.AlarmWhenTrue ? "when on" : "when off",
        "NoData" => $"no update for {r.NoDataSeconds} s",
        "RateOfChange" => $"changes faster than {r.Limit}/min",
        "Deviation" => $"|value − {r.Setpoint}| > {r.Limit}",
        _ => r.ConditionType,
    };

    // ---- Event wiring ----------------------------------------------------

    private async Task DeviceChanged(ChangeEventArgs e)
    {
        // Non-numeric option values are ignored and leave the tag unchanged, so the parent is not
        // notified either.
        if (!int.TryParse(e.Value?.ToString(), out var deviceId)) return;
        Tag.DeviceId = deviceId;
        // Folders belong to a device (the folder list is filtered by DeviceId), so the old folder
        // is cleared rather than carried across; the tag sits at the device root until another
        // folder is chosen.
        Tag.GroupId = null;
        // The parent hears about the change only after Tag already carries the new device and no
        // folder.
        await OnDeviceChanged.InvokeAsync(deviceId);
    }

    /// <summary>
    /// A pasted or retyped address updates the underlying fields immediately, so the data
    /// type and access lists track it (e.g. a bit address pre-selects Bool), instead of waiting for
    /// Save. Unparseable text is kept as typed and reported below the field.
    /// </summary>
    private void AddressChanged(ChangeEventArgs e)
    {
        // Null input is treated as empty text, which then goes through TryParse like any other
        // entry.
        _addressText = e.Value?.ToString() ?? "";
        if (ModbusAddress.TryParse(_addressText, Style, Tag.RegisterType, out var p, out var error))
        {
            Tag.RegisterType = p.Type;
            Tag.Address = p.Address;
            Tag.BitIndex = p.Bit;
            // A parsed bit suffix or a bit table forces Bool; for any other register address the
            // current data type, such as Float32, is left as it was.
            if (p.Bit is not null || TagRules.IsBitTable(p.Type)) Tag.DataType = TagDataType.Bool;
            // Switching onto a read-only table: don't leave write access behind.
            if (!TagRules.IsWritableTable(p.Type)) Tag.Access = TagAccess.ReadOnly;
            // The message is cleared only on a successful parse; a failed parse leaves Tag's
            // previous address fields unchanged while the box keeps the bad text.
            _addressError = null;
        }
        else
        {
            _addressError = error;
        }
    }

    /// <summary>Explicit table dropdown. Coils/inputs are inherently bits.</summary>
    private void TableChanged(ChangeEventArgs e)
    {
        // Option values are RegisterType enum names, so parsing the option's value string recovers
        // the table; any other value is ignored.
        if (!Enum.TryParse<RegisterType>(e.Value?.ToString(), out var t)) return;
        Tag.RegisterType = t;
        // Coils and discrete inputs hold single bits, so the type becomes Bool and any bit index
        // within a register is dropped.
        if (TagRules.IsBitTable(t))
        {
            Tag.DataType = TagDataType.Bool;
            Tag.BitIndex = null;
        }
        else if (Tag.DataType == TagDataType.Bool && Tag.BitIndex is null)
        {
            // Any Bool without a bit index falls back to Int16 on a register table, for example
            // after coming off a coil; a Bool that has a bit index keeps both its type and bit.
            Tag.DataType = TagDataType.Int16;
        }
        // Input tables are read-only by definition.
        if (!TagRules.IsWritableTable(t)) Tag.Access = TagAccess.ReadOnly;
        // Reformatting replaces whatever was in the box, including unparseable text, so the error
        // line is cleared alongside it.
        _addressText = ModbusAddress.Format(Tag.RegisterType, Tag.Address, Tag.BitIndex, Style);
        _addressError = null;
    }

    private void TypeChanged(ChangeEventArgs e)
    {
        // Non-Bool types drop any bit index, since only Bool tags on register tables offer the bit
        // selector.
        if (!Enum.TryParse<TagDataType>(e.Value?.ToString(), out var t)) return;
        Tag.DataType = t;
        if (t != TagDataType.Bool) Tag.BitIndex = null;
        if (t == TagDataType.String)
        {
            // String tags get a length of 10 when none is set; logging is switched off and access
            // forced to read-only, matching the Logging tab, which disables every mode except
            // Disabled for strings.
            if (Tag.Length <= 0) Tag.Length = 10;
            Tag.LogMode = LogMode.Disabled;
            Tag.Access = TagAccess.ReadOnly;
        }
        // The address text is rebuilt because clearing BitIndex changes what Format produces for
        // the box.
        _addressText = ModbusAddress.Format(Tag.RegisterType, Tag.Address, Tag.BitIndex, Style);
    }

    private void BitChanged(ChangeEventArgs e)
    {
        // The empty 'Whole register' option fails int.TryParse and sets BitIndex to null;
        // otherwise the option's value from 0 to 15 is stored, and the box is reformatted to
        // include it.
        Tag.BitIndex = int.TryParse(e.Value?.ToString(), out var b) ? b : null;
        _addressText = ModbusAddress.Format(Tag.RegisterType, Tag.Address, Tag.BitIndex, Style);
    }

    /// <summary>Placeholder in the address box for the active numbering style.</summary>
    private string AddressPlaceholder => Style switch
    {
        AddressStyle.Modicon => "40001, 30005, 40101.3",
        AddressStyle.OneBased => "HR 1, IR 5",
        _ => "HR 0, IR 4",
    };

    /// <summary>Echo of what the text in the box resolves to.</summary>
    private string AddressExplain =>
        $"{ModbusAddress.TableName(Tag.RegisterType)} {Tag.Address} (protocol address)" +
        (Tag.BitIndex is null ? "" : $", bit {Tag.BitIndex}");

    /// <summary>What the chosen byte order means for this register type.</summary>
    private string ByteOrderExplain
    {
        get
        {
            // Byte order matters for values spanning more than one register, and the two
            // byte-swapping orders matter even inside one register. So Int16 with CDAB, when
            // WordCount reports one word, explains as 'single register', while Int16 with BADC
            // explains the byte swap.
            var multi = TagRules.WordCount(Tag.DataType, Tag.Length) > 1
                        || Tag.ByteOrder is ByteOrder.BADC or ByteOrder.DCBA;
            return multi
                ? Tag.ByteOrder switch
                {
                    ByteOrder.CDAB => "low word first",
                    ByteOrder.BADC => "bytes swapped inside each register",
                    ByteOrder.DCBA => "low word first, bytes swapped",
                    _ => "high word first",
                }
                : "single register";
        }
    }

    // ---- Preview ---------------------------------------------------------

    private string PreviewText
    {
        get
        {
            try
            {
                // Runs Scaling.ToEngineering on the test raw value at every render with the
                // current, possibly half-edited scaling fields; any exception from it shows N/A
                // instead of breaking the render.
                var v = Scaling.ToEngineering(Tag, _testRaw);
                // Decimals is clamped to 0-10 for the format string: Decimals 3 gives N3, so
                // 12.3456 shows as 12.346 with grouping in the current culture, while 15 becomes
                // N10 and -1 becomes N0.
                return v.ToString("N" + Math.Clamp(Tag.Decimals, 0, 10));
            }
            catch { return "N/A"; }
        }
    }

    /// <summary>
    /// Captions for the scaling buttons; any ScalingType value not listed here is labelled 'None'.
    /// </summary>
    private static string ScalingLabel(ScalingType s) => s switch
    {
        ScalingType.Linear => "Linear (2-point)",
        ScalingType.ScaleOffset => "Gain + offset",
        ScalingType.SquareRoot => "Square root",
        _ => "None",
    };

    /// <summary>
    /// Public so other views can reuse these captions. The register counts in the labels are text
    /// only; the editor's own footprint hint comes from TagRules.WordCount. Unlisted values fall
    /// back to the enum name.
    /// </summary>
    public static string TypeLabel(TagDataType t) => t switch
    {
        TagDataType.Bool => "Bool",
        TagDataType.Int16 => "Int16 (signed 16-bit)",
        TagDataType.UInt16 => "UInt16 (unsigned 16-bit)",
        TagDataType.Int32 => "Int32 (2 registers)",
        TagDataType.UInt32 => "UInt32 (2 registers)",
        TagDataType.Int64 => "Int64 (4 registers)",
        TagDataType.UInt64 => "UInt64 (4 registers)",
        TagDataType.Float32 => "Float32 / Real (2 registers)",
        TagDataType.Float64 => "Float64 / LReal (4 registers)",
        TagDataType.Bcd16 => "BCD 4-digit",
        TagDataType.Bcd32 => "BCD 8-digit (2 registers)",
        TagDataType.String => "String (ASCII)",
        _ => t.ToString(),
    };

    /// <summary>Full path of a group for the dropdown, e.g. "Area 1 / Plant 2".</summary>
    private string GroupLabel(TagGroupDto g)
    {
        // Builds the path root-first by walking ParentId up through Groups and inserting each
        // parent at the front: for 'Plant 2' whose parent is 'Area 1', the result is 'Area 1 /
        // Plant 2'.
        var parts = new List<string> { g.Name };
        var cur = g;
        var guard = 0;
        // The guard stops after at most 16 parent hops, so a cycle in ParentId links cannot loop
        // forever; a deeper chain shows only its lowest 17 names.
        while (cur.ParentId is not null && guard++ < 16)
        {
            var parent = Groups.FirstOrDefault(x => x.Id == cur.ParentId);
            // A parent missing from Groups ends the path at the last name found instead of
            // failing.
            if (parent is null) break;
            parts.Insert(0, parent.Name);
            cur = parent;
        }
        return string.Join(" / ", parts);
    }

    // ---- Save / close ----------------------------------------------------

    private async Task Save()
    {
        // Marking the form touched first makes the footer show validation from the next render on,
        // even when this save is blocked below.
        _touched = true;
        // The address error is checked before Errors because a rejected address text leaves Tag's
        // address fields at their last good values, which validation alone would not flag.
        if (_addressError is not null) { _section = "Address"; return; }   // follow the error
        if (Errors.Count > 0) return;           // errors shown under the button
        // The parent gets the edited object itself; whether it is saved, and whether Busy and
        // Error are set meanwhile, is up to the parent.
        await OnSave.InvokeAsync(Tag);
    }

    /// <summary>
    /// Only notifies the parent; the drawer does not hide itself and depends on the parent removing
    /// it.
    /// </summary>
    private Task Close() => OnClose.InvokeAsync();

    /// <summary>
    /// Attached to the aside's keydown, so Escape closes the editor from any focused control inside
    /// the drawer; every other key is ignored.
    /// </summary>
    private Task OnKey(KeyboardEventArgs e) =>
        e.Key == "Escape" ? Close() : Task.CompletedTask;

    private string? DefinitionError()
    {
        // A blank definition is not reported as an error; the hint line then shows the syntax
        // summary from DefinitionSummary instead.
        if (string.IsNullOrWhiteSpace(Tag.NodeId)) return null;
        if (!InternalTags.TryParse(Tag.NodeId, out _, out var error)) return error;
        return null;
    }

    /// <summary>One-line explanation of whatever value is in the box.</summary>
    private string DefinitionSummary()
    {
        // When parsing fails, including the blank case that DefinitionError lets through, the hint
        // lists the accepted definition forms instead of describing the tag.
        if (!InternalTags.TryParse(Tag.NodeId, out var d, out _))
            return "= expression, total(rate, h), runhours(condition), count(condition) or memory(initial).";
        // With no referenced tag names the suffix is empty; otherwise the names are joined with
        // commas after 'Reads' and appended to each kind's description.
        var refsText = InternalTags.References(Tag.NodeId);
        var reads = refsText.Count == 0 ? "" : $" Reads {string.Join(", ", refsText)}.";
        // Totalisers name their rate base from TimeBaseSeconds: 1 gives second, 60 minute, 86400
        // day, and any other value, such as 3600 or 7200, is described as hour. Kinds not listed
        // fall through to the memory text.
        return d.Kind switch
        {
            InternalTagKind.Expression => $"Calculated every scan.{reads}",
            InternalTagKind.Totaliser =>
                "Totaliser (rate per " + (d.TimeBaseSeconds == 1 ? "second" : d.TimeBaseSeconds == 60 ? "minute" : d.TimeBaseSeconds == 86400 ? "day" : "hour") +
                "); kept across restarts; write to reset." + reads,
            InternalTagKind.RunHours => $"Running hours while the condition is true; kept across restarts; write to preset.{reads}",
            InternalTagKind.Count => $"Counts false → true transitions; kept across restarts; write to reset.{reads}",
            _ => "Memory value. Set by operators, scripts or writes; kept across restarts.",
        };
    }

    /// <summary>Expression tags are calculated and cannot be written; totalisers, counters,
    /// run-hours and memory tags can. Unparseable definitions count as writable.</summary>
    private bool InternalWritable()
    {
        // Drives the Access tab for internal tags: a parse failure returns true so the write
        // controls stay available, otherwise the parsed definition's Writable flag decides.
        return !InternalTags.TryParse(Tag.NodeId, out var d, out _) || d.Writable;
    }


    /// <summary>PLC device symbols: Logix tag names or S7 addresses checked against the data type.</summary>
    private string? PlcAddressError()
    {
        // Blank symbols are not flagged here; the hint line with examples is shown instead.
        if (string.IsNullOrWhiteSpace(Tag.NodeId)) return null;
        // Only called from the SiemensS7/EtherNetIp branch, so any protocol other than EtherNetIp
        // reaching the lines below is treated as an S7 address.
        if (Protocol == DeviceProtocol.EtherNetIp)
            return LogixTags.Validate(Tag.NodeId);   // readable name: any valid ControlLogix symbol
        // An S7 address is parsed first and then checked against the chosen data type, so the
        // error can appear or vanish when only the data type changes.
        if (!S7Addresses.TryParse(Tag.NodeId, out var a, out var error)) return error;
        return S7Addresses.CheckType(a, Tag.DataType);
    }

    // ---- Markup ----------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals per call site and are reused on every loop
        // iteration; the renderer diffs by them, so new markup should get its own unique constants
        // rather than computed values.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "drawer-backdrop");
        // Clicking the backdrop outside the drawer closes it, exactly like Cancel, without saving.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.CloseElement();
        builder.AddMarkupContent(3, "\n");
        builder.OpenElement(4, "aside");
        builder.AddAttribute(5, "class", "drawer");
        builder.AddAttribute(6, "role", "dialog");
        builder.AddAttribute(7, "aria-modal", "true");
        builder.AddAttribute(8, "aria-labelledby", "tag-editor-title");
        builder.AddAttribute(9, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        // tabindex -1 makes the aside focusable from code without adding it to the keyboard tab
        // order, which the focus call in OnAfterRenderAsync relies on.
        builder.AddAttribute(10, "tabindex", "-1");
        // Stores the rendered aside in _root; the reference is only usable after rendering, which
        // is why focusing happens in OnAfterRenderAsync.
        builder.AddElementReferenceCapture(11, value => _root = value);

        // Header: title and close button
        builder.OpenElement(12, "header");
        builder.AddAttribute(13, "class", "drawer-header");
        builder.OpenElement(14, "div");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "drawer-kicker");
        builder.AddContent(17, IsNew ? "New tag" : "Tag");
        builder.AddMarkupContent(18, " · ");
        builder.AddContent(19, DeviceName);
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n");
        builder.OpenElement(21, "h3");
        builder.AddAttribute(22, "id", "tag-editor-title");
        // The title follows the name field live, because that input writes on every keystroke; a
        // blank or whitespace name shows 'Untitled tag'.
        builder.AddContent(23, string.IsNullOrWhiteSpace(Tag.Name) ? "Untitled tag" : Tag.Name);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n");
        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "type", "button");
        builder.AddAttribute(27, "class", "modal-close");
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(29, "aria-label", "Close editor");
        builder.AddContent(30, "×");
        builder.CloseElement();
        builder.CloseElement();

        // Live value
        if (Live is not null)
        {
            // The live block is rendered only when the parent supplies a data point, so a new tag
            // normally has none.
            builder.OpenElement(31, "div");
            // Any non-good quality adds the bad class; the quality text is also lower-cased into a
            // q- class further down.
            builder.AddAttribute(32, "class", "drawer-live " + (Live.IsGood ? "" : "bad"));
            builder.AddMarkupContent(33, "<span class=\"text-muted\">Live</span>\n");
            builder.OpenElement(34, "strong");
            builder.AddAttribute(35, "class", "font-mono");
            // Prefers the supplied Text; otherwise formats Value, with Bool tags using '0' so 1
            // prints as 1, and other types using the clamped Decimals, as in the scaling preview.
            builder.AddContent(36, Live.Text ?? Live.Value.ToString(
                Tag.DataType != TagDataType.Bool ? "N" + Math.Clamp(Tag.Decimals, 0, 10) : "0"));
            builder.CloseElement();
            builder.AddContent(37, " ");
            builder.OpenElement(38, "span");
            builder.AddContent(39, Live.Unit);
            builder.CloseElement();
            builder.AddMarkupContent(40, "\n");
            builder.OpenElement(41, "span");
            builder.AddAttribute(42, "class", "quality q-" + Live.Quality.ToLowerInvariant());
            builder.AddContent(43, Live.Quality);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Section tabs
        builder.OpenElement(44, "nav");
        // The tab bar is outside the fieldset, so ReadOnly does not stop navigation between tabs.
        builder.AddAttribute(45, "class", "drawer-tabs");
        builder.AddAttribute(46, "role", "tablist");
        // One button per Sections entry, in array order, so Sections also defines the visible tab
        // order.
        foreach (var s in Sections)
        {
            builder.OpenElement(47, "button");
            builder.AddAttribute(48, "type", "button");
            builder.AddAttribute(49, "role", "tab");
            builder.AddAttribute(50, "aria-selected", _section == s);
            builder.AddAttribute(51, "class", _section == s ? "active" : "");
            // The lambda captures this iteration's s; clicking awaits SelectSection and then
            // re-renders the component.
            builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectSection(s)));
            builder.AddContent(53, s);
            // The Alarms tab shows the loaded rule count, e.g. 'Alarms (3)'; nothing is appended
            // while the list is empty or not yet loaded.
            builder.AddContent(54, s == "Alarms" && _rules.Count > 0 ? $" ({_rules.Count})" : "");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(55, "\n\n");

        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "drawer-body");
        builder.OpenElement(58, "fieldset");
        // Disabling the fieldset disables every form control inside it, including the example and
        // tile-colour buttons, while the header, tabs and footer remain usable.
        builder.AddAttribute(59, "disabled", ReadOnly);
        builder.AddAttribute(60, "class", "settings-form");

        // One branch per Sections string; an unmatched _section renders an empty body but still
        // shows the footer.
        switch (_section)
        {
            case "General":
                builder.OpenElement(61, "div");
                builder.AddAttribute(62, "class", "form-group");
                builder.AddMarkupContent(63, "<label class=\"form-label\" for=\"t-name\">Tag name</label>\n");
                builder.OpenElement(64, "input");
                builder.AddAttribute(65, "id", "t-name");
                builder.AddAttribute(66, "class", "form-control");
                builder.AddAttribute(67, "maxlength", "100");
                builder.AddAttribute(68, "placeholder", "e.g. TT101_Temperature");
                builder.AddAttribute(69, "value", BindConverter.FormatValue(Tag.Name));
                // The name writes on every keystroke, unlike most fields here, which commit on
                // change; this keeps the header title current while typing.
                builder.AddAttribute(70, "oninput", EventCallback.Factory.CreateBinder(this, v => Tag.Name = v, Tag.Name));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(71, "\n");
                builder.AddMarkupContent(72, "<div class=\"form-hint\">Unique across all devices. Screens, alarms, reports and MQTT use this name.</div>");
                builder.CloseElement();
                builder.AddMarkupContent(73, "\n");
                builder.OpenElement(74, "div");
                builder.AddAttribute(75, "class", "form-group");
                builder.AddMarkupContent(76, "<label class=\"form-label\" for=\"t-desc\">Description</label>\n");
                builder.OpenElement(77, "input");
                builder.AddAttribute(78, "id", "t-desc");
                builder.AddAttribute(79, "class", "form-control");
                builder.AddAttribute(80, "maxlength", "500");
                builder.AddAttribute(81, "value", BindConverter.FormatValue(Tag.Description));
                builder.AddAttribute(82, "onchange", EventCallback.Factory.CreateBinder(this, v => Tag.Description = v, Tag.Description));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(83, "\n");
                builder.OpenElement(84, "div");
                builder.AddAttribute(85, "class", "form-row");
                // With only one device the tag cannot be moved between devices here.
                if (Devices.Count > 1)
                {
                    builder.OpenElement(86, "div");
                    builder.AddAttribute(87, "class", "form-group");
                    builder.AddMarkupContent(88, "<label class=\"form-label\" for=\"t-dev\">Device</label>\n");
                    builder.OpenElement(89, "select");
                    builder.AddAttribute(90, "id", "t-dev");
                    builder.AddAttribute(91, "class", "form-control");
                    // The select shows the current DeviceId; DeviceChanged parses the chosen
                    // option's value back to an int.
                    builder.AddAttribute(92, "value", Tag.DeviceId);
                    builder.AddAttribute(93, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, DeviceChanged));
                    foreach (var device in Devices)
                    {
                        builder.OpenElement(94, "option");
                        builder.AddAttribute(95, "value", device.Id);
                        builder.AddContent(96, device.Name);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.OpenElement(97, "div");
                builder.AddAttribute(98, "class", "form-group");
                builder.AddMarkupContent(99, "<label class=\"form-label\" for=\"t-group\">Folder</label>\n");
                builder.OpenElement(100, "select");
                builder.AddAttribute(101, "id", "t-group");
                builder.AddAttribute(102, "class", "form-control");
                // A tag without a folder is shown with the empty value, which matches the '(device
                // root)' option.
                builder.AddAttribute(103, "value", Tag.GroupId?.ToString() ?? "");
                builder.AddAttribute(104, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    e => Tag.GroupId = int.TryParse(e.Value?.ToString(), out var groupId) ? groupId : null));
                builder.OpenElement(105, "option");
                builder.AddAttribute(106, "value");
                builder.AddContent(107, "(device root)");
                builder.CloseElement();
                // Only the current device's folders are offered, each labelled with its full path
                // from GroupLabel, so the list changes as soon as DeviceChanged runs.
                foreach (var group in Groups.Where(g => g.DeviceId == Tag.DeviceId))
                {
                    builder.OpenElement(108, "option");
                    builder.AddAttribute(109, "value", group.Id);
                    builder.AddContent(110, GroupLabel(group));
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(111, "\n");
                builder.AddMarkupContent(112, "<h4 class=\"form-section-title\">Engineering</h4>\n");
                builder.OpenElement(113, "div");
                builder.AddAttribute(114, "class", "form-row");
                builder.OpenElement(115, "div");
                builder.AddAttribute(116, "class", "form-group");
                builder.AddMarkupContent(117, "<label class=\"form-label\" for=\"t-unit\">Unit</label>\n");
                builder.OpenElement(118, "input");
                builder.AddAttribute(119, "id", "t-unit");
                builder.AddAttribute(120, "class", "form-control");
                builder.AddAttribute(121, "maxlength", "20");
                builder.AddAttribute(122, "placeholder", "°C, bar, m³/h…");
                builder.AddAttribute(123, "value", BindConverter.FormatValue(Tag.Unit));
                builder.AddAttribute(124, "onchange", EventCallback.Factory.CreateBinder(this, v => Tag.Unit = v, Tag.Unit));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(125, "\n");
                builder.OpenElement(126, "div");
                builder.AddAttribute(127, "class", "form-group");
                builder.AddMarkupContent(128, "<label class=\"form-label\" for=\"t-dec\">Decimals</label>\n");
                builder.OpenElement(129, "input");
                builder.AddAttribute(130, "id", "t-dec");
                builder.AddAttribute(131, "type", "number");
                builder.AddAttribute(132, "class", "form-control");
                builder.AddAttribute(133, "min", "0");
                builder.AddAttribute(134, "max", "10");
                builder.AddAttribute(135, "value", BindConverter.FormatValue(Tag.Decimals, CultureInfo.InvariantCulture));
                // Invariant culture keeps number parsing and formatting independent of the browser
                // locale, as for every numeric input in this editor.
                builder.AddAttribute(136, "onchange", EventCallback.Factory.CreateBinder(this, v => Tag.Decimals = v, Tag.Decimals, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(137, "\n");
                builder.OpenElement(138, "div");
                builder.AddAttribute(139, "class", "form-group");
                builder.AddMarkupContent(140, "<label class=\"form-label\" for=\"t-englo\">Range low</label>\n");
                builder.OpenElement(141, "input");
                builder.AddAttribute(142, "id", "t-englo");
                builder.AddAttribute(143, "type", "number");
                builder.AddAttribute(144, "step", "any");
                builder.AddAttribute(145, "class", "form-control");
                builder.AddAttribute(146, "value", BindConverter.FormatValue(Tag.EngLow, CultureInfo.InvariantCulture));
                builder.AddAttribute(147, "onchange", EventCallback.Factory.CreateBinder(this, v => Tag.EngLow = v, Tag.EngLow, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(148, "\n");
                builder.OpenElement(149, "div");
                builder.AddAttribute(150, "class", "form-group");
                builder.AddMarkupContent(151, "<label class=\"form-label\" for=\"t-enghi\">Range high</label>\n");
                builder.OpenElement(152, "input");
                builder.AddAttribute(153, "id", "t-enghi");
                builder.AddAttribute(154, "type", "number");
                builder.AddAttribute(155, "step", "any");
                builder.AddAttribute(156, "class", "form-control");
                builder.AddAttribute(157, "value", BindConverter.FormatValue(Tag.EngHigh, CultureInfo.InvariantCulture));
                builder.AddAttribute(158, "onchange", EventCallback.Factory.CreateBinder(this, v => Tag.EngHigh = v, Tag.EngHigh, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(159, "\n");
                builder.AddMarkupContent(160, "<div class=\"form-hint\">The engineering range drives gauges, trend axes and % deadbands.</div>\n");
                builder.OpenElement(161, "label");
                builder.AddAttribute(162, "class", "form-check");
                builder.AddAttribute(163, "style", "margin-top:0.75rem;");
                builder.OpenElement(164, "input");
                builder.AddAttribute(165, "type", "checkbox");
                // IsEnabled is a bool, so the checkbox binds through its checked attribute instead
                // of value.
                builder.AddAttribute(166, "checked", BindConverter.FormatValue(Tag.IsEnabled));
                builder.AddAttribute(167, "onchange", EventCallback.Factory.CreateBinder(this, v => Tag.IsEnabled = v, Tag.IsEnabled));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddMarkupContent(168, "\n");
                builder.AddMarkupContent(169, "<span>Enabled (acquired and counted against the license)</span>");
                builder.CloseElement();
                break;

            case "Address":
                // Internal tags are defined by an expression or function text held in NodeId
                // rather than by a device address.
                if (Protocol == DeviceProtocol.Internal)
                {
                    builder.OpenElement(170, "div");
                    builder.AddAttribute(171, "class", "form-group");
                    builder.AddMarkupContent(172, "<label class=\"form-label\" for=\"t-def\">Definition</label>\n");
                    builder.OpenElement(173, "input");
                    builder.AddAttribute(174, "id", "t-def");
                    builder.AddAttribute(175, "class", "form-control font-mono");
                    builder.AddAttribute(176, "value", Tag.NodeId);
                    // Definitions update on every keystroke, so the error or summary line below
                    // re-evaluates as the user types.
                    builder.AddAttribute(177, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Tag.NodeId = e.Value?.ToString() ?? string.Empty));
                    builder.AddAttribute(178, "placeholder", "= {P1_KW} + {P2_KW}");
                    builder.AddAttribute(179, "spellcheck", "false");
                    builder.CloseElement();
                    // Only one line is shown under the field: the parse error if any, otherwise
                    // the plain-language summary.
                    var definitionError = DefinitionError();
                    if (definitionError is not null)
                    {
                        builder.OpenElement(180, "div");
                        builder.AddAttribute(181, "class", "form-error");
                        builder.AddContent(182, definitionError);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(183, "div");
                        builder.AddAttribute(184, "class", "form-hint");
                        builder.AddContent(185, DefinitionSummary());
                        builder.CloseElement();
                    }
                    builder.OpenElement(186, "details");
                    builder.AddAttribute(187, "style", "margin-top:0.4rem;font-size:0.82rem;");
                    builder.AddMarkupContent(188, "<summary>Examples</summary>");
                    // Each example button copies its text into NodeId, replacing the current
                    // definition without confirmation.
                    foreach (var (example, meaning) in InternalTags.Examples)
                    {
                        builder.OpenElement(189, "div");
                        builder.AddAttribute(190, "style", "display:flex;gap:0.6rem;align-items:baseline;margin-top:0.25rem;");
                        builder.OpenElement(191, "button");
                        builder.AddAttribute(192, "type", "button");
                        builder.AddAttribute(193, "class", "btn btn-ghost btn-sm font-mono");
                        builder.AddAttribute(194, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Tag.NodeId = example));
                        builder.AddContent(195, example);
                        builder.CloseElement();
                        builder.AddMarkupContent(196, "\n");
                        builder.OpenElement(197, "span");
                        builder.AddAttribute(198, "class", "text-muted");
                        builder.AddContent(199, meaning);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else if (Protocol is DeviceProtocol.SiemensS7 or DeviceProtocol.EtherNetIp)
                {
                    builder.OpenElement(200, "div");
                    builder.AddAttribute(201, "class", "form-group");
                    builder.OpenElement(202, "label");
                    builder.AddAttribute(203, "class", "form-label");
                    builder.AddAttribute(204, "for", "t-plc");
                    // The same NodeId field holds either an S7 address or a controller tag name;
                    // the label, placeholder and hint switch on Protocol.
                    builder.AddContent(205, Protocol == DeviceProtocol.SiemensS7 ? "S7 address" : "Controller tag");
                    builder.CloseElement();
                    builder.AddMarkupContent(206, "\n");
                    builder.OpenElement(207, "input");
                    builder.AddAttribute(208, "id", "t-plc");
                    builder.AddAttribute(209, "class", "form-control font-mono");
                    builder.AddAttribute(210, "value", Tag.NodeId);
                    builder.AddAttribute(211, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Tag.NodeId = e.Value?.ToString() ?? string.Empty));
                    builder.AddAttribute(212, "placeholder", Protocol == DeviceProtocol.SiemensS7 ? "DB1.DBD4" : "Program:MainProgram.Tank_Level");
                    builder.AddAttribute(213, "spellcheck", "false");
                    builder.CloseElement();
                    // Re-validated on every render, so changing the data type lower on the same
                    // tab can raise or clear an S7 type mismatch.
                    var plcError = PlcAddressError();
                    if (plcError is not null)
                    {
                        builder.OpenElement(214, "div");
                        builder.AddAttribute(215, "class", "form-error");
                        builder.AddContent(216, plcError);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(217, "div");
                        builder.AddAttribute(218, "class", "form-hint");
                        builder.AddContent(219, Protocol == DeviceProtocol.SiemensS7
                            ? "DB1.DBX0.0 · DB1.DBW2 (INT/WORD) · DB1.DBD4 (DINT/DWORD/REAL) · MW20 · I0.0 · Q4.1. The data type decides how the bytes are read."
                            : "Tank_Level · Line[3].Speed · Program:MainProgram.Pump1.Running · Alarms.5 (bit 5 of a DINT)");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                else if (Protocol == DeviceProtocol.MqttSubscribe)
                {
                    builder.OpenElement(220, "div");
                    builder.AddAttribute(221, "class", "form-group");
                    builder.AddMarkupContent(222, "<label class=\"form-label\" for=\"t-mqtt\">Topic</label>\n");
                    builder.OpenElement(223, "input");
                    builder.AddAttribute(224, "id", "t-mqtt");
                    builder.AddAttribute(225, "class", "form-control font-mono");
                    builder.AddAttribute(226, "value", Tag.NodeId);
                    builder.AddAttribute(227, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Tag.NodeId = e.Value?.ToString() ?? string.Empty));
                    builder.AddAttribute(228, "placeholder", "plant/line1/temperature");
                    builder.AddAttribute(229, "spellcheck", "false");
                    builder.CloseElement();
                    // Blank topics show the format hint rather than an error; any non-blank text
                    // must parse through MqttSources to clear the error.
                    if (!string.IsNullOrWhiteSpace(Tag.NodeId) && !MqttSources.TryParse(Tag.NodeId, out _, out var mqttError))
                    {
                        builder.OpenElement(230, "div");
                        builder.AddAttribute(231, "class", "form-error");
                        builder.AddContent(232, mqttError);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddMarkupContent(233, "<div class=\"form-hint\">plant/line1/temperature (payload is the value) · plant/line1/state | $.temperature (JSON field) ·\n                                spBv1.0/Plant/DDATA/edge1/pump1 | metric:Speed (Sparkplug B)</div>");
                    }
                    builder.CloseElement();
                }
                else if (Protocol == DeviceProtocol.OpcUa)
                {
                    // OPC UA node ids are not validated in this editor and commit on change rather
                    // than on every keystroke.
                    builder.OpenElement(234, "div");
                    builder.AddAttribute(235, "class", "form-group");
                    builder.AddMarkupContent(236, "<label class=\"form-label\" for=\"t-node\">Node id</label>\n");
                    builder.OpenElement(237, "input");
                    builder.AddAttribute(238, "id", "t-node");
                    builder.AddAttribute(239, "class", "form-control font-mono");
                    builder.AddAttribute(240, "placeholder", "ns=2;s=Line1.Tank.Level");
                    builder.AddAttribute(241, "value", BindConverter.FormatValue(Tag.NodeId));
                    builder.AddAttribute(242, "onchange", EventCallback.Factory.CreateBinder(this, v => Tag.NodeId = v, Tag.NodeId));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.AddMarkupContent(243, "\n");
                    builder.AddMarkupContent(244, "<div class=\"form-hint\">Use <em>Browse</em> on the device to pick nodes from the server.</div>");
                    builder.CloseElement();
                }
                else
                {
                    // The remaining protocols use the register table plus address pair handled by
                    // TableChanged and AddressChanged.
                    builder.OpenElement(245, "div");
                    builder.AddAttribute(246, "class", "form-row");
                    builder.OpenElement(247, "div");
                    builder.AddAttribute(248, "class", "form-group");
                    builder.AddMarkupContent(249, "<label class=\"form-label\" for=\"t-table\">Register table</label>\n");
                    builder.OpenElement(250, "select");
                    builder.AddAttribute(251, "id", "t-table");
                    builder.AddAttribute(252, "class", "form-control");
                    // Option values are RegisterType names, which TableChanged parses back into
                    // the enum.
                    builder.AddAttribute(253, "value", Tag.RegisterType);
                    builder.AddAttribute(254, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, TableChanged));
                    builder.OpenElement(255, "option");
                    builder.AddAttribute(256, "value", RegisterType.HoldingRegister);
                    builder.AddContent(257, "Holding register (FC03/06/16)");
                    builder.CloseElement();
                    builder.AddMarkupContent(258, "\n");
                    builder.OpenElement(259, "option");
                    builder.AddAttribute(260, "value", RegisterType.InputRegister);
                    builder.AddContent(261, "Input register (FC04)");
                    builder.CloseElement();
                    builder.AddMarkupContent(262, "\n");
                    builder.OpenElement(263, "option");
                    builder.AddAttribute(264, "value", RegisterType.Coil);
                    builder.AddContent(265, "Coil (FC01/05)");
                    builder.CloseElement();
                    builder.AddMarkupContent(266, "\n");
                    builder.OpenElement(267, "option");
                    builder.AddAttribute(268, "value", RegisterType.DiscreteInput);
                    builder.AddContent(269, "Discrete input (FC02)");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(270, "\n");
                    builder.OpenElement(271, "div");
                    builder.AddAttribute(272, "class", "form-group");
                    builder.AddMarkupContent(273, "<label class=\"form-label\" for=\"t-addr\">Address</label>\n");
                    builder.OpenElement(274, "input");
                    builder.AddAttribute(275, "id", "t-addr");
                    builder.AddAttribute(276, "class", "form-control font-mono");
                    // Bound to _addressText rather than Tag's fields, so a mistyped address stays
                    // visible next to its error.
                    builder.AddAttribute(277, "value", _addressText);
                    // Parsed on change rather than per keystroke, so partial input does not reset
                    // the data type or access while it is being typed.
                    builder.AddAttribute(278, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, AddressChanged));
                    builder.AddAttribute(279, "placeholder", AddressPlaceholder);
                    builder.CloseElement();
                    // When the text is valid, the hint echoes the resolved table, protocol address
                    // and bit, letting the user check how the chosen numbering style was read.
                    if (_addressError is not null)
                    {
                        builder.OpenElement(280, "div");
                        builder.AddAttribute(281, "class", "form-error");
                        builder.AddContent(282, _addressError);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(283, "div");
                        builder.AddAttribute(284, "class", "form-hint");
                        builder.AddContent(285, AddressExplain);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // Data type, byte order, bit and length
                builder.OpenElement(286, "div");
                builder.AddAttribute(287, "class", "form-row");
                builder.OpenElement(288, "div");
                builder.AddAttribute(289, "class", "form-group");
                builder.AddMarkupContent(290, "<label class=\"form-label\" for=\"t-type\">Data type</label>\n");
                builder.OpenElement(291, "select");
                builder.AddAttribute(292, "id", "t-type");
                builder.AddAttribute(293, "class", "form-control");
                builder.AddAttribute(294, "value", Tag.DataType);
                builder.AddAttribute(295, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, TypeChanged));
                // The offered types depend on Protocol and RegisterType, so after TableChanged
                // moves to another table the list shows only what TagRules allows there.
                foreach (var type in TagRules.AllowedDataTypes(Protocol, Tag.RegisterType))
                {
                    builder.OpenElement(296, "option");
                    builder.AddAttribute(297, "value", type);
                    builder.AddContent(298, TypeLabel(type));
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                // Byte order is hidden for symbolic protocols, bit tables and bit-in-register
                // tags, where no register word or byte order is picked here.
                if (!TagRules.UsesSymbolicAddress(Protocol) && !TagRules.IsBitTable(Tag.RegisterType) && Tag.BitIndex is null)
                {
                    builder.OpenElement(299, "div");
                    builder.AddAttribute(300, "class", "form-group");
                    builder.AddMarkupContent(301, "<label class=\"form-label\" for=\"t-order\">Byte order</label>\n");
                    builder.OpenElement(302, "select");
                    builder.AddAttribute(303, "id", "t-order");
                    builder.AddAttribute(304, "class", "form-control");
                    // BindConverter formats the enum by name, matching the option values, and the
                    // binder parses the chosen name back into a ByteOrder.
                    builder.AddAttribute(305, "value", BindConverter.FormatValue(Tag.ByteOrder));
                    builder.AddAttribute(306, "onchange", EventCallback.Factory.CreateBinder(this, v => Tag.ByteOrder = v, Tag.ByteOrder));
                    builder.SetUpdatesAttributeName("value");
                    builder.OpenElement(307, "option");
                    builder.AddAttribute(308, "value", ByteOrder.ABCD);
                    builder.AddContent(309, "ABCD: standard (big-endian)");
                    builder.CloseElement();
                    builder.AddMarkupContent(310, "\n");
                    builder.OpenElement(311, "option");
                    builder.AddAttribute(312, "value", ByteOrder.CDAB);
                    builder.AddContent(313, "CDAB: word swap (Modicon, most meters)");
                    builder.CloseElement();
                    builder.AddMarkupContent(314, "\n");
                    builder.OpenElement(315, "option");
                    builder.AddAttribute(316, "value", ByteOrder.BADC);
                    builder.AddContent(317, "BADC: byte swap");
                    builder.CloseElement();
                    builder.AddMarkupContent(318, "\n");
                    builder.OpenElement(319, "option");
                    builder.AddAttribute(320, "value", ByteOrder.DCBA);
                    builder.AddContent(321, "DCBA: byte and word swap");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                // The bit selector appears for Bool tags on register tables only; coils and
                // discrete inputs are already single bits.
                if (Tag.DataType == TagDataType.Bool && !TagRules.UsesSymbolicAddress(Protocol) && !TagRules.IsBitTable(Tag.RegisterType))
                {
                    builder.OpenElement(322, "div");
                    builder.AddAttribute(323, "class", "form-group");
                    builder.AddMarkupContent(324, "<label class=\"form-label\" for=\"t-bit\">Bit</label>\n");
                    builder.OpenElement(325, "select");
                    builder.AddAttribute(326, "id", "t-bit");
                    builder.AddAttribute(327, "class", "form-control");
                    builder.AddAttribute(328, "value", Tag.BitIndex?.ToString() ?? "");
                    builder.AddAttribute(329, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, BitChanged));
                    builder.OpenElement(330, "option");
                    // The value-less first option maps to no bit, meaning the whole register is
                    // read and any non-zero value is true.
                    builder.AddAttribute(331, "value");
                    builder.AddMarkupContent(332, "Whole register (≠ 0 = true)");
                    builder.CloseElement();
                    // Offers bits 0 to 15 of a 16-bit register; BitChanged stores the chosen
                    // number.
                    for (var bit = 0; bit < 16; bit++)
                    {
                        builder.OpenElement(333, "option");
                        builder.AddAttribute(334, "value", bit);
                        builder.AddContent(335, "Bit ");
                        builder.AddContent(336, bit);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                // Length appears only for String tags; TypeChanged seeds it with 10 when no length
                // is set.
                if (Tag.DataType == TagDataType.String)
                {
                    builder.OpenElement(337, "div");
                    builder.AddAttribute(338, "class", "form-group");
                    builder.AddMarkupContent(339, "<label class=\"form-label\" for=\"t-len\">Length (characters)</label>\n");
                    builder.OpenElement(340, "input");
                    builder.AddAttribute(341, "id", "t-len");
                    builder.AddAttribute(342, "type", "number");
                    builder.AddAttribute(343, "class", "form-control");
                    builder.AddAttribute(344, "min", "1");
                    builder.AddAttribute(345, "max", 250);
                    builder.AddAttribute(346, "value", BindConverter.FormatValue(Tag.Length, CultureInfo.InvariantCulture));
                    builder.AddAttribute(347, "onchange", EventCallback.Factory.CreateBinder(this, v => Tag.Length = v, Tag.Length, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                // Footprint hint for address-based protocols only: a bit table always reports 1
                // bit, otherwise the count from TagRules.WordCount, followed by the
                // ByteOrderExplain text.
                if (!TagRules.UsesSymbolicAddress(Protocol))
                {
                    var bitTable = TagRules.IsBitTable(Tag.RegisterType);
                    builder.OpenElement(348, "div");
                    builder.AddAttribute(349, "class", "form-hint");
                    builder.AddContent(350, "Occupies ");
                    builder.AddContent(351, bitTable ? 1 : TagRules.WordCount(Tag.DataType, Tag.Length));
                    builder.AddContent(352, " ");
                    builder.AddContent(353, bitTable ? "bit" : "register(s)");
                    builder.AddMarkupContent(354, " · ");
                    builder.AddContent(355, ByteOrderExplain);
                    builder.CloseElement();
                }

                // Scan rate
                builder.OpenElement(356, "div");
                builder.AddAttribute(357, "class", "form-group");
                builder.AddAttribute(358, "style", "margin-top:1rem;");
                builder.AddMarkupContent(359, "<label class=\"form-label\" for=\"t-scan\">Scan rate</label>\n");
                builder.OpenComponent<DurationInput>(360);
                builder.AddComponentParameter(361, "Id", "t-scan");
                builder.AddComponentParameter(362, "AriaLabel", "Scan rate");
                // AllowEmpty lets the user clear the rate, which stores null in ScanRateMs and so
                // falls back to the device rate.
                builder.AddComponentParameter(363, "AllowEmpty", true);
                builder.AddComponentParameter(364, "Value", Tag.ScanRateMs);
                builder.AddComponentParameter(365, "ValueChanged", EventCallback.Factory.Create<int?>(this, v => Tag.ScanRateMs = v));
                // The placeholder names the device rate through DeviceBits.FormatInterval, so a
                // blank field still shows which rate applies.
                builder.AddComponentParameter(366, "Placeholder", "device default (" + DeviceBits.FormatInterval(DeviceScanRateMs) + ")");
                builder.CloseComponent();
                builder.AddMarkupContent(367, "\n");
                builder.AddMarkupContent(368, "<div class=\"form-hint\">Blank = the device default. A different rate reads this tag in its own scan class.</div>");
                builder.CloseElement();
                break;

            case "Scaling":
                builder.OpenElement(369, "div");
                builder.AddAttribute(370, "class", "segmented");
                builder.AddAttribute(371, "role", "radiogroup");
                builder.AddAttribute(372, "aria-label", "Scaling");
                // One radio-style button per ScalingType value, in enum declaration order;
                // clicking sets the type and re-renders the matching inputs below.
                foreach (var st in Enum.GetValues<ScalingType>())
                {
                    builder.OpenElement(373, "button");
                    builder.AddAttribute(374, "type", "button");
                    builder.AddAttribute(375, "role", "radio");
                    builder.AddAttribute(376, "aria-checked", Tag.ScalingType == st);
                    builder.AddAttribute(377, "class", Tag.ScalingType == st ? "active" : "");
                    builder.AddAttribute(378, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Tag.ScalingType = st));
                    builder.AddContent(379, ScalingLabel(st));
                    builder.CloseElement();
                }
                builder.CloseElement();
                // Linear and square root share the two-point raw and scaled inputs; the hint adds
                // a note only for square root.
                if (Tag.ScalingType is ScalingType.Linear or ScalingType.SquareRoot)
                {
                    builder.OpenElement(380, "div");
                    builder.AddAttribute(381, "class", "form-row");
                    builder.OpenElement(382, "div");
                    builder.AddAttribute(383, "class", "form-group");
                    builder.AddMarkupContent(384, "<label class=\"form-label\" for=\"s-rl\">Raw low</label>");
                    builder.OpenElement(385, "input");
                    builder.AddAttribute(386, "id", "s-rl");
                    builder.AddAttribute(387, "type", "number");
                    builder.AddAttribute(388, "step", "any");
                    builder.AddAttribute(389, "class", "form-control");
                    builder.AddAttribute(390, "value", BindConverter.FormatValue(Tag.RawLow, CultureInfo.InvariantCulture));
                    builder.AddAttribute(391, "onchange", EventCallback.Factory.CreateBinder(this, v => Tag.RawLow = v, Tag.RawLow, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(392, "\n");
                    builder.OpenElement(393, "div");
                    builder.AddAttribute(394, "class", "form-group");
                    builder.AddMarkupContent(395, "<label class=\"form-label\" for=\"s-rh\">Raw high</label>");
                    builder.OpenElement(396, "input");
                    builder.AddAttribute(397, "id", "s-rh");
                    builder.AddAttribute(398, "type", "number");
                    builder.AddAttribute(399, "step", "any");
                    builder.AddAttribute(400, "class", "form-control");
                    builder.AddAttribute(401, "value", BindConverter.FormatValue(Tag.RawHigh, CultureInfo.InvariantCulture));
                    builder.AddAttribute(402, "onchange", EventCallback.Factory.CreateBinder(this, v => Tag.RawHigh = v, Tag.RawHigh, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(403, "\n");
                    builder.OpenElement(404, "div");
                    builder.AddAttribute(405, "class", "form-group");
                    builder.AddMarkupContent(406, "<label class=\"form-label\" for=\"s-sl\">Scaled low</label>");
                    builder.OpenElement(407, "input");
                    builder.AddAttribute(408, "id", "s-sl");
                    builder.AddAttribute(409, "type", "number");
                    builder.AddAttribute(410, "step", "any");
                    builder.AddAttribute(411, "class", "form-control");
                    builder.AddAttribute(412, "value", BindConverter.FormatValue(Tag.ScaledLow, CultureInfo.InvariantCulture));
                    builder.AddAttribute(413, "onchange", EventCallback.Factory.CreateBinder(this, v => Tag.ScaledLow = v, Tag.ScaledLow, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(414, "\n");
                    builder.OpenElement(415, "div");
                    builder.AddAttribute(416, "class", "form-group");
                    builder.AddMarkupContent(417, "<label class=\"form-label\" for=\"s-sh\">Scaled high</label>");
                    builder.OpenElement(418, "input");
                    builder.AddAttribute(419, "id", "s-sh");
                    builder.AddAttribute(420, "type", "number");
                    builder.AddAttribute(421, "step", "any");
                    builder.AddAttribute(422, "class", "form-control");
                    builder.AddAttribute(423, "value", BindConverter.FormatValue(Tag.ScaledHigh, CultureInfo.InvariantCulture));
                    builder.AddAttribute(424, "onchange", EventCallback.Factory.CreateBinder(this, v => Tag.ScaledHigh = v, Tag.ScaledHigh, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(425, "\n");
                    builder.OpenElement(426, "div");
                    builder.AddAttribute(427, "class", "form-hint");
                    // For the example span, a card counting 0-27648 mapped to 0-100 %, the halfway
                    // raw value 13824 scales to 50 in the linear case.
                    builder.AddContent(428, "e.g. a 4-20 mA card counting 0-27648 for 0-100 %.");
                    builder.AddContent(429, Tag.ScalingType == ScalingType.SquareRoot ? " Square root: for DP flow transmitters." : "");
                    builder.CloseElement();
                }
                // Gain and offset apply as raw × gain + offset, e.g. raw 215 with gain 0.1 and
                // offset 2 gives 23.5.
                if (Tag.ScalingType == ScalingType.ScaleOffset)
                {
                    builder.OpenElement(430, "div");
                    builder.AddAttribute(431, "class", "form-row");
                    builder.OpenElement(432, "div");
                    builder.AddAttribute(433, "class", "form-group");
                    builder.AddMarkupContent(434, "<label class=\"form-label\" for=\"s-g\">Gain (×)</label>");
                    builder.OpenElement(435, "input");
                    builder.AddAttribute(436, "id", "s-g");
                    builder.AddAttribute(437, "type", "number");
                    builder.AddAttribute(438, "step", "any");
                    builder.AddAttribute(439, "class", "form-control");
                    builder.AddAttribute(440, "value", BindConverter.FormatValue(Tag.Gain, CultureInfo.InvariantCulture));
                    builder.AddAttribute(441, "onchange", EventCallback.Factory.CreateBinder(this, v => Tag.Gain = v, Tag.Gain, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(442, "\n");
                    builder.OpenElement(443, "div");
                    builder.AddAttribute(444, "class", "form-group");
                    builder.AddMarkupContent(445, "<label class=\"form-label\" for=\"s-o\">Offset (+)</label>");
                    builder.OpenElement(446, "input");
                    builder.AddAttribute(447, "id", "s-o");
                    builder.AddAttribute(448, "type", "number");
                    builder.AddAttribute(449, "step", "any");
                    builder.AddAttribute(450, "class", "form-control");
                    builder.AddAttribute(451, "value", BindConverter.FormatValue(Tag.Offset, CultureInfo.InvariantCulture));
                    builder.AddAttribute(452, "onchange", EventCallback.Factory.CreateBinder(this, v => Tag.Offset = v, Tag.Offset, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(453, "\n");
                    builder.AddMarkupContent(454, "<div class=\"form-hint\">value = raw × gain + offset (e.g. ×0.1 for a temperature sent in tenths).</div>");
                }
                // Clamp fields appear for every scaling type except None.
                if (Tag.ScalingType != ScalingType.None)
                {
                    builder.OpenElement(455, "div");
                    builder.AddAttribute(456, "class", "form-row");
                    builder.OpenElement(457, "div");
                    builder.AddAttribute(458, "class", "form-group");
                    builder.AddMarkupContent(459, "<label class=\"form-label\" for=\"s-cl\">Clamp low</label>");
                    builder.OpenElement(460, "input");
                    builder.AddAttribute(461, "id", "s-cl");
                    builder.AddAttribute(462, "type", "number");
                    builder.AddAttribute(463, "step", "any");
                    builder.AddAttribute(464, "class", "form-control");
                    builder.AddAttribute(465, "placeholder", "none");
                    builder.AddAttribute(466, "value", BindConverter.FormatValue(Tag.ClampLow, CultureInfo.InvariantCulture));
                    builder.AddAttribute(467, "onchange", EventCallback.Factory.CreateBinder(this, v => Tag.ClampLow = v, Tag.ClampLow, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(468, "\n");
                    builder.OpenElement(469, "div");
                    builder.AddAttribute(470, "class", "form-group");
                    builder.AddMarkupContent(471, "<label class=\"form-label\" for=\"s-ch\">Clamp high</label>");
                    builder.OpenElement(472, "input");
                    builder.AddAttribute(473, "id", "s-ch");
                    builder.AddAttribute(474, "type", "number");
                    builder.AddAttribute(475, "step", "any");
                    builder.AddAttribute(476, "class", "form-control");
                    builder.AddAttribute(477, "placeholder", "none");
                    builder.AddAttribute(478, "value", BindConverter.FormatValue(Tag.ClampHigh, CultureInfo.InvariantCulture));
                    builder.AddAttribute(479, "onchange", EventCallback.Factory.CreateBinder(this, v => Tag.ClampHigh = v, Tag.ClampHigh, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                // The preview is always shown, including for None, and uses the unit from the
                // General tab.
                builder.OpenElement(480, "div");
                builder.AddAttribute(481, "class", "scaling-preview");
                builder.AddMarkupContent(482, "<label class=\"form-label\" for=\"s-test\">Try a raw value</label>\n");
                builder.OpenElement(483, "div");
                builder.AddAttribute(484, "class", "flex gap-2");
                builder.AddAttribute(485, "style", "align-items:center;");
                builder.OpenElement(486, "input");
                builder.AddAttribute(487, "id", "s-test");
                builder.AddAttribute(488, "type", "number");
                builder.AddAttribute(489, "step", "any");
                builder.AddAttribute(490, "class", "form-control");
                builder.AddAttribute(491, "style", "max-width:10rem;");
                builder.AddAttribute(492, "value", BindConverter.FormatValue(_testRaw, CultureInfo.InvariantCulture));
                // The test value writes on input, so the preview recalculates on each keystroke
                // rather than on blur.
                builder.AddAttribute(493, "oninput", EventCallback.Factory.CreateBinder(this, v => _testRaw = v, _testRaw, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(494, "\n");
                builder.AddMarkupContent(495, "<span aria-hidden=\"true\">→</span>\n");
                builder.OpenElement(496, "strong");
                builder.AddAttribute(497, "class", "font-mono");
                builder.AddContent(498, PreviewText);
                builder.CloseElement();
                builder.AddContent(499, " ");
                builder.OpenElement(500, "span");
                builder.AddContent(501, Tag.Unit);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                break;

            case "Logging":
                builder.OpenElement(502, "div");
                builder.AddAttribute(503, "class", "segmented");
                builder.AddAttribute(504, "role", "radiogroup");
                builder.AddAttribute(505, "aria-label", "Historian logging");
                foreach (var mode in Enum.GetValues<LogMode>())
                {
                    builder.OpenElement(506, "button");
                    builder.AddAttribute(507, "type", "button");
                    builder.AddAttribute(508, "role", "radio");
                    builder.AddAttribute(509, "aria-checked", Tag.LogMode == mode);
                    builder.AddAttribute(510, "class", Tag.LogMode == mode ? "active" : "");
                    // For String tags every mode except Disabled is disabled, matching the forced
                    // Disabled in TypeChanged.
                    builder.AddAttribute(511, "disabled", Tag.DataType == TagDataType.String && mode != LogMode.Disabled);
                    builder.AddAttribute(512, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Tag.LogMode = mode));
                    // Captions use the enum name, except OnChange, which is shown as 'On change'.
                    builder.AddContent(513, mode == LogMode.OnChange ? "On change" : mode.ToString());
                    builder.CloseElement();
                }
                builder.CloseElement();
                // Periodic logging needs only an interval; the deadband fields below belong to
                // OnChange.
                if (Tag.LogMode == LogMode.Periodic)
                {
                    builder.OpenElement(514, "div");
                    builder.AddAttribute(515, "class", "form-group");
                    builder.AddMarkupContent(516, "<label class=\"form-label\" for=\"l-int\">Log every</label>\n");
                    builder.OpenComponent<DurationInput>(517);
                    builder.AddComponentParameter(518, "Id", "l-int");
                    builder.AddComponentParameter(519, "AriaLabel", "Log interval");
                    builder.AddComponentParameter(520, "Value", (int?)Tag.LogIntervalMs);
                    // Clearing the interval field stores 1000 ms, so Periodic logging always has
                    // an interval value.
                    builder.AddComponentParameter(521, "ValueChanged", EventCallback.Factory.Create<int?>(this, v => Tag.LogIntervalMs = v.GetValueOrDefault(1000)));
                    builder.CloseComponent();
                    builder.AddMarkupContent(522, "\n");
                    builder.AddMarkupContent(523, "<div class=\"form-hint\">Samples are aligned to the interval so tags line up in reports.</div>");
                    builder.CloseElement();
                }
                // OnChange logging uses a deadband, its unit mode and a heartbeat, all on one row.
                if (Tag.LogMode == LogMode.OnChange)
                {
                    builder.OpenElement(524, "div");
                    builder.AddAttribute(525, "class", "form-row");
                    builder.OpenElement(526, "div");
                    builder.AddAttribute(527, "class", "form-group");
                    builder.AddMarkupContent(528, "<label class=\"form-label\" for=\"l-db\">Deadband</label>\n");
                    builder.OpenElement(529, "input");
                    builder.AddAttribute(530, "id", "l-db");
                    builder.AddAttribute(531, "type", "number");
                    builder.AddAttribute(532, "step", "any");
                    builder.AddAttribute(533, "min", "0");
                    builder.AddAttribute(534, "class", "form-control");
                    builder.AddAttribute(535, "value", BindConverter.FormatValue(Tag.LogDeadband, CultureInfo.InvariantCulture));
                    builder.AddAttribute(536, "onchange", EventCallback.Factory.CreateBinder(this, v => Tag.LogDeadband = v, Tag.LogDeadband, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(537, "\n");
                    builder.OpenElement(538, "div");
                    builder.AddAttribute(539, "class", "form-group");
                    builder.AddMarkupContent(540, "<label class=\"form-label\" for=\"l-dbm\">Deadband in</label>\n");
                    builder.OpenElement(541, "select");
                    builder.AddAttribute(542, "id", "l-dbm");
                    builder.AddAttribute(543, "class", "form-control");
                    // The absolute option is labelled with the tag's unit, or 'engineering units'
                    // when none is set; the percent option refers to the engineering range set on
                    // the General tab.
                    builder.AddAttribute(544, "value", BindConverter.FormatValue(Tag.LogDeadbandMode));
                    builder.AddAttribute(545, "onchange", EventCallback.Factory.CreateBinder(this, v => Tag.LogDeadbandMode = v, Tag.LogDeadbandMode));
                    builder.SetUpdatesAttributeName("value");
                    builder.OpenElement(546, "option");
                    builder.AddAttribute(547, "value", DeadbandMode.Absolute);
                    builder.AddContent(548, string.IsNullOrEmpty(Tag.Unit) ? "engineering units" : Tag.Unit);
                    builder.CloseElement();
                    builder.AddMarkupContent(549, "\n");
                    builder.OpenElement(550, "option");
                    builder.AddAttribute(551, "value", DeadbandMode.Percent);
                    builder.AddContent(552, "% of range");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(553, "\n");
                    builder.OpenElement(554, "div");
                    builder.AddAttribute(555, "class", "form-group");
                    builder.AddMarkupContent(556, "<label class=\"form-label\" for=\"l-hb\">Heartbeat (s)</label>\n");
                    builder.OpenElement(557, "input");
                    builder.AddAttribute(558, "id", "l-hb");
                    builder.AddAttribute(559, "type", "number");
                    builder.AddAttribute(560, "min", "0");
                    builder.AddAttribute(561, "class", "form-control");
                    // Heartbeat is whole seconds; per the hint below, a 0 deadband logs any change
                    // and the heartbeat forces a row even when steady.
                    builder.AddAttribute(562, "value", BindConverter.FormatValue(Tag.LogMaxIntervalSec, CultureInfo.InvariantCulture));
                    builder.AddAttribute(563, "onchange", EventCallback.Factory.CreateBinder(this, v => Tag.LogMaxIntervalSec = v, Tag.LogMaxIntervalSec, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(564, "\n");
                    builder.AddMarkupContent(565, "<div class=\"form-hint\">Logged when the value moves more than the deadband (0 = any change), and at least every heartbeat even when steady.</div>");
                }
                // The estimate shows for every mode except Disabled, using the device's default
                // scan rate passed to EstimateRowsPerDay alongside the tag.
                if (Tag.LogMode != LogMode.Disabled)
                {
                    builder.OpenElement(566, "div");
                    builder.AddAttribute(567, "class", "estimate");
                    builder.AddMarkupContent(568, "At most ≈ ");
                    builder.OpenElement(569, "strong");
                    // 'N0' groups thousands in the current culture, e.g. 86400 prints as 86,400 in
                    // English cultures.
                    builder.AddContent(570, TagRules.EstimateRowsPerDay(Tag, DeviceScanRateMs).ToString("N0"));
                    builder.CloseElement();
                    builder.AddContent(571, " rows/day for this tag.");
                    builder.CloseElement();
                }
                break;

            case "Alarms":
                // Rules are linked to a saved tag, so new tags only get a prompt and the break
                // skips the rest of the tab.
                if (IsNew)
                {
                    builder.AddMarkupContent(572, "<p class=\"text-muted\">Save the tag first, then add alarms here.</p>");
                    break;
                }
                // A load or save failure replaces both the list and the add form with the message
                // until the next successful reload.
                if (_alarmsError is not null)
                {
                    builder.OpenElement(573, "div");
                    builder.AddAttribute(574, "class", "alert alert-error");
                    builder.AddContent(575, _alarmsError);
                    builder.CloseElement();
                    break;
                }
                if (_rules.Count == 0)
                    builder.AddMarkupContent(576, "<p class=\"text-muted\">No alarms on this tag yet.</p>");
                foreach (var rule in _rules)
                {
                    builder.OpenElement(577, "div");
                    builder.AddAttribute(578, "class", "rule-row");
                    builder.OpenElement(579, "span");
                    // The priority text doubles as the CSS class suffix, e.g. High becomes
                    // prio-high.
                    builder.AddAttribute(580, "class", "prio prio-" + rule.Priority.ToLowerInvariant());
                    builder.AddContent(581, rule.Priority);
                    builder.CloseElement();
                    builder.AddMarkupContent(582, "\n");
                    builder.OpenElement(583, "span");
                    builder.OpenElement(584, "strong");
                    builder.AddContent(585, rule.Name);
                    builder.CloseElement();
                    builder.AddContent(586, ": ");
                    builder.AddContent(587, RuleText(rule));
                    builder.CloseElement();
                    builder.AddMarkupContent(588, "\n");
                    builder.OpenElement(589, "span");
                    builder.AddAttribute(590, "class", "text-muted");
                    // Disabled rules are still listed, marked with a muted 'disabled'; enabled
                    // ones show nothing here.
                    builder.AddContent(591, rule.Enabled ? "" : "disabled");
                    builder.CloseElement();
                    builder.AddMarkupContent(592, "\n");
                    builder.OpenElement(593, "button");
                    builder.AddAttribute(594, "type", "button");
                    builder.AddAttribute(595, "class", "btn btn-ghost btn-sm");
                    // Removal happens at once, without confirmation, through DeleteRule, which
                    // then reloads the list.
                    builder.AddAttribute(596, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteRule(rule)));
                    builder.AddAttribute(597, "aria-label", "Delete alarm " + rule.Name);
                    builder.AddContent(598, "Remove");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.AddMarkupContent(599, "<h4 class=\"form-section-title\">Add an alarm</h4>\n");
                builder.OpenElement(600, "div");
                builder.AddAttribute(601, "class", "form-row");
                builder.OpenElement(602, "div");
                builder.AddAttribute(603, "class", "form-group");
                builder.AddMarkupContent(604, "<label class=\"form-label\" for=\"a-cond\">Condition</label>\n");
                builder.OpenElement(605, "select");
                builder.AddAttribute(606, "id", "a-cond");
                builder.AddAttribute(607, "class", "form-control");
                // Condition values are the same strings that RuleShortName and RuleText switch on.
                builder.AddAttribute(608, "value", BindConverter.FormatValue(_newRule.ConditionType));
                builder.AddAttribute(609, "onchange", EventCallback.Factory.CreateBinder(this, v => _newRule.ConditionType = v, _newRule.ConditionType));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(610, "option");
                builder.AddAttribute(611, "value", "HighHigh");
                builder.AddContent(612, "High-high");
                builder.CloseElement();
                builder.AddMarkupContent(613, "\n");
                builder.OpenElement(614, "option");
                builder.AddAttribute(615, "value", "High");
                builder.AddContent(616, "High");
                builder.CloseElement();
                builder.AddMarkupContent(617, "\n");
                builder.OpenElement(618, "option");
                builder.AddAttribute(619, "value", "Low");
                builder.AddContent(620, "Low");
                builder.CloseElement();
                builder.AddMarkupContent(621, "\n");
                builder.OpenElement(622, "option");
                builder.AddAttribute(623, "value", "LowLow");
                builder.AddContent(624, "Low-low");
                builder.CloseElement();
                builder.AddMarkupContent(625, "\n");
                builder.OpenElement(626, "option");
                builder.AddAttribute(627, "value", "Boolean");
                builder.AddContent(628, "Digital (on/off)");
                builder.CloseElement();
                builder.AddMarkupContent(629, "\n");
                builder.OpenElement(630, "option");
                builder.AddAttribute(631, "value", "NoData");
                builder.AddContent(632, "No data");
                builder.CloseElement();
                builder.AddMarkupContent(633, "\n");
                builder.OpenElement(634, "option");
                builder.AddAttribute(635, "value", "RateOfChange");
                builder.AddContent(636, "Rate of change (/min)");
                builder.CloseElement();
                builder.AddMarkupContent(637, "\n");
                builder.OpenElement(638, "option");
                builder.AddAttribute(639, "value", "Deviation");
                builder.AddContent(640, "Deviation from setpoint");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                // Limit and deadband apply to the threshold, rate-of-change and deviation
                // conditions; Boolean and NoData use their own fields below.
                if (_newRule.ConditionType is not ("Boolean" or "NoData"))
                {
                    builder.OpenElement(641, "div");
                    builder.AddAttribute(642, "class", "form-group");
                    builder.AddMarkupContent(643, "<label class=\"form-label\" for=\"a-lim\">Limit</label>");
                    builder.OpenElement(644, "input");
                    builder.AddAttribute(645, "id", "a-lim");
                    builder.AddAttribute(646, "type", "number");
                    builder.AddAttribute(647, "step", "any");
                    builder.AddAttribute(648, "class", "form-control");
                    builder.AddAttribute(649, "value", BindConverter.FormatValue(_newRule.Limit, CultureInfo.InvariantCulture));
                    builder.AddAttribute(650, "onchange", EventCallback.Factory.CreateBinder(this, v => _newRule.Limit = v, _newRule.Limit, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(651, "\n");
                    builder.OpenElement(652, "div");
                    builder.AddAttribute(653, "class", "form-group");
                    builder.AddMarkupContent(654, "<label class=\"form-label\" for=\"a-db\">Deadband</label>");
                    builder.OpenElement(655, "input");
                    builder.AddAttribute(656, "id", "a-db");
                    builder.AddAttribute(657, "type", "number");
                    builder.AddAttribute(658, "step", "any");
                    builder.AddAttribute(659, "min", "0");
                    builder.AddAttribute(660, "class", "form-control");
                    builder.AddAttribute(661, "value", BindConverter.FormatValue(_newRule.Deadband, CultureInfo.InvariantCulture));
                    builder.AddAttribute(662, "onchange", EventCallback.Factory.CreateBinder(this, v => _newRule.Deadband = v, _newRule.Deadband, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                // Deviation alarms compare the absolute difference between value and setpoint
                // against Limit, as RuleText shows.
                if (_newRule.ConditionType == "Deviation")
                {
                    builder.OpenElement(663, "div");
                    builder.AddAttribute(664, "class", "form-group");
                    builder.AddMarkupContent(665, "<label class=\"form-label\" for=\"a-sp\">Setpoint</label>");
                    builder.OpenElement(666, "input");
                    builder.AddAttribute(667, "id", "a-sp");
                    builder.AddAttribute(668, "type", "number");
                    builder.AddAttribute(669, "step", "any");
                    builder.AddAttribute(670, "class", "form-control");
                    builder.AddAttribute(671, "value", BindConverter.FormatValue(_newRule.Setpoint, CultureInfo.InvariantCulture));
                    builder.AddAttribute(672, "onchange", EventCallback.Factory.CreateBinder(this, v => _newRule.Setpoint = v, _newRule.Setpoint, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                if (_newRule.ConditionType == "Boolean")
                {
                    builder.OpenElement(673, "div");
                    builder.AddAttribute(674, "class", "form-group");
                    builder.AddMarkupContent(675, "<label class=\"form-label\" for=\"a-when\">Alarm when</label>\n");
                    builder.OpenElement(676, "select");
                    builder.AddAttribute(677, "id", "a-when");
                    builder.AddAttribute(678, "class", "form-control");
                    // The select round-trips the bool as 'true' or 'false' strings, matching the
                    // option values.
                    builder.AddAttribute(679, "value", BindConverter.FormatValue(_newRule.AlarmWhenTrue));
                    builder.AddAttribute(680, "onchange", EventCallback.Factory.CreateBinder(this, v => _newRule.AlarmWhenTrue = v, _newRule.AlarmWhenTrue));
                    builder.SetUpdatesAttributeName("value");
                    builder.OpenElement(681, "option");
                    builder.AddAttribute(682, "value", "true");
                    builder.AddContent(683, "On (1)");
                    builder.CloseElement();
                    builder.AddMarkupContent(684, "\n");
                    builder.OpenElement(685, "option");
                    builder.AddAttribute(686, "value", "false");
                    builder.AddContent(687, "Off (0)");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                if (_newRule.ConditionType == "NoData")
                {
                    builder.OpenElement(688, "div");
                    builder.AddAttribute(689, "class", "form-group");
                    builder.AddMarkupContent(690, "<label class=\"form-label\" for=\"a-nd\">No update for (s)</label>");
                    builder.OpenElement(691, "input");
                    builder.AddAttribute(692, "id", "a-nd");
                    builder.AddAttribute(693, "type", "number");
                    builder.AddAttribute(694, "min", "1");
                    builder.AddAttribute(695, "class", "form-control");
                    builder.AddAttribute(696, "value", BindConverter.FormatValue(_newRule.NoDataSeconds, CultureInfo.InvariantCulture));
                    builder.AddAttribute(697, "onchange", EventCallback.Factory.CreateBinder(this, v => _newRule.NoDataSeconds = v, _newRule.NoDataSeconds, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.OpenElement(698, "div");
                builder.AddAttribute(699, "class", "form-group");
                builder.AddMarkupContent(700, "<label class=\"form-label\" for=\"a-prio\">Priority</label>\n");
                builder.OpenElement(701, "select");
                builder.AddAttribute(702, "id", "a-prio");
                builder.AddAttribute(703, "class", "form-control");
                builder.AddAttribute(704, "value", BindConverter.FormatValue(_newRule.Priority));
                builder.AddAttribute(705, "onchange", EventCallback.Factory.CreateBinder(this, v => _newRule.Priority = v, _newRule.Priority));
                builder.SetUpdatesAttributeName("value");
                // These options have no value attribute, so each option's text is its value and is
                // what Priority stores.
                builder.OpenElement(706, "option");
                builder.AddContent(707, "Critical");
                builder.CloseElement();
                builder.OpenElement(708, "option");
                builder.AddContent(709, "High");
                builder.CloseElement();
                builder.OpenElement(710, "option");
                builder.AddContent(711, "Medium");
                builder.CloseElement();
                builder.OpenElement(712, "option");
                builder.AddContent(713, "Low");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(714, "\n");
                builder.OpenElement(715, "div");
                builder.AddAttribute(716, "class", "form-group");
                builder.AddMarkupContent(717, "<label class=\"form-label\" for=\"a-delay\">On delay (s)</label>");
                builder.OpenElement(718, "input");
                builder.AddAttribute(719, "id", "a-delay");
                builder.AddAttribute(720, "type", "number");
                builder.AddAttribute(721, "min", "0");
                builder.AddAttribute(722, "class", "form-control");
                // The on delay in seconds is offered for every condition type.
                builder.AddAttribute(723, "value", BindConverter.FormatValue(_newRule.OnDelaySec, CultureInfo.InvariantCulture));
                builder.AddAttribute(724, "onchange", EventCallback.Factory.CreateBinder(this, v => _newRule.OnDelaySec = v, _newRule.OnDelaySec, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(725, "\n");
                builder.OpenElement(726, "button");
                builder.AddAttribute(727, "type", "button");
                builder.AddAttribute(728, "class", "btn btn-primary btn-sm");
                // Adding is allowed while the tag has unsaved edits; the rule is tied to whatever
                // Tag.Name holds at that moment.
                builder.AddAttribute(729, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddRule));
                builder.AddAttribute(730, "disabled", _ruleBusy);
                builder.AddContent(731, "Add alarm");
                builder.CloseElement();
                builder.AddMarkupContent(732, "\n");
                builder.AddMarkupContent(733, "<a class=\"btn btn-ghost btn-sm\" href=\"/engineering/alarms\">Open alarm rules…</a>");
                break;

            case "Access":
                builder.AddMarkupContent(734, "<h4 class=\"form-section-title\">Write access</h4>");
                // Only internal tags whose definition parses as non-writable get this text; an
                // unparseable definition falls through to the other branches.
                if (Protocol == DeviceProtocol.Internal && !InternalWritable())
                {
                    builder.AddMarkupContent(735, "<p class=\"text-muted\">Expression tags are calculated, so they cannot be written. Totalisers, counters, run-hours and memory tags can be (e.g. reset to 0).</p>");
                }
                else if (!TagRules.UsesSymbolicAddress(Protocol) && !TagRules.IsWritableTable(Tag.RegisterType))
                {
                    // The name from ModbusAddress.TableName is pluralised by appending 's' in the
                    // sentence.
                    builder.OpenElement(736, "p");
                    builder.AddAttribute(737, "class", "text-muted");
                    builder.AddContent(738, ModbusAddress.TableName(Tag.RegisterType));
                    builder.AddContent(739, "s are read-only.");
                    builder.CloseElement();
                }
                else
                {
                    // Writable cases get a two-button Read only or Read / write choice that sets
                    // Tag.Access directly.
                    builder.OpenElement(740, "div");
                    builder.AddAttribute(741, "class", "segmented");
                    builder.AddAttribute(742, "role", "radiogroup");
                    builder.AddAttribute(743, "aria-label", "Access");
                    builder.OpenElement(744, "button");
                    builder.AddAttribute(745, "type", "button");
                    builder.AddAttribute(746, "role", "radio");
                    builder.AddAttribute(747, "aria-checked", Tag.Access == TagAccess.ReadOnly);
                    builder.AddAttribute(748, "class", Tag.Access == TagAccess.ReadOnly ? "active" : "");
                    builder.AddAttribute(749, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Tag.Access = TagAccess.ReadOnly));
                    builder.AddContent(750, "Read only");
                    builder.CloseElement();
                    builder.AddMarkupContent(751, "\n");
                    builder.OpenElement(752, "button");
                    builder.AddAttribute(753, "type", "button");
                    builder.AddAttribute(754, "role", "radio");
                    builder.AddAttribute(755, "aria-checked", Tag.Access == TagAccess.ReadWrite);
                    builder.AddAttribute(756, "class", Tag.Access == TagAccess.ReadWrite ? "active" : "");
                    builder.AddAttribute(757, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Tag.Access = TagAccess.ReadWrite));
                    builder.AddContent(758, "Read / write");
                    builder.CloseElement();
                    builder.CloseElement();
                    // Write limits are editable only while access is read/write; switching back to
                    // read-only hides them but leaves their values on Tag.
                    if (Tag.Access == TagAccess.ReadWrite)
                    {
                        builder.AddMarkupContent(759, "<div class=\"alert alert-warning\" style=\"margin-top:0.75rem;\">Operators can change this value on the PLC from HMI screens and the API. Set limits.</div>\n");
                        builder.OpenElement(760, "div");
                        builder.AddAttribute(761, "class", "form-row");
                        builder.OpenElement(762, "div");
                        builder.AddAttribute(763, "class", "form-group");
                        builder.AddMarkupContent(764, "<label class=\"form-label\" for=\"w-min\">Minimum writable value</label>");
                        builder.OpenElement(765, "input");
                        builder.AddAttribute(766, "id", "w-min");
                        builder.AddAttribute(767, "type", "number");
                        builder.AddAttribute(768, "step", "any");
                        builder.AddAttribute(769, "class", "form-control");
                        builder.AddAttribute(770, "placeholder", "type limit");
                        builder.AddAttribute(771, "value", BindConverter.FormatValue(Tag.WriteMin, CultureInfo.InvariantCulture));
                        builder.AddAttribute(772, "onchange", EventCallback.Factory.CreateBinder(this, v => Tag.WriteMin = v, Tag.WriteMin, CultureInfo.InvariantCulture));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(773, "\n");
                        builder.OpenElement(774, "div");
                        builder.AddAttribute(775, "class", "form-group");
                        builder.AddMarkupContent(776, "<label class=\"form-label\" for=\"w-max\">Maximum writable value</label>");
                        builder.OpenElement(777, "input");
                        builder.AddAttribute(778, "id", "w-max");
                        builder.AddAttribute(779, "type", "number");
                        builder.AddAttribute(780, "step", "any");
                        builder.AddAttribute(781, "class", "form-control");
                        builder.AddAttribute(782, "placeholder", "type limit");
                        builder.AddAttribute(783, "value", BindConverter.FormatValue(Tag.WriteMax, CultureInfo.InvariantCulture));
                        builder.AddAttribute(784, "onchange", EventCallback.Factory.CreateBinder(this, v => Tag.WriteMax = v, Tag.WriteMax, CultureInfo.InvariantCulture));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                }

                // Dashboard tile
                builder.AddMarkupContent(785, "<h4 class=\"form-section-title\">Dashboard tile</h4>\n");
                // Tile settings are shown in the Access tab for every protocol, after the
                // write-access block.
                builder.OpenElement(786, "label");
                builder.AddAttribute(787, "class", "form-check");
                builder.OpenElement(788, "input");
                builder.AddAttribute(789, "type", "checkbox");
                builder.AddAttribute(790, "checked", BindConverter.FormatValue(Tag.ShowOnDashboard));
                builder.AddAttribute(791, "onchange", EventCallback.Factory.CreateBinder(this, v => Tag.ShowOnDashboard = v, Tag.ShowOnDashboard));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddMarkupContent(792, "<span>Show on the dashboard</span>");
                builder.CloseElement();
                builder.AddMarkupContent(793, "\n");
                builder.OpenElement(794, "div");
                builder.AddAttribute(795, "class", "form-row");
                builder.OpenElement(796, "div");
                builder.AddAttribute(797, "class", "form-group");
                builder.AddMarkupContent(798, "<label class=\"form-label\" for=\"d-size\">Tile size</label>\n");
                builder.OpenElement(799, "select");
                builder.AddAttribute(800, "id", "d-size");
                builder.AddAttribute(801, "class", "form-control");
                // Size options use lower-case values, which is what TileSize stores.
                builder.AddAttribute(802, "value", BindConverter.FormatValue(Tag.TileSize));
                builder.AddAttribute(803, "onchange", EventCallback.Factory.CreateBinder(this, v => Tag.TileSize = v, Tag.TileSize));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(804, "option");
                builder.AddAttribute(805, "value", "small");
                builder.AddContent(806, "Small");
                builder.CloseElement();
                builder.OpenElement(807, "option");
                builder.AddAttribute(808, "value", "medium");
                builder.AddContent(809, "Medium");
                builder.CloseElement();
                builder.OpenElement(810, "option");
                builder.AddAttribute(811, "value", "large");
                builder.AddContent(812, "Large");
                builder.CloseElement();
                builder.OpenElement(813, "option");
                builder.AddAttribute(814, "value", "wide");
                builder.AddContent(815, "Wide");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(816, "\n");
                builder.OpenElement(817, "div");
                builder.AddAttribute(818, "class", "form-group");
                builder.AddMarkupContent(819, "<label class=\"form-label\" for=\"d-color\">Value colour</label>\n");
                builder.OpenElement(820, "div");
                builder.AddAttribute(821, "class", "flex gap-2");
                builder.OpenElement(822, "input");
                builder.AddAttribute(823, "id", "d-color");
                builder.AddAttribute(824, "type", "color");
                builder.AddAttribute(825, "class", "form-control color-input");
                // A colour input needs a concrete colour, so an empty TileColor shows a fixed
                // fallback while Tag itself still holds the empty string.
                builder.AddAttribute(826, "value", string.IsNullOrEmpty(Tag.TileColor) ? "#00b8b8" : Tag.TileColor);
                builder.AddAttribute(827, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Tag.TileColor = e.Value?.ToString() ?? string.Empty));
                builder.CloseElement();
                builder.AddMarkupContent(828, "\n");
                builder.OpenElement(829, "button");
                builder.AddAttribute(830, "type", "button");
                builder.AddAttribute(831, "class", "btn btn-ghost btn-sm");
                // Theme default stores an empty string, the same empty value that makes the picker
                // show its fallback.
                builder.AddAttribute(832, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Tag.TileColor = string.Empty));
                builder.AddContent(833, "Theme default");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(834, "\n");
                builder.OpenElement(835, "div");
                builder.AddAttribute(836, "class", "form-group");
                builder.AddMarkupContent(837, "<label class=\"form-label\" for=\"d-font\">Font size (px, 0 = default)</label>\n");
                builder.OpenElement(838, "input");
                builder.AddAttribute(839, "id", "d-font");
                builder.AddAttribute(840, "type", "number");
                builder.AddAttribute(841, "min", "0");
                builder.AddAttribute(842, "max", "96");
                builder.AddAttribute(843, "class", "form-control");
                builder.AddAttribute(844, "value", BindConverter.FormatValue(Tag.TileFontSize, CultureInfo.InvariantCulture));
                // Font size in pixels; 0 keeps the default, and the input limits entry to 0-96.
                builder.AddAttribute(845, "onchange", EventCallback.Factory.CreateBinder(this, v => Tag.TileFontSize = v, Tag.TileFontSize, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                break;

            case "Used by":
                // Nothing is fetched for new tags, so this message replaces the list.
                if (IsNew)
                {
                    builder.AddMarkupContent(846, "<p class=\"text-muted\">New tags are not used anywhere yet.</p>");
                }
                else if (_refs is null)
                {
                    // Null means the reference request from SelectSection has not completed yet.
                    builder.AddMarkupContent(847, "<div class=\"skeleton\" style=\"height:4rem;\"></div>");
                }
                else if (_refs.Count == 0)
                {
                    builder.AddMarkupContent(848, "<p class=\"text-muted\">Not referenced by any alarm, screen, 3D scene, OEE line or batch parameter.</p>");
                }
                else
                {
                    // Each reference is shown as its kind, name and detail on one line.
                    builder.OpenElement(849, "ul");
                    builder.AddAttribute(850, "class", "ref-list");
                    foreach (var reference in _refs)
                    {
                        builder.OpenElement(851, "li");
                        builder.OpenElement(852, "span");
                        builder.AddAttribute(853, "class", "ref-kind");
                        builder.AddContent(854, reference.Kind);
                        builder.CloseElement();
                        builder.AddContent(855, " ");
                        builder.OpenElement(856, "strong");
                        builder.AddContent(857, reference.Name);
                        builder.CloseElement();
                        builder.AddContent(858, " ");
                        builder.OpenElement(859, "span");
                        builder.AddAttribute(860, "class", "text-muted");
                        builder.AddContent(861, reference.Detail);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(862, "\n");
                    builder.AddMarkupContent(863, "<p class=\"form-hint\">Renaming the tag updates all of these automatically.</p>");
                }
                break;
        }

        // Closes the fieldset and the drawer body opened before the section switch.
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(864, "\n\n");

        // Footer: validation, server error and actions
        builder.OpenElement(865, "footer");
        // The footer sits outside the fieldset, so its buttons work in read-only mode.
        builder.AddAttribute(866, "class", "drawer-footer");
        // Client validation appears only after the first Save attempt; only the first message is
        // shown, with a count of the rest, so three errors give the first plus ' (+2 more)'. Each
        // Errors read re-runs TagRules.Validate.
        if (Errors.Count > 0 && _touched)
        {
            builder.OpenElement(867, "div");
            builder.AddAttribute(868, "class", "form-error");
            builder.AddAttribute(869, "role", "alert");
            builder.AddContent(870, Errors[0]);
            builder.AddContent(871, Errors.Count > 1 ? $" (+{Errors.Count - 1} more)" : "");
            builder.CloseElement();
        }
        // The parent's server-side error is shown whether or not Save was pressed here.
        if (!string.IsNullOrEmpty(Error))
        {
            builder.OpenElement(872, "div");
            builder.AddAttribute(873, "class", "alert alert-error");
            builder.AddAttribute(874, "role", "alert");
            builder.AddContent(875, Error);
            builder.CloseElement();
        }
        builder.OpenElement(876, "div");
        builder.AddAttribute(877, "class", "drawer-actions");
        builder.OpenElement(878, "button");
        builder.AddAttribute(879, "type", "button");
        builder.AddAttribute(880, "class", "btn btn-ghost");
        builder.AddAttribute(881, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        // Always present so the drawer can be left; in read-only mode it is labelled Close.
        builder.AddContent(882, ReadOnly ? "Close" : "Cancel");
        builder.CloseElement();
        // Read-only mode offers no save action at all.
        if (!ReadOnly)
        {
            builder.OpenElement(883, "button");
            builder.AddAttribute(884, "type", "button");
            builder.AddAttribute(885, "class", "btn btn-primary");
            // Disabled while the parent reports Busy, so a second OnSave is not raised while one
            // is pending.
            builder.AddAttribute(886, "disabled", Busy);
            builder.AddAttribute(887, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
            if (Busy)
                builder.AddMarkupContent(888, "<span class=\"spinner-sm\"></span>");
            // The label tells creating from updating through IsNew.
            builder.AddContent(889, IsNew ? "Create tag" : "Save tag");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
