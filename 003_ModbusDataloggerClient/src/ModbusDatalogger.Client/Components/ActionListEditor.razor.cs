/*
 * Renders, without Razor markup, an editor for an ordered list of HmiAction items: one card per
 * action with a numbered header (type select, move up, move down, remove) and a body whose fields
 * depend on the action's Type, followed by an Add select and a shared datalist of screen names.
 * Every edit goes through Set, which awaits OnBeforeChange, applies the change directly to the
 * host's Actions list and then awaits OnChanged. Script actions can be test-run through
 * ApiClient.TestScriptAsync. The result is kept per action in _results and drawn in a
 * ScriptConsole under that script, while _testing marks the run in flight. Small static helpers
 * trim input values, strip or add the '@' of variable names, and convert the navigate/popup
 * parameters between a dictionary and name=value lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ModbusDatalogger.Client.Components.Shell;
using ModbusDatalogger.Client.Services;
using ModbusDatalogger.Contracts;

namespace ModbusDatalogger.Client.Components;

/// <summary>
/// Edits the ordered action list that makes up a button, event or trigger. Each item is
/// self-describing and reorders cheaply. A script runs on the server in a sandbox with
/// its <c>ui</c> channel available.
/// </summary>
public class ActionListEditor : ComponentBase
{
    /// <summary>
    /// Used only by Test, to send the script to the server for a test run.
    /// </summary>
    [Inject] private ApiClient Api { get; set; } = null!;

    /// <summary>
    /// The component edits this list in place. Add, Remove, Move and the field setters change the
    /// host's own list and the HmiAction objects in it, rather than working on a copy.
    /// </summary>
    [Parameter, EditorRequired] public List<HmiAction> Actions { get; set; } = new();
    /// <summary>
    /// Awaited by Set after each change has been applied, so the host sees the new state.
    /// </summary>
    [Parameter] public EventCallback OnChanged { get; set; }
    /// <summary>
    /// Awaited by Set before each change is applied. If it throws, the change is not made.
    /// </summary>
    [Parameter] public EventCallback OnBeforeChange { get; set; }

    /// <summary>The screen or scene nav targets point at.</summary>
    [Parameter] public IEnumerable<string> Screens { get; set; } = Array.Empty<string>();

    /// <summary>"screen" or "scene": decides whether the 3D view command is offered and the document type of a test run.</summary>
    [Parameter] public string Mode { get; set; } = "screen";

    /// <summary>Project tag names, for the value expressions of write and set variable.</summary>
    [Parameter] public IReadOnlyList<string>? Tags { get; set; }

    /// <summary>
    /// The scope every expression may read: the project, its assets and their alarms.
    /// Passed to the value expressions of write and set variable.
    /// </summary>
    [Parameter] public IExprScope? Scope { get; set; }

    /// <summary>The trigger of the handler being edited, for the event context's help line.</summary>
    [Parameter] public string Trigger { get; set; } = "click";

    /// <summary>
    /// Parameters a test run uses: the URL parameters or ScreenParams values the author
    /// enters on the host. They travel in the same request as the script.
    /// </summary>
    [Parameter] public IReadOnlyDictionary<string, string>? TestParams { get; set; }

    /// <summary>Text on the Add row when there are no actions.</summary>
    [Parameter] public string EmptyText { get; set; } = "No actions. Add one below.";

    /// <summary>
    /// Six hex characters from a new Guid, for example "ale-scr-3f9a1c". Each editor instance
    /// therefore gets its own datalist id, and two editors on one page don't share a list.
    /// </summary>
    private readonly string ListId = "ale-scr-" + Guid.NewGuid().ToString("N")[..6];

    /// <summary>
    /// Used as the key of the Add select. Add increments it, so on the next render the select is
    /// built as a new element and shows its placeholder again.
    /// </summary>
    private int _pickKey;

    /// <summary>Outcomes of test runs, shown inline under the script they tested.</summary>
    private readonly Dictionary<HmiAction, ScriptRunResult> _results = new();
    /// <summary>
    /// The action whose test run is in flight, or null. It is compared by reference to disable that
    /// action's Test button and mark its console busy.
    /// </summary>
    private HmiAction? _testing;

    /// <summary>
    /// Feeds both the per-card type select and the Add select, so the two always offer the same
    /// options: eleven entries, or twelve in scene mode.
    /// </summary>
    private IEnumerable<(string Type, string Label)> Types
    {
        get
        {
            yield return ("navigate", "Go to screen");
            yield return ("popup", "Open popup");
            yield return ("closepopup", "Close popup");
            yield return ("back", "Back");
            yield return ("write", "Write value");
            yield return ("toggle", "Toggle tag");
            yield return ("faceplate", "Open faceplate");
            yield return ("setvar", "Set variable");
            yield return ("trend", "Show trend");
            yield return ("url", "Open app page");
            // The 3D view command is offered only when Mode is "scene". It sits just before the
            // script entry.
            if (Mode == "scene") yield return ("scene", "3D view command");
            yield return ("script", "Run script");
        }
    }

    /// <summary>
    /// Seeded into an action's Script when the action is added as a script, or switched to script
    /// while its Script is empty.
    /// </summary>
    private const string DefaultScript =
@"// Runs on the server when the event fires. Writes are confirmed by the operator.
const level = tags.read('TK101_LVL');
if (level !== null && level > 90) {
  ui.notify('Tank above 90 %: check the inlet valve', 'warn');
}
";

    /// <summary>
    /// Sequence numbers are fixed per source position, so frames emitted inside the loops reuse the
    /// same numbers on every iteration, as Blazor's diffing expects.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ale");
        // The empty-state text is shown in addition to the Add row below, which is always
        // rendered.
        if (Actions.Count == 0)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "ale-empty");
            builder.AddContent(4, EmptyText);
            builder.CloseElement();
        }

        for (var i = 0; i < Actions.Count; i++)
        {
            // A per-iteration copy of i. The for variable is shared across iterations, so lambdas
            // capturing i would all see its final value.
            var idx = i;
            var a = Actions[i];
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "ale-card");

            // Header: number, type, reorder and remove.
            builder.OpenElement(7, "div");
            // The header shows a one-based position: the first action shows 1.
            builder.AddAttribute(8, "class", "ale-head");
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "ale-n");
            builder.AddContent(11, idx + 1);
            builder.CloseElement();
            builder.AddMarkupContent(12, "\n");
            builder.OpenElement(13, "select");
            builder.AddAttribute(14, "class", "form-control form-control-sm");
            builder.AddAttribute(15, "aria-label", "Action type");
            builder.AddAttribute(16, "value", a.Type);
            // Type changes go through SetType so that defaults for faceplate, scene and script are
            // filled in under the same undo snapshot.
            builder.AddAttribute(17, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetType(a, e)));
            foreach (var (type, label) in Types)
            {
                builder.OpenElement(18, "option");
                builder.AddAttribute(19, "value", type);
                builder.AddContent(20, label);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(21, "\n");
            builder.OpenElement(22, "button");
            builder.AddAttribute(23, "class", "tb-btn");
            // Move up is disabled on the first card and Move down on the last. Move also ignores a
            // step that would leave the list.
            builder.AddAttribute(24, "disabled", idx == 0);
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Move(idx, -1)));
            builder.AddAttribute(26, "aria-label", "Move up");
            builder.AddAttribute(27, "data-tip", "Move up");
            builder.OpenComponent<Icon>(28);
            builder.AddComponentParameter(29, "Name", "chevron-down");
            builder.AddComponentParameter(30, "Size", 14);
            // The up button reuses the chevron-down icon with the extra "flip" class. The down
            // button below uses the same icon without it.
            builder.AddComponentParameter(31, "Class", "flip");
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(32, "\n");
            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "class", "tb-btn");
            builder.AddAttribute(35, "disabled", idx == Actions.Count - 1);
            builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Move(idx, 1)));
            builder.AddAttribute(37, "aria-label", "Move down");
            builder.AddAttribute(38, "data-tip", "Move down");
            builder.OpenComponent<Icon>(39);
            builder.AddComponentParameter(40, "Name", "chevron-down");
            builder.AddComponentParameter(41, "Size", 14);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(42, "\n");
            builder.OpenElement(43, "button");
            builder.AddAttribute(44, "class", "tb-btn tb-danger");
            builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(idx)));
            builder.AddAttribute(46, "aria-label", "Remove action");
            builder.AddAttribute(47, "data-tip", "Remove");
            builder.OpenComponent<Icon>(48);
            builder.AddComponentParameter(49, "Name", "trash");
            builder.AddComponentParameter(50, "Size", 14);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(51, "\n");

            // Body: the fields of the chosen action type.
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "ale-body");
            // Each case writes only the fields its type uses: Target, Value, Params or Script.
            // Fields set under an earlier type stay on the action when the type changes.
            switch (a.Type)
            {
                case "navigate":
                case "popup":
                    builder.OpenElement(54, "div");
                    builder.AddAttribute(55, "class", "pp-row");
                    builder.OpenElement(56, "label");
                    // Navigate and popup share one layout. Only the label differs.
                    builder.AddContent(57, a.Type == "popup" ? "Popup" : "Screen");
                    builder.CloseElement();
                    builder.AddMarkupContent(58, "\n");
                    builder.OpenElement(59, "input");
                    builder.AddAttribute(60, "class", "form-control form-control-sm");
                    // Links the input to the datalist rendered at the end, so the screen names
                    // from Screens are suggested while typing.
                    builder.AddAttribute(61, "list", ListId);
                    builder.AddAttribute(62, "value", a.Target);
                    builder.AddAttribute(63, "placeholder", "Screen name");
                    // Str trims the typed text, so " Main " is stored as "Main".
                    builder.AddAttribute(64, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Set(() => a.Target = Str(e))));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(65, "\n");
                    builder.OpenElement(66, "div");
                    builder.AddAttribute(67, "class", "pp-row ale-params");
                    builder.AddMarkupContent(68, "<label title=\"One per line: name=value. Values may use $params of this screen.\">Parameters</label>\n");
                    builder.OpenElement(69, "textarea");
                    builder.AddAttribute(70, "class", "form-control form-control-sm");
                    builder.AddAttribute(71, "rows", "2");
                    builder.AddAttribute(72, "placeholder", "equip=P101");
                    builder.AddAttribute(73, "spellcheck", "false");
                    // Shown as name=value lines and parsed back by ParseParams on change. Edits
                    // therefore round-trip through the text form, with surrounding spaces trimmed.
                    builder.AddAttribute(74, "value", ParamsText(a.Params));
                    // ParseParams returns null when no line holds a valid pair, so clearing the
                    // box stores null Params.
                    builder.AddAttribute(75, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Set(() => a.Params = ParseParams(Str(e)))));
                    builder.CloseElement();
                    builder.CloseElement();
                    break;

                case "closepopup":
                    builder.OpenElement(76, "div");
                    builder.AddAttribute(77, "class", "pp-row");
                    builder.AddMarkupContent(78, "<label>Popup</label>\n");
                    builder.OpenElement(79, "input");
                    builder.AddAttribute(80, "class", "form-control form-control-sm");
                    builder.AddAttribute(81, "list", ListId);
                    builder.AddAttribute(82, "value", a.Target);
                    // An empty Target is shown with the "(top-most)" placeholder here. What an
                    // empty target does at run time is decided outside this component.
                    builder.AddAttribute(83, "placeholder", "(top-most)");
                    builder.AddAttribute(84, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Set(() => a.Target = Str(e))));
                    builder.CloseElement();
                    builder.CloseElement();
                    break;

                case "write":
                    builder.OpenElement(85, "div");
                    builder.AddAttribute(86, "class", "pp-row");
                    builder.AddMarkupContent(87, "<label>Tag</label>");
                    builder.OpenComponent<TagPicker>(88);
                    builder.AddComponentParameter(89, "Value", a.Target);
                    // A null from the picker is stored as an empty string, so Target is never set
                    // to null here.
                    builder.AddComponentParameter(90, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(() => a.Target = v ?? string.Empty)));
                    builder.AddComponentParameter(91, "WritableOnly", true);
                    builder.AddComponentParameter(92, "InputClass", "form-control-sm");
                    builder.AddComponentParameter(93, "AriaLabel", "Tag to write");
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(94, "\n");
                    builder.OpenElement(95, "div");
                    builder.AddAttribute(96, "class", "pp-row");
                    builder.AddMarkupContent(97, "<label>Value</label>");
                    builder.OpenComponent<ExprInput>(98);
                    // Value holds an expression string as typed, evaluated elsewhere against Scope
                    // and Tags.
                    builder.AddComponentParameter(99, "Value", a.Value);
                    builder.AddComponentParameter(100, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(() => a.Value = v ?? string.Empty)));
                    builder.AddComponentParameter(101, "Scope", Scope);
                    builder.AddComponentParameter(102, "Tags", Tags);
                    builder.AddComponentParameter(103, "Placeholder", "1   or   {SP} + 5");
                    builder.AddComponentParameter(104, "AriaLabel", "Value expression");
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(105, "\n");
                    builder.AddMarkupContent(106, "<div class=\"pp-hint\">The operator always confirms; write limits, e-signature and audit apply.</div>");
                    break;

                case "toggle":
                    builder.OpenElement(107, "div");
                    builder.AddAttribute(108, "class", "pp-row");
                    builder.AddMarkupContent(109, "<label>Tag</label>");
                    builder.OpenComponent<TagPicker>(110);
                    builder.AddComponentParameter(111, "Value", a.Target);
                    builder.AddComponentParameter(112, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(() => a.Target = v ?? string.Empty)));
                    builder.AddComponentParameter(113, "WritableOnly", true);
                    builder.AddComponentParameter(114, "InputClass", "form-control-sm");
                    builder.AddComponentParameter(115, "AriaLabel", "Tag to toggle");
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(116, "\n");
                    // The rule in this hint, with 0.5 as the threshold, is applied outside this
                    // component. Only Target is edited for toggle.
                    builder.AddMarkupContent(117, "<div class=\"pp-hint\">Writes 0 when the tag is ≥ 0.5, otherwise 1, after confirmation.</div>");
                    break;

                case "setvar":
                    builder.OpenElement(118, "div");
                    builder.AddAttribute(119, "class", "pp-row");
                    builder.AddMarkupContent(120, "<label>Variable</label>");
                    builder.OpenElement(121, "input");
                    builder.AddAttribute(122, "class", "form-control form-control-sm");
                    builder.AddAttribute(123, "value", a.Target);
                    builder.AddAttribute(124, "placeholder", "mode");
                    // VarName strips leading '@' characters, so typing "@mode" stores "mode".
                    builder.AddAttribute(125, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Set(() => a.Target = VarName(e))));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(126, "\n");
                    builder.OpenElement(127, "div");
                    builder.AddAttribute(128, "class", "pp-row");
                    builder.AddMarkupContent(129, "<label>Value</label>");
                    builder.OpenComponent<ExprInput>(130);
                    builder.AddComponentParameter(131, "Value", a.Value);
                    builder.AddComponentParameter(132, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(() => a.Value = v ?? string.Empty)));
                    builder.AddComponentParameter(133, "Scope", Scope);
                    builder.AddComponentParameter(134, "Tags", Tags);
                    builder.AddComponentParameter(135, "Placeholder", "2   or   'AUTO'");
                    builder.AddComponentParameter(136, "AriaLabel", "Variable value");
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(137, "\n");
                    builder.OpenElement(138, "div");
                    builder.AddAttribute(139, "class", "pp-hint");
                    builder.AddContent(140, "Read it in any binding as ");
                    builder.OpenElement(141, "code");
                    // Shows the reference form of the stored name: "mode" appears as "@mode", and
                    // an empty name as "@name".
                    builder.AddContent(142, VarRef(a.Target));
                    builder.CloseElement();
                    builder.AddContent(143, ".");
                    builder.CloseElement();
                    break;

                case "faceplate":
                    builder.OpenElement(144, "div");
                    builder.AddAttribute(145, "class", "pp-row");
                    builder.AddMarkupContent(146, "<label>Faceplate</label>\n");
                    builder.OpenElement(147, "select");
                    builder.AddAttribute(148, "class", "form-control form-control-sm");
                    // Target holds the faceplate kind and Value the equipment or tag. SetType and
                    // Add default Target to "motor" so that the stored value matches the first
                    // option the select displays.
                    builder.AddAttribute(149, "value", a.Target);
                    builder.AddAttribute(150, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Set(() => a.Target = Str(e))));
                    builder.OpenElement(151, "option");
                    builder.AddAttribute(152, "value", "motor");
                    builder.AddContent(153, "Motor / pump");
                    builder.CloseElement();
                    builder.OpenElement(154, "option");
                    builder.AddAttribute(155, "value", "valve");
                    builder.AddContent(156, "On/off valve");
                    builder.CloseElement();
                    builder.OpenElement(157, "option");
                    builder.AddAttribute(158, "value", "pid");
                    builder.AddContent(159, "PID loop");
                    builder.CloseElement();
                    builder.AddMarkupContent(160, "\n");
                    builder.OpenElement(161, "option");
                    builder.AddAttribute(162, "value", "analog");
                    builder.AddContent(163, "Analog value");
                    builder.CloseElement();
                    builder.OpenElement(164, "option");
                    builder.AddAttribute(165, "value", "sequence");
                    builder.AddContent(166, "Sequence / unit");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(167, "\n");
                    builder.OpenElement(168, "div");
                    builder.AddAttribute(169, "class", "pp-row");
                    builder.OpenElement(170, "label");
                    // Only the analog kind takes a tag. The other kinds take an equipment name,
                    // which the placeholder shows may be a $ parameter.
                    builder.AddContent(171, a.Target == "analog" ? "Tag" : "Equipment");
                    builder.CloseElement();
                    builder.OpenElement(172, "input");
                    builder.AddAttribute(173, "class", "form-control form-control-sm");
                    builder.AddAttribute(174, "value", a.Value);
                    builder.AddAttribute(175, "placeholder", a.Target == "analog" ? "FT101" : "P101 or $equip");
                    builder.AddAttribute(176, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Set(() => a.Value = Str(e))));
                    builder.CloseElement();
                    builder.CloseElement();
                    break;

                case "trend":
                    builder.OpenElement(177, "div");
                    builder.AddAttribute(178, "class", "pp-row");
                    builder.AddMarkupContent(179, "<label>Tags</label>");
                    builder.OpenElement(180, "input");
                    builder.AddAttribute(181, "class", "form-control form-control-sm");
                    builder.AddAttribute(182, "value", a.Value);
                    builder.AddAttribute(183, "placeholder", "FT101, LT101");
                    // The tag list is stored as the raw trimmed text, for example "FT101, LT101",
                    // and is not split here.
                    builder.AddAttribute(184, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Set(() => a.Value = Str(e))));
                    builder.CloseElement();
                    builder.CloseElement();
                    break;

                case "url":
                    builder.OpenElement(185, "div");
                    builder.AddAttribute(186, "class", "pp-row");
                    builder.AddMarkupContent(187, "<label>Page</label>");
                    builder.OpenElement(188, "input");
                    builder.AddAttribute(189, "class", "form-control form-control-sm");
                    builder.AddAttribute(190, "value", a.Target);
                    builder.AddAttribute(191, "placeholder", "/reports/process");
                    builder.AddAttribute(192, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Set(() => a.Target = Str(e))));
                    builder.CloseElement();
                    builder.CloseElement();
                    break;

                case "scene":
                    builder.OpenElement(193, "div");
                    builder.AddAttribute(194, "class", "pp-row");
                    builder.AddMarkupContent(195, "<label>Command</label>\n");
                    builder.OpenElement(196, "select");
                    builder.AddAttribute(197, "class", "form-control form-control-sm");
                    // Target holds the command and Value its argument. The placeholder switches to
                    // "true" for xray.
                    builder.AddAttribute(198, "value", a.Target);
                    builder.AddAttribute(199, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Set(() => a.Target = Str(e))));
                    builder.OpenElement(200, "option");
                    builder.AddAttribute(201, "value", "flyTo");
                    builder.AddContent(202, "Fly to viewpoint / object");
                    builder.CloseElement();
                    builder.OpenElement(203, "option");
                    builder.AddAttribute(204, "value", "select");
                    builder.AddContent(205, "Select object");
                    builder.CloseElement();
                    builder.OpenElement(206, "option");
                    builder.AddAttribute(207, "value", "xray");
                    builder.AddContent(208, "X-ray on/off");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(209, "\n");
                    builder.OpenElement(210, "div");
                    builder.AddAttribute(211, "class", "pp-row");
                    builder.AddMarkupContent(212, "<label>Value</label>");
                    builder.OpenElement(213, "input");
                    builder.AddAttribute(214, "class", "form-control form-control-sm");
                    builder.AddAttribute(215, "value", a.Value);
                    builder.AddAttribute(216, "placeholder", a.Target == "xray" ? "true" : "Viewpoint or object name");
                    builder.AddAttribute(217, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Set(() => a.Value = Str(e))));
                    builder.CloseElement();
                    builder.CloseElement();
                    break;

                case "script":
                    builder.OpenElement(218, "div");
                    builder.AddAttribute(219, "class", "ale-script");
                    builder.OpenComponent<CodeEditor>(220);
                    builder.AddComponentParameter(221, "Value", a.Script);
                    // A null from the editor is stored as an empty string.
                    builder.AddComponentParameter(222, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(() => a.Script = v ?? string.Empty)));
                    builder.AddComponentParameter(223, "Mode", "ui");
                    builder.AddComponentParameter(224, "MinHeight", "140px");
                    builder.AddComponentParameter(225, "MaxHeight", "360px");
                    builder.AddComponentParameter(226, "AriaLabel", "Script");
                    builder.AddComponentParameter(227, "Placeholder", "// runs on the server, e.g. ui.notify('Hello ' + event.user.name)");
                    builder.CloseComponent();
                    builder.AddMarkupContent(228, "\n");
                    builder.OpenElement(229, "div");
                    builder.AddAttribute(230, "class", "ale-script-bar");
                    builder.OpenElement(231, "button");
                    builder.AddAttribute(232, "class", "btn btn-ghost btn-sm");
                    // Disabled only while this particular action is under test.
                    builder.AddAttribute(233, "disabled", ReferenceEquals(_testing, a));
                    builder.AddAttribute(234, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Test(a)));
                    builder.OpenComponent<Icon>(235);
                    builder.AddComponentParameter(236, "Name", "play");
                    builder.AddComponentParameter(237, "Size", 13);
                    builder.CloseComponent();
                    builder.AddContent(238, " Test run");
                    builder.CloseElement();
                    builder.AddMarkupContent(239, "\n");
                    builder.AddMarkupContent(240, "<span class=\"pp-hint\">Runs on the server, sandboxed. A test returns the actions it would take. Writes are never sent.</span>");
                    builder.CloseElement();
                    // The console appears while a run is in flight even before any result exists.
                    // In that case result is null and Busy is true.
                    if (_results.TryGetValue(a, out var result) || ReferenceEquals(_testing, a))
                    {
                        builder.OpenComponent<ScriptConsole>(241);
                        builder.AddComponentParameter(242, "Result", result);
                        builder.AddComponentParameter(243, "Busy", ReferenceEquals(_testing, a));
                        builder.AddComponentParameter(244, "Title", "Test run");
                        // Clearing removes only this action's stored result.
                        builder.AddComponentParameter(245, "OnClear", EventCallback.Factory.Create(this, () => { _results.Remove(a); }));
                        builder.CloseComponent();
                    }
                    builder.CloseElement();
                    break;
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // The Add row: a select that resets after each pick.
        builder.OpenElement(246, "div");
        // The Add select always renders with an empty value, so the placeholder option is shown
        // until the user picks.
        builder.AddAttribute(247, "class", "ale-add");
        builder.OpenElement(248, "select");
        builder.AddAttribute(249, "class", "form-control form-control-sm");
        builder.AddAttribute(250, "aria-label", "Add action");
        builder.AddAttribute(251, "value", "");
        // Add returns early on an empty value, which covers the placeholder option.
        builder.AddAttribute(252, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, Add));
        // Changing the key between renders makes Blazor replace the select element instead of
        // patching it, which resets the browser's selection.
        builder.SetKey(_pickKey);
        builder.OpenElement(253, "option");
        builder.AddAttribute(254, "value");
        builder.AddMarkupContent(255, "+ Add action…");
        builder.CloseElement();
        foreach (var (type, label) in Types)
        {
            builder.OpenElement(256, "option");
            builder.AddAttribute(257, "value", type);
            builder.AddContent(258, label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(259, "\n");

        // One datalist serves every navigate, popup and close-popup input in this editor, since
        // all of them point at ListId.
        builder.OpenElement(260, "datalist");
        builder.AddAttribute(261, "id", ListId);
        foreach (var screen in Screens)
        {
            builder.OpenElement(262, "option");
            builder.AddAttribute(263, "value", screen);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    // Every mutation fires OnBeforeChange first, so the host can take an undo snapshot.
    private async Task Set(Action change)
    {
        // Awaited before the mutation, so a host snapshot taken here still holds the old state.
        await OnBeforeChange.InvokeAsync();
        change();
        // Raised only after the change delegate has run, so the host sees the new state.
        await OnChanged.InvokeAsync();
    }

    /// <summary>
    /// Str trims the selected value before it is stored as the new Type.
    /// </summary>
    private Task SetType(HmiAction a, ChangeEventArgs e) => Set(() =>
    {
        a.Type = Str(e);
        // Defaults are applied only when the field is empty. Switching to faceplate keeps an
        // existing Target: after navigate to "Main", Target stays "Main".
        if (a.Type == "faceplate" && string.IsNullOrEmpty(a.Target)) a.Target = "motor";
        if (a.Type == "scene" && string.IsNullOrEmpty(a.Target)) a.Target = "flyTo";
        // An existing script is kept, so switching away from script and back does not lose the
        // code.
        if (a.Type == "script" && string.IsNullOrEmpty(a.Script)) a.Script = DefaultScript;
    });

    private async Task Add(ChangeEventArgs e)
    {
        // Reset the select so it can be used again.
        _pickKey++;
        var type = Str(e);
        if (string.IsNullOrEmpty(type)) return;
        // New actions get the same defaults SetType applies: motor for faceplate, flyTo for scene,
        // DefaultScript for script. Other types get empty strings.
        await Set(() => Actions.Add(new HmiAction
        {
            Type = type,
            Target = type == "faceplate" ? "motor" : type == "scene" ? "flyTo" : "",
            Script = type == "script" ? DefaultScript : "",
        }));
    }

    private Task Remove(int i) => Set(() =>
    {
        // The stored test result is dropped before the index is removed, while Actions[i] still
        // refers to the action being deleted.
        _results.Remove(Actions[i]);
        Actions.RemoveAt(i);
    });

    private Task Move(int i, int d) => Set(() =>
    {
        // d is -1 or +1. For example, i = 2 and d = -1 gives j = 1, and items 2 and 1 swap places.
        var j = i + d;
        // A target outside 0..Count-1 leaves the list unchanged.
        if (j < 0 || j >= Actions.Count) return;
        (Actions[i], Actions[j]) = (Actions[j], Actions[i]);
    });

    /// <summary>
    /// Runs the script on the server sandbox and shows the actions it would take.
    /// Writes are never sent.
    /// </summary>
    private async Task Test(HmiAction a)
    {
        // Marks the run in flight and clears any earlier output. StateHasChanged then draws the
        // busy console and disabled button before the server call is awaited.
        _testing = a;
        _results.Remove(a);
        StateHasChanged();
        try
        {
            // TestParams is copied into a new Dictionary for the request, or sent as null when
            // none were given. DocType follows Mode, and the script runs in "ui" mode with the
            // editor's Trigger.
            var res = await Api.TestScriptAsync(new ScriptTestRequest
            {
                Code = a.Script,
                Mode = "ui",
                DocType = Mode == "scene" ? "scene" : "screen",
                Trigger = Trigger,
                Params = TestParams == null ? null : TestParams.ToDictionary(kv => kv.Key, kv => kv.Value),
            });
            // When the response carries no data, a failed result is built from the response
            // message, or from a fixed text if that is null too.
            _results[a] = res.Data ?? new ScriptRunResult { Ok = false, Error = res.Message ?? "The server did not run the script." };
        }
        catch (Exception ex)
        {
            // Any exception from the call is shown as a failed result carrying the exception's
            // message instead of propagating.
            _results[a] = new ScriptRunResult { Ok = false, Error = ex.Message };
        }
        finally
        {
            // Cleared on every path. Because Test runs as an event callback, the component
            // re-renders once it completes and shows the stored result.
            _testing = null;
        }
    }

    /// <summary>
    /// Reads the typed value, stripping a leading '@' so an author can type either the
    /// bare name or the reference they will write in bindings. Variable names are stored
    /// without the sigil; VarRef() puts the '@' back in front.
    /// </summary>
    private static string VarName(ChangeEventArgs e) => Str(e).TrimStart('@');

    private static string VarRef(string name) =>
        "@" + (string.IsNullOrEmpty(name) ? "name" : name);

    /// <summary>
    /// A null event value becomes "", and other values are stringified and trimmed: " P101 " gives
    /// "P101".
    /// </summary>
    private static string Str(ChangeEventArgs e) => e.Value?.ToString()?.Trim() ?? "";

    /// <summary>Parameters render one per line as name=value, the form the step reads back.</summary>
    private static string ParamsText(Dictionary<string, string>? p) =>
        p == null ? "" : string.Join("\n", p.Select(kv => kv.Key + "=" + kv.Value));

    /// <summary>
    /// Each non-empty trimmed line is split at its first '='. The text "equip=P101\nunit =
    /// U2\nbad\n=x" gives {equip: P101, unit: U2}: "bad" has no '=', and "=x" has an empty name.
    /// </summary>
    private static Dictionary<string, string>? ParseParams(string text)
    {
        // Names are compared ignoring case, so "Equip=A" followed by "equip=B" keeps one entry,
        // with value B, under the first spelling.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var i = line.IndexOf('=');
            if (i > 0) dict[line[..i].Trim()] = line[(i + 1)..].Trim();
        }
        // Returns null instead of an empty dictionary, so an action with no parameters stores null
        // Params.
        return dict.Count == 0 ? null : dict;
    }
}
