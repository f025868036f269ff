/*
 * Runs a read-only 3D walk-through of a plant scene in the browser: a JavaScript module draws the
 * scene, and this component feeds it tag values, qualities, tagged alarms and per-object binding
 * overrides. Scene clicks come back through the JSInvokable methods and either run an object's HMI
 * actions or open its drawer. The component also serves as the action runner's host for
 * navigation, popups, faceplates, writes and scene commands. Historian replay swaps the data
 * source: once a recording loads, `Cur` points at a snapshot rebuilt at the replay cursor instead
 * of the live one. While the replay timeline is open, commands, writes, acknowledgements and scene
 * scripts are blocked. A generation counter discards history loads that a newer load or an exit
 * has overtaken.
 */
using ModbusDatalogger.Client.Components;
using ModbusDatalogger.Client.Components.Shell;
using ModbusDatalogger.Client.Layout;
using ModbusDatalogger.Client.Services;
using ModbusDatalogger.Contracts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.JSInterop;
using System.Globalization;
using System.Text.Json;

namespace ModbusDatalogger.Client.Pages;

/// The 3D runtime surface: read-only walk-through of a scene. Clicks run
/// the object's HMI actions; objects without actions open their drawer.
[Authorize]
[Layout(typeof(ScadaLayout))]
[Route("/scada3d")]
public class Scada3dRuntime : ComponentBase, IHmiActionHost, IAsyncDisposable
{
    /// <summary>
    /// Its events are subscribed on first render and unsubscribed in DisposeAsync. Handlers are
    /// marshalled onto the renderer with InvokeAsync because the service may raise them from
    /// another context.
    /// </summary>
    [Inject] private LiveDataService Live { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ApiClient Api { get; set; } = null!;

    /// <summary>
    /// Read from the `scene` query parameter. It is used only on first render, and only when it
    /// matches the id of a loaded scene; otherwise the first scene in the list is shown.
    /// </summary>
    [SupplyParameterFromQuery(Name = "scene")] public int? SceneId { get; set; }
    /// <summary>
    /// When no authentication state cascades in, CanControl stays false, so every control surface
    /// on the page is hidden.
    /// </summary>
    [CascadingParameter]
    private Task<AuthenticationState>? AuthState { get; set; }

    /// <summary>
    /// Web defaults give camel-case names and case-insensitive matching, so the scene JSON stored
    /// on the server binds to Scene3dObjects.
    /// </summary>
    private readonly static JsonSerializerOptions WebOpt = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Reference to the imported 3D module. It is null until the first render finishes the import,
    /// and every call into the scene checks it first, so early events are ignored instead of
    /// throwing.
    /// </summary>
    private IJSObjectReference? Mod;
    /// <summary>
    /// Passed to the module's init so the scene can call the JSInvokable methods back. It is
    /// disposed last in DisposeAsync, after the module has been told to dispose.
    /// </summary>
    private DotNetObjectReference<Scada3dRuntime>? _ref;
    /// <summary>
    /// One-second housekeeping timer: clock, history sampling, alarm polling and scene timer
    /// actions.
    /// </summary>
    private System.Threading.Timer? _timer;
    private List<Scene3dSummary> Scenes = new();
    /// <summary>
    /// Id of the scene on show; 0 until a scene loads successfully.
    /// </summary>
    private int CurrentId;
    private string _sceneName = "N/A";
    /// <summary>
    /// Parsed object list of the current scene. Select replaces it, and malformed JSON leaves an
    /// empty document.
    /// </summary>
    private Scene3dObjects _doc = new();
    /// <summary>
    /// Live snapshot. Live events keep updating it even during replay, so values are current again
    /// the moment replay ends.
    /// </summary>
    private readonly HmiLiveData _data = new();
    /// <summary>
    /// Label mode for the scene: "all", "alarms" or "none", set from the select box or from the
    /// scene's own settings.
    /// </summary>
    private string _labels = "all";
    private bool _connected;
    private bool _eSign;
    private string _find = "";
    private DateTime _now = DateTime.Now;
    private bool _xray, _orbit;
    private bool _showAlarms; // scene alarm drawer, toggled by the bell in the header
    /// <summary>
    /// Name of the viewpoint last flown to, used to highlight its button. A frame-all or a scene
    /// change clears it.
    /// </summary>
    private string? _activeView;
    /// <summary>
    /// Viewport size in pixels. These defaults stand until the browser reports the real size, and
    /// they drive popup scaling and faceplate placement.
    /// </summary>
    private double _vw = 1280, _vh = 800;
    /// <summary>
    /// Object whose drawer is open; null when no drawer is shown.
    /// </summary>
    private Obj3d? _info;
    /// <summary>
    /// Serialized form of the last override set sent to the scene. Resetting it to an empty string
    /// forces the next PushOverridesAsync to send even unchanged overrides.
    /// </summary>
    private string _lastOverrides = "";
    /// <summary>
    /// Always the live snapshot, never the replay one.
    /// </summary>
    public HmiLiveData Data => _data;
    /// <summary>
    /// Set once at initialization for users in the Admin or Operator role. It gates the editor
    /// button, the Ack buttons and the write dialogs.
    /// </summary>
    public bool CanControl { get; private set; }

    /// <summary>
    /// Set while scene timer actions run, so a slow run is not started again by the next tick.
    /// </summary>
    private bool _timerBusy;
    private DateTime _lastTimerRun = DateTime.MinValue;

    /// <summary>
    /// Cache of loaded HMI screens with case-insensitive names, including screens embedded in them.
    /// ResolveScreen reads it synchronously while a popup renders, so embedded screens must already
    /// be in it.
    /// </summary>
    private readonly Dictionary<string, HmiScreen> _screens = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Screen names and ids fetched once at initialization; LoadScreenAsync and NavigateAsync look
    /// names up here.
    /// </summary>
    private List<HmiScreenSummary> _screenList = new();

    private Popup? _popup;

    /// <summary>
    /// A popup screen together with its parameter values: the screen's defaults, overlaid by the
    /// caller's values.
    /// </summary>
    private sealed record Popup(HmiScreen Screen, Dictionary<string, string> Params);

    /// <summary>
    /// Visible toasts. Notify keeps at most four and drops the oldest first.
    /// </summary>
    private readonly List<Toast> _toasts = new();
    /// <summary>
    /// Gives each toast a distinct Id. Records compare by value, so without it two toasts with the
    /// same text and level would be equal and Remove could take out the wrong one.
    /// </summary>
    private int _toastSeq;
    private sealed record Toast(int Id, string Text, string Level);
    /// <summary>
    /// Created in OnInitializedAsync, before any click can arrive; later uses rely on that with the
    /// null-forgiving operator.
    /// </summary>
    private HmiActionRunner? _runner;
    /// <summary>
    /// Captured from the render tree, so it stays null until the first render has run.
    /// </summary>
    private HmiFaceplateHost? _fp;
    private HmiWriteDialog? _write;
    private HmiWriteConfirm? _confirm;
    /// <summary>
    /// Extra tags per object id that the 3D engine read from loaded model files; TagsOf merges them
    /// with the tags the scene declares.
    /// </summary>
    private Dictionary<string, string[]> _engineTags = new();

    // Historian replay
    private const int ReplayPoints = 900;
    /// <summary>
    /// Upper bound on the tags one replay loads history for. Tags beyond it are dropped with a
    /// warning.
    /// </summary>
    private const int ReplayMaxTags = 160;
    /// <summary>
    /// Replay ranges offered, in hours before now.
    /// </summary>
    private static readonly int[] ReplayRanges = { 1, 8, 24 };
    /// <summary>
    /// Playback multipliers: at ×10, each wall-clock second moves the cursor ten seconds through
    /// the recording.
    /// </summary>
    private static readonly int[] ReplaySpeeds = { 1, 10, 60 };
    /// <summary>
    /// Set only once a history load has succeeded. Replaying depends on it, unlike _replayOpen,
    /// which is already true while loading or after an error.
    /// </summary>
    private Scene3dReplay? _replay;
    /// <summary>
    /// Values and alarms rebuilt at the replay cursor; `Cur` returns it while a recording is
    /// loaded.
    /// </summary>
    private readonly HmiLiveData _replayData = new();
    private bool _replayOpen;
    private bool _replayLoading;
    private bool _playing;
    /// <summary>
    /// Whether the live values and qualities have already been cleared from the scene for this
    /// recording; the first replay push does it once.
    /// </summary>
    private bool _replayClean;
    private bool _replayNoted;
    /// <summary>
    /// Guards StepAsync so a slow push is not overlapped by the next 250 ms tick.
    /// </summary>
    private bool _stepBusy;
    /// <summary>
    /// Incremented by every load and by exit. An async load compares its own number against it
    /// after each await and stops if it has been overtaken.
    /// </summary>
    private int _replayGen;
    private int _replayHours = 1;
    private int _replayTagCount;
    private int _speed = 10;
    private string? _replayError;
    /// <summary>
    /// Replay cursor in UTC, kept between the recording's FromUtc and ToUtc by every method that
    /// moves it.
    /// </summary>
    private DateTime _cursorUtc;
    /// <summary>
    /// Wall-clock time of the last play step, used to measure the real time elapsed between ticks.
    /// </summary>
    private DateTime _lastStepUtc;
    /// <summary>
    /// Exists only while playing; StopPlay disposes it and sets it back to null.
    /// </summary>
    private System.Threading.Timer? _playTimer;

    private bool Replaying => _replay is not null;
    /// <summary>
    /// Source for everything the page and the scene show: the recorded snapshot once a replay is
    /// loaded, otherwise live data.
    /// </summary>
    private HmiLiveData Cur => Replaying ? _replayData : _data;
    private DateTime CursorLocal => _cursorUtc.ToLocalTime();

    /// <summary>
    /// Builds the whole page by hand in this order: header with scene tabs and tools, viewpoint
    /// bar, the viewport and its drawers, replay timeline, status bar, popup, toasts, and the
    /// faceplate and write-dialog hosts. Each call site keeps a fixed sequence number so the diff
    /// matches elements across renders, including those inside loops.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "3D view | SENTRIQ Runtime")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "r3d");

        // Header: brand, scene tabs and tools
        builder.OpenElement(6, "header");
        builder.AddAttribute(7, "class", "rth-bar r3d-bar");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "rth-brand");
        builder.OpenComponent<BrandMark>(10);
        builder.AddComponentParameter(11, "Size", 24);
        builder.AddComponentParameter(12, "ShowWordmark", false);
        builder.CloseComponent();
        builder.AddMarkupContent(13, "\n");
        builder.AddMarkupContent(14, "<span class=\"rth-brand-name\">SENTR<span class=\"i\">IQ</span> <span class=\"sub\">3D</span></span>");
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n");

