/*
 * Hosts the operator view of built screens, either inside the app shell or full screen, and
 * hand-renders all of its markup in BuildRenderTree using fixed sequence numbers. Start-up loads
 * every screen document, works out which tags each screen can show, and subscribes to
 * LiveDataService. Live values go into the shared HmiLiveData, and repaints are coalesced. A
 * one-second timer drives the clock, sparkline sampling, alarm polling, screen TIMER actions and
 * the trend panel. Navigation keeps back and forward stacks and raises each screen's open and
 * close actions, and popups are kept as a z-ordered list. Writes and faceplates go through dialog
 * components captured by reference after the first render, and the class also serves as the
 * IHmiActionHost that HmiActionRunner calls back into.
 */
using System.Globalization;
using System.IO;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ModbusDatalogger.Client.Components.Shell;
using ModbusDatalogger.Client.Services;
using ModbusDatalogger.Contracts;

namespace ModbusDatalogger.Client.Components;

/// <summary>
/// Runs built screens the way operators see them, in the app shell or full screen: screen
/// navigation with back/forward, the alarm drawer, trends, live data with rate-limited
/// repaint, and confirmed writes.
/// </summary>
public class HmiRuntimeHost : ComponentBase, IHmiActionHost, IAsyncDisposable
{
    /// <summary>
    /// Cache of historical tails, used for widget sparklines, graph series and the per-tick refresh
    /// of the visible widgets.
    /// </summary>
    [Inject] private HistoricalTrendCache HistTrends { get; set; } = null!;
    /// <summary>
    /// Live data hub: its events feed _data, and its Points snapshot seeds _data once at start-up.
    /// </summary>
    [Inject] private LiveDataService Live { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ApiClient Api { get; set; } = null!;

    /// <summary>
    /// True when hosted as the stand-alone runtime page. This adds the brand, clock, connection
    /// pill, status footer and alarm counts, and swaps the in-app full-screen link for an Exit
    /// button.
    /// </summary>
    [Parameter] public bool FullScreen { get; set; }
    /// <summary>
    /// Screen to open first, given as a numeric id or a screen name; LoadScreensAsync falls back to
    /// the home screen when it is empty or matches nothing.
    /// </summary>
    [Parameter] public string? StartScreen { get; set; }
    /// <summary>
    /// Read once in OnInitializedAsync to set CanControl and _canEdit; when it is absent, both stay
    /// false and the runtime is view only.
    /// </summary>
    [CascadingParameter] private Task<AuthenticationState>? AuthState { get; set; }

    // ---- state ----------------------------------------------------------

    private readonly HmiLiveData _data = new();
    /// <summary>Live tag values (for the command dialog's echo).</summary>
    public HmiLiveData Data => _data;
    /// <summary>Whether the signed-in user may operate equipment.</summary>
    public bool CanControl { get; private set; }
    /// <summary>
    /// True until LoadScreensAsync finishes, whether it succeeds or fails, so the stage shows a
    /// spinner instead of the "No screens yet" message.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Refreshed on every tick and shown in the full-screen clock and status footer.
    /// </summary>
    private DateTime _now = DateTime.Now;

    /// <summary>Summaries of every screen and popup, for navigation. Documents load lazily.</summary>
    private List<HmiScreenSummary> _summaries = [];
    /// <summary>
    /// Loaded screen documents keyed by id. Only screens found here can be navigated to, resolved
    /// by name or rolled up for alarms.
    /// </summary>
    private readonly Dictionary<int, HmiScreen> _docs = [];
    /// <summary>Tags each screen could show: its own widgets plus everything an embedded screen uses.</summary>
    private readonly Dictionary<int, (HashSet<string> tags, List<string> prefixes)> _screenTags = [];

    // Navigation
    private readonly List<(int Id, Dictionary<string, string> Params)> _back = [];
    /// <summary>
    /// _back and _fwd are used as stacks whose last element is the top; each entry stores a screen
    /// id together with the exact merged parameters it was shown with.
    /// </summary>
    private readonly List<(int Id, Dictionary<string, string> Params)> _fwd = [];
    /// <summary>
    /// One open popup instance, which is mutable so that dragging and focusing can update its
    /// position and stacking in place.
    /// </summary>
    private sealed class Popup
    {
        /// <summary>
        /// Screen document drawn inside the popup.
        /// </summary>
        public HmiScreen Screen = new();
        /// <summary>
        /// Merged parameters for this instance: the screen's defaults, overridden by the caller's
        /// values.
        /// </summary>
        public Dictionary<string, string> Params = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Top-left position in viewport pixels; the drag handler clamps it.
        /// </summary>
        public double X, Y;
        /// <summary>
        /// CSS z-index assigned from _popZ; the highest value is the topmost popup.
        /// </summary>
        public int Z;
        /// <summary>
        /// Identity string built from the screen id and the sorted parameters. It detects repeated
        /// summons and also serves as the popup's timer slot key.
        /// </summary>
        public string Key = "";
        /// <summary>
        /// Scale chosen when the popup opened so that it fits the viewport; it is never greater
        /// than 1.
        /// </summary>
        public double Scale = 1;
    }
    /// <summary>
    /// Open popups in opening order; stacking is decided by each popup's Z, not by position in this
    /// list.
    /// </summary>
    private readonly List<Popup> _popups = [];
    /// <summary>
    /// Monotonic z-index counter: each new or refocused popup takes the next value, so the most
    /// recently touched popup is always on top.
    /// </summary>
    private int _popZ = 60;
    /// <summary>
    /// When true the board follows FitScale; any manual zoom clears it and switches to _zoom.
    /// </summary>
    private bool _fit = true;
    /// <summary>
    /// Manual scale, only used while _fit is false; ZoomIn and ZoomOut keep it between 0.2 and 3.
    /// </summary>
    private double _zoom = 1;

    // Stage geometry, for fit-to-window.
    private double _stageW = 1200, _stageH = 700, _vw = 1280, _vh = 800;

    // Chrome
    private bool _canEdit, _eSign, _connected;
    /// <summary>
    /// Main screen on the stage, or null before any screen is shown; the breadcrumb, edit link and
    /// timers all read it.
    /// </summary>
    private HmiScreen? _current;
    /// <summary>
    /// Merged parameters of _current; ShowScreenAsync always sets it together with _current, which
    /// is why the history code can dereference it with !.
    /// </summary>
    private Dictionary<string, string>? _currentParams;
    // Popup drag, captured on pointer-down in the titlebar.
    private (Popup P, double StartX, double StartY, double OrigX, double OrigY)? _popDrag;
    /// <summary>
    /// Panel toggles for the screen navigator, the alarm drawer and the trend strip.
    /// </summary>
    private bool _showTree, _showAlarms, _showTrends;
    /// <summary>
    /// Drives the acknowledge-all confirmation dialog: set by the "Ack shown" button and cleared on
    /// confirm or cancel.
    /// </summary>
    private bool _ackAllPending;
    /// <summary>
    /// Alarm drawer filter, matched as a tag prefix or a name substring in DrawerAlarms; null shows
    /// every alarm.
    /// </summary>
    private string? _alarmFilter;
    /// <summary>
    /// A transient notice. Id keeps records with the same text and level distinct, so that Remove
    /// drops the right one.
    /// </summary>
    private sealed record Toast(int Id, string Text, string Level);
    /// <summary>
    /// Visible notices, oldest first; Notify keeps at most four.
    /// </summary>
    private readonly List<Toast> _toasts = [];
    private int _toastSeq;
    /// <summary>
    /// Context menu state: screen position, the resolved tag, the alarm filter (null when no
    /// matching alarm exists), whether a faceplate exists, and the widget and mouse event needed to
    /// open that faceplate later.
    /// </summary>
    private sealed record Menu(double X, double Y, string? Tag, string? AlarmFilter, bool Faceplate,
        HmiWidget Widget, MouseEventArgs Mouse);
    private Menu? _menu;

    // Trends
    private static readonly (string Label, int Minutes)[] TrendRanges =
        [("Live", 0), ("1h", 60), ("8h", 480), ("24h", 1440), ("7d", 10080)];
    /// <summary>
    /// Pen colours picked by a pen's position in _trendTags and wrapped around when there are more
    /// pens than colours.
    /// </summary>
    private static readonly string[] PenPalette =
        ["#7CB7FF", "#9AD1C8", "#C8B6FF", "#E6E7E9", "#A3BE8C", "#88C0D0", "#B4A7A0", "#9FB3C8"];
    /// <summary>
    /// Selected trend range in minutes, taken from TrendRanges; 0 means the live two-minute window,
    /// and anything else asks the server for history.
    /// </summary>
    private int _trendMinutes;
    private readonly HashSet<string> _trendTags = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// False whenever the chart has to be created again (panel toggled or screen changed);
    /// RefreshTrendAsync then calls create rather than update.
    /// </summary>
    private bool _trendInit;
    /// <summary>
    /// Time of the last historical trend request; resetting it to MinValue forces the next refresh
    /// to fetch immediately.
    /// </summary>
    private DateTime _lastHistFetch = DateTime.MinValue;

    // Event loop
    private Timer? _tick;
    /// <summary>
    /// Counts ticks so that every fifteenth one also re-polls active alarms.
    /// </summary>
    private int _tickN;
    /// <summary>
    /// Set while a delayed repaint is pending, so a burst of value updates produces one render.
    /// </summary>
    private bool _renderQueued;

    // Actions, dialogs and JS interop
    private HmiActionRunner _runner = null!;
    /// <summary>
    /// The next three dialog components are captured by reference in RenderDialogs and stay null
    /// until the first render; every caller checks for null.
    /// </summary>
    private HmiWriteConfirm? _confirm;
    private HmiWriteDialog? _write;
    private HmiFaceplateHost? _fp;
    private ElementReference _stage;
    /// <summary>
    /// JS module plus the disposable handles it returns for the size observer and hotkeys. All stay
    /// null if the import fails.
    /// </summary>
    private IJSObjectReference? _js;
    private IJSObjectReference? _sizeObs;
    private IJSObjectReference? _keys;
    /// <summary>
    /// Handle that lets the JS module call OnStageResize and OnHotkey; it is disposed last in
    /// DisposeAsync.
    /// </summary>
    private DotNetObjectReference<HmiRuntimeHost>? _ref;

    // ---- markup ------------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        // Sequence numbers are literal and must stay unique and constant per source position for
        // render diffing. Helpers receive a base number and use fixed offsets after it; for
        // example, IconButton at 24 uses 24 to 32, so the following Gap takes 33.
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "rth " + (FullScreen ? "is-full" : "is-inapp"));
        RenderBar(b);
        // Gap writes a single space text node between siblings so that inline elements keep their
        // spacing.
        Gap(b, 200);
        b.OpenElement(201, "div");
        b.AddAttribute(202, "class", "rth-body");
        if (_showTree) RenderTree(b);
        RenderStage(b);
        if (_showAlarms) RenderAlarmDrawer(b);
        b.CloseElement();
        if (_showTrends) RenderTrends(b);
        if (FullScreen) RenderStatus(b);
        RenderPopups(b);
        // A full-page layer that exists only while a popup is being dragged. It catches pointer
        // moves and release anywhere, so the drag continues even when the pointer leaves the
        // titlebar.
        if (_popDrag.HasValue)
        {
            b.OpenElement(570, "div");
            b.AddAttribute(571, "class", "fp-drag-layer");
            b.AddAttribute(572, "onpointermove", EventCallback.Factory.Create<PointerEventArgs>(this, PopDrag));
            b.AddAttribute(573, "onpointerup", EventCallback.Factory.Create<PointerEventArgs>(this, EndPopDrag));
            b.AddAttribute(574, "onpointercancel", EventCallback.Factory.Create<PointerEventArgs>(this, EndPopDrag));
            b.CloseElement();
        }
        // The context menu is drawn after the popups, so its scrim and menu sit above them in
        // document order.
        if (_menu is { } menu) RenderMenu(b, menu);
        RenderToasts(b);
        Gap(b, 690);
        RenderDialogs(b);
        b.CloseElement();
    }

    /// <summary>
    /// Top bar: history buttons, breadcrumb, tab bar, alarm and trend toggles, zoom controls, then
    /// the mode-specific tools on the right.
    /// </summary>
    private void RenderBar(RenderTreeBuilder b)
    {
        b.OpenElement(10, "header");
        b.AddAttribute(11, "class", "rth-bar");
        if (FullScreen)
        {
            b.OpenElement(12, "div");
            b.AddAttribute(13, "class", "rth-brand");
            b.OpenComponent<BrandMark>(14);
            b.AddComponentParameter(15, "Size", 24);
            b.AddComponentParameter(16, "ShowWordmark", false);
            b.CloseComponent();
            Gap(b, 17);
            b.AddMarkupContent(18, "<span class=\"rth-brand-name\">VELTR<span class=\"i\">ON</span> <span class=\"sub\">SCADA</span></span>");
            b.CloseElement();
        }

        b.OpenElement(20, "div");
        b.AddAttribute(21, "class", "rth-navbtns");
        b.AddAttribute(22, "role", "group");
        b.AddAttribute(23, "aria-label", "Screen history");
        // Back and Forward are disabled while their stack is empty; BackAsync and ForwardAsync
        // also return early in that case.
        IconButton(b, 24, "rth-ib", "back", 16, "Back", "Back (Alt+←)", Click(BackAsync), _back.Count == 0);
        Gap(b, 33);
        IconButton(b, 34, "rth-ib", "next", 16, "Forward", "Forward (Alt+→)", Click(ForwardAsync), _fwd.Count == 0);
        Gap(b, 43);
        // HomeScreen is evaluated here on every render, so Home stays disabled until at least one
        // screen-kind document has loaded.
        IconButton(b, 44, "rth-ib", "home", 16, "Home screen", "Home screen", Click(GoHome), HomeScreen == null);
        Gap(b, 53);
        b.OpenElement(54, "button");
        b.AddAttribute(55, "class", "rth-ib " + (_showTree ? "on" : ""));
        b.AddAttribute(56, "onclick", Click(() => _showTree = !_showTree));
        b.AddAttribute(57, "aria-pressed", _showTree ? "true" : "false");
        b.AddAttribute(58, "aria-label", "Screen navigator");
        b.AddAttribute(59, "title", "All screens");
        AddIcon(b, 60, "menu", 16);
        b.CloseElement();
        b.CloseElement();
        Gap(b, 63);

        // Breadcrumb: folder path, screen name, parameter summary.
        b.OpenElement(64, "nav");
        b.AddAttribute(65, "class", "rth-crumb");
        b.AddAttribute(66, "aria-label", "Breadcrumb");
        // Breadcrumb: one segment per folder level of the current screen, then its name. The
        // parameter summary is only added when the screen itself declares parameters and the
        // merged set is not empty.
        if (_current != null)
        {
            foreach (var seg in FolderSegments(_current.Folder))
            {
                b.OpenElement(67, "span");
                b.AddAttribute(68, "class", "seg");
                b.AddContent(69, seg);
                b.CloseElement();
                b.AddMarkupContent(70, "<span class=\"sep\" aria-hidden=\"true\">›</span>");
            }
            b.OpenElement(71, "strong");
            b.AddContent(72, _current.Name);
            b.CloseElement();
            if (_currentParams is { Count: > 0 } && _current.Params.Count > 0)
            {
                b.OpenElement(73, "span");
                b.AddAttribute(74, "class", "params");
                b.AddContent(75, ParamSummary(_currentParams));
                b.CloseElement();
            }
        }
        b.CloseElement();
        Gap(b, 77);

        // Tab bar.
        b.OpenElement(78, "nav");
        b.AddAttribute(79, "class", "rth-tabs");
        b.AddAttribute(80, "aria-label", "Screens");
        // Each tab's click closure captures its own copy of the id (sid), and the badge shows the
        // screen's worst alarm from Rollup, blinking while unacknowledged.
        foreach (var s in TabScreens())
        {
            var sid = s.Id;
            var here = _current?.Id == sid;
            var alarm = Rollup(sid);
            b.OpenElement(81, "button");
            b.AddAttribute(82, "class", "rth-tab " + (here ? "active" : ""));
            b.AddAttribute(83, "onclick", Click(() => GoTo(sid)));
            b.AddAttribute(84, "aria-current", here ? "page" : null);
            if (alarm is { } a)
                AlarmBadge(b, 85, a.Priority, a.State != "Acked", a.Priority + " alarm on this screen");
            b.OpenElement(90, "span");
            b.AddContent(91, s.Name);
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        Gap(b, 95);

        // Tools.
        b.OpenElement(96, "div");
        b.AddAttribute(97, "class", "rth-tools");
        // Full screen shows the per-priority alarm counts inside the summary button; in-app mode
        // shows a plain Alarms button with the total count. Both toggle the drawer and clear any
        // filter.
        if (FullScreen)
        {
            b.OpenElement(98, "button");
            b.AddAttribute(99, "class", "rth-almsum " + (Unacked > 0 ? "has" : ""));
            b.AddAttribute(100, "onclick", Click(() => ToggleAlarms(null)));
            b.AddAttribute(101, "title", "Alarm summary");
            AddIcon(b, 102, "bell", 15);
            // Priorities with no alarms are skipped, so only non-zero counts get a badge.
            foreach (var (pri, count) in PriorityCounts())
            {
                if (count == 0) continue;
                b.OpenElement(105, "span");
                b.AddAttribute(106, "class", "ab-count");
                b.OpenElement(107, "i");
                b.AddAttribute(108, "class", "alm-pri " + AlarmBanner.PriClass(pri));
                b.AddContent(109, AlarmBanner.PriNum(pri));
                b.CloseElement();
                b.AddContent(110, count);
                b.CloseElement();
            }
            if (_data.Alarms.Count == 0)
                b.AddMarkupContent(111, "<span class=\"none\">No alarms</span>");
            b.CloseElement();
        }
        else
        {
            b.OpenElement(112, "button");
            b.AddAttribute(113, "class", "rth-btn " + (_showAlarms ? "on" : ""));
            b.AddAttribute(114, "onclick", Click(() => ToggleAlarms(null)));
            AddIcon(b, 115, "bell", 15);
            b.OpenElement(118, "span");
            b.AddContent(119, "Alarms");
            b.AddContent(120, _data.Alarms.Count > 0 ? $" ({_data.Alarms.Count})" : "");
            b.CloseElement();
            b.CloseElement();
        }

        b.OpenElement(121, "button");
        b.AddAttribute(122, "class", "rth-btn " + (_showTrends ? "on" : ""));
        b.AddAttribute(123, "onclick", Click(ToggleTrends));
        AddIcon(b, 124, "trend", 15);
        b.AddMarkupContent(127, "<span>Trends</span>");
        b.CloseElement();
        Gap(b, 128);

        b.OpenElement(129, "div");
        b.AddAttribute(130, "class", "rth-zoom");
        b.AddAttribute(131, "role", "group");
        b.AddAttribute(132, "aria-label", "Zoom");
        IconButton(b, 133, "rth-ib", "minus", 14, "Zoom out", null, Click(ZoomOut));
        Gap(b, 142);
        b.OpenElement(143, "button");
        b.AddAttribute(144, "class", "rth-zoomval " + (_fit ? "fit" : ""));
        b.AddAttribute(145, "onclick", Click(ToggleFit));
        b.AddAttribute(146, "title", _fit ? "Fitted to the window. Click for 100 %." : "Click to fit the window");
        // Fit mode shows "Fit"; otherwise the current Scale is shown as a rounded percentage, for
        // example 0.71 becomes "71%".
        b.AddContent(147, _fit ? "Fit" : $"{(int)Math.Round(Scale * 100)}%");
        b.CloseElement();
        Gap(b, 148);
        IconButton(b, 149, "rth-ib", "plus", 14, "Zoom in", null, Click(ZoomIn));
        b.CloseElement();

        // Only users with _canEdit see the link; the closure reads _current when clicked, and the
        // button is not rendered while _current is null.
        if (_canEdit && _current != null)
            IconButton(b, 158, "rth-ib", "screen-edit", 16, "Edit this screen", "Edit in Engineering",
                Click(() => Nav.NavigateTo($"/hmi/edit?screen={_current!.Id}")));

        if (FullScreen)
        {
            b.OpenElement(167, "span");
            b.AddAttribute(168, "class", "conn-pill " + (_connected ? "live" : "offline"));
            b.AddMarkupContent(169, "<span class=\"conn-dot\"></span>");
            b.AddContent(170, _connected ? "LIVE" : "OFFLINE");
            b.CloseElement();
            Gap(b, 171);
            b.OpenElement(172, "span");
            b.AddAttribute(173, "class", "rth-clock");
            b.AddContent(174, _now.ToString("HH:mm:ss"));
            b.CloseElement();
            Gap(b, 175);
            IconButton(b, 176, "rth-ib", "fullscreen", 16, "Full screen", "Full screen", Click(ToggleFullscreen));
            Gap(b, 185);
            b.OpenElement(186, "button");
            b.AddAttribute(187, "class", "rth-btn");
            b.AddAttribute(188, "onclick", Click(() => Nav.NavigateTo("/")));
            b.AddContent(189, "Exit");
            b.CloseElement();
        }
        else
        {
            b.OpenElement(190, "button");
            b.AddAttribute(191, "class", "rth-btn");
            // The in-app button passes the current screen's name, escaped, as the screen query,
            // and the full-screen page resolves that name through StartScreen.
            b.AddAttribute(192, "onclick", Click(() => Nav.NavigateTo(_current == null
                ? "/runtime"
                : "/runtime?screen=" + Uri.EscapeDataString(_current.Name))));
            b.AddAttribute(193, "title", "Open the full-screen SCADA runtime");
            AddIcon(b, 194, "fullscreen", 15);
            b.AddMarkupContent(197, "<span>Full screen</span>");
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Navigator tree built from TreeGroups. Folder headings are indented by depth and skipped for
    /// the root group; screens are indented one level deeper than their group.
    /// </summary>
    private void RenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(210, "aside");
        b.AddAttribute(211, "class", "rth-tree");
        b.AddAttribute(212, "aria-label", "All screens");
        b.OpenElement(213, "div");
        b.AddAttribute(214, "class", "rth-panel-head");
        b.AddMarkupContent(215, "<strong>Screens</strong>");
        IconButton(b, 216, "rth-ib", "x", 14, "Close navigator", null, Click(() => _showTree = false));
        b.CloseElement();
        Gap(b, 225);
        b.OpenElement(226, "div");
        b.AddAttribute(227, "class", "rth-tree-body");
        foreach (var g in TreeGroups())
        {
            if (!string.IsNullOrEmpty(g.Folder))
            {
                b.OpenElement(228, "div");
                b.AddAttribute(229, "class", "rth-tree-folder");
                // Heading indent is 8 px at depth 1 plus 12 px per extra level, so depth 3 gives
                // 32 px.
                b.AddAttribute(230, "style", $"padding-left:{8 + 12 * (g.Depth - 1)}px;");
                AddIcon(b, 231, "folder", 13);
                b.AddContent(234, " ");
                b.AddContent(235, g.Label);
                b.CloseElement();
            }
            foreach (var item in g.Items)
            {
                var sid = item.Id;
                var alarm = Rollup(sid);
                b.OpenElement(236, "button");
                b.AddAttribute(237, "class", "rth-tree-item " + (_current?.Id == sid ? "active" : ""));
                // Screen indent is 14 + 12 × depth, so root screens (depth 0) get 14 px and
                // screens in a depth-2 folder get 38 px.
                b.AddAttribute(238, "style", $"padding-left:{14 + 12 * g.Depth}px;");
                b.AddAttribute(239, "onclick", Click(() => GoTo(sid)));
                b.OpenElement(240, "span");
                b.AddAttribute(241, "class", "nm");
                b.AddContent(242, item.Name);
                b.CloseElement();
                if (alarm is { } a)
                    AlarmBadge(b, 243, a.Priority, a.State != "Acked", null);
                if (item.IsHome)
                    AddIcon(b, 247, "home", 12);
                b.CloseElement();
            }
        }
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderStage(RenderTreeBuilder b)
    {
        b.OpenElement(260, "main");
        b.AddAttribute(261, "class", "rth-stage");
        // Any click on the stage closes an open context menu, including clicks that reach widgets.
        b.AddAttribute(262, "onclick", Click(CloseMenu));
        // The reference is handed to the JS size observer in OnAfterRenderAsync, so the stage
        // element must exist in the first render.
        b.AddElementReferenceCapture(263, r => _stage = r);
        // There are three states: still loading, loaded with no screen to show (an empty
        // catalogue, or no loaded document for any screen), or the current screen drawn at Scale.
        if (_loading)
        {
            b.AddMarkupContent(264, "<div class=\"rth-empty\"><span class=\"spinner\"></span><span>Loading screens…</span></div>");
        }
        else if (_current == null)
        {
            b.OpenElement(265, "div");
            b.AddAttribute(266, "class", "rth-empty");
            b.OpenComponent<Icon>(267);
            b.AddComponentParameter(268, "Name", "screen");
            b.AddComponentParameter(269, "Size", 34);
            b.AddComponentParameter(270, "Stroke", 1.4);
            b.CloseComponent();
            Gap(b, 271);
            b.AddMarkupContent(272, "<strong>No screens yet</strong> ");
            b.OpenElement(273, "span");
            b.AddContent(274, _canEdit ? "Build one in the HMI editor." : "Ask an engineer to publish a screen.");
            b.CloseElement();
            if (_canEdit)
            {
                b.OpenElement(275, "button");
                b.AddAttribute(276, "class", "btn btn-primary btn-sm");
                b.AddAttribute(277, "onclick", Click(() => Nav.NavigateTo("/hmi/edit")));
                b.AddContent(278, "Open the HMI editor");
                b.CloseElement();
            }
            b.CloseElement();
        }
        else
        {
            AddScaledScreen(b, 280, "rth-board", _current, _currentParams, _current.Name, Scale);
        }
        b.CloseElement();
    }

    private void RenderAlarmDrawer(RenderTreeBuilder b)
    {
        // Materialised once so the header count, the "Ack shown" check and the rows all see the
        // same filtered, ordered list.
        var list = DrawerAlarms().ToList();
        b.OpenElement(320, "aside");
        b.AddAttribute(321, "class", "rth-alarms");
        b.AddAttribute(322, "aria-label", "Active alarms");
        b.OpenElement(323, "div");
        b.AddAttribute(324, "class", "rth-panel-head");
        b.OpenElement(325, "strong");
        b.AddContent(326, $"Active alarms ({list.Count})");
        b.CloseElement();
        if (!string.IsNullOrEmpty(_alarmFilter))
        {
            b.OpenElement(327, "span");
            b.AddAttribute(328, "class", "rth-chip");
            b.AddContent(329, _alarmFilter);
            b.AddContent(330, " ");
            b.OpenElement(331, "button");
            b.AddAttribute(332, "onclick", Click(() => _alarmFilter = null));
            b.AddAttribute(333, "aria-label", "Clear filter");
            AddIcon(b, 334, "x", 11);
            b.CloseElement();
            b.CloseElement();
        }
        b.AddMarkupContent(337, "<span class=\"sp\"></span>");
        // "Ack shown" only opens the confirmation dialog; the acknowledgements themselves run in
        // AckShown after the operator confirms.
        if (CanControl && list.Any(a => a.State != "Acked"))
        {
            b.OpenElement(338, "button");
            b.AddAttribute(339, "class", "rth-btn");
            b.AddAttribute(340, "onclick", Click(() => _ackAllPending = true));
            b.AddContent(341, "Ack shown");
            b.CloseElement();
        }
        IconButton(b, 342, "rth-ib", "x", 14, "Close alarms", null, Click(() => _showAlarms = false));
        b.CloseElement();
        Gap(b, 351);

        b.OpenElement(352, "div");
        b.AddAttribute(353, "class", "rth-alarm-list");
        if (list.Count == 0)
        {
            b.OpenElement(354, "div");
            b.AddAttribute(355, "class", "rth-empty small");
            b.AddContent(356, "No active alarms" + (string.IsNullOrEmpty(_alarmFilter) ? "" : " for this filter"));
            b.CloseElement();
        }
        foreach (var alarm in list)
        {
            var acked = alarm.State == "Acked";
            b.OpenElement(358, "div");
            b.AddAttribute(359, "class", "rth-alarm " + (acked ? "acked" : ""));
            AlarmBadge(b, 360, alarm.Priority, !acked, alarm.Priority);
            Gap(b, 364);
            b.OpenElement(365, "div");
            b.AddAttribute(366, "class", "txt");
            b.OpenElement(367, "div");
            b.AddAttribute(368, "class", "nm");
            b.AddContent(369, alarm.Name);
            b.CloseElement();
            Gap(b, 370);
            b.OpenElement(371, "div");
            b.AddAttribute(372, "class", "msg");
            b.AddContent(373, alarm.Message);
            b.AddMarkupContent(374, " · ");
            b.AddContent(375, alarm.RaisedAt.ToLocalTime().ToString("HH:mm:ss"));
            b.CloseElement();
            b.CloseElement();

            // The "go to" arrow appears only when the alarm's tag maps to a navigator screen other
            // than the one on show.
            var target = ScreenFor(alarm.Tag);
            if (target != null && target.Id != _current?.Id)
            {
                var tid = target.Id;
                b.OpenElement(376, "button");
                b.AddAttribute(377, "class", "rth-ib");
                b.AddAttribute(378, "onclick", Click(() => GoTo(tid)));
                b.AddAttribute(379, "title", "Go to " + target.Name);
                b.AddAttribute(380, "aria-label", "Go to " + target.Name);
                AddIcon(b, 381, "arrow-right", 14);
                b.CloseElement();
            }

            if (acked)
            {
                b.AddMarkupContent(384, "<span class=\"ackd\">ACK</span>");
            }
            else if (CanControl)
            {
                b.OpenElement(385, "button");
                b.AddAttribute(386, "class", "rth-btn small");
                // Each loop iteration has its own alarm variable, so every Ack button acknowledges
                // its own rule id.
                b.AddAttribute(387, "onclick", Click(() => Ack(alarm.RuleId)));
                b.AddContent(388, "Ack");
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderTrends(RenderTreeBuilder b)
    {
        b.OpenElement(420, "section");
        b.AddAttribute(421, "class", "rth-trends");
        b.AddAttribute(422, "aria-label", "Trends");
        b.OpenElement(423, "div");
        b.AddAttribute(424, "class", "rth-panel-head");
        b.OpenElement(425, "strong");
        b.AddContent(426, _trendMinutes == 0 ? "Live trend" : "Historical trend");
        b.CloseElement();
        Gap(b, 427);

        b.OpenElement(428, "div");
        b.AddAttribute(429, "class", "rth-seg");
        b.AddAttribute(430, "role", "group");
        b.AddAttribute(431, "aria-label", "Time range");
        foreach (var (label, minutes) in TrendRanges)
        {
            b.OpenElement(432, "button");
            b.AddAttribute(433, "class", _trendMinutes == minutes ? "on" : "");
            b.AddAttribute(434, "onclick", Click(() => SetTrendRange(minutes)));
            b.AddContent(435, label);
            b.CloseElement();
        }
        b.CloseElement();
        Gap(b, 436);

        b.OpenElement(437, "div");
        b.AddAttribute(438, "class", "rth-pens");
        // Iterates a copy of the pen set, so a pen removed by its chip button does not disturb an
        // enumeration in progress.
        foreach (var t in _trendTags.ToList())
        {
            b.OpenElement(439, "span");
            b.AddAttribute(440, "class", "rth-chip pen");
            b.OpenElement(441, "span");
            b.AddAttribute(442, "class", "dot");
            b.AddAttribute(443, "style", "background:" + PenColor(t));
            b.CloseElement();
            b.AddContent(444, t);
            Gap(b, 445);
            b.OpenElement(446, "span");
            b.AddAttribute(447, "class", "v");
            b.AddContent(448, FormatValue(_data.Value(t)));
            b.CloseElement();
            Gap(b, 449);
            b.OpenElement(450, "button");
            b.AddAttribute(451, "onclick", Click(() => RemovePen(t)));
            b.AddAttribute(452, "aria-label", "Remove " + t);
            AddIcon(b, 453, "x", 11);
            b.CloseElement();
            b.CloseElement();
        }
        // The input is re-rendered with an empty value, so a chosen tag clears from the box after
        // onchange adds it as a pen.
        b.OpenElement(456, "input");
        b.AddAttribute(457, "class", "rth-addpen");
        b.AddAttribute(458, "list", "rth-pen-tags");
        b.AddAttribute(459, "placeholder", "+ add pen");
        b.AddAttribute(460, "aria-label", "Add a pen");
        b.AddAttribute(461, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, AddPen));
        b.AddAttribute(462, "value", "");
        b.CloseElement();
        Gap(b, 463);
        b.OpenElement(464, "datalist");
        b.AddAttribute(465, "id", "rth-pen-tags");
        // Suggestions are known live tags that are not already pens, alphabetical, capped at 400
        // options.
        foreach (var k in _data.Values.Keys.Where(k => !_trendTags.Contains(k)).OrderBy(k => k).Take(400))
        {
            b.OpenElement(466, "option");
            b.AddAttribute(467, "value", k);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        Gap(b, 468);

        IconButton(b, 469, "rth-ib", "x", 14, "Close trends", null, Click(ToggleTrends));
        b.CloseElement();
        Gap(b, 478);
        // Static canvas that ChartInterop draws into by id; ToggleTrends renders it before the
        // first chart call.
        b.AddMarkupContent(479, "<div class=\"rth-trend-canvas\"><canvas id=\"rthTrend\"></canvas></div>");
        b.CloseElement();
    }

    private void RenderStatus(RenderTreeBuilder b)
    {
        b.OpenElement(490, "footer");
        b.AddAttribute(491, "class", "rth-status");
        b.OpenElement(492, "span");
        b.AddContent(493, "Screen ");
        b.OpenElement(494, "b");
        b.AddContent(495, _current?.Name ?? "N/A");
        b.CloseElement();
        b.CloseElement();
        Gap(b, 496);
        b.OpenElement(497, "span");
        b.AddContent(498, _data.Values.Count);
        b.AddContent(499, " tags");
        b.CloseElement();
        Gap(b, 500);
        b.OpenElement(501, "span");
        b.AddContent(502, CanControl ? "Operator control enabled" : "View only");
        b.CloseElement();
        b.AddMarkupContent(503, " <span class=\"sp\"></span> ");
        b.OpenElement(504, "span");
        b.AddContent(505, _now.ToString("ddd dd MMM yyyy"));
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Each popup is drawn at its stored position and Z, with a draggable titlebar and its screen
    /// at its fitted scale.
    /// </summary>
    private void RenderPopups(RenderTreeBuilder b)
    {
        foreach (var p in _popups)
        {
            b.OpenElement(520, "div");
            b.AddAttribute(521, "class", "rth-popup");
            b.AddAttribute(522, "style", $"left:{Px(p.X)};top:{Px(p.Y)};z-index:{p.Z};");
            b.AddAttribute(523, "role", "dialog");
            b.AddAttribute(524, "aria-label", p.Screen.Name);
            // A pointer-down anywhere on the popup raises it to the top before other handlers run.
            b.AddAttribute(525, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, () => FocusPopup(p)));

            b.OpenElement(526, "div");
            b.AddAttribute(527, "class", "rth-popup-bar");
            // A pointer-down on the titlebar starts a drag from the current pointer and popup
            // positions.
            b.AddAttribute(528, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, e => StartPopDrag(p, e)));
            b.OpenElement(529, "span");
            b.AddAttribute(530, "class", "t");
            b.AddContent(531, p.Screen.Name);
            b.CloseElement();
            if (p.Params is { Count: > 0 })
            {
                b.OpenElement(532, "span");
                b.AddAttribute(533, "class", "sub");
                b.AddContent(534, ParamSummary(p.Params));
                b.CloseElement();
            }
            b.AddMarkupContent(535, "<span class=\"sp\"></span> ");
            b.OpenElement(536, "button");
            b.AddAttribute(537, "class", "rth-ib");
            b.AddAttribute(538, "onclick", Click(() => ClosePopup(p)));
            // Stopping pointer-down propagation on the close button keeps a click on it from
            // starting a titlebar drag.
            b.AddEventStopPropagationAttribute(539, "onpointerdown", true);
            b.AddAttribute(540, "aria-label", "Close " + p.Screen.Name);
            AddIcon(b, 541, "x", 14);
            b.CloseElement();
            b.CloseElement();
            Gap(b, 544);

            // Popups pass the main screen's name as the active screen, not their own.
            AddScaledScreen(b, 545, "rth-popup-body", p.Screen, p.Params, _current?.Name, p.Scale);
            b.CloseElement();
        }
    }

    private void RenderMenu(RenderTreeBuilder b, Menu menu)
    {
        b.OpenElement(580, "div");
        b.AddAttribute(581, "class", "rth-menu-scrim");
        b.AddAttribute(582, "onclick", Click(CloseMenu));
        b.AddAttribute(583, "oncontextmenu", Click(CloseMenu));
        // The scrim closes the menu on a left or right click and suppresses the browser's own
        // context menu.
        b.AddEventPreventDefaultAttribute(584, "oncontextmenu", true);
        b.CloseElement();
        Gap(b, 585);

        b.OpenElement(586, "div");
        b.AddAttribute(587, "class", "rth-menu");
        b.AddAttribute(588, "role", "menu");
        // The menu is kept inside the viewport by capping its corner at width − 250 and height −
        // 220; for example, a right-click at X = 1200 in a 1280-wide window opens the menu at
        // 1030.
        b.AddAttribute(589, "style", $"left:{Px(Math.Min(menu.X, _vw - 250))};top:{Px(Math.Min(menu.Y, _vh - 220))};");
        if (!string.IsNullOrEmpty(menu.Tag))
        {
            var quality = _data.Quality(menu.Tag);
            b.OpenElement(590, "div");
            b.AddAttribute(591, "class", "rth-menu-info");
            b.OpenElement(592, "div");
            b.AddAttribute(593, "class", "tag");
            b.AddContent(594, menu.Tag);
            b.CloseElement();
            Gap(b, 595);
            b.OpenElement(596, "div");
            b.AddAttribute(597, "class", "val");
            b.AddContent(598, FormatValue(_data.Value(menu.Tag)));
            b.AddContent(599, " ");
            b.OpenElement(600, "span");
            b.AddAttribute(601, "class", "q " + (quality == "Good" ? "" : "bad"));
            b.AddContent(602, quality);
            b.CloseElement();
            b.CloseElement();
            if (_data.Times.TryGetValue(menu.Tag, out var updated))
            {
                b.OpenElement(603, "div");
                b.AddAttribute(604, "class", "ts");
                b.AddContent(605, "updated ");
                b.AddContent(606, updated.ToLocalTime().ToString("HH:mm:ss"));
                b.CloseElement();
            }
            b.CloseElement();
            Gap(b, 607);

            b.OpenElement(608, "button");
            b.AddAttribute(609, "role", "menuitem");
            b.AddAttribute(610, "onclick", Click(() => MenuTrend(menu.Tag!)));
            AddIcon(b, 611, "trend", 14);
            b.AddContent(614, " Trend this tag");
            b.CloseElement();
        }
        if (!string.IsNullOrEmpty(menu.AlarmFilter))
        {
            b.OpenElement(615, "button");
            b.AddAttribute(616, "role", "menuitem");
            b.AddAttribute(617, "onclick", Click(() => MenuAlarms(menu.AlarmFilter)));
            AddIcon(b, 618, "bell", 14);
            b.AddContent(621, " Alarms");
            b.CloseElement();
        }
        if (menu.Faceplate)
        {
            b.OpenElement(622, "button");
            b.AddAttribute(623, "role", "menuitem");
            b.AddAttribute(624, "onclick", Click(MenuFaceplate));
            AddIcon(b, 625, "popup", 14);
            b.AddContent(628, " Open faceplate");
            b.CloseElement();
        }
        // This placeholder appears only when none of the three sections was rendered, so the menu
        // is never empty.
        if (string.IsNullOrEmpty(menu.Tag) && !menu.Faceplate && string.IsNullOrEmpty(menu.AlarmFilter))
            b.AddMarkupContent(629, "<div class=\"rth-menu-info\"><div class=\"ts\">No tag bound to this element.</div></div>");
        b.CloseElement();
    }

    private void RenderToasts(RenderTreeBuilder b)
    {
        b.OpenElement(660, "div");
        b.AddAttribute(661, "class", "rth-toasts");
        b.AddAttribute(662, "role", "status");
        b.AddAttribute(663, "aria-live", "polite");
        foreach (var toast in _toasts)
        {
            b.OpenElement(664, "div");
            b.AddAttribute(665, "class", "rth-toast " + toast.Level);
            b.OpenComponent<Icon>(666);
            b.AddComponentParameter(667, "Name", toast.Level == "error" ? "alert" : toast.Level == "warn" ? "warn" : "info");
            b.AddComponentParameter(668, "Size", 15);
            b.CloseComponent();
            b.OpenElement(669, "span");
            b.AddContent(670, toast.Text);
            b.CloseElement();
            Gap(b, 671);
            b.OpenElement(672, "button");
            // Manual dismiss removes the record directly; the timed removal in Notify then finds
            // nothing to remove.
            b.AddAttribute(673, "onclick", Click(() => _toasts.Remove(toast)));
            b.AddAttribute(674, "aria-label", "Dismiss");
            AddIcon(b, 675, "x", 12);
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
    }

    private void RenderDialogs(RenderTreeBuilder b)
    {
        // Faceplates read the live dictionaries and alarm list directly from _data, and call back
        // through OnCommand to OpenWrite.
        b.OpenComponent<HmiFaceplateHost>(700);
        b.AddComponentParameter(701, "Values", _data.Values);
        b.AddComponentParameter(702, "Qualities", _data.Qualities);
        b.AddComponentParameter(703, "HistoryFor", new Func<string, List<double>>(_data.HistoryValues));
        b.AddComponentParameter(704, "Alarms", _data.Alarms);
        b.AddComponentParameter(705, "CanControl", CanControl);
        b.AddComponentParameter(706, "OnCommand", EventCallback.Factory.Create<HmiWidget>(this, OpenWrite));
        // Reference captures fill _fp, _write and _confirm after the first render; until then the
        // click, menu and write paths skip them.
        b.AddComponentReferenceCapture(707, r => _fp = (HmiFaceplateHost)r);
        b.CloseComponent();
        Gap(b, 708);

        b.OpenComponent<HmiWriteDialog>(709);
        b.AddComponentParameter(710, "ESignRequired", _eSign);
        b.AddComponentParameter(711, "OnWritten", EventCallback.Factory.Create<string>(this, OnWritten));
        b.AddComponentReferenceCapture(712, r => _write = (HmiWriteDialog)r);
        b.CloseComponent();
        Gap(b, 713);

        b.OpenComponent<HmiWriteConfirm>(714);
        b.AddComponentParameter(715, "ESignRequired", _eSign);
        // Gives the confirm dialog each tag's current value and quality from the live data at the
        // moment it asks.
        b.AddComponentParameter(716, "Current", new Func<string, (double?, string)>(CurrentOf));
        b.AddComponentParameter(717, "OnWritten", EventCallback.Factory.Create<string>(this, OnWritten));
        b.AddComponentReferenceCapture(718, r => _confirm = (HmiWriteConfirm)r);
        b.CloseComponent();
        Gap(b, 719);

        b.OpenComponent<ESignDialog>(720);
        b.AddComponentParameter(721, "Show", _ackAllPending);
        b.AddComponentParameter(722, "Title", "Acknowledge alarms");
        b.AddComponentParameter(723, "RequireSignature", false);
        // The confirm label recomputes the unacknowledged count of the filtered drawer list on
        // each render, so it matches what AckShown will acknowledge.
        b.AddComponentParameter(724, "ConfirmText", $"Acknowledge {DrawerAlarms().Count(a => a.State != "Acked")}");
        b.AddComponentParameter(725, "OnConfirm", EventCallback.Factory.Create<(string, string)>(this, _ => AckShown()));
        b.AddComponentParameter(726, "OnCancel", EventCallback.Factory.Create(this, () => _ackAllPending = false));
        b.AddComponentParameter(727, "ChildContent", (RenderFragment)(c => c.AddMarkupContent(0,
            "<p style=\"margin:0;font-size:0.88rem;\">Acknowledge every unacknowledged alarm shown in the list? Review each one first: acknowledging confirms you have seen it.</p>")));
        b.CloseComponent();
    }

    /// <summary>A screen drawn at a scale: an outer box of the scaled size around the canvas.</summary>
    private void AddScaledScreen(RenderTreeBuilder b, int seq, string cssClass, HmiScreen screen,
                                 IReadOnlyDictionary<string, string>? p, string? activeScreen, double scale)
    {
        // A CSS transform does not change layout size, so the outer box is sized at the scaled
        // width and height to make scrolling and centring follow the zoom. For example, a
        // 1920×1080 screen at 0.5 gets a 960×540 outer box.
        b.OpenElement(seq, "div");
        b.AddAttribute(seq + 1, "class", cssClass);
        b.AddAttribute(seq + 2, "style", $"width:{Px(screen.Width * scale)};height:{Px(screen.Height * scale)};");
        b.OpenElement(seq + 3, "div");
        // The inner box keeps the design size and is scaled from its top-left corner to fill the
        // outer box exactly.
        b.AddAttribute(seq + 4, "style",
            $"width:{Px(screen.Width)};height:{Px(screen.Height)};transform:scale({N(scale)});transform-origin:0 0;");
        b.OpenComponent<HmiCanvas>(seq + 5);
        b.AddComponentParameter(seq + 6, "Screen", screen);
        b.AddComponentParameter(seq + 7, "Data", _data);
        b.AddComponentParameter(seq + 8, "Params", p);
        b.AddComponentParameter(seq + 9, "Resolve", new Func<string, HmiScreen?>(Resolve));
        b.AddComponentParameter(seq + 10, "Runtime", true);
        b.AddComponentParameter(seq + 11, "CanControl", CanControl);
        b.AddComponentParameter(seq + 12, "ActiveScreen", activeScreen);
        b.AddComponentParameter(seq + 13, "OnWidgetClick", EventCallback.Factory.Create<HmiWidgetEvent>(this, OnWidgetClick));
        b.AddComponentParameter(seq + 14, "OnWidgetContext", EventCallback.Factory.Create<HmiWidgetEvent>(this, OnWidgetContext));
        b.AddComponentParameter(seq + 15, "SparkHistory", new Func<HmiWidget, List<double>?>(SparkHistory));
        b.AddComponentParameter(seq + 16, "Series", new Func<string, int, IReadOnlyList<(DateTime T, double V)>?>(SeriesFor));
        b.CloseComponent();
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Uses seq to seq + 8, because the icon takes three numbers starting at seq + 6; callers leave
    /// that gap before their next number.
    /// </summary>
    private void IconButton(RenderTreeBuilder b, int seq, string cssClass, string icon, int size,
                            string label, string? title, EventCallback<MouseEventArgs> onClick, bool disabled = false)
    {
        b.OpenElement(seq, "button");
        b.AddAttribute(seq + 1, "class", cssClass);
        b.AddAttribute(seq + 2, "disabled", disabled);
        b.AddAttribute(seq + 3, "onclick", onClick);
        b.AddAttribute(seq + 4, "aria-label", label);
        b.AddAttribute(seq + 5, "title", title);
        AddIcon(b, seq + 6, icon, size);
        b.CloseElement();
    }

    /// <summary>
    /// Uses seq to seq + 2.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder b, int seq, string name, int size)
    {
        b.OpenComponent<Icon>(seq);
        b.AddComponentParameter(seq + 1, "Name", name);
        b.AddComponentParameter(seq + 2, "Size", size);
        b.CloseComponent();
    }

    /// <summary>
    /// Uses seq to seq + 3. The "blink" class marks unacknowledged alarms, and a null title leaves
    /// the attribute out.
    /// </summary>
    private static void AlarmBadge(RenderTreeBuilder b, int seq, string priority, bool blink, string? title)
    {
        b.OpenElement(seq, "i");
        b.AddAttribute(seq + 1, "class", "alm-pri " + AlarmBanner.PriClass(priority) + " " + (blink ? "blink" : ""));
        b.AddAttribute(seq + 2, "title", title);
        b.AddContent(seq + 3, AlarmBanner.PriNum(priority));
        b.CloseElement();
    }

    /// <summary>
    /// Inserts a space text node at the given sequence number.
    /// </summary>
    private static void Gap(RenderTreeBuilder b, int seq) => b.AddMarkupContent(seq, " ");

    /// <summary>
    /// Wraps a handler as a mouse click callback bound to this component, so the component
    /// re-renders after the handler completes.
    /// </summary>
    private EventCallback<MouseEventArgs> Click(Func<Task> handler) =>
        EventCallback.Factory.Create<MouseEventArgs>(this, handler);

    private EventCallback<MouseEventArgs> Click(Action handler) =>
        EventCallback.Factory.Create<MouseEventArgs>(this, handler);

    // ---- init ------------------------------------------------------------

    protected override async Task OnInitializedAsync()
    {
        // The action runner is built first, because screen open actions can run during
        // LoadScreensAsync below.
        _runner = new HmiActionRunner(Api, this);
        if (AuthState != null)
        {
            var user = (await AuthState).User;
            // Admin and Operator both get edit access and operator control; any other role is view
            // only.
            _canEdit = CanControl = user.IsInRole("Admin") || user.IsInRole("Operator");
        }
        try
        {
            // Any failure while reading security settings leaves electronic signatures off for the
            // write dialogs.
            var ss = await Api.GetSecuritySettingsAsync();
            _eSign = ss.Data?.RequireESignature ?? false;
        }
        catch { }

        // Handlers are attached before the stream starts and before the Points snapshot is
        // applied, so updates that arrive during start-up still reach _data.
        Live.OnValues += HandleValues;
        Live.OnStatus += HandleStatus;
        Live.OnAlarmsChanged += HandleAlarmsChanged;
        Live.EnsureStarted();
        _data.Apply(Live.Points.ToList());
        _connected = Live.IsConnected;
        // Alarms are loaded before the screens, so the first render already has tab badges and
        // counts.
        await RefreshAlarmsAsync();

        // Screens load after the live data is wired, so open actions on the start screen see
        // current values.
        await LoadScreensAsync();

        // The timer fires on a pool thread, so each tick is marshalled through InvokeAsync; its
        // first tick comes one second after the screens have loaded.
        _tick = new Timer(_ => _ = InvokeAsync(OnTickAsync), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Interop setup runs once, after the first render, because the stage element reference
        // only exists from then on.
        if (!firstRender) return;
        try
        {
            _ref = DotNetObjectReference.Create(this);
            _js = await JS.InvokeAsync<IJSObjectReference>("import", "./js/hmi-runtime.js?v=1.7.0");
            _sizeObs = await _js.InvokeAsync<IJSObjectReference>("observeSize", _stage, _ref);
            // If any step throws, the remaining handles stay null; ToggleFullscreen and
            // DisposeAsync check for null before using them.
            _keys = await _js.InvokeAsync<IJSObjectReference>("hotkeys", _ref);
        }
        catch { }
    }

    /// <summary>
    /// Called by the JS size observer with the stage size and the viewport size. These feed
    /// FitScale, popup placement and the clamping of the menu and drag.
    /// </summary>
    [JSInvokable]
    public void OnStageResize(double w, double h, double vw, double vh)
    {
        _stageW = w;
        _stageH = h;
        _vw = vw;
        _vh = vh;
        StateHasChanged();
    }

    /// <summary>
    /// Called by the JS hotkey handler with "back", "forward" or "escape"; other keys only cause a
    /// re-render.
    /// </summary>
    [JSInvokable]
    public async Task OnHotkey(string key)
    {
        switch (key)
        {
            case "back": await BackAsync(); break;
            case "forward": await ForwardAsync(); break;
            // Escape closes one thing per press, in order: the context menu, then the topmost
            // popup, then the alarm drawer.
            case "escape":
                if (_menu != null) _menu = null;
                else if (_popups.Count > 0) await ClosePopupAsync(null);
                else if (_showAlarms) _showAlarms = false;
                break;
        }
        StateHasChanged();
    }

    // ---- screens -----------------------------------------------------------

    private async Task LoadScreensAsync()
    {
        try
        {
            var list = await Api.GetHmiScreensAsync();
            _summaries = list.Data ?? [];
            // Only the first 120 summaries have their documents fetched, in parallel; failed or
            // unsuccessful fetches are skipped silently and stay out of _docs.
            await Task.WhenAll(_summaries.Take(120).Select(async s =>
            {
                try
                {
                    var d = await Api.GetHmiScreenAsync(s.Id);
                    if (d.Success && d.Data != null) _docs[s.Id] = d.Data;
                }
                catch { }
            }));
            // Tag sets are built only after every fetch has finished, because CollectTags resolves
            // embedded screens by name through _docs.
            foreach (var id in _docs.Keys) _screenTags[id] = CollectTags(_docs[id]);

            // A numeric StartScreen is tried as an id first and then as a name; for example, "12"
            // opens document 12 if it loaded, and otherwise a screen named "12".
            var start = !string.IsNullOrWhiteSpace(StartScreen)
                ? (int.TryParse(StartScreen, out var sid) && _docs.TryGetValue(sid, out var doc)
                    ? doc : Resolve(StartScreen))
                : null;
            // The start screen is shown without pushing history, so Back starts out disabled.
            start ??= HomeScreen;
            if (start != null) await ShowScreenAsync(start, null, false);
        }
        catch (Exception ex)
        {
            // A failure in the list call or in the start screen's open actions becomes an error
            // toast, and the finally block still clears the spinner.
            Notify($"Screens could not be loaded: {ex.Message}", "error");
        }
        finally { _loading = false; }
    }

    /// <summary>
    /// The first summary flagged as home whose document loaded; failing that, the first loaded
    /// screen of kind "screen". Popups are never chosen.
    /// </summary>
    private HmiScreen? HomeScreen =>
        _summaries.Where(s => s.Kind == "screen" && s.IsHome)
                  .Select(s => _docs.GetValueOrDefault(s.Id)).FirstOrDefault(d => d != null)
        ?? _summaries.Where(s => s.Kind == "screen")
                     .Select(s => _docs.GetValueOrDefault(s.Id)).FirstOrDefault(d => d != null);

    /// <summary>Name lookup (case-insensitive), for navigation targets and the edit-in-context link.</summary>
    private HmiScreen? Resolve(string name)
    {
        // Blank names resolve to nothing; otherwise the trimmed name is matched case-insensitively
        // against loaded documents, and the first match wins.
        if (string.IsNullOrWhiteSpace(name)) return null;
        var key = name.Trim();
        foreach (var d in _docs.Values)
            if (string.Equals(d.Name, key, StringComparison.OrdinalIgnoreCase)) return d;
        return null;
    }

    /// <summary>
    /// Tags a screen might display, for the alarm rollup: its own widgets plus everything an
    /// embedded screen brings in. Tags or <c>Equip_</c> prefixes.
    /// Runtime alarm rollup: a screen flags an alarm when the tag is one it could show.
    /// </summary>
    private (HashSet<string> tags, List<string> prefixes) CollectTags(HmiScreen doc)
    {
        var tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var prefixes = new List<string>();
        // Adds the screen's own widgets without parameters, then each embedded screen's widgets
        // with that embed's parameters.
        Add(doc.Widgets, null);
        foreach (var e in doc.Widgets.Where(w => w.Type == "embed"))
        {
            // Embeds that do not resolve, or that point back at the same screen, are skipped, and
            // only the direct embeds are added; embeds inside them are not followed.
            var child = Resolve(e.Target);
            if (child == null || child.Id == doc.Id) continue;
            // An embed's parameters are the child's declared defaults, overridden by the values
            // set on the embed widget.
            var p = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var cp in child.Params) p[cp.Name] = cp.Default;
            if (e.Params != null)
                foreach (var (k, v) in e.Params) p[k] = v;
            Add(child.Widgets, p);
        }
        return (tags, prefixes);

        void Add(IEnumerable<HmiWidget> widgets, IReadOnlyDictionary<string, string>? p)
        {
            foreach (var w in widgets)
            {
                foreach (var t in HmiBinder.TagsOf(w, p)) tags.Add(t);
                // Equipment names get the embed's parameters substituted, and a non-blank result
                // becomes a prefix. For example, "P101" adds "P101_", so an alarm on "P101_Run"
                // counts for this screen.
                var eq = p == null ? w.Equip : Expr.Substitute(w.Equip, n => p.TryGetValue(n, out var v) ? v : null);
                if (!string.IsNullOrWhiteSpace(eq)) prefixes.Add(eq + "_");
            }
        }
    }

    // ---- navigation --------------------------------------------------------

    /// <summary>Go to a screen by name (a popup when its kind says so); honours the history.</summary>
    public async Task NavigateAsync(string target, IReadOnlyDictionary<string, string?>? parameters)
    {
        // Special targets come first (#alarms, #trends, #back, matched case-insensitively), then
        // "popup:" names, then app paths starting with '/', and finally screen names.
        target = (target ?? "").Trim();
        if (target.Length == 0) return;
        switch (target.ToLowerInvariant())
        {
            case "#alarms": ToggleAlarms(null); return;
            case "#trends": await ToggleTrends(); return;
            case "#back": await BackAsync(); return;
        }
        // The six characters of "popup:" are removed and the rest is looked up as the popup's
        // name.
        if (target.StartsWith("popup:", StringComparison.OrdinalIgnoreCase))
        {
            await PopupAsync(target[6..], parameters);
            return;
        }
        if (target.StartsWith('/'))
        {
            OpenUrl(target);
            return;
        }
        var doc = Resolve(target);
        if (doc == null)
        {
            Notify($"Screen “{target}” was not found.", "warn");
            return;
        }
        // A name that resolves to a popup-kind document opens as a popup, even without the
        // "popup:" prefix.
        if (doc.Kind == "popup")
        {
            await PopupAsync(doc.Name, parameters);
            return;
        }
        await ShowScreenAsync(doc, parameters, pushHistory: true);
    }

    /// <summary>
    /// Tabs, the navigator and alarm rows call this with a summary id; ids without a loaded
    /// document do nothing.
    /// </summary>
    private async Task GoTo(int id)
    {
        CloseMenu();
        if (_docs.TryGetValue(id, out var d)) await ShowScreenAsync(d, null, true);
    }

    private async Task GoHome()
    {
        var home = HomeScreen;
        if (home != null) await ShowScreenAsync(home, null, true);
    }

    /// <summary>Show a screen, recording history, raising ON CLOSE for the one we leave.</summary>
    private async Task ShowScreenAsync(HmiScreen doc, IReadOnlyDictionary<string, string?>? parameters,
                                       bool pushHistory)
    {
        // Reshowing the same screen with equal merged parameters returns here, without touching
        // history or running close and open actions.
        var merged = MergeParams(doc, parameters);
        if (_current != null && _current.Id == doc.Id && SameParams(_currentParams, merged)) return;

        if (_current != null)
        {
            if (pushHistory)
            {
                // The screen being left is pushed with its parameters. The stack keeps its newest
                // 50 entries, and any new navigation clears the forward stack.
                _back.Add((_current.Id, _currentParams!));
                if (_back.Count > 50) _back.RemoveAt(0);
                _fwd.Clear();
            }
            // The old screen's close actions run before _current changes, so they still see their
            // own parameters.
            await RunEventAsync(_current, _currentParams, "close", null);
        }

        _current = doc;
        _currentParams = merged;
        // Clearing the timer slot makes the new screen's TIMER actions due on the next tick.
        _timerLast.Remove(TimerKey(doc.Id, null));
        // Trend pens default to what this screen shows, until the operator picks others.
        if (_trendTags.Count == 0)
            foreach (var t in doc.Widgets.SelectMany(w => HmiBinder.TagsOf(w, null)).Distinct(StringComparer.OrdinalIgnoreCase).Take(4))
                _trendTags.Add(t);
        // The chart is created again on the next trend refresh, after the open actions have run.
        _trendInit = false;
        await RunEventAsync(doc, merged, "open", null);
        StateHasChanged();
    }

    /// <summary>
    /// Moves the current screen onto the forward stack and shows the popped entry with its saved
    /// parameters, without pushing history.
    /// </summary>
    public async Task BackAsync()
    {
        if (_back.Count == 0 || _current == null) return;
        var (id, p) = _back[^1];
        _back.RemoveAt(_back.Count - 1);
        _fwd.Add((_current.Id, _currentParams!));
        if (_docs.TryGetValue(id, out var doc))
            await ShowScreenAsync(doc, p, pushHistory: false);
    }

    /// <summary>
    /// Mirror of BackAsync: the forward top becomes current, and the screen being left goes back
    /// onto the back stack.
    /// </summary>
    private async Task ForwardAsync()
    {
        if (_fwd.Count == 0 || _current == null) return;
        var (id, p) = _fwd[^1];
        _fwd.RemoveAt(_fwd.Count - 1);
        _back.Add((_current.Id, _currentParams!));
        if (_docs.TryGetValue(id, out var doc))
            await ShowScreenAsync(doc, p, pushHistory: false);
    }

    /// <summary>
    /// Starts from the screen's declared defaults (unnamed parameters skipped) and lets the
    /// caller's values overwrite them. For example, default Pump=P1 with given Pump=P2 gives
    /// Pump=P2.
    /// </summary>
    private static Dictionary<string, string> MergeParams(HmiScreen doc,
        IReadOnlyDictionary<string, string?>? given)
    {
        var p = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var param in doc.Params)
            if (!string.IsNullOrWhiteSpace(param.Name)) p[param.Name] = param.Default;
        if (given != null)
            foreach (var (k, v) in given) p[k] = v!;
        return p;
    }

    /// <summary>
    /// Two nulls, or a null and an empty set, count as equal. Otherwise the counts must match and
    /// every key of a must have an identical value in b.
    /// </summary>
    private static bool SameParams(IReadOnlyDictionary<string, string>? a, IReadOnlyDictionary<string, string>? b) =>
        (a?.Count ?? 0) == (b?.Count ?? 0)
        && (a == null || a.All(kv => b != null && b.TryGetValue(kv.Key, out var v) && v == kv.Value));

    // ---- navigation surfaces -----------------------------------------------

    /// <summary>Screens for the left navigator (popups are summoned by name and stay out of it).</summary>
    private IEnumerable<HmiScreenSummary> NavScreens() =>
        _summaries.Where(s => s.Kind == "screen" && s.ShowInNav);

    /// <summary>
    /// Tab bar: un-foldered screens get a tab; when none do, it shows everything flat.
    /// </summary>
    private IEnumerable<HmiScreenSummary> TabScreens()
    {
        var nav = NavScreens().ToList();
        var root = nav.Where(s => string.IsNullOrWhiteSpace(s.Folder)).ToList();
        // Screens outside any folder get tabs. If every screen is in a folder, the first 12
        // navigator screens are shown instead.
        return root.Count > 0 ? root : nav.Take(12);
    }

    /// <summary>
    /// The left navigator's tree, in display order. Folders are themselves groups, placed
    /// without regard to which screens they hold; a group is emitted before its own screens.
    /// A folder with sub-folders but no screens still appears as a heading.
    /// </summary>
    private IEnumerable<TreeGroup> TreeGroups()
    {
        // Groups are keyed by folder with leading and trailing slashes and spaces removed, and
        // ordered case-insensitively; the root group's empty key sorts first.
        var groups = NavScreens()
            .GroupBy(s => (s.Folder ?? "").Trim('/', ' '), StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key.Length == 0 ? "" : g.Key, StringComparer.OrdinalIgnoreCase);
        var shown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in groups)
        {
            var segs = FolderSegments(g.Key).ToList();
            // Empty ancestors first, once each.
            for (var i = 1; i < segs.Count; i++)
            {
                // Missing ancestors are emitted as empty headings. For folder "Plant/Area1/Pumps",
                // this yields "Plant" at depth 1 and "Plant/Area1" at depth 2, then the group
                // itself at depth 3 labelled "Pumps".
                var full = string.Join('/', segs.Take(i));
                if (!shown.Add(full)) continue;
                yield return new TreeGroup(full, segs[i - 1], i, []);
            }
            // The group's own key is recorded, so a later deeper folder does not emit it again as
            // an empty ancestor.
            shown.Add(g.Key);
            yield return new TreeGroup(g.Key, segs.LastOrDefault() ?? "", segs.Count,
                g.OrderBy(s => s.Name).ToList());
        }
    }

    /// <summary>
    /// Blank folders yield no segments, and empty or padded parts are dropped, so "Plant//Area1 /"
    /// gives Plant and Area1.
    /// </summary>
    private static IEnumerable<string> FolderSegments(string folder) =>
        (folder ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private sealed record TreeGroup(string Folder, string Label, int Depth, List<HmiScreenSummary> Items);

    /// <summary>The highest-priority alarm on a screen; an unacknowledged one wins a tie.</summary>
    private TagAlarm? Rollup(int screenId)
    {
        // Screens without a tag set (documents not loaded) or an empty alarm list give no badge.
        if (!_screenTags.TryGetValue(screenId, out var set) || _data.Alarms.Count == 0) return null;
        TagAlarm? best = null;
        foreach (var a in _data.Alarms)
        {
            // An alarm counts when its tag is one the screen shows, or when it starts with one of
            // the screen's equipment prefixes, ignoring case.
            if (!(set.tags.Contains(a.Tag) || set.prefixes.Any(p => a.Tag.StartsWith(p, StringComparison.OrdinalIgnoreCase)))) continue;
            var level = new TagAlarm(a.Priority, a.State == "Acked" ? "Acked" : "Unacked");
            // A lower PriorityRank wins outright; with equal priority, an unacknowledged alarm
            // replaces an acknowledged one, so the badge blinks whenever any top-priority alarm is
            // still open.
            if (best == null || ShellState.PriorityRank(a.Priority) < ShellState.PriorityRank(best.Value.Priority)
                || (a.Priority == best.Value.Priority && best.Value.State == "Acked" && level.State != "Acked"))
                best = level;
        }
        return best;
    }

    /// <summary>
    /// Non-blank parameter values joined with " · ", for example "P101 · Area 2"; keys are not
    /// shown.
    /// </summary>
    private static string ParamSummary(IReadOnlyDictionary<string, string> p) =>
        string.Join(" · ", p.Values.Where(v => !string.IsNullOrWhiteSpace(v)));

    /// <summary>The screen a tag lives on (the navigator's first, in order), for "go to screen" on an alarm.</summary>
    private HmiScreen? ScreenFor(string tag)
    {
        if (string.IsNullOrEmpty(tag)) return null;
        // Walks navigator screens in summary order and returns the first loaded screen whose tags
        // or prefixes match.
        foreach (var s in NavScreens())
            if (_screenTags.TryGetValue(s.Id, out var set))
            {
                var hit = set.tags.Contains(tag)
                          || set.prefixes.Any(p => tag.StartsWith(p, StringComparison.OrdinalIgnoreCase));
                if (hit) return _docs.GetValueOrDefault(s.Id);
            }
        return null;
    }

    // ---- popups ------------------------------------------------------------

    /// <summary>Open a popup over the current screen (summonable from script or menus).</summary>
    public async Task PopupAsync(string target, IReadOnlyDictionary<string, string?>? parameters)
    {
        var doc = Resolve(target);
        if (doc == null)
        {
            Notify($"Popup “{target}” was not found.", "warn");
            return;
        }
        var merged = MergeParams(doc, parameters);
        // Summoning the same popup with the same parameters just brings it forward.
        var key = $"{doc.Id}|" + string.Join("&", merged.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key}={kv.Value}"));
        // The key is the id plus the sorted key=value pairs, for example "7|Pump=P1", so summoning
        // an open popup again only refocuses it.
        var existing = _popups.FirstOrDefault(p => p.Key == key);
        if (existing != null) { FocusPopup(existing); return; }

        // Centre the popup at a size that fits with the alarm strip and a margin.
        double scale = Math.Min(1.0, Math.Min(_vw * 0.92 / Math.Max(1, doc.Width),
                                              (_vh * 0.82 - 40) / Math.Max(1, doc.Height)));
        // The scale fits 92 % of the viewport width and 82 % of its height less 40 px, and never
        // exceeds 1. For example, a 1600×900 popup in 1280×800 gives min(0.736, 0.684) = 0.684,
        // and the titlebar adds 34 px to the height.
        var pw = doc.Width * scale;
        var ph = doc.Height * scale + 34;
        var n = _popups.Count;
        var popup = new Popup
        {
            Key = key, Screen = doc, Params = merged, Scale = scale,
            Z = ++_popZ,
            X = Math.Clamp((_vw - pw) / 2 + n * 26, 8, Math.Max(8, _vw - pw - 8)),
            Y = Math.Clamp((_vh - ph) / 2.4 + n * 26, 8, Math.Max(8, _vh - ph - 8)),
        };
        // Each popup already open shifts the new one 26 px right and down, and the clamp keeps it
        // at least 8 px inside the viewport.
        _popups.Add(popup);
        // Keep a handful of popups open; the oldest goes first.
        if (_popups.Count > 6)
            await ClosePopupCore(_popups.OrderBy(p => p.Z).First());
        // Above six open popups, the one with the lowest Z (touched least recently) is closed
        // first; after that, the new popup's open actions run.
        await RunEventAsync(doc, merged, "open", popup.Key);
        StateHasChanged();
    }

    /// <summary>Close a popup; with no name, the topmost.</summary>
    public async Task ClosePopupAsync(string? target)
    {
        // No name closes the topmost popup; a name closes every open instance with that screen
        // name, whatever its parameters.
        if (_popups.Count == 0) return;
        if (string.IsNullOrWhiteSpace(target))
        {
            await ClosePopupCore(_popups.OrderByDescending(p => p.Z).First());
            return;
        }
        // The matches are copied to a list first, because ClosePopupCore removes items from
        // _popups.
        foreach (var p in _popups.Where(p => string.Equals(p.Screen.Name, target.Trim(),
                                                           StringComparison.OrdinalIgnoreCase)).ToList())
            await ClosePopupCore(p);
    }

    /// <summary>Closes a popup from its titlebar button.</summary>
    private Task ClosePopup(Popup p) => ClosePopupCore(p);

    private async Task ClosePopupCore(Popup p)
    {
        // Returns early when the popup is already gone, so its close actions run at most once.
        if (!_popups.Remove(p)) return;
        // Ends any drag on this popup and frees its timer slot before its close actions run.
        if (_popDrag?.P == p) _popDrag = null;
        _timerLast.Remove(TimerKey(p.Screen.Id, p.Key));
        await RunEventAsync(p.Screen, p.Params, "close", p.Key);
    }

    private void FocusPopup(Popup p)
    {
        // Only bumps the counter when the popup is not already on top, so repeated clicks on the
        // same popup leave _popZ unchanged.
        if (p.Z != _popZ) p.Z = ++_popZ;
    }

    private void StartPopDrag(Popup p, PointerEventArgs e)
    {
        // Only the primary button starts a drag.
        if (e.Button != 0) return;
        FocusPopup(p);
        // Records the pointer and popup positions at the start; PopDrag adds the pointer's
        // movement to the original position.
        _popDrag = (p, e.ClientX, e.ClientY, p.X, p.Y);
    }

    private void PopDrag(PointerEventArgs e)
    {
        if (_popDrag is not { } drag) return;
        // X may go off-screen to the left until only 80 px of the popup remain, and Y stays
        // between 0 and 40 px above the bottom, so the titlebar can always be grabbed again.
        var (p, sx, sy, ox, oy) = drag;
        // Keep the titlebar reachable so it can always be pulled back.
        p.X = Math.Clamp(ox + e.ClientX - sx, -p.Screen.Width * p.Scale + 80, _vw - 80);
        p.Y = Math.Clamp(oy + e.ClientY - sy, 0, _vh - 40);
    }

    private void EndPopDrag() => _popDrag = null;

    /// <summary>
    /// A click is handled by the first rule that applies: the widget's own click actions, then a
    /// navbutton target, then an alarmlist, then a write dialog for buttons and setpoints, then a
    /// faceplate.
    /// </summary>
    private async Task OnWidgetClick(HmiWidgetEvent ev)
    {
        CloseMenu();
        var w = ev.Source;
        var bw = ev.Bound.W;
        // Actions are read from the widget as authored (Source), while type, tag and equipment
        // come from the bound copy with parameters applied.
        if (HmiActionRunner.HasActions(w.Events, "click"))
        {
            await _runner.RunAsync(w.Events["click"], new HmiActionContext
            {
                DocType = "screen",
                DocId = ev.Owner.Id,
                ElementId = w.Id,
                Trigger = "click",
                Params = ev.Params,
                Source = ev.Owner.Name + " › " + WidgetName(bw),
            });
            return;
        }
        // A navbutton's Target goes through NavigateAsync, so it may name a screen, a popup, a
        // special target or an app path.
        if (bw.Type == "navbutton")
        {
            await NavigateAsync(bw.Target, null);
            return;
        }
        if (bw.Type == "alarmlist")
        {
            // The alarms on the equipment, when the widget names some.
            ToggleAlarms(string.IsNullOrEmpty(bw.Equip) ? null : bw.Equip, forceOpen: true);
            return;
        }
        // Buttons and setpoints open straight at the write dialog for operators; everything
        // else points a click at its faceplate, where one exists.
        if (CanControl && !string.IsNullOrEmpty(bw.Tag) && _write != null
                       && bw.Type is "button" or "setpoint")
        {
            // This path needs control rights, a bound tag and the captured write dialog; it opens
            // with the tag's current value and quality.
            await _write.OpenAsync(bw, _data.Value(bw.Tag), _data.Quality(bw.Tag));
            return;
        }
        if (_fp != null && _fp.HasFaceplate(bw))
            await _fp.OpenAsync(bw, ev.Mouse);
    }

    private void OnWidgetContext(HmiWidgetEvent ev)
    {
        var w = ev.Bound.W;
        // The menu tag is the widget's own tag, or else the first tag it binds with the current
        // parameters.
        var tag = !string.IsNullOrEmpty(w.Tag) ? w.Tag : HmiBinder.TagsOf(w, ev.Params).FirstOrDefault();
        var filter = !string.IsNullOrEmpty(w.Equip) ? w.Equip : tag;
        // The equipment name is preferred as the alarm filter. The menu's Alarms item appears only
        // when some active alarm's tag starts with that filter.
        bool hasAlarms = !string.IsNullOrEmpty(filter)
                         && _data.Alarms.Any(a => a.Tag.StartsWith(filter, StringComparison.OrdinalIgnoreCase));
        _menu = new Menu(ev.Mouse.ClientX, ev.Mouse.ClientY, tag, hasAlarms ? filter : null,
                         _fp?.HasFaceplate(w) ?? false, w, ev.Mouse);
    }

    private void CloseMenu() => _menu = null;

    /// <summary>
    /// Levels other than "warn" and "error" show as "info". Errors stay 9 s and other levels 5 s,
    /// unless the operator dismisses them first.
    /// </summary>
    public void Notify(string text, string level)
    {
        var t = new Toast(++_toastSeq, text, level is "warn" or "error" ? level : "info");
        _toasts.Add(t);
        // Only the four newest toasts are kept; the oldest is dropped.
        if (_toasts.Count > 4) _toasts.RemoveAt(0);
        // The timed removal goes back through InvokeAsync, because ContinueWith runs off the
        // renderer's context.
        _ = Task.Delay(level == "error" ? 9000 : 5000).ContinueWith(_ =>
            InvokeAsync(() => { _toasts.Remove(t); StateHasChanged(); }));
        _ = InvokeAsync(StateHasChanged);
    }

    private async Task MenuTrend(string tag)
    {
        _menu = null;
        // Adds the tag without the eight-pen limit that AddPen applies. If the panel is closed it
        // is opened; otherwise the history timer is reset so the new pen is fetched at once.
        _trendTags.Add(tag);
        if (!_showTrends) await ToggleTrends();
        else { _lastHistFetch = DateTime.MinValue; await RefreshTrendAsync(); }
    }

    private void MenuAlarms(string? filter)
    {
        _menu = null;
        ToggleAlarms(filter, forceOpen: true);
    }

    private async Task MenuFaceplate()
    {
        // Reads the widget and mouse event from the menu before clearing it, because _menu is set
        // to null next.
        if (_menu is not { } m) return;
        _menu = null;
        if (_fp != null) await _fp.OpenAsync(m.Widget, m.Mouse);
    }

    /// <summary>
    /// The first non-blank of name, label and tag, falling back to the widget type, for action
    /// source text.
    /// </summary>
    private static string WidgetName(HmiWidget w) =>
        !string.IsNullOrWhiteSpace(w.Name) ? w.Name
            : !string.IsNullOrWhiteSpace(w.Label) ? w.Label
            : string.IsNullOrWhiteSpace(w.Tag) ? w.Type : w.Tag;

    // ---- screen-level events -----------------------------------------------

    private async Task RunEventAsync(HmiScreen doc, IReadOnlyDictionary<string, string>? p,
                                     string trigger, string? popupKey)
    {
        // Screens without actions for the trigger are skipped. Exceptions from the actions become
        // an error toast naming the screen and trigger.
        if (!HmiActionRunner.HasActions(doc.Events, trigger)) return;
        try
        {
            await _runner.RunAsync(doc.Events[trigger], new HmiActionContext
            {
                DocType = "screen",
                DocId = doc.Id,
                ElementId = null,
                Trigger = trigger,
                Params = p,
                Source = doc.Name + " (" + trigger + ")",
            });
        }
        catch (Exception ex)
        {
            Notify($"{doc.Name}: {trigger} actions failed: {ex.Message}", "error");
        }
    }

    // ---- IHmiActionHost -----------------------------------------------------

    public async Task FaceplateAsync(string kind, string equip)
    {
        if (_fp == null || string.IsNullOrWhiteSpace(kind) || string.IsNullOrWhiteSpace(equip))
            return;
        // An "analog" faceplate gets a synthetic value widget bound to the given name as a tag;
        // any other kind gets a motor widget with it as the equipment name.
        var ghost = kind == "analog"
            ? new HmiWidget { Type = "value", Faceplate = kind, Tag = equip, Label = equip }
            : new HmiWidget { Type = "motor", Faceplate = kind, Equip = equip, Label = equip };
        // The faceplate opens as if clicked near the top third of the viewport, 160 px left of
        // centre.
        await _fp.OpenAsync(ghost, new MouseEventArgs
        {
            ClientX = _vw / 2 - 160,
            ClientY = _vh / 3,
        });
    }

    public async Task TrendAsync(IReadOnlyList<string> tags)
    {
        if (tags.Count == 0) return;
        // Script-chosen pens replace the current ones, up to eight, and the history timer is reset
        // so the next refresh fetches.
        _trendTags.Clear();
        foreach (var t in tags.Take(8)) _trendTags.Add(t);
        _lastHistFetch = DateTime.MinValue;
        if (!_showTrends) await ToggleTrends();
        else await RefreshTrendAsync();
    }

    /// <summary>
    /// Opens in-app paths only; anything else is refused with a notice.
    /// </summary>
    public void OpenUrl(string path)
    {
        // Only paths with a single leading '/' are navigated to; a leading "//" or anything else
        // only raises a warning toast.
        if (!string.IsNullOrEmpty(path) && path.StartsWith('/') && !path.StartsWith("//"))
            Nav.NavigateTo(path);
        else
            Notify($"Only app pages can be opened (got “{path}”).", "warn");
    }

    /// <summary>
    /// Without a captured confirm dialog, the writes are treated as declined.
    /// </summary>
    public Task<bool> ConfirmWritesAsync(IReadOnlyList<PendingWrite> writes, string source) =>
        _confirm?.ConfirmAsync(writes, source) ?? Task.FromResult(false);

    public Task SceneAsync(string command, string? value) => Task.CompletedTask;

    /// <summary>
    /// InvokeAsync makes this safe to call from the action runner on any thread.
    /// </summary>
    public void Changed() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Supplies the confirm dialog with a tag's value and quality at the moment it asks.
    /// </summary>
    private (double? Value, string Quality) CurrentOf(string tag) =>
        (_data.Value(tag), _data.Quality(tag));

    // ---- writing ------------------------------------------------------------

    private async Task OpenWrite(HmiWidget w)
    {
        // Called by faceplate commands; needs control rights, the captured dialog and a tag.
        if (!CanControl || _write == null || string.IsNullOrEmpty(w.Tag)) return;
        await _write.OpenAsync(w, _data.Value(w.Tag), _data.Quality(w.Tag));
    }

    private async Task OnWritten(string message)
    {
        Notify(message, "info");
        // Alarms are re-polled after a write, because a write can raise or clear alarms.
        await RefreshAlarmsAsync();
    }

    // ---- stream handling ----------------------------------------------------

    private void HandleValues(IReadOnlyList<LiveDataPoint> changed)
    {
        // Stream events can arrive off the render thread, so applying the values and queuing the
        // repaint both happen inside InvokeAsync.
        _ = InvokeAsync(() =>
        {
            _data.Apply(changed);
            QueueRender();
        });
    }

    private void QueueRender()
    {
        // A repaint is at most 150 ms after the first change of a burst. For example, twenty
        // updates within 150 ms give one StateHasChanged, because only the first one queues it.
        if (_renderQueued) return;
        _renderQueued = true;
        _ = InvokeAsync(async () =>
        {
            await Task.Delay(150);
            _renderQueued = false;
            StateHasChanged();
        });
    }

    /// <summary>
    /// Connection changes repaint at once, so the pill does not wait for the next tick.
    /// </summary>
    private void HandleStatus() => _ = InvokeAsync(() => { _connected = Live.IsConnected; StateHasChanged(); });

    /// <summary>
    /// An alarm-change event triggers a fresh fetch of the active list rather than applying a
    /// change from the event.
    /// </summary>
    private void HandleAlarmsChanged() => _ = InvokeAsync(async () =>
    {
        await RefreshAlarmsAsync();
        StateHasChanged();
    });

    private async Task RefreshAlarmsAsync()
    {
        try
        {
            var a = await Api.GetActiveAlarmsAsync();
            // Unsuccessful responses and exceptions leave the previous alarm list in place.
            if (a.Success && a.Data != null) _data.SetAlarms(a.Data);
        }
        catch { }
    }

    /// <summary>1 Hz: clock, sparkline history, periodic alarm refresh, screen timers, trend.</summary>
    private async Task OnTickAsync()
    {
        // Order within a tick: clock, live history sample, alarm poll every 15th tick, historical
        // tails, TIMER actions, trend, then one render.
        _now = DateTime.Now;
        _data.SampleHistory();
        // With the one-second timer, alarms are re-polled about every 15 seconds, in addition to
        // the change events.
        if (++_tickN % 15 == 0) await RefreshAlarmsAsync();

        // Historical tails for the widgets on show.
        try { await HistTrends.RefreshAsync(VisibleWidgets()); } catch { }

        // TIMER actions run after the history refresh, so they see this tick's sampled data.
        await RunTimersAsync();
        // The trend is refreshed only while the panel is open; historical ranges throttle
        // themselves inside RefreshTrendAsync.
        if (_showTrends) await RefreshTrendAsync();
        StateHasChanged();
    }

    /// <summary>Every widget on the visible screen and its popups, for history refresh.</summary>
    private IEnumerable<HmiWidget> VisibleWidgets()
    {
        // Yields each widget bound with its own screen's or popup's parameters, so the history
        // cache sees the resolved tags.
        if (_current != null)
            foreach (var w in _current.Widgets)
                yield return HmiBinder.Bind(w, _data, _currentParams).W;
        foreach (var p in _popups)
            foreach (var w in p.Screen.Widgets)
                yield return HmiBinder.Bind(w, _data, p.Params).W;
    }

    // ---- derived display properties -------------------------------------------

    /// <summary>Identifies a screen's timer slot: the open screen, or a popup instance.</summary>
    private static string TimerKey(int screenId, string? popupKey) => popupKey ?? $"screen:{screenId}";

    /// <summary>Run each visible screen's and popup's TIMER actions on their cadence.</summary>
    private async Task RunTimersAsync()
    {
        // Collects the main screen and each popup with its timer key; the same screen open twice
        // has separate slots.
        var targets = new List<(HmiScreen Doc, Dictionary<string, string>? Params, string Key)>();
        if (_current != null)
            targets.Add((_current, _currentParams, TimerKey(_current.Id, null)));
        foreach (var p in _popups)
            targets.Add((p.Screen, p.Params, TimerKey(p.Screen.Id, p.Key)));
        foreach (var (doc, p, key) in targets)
        {
            if (!HmiActionRunner.HasActions(doc.Events, "timer")) continue;
            // Ticks can overlap while a slow TIMER run is still awaiting, and the busy set stops
            // the same slot from starting again.
            if (_timerBusy.Contains(key)) continue;                 // don't stack overlapping runs
            // The interval has a 1 s floor because the tick is 1 Hz. For example, TimerMs 250 runs
            // every second and TimerMs 5000 about every fifth tick.
            var due = TimeSpan.FromMilliseconds(Math.Max(1000, doc.TimerMs));
            // A slot with no record is due at once, which is why opening a screen or popup removes
            // its record.
            if (_timerLast.TryGetValue(key, out var at) && DateTime.UtcNow - at < due) continue;
            // The run is stamped when it starts, so the interval is measured from start to start,
            // whatever the actions' duration.
            _timerLast[key] = DateTime.UtcNow;
            _timerBusy.Add(key);
            try { await RunEventAsync(doc, p, "timer", key); }
            finally { _timerBusy.Remove(key); }
        }
    }

    /// <summary>
    /// Last start time of each timer slot, keyed by TimerKey.
    /// </summary>
    private readonly Dictionary<string, DateTime> _timerLast = [];
    /// <summary>
    /// Timer slots whose actions are still running.
    /// </summary>
    private readonly HashSet<string> _timerBusy = [];

    /// <summary>
    /// Sparklines combine the historical cache with the live samples for the widget's tag.
    /// </summary>
    private List<double>? SparkHistory(HmiWidget w) => HistTrends.For(w, _data.HistoryValues(w.Tag));

    /// <summary>Series for a graph widget: live buffer when minutes==0, else historical tail.</summary>
    private IReadOnlyList<(DateTime T, double V)>? SeriesFor(string tag, int minutes) =>
        minutes <= 0 ? _data.History.GetValueOrDefault(tag) : HistTrends.Series(tag, minutes);

    /// <summary>
    /// Alarms whose State is not "Acked"; it turns the full-screen alarm button's "has" class on.
    /// </summary>
    private int Unacked => _data.Alarms.Count(a => a.State != "Acked");

    /// <summary>
    /// Counts for the four fixed priority names, in this order; alarms with any other priority
    /// string are not counted.
    /// </summary>
    private IEnumerable<(string, int)> PriorityCounts() =>
        new[] { "Critical", "High", "Medium", "Low" }.Select(p => (p, _data.Alarms.Count(a => a.Priority == p)));

    // ---- alarm drawer ---------------------------------------------------------

    private void ToggleAlarms(string? filter, bool forceOpen = false)
    {
        // The filter is always replaced, so the bar buttons (which pass null) also clear it.
        _alarmFilter = filter;
        // A filter or forceOpen always opens the drawer; a plain call toggles it.
        _showAlarms = forceOpen || filter != null || !_showAlarms;
    }

    /// <summary>
    /// Matches the filter as a tag prefix or a name substring, then orders unacknowledged first, by
    /// PriorityRank, and newest first.
    /// </summary>
    private IEnumerable<ActiveAlarm> DrawerAlarms() =>
        _data.Alarms
             .Where(a => string.IsNullOrEmpty(_alarmFilter)
                         || a.Tag.StartsWith(_alarmFilter, StringComparison.OrdinalIgnoreCase)
                         || a.Name.Contains(_alarmFilter, StringComparison.OrdinalIgnoreCase))
             .OrderBy(a => a.State == "Acked" ? 1 : 0)
             .ThenBy(a => ShellState.PriorityRank(a.Priority))
             .ThenByDescending(a => a.RaisedAt);

    /// <summary>
    /// Acknowledges one rule, then re-polls so the row shows ACK; failures raise an error toast.
    /// </summary>
    private async Task Ack(int ruleId)
    {
        try
        {
            await Api.AckAlarmAsync(ruleId, null);
            await RefreshAlarmsAsync();
        }
        catch (Exception ex) { Notify($"Acknowledge failed: {ex.Message}", "error"); }
    }

    private async Task AckShown()
    {
        // The dialog is closed before the calls, so it cannot be confirmed twice while they run.
        _ackAllPending = false;
        try
        {
            // The list is taken once before any call and acknowledged in order. An exception stops
            // the remaining calls and raises a single error toast.
            foreach (var a in DrawerAlarms().Where(x => x.State != "Acked").ToList())
                await Api.AckAlarmAsync(a.RuleId, null);
            await RefreshAlarmsAsync();
        }
        catch (Exception ex) { Notify($"Acknowledge failed: {ex.Message}", "error"); }
    }

    // ---- trends ---------------------------------------------------------------

    /// <summary>Shows or hides the trend panel.</summary>
    private async Task ToggleTrends()
    {
        _showTrends = !_showTrends;
        // Resetting _trendInit makes the next refresh create the chart on the newly rendered
        // canvas.
        _trendInit = false;
        // Insert the canvas before asking for the chart, otherwise the first render misses it.
        if (_showTrends)
        {
            await Task.Yield();
            StateHasChanged();
            await Task.Delay(30);
            await RefreshTrendAsync();
        }
    }

    private async Task SetTrendRange(int minutes)
    {
        _trendMinutes = minutes;
        // Changing the range forces a historical fetch on the next refresh instead of waiting 30
        // s.
        _lastHistFetch = DateTime.MinValue;
        await RefreshTrendAsync();
    }

    private async Task AddPen(ChangeEventArgs e)
    {
        var v = e.Value?.ToString()?.Trim();
        // Blank input is ignored, and at most eight pens are accepted here.
        if (string.IsNullOrEmpty(v) || _trendTags.Count >= 8) return;
        _trendTags.Add(v);
        _lastHistFetch = DateTime.MinValue;
        await RefreshTrendAsync();
    }

    private async Task RemovePen(string t)
    {
        _trendTags.Remove(t);
        _lastHistFetch = DateTime.MinValue;
        await RefreshTrendAsync();
    }

    private string PenColor(string tag)
    {
        // The colour follows the pen's position in the set; a tag not found gives −1, which maps
        // to the first colour. The ninth pen reuses the first colour.
        var i = _trendTags.ToList().FindIndex(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase));
        return PenPalette[Math.Max(0, i) % PenPalette.Length];
    }

    private async Task RefreshTrendAsync()
    {
        try
        {
            object[] series;
            // Each series is an anonymous object with label, colour and points, where each point
            // has an ISO time x and a value y, for ChartInterop.
            if (_trendMinutes > 0)
            {
                // Historical: refresh on a coarser cadence than the 1 Hz chrome tick.
                if ((DateTime.UtcNow - _lastHistFetch).TotalSeconds < 30 && _trendInit) return;
                // Historical data is fetched at most every 30 s while the chart exists; a reset
                // _lastHistFetch or a new chart skips the wait.
                _lastHistFetch = DateTime.UtcNow;
                // Without pens there is nothing to request, and the chart is left as it was.
                if (_trendTags.Count == 0) return;
                // Requests up to 500 points per tag over the selected minutes and plots each
                // point's Avg value at its local time.
                var response = await Api.GetTrendAsync(_trendTags, _trendMinutes, 500);
                if (!response.Success || response.Data == null) return;
                series = response.Data
                    .Select(s => (object)new
                    {
                        label = string.IsNullOrEmpty(s.Unit) ? s.Tag : $"{s.Tag} ({s.Unit})",
                        colour = PenColor(s.Tag),
                        points = s.Points.Select(p => new
                        {
                            x = p.T.ToLocalTime().ToString("o"),
                            y = p.Avg,
                        }).ToArray(),
                    })
                    .ToArray();
            }
            else
            {
                // Live: the rolling window already sampled on the 1 Hz tick.
                var cutoff = DateTime.Now.AddMinutes(-2);
                // The live view plots the last two minutes of each pen's sampled history; pens
                // without a history buffer are left out.
                series = _trendTags.Where(t => _data.History.ContainsKey(t))
                    .Select(t => (object)new
                    {
                        label = t,
                        colour = PenColor(t),
                        points = _data.History[t].Where(p => p.T >= cutoff)
                            .Select(p => new { x = p.T.ToString("o"), y = p.V }).ToArray(),
                    })
                    .ToArray();
            }

            // The first call after a reset creates the chart; later calls only update its series.
            if (!_trendInit)
            {
                await JS.InvokeVoidAsync("ChartInterop.createTimeSeriesChart", "rthTrend", series, "");
                _trendInit = true;
            }
            else
                await JS.InvokeVoidAsync("ChartInterop.updateTimeSeriesChart", "rthTrend", series);
        }
        catch { }
    }

    // ---- zoom & fullscreen ----------------------------------------------------

    private double FitScale => _current == null ? 1
        : Math.Clamp(Math.Min((_stageW - 24) / Math.Max(1, _current.Width),
                              (_stageH - 24) / Math.Max(1, _current.Height)), 0.1, 4);

    /// <summary>
    /// FitScale fits the screen into the stage less 24 px, clamped to 0.1–4. For example, a
    /// 1200×700 stage and a 1920×1080 screen give min(0.6125, 0.626) = 0.6125.
    /// </summary>
    private double Scale => _fit ? FitScale : _zoom;

    /// <summary>
    /// Leaving fit mode jumps to 100 %; entering it leaves _zoom unchanged.
    /// </summary>
    private void ToggleFit()
    {
        if (_fit) { _fit = false; _zoom = 1; }
        else _fit = true;
    }

    /// <summary>
    /// Steps from whatever scale is on show, rounded to two decimals and capped at 3. For example,
    /// fit at 0.6125 becomes 0.71, and fit mode turns off.
    /// </summary>
    private void ZoomIn() { _zoom = Math.Min(3, Math.Round((_fit ? FitScale : _zoom) + 0.1, 2)); _fit = false; }
    /// <summary>
    /// Same step downwards, with a floor of 0.2.
    /// </summary>
    private void ZoomOut() { _zoom = Math.Max(0.2, Math.Round((_fit ? FitScale : _zoom) - 0.1, 2)); _fit = false; }

    /// <summary>
    /// Full screen is left to the JS module; before it has loaded, the button does nothing.
    /// </summary>
    private async Task ToggleFullscreen()
    {
        try { if (_js != null) await _js.InvokeVoidAsync("toggleFullscreen"); } catch { }
    }

    // ---- formatting -----------------------------------------------------------

    private static string FormatValue(double? v) => v.HasValue
        ? v.Value.ToString("0.##", CultureInfo.InvariantCulture) : "--";

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator in CSS values, with up to four
    /// decimals; for example, 0.61254 gives "0.6125".
    /// </summary>
    private static string N(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);
    /// <summary>
    /// Appends "px", so 1094.4 gives "1094.4px".
    /// </summary>
    private static string Px(double v) => N(v) + "px";

    // ---- cleanup --------------------------------------------------------------

    public async ValueTask DisposeAsync()
    {
        // Handlers are detached first, so stream events stop reaching this component once disposal
        // begins.
        Live.OnValues -= HandleValues;
        Live.OnStatus -= HandleStatus;
        Live.OnAlarmsChanged -= HandleAlarmsChanged;
        // Stops the one-second tick so no further ticks are started.
        _tick?.Dispose();
        try
        {
            // The observer and hotkey handles are disposed on the JS side before their references
            // are released; failures here do not stop the rest of disposal.
            if (_sizeObs != null) { await _sizeObs.InvokeVoidAsync("dispose"); await _sizeObs.DisposeAsync(); }
            if (_keys != null) { await _keys.InvokeVoidAsync("dispose"); await _keys.DisposeAsync(); }
            if (_js != null) await _js.DisposeAsync();
        }
        catch { }
        // The .NET reference is released last, after the JS handles that were given it.
        _ref?.Dispose();
    }
}