        builder.OpenElement(16, "nav");
        builder.AddAttribute(17, "class", "rth-tabs");
        builder.AddAttribute(18, "aria-label", "Scenes");
        // With no scenes there are no tabs; the first-render code then selects nothing and the
        // viewport stays empty.
        if (Scenes.Count == 0)
            builder.AddMarkupContent(19, "<span class=\"r3d-muted\">No scenes. Build one in the 3D editor.</span>");
        foreach (var scene in Scenes)
        {
            var sid = scene.Id;
            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "class", "rth-tab " + (CurrentId == sid ? "active" : ""));
            // `sid` is copied per iteration so each tab's lambda selects its own scene rather than
            // the loop's last value.
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(sid)));
            builder.AddContent(23, scene.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n");

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "rth-tools");

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "r3d-search");
        builder.OpenComponent<Icon>(29);
        builder.AddComponentParameter(30, "Name", "search");
        builder.AddComponentParameter(31, "Size", 14);
        builder.CloseComponent();
        builder.AddMarkupContent(32, "\n");
        builder.OpenElement(33, "input");
        builder.AddAttribute(34, "list", "r3d-objs");
        builder.AddAttribute(35, "placeholder", "Find equipment");
        builder.AddAttribute(36, "aria-label", "Find equipment");
        builder.AddAttribute(37, "value", _find);
        // Change fires when the entry is committed, not on every keystroke. FindObject clears
        // _find so the box empties after each search.
        builder.AddAttribute(38, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, FindObject));
        builder.CloseElement();
        builder.AddMarkupContent(39, "\n");
        builder.OpenElement(40, "datalist");
        builder.AddAttribute(41, "id", "r3d-objs");
        // The suggestion list offers only objects not marked hidden; a missing Hidden flag counts
        // as visible.
        foreach (var obj in _doc.Objects.Where(x => !x.Hidden.GetValueOrDefault()))
        {
            builder.OpenElement(42, "option");
            builder.AddAttribute(43, "value", obj.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(44, "\n");

        builder.OpenElement(45, "button");
        // The bell gets the "has" class while any alarm in the scene is unacknowledged. Unacked
        // recomputes SceneAlarms on each render.
        builder.AddAttribute(46, "class", "rth-almsum " + (Unacked > 0 ? "has" : ""));
        builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showAlarms = !_showAlarms; }));
        builder.AddAttribute(48, "title", "Alarms in this scene");
        builder.OpenComponent<Icon>(49);
        builder.AddComponentParameter(50, "Name", "bell");
        builder.AddComponentParameter(51, "Size", 15);
        builder.CloseComponent();
        // One counter per priority, highest first, leaving out priorities with no alarms.
        foreach (var (pri, count) in SceneAlarmCounts())
        {
            if (count == 0) continue;
            builder.OpenElement(52, "span");
            builder.AddAttribute(53, "class", "ab-count");
            builder.OpenElement(54, "i");
            builder.AddAttribute(55, "class", "alm-pri " + AlarmBanner.PriClass(pri));
            builder.AddContent(56, AlarmBanner.PriNum(pri));
            builder.CloseElement();
            builder.AddContent(57, count);
            builder.CloseElement();
        }
        if (SceneAlarms().Count == 0)
            builder.AddMarkupContent(58, "<span class=\"none\">No alarms</span>");
        builder.CloseElement();
        builder.AddMarkupContent(59, "\n");

        builder.OpenElement(60, "select");
        builder.AddAttribute(61, "class", "r3d-select");
        builder.AddAttribute(62, "aria-label", "Labels");
        builder.AddAttribute(63, "value", _labels);
        builder.AddAttribute(64, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetLabels));
        builder.AddAttribute(65, "title", "Floating labels");
        builder.OpenElement(66, "option");
        builder.AddAttribute(67, "value", "all");
        builder.AddContent(68, "Labels: all");
        builder.CloseElement();
        builder.OpenElement(69, "option");
        builder.AddAttribute(70, "value", "alarms");
        builder.AddContent(71, "Labels: alarms");
        builder.CloseElement();
        builder.OpenElement(72, "option");
        builder.AddAttribute(73, "value", "none");
        builder.AddContent(74, "Labels: off");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(75, "\n");

        builder.OpenElement(76, "button");
        builder.AddAttribute(77, "class", "rth-ib " + (_xray ? "on" : ""));
        builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleXray));
        builder.AddAttribute(79, "aria-pressed", _xray ? "true" : "false");
        builder.AddAttribute(80, "aria-label", "X-ray");
        builder.AddAttribute(81, "title", "X-ray (see inside)");
        builder.OpenComponent<Icon>(82);
        builder.AddComponentParameter(83, "Name", "eye");
        builder.AddComponentParameter(84, "Size", 16);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(85, "\n");

        builder.OpenElement(86, "button");
        builder.AddAttribute(87, "class", "rth-ib " + (_orbit ? "on" : ""));
        builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleOrbit));
        builder.AddAttribute(89, "aria-pressed", _orbit ? "true" : "false");
        builder.AddAttribute(90, "aria-label", "Auto-orbit");
        builder.AddAttribute(91, "title", "Auto-orbit");
        builder.OpenComponent<Icon>(92);
        builder.AddComponentParameter(93, "Name", "rotate");
        builder.AddComponentParameter(94, "Size", 16);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(95, "\n");

        builder.OpenElement(96, "button");
        builder.AddAttribute(97, "class", "rth-ib");
        builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetView));
        builder.AddAttribute(99, "aria-label", "Frame all");
        builder.AddAttribute(100, "title", "Frame the whole scene");
        builder.OpenComponent<Icon>(101);
        builder.AddComponentParameter(102, "Name", "frame");
        builder.AddComponentParameter(103, "Size", 16);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(104, "\n");

        builder.OpenElement(105, "button");
        builder.AddAttribute(106, "class", "rth-ib " + (_replayOpen ? "on" : ""));
        builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleReplay));
        builder.AddAttribute(108, "aria-pressed", _replayOpen ? "true" : "false");
        builder.AddAttribute(109, "aria-label", "Historian replay");
        builder.AddAttribute(110, "title", "Replay history (last 1 h / 8 h / 24 h)");
        builder.OpenComponent<Icon>(111);
        builder.AddComponentParameter(112, "Name", "history");
        builder.AddComponentParameter(113, "Size", 16);
        builder.CloseComponent();
        builder.CloseElement();

        // The REPLAY pill appears only once a recording has loaded. While history is still
        // loading, the pill keeps showing LIVE or OFFLINE.
        if (Replaying)
        {
            builder.AddMarkupContent(114, "<span class=\"conn-pill replay\"><span class=\"conn-dot\"></span>REPLAY</span>");
        }
        else
        {
            builder.OpenElement(115, "span");
            builder.AddAttribute(116, "class", "conn-pill " + (_connected ? "live" : "offline"));
            builder.AddMarkupContent(117, "<span class=\"conn-dot\"></span>");
            builder.AddContent(118, _connected ? "LIVE" : "OFFLINE");
            builder.CloseElement();
        }

        builder.OpenElement(119, "span");
        builder.AddAttribute(120, "class", "rth-clock");
        builder.AddContent(121, _now.ToString("HH:mm:ss"));
        builder.CloseElement();

        // The editor shortcut is shown only to users who may control the plant.
        if (CanControl)
        {
            builder.OpenElement(122, "button");
            builder.AddAttribute(123, "class", "rth-ib");
            builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/scada3d/edit")));
            builder.AddAttribute(125, "aria-label", "Edit scene");
            builder.AddAttribute(126, "title", "Open the 3D editor");
            builder.OpenComponent<Icon>(127);
            builder.AddComponentParameter(128, "Name", "screen-edit");
            builder.AddComponentParameter(129, "Size", 16);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(130, "button");
        builder.AddAttribute(131, "class", "rth-ib");
        builder.AddAttribute(132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleFullscreen));
        builder.AddAttribute(133, "aria-label", "Full screen");
        builder.AddAttribute(134, "title", "Full screen");
        builder.OpenComponent<Icon>(135);
        builder.AddComponentParameter(136, "Name", "fullscreen");
        builder.AddComponentParameter(137, "Size", 16);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(138, "\n");

        builder.OpenElement(139, "button");
        builder.AddAttribute(140, "class", "rth-btn");
        builder.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/")));
        builder.AddContent(142, "Exit");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Viewpoint bar
        if (_doc.Viewpoints.Count > 0)
        {
            builder.OpenElement(143, "div");
            builder.AddAttribute(144, "class", "r3d-views");
            builder.AddAttribute(145, "role", "toolbar");
            builder.AddAttribute(146, "aria-label", "Viewpoints");
            builder.OpenComponent<Icon>(147);
            builder.AddComponentParameter(148, "Name", "crosshair");
            builder.AddComponentParameter(149, "Size", 13);
            builder.CloseComponent();
            for (var i = 0; i < _doc.Viewpoints.Count; i++)
            {
                var vp = _doc.Viewpoints[i];
                // `n` is the one-based position used in the tooltip; `vp` is captured per
                // iteration for the click lambda.
                var n = i + 1;
                builder.OpenElement(150, "button");
                builder.AddAttribute(151, "class", "r3d-view " + (_activeView == vp.Name ? "on" : ""));
                builder.AddAttribute(152, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => FlyTo(vp)));
                builder.AddAttribute(153, "title", "Viewpoint " + n);
                builder.AddContent(154, vp.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(155, "div");
        builder.AddAttribute(156, "class", "r3d-body");
        // The id must match the one passed to the module's init, which draws into this element.
        // Its markup never changes, so re-renders leave the module's canvas alone.
        builder.AddMarkupContent(157, "<div id=\"scada3d-runtime\" class=\"r3d-viewport\"></div>");

        if (Replaying)
        {
            // While a recording is loaded, a frame and a banner with the cursor's local time and
            // date mark the view as history.
            builder.AddMarkupContent(158, "<div class=\"r3d-replay-frame\" aria-hidden=\"true\"></div>\n");
            builder.OpenElement(159, "div");
            builder.AddAttribute(160, "class", "r3d-replay-banner");
            builder.AddAttribute(161, "role", "status");
            builder.OpenComponent<Icon>(162);
            builder.AddComponentParameter(163, "Name", "history");
            builder.AddComponentParameter(164, "Size", 16);
            builder.CloseComponent();
            builder.AddMarkupContent(165, "<span class=\"k\">REPLAY</span>");
            builder.OpenElement(166, "span");
            builder.AddAttribute(167, "class", "t");
            builder.AddContent(168, CursorLocal.ToString("HH:mm:ss"));
            builder.CloseElement();
            builder.AddMarkupContent(169, "\n");
            builder.OpenElement(170, "span");
            builder.AddAttribute(171, "class", "d");
            builder.AddContent(172, CursorLocal.ToString("ddd d MMM"));
            builder.CloseElement();
            builder.AddMarkupContent(173, "<span class=\"ro\">View only · commands disabled</span>");
            builder.CloseElement();
        }

        // Object drawer
        if (_info is { } o)
        {
            // The same tag may come both from the scene and from the model, so duplicates are
            // removed case-insensitively before listing.
            var tags = TagsOf(o).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var alarms = AlarmsFor(o).ToList();
            builder.OpenElement(174, "aside");
            builder.AddAttribute(175, "class", "r3d-info");
            builder.AddAttribute(176, "aria-label", o.Name);
            builder.OpenElement(177, "div");
            builder.AddAttribute(178, "class", "rth-panel-head");
            builder.OpenElement(179, "strong");
            builder.AddContent(180, o.Name);
            builder.CloseElement();
            builder.OpenElement(181, "span");
            builder.AddAttribute(182, "class", "r3d-type");
            builder.AddContent(183, o.Type);
            builder.CloseElement();
            builder.AddMarkupContent(184, "<span class=\"sp\"></span>\n");
            builder.OpenElement(185, "button");
            builder.AddAttribute(186, "class", "rth-ib");
            builder.AddAttribute(187, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => FocusObject(o.Id)));
            builder.AddAttribute(188, "aria-label", "Fly to");
            builder.AddAttribute(189, "title", "Fly to");
            builder.OpenComponent<Icon>(190);
            builder.AddComponentParameter(191, "Name", "frame");
            builder.AddComponentParameter(192, "Size", 14);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(193, "\n");
            builder.OpenElement(194, "button");
            builder.AddAttribute(195, "class", "rth-ib");
            builder.AddAttribute(196, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseInfo));
            builder.AddAttribute(197, "aria-label", "Close");
            builder.OpenComponent<Icon>(198);
            builder.AddComponentParameter(199, "Name", "x");
            builder.AddComponentParameter(200, "Size", 14);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(201, "\n");

            builder.OpenElement(202, "div");
            builder.AddAttribute(203, "class", "r3d-info-body");
            foreach (var alarm in alarms)
            {
                builder.OpenElement(204, "div");
                // Acknowledged alarms are dimmed and stop blinking; the blink class is added only
                // while unacknowledged.
                builder.AddAttribute(205, "class", "r3d-alarm " + (alarm.State == "Acked" ? "acked" : ""));
                builder.OpenElement(206, "i");
                builder.AddAttribute(207, "class", "alm-pri " + AlarmBanner.PriClass(alarm.Priority) + " " + (alarm.State != "Acked" ? "blink" : ""));
                builder.AddContent(208, AlarmBanner.PriNum(alarm.Priority));
                builder.CloseElement();
                builder.AddMarkupContent(209, "\n");
                builder.OpenElement(210, "span");
                builder.AddContent(211, alarm.Name);
                builder.CloseElement();
                // The Ack button needs an unacknowledged alarm and a control role, and it is
                // withheld as soon as the timeline opens, even before a recording has loaded.
                if (alarm.State != "Acked" && CanControl && !_replayOpen)
                {
                    var rid = alarm.RuleId;
                    builder.OpenElement(212, "button");
                    builder.AddAttribute(213, "class", "rth-btn small");
                    builder.AddAttribute(214, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ack(rid)));
                    builder.AddContent(215, "Ack");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            if (tags.Count == 0)
                builder.AddMarkupContent(216, "<div class=\"r3d-muted\">No tags bound to this object.</div>");

            builder.OpenElement(217, "table");
            builder.AddAttribute(218, "class", "r3d-vals");
            foreach (var tag in tags)
            {
                // Values come from `Cur`, so the table shows recorded values at the cursor during
                // replay.
                var quality = Cur.Quality(tag);
                builder.OpenElement(219, "tr");
                builder.OpenElement(220, "td");
                builder.AddAttribute(221, "class", "t");
                builder.AddContent(222, tag);
                builder.CloseElement();
                builder.AddMarkupContent(223, "\n");
                builder.OpenElement(224, "td");
                // Any quality other than "Good" styles the value as bad and shows the quality text
                // next to it.
                builder.AddAttribute(225, "class", "v " + (quality == "Good" ? "" : "bad"));
                builder.AddContent(226, Fmt(Cur.Value(tag)));
                if (quality != "Good")
                {
                    builder.OpenElement(227, "span");
                    builder.AddAttribute(228, "class", "q");
                    builder.AddContent(229, quality);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            if (tags.Count > 0)
            {
                builder.OpenElement(230, "div");
                builder.AddAttribute(231, "class", "r3d-chart");
                builder.OpenComponent<HmiWidgetView>(232);
                // ChartWidget uses at most the first four tags as pens.
                builder.AddComponentParameter(233, "Widget", ChartWidget(tags));
                builder.AddComponentParameter(234, "Series", new Func<string, int, IReadOnlyList<(DateTime, double)>>(Series));
                builder.AddComponentParameter(235, "Runtime", true);
                // During replay the mini trend ends at the cursor; null leaves it on live time.
                builder.AddComponentParameter(236, "ChartEnd", Replaying ? CursorLocal : (DateTime?)null);
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.OpenElement(237, "div");
            builder.AddAttribute(238, "class", "r3d-actions");
            // A faceplate needs both a kind and an equipment name. It is hidden while the timeline
            // is open, because faceplates show live data and offer commands.
            if (!string.IsNullOrEmpty(o.Props.Faceplate) && !string.IsNullOrEmpty(o.Props.Equip) && !_replayOpen)
            {
                builder.OpenElement(239, "button");
                builder.AddAttribute(240, "class", "rth-btn");
                builder.AddAttribute(241, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => FaceplateAsync(o.Props.Faceplate, o.Props.Equip)));
                builder.OpenComponent<Icon>(242);
                builder.AddComponentParameter(243, "Name", "popup");
                builder.AddComponentParameter(244, "Size", 14);
                builder.CloseComponent();
                builder.AddContent(245, " Faceplate");
                builder.CloseElement();
            }
            if (!string.IsNullOrEmpty(o.Props.Screen) && !_replayOpen)
            {
                builder.OpenElement(246, "button");
                builder.AddAttribute(247, "class", "rth-btn");
                builder.AddAttribute(248, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PopupAsync(o.Props.Screen, null)));
                builder.OpenComponent<Icon>(249);
                builder.AddComponentParameter(250, "Name", "screen");
                builder.AddComponentParameter(251, "Size", 14);
                builder.CloseComponent();
                builder.AddContent(252, " ");
                builder.AddContent(253, o.Props.Screen);
                builder.CloseElement();
            }
            if (tags.Count > 0)
            {
                builder.OpenElement(254, "button");
                builder.AddAttribute(255, "class", "rth-btn");
                // Opens the analytics page; no tags are passed along.
                builder.AddAttribute(256, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/analytics")));
                builder.OpenComponent<Icon>(257);
                builder.AddComponentParameter(258, "Name", "trend");
                builder.AddComponentParameter(259, "Size", 14);
                builder.CloseComponent();
                builder.AddContent(260, " Trends");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Scene alarm drawer
        if (_showAlarms)
        {
            // Computed once for the drawer, so the count in the heading and the list below it
            // agree.
            var rows = SceneAlarms();
            builder.OpenElement(261, "aside");
            builder.AddAttribute(262, "class", "r3d-alarms");
            builder.AddAttribute(263, "aria-label", "Scene alarms");
            builder.OpenElement(264, "div");
            builder.AddAttribute(265, "class", "rth-panel-head");
            builder.OpenElement(266, "strong");
            builder.AddContent(267, "Alarms in this scene (");
            builder.AddContent(268, rows.Count);
            builder.AddContent(269, ")");
            builder.CloseElement();
            builder.AddMarkupContent(270, "<span class=\"sp\"></span>");
            builder.OpenElement(271, "button");
            builder.AddAttribute(272, "class", "rth-ib");
            builder.AddAttribute(273, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showAlarms = false; }));
            builder.AddAttribute(274, "aria-label", "Close");
            builder.OpenComponent<Icon>(275);
            builder.AddComponentParameter(276, "Name", "x");
            builder.AddComponentParameter(277, "Size", 14);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(278, "\n");

            builder.OpenElement(279, "div");
            builder.AddAttribute(280, "class", "rth-alarm-list");
            if (rows.Count == 0)
                builder.AddMarkupContent(281, "<div class=\"rth-empty small\">No active alarms on equipment in this scene.</div>");
            foreach (var (al, ob) in rows)
            {
                builder.OpenElement(282, "div");
                builder.AddAttribute(283, "class", "rth-alarm " + (al.State == "Acked" ? "acked" : ""));
                builder.OpenElement(284, "i");
                builder.AddAttribute(285, "class", "alm-pri " + AlarmBanner.PriClass(al.Priority) + " " + (al.State != "Acked" ? "blink" : ""));
                builder.AddContent(286, AlarmBanner.PriNum(al.Priority));
                builder.CloseElement();
                builder.AddMarkupContent(287, "\n");
                builder.OpenElement(288, "div");
                builder.AddAttribute(289, "class", "txt");
                builder.OpenElement(290, "div");
                builder.AddAttribute(291, "class", "nm");
                builder.AddContent(292, al.Name);
                builder.CloseElement();
                builder.OpenElement(293, "div");
                builder.AddAttribute(294, "class", "msg");
                builder.AddContent(295, ob.Name);
                builder.AddMarkupContent(296, " · ");
                builder.AddContent(297, al.RaisedAt.ToLocalTime().ToString("HH:mm:ss"));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(298, "\n");
                builder.OpenElement(299, "button");
                builder.AddAttribute(300, "class", "rth-ib");
                // Locate opens the owning object's drawer, selects it in the scene and flies the
                // camera to it.
                builder.AddAttribute(301, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Locate(ob)));
                builder.AddAttribute(302, "title", "Go to " + ob.Name);
                builder.AddAttribute(303, "aria-label", "Go to " + ob.Name);
                builder.OpenComponent<Icon>(304);
                builder.AddComponentParameter(305, "Name", "crosshair");
                builder.AddComponentParameter(306, "Size", 14);
                builder.CloseComponent();
                builder.CloseElement();
                if (al.State != "Acked" && CanControl && !_replayOpen)
                {
                    builder.OpenElement(307, "button");
                    builder.AddAttribute(308, "class", "rth-btn small");
                    builder.AddAttribute(309, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ack(al.RuleId)));
                    builder.AddContent(310, "Ack");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Historian replay timeline
        if (_replayOpen)
        {
            builder.OpenElement(311, "div");
            builder.AddAttribute(312, "class", "r3d-tl");
            builder.AddAttribute(313, "role", "group");
            builder.AddAttribute(314, "aria-label", "Historian replay");

            builder.OpenElement(315, "div");
            builder.AddAttribute(316, "class", "r3d-tl-ctrls");
            builder.OpenElement(317, "button");
            builder.AddAttribute(318, "class", "rth-ib");
            // Step and play stay disabled until a recording exists.
            builder.AddAttribute(319, "disabled", _replay is null);
            builder.AddAttribute(320, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StepBy(-1)));
            builder.AddAttribute(321, "aria-label", "Step back");
            builder.AddAttribute(322, "title", "Step back " + StepText);
            builder.OpenComponent<Icon>(323);
            builder.AddComponentParameter(324, "Name", "back");
            builder.AddComponentParameter(325, "Size", 16);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(326, "\n");
            builder.OpenElement(327, "button");
            builder.AddAttribute(328, "class", "rth-ib r3d-tl-play " + (_playing ? "on" : ""));
            builder.AddAttribute(329, "disabled", _replay is null);
            builder.AddAttribute(330, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePlay));
            builder.AddAttribute(331, "aria-label", _playing ? "Pause" : "Play");
            builder.AddAttribute(332, "title", _playing ? "Pause" : "Play");
            builder.OpenComponent<Icon>(333);
            builder.AddComponentParameter(334, "Name", _playing ? "pause" : "play");
            builder.AddComponentParameter(335, "Size", 16);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(336, "\n");
            builder.OpenElement(337, "button");
            builder.AddAttribute(338, "class", "rth-ib");
            builder.AddAttribute(339, "disabled", _replay is null);
            builder.AddAttribute(340, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StepBy(1)));
            builder.AddAttribute(341, "aria-label", "Step forward");
            builder.AddAttribute(342, "title", "Step forward " + StepText);
            builder.OpenComponent<Icon>(343);
            builder.AddComponentParameter(344, "Name", "next");
            builder.AddComponentParameter(345, "Size", 16);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(346, "\n");

            builder.OpenElement(347, "div");
            builder.AddAttribute(348, "class", "rth-seg");
            builder.AddAttribute(349, "role", "group");
            builder.AddAttribute(350, "aria-label", "Playback speed");
            foreach (var speed in ReplaySpeeds)
            {
                var v = speed;
                builder.OpenElement(351, "button");
                builder.AddAttribute(352, "class", _speed == v ? "on" : "");
                builder.AddAttribute(353, "aria-pressed", _speed == v ? "true" : "false");
                // A speed change takes effect on the next play tick, because StepAsync reads
                // _speed each time.
                builder.AddAttribute(354, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _speed = v; }));
                builder.AddMarkupContent(355, "×");
                builder.AddContent(356, v);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(357, "\n");

            builder.OpenElement(358, "div");
            builder.AddAttribute(359, "class", "rth-seg");
            builder.AddAttribute(360, "role", "group");
            builder.AddAttribute(361, "aria-label", "Replay range");
            foreach (var range in ReplayRanges)
            {
                var v = range;
                builder.OpenElement(362, "button");
                builder.AddAttribute(363, "class", _replayHours == v ? "on" : "");
                builder.AddAttribute(364, "aria-pressed", _replayHours == v ? "true" : "false");
                // Clicking a range, even the current one, starts a fresh load for that many hours.
                // The buttons are disabled while a load runs.
                builder.AddAttribute(365, "disabled", _replayLoading);
                builder.AddAttribute(366, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadReplayAsync(v)));
                builder.AddContent(367, "Last ");
                builder.AddContent(368, v);
                builder.AddContent(369, " h");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(370, "\n");

            builder.OpenElement(371, "div");
            builder.AddAttribute(372, "class", "r3d-tl-track");
            builder.OpenElement(373, "span");
            builder.AddAttribute(374, "class", "r3d-tl-time");
            builder.AddContent(375, _replay is not null ? _replay.FromUtc.ToLocalTime().ToString("HH:mm") : "--:--");
            builder.CloseElement();
            builder.AddMarkupContent(376, "\n");
            builder.OpenElement(377, "div");
            builder.AddAttribute(378, "class", "r3d-tl-rail");
            builder.OpenElement(379, "div");
            builder.AddAttribute(380, "class", "r3d-tl-marks");
            // Each mark sits at its percentage of the span; clicking it seeks the cursor to the
            // mark's time.
            foreach (var (pct, mark, count) in TimelineMarks())
            {
                var at = mark.T;
                builder.OpenElement(381, "button");
                builder.AddAttribute(382, "class", "r3d-tl-mark");
                builder.AddAttribute(383, "style", "left:" + N(pct) + "%");
                builder.AddAttribute(384, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SeekAsync(at)));
                builder.AddAttribute(385, "title", MarkTitle(mark, count));
                builder.AddAttribute(386, "aria-label", MarkTitle(mark, count));
                builder.OpenElement(387, "i");
                builder.AddAttribute(388, "class", "alm-pri " + AlarmBanner.PriClass(mark.Priority));
                builder.AddContent(389, AlarmBanner.PriNum(mark.Priority));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(390, "\n");
            builder.OpenElement(391, "input");
            builder.AddAttribute(392, "type", "range");
            builder.AddAttribute(393, "class", "r3d-tl-range");
            builder.AddAttribute(394, "min", "0");
            // The slider works in seconds from the recording's start; for a 1 h range its maximum
            // is 3600 with a step of 1.
            builder.AddAttribute(395, "max", N(ReplaySpan));
            builder.AddAttribute(396, "step", "1");
            builder.AddAttribute(397, "value", N(ReplayPos));
            builder.AddAttribute(398, "disabled", _replay is null);
            builder.AddAttribute(399, "aria-label", "Replay time");
            builder.AddAttribute(400, "aria-valuetext", CursorLocal.ToString("HH:mm:ss"));
            // Input fires on every drag movement, so the scene follows the thumb while scrubbing.
            builder.AddAttribute(401, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, ScrubAsync));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(402, "\n");
            builder.OpenElement(403, "span");
            builder.AddAttribute(404, "class", "r3d-tl-time");
            builder.AddContent(405, _replay is not null ? _replay.ToUtc.ToLocalTime().ToString("HH:mm") : "--:--");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(406, "\n");

            builder.OpenElement(407, "span");
            builder.AddAttribute(408, "class", "r3d-tl-status");
            if (_replayLoading)
            {
                builder.AddMarkupContent(409, "<span class=\"spinner-sm\"></span>");
                builder.AddMarkupContent(410, "<span>Loading history…</span>");
            }
            else if (_replayError is not null)
            {
                builder.OpenElement(411, "span");
                builder.AddAttribute(412, "class", "err");
                builder.AddContent(413, _replayError);
                builder.CloseElement();
            }
            else if (_replay is not null)
            {
                builder.OpenElement(414, "span");
                builder.AddContent(415, _replayTagCount);
                builder.AddMarkupContent(416, " tags · ");
                // Sums the grouped counts, so the total counts alarm marks, not timeline slots.
                builder.AddContent(417, TimelineMarks().Sum(m => m.Count));
                builder.AddContent(418, " alarms");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(419, "\n");

            builder.OpenElement(420, "button");
            builder.AddAttribute(421, "class", "rth-btn");
            builder.AddAttribute(422, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExitReplayAsync));
            builder.OpenComponent<Icon>(423);
            builder.AddComponentParameter(424, "Name", "x");
            builder.AddComponentParameter(425, "Size", 14);
            builder.CloseComponent();
            builder.AddContent(426, " Back to live");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Status bar
        builder.OpenElement(427, "footer");
        builder.AddAttribute(428, "class", "rth-status");
        builder.OpenElement(429, "span");
        builder.AddContent(430, "Scene ");
        builder.OpenElement(431, "b");
        builder.AddContent(432, _sceneName);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(433, "\n");
        builder.OpenElement(434, "span");
        builder.AddContent(435, _doc.Objects.Count);
        builder.AddContent(436, " objects");
        builder.CloseElement();
        builder.AddMarkupContent(437, "\n");
        builder.OpenElement(438, "span");
        // Counts the tags with a value in whichever snapshot is on show.
        builder.AddContent(439, Cur.Values.Count);
        builder.AddContent(440, " tags");
        builder.CloseElement();
        builder.AddMarkupContent(441, "\n<span class=\"sp\"></span>\n");
        builder.OpenElement(442, "span");
        builder.AddContent(443, Replaying
            ? "Historian replay · view only. Writes, acknowledgements and scripts are disabled."
            : "Click equipment for details · double-click to fly to it · drag to orbit");
        builder.CloseElement();
        builder.CloseElement();

        // Popup screen
        if (_popup is { } popup)
        {
            // The popup fits within 90% of the viewport width and 80% of its height less 40 px,
            // and is never enlarged. Example: a 1600×900 screen in a 1280×800 viewport gives
            // min(1152/1600 = 0.72, 600/900 ≈ 0.667) = 0.667. Math.Max(1, …) keeps a zero-sized
            // screen from dividing by zero.
            var scale = Math.Min(1, Math.Min(_vw * 0.9 / Math.Max(1, popup.Screen.Width), (_vh * 0.8 - 40) / Math.Max(1, popup.Screen.Height)));
            builder.OpenElement(444, "div");
            builder.AddAttribute(445, "class", "rth-popup r3d-popup");
            builder.AddAttribute(446, "role", "dialog");
            builder.AddAttribute(447, "aria-label", popup.Screen.Name);
            builder.AddAttribute(448, "style", "z-index:120;");
            builder.OpenElement(449, "div");
            builder.AddAttribute(450, "class", "rth-popup-bar");
            builder.OpenElement(451, "span");
            builder.AddAttribute(452, "class", "t");
            builder.AddContent(453, popup.Screen.Name);
            builder.CloseElement();
            if (popup.Params is { Count: > 0 })
            {
                builder.OpenElement(454, "span");
                builder.AddAttribute(455, "class", "sub");
                builder.AddContent(456, string.Join(" · ", popup.Params.Values));
                builder.CloseElement();
            }
            builder.AddMarkupContent(457, "<span class=\"sp\"></span>\n");
            builder.OpenElement(458, "button");
            builder.AddAttribute(459, "class", "rth-ib");
            builder.AddAttribute(460, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ClosePopupAsync(null)));
            builder.AddAttribute(461, "aria-label", "Close");
            builder.OpenComponent<Icon>(462);
            builder.AddComponentParameter(463, "Name", "x");
            builder.AddComponentParameter(464, "Size", 14);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(465, "\n");
            builder.OpenElement(466, "div");
            builder.AddAttribute(467, "class", "rth-popup-body");
            // The outer box reserves the scaled size in the layout. The inner box keeps the
            // screen's own size and is scaled from its top-left corner, so widget coordinates stay
            // as designed.
            builder.AddAttribute(468, "style", "width:" + Px(popup.Screen.Width * scale) + ";height:" + Px(popup.Screen.Height * scale) + ";");
            builder.OpenElement(469, "div");
            builder.AddAttribute(470, "style", "width:" + Px(popup.Screen.Width) + ";height:" + Px(popup.Screen.Height) + ";transform:scale(" + N(scale) + ");transform-origin:0 0;");
            builder.OpenComponent<HmiCanvas>(471);
            builder.AddComponentParameter(472, "Screen", popup.Screen);
            // Popups always bind to live data; entering replay closes any open popup.
            builder.AddComponentParameter(473, "Data", _data);
            builder.AddComponentParameter(474, "Params", (IReadOnlyDictionary<string, string>)popup.Params);
            builder.AddComponentParameter(475, "Resolve", new Func<string, HmiScreen?>(ResolveScreen));
            builder.AddComponentParameter(476, "Runtime", true);
            builder.AddComponentParameter(477, "CanControl", CanControl);
            builder.AddComponentParameter(478, "OnWidgetClick", EventCallback.Factory.Create<HmiWidgetEvent>(this, OnPopupWidgetClick));
            builder.AddComponentParameter(479, "Series", new Func<string, int, IReadOnlyList<(DateTime, double)>>(Series));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Toasts
        builder.OpenElement(480, "div");
        builder.AddAttribute(481, "class", "rth-toasts");
        builder.AddAttribute(482, "role", "status");
        builder.AddAttribute(483, "aria-live", "polite");
        // `t` is copied per iteration so the dismiss lambda removes its own toast.
        foreach (var toast in _toasts)
        {
            var t = toast;
            builder.OpenElement(484, "div");
            builder.AddAttribute(485, "class", "rth-toast " + t.Level);
            builder.OpenComponent<Icon>(486);
            builder.AddComponentParameter(487, "Name", t.Level == "error" ? "alert" : t.Level == "warn" ? "warn" : "info");
            builder.AddComponentParameter(488, "Size", 15);
            builder.CloseComponent();
            builder.OpenElement(489, "span");
            builder.AddContent(490, t.Text);
            builder.CloseElement();
            builder.AddMarkupContent(491, "\n");
            builder.OpenElement(492, "button");
            // Dismissing removes the toast at once; its delayed removal later finds nothing to
            // remove.
            builder.AddAttribute(493, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _toasts.Remove(t); }));
            builder.AddAttribute(494, "aria-label", "Dismiss");
            builder.OpenComponent<Icon>(495);
            builder.AddComponentParameter(496, "Name", "x");
            builder.AddComponentParameter(497, "Size", 12);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(498, "\n");

        // The faceplate host always gets live values, qualities, history and alarms; its commands
        // arrive through OpenWrite.
        builder.OpenComponent<HmiFaceplateHost>(499);
        builder.AddComponentParameter(500, "Values", _data.Values);
        builder.AddComponentParameter(501, "Qualities", _data.Qualities);
        builder.AddComponentParameter(502, "HistoryFor", new Func<string, List<double>>(_data.HistoryValues));
        builder.AddComponentParameter(503, "Alarms", _data.Alarms);
        builder.AddComponentParameter(504, "CanControl", CanControl);
        builder.AddComponentParameter(505, "OnCommand", EventCallback.Factory.Create<HmiWidget>(this, OpenWrite));
        builder.AddComponentReferenceCapture(506, value => _fp = (HmiFaceplateHost)value);
        builder.CloseComponent();
        builder.AddMarkupContent(507, "\n");

        builder.OpenComponent<HmiWriteDialog>(508);
        // Both write dialogs take the e-signature requirement read from the security settings.
        builder.AddComponentParameter(509, "ESignRequired", _eSign);
        builder.AddComponentParameter(510, "OnWritten", EventCallback.Factory.Create<string>(this, OnWritten));
        builder.AddComponentReferenceCapture(511, value => _write = (HmiWriteDialog)value);
        builder.CloseComponent();
        builder.AddMarkupContent(512, "\n");

        builder.OpenComponent<HmiWriteConfirm>(513);
        builder.AddComponentParameter(514, "ESignRequired", _eSign);
        // CurrentOf gives the confirm dialog the live value and quality of each tag being written.
        builder.AddComponentParameter(515, "Current", new Func<string, (double?, string)>(CurrentOf));
        builder.AddComponentParameter(516, "OnWritten", EventCallback.Factory.Create<string>(this, OnWritten));
        builder.AddComponentReferenceCapture(517, value => _confirm = (HmiWriteConfirm)value);
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Runs before the first render: builds the action runner, works out the control role, and
    /// reads the e-signature setting and the screen list. A failure in either fetch is swallowed so
    /// the page still opens.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _runner = new HmiActionRunner(Api, this);
        if (AuthState is not null)
        {
            var u = (await AuthState).User;
            CanControl = u.IsInRole("Admin") || u.IsInRole("Operator");
        }
        // A missing Data payload also leaves e-signatures off.
        try { var s = await Api.GetSecuritySettingsAsync(); _eSign = s.Data?.RequireESignature ?? false; }
        catch { /* gate stays open if unreadable */ }

        // On failure the list stays empty, and popups and screen navigation then report the name
        // as not found.
        try { var res = await Api.GetHmiScreensAsync(); _screenList = res.Data ?? new(); }
        catch { }
    }

    /// <summary>
    /// All scene work waits for the first render, because the module needs the viewport element to
    /// exist in the DOM.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;

        _ref = DotNetObjectReference.Create(this);
        Mod = await JS.InvokeAsync<IJSObjectReference>("import", "./js/scada3d.js?v=3.1.0");
        // Initializes the module on the viewport element in runtime mode and hands it the callback
        // reference.
        await Mod.InvokeAsync<bool>("init", "scada3d-runtime", "runtime", _ref);
        try
        {
            // The result is read as [width, height] in pixels.
            var v = await JS.InvokeAsync<double[]>("torroriaViewport");
            _vw = v[0]; _vh = v[1];
        }
        catch { /* no viewport yet; the popup simply renders at 1:1 */ }

        var res = await Api.GetScenes3dAsync();
        if (res.Success && res.Data is not null) Scenes = res.Data;

        // Example: `?scene=7` with scene 7 loaded picks 7; `?scene=99` with no such scene picks
        // the first scene's id; with no scenes at all the pick is 0 and nothing is selected.
        var pick = SceneId is > 0 && Scenes.Any(s => s.Id == SceneId) ? SceneId!.Value : Scenes.FirstOrDefault()?.Id ?? 0;
        if (pick > 0) await Select(pick);

        // Subscribes only after the scene has loaded. The current points are then applied as a
        // snapshot, so values that arrived before the subscription are not missing from the first
        // push.
        Live.OnValues += HandleValues;
        Live.OnStatus += HandleStatus;
        Live.OnAlarmsChanged += HandleAlarmsChanged;
        Live.EnsureStarted();
        _data.Apply(Live.Points.ToList());
        _connected = Live.IsConnected;
        await PushValuesAsync();
        await RefreshAlarmsAsync();

        // Tick counter owned by the timer callback: every 15th tick, about 15 s, the active alarms
        // are polled.
        var tick = 0;
        // The timer fires on a thread-pool thread, so the work is marshalled with InvokeAsync.
        // Scene timer actions are skipped while the timeline is open; the clock and history
        // sampling keep running.
        _timer = new System.Threading.Timer(_ => _ = InvokeAsync(async () =>
        {
            _now = DateTime.Now;
            _data.SampleHistory();
            if (++tick % 15 == 0) await RefreshAlarmsAsync();
            if (!_replayOpen) await RunTimerAsync();
            StateHasChanged();
        }), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));

        StateHasChanged();
    }

    /// <summary>
    /// Loads a scene by id, resets per-scene view state and pushes data into the new scene. Any
    /// open replay is closed first, because its recording covers the previous scene's tags.
    /// </summary>
    private async Task Select(int id)
    {
        if (_replayOpen) await ExitReplayAsync();
        try
        {
            var res = await Api.GetScene3dAsync(id);
            // An unsuccessful response leaves the previous scene on show without a message.
            if (!res.Success || res.Data is null) return;
            CurrentId = res.Data.Id;
            _sceneName = res.Data.Name;
            try
            {
                // A parse failure empties the object list, but the raw JSON is still handed to the
                // module below.
                _doc = JsonSerializer.Deserialize<Scene3dObjects>(res.Data.Json, WebOpt) ?? new();
            }
            catch { _doc = new(); }

            _info = null;
            _activeView = null;
            // Clearing the cached overrides makes the push below send the new scene's overrides in
            // full.
            _lastOverrides = "";
            if (Mod is not null)
            {
                // The scene is loaded without framing; when it has viewpoints, the first one
                // positions the camera right after.
                await Mod.InvokeVoidAsync("loadScene", res.Data.Json, new { Frame = false });
                // The scene's own label setting wins when it is non-empty; otherwise the user's
                // current choice is kept. Either way the result is stored in _labels and sent to
                // the module.
                await Mod.InvokeVoidAsync("setLabelMode", _labels = _doc.Settings.Labels is { Length: > 0 } ? _labels = _doc.Settings.Labels : _labels);
                if (_doc.Viewpoints.Count > 0) await FlyTo(_doc.Viewpoints[0]);
                // Model tags are re-read before values are pushed, so drawers and the tag lists
                // for replay include them.
                await RefreshEngineTagsAsync();
                await PushValuesAsync();
                await PushAlarmsAsync();
            }

            // The scene's "open" actions run after loading, even if the module is missing.
            await RunSceneEventAsync("open");
        }
        catch (Exception ex) { Notify("Scene could not be loaded: " + ex.Message, "error"); }
    }

    /// <summary>
    /// Remembers the viewpoint for highlighting, then sends its position and target to the module.
    /// </summary>
    private async Task FlyTo(Viewpoint3d vp)
    {
        _activeView = vp.Name;
        if (Mod is not null) await Mod.InvokeVoidAsync("flyTo", new { vp.Pos, vp.Target }, 900);
    }

    private async Task FocusObject(string id)
    {
        if (Mod is not null) await Mod.InvokeVoidAsync("focusObject", id);
    }

    /// <summary>
    /// Looks first for an exact case-insensitive name match, then for the first object whose name
    /// or any tag contains the text. Example: "pump" finds an object named "Pump" before "Feed pump
    /// 2", and matches "Feed pump 2" only when no exact name exists.
    /// </summary>
    private async Task FindObject(ChangeEventArgs e)
    {
        var q = e.Value?.ToString()?.Trim() ?? "";
        // The box is cleared before the search, so it also empties when nothing matches.
        _find = "";
        if (q.Length == 0) return;
        var o = _doc.Objects.FirstOrDefault(x => string.Equals(x.Name, q, StringComparison.OrdinalIgnoreCase))
             ?? _doc.Objects.FirstOrDefault(x => x.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                                               || TagsOf(x).Any(t => t.Contains(q, StringComparison.OrdinalIgnoreCase)));
        if (o is null) { Notify("No equipment matches “" + q + "”.", "warn"); return; }
        await Locate(o);
    }

    /// Selects an object and flies the camera to it.
    private async Task Locate(Obj3d o)
    {
        _info = o;
        if (Mod is not null)
        {
            await Mod.InvokeVoidAsync("selectById", o.Id);
            await Mod.InvokeVoidAsync("focusObject", o.Id);
        }
    }

    private async Task SetLabels(ChangeEventArgs e)
    {
        // A null value falls back to showing all labels.
        _labels = e.Value?.ToString() ?? "all";
        if (Mod is not null) await Mod.InvokeVoidAsync("setLabelMode", _labels);
    }

    private async Task ToggleXray()
    {
        _xray = !_xray;
        if (Mod is not null) await Mod.InvokeVoidAsync("setXray", _xray);
    }

    private async Task ToggleOrbit()
    {
        _orbit = !_orbit;
        if (Mod is not null) await Mod.InvokeVoidAsync("setAutoRotate", _orbit);
    }

    private async Task ResetView()
    {
        _activeView = null;
        if (Mod is not null) await Mod.InvokeVoidAsync("frameAll", true);
    }

    private async Task ToggleFullscreen()
    {
        // A failure from the browser's fullscreen call is ignored.
        try { await JS.InvokeVoidAsync("torroriaToggleFullscreen"); } catch { }
    }

    [JSInvokable]
    public async Task OnObjectClick3d(string id, double x, double y)
    {
        var o = _doc.Objects.FirstOrDefault(v => v.Id == id);
        if (o is null) { _info = null; StateHasChanged(); return; }

        if (_replayOpen)
        {
            if (HmiActionRunner.HasActions(o.Events, "click") && !_replayNoted)
            {
                _replayNoted = true; // read-only: say why nothing ran, once per replay
                Notify("Replay is view-only. Click actions are disabled until you return to live.", "info");
            }
            _info = o;
        }
        else if (HmiActionRunner.HasActions(o.Events, "click"))
        {
            // The object's click actions run instead of opening its drawer.
            await _runner!.RunAsync(o.Events["click"], new HmiActionContext
            {
                DocType = "scene", DocId = CurrentId, ElementId = o.Id, Trigger = "click",
                Source = _sceneName + " › " + o.Name,
            });
        }
        else _info = o;
        StateHasChanged();
    }

    [JSInvokable]
    public Task OnSelection3d(string[] ids) => Task.CompletedTask;

    /// A model finished loading, so the tags the engine read from it are
    /// fetched again.
    [JSInvokable]
    public async Task OnModelLoaded3d(string id, bool ok)
    {
        // A failed model load leaves the current model tags unchanged.
        if (!ok) return;
        await RefreshEngineTagsAsync();
        StateHasChanged();
    }

    /// <summary>
    /// Asks the module for the tags it read from models, keyed by object id; a failed call or a
    /// null result empties the map.
    /// </summary>
    private async Task RefreshEngineTagsAsync()
    {
        if (Mod is null) return;
        try { _engineTags = await Mod.InvokeAsync<Dictionary<string, string[]>>("getObjectTags") ?? new(); }
        catch { _engineTags = new(); }
    }

    /// <summary>
    /// Declared tags plus model tags. The result may repeat a tag, so callers that need unique tags
    /// deduplicate it.
    /// </summary>
    private IEnumerable<string> TagsOf(Obj3d o) =>
        _engineTags.TryGetValue(o.Id, out var extra) ? o.Tags().Concat(extra) : o.Tags();

    /// <summary>
    /// Closes the drawer and clears the scene's selection by selecting an empty id. The call is
    /// fire-and-forget.
    /// </summary>
    private void CloseInfo()
    {
        _info = null;
        if (Mod is not null) _ = Mod.InvokeVoidAsync("selectById", "");
    }

    private void HandleValues(IReadOnlyList<LiveDataPoint> changed)
    {
        // While the historian is open it owns the 3D objects: live tick
        // deltas must not repaint them underneath the recorded time.
        _ = InvokeAsync(async () => { _data.Apply(changed); if (!Replaying) await PushValuesAsync(); StateHasChanged(); });
    }

    /// <summary>
    /// Updates the LIVE/OFFLINE pill when the service's connection changes.
    /// </summary>
    private void HandleStatus() => InvokeAsync(() => { _connected = Live.IsConnected; StateHasChanged(); });
    /// <summary>
    /// Alarm changes re-poll the active list instead of using the event's data.
    /// </summary>
    private void HandleAlarmsChanged() => InvokeAsync(async () => { await RefreshAlarmsAsync(); StateHasChanged(); });

    /// <summary>
    /// Sends live values and qualities, then the binding overrides derived from them. Errors are
    /// swallowed, so a push before the module is ready is simply lost until the next change or
    /// tick.
    /// </summary>
    private async Task PushValuesAsync()
    {
        if (Mod is null) return;
        try
        {
            await Mod.InvokeVoidAsync("setValues", _data.Values);
            await Mod.InvokeVoidAsync("setQualities", _data.Qualities);
            await PushOverridesAsync();
        }
        catch { /* renderer not ready yet */ }
    }

    /// Objects carrying bindings have them evaluated against the current
    /// snapshot and sent as overrides. Skipped when nothing changed, so the
    /// polling loop stays cheap.
    private async Task PushOverridesAsync()
    {
        if (Mod is null) return;
        // Maps object id to property name to evaluated value.
        var overrides = new Dictionary<string, Dictionary<string, object?>>();
        // The scope reads `Cur`, so bindings follow the recorded snapshot during replay.
        var scope = new HmiScope(Cur, null);
        foreach (var o in _doc.Objects)
        {
            if (o.Bindings is not { Count: > 0 }) continue;
            var props = new Dictionary<string, object?>();
            foreach (var (prop, src) in o.Bindings)
            {
                try
                {
                    var v = Expr.Eval(src, scope);
                    // "visible" and "blink" bindings are reduced to a boolean; every other
                    // property is sent as text.
                    props[prop] = prop is "visible" or "blink" ? Expr.Truthy(v) : Expr.Text(v);
                }
                catch (ExprException) { /* a bad binding leaves the construct value */ }
            }
            // Objects whose bindings all failed are left out, so the scene keeps their built-in
            // values.
            if (props.Count > 0) overrides[o.Id] = props;
        }

        // Comparing the serialized form means a binding that gives the same text every second,
        // such as a steady tank level, sends nothing.
        var json = System.Text.Json.JsonSerializer.Serialize(overrides);
        if (json == _lastOverrides) return;
        // The cache is updated before the call, so a failed send is not retried until the
        // overrides actually change.
        _lastOverrides = json;
        try { await Mod.InvokeVoidAsync("setOverrides", overrides); } catch { }
    }

    /// <summary>
    /// Polls the active alarms into the live snapshot. While a recording is on show, the scene
    /// keeps its recorded alarms and no push is made.
    /// </summary>
    private async Task RefreshAlarmsAsync()
    {
        try
        {
            var res = await Api.GetActiveAlarmsAsync();
            if (res.Success && res.Data is not null) _data.SetAlarms(res.Data);
            if (!Replaying) await PushAlarmsAsync();
        }
        catch { }
    }

    /// Pushes the active alarms that carry a tag to the 3D scene, each with
    /// its priority number and whether it is acknowledged.
    /// 1 = critical, 2 = high, 3 = medium, 4 = low.
    private async Task PushAlarmsAsync()
    {
        if (Mod is null) return;
        // Alarms without a tag cannot be placed on an object, so only tagged ones are sent. They
        // are read from `Cur`, so replay sends the recorded alarms.
        var tagged = Cur.Alarms
            .Where(a => !string.IsNullOrEmpty(a.Tag))
            .Select(a => new { Tag = a.Tag!, Priority = PriNum(a.Priority), Acked = a.State == "Acked" })
            .ToArray();
        try { await Mod.InvokeVoidAsync("setAlarms", tagged); } catch { }
    }

    /// <summary>
    /// Any priority text other than the first three, including "Low" and unknown values, maps to 4.
    /// </summary>
    private static int PriNum(string p) => p switch
    {
        "Critical" => 1,
        "High" => 2,
        "Medium" => 3,
        _ => 4
    };

    /// The active alarms that belong to an object: those on one of its tags
    /// or carrying its equipment prefix.
    private IEnumerable<ActiveAlarm> AlarmsFor(Obj3d o)
    {
        // Example: an object with Equip "P101" matches alarm tag "P101_Trip" through the prefix
        // even if that tag is not bound to it. Tags compare case-insensitively.
        var tags = TagsOf(o).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var prefix = string.IsNullOrEmpty(o.Props.Equip) ? null : o.Props.Equip + "_";
        return Cur.Alarms
            .Where(a => tags.Contains(a.Tag!) || (prefix is not null && a.Tag is not null
                && a.Tag.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            // Acknowledged alarms sort last; within each group, higher priority first.
            .OrderBy(a => a.State == "Acked" ? 1 : 0)
            .ThenBy(a => ShellState.PriorityRank(a.Priority));
    }

    /// Every active alarm in this scene and the object it belongs to: one
    /// entry per alarm (never one per object it happens to touch),
    /// acknowledged ones last, higher priority first.
    private List<(ActiveAlarm A, Obj3d O)> SceneAlarms()
    {
        // Each alarm is listed once, against the first object in document order that claims it.
        // The combined list is sorted again because each object's alarms were sorted only within
        // that object.
        var rows = new List<(ActiveAlarm A, Obj3d O)>();
        foreach (var o in _doc.Objects)
            foreach (var a in AlarmsFor(o))
                if (!rows.Any(x => x.A.RuleId == a.RuleId)) rows.Add((a, o));
        return rows.OrderBy(x => x.A.State == "Acked" ? 1 : 0).ThenBy(x => ShellState.PriorityRank(x.A.Priority)).ToList();
    }

    /// <summary>
    /// Counts unacknowledged alarms across the scene; recomputed on every access.
    /// </summary>
    private int Unacked => SceneAlarms().Count(x => x.A.State != "Acked");

    /// How many active alarms this scene has at each priority, highest
    /// first, for the per-priority counters.
    private IEnumerable<(string P, int N)> SceneAlarmCounts()
    {
        // Alarms whose priority is none of the four listed appear in the drawer but in no counter.
        var rows = SceneAlarms();
        return new[] { "Critical", "High", "Medium", "Low" }
            .Select(p => (p, rows.Count(x => x.A.Priority == p)));
    }

    /// <summary>
    /// Acknowledges an alarm rule and re-polls so the scene and lists show the new state; a failure
    /// becomes an error toast.
    /// </summary>
    private async Task Ack(int ruleId)
    {
        if (_replayOpen) return; // a recording is never acknowledged

        try { await Api.AckAlarmAsync(ruleId, note: null); await RefreshAlarmsAsync(); }
        catch (Exception ex) { Notify("Acknowledge failed: " + ex.Message, "error"); }
    }

    /// <summary>
    /// The mini trend in the drawer. During replay its window follows the range: 1 h shows 10
    /// minutes, 8 h shows 60, and 24 h shows 180; live it is 0.
    /// </summary>
    private HmiWidget ChartWidget(List<string> tags) => new()
    {
        Type = "chart", W = 300, H = 130,
        Pens = string.Join(",", tags.Take(4)), Min = 0, Max = 0, Decimals = 1,
        BgColor = "#1C1D20",
        // While replaying, the mini trend spans a window that suits the replay range.
        TrendMinutes = Replaying ? _replayHours switch { 1 => 10, 8 => 60, _ => 180 } : 0,
    };

    /// Chart data: the live ring buffer, or the recording up to the replay
    /// cursor while replaying.
    private IReadOnlyList<(DateTime T, double V)> Series(string tag, int minutes)
    {
        // Without a recording the chart reads the live history buffer for the tag.
        if (_replay is null)
            return _data.History.GetValueOrDefault(tag)!;

        // Recorded samples are UTC; the mini trend shows local time.
        return _replay.History(tag, _cursorUtc.AddMinutes(-Math.Max(1, minutes)), _cursorUtc)
            .Select(p => (p.T.ToLocalTime(), p.V))
            .ToList();
    }

    private async Task ToggleReplay()
    {
        // The history button opens the timeline and loads, or closes it and returns to live.
        if (_replayOpen) await ExitReplayAsync();
        else await EnterReplayAsync();
    }

    /// <summary>
    /// Popups and faceplates are closed on entry because they show live data and accept commands;
    /// the read-only notice is re-armed for this replay.
    /// </summary>
    private async Task EnterReplayAsync()
    {
        _replayOpen = true;
        _replayNoted = false;
        _popup = null;
        _fp?.CloseAll();
        await LoadReplayAsync(_replayHours);
    }

    /// <summary>
    /// Loads a recording of the last `hours` hours for the scene's tags and alarms, then shows its
    /// first moment. Each call takes a new generation number, and any await overtaken by a newer
    /// load or an exit returns without touching state.
    /// </summary>
    private async Task LoadReplayAsync(int hours)
    {
        var gen = ++_replayGen;
        _replayHours = hours;
        _replayLoading = true;
        _replayError = null;
        // Playback stops so the old recording does not advance while the new one loads.
        StopPlay();
        StateHasChanged();
        try
        {
            var toUtc = DateTime.UtcNow;
            var fromUtc = toUtc.AddHours(-hours);
            // The tag list is built first. The alarm journal request starts without an await, so
            // it runs alongside the trend requests.
            var tags = await ReplayTagsAsync();
            // The journal covers 24 h more than the replay window, from 24 h before its start up
            // to now.
            var journal = LoadAlarmJournalAsync(fromUtc.AddHours(-24), toUtc);
            var series = new List<TrendSeries>();
            // Trend history starts earlier than the window by Scene3dReplay.MaxHold.
            var historyFrom = fromUtc - Scene3dReplay.MaxHold;
            // Tags go out eight per request, with four requests in parallel, so 32 tags per round.
            // Example: 160 tags make 20 requests in 5 rounds. Failed requests are skipped.
            foreach (var batch in tags.Chunk(8).Chunk(4))
            {
                var results = await Task.WhenAll(batch.Select(chunk => Api.GetTrendRangeAsync(chunk, historyFrom, toUtc, ReplayPoints)));
                foreach (var r in results)
                    if (r.Success && r.Data is not null) series.AddRange(r.Data);
                // Checked after each round, so a range change or exit stops further requests.
                if (gen != _replayGen) return;
            }
            var events = await journal;
            if (gen != _replayGen) return;

            // The recording is built from the trend series, the journal and the live active
            // alarms.
            _replay = Scene3dReplay.Build(fromUtc, toUtc, series, events, _data.Alarms);
            _replayTagCount = _replay.TagsWithData.Count();
            // Playback always starts at the beginning of the window, with the scene's live values
            // cleared on the first push.
            _cursorUtc = fromUtc;
            _replayClean = false;
            // The recording is kept even when one of these messages is shown; the status line
            // shows the error in place of the counts.
            if (tags.Count == 0) _replayError = "This scene reads no tags, so there is nothing to replay.";
            else if (_replayTagCount == 0) _replayError = $"No history in the last {hours} h for the {tags.Count} tags of this scene.";
            await PushReplayAsync();
        }
        catch (Exception ex)
        {
            // Errors from an overtaken load are dropped so they cannot overwrite the current
            // status.
            if (gen == _replayGen) _replayError = "History could not be loaded: " + ex.Message;
        }
        finally
        {
            // Only the current load clears the loading flag; a stale one leaves it to the load
            // that replaced it.
            if (gen == _replayGen)
            {
                _replayLoading = false;
                StateHasChanged();
            }
        }
    }

    /// <summary>
    /// Gathers every tag the scene reads: declared and model tags per object, plus tags referenced
    /// in binding expressions. Bindings that fail to parse add nothing. The set ignores case.
    /// </summary>
    private async Task<List<string>> ReplayTagsAsync()
    {
        await RefreshEngineTagsAsync();
        var tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var o in _doc.Objects)
        {
            foreach (var t in TagsOf(o)) tags.Add(t);
            if (o.Bindings is null) continue;
            foreach (var src in o.Bindings.Values)
            {
                try
                {
                    foreach (var t in Expr.TagRefs(src, null)) tags.Add(t);
                }
                catch (ExprException) { }
            }
        }
        if (tags.Count > ReplayMaxTags)
            Notify($"This scene reads {tags.Count} tags. Replaying the first {ReplayMaxTags}.", "warn");
        // Take keeps whichever tags the set enumerates first up to the limit.
        return tags.Take(ReplayMaxTags).ToList();
    }

    private async Task<List<AlarmEvent>> LoadAlarmJournalAsync(DateTime fromUtc, DateTime toUtc)
    {
        var all = new List<AlarmEvent>();
        try
        {
            // Reads up to 20 pages of 500 events, at most 10,000, and stops early on a short page
            // or once the reported total is reached. An exception keeps the pages already read.
            for (var page = 1; page <= 20; page++)
            {
                var res = await Api.GetAlarmHistoryAsync(new AlarmFilter
                {
                    StartDate = fromUtc, EndDate = toUtc, Page = page, PageSize = 500,
                });
                if (!res.Success || res.Data is null) break;
                all.AddRange(res.Data.Items);
                if (res.Data.Items.Count < 500 || all.Count >= res.Data.TotalCount) break;
            }
        }
        catch { }
        // Events repeated across pages are kept once, by Id.
        return all.DistinctBy(e => e.Id).ToList();
    }

    /// <summary>
    /// Leaves replay. Bumping the generation invalidates any load still in flight. If a recording
    /// was shown, the scene's values are cleared and the live values, overrides and alarms are
    /// pushed again.
    /// </summary>
    private async Task ExitReplayAsync()
    {
        _replayGen++;
        StopPlay();
        var wasReplaying = Replaying;
        _replayOpen = false;
        _replayLoading = false;
        _replay = null;
        _replayError = null;
        _replayData.Values.Clear();
        _replayData.SetAlarms(new List<ActiveAlarm>());
        if (wasReplaying && Mod is not null)
        {
            // A single null argument clears the scene's values; the override cache is reset so the
            // live overrides are sent in full.
            try { await Mod.InvokeVoidAsync("setValues", new object?[] { null }); } catch { }
            _lastOverrides = "";
            await PushValuesAsync();
            await PushAlarmsAsync();
        }
        StateHasChanged();
    }

    /// <summary>
    /// Rebuilds the replay snapshot at the cursor and sends it to the scene. Only numeric values go
    /// into the snapshot used by drawers and bindings; the module receives the full value map.
    /// </summary>
    private async Task PushReplayAsync()
    {
        var replay = _replay;
        if (replay is null) return;
        var values = replay.ValuesAt(_cursorUtc);
        _replayData.Values.Clear();
        foreach (var (tag, value) in values)
            if (value is double v) _replayData.Values[tag] = v;
        _replayData.SetAlarms(replay.AlarmsAt(_cursorUtc));
        // The snapshot is updated even without a module, so drawers still show recorded values.
        if (Mod is null) return;
        try
        {
            if (!_replayClean)
            {
                // The first push of a recording clears the live values and qualities, so no live
                // data stays visible alongside recorded values.
                await Mod.InvokeVoidAsync("setValues", new object?[] { null });
                await Mod.InvokeVoidAsync("setQualities", new object?[] { null });
                _replayClean = true;
            }
            await Mod.InvokeVoidAsync("setValues", values);
        }
        catch { }
        // Alarms and overrides now read from `Cur`, which is the replay snapshot.
        await PushAlarmsAsync();
        await PushOverridesAsync();
    }

    /// <summary>
    /// Recording length in seconds, at least 1 so the divisions below never hit zero. Example: 8 h
    /// gives 28,800.
    /// </summary>
    private double ReplaySpan => _replay is null ? 1 : Math.Max(1, (_replay.ToUtc - _replay.FromUtc).TotalSeconds);

    /// <summary>
    /// Cursor offset for the slider, clamped to the span.
    /// </summary>
    private double ReplayPos => _replay is null ? 0 : Math.Clamp((_cursorUtc - _replay.FromUtc).TotalSeconds, 0, ReplaySpan);

    /// <summary>
    /// One step is 1/120 of the span: 30 s for 1 h, 240 s for 8 h, and 720 s for 24 h.
    /// </summary>
    private double StepSeconds => ReplaySpan / 120;

    /// <summary>
    /// Example: 30 prints as "30 s" and 240 as "4 min".
    /// </summary>
    private string StepText => StepSeconds < 60 ? $"{StepSeconds:0} s" : $"{StepSeconds / 60:0} min";

    /// <summary>
    /// Moves the cursor to the slider's position. The value is parsed invariantly; unparseable
    /// input is ignored, and out-of-range seconds are clamped.
    /// </summary>
    private async Task ScrubAsync(ChangeEventArgs e)
    {
        var replay = _replay;
        if (replay is null || !double.TryParse(e.Value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)) return;
        _cursorUtc = replay.FromUtc.AddSeconds(Math.Clamp(seconds, 0, ReplaySpan));
        await PushReplayAsync();
    }

    /// <summary>
    /// Clamps the target to the recording. Example: a timeline mark before FromUtc seeks to
    /// FromUtc.
    /// </summary>
    private async Task SeekAsync(DateTime utc)
    {
        var replay = _replay;
        if (replay is null) return;
        _cursorUtc = utc < replay.FromUtc ? replay.FromUtc : utc > replay.ToUtc ? replay.ToUtc : utc;
        await PushReplayAsync();
    }

    /// <summary>
    /// Example: with a 1 h range and the cursor at 10:00:00, stepping back lands at 09:59:30, or at
    /// FromUtc if that is later.
    /// </summary>
    private Task StepBy(int dir) => SeekAsync(_cursorUtc.AddSeconds(dir * StepSeconds));

    /// <summary>
    /// Play restarts from the beginning when the cursor is within a second of the end. The 250 ms
    /// timer is created only if none exists.
    /// </summary>
    private void TogglePlay()
    {
        if (_playing) { StopPlay(); return; }
        var replay = _replay;
        if (replay is null) return;
        if (_cursorUtc >= replay.ToUtc.AddSeconds(-1)) _cursorUtc = replay.FromUtc;
        _playing = true;
        _lastStepUtc = DateTime.UtcNow;
        _playTimer ??= new System.Threading.Timer(_ => _ = InvokeAsync(StepAsync), null, 250, 250);
    }

    private void StopPlay()
    {
        _playing = false;
        _playTimer?.Dispose();
        _playTimer = null;
    }

    /// <summary>
    /// Advances the cursor by real elapsed time times the speed, then pushes the new snapshot.
    /// Example: 250 ms at ×60 moves 15 s. Elapsed time is capped at 2 s, so a late tick jumps at
    /// most 2 s × speed. Reaching the end stops playback at ToUtc.
    /// </summary>
    private async Task StepAsync()
    {
        var replay = _replay;
        // Stale ticks after a stop, and ticks arriving while a step is still pushing, return at
        // once.
        if (!_playing || replay is null || _stepBusy) return;
        _stepBusy = true;
        try
        {
            var now = DateTime.UtcNow;
            var elapsed = Math.Clamp((now - _lastStepUtc).TotalSeconds, 0, 2);
            _lastStepUtc = now;
            _cursorUtc = _cursorUtc.AddSeconds(elapsed * _speed);
            if (_cursorUtc >= replay.ToUtc)
            {
                _cursorUtc = replay.ToUtc;
                StopPlay();
            }
            await PushReplayAsync();
            StateHasChanged();
        }
        finally { _stepBusy = false; }
    }

    /// Alarm marks on the timeline for this scene's equipment: nearby marks
    /// share one slot, shown by their highest priority with a count.
    private List<(double Pct, ReplayMark Mark, int Count)> TimelineMarks()
    {
        // Keeps the recording's marks on this scene's tags or equipment prefixes, buckets them
        // into 160 slots across the span, and keeps each slot's top-priority mark with the slot's
        // count. Example: for 1 h, a slot is 22.5 s wide, and a mark 900 s in falls in slot 40 at
        // 25%.
        var marks = new List<(double Pct, ReplayMark Mark, int Count)>();
        var replay = _replay;
        if (replay is null || replay.Marks.Count == 0) return marks;
        var tags = new HashSet<string>(_doc.Objects.SelectMany(TagsOf), StringComparer.OrdinalIgnoreCase);
        var prefixes = _doc.Objects.Where(o => !string.IsNullOrEmpty(o.Props.Equip)).Select(o => o.Props.Equip + "_").ToList();
        var span = ReplaySpan;
        foreach (var slot in replay.Marks
            .Where(m => tags.Contains(m.Tag) || prefixes.Any(p => m.Tag.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
            .GroupBy(m => (int)((m.T - replay.FromUtc).TotalSeconds / span * 160)))
        {
            var top = slot.OrderBy(m => ShellState.PriorityRank(m.Priority)).First();
            marks.Add((Math.Clamp((top.T - replay.FromUtc).TotalSeconds / span * 100, 0, 100), top, slot.Count()));
        }
        return marks;
    }

    /// <summary>
    /// Example: "10:15:03 · P1 High level (+2 more). Click to jump here." for a slot holding three
    /// marks.
    /// </summary>
    private static string MarkTitle(ReplayMark m, int count) =>
        $"{m.T.ToLocalTime():HH:mm:ss} · P{AlarmBanner.PriNum(m.Priority)} {m.Name}"
        + (count > 1 ? $" (+{count - 1} more)" : "")
        + ". Click to jump here.";

    /// <summary>
    /// Runs the scene-level actions for a trigger. Nothing runs while the timeline is open or when
    /// there are no actions; a failure becomes an error toast naming the scene and trigger.
    /// </summary>
    private async Task RunSceneEventAsync(string trigger)
    {
        if (_replayOpen || !HmiActionRunner.HasActions(_doc.Events, trigger)) return;
        try
        {
            await _runner!.RunAsync(_doc.Events[trigger], new HmiActionContext
            {
                DocType = "scene", DocId = CurrentId, ElementId = null, Trigger = trigger,
                Source = _sceneName + " (" + trigger + ")",
            });
        }
        catch (Exception ex) { Notify($"{_sceneName}: {trigger} actions failed: {ex.Message}", "error"); }
    }

    /// <summary>
    /// Called every second by the housekeeping timer, but runs the scene's timer actions only once
    /// TimerMs has passed, with a floor of one second. Example: TimerMs 5000 runs them about every
    /// fifth tick. The start time is recorded before the run, so a slow run does not delay the next
    /// one.
    /// </summary>
    private async Task RunTimerAsync()
    {
        if (_timerBusy || !HmiActionRunner.HasActions(_doc.Events, "timer")) return;
        if (DateTime.UtcNow - _lastTimerRun < TimeSpan.FromMilliseconds(Math.Max(1000, _doc.TimerMs))) return;
        _lastTimerRun = DateTime.UtcNow;
        _timerBusy = true;
        try { await RunSceneEventAsync("timer"); }
        finally { _timerBusy = false; }
    }

    /// <summary>
    /// Resolves an action's target in this order: an app path opens directly; "popup:" opens a
    /// popup; an optional "scene:" prefix is stripped, then a scene name switches scenes; otherwise
    /// a screen name opens the 2D runtime. A bare name that is both a scene and a screen opens the
    /// scene.
    /// </summary>
    public async Task NavigateAsync(string target, IReadOnlyDictionary<string, string>? parameters)
    {
        target = (target ?? "").Trim();
        if (target.Length == 0) return;
        if (target.StartsWith('/')) { OpenUrl(target); return; }
        if (target.StartsWith("popup:", StringComparison.OrdinalIgnoreCase))
        {
            await PopupAsync(target.Substring(6), parameters);
            return;
        }
        if (target.StartsWith("scene:", StringComparison.OrdinalIgnoreCase)) target = target.Substring(6);

        var scene = Scenes.FirstOrDefault(s => string.Equals(s.Name, target, StringComparison.OrdinalIgnoreCase));
        if (scene is not null) { await Select(scene.Id); return; }

        if (_screenList.Any(s => string.Equals(s.Name, target, StringComparison.OrdinalIgnoreCase)))
        {
            Nav.NavigateTo("/runtime?screen=" + Uri.EscapeDataString(target));
            return;
        }
        Notify("“" + target + "” is neither a 3D scene nor a screen.", "warn");
    }

    /// <summary>
    /// Opens a screen as the page's single popup, replacing any open one. Parameter names ignore
    /// case, and the caller's values override the screen's defaults.
    /// </summary>
    public async Task PopupAsync(string target, IReadOnlyDictionary<string, string>? parameters)
    {
        var screen = await LoadScreenAsync(target);
        if (screen is null) { Notify("Screen “" + target + "” was not found.", "warn"); return; }
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in screen.Params) values[p.Name] = p.Default;
        if (parameters is not null)
            foreach (var (key, value) in parameters) values[key] = value;
        _popup = new Popup(screen, values);
        StateHasChanged();
    }

    /// <summary>
    /// Returns a cached screen or fetches it by its listed name, caching it under the name as
    /// given. Embedded screens are then loaded recursively, since ResolveScreen can only find
    /// screens already cached; the cache check keeps screens from being fetched twice.
    /// </summary>
    private async Task<HmiScreen?> LoadScreenAsync(string name)
    {
        if (_screens.TryGetValue(name, out var cached)) return cached;
        var summary = _screenList.FirstOrDefault(x => string.Equals(x.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
        if (summary is null) return null;
        var res = await Api.GetHmiScreenAsync(summary.Id);
        if (!res.Success || res.Data is null) return null;
        _screens[name] = res.Data;
        foreach (var w in res.Data.Widgets.Where(w => w.Type == "embed" && !string.IsNullOrEmpty(w.Target)))
            if (!_screens.ContainsKey(w.Target)) await LoadScreenAsync(w.Target);
        return res.Data;
    }

    private HmiScreen? ResolveScreen(string name) => _screens.TryGetValue(name, out var s) ? s : null;

    /// <summary>
    /// The target is ignored: there is only one popup, and it is closed.
    /// </summary>
    public Task ClosePopupAsync(string? target)
    {
        _popup = null;
        StateHasChanged();
        return Task.CompletedTask;
    }

    public Task BackAsync() => ClosePopupAsync(null);

    /// <summary>
    /// Opens a faceplate for the equipment. "analog" opens a value widget bound to the equipment
    /// name as a tag; any other kind opens a motor widget. Example: in a 1280×800 viewport it opens
    /// at (480, 266.7).
    /// </summary>
    public async Task FaceplateAsync(string kind, string equip)
    {
        if (_fp is null || string.IsNullOrWhiteSpace(kind) || string.IsNullOrWhiteSpace(equip)) return;
        var w = kind == "analog"
            ? new HmiWidget { Type = "value", Faceplate = kind, Tag = equip, Label = equip }
            : new HmiWidget { Type = "motor", Faceplate = kind, Equip = equip, Label = equip };
        await _fp.OpenAsync(w, new MouseEventArgs { ClientX = _vw / 2 - 160, ClientY = _vh / 3 });
    }

    /// <summary>
    /// Opens the drawer of the first object sharing any of the given tags; with no match nothing
    /// changes.
    /// </summary>
    public Task TrendAsync(IReadOnlyList<string> tags)
    {
        var o = _doc.Objects.FirstOrDefault(x => TagsOf(x).Intersect(tags, StringComparer.OrdinalIgnoreCase).Any());
        if (o is not null) _info = o;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Adds a toast with level "warn", "error" or anything else shown as "info". Errors stay 9 s
    /// and other levels 5 s. The delayed removal matches by the record, whose Id keeps it from
    /// removing a look-alike.
    /// </summary>
    public void Notify(string text, string level)
    {
        var t = new Toast(++_toastSeq, text, level is "warn" or "error" ? level : "info");
        _toasts.Add(t);
        if (_toasts.Count > 4) _toasts.RemoveAt(0);
        _ = Task.Delay(level == "error" ? 9000 : 5000).ContinueWith(_ => InvokeAsync(() =>
        {
            _toasts.Remove(t);
            StateHasChanged();
        }));
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Only app-relative paths are opened; "//" is refused because it would leave the app.
    /// </summary>
    public void OpenUrl(string path)
    {
        if (!string.IsNullOrEmpty(path) && path.StartsWith('/') && !path.StartsWith("//"))
        {
            Nav.NavigateTo(path);
            return;
        }
        Notify("Only app pages can be opened (got “" + path + "”).", "warn");
    }

    /// <summary>
    /// Writes proposed by actions are refused outright while the timeline is open or before the
    /// confirm dialog exists.
    /// </summary>
    public Task<bool> ConfirmWritesAsync(IReadOnlyList<PendingWrite> writes, string source) =>
        _confirm is not null && !_replayOpen ? _confirm.ConfirmAsync(writes, source) : Task.FromResult(false);

    /// <summary>
    /// Scene commands from actions: "flyTo" tries a viewpoint name and then an object name;
    /// "select" opens an object's drawer and highlights it; "xray" accepts "true", "1" or "on".
    /// Unknown commands and unmatched select names do nothing.
    /// </summary>
    public async Task SceneAsync(string command, string value)
    {
        if (Mod is null) return;
        var v = (value ?? "").Trim();
        switch (command)
        {
            case "flyTo":
                var vp = _doc.Viewpoints.FirstOrDefault(x => string.Equals(x.Name, v, StringComparison.OrdinalIgnoreCase));
                if (vp is not null) { await FlyTo(vp); break; }
                // No viewpoint of that name: fly to an object of that name instead.
                var target = _doc.Objects.FirstOrDefault(o => string.Equals(o.Name, v, StringComparison.OrdinalIgnoreCase));
                if (target is not null) await Mod.InvokeVoidAsync("focusObject", target.Id);
                else Notify("No viewpoint or object named “" + v + "”.", "warn");
                break;
            case "select":
                var selected = _doc.Objects.FirstOrDefault(o => string.Equals(o.Name, v, StringComparison.OrdinalIgnoreCase));
                if (selected is null) break;
                _info = selected;
                await Mod.InvokeVoidAsync("selectById", selected.Id);
                break;
            case "xray":
                _xray = v is "true" or "1" or "on";
                await Mod.InvokeVoidAsync("setXray", _xray);
                break;
        }
    }

    /// <summary>
    /// Re-evaluates and pushes the binding overrides on the renderer, then re-renders.
    /// </summary>
    public void Changed() => _ = InvokeAsync(async () => { await PushOverridesAsync(); StateHasChanged(); });

    private (double?, string) CurrentOf(string tag) => (_data.Value(tag), _data.Quality(tag));

    /// <summary>
    /// Opens the write dialog for a faceplate command, but only for control roles, outside replay,
    /// and for widgets bound to a tag.
    /// </summary>
    private async Task OpenWrite(HmiWidget w)
    {
        if (!CanControl || _replayOpen || _write is null || string.IsNullOrEmpty(w.Tag)) return;
        await _write.OpenAsync(w, _data.Value(w.Tag), _data.Quality(w.Tag));
    }

    /// <summary>
    /// After a successful write the message becomes a toast and alarms are re-polled, since the
    /// write may have cleared or raised one.
    /// </summary>
    private async Task OnWritten(string message)
    {
        Notify(message, "info");
        await RefreshAlarmsAsync();
    }

    /// <summary>
    /// Handles a click in a popup, taking the first case that applies: the widget's click actions,
    /// then a navigation button, then a write dialog for a button or setpoint when the user may
    /// control, then a faceplate.
    /// </summary>
    private async Task OnPopupWidgetClick(HmiWidgetEvent ev)
    {
        var source = ev.Source;
        var w = ev.Bound.W;
        if (HmiActionRunner.HasActions(source.Events, "click"))
        {
            await _runner!.RunAsync(source.Events["click"], new HmiActionContext
            {
                DocType = "screen", DocId = ev.Owner.Id, ElementId = source.Id, Trigger = "click",
                Params = ev.Params, Source = ev.Owner.Name + " › " + w.Label,
            });
            return;
        }
        if (w.Type == "navbutton") { await NavigateAsync(w.Target, null); return; }
        if (CanControl && w.Type is "button" or "setpoint" && !string.IsNullOrEmpty(w.Tag) && _write is not null)
        {
            await _write.OpenAsync(w, _data.Value(w.Tag), _data.Quality(w.Tag));
            return;
        }
        if (_fp is not null && _fp.HasFaceplate(w)) await _fp.OpenAsync(w, ev.Mouse);
    }

    /// <summary>
    /// Example: 12.34567 shows as "12.346", 5 as "5", and null as "--".
    /// </summary>
    private static string Fmt(double? v) => v is null ? "--" : v.Value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Invariant formatting keeps a dot as the decimal separator in CSS and attribute values
    /// whatever the user's culture.
    /// </summary>
    private static string N(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    private static string Px(double v) => N(v) + "px";

    /// <summary>
    /// Unsubscribes from live events before stopping the timers, so no handler runs on a disposed
    /// page. The module is told to dispose and is then released, with errors ignored, and the
    /// callback reference is disposed last.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Live.OnValues -= HandleValues;
        Live.OnStatus -= HandleStatus;
        Live.OnAlarmsChanged -= HandleAlarmsChanged;
        _timer?.Dispose();
        _playTimer?.Dispose();
        if (Mod is not null)
        {
            try
            {
                await Mod.InvokeVoidAsync("dispose");
                await Mod.DisposeAsync();
            }
            catch { }
        }
        _ref?.Dispose();
    }
}
