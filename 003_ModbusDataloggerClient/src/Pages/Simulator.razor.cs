/*
 * Hand-built Blazor page that drives a server-side Modbus TCP simulator through ApiClient:
 * starting and stopping it, editing its signal list, forcing values, and provisioning demo device
 * configurations. On first load the server status is fetched once and its signals are copied into
 * an editable local list. After that, a one-second timer refreshes only the live values and the
 * set of forced names, so edits the user has not yet applied are kept. Each action follows the
 * same sequence: set Busy, clear the alert, call the API, show the result with Flash, then apply
 * any returned status. Dispose stops the timer.
 */
using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ModbusDatalogger.Client.Layout;
using ModbusDatalogger.Client.Services;

namespace ModbusDatalogger.Client.Pages;

/// <summary>
/// Built-in Modbus device simulator: a live Modbus TCP device for one-click demos
/// and predictable local testing. No hardware required.
/// </summary>
[Authorize]
[Layout(typeof(EngineeringLayout))]
[Route("/simulator")]
public class Simulator : ComponentBase, IDisposable
{
    /// <summary>
    /// Injected by the framework before OnInitializedAsync runs, so every action and poll can use
    /// it without a null check.
    /// </summary>
    [Inject] private ApiClient Api { get; set; } = default!;

    /// <summary>
    /// Last status the server returned. It stays null until the first successful response, and the
    /// markup treats null as "stopped".
    /// </summary>
    private SimulatorStatus? Status;
    /// <summary>
    /// Editable working copy of the signals. The row inputs write straight into these objects, and
    /// nothing goes to the server until ApplySignals sends the whole list. The list is replaced
    /// only when ApplyStatus is called with resetSignals set, so polling never overwrites unsaved
    /// edits.
    /// </summary>
    private List<SimSignal> Signals = new();
    /// <summary>
    /// Current value for each signal name, taken from the latest status and rebuilt on every
    /// ApplyStatus. Lookups ignore case, so "Temp" and "temp" find the same entry.
    /// </summary>
    private Dictionary<string, double> Live = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Names the server reports as manually forced, rebuilt with each status. It decides whether a
    /// row shows Force or Release and whether the live value is highlighted.
    /// </summary>
    private HashSet<string> Forcing = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Port used when starting the simulator, bound to the port input. While the simulator is
    /// stopped, it is also the port shown as the target in the connect card and the provisioning
    /// dialog.
    /// </summary>
    private int StartPort = 5020;
    /// <summary>
    /// True while most API actions are in flight, and used to disable their buttons. Force,
    /// Release, Add signal and the row delete button do not check it or set it.
    /// </summary>
    private bool Busy;
    /// <summary>
    /// Controls whether the provisioning confirmation dialog is rendered at the bottom of the tree.
    /// </summary>
    private bool ShowProvision;
    /// <summary>
    /// Banner text. Null or empty hides the banner. It is cleared at the start of each Busy action
    /// and set by Flash.
    /// </summary>
    private string? Alert;
    /// <summary>
    /// Chooses between the success and error alert styles for the current Alert text.
    /// </summary>
    private bool AlertOk;
    /// <summary>
    /// Set only after a successful CIP provisioning call, to show the runtime link. It belongs to
    /// this component instance, so it resets when the page is recreated.
    /// </summary>
    private bool CipLoaded;
    /// <summary>
    /// Set after a successful water treatment provisioning call. The links also appear whenever the
    /// server reports the "wtp" scenario, so they survive a page reload.
    /// </summary>
    private bool WtpLoaded;
    /// <summary>
    /// Periodic poller created in OnInitializedAsync and disposed in Dispose.
    /// </summary>
    private System.Threading.Timer? _timer;

    /// <summary>
    /// Options offered in each row's data type dropdown. The selected string is stored as-is on the
    /// signal.
    /// </summary>
    private static readonly string[] DataTypes =
        { "Int16", "UInt16", "Int32", "UInt32", "Float32", "Float64", "Boolean" };
    /// <summary>
    /// Generator choices a user may pick for an editable signal.
    /// </summary>
    private static readonly string[] Generators = { "Sine", "RandomWalk", "Ramp", "Square", "Constant" };
    /// <summary>
    /// Generator values owned by the process model. Rows with these values show a read-only badge
    /// instead of the generator dropdown, so the UI cannot switch them to a waveform.
    /// </summary>
    private static readonly string[] ModelGenerators = { "Model", "Input" };

    protected override async Task OnInitializedAsync()
    {
        // Status is loaded once with resetSignals true before the timer exists, which seeds the
        // editable list exactly once. Later polls only refresh Live and Forcing.
        await Refresh(resetSignals: true);
        // The first tick comes one second after creation, then one every second. The callback runs
        // on a thread-pool thread, not the renderer's context.
        _timer = new System.Threading.Timer(async _ =>
        {
            // InvokeAsync moves the poll and re-render onto the renderer's synchronization
            // context. StateHasChanged is required because a timer tick is not a UI event, so
            // Blazor would not re-render on its own.
            await InvokeAsync(async () => { await Poll(); StateHasChanged(); });
        }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    // ──────────────────── markup ────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A missing status counts as stopped, so the page renders before the first response
        // arrives.
        var running = Status?.Running ?? false;
        var targetPort = running ? Status!.Port : StartPort;

        // Sequence numbers are fixed literals tied to each source position so the renderer's diff
        // can match elements between renders. They must not be computed or reordered.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Simulator | WELVOTIA Engineering")));
        builder.CloseComponent();

        // The banner appears only while Alert holds text. Actions clear it first, so an old
        // message does not linger during a new call.
        if (!string.IsNullOrEmpty(Alert))
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "alert " + (AlertOk ? "alert-success" : "alert-error"));
            builder.AddContent(5, Alert);
            builder.CloseElement();
        }

        // hero: status and start/stop
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "connection-hero");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "connection-dot-large " + (running ? "online" : "offline"));
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n    ");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "connection-info");
        builder.OpenElement(13, "h3");
        builder.AddMarkupContent(14, "<span>Modbus Simulator</span>\n            ");
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "style", "color:var(--text-muted);font-weight:400;font-size:0.9rem;");
        builder.AddMarkupContent(17, "\n                (");
        builder.AddContent(18, running ? "Running" : "Stopped");
        builder.AddMarkupContent(19, ")\n            ");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n        ");
        builder.OpenElement(21, "p");
        // The address, unit, uptime and tick interval are taken from the server status and appear
        // only while it reports Running. Status is known to be non-null here because running is
        // true.
        if (running)
        {
            builder.OpenElement(22, "span");
            builder.AddContent(23, "Serving on ");
            builder.OpenElement(24, "strong");
            builder.AddContent(25, "127.0.0.1:");
            builder.AddContent(26, Status!.Port);
            builder.CloseElement();
            builder.AddContent(27, " (unit ");
            builder.AddContent(28, Status.UnitId);
            builder.AddMarkupContent(29, ") · up ");
            // Uptime is shown in compact form by FormatUptime, for example 3725 seconds becomes
            // "1h 2m".
            builder.AddContent(30, FormatUptime(Status.UptimeSeconds));
            builder.AddMarkupContent(31, " · tick ");
            builder.AddContent(32, Status.TickMs);
            builder.AddContent(33, "ms");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(34, "<span>Built-in Modbus TCP device. Start it, then point a device configuration at it to drive the whole app with no hardware.</span>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(35, "\n    ");
        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "connection-meta");
        builder.AddAttribute(38, "style", "display:flex;gap:0.5rem;align-items:center;flex-wrap:wrap;");
        // Only one control set is rendered at a time: Stop while running, or the port input with
        // Start while stopped. The port therefore cannot be changed on a running simulator from
        // here.
        if (running)
        {
            builder.OpenElement(39, "button");
            builder.AddAttribute(40, "class", "btn btn-danger btn-sm");
            builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Stop));
            builder.AddAttribute(42, "disabled", Busy);
            builder.AddContent(43, "Stop");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "style", "display:flex;gap:0.4rem;align-items:center;");
            builder.AddMarkupContent(46, "<label class=\"form-label\" style=\"margin:0;\">Port</label>\n                ");
            builder.OpenElement(47, "input");
            builder.AddAttribute(48, "type", "number");
            builder.AddAttribute(49, "class", "form-control form-control-sm");
            builder.AddAttribute(50, "style", "width:90px;");
            // Formatting and parsing use the invariant culture so the number input always gets
            // plain digits, whatever the browser locale.
            builder.AddAttribute(51, "value", BindConverter.FormatValue(StartPort, CultureInfo.InvariantCulture));
            // The binder parses the changed text as an int and writes it into StartPort. The
            // current value is passed so the binder has the existing value.
            builder.AddAttribute(52, "onchange", EventCallback.Factory.CreateBinder(this, (int v) => StartPort = v, StartPort, CultureInfo.InvariantCulture));
            // Marks "value" as the attribute this onchange updates, so the renderer keeps the
            // element and the field in step when diffing.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(53, "\n                ");
            builder.AddMarkupContent(54, "<span class=\"text-muted\" style=\"font-size:0.8rem;\">unit 0</span>\n                ");
            builder.OpenElement(55, "button");
            builder.AddAttribute(56, "class", "btn btn-primary btn-sm");
            builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Start));
            builder.AddAttribute(58, "disabled", Busy);
            builder.AddContent(59, "Start");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(60, "\n\n");

        // connect card
        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "glass-card");
        builder.AddAttribute(63, "style", "margin-bottom:1rem;");
        builder.AddMarkupContent(64, "<div class=\"card-header\"><h3>Connect the app to the simulator</h3></div>\n    ");
        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "class", "card-body");
        builder.AddAttribute(67, "style", "display:flex;gap:1rem;align-items:center;flex-wrap:wrap;");
        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "style", "flex:1 1 320px;");
        builder.OpenElement(70, "p");
        builder.AddAttribute(71, "style", "margin:0 0 0.35rem;");
        builder.AddMarkupContent(72, "\n                One click creates and ");
        builder.AddMarkupContent(73, "<strong>activates</strong> a demo device configuration pointing at\n                ");
        builder.OpenElement(74, "strong");
        builder.AddContent(75, "127.0.0.1:");
        // Shows the same target as the provisioning dialog: the live port if running, otherwise
        // the typed start port.
        builder.AddContent(76, targetPort);
        builder.CloseElement();
        builder.AddMarkupContent(77, " (unit 0),\n                with Temperature, Pressure and FlowRate tags, so the Dashboard, Reports, Alarms and HMI light up immediately.\n");
        // The note about starting automatically appears only when the simulator is stopped,
        // matching the dialog text further down.
        if (!running)
        {
            builder.AddMarkupContent(78, "<span>The simulator will be started automatically.</span>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(79, "\n            ");
        builder.AddMarkupContent(80, "<p style=\"margin:0;font-size:0.8rem;color:var(--text-muted);\">\n                Your current active configuration (if any) is deactivated, not deleted. You can switch back under Engineering → Devices.\n            </p>");
        builder.CloseElement();
        builder.AddMarkupContent(81, "\n        ");
        builder.OpenElement(82, "button");
        builder.AddAttribute(83, "class", "btn btn-outline");
        // Only opens the confirmation dialog. The actual provisioning call happens from the
        // dialog's confirm button.
        builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AskProvision));
        builder.AddAttribute(85, "disabled", Busy);
        builder.AddContent(86, "Create & activate demo device");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(87, "\n\n");

        // demo scenarios card
        builder.OpenElement(88, "div");
        builder.AddAttribute(89, "class", "glass-card");
        builder.AddAttribute(90, "style", "margin-bottom:1rem;");
        builder.OpenElement(91, "div");
        builder.AddAttribute(92, "class", "card-header");
        builder.AddMarkupContent(93, "<h3>Demo scenarios</h3>");
        // The badge depends on the server's Scenario value, so it reflects the simulator's state
        // even if another page or session loaded the demo.
        if (Status?.Scenario == "wtp")
        {
            builder.AddMarkupContent(94, "<span class=\"badge\" title=\"The simulator runs a closed-loop process model\">Process model running: water treatment plant</span>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(95, "\n    ");
        builder.OpenElement(96, "div");
        builder.AddAttribute(97, "class", "card-body");
        builder.AddAttribute(98, "style", "display:flex;gap:1rem;align-items:center;flex-wrap:wrap;border-bottom:1px solid var(--border);");
        builder.AddMarkupContent(99, "<div style=\"flex:1 1 320px;\"><p style=\"margin:0 0 0.35rem;\"><strong>Water Treatment Plant: full process demo.</strong> A closed-loop process model, not just waveforms:\n                starting a pump, switching to manual or changing a setpoint really changes levels, turbidity, chlorine and pressure.\n                Loads ~140 tags in area folders, <strong>six HMI screens</strong> (overview, four area P&amp;IDs, trends) with a shared\n                header and footer navigation, <strong>equipment faceplates</strong> (motors, valves, PID loops, filters, analogs),\n                22 alarm rules and three <strong>process reports</strong> (operations, water quality, equipment &amp; energy).\n            </p>\n            <p style=\"margin:0;font-size:0.8rem;color:var(--text-muted);\">\n                Storm events (every 25 min) and pump trips (every 20 min) keep the demo alive. Other devices pointing at the\n                simulator are disabled (not deleted) together with their alarm rules; re-loading keeps totals and run hours.\n            </p></div>\n        ");
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "style", "display:flex;gap:0.5rem;align-items:center;flex-wrap:wrap;");
        builder.OpenElement(102, "button");
        builder.AddAttribute(103, "class", "btn btn-primary");
        builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadWtpDemo));
        builder.AddAttribute(105, "disabled", Busy);
        // Both demo buttons share the single Busy flag, so either load disables and shows a
        // spinner on both buttons.
        if (Busy)
        {
            builder.AddMarkupContent(106, "<span class=\"spinner-sm\"></span>");
        }
        builder.AddMarkupContent(107, "                Load water treatment demo\n            ");
        builder.CloseElement();
        // The links appear after a successful load in this session or whenever the server already
        // runs the "wtp" scenario.
        if (WtpLoaded || Status?.Scenario == "wtp")
        {
            builder.AddMarkupContent(108, "<a href=\"/runtime\" class=\"btn btn-outline\">▶ Open SCADA runtime</a>\n                ");
            builder.AddMarkupContent(109, "<a href=\"/reports/process\" class=\"btn btn-ghost\">Process reports</a>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(110, "\n    ");
        builder.OpenElement(111, "div");
        builder.AddAttribute(112, "class", "card-body");
        builder.AddAttribute(113, "style", "display:flex;gap:1rem;align-items:center;flex-wrap:wrap;");
        builder.AddMarkupContent(114, "<div style=\"flex:1 1 320px;\"><p style=\"margin:0 0 0.35rem;\"><strong>CIP: Water Filling Plant.</strong> One click loads a complete Clean-In-Place demo:\n                15 live signals (temps, conductivity, flow, tank levels, pumps &amp; valves, step sequencer),\n                an active device configuration, an animated <strong>P&amp;ID screen + trends screen</strong>, and CIP alarm rules.\n            </p>\n            <p style=\"margin:0;font-size:0.8rem;color:var(--text-muted);\">\n                Existing screens/alarms with other names are untouched; your current active configuration is deactivated, not deleted.\n            </p></div>\n        ");
        builder.OpenElement(115, "div");
        builder.AddAttribute(116, "style", "display:flex;gap:0.5rem;align-items:center;");
        builder.OpenElement(117, "button");
        builder.AddAttribute(118, "class", "btn btn-primary");
        builder.AddAttribute(119, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadCipDemo));
        builder.AddAttribute(120, "disabled", Busy);
        if (Busy)
        {
            builder.AddMarkupContent(121, "<span class=\"spinner-sm\"></span>");
        }
        builder.AddMarkupContent(122, "                Load CIP demo\n            ");
        builder.CloseElement();
        // Unlike the water treatment links, this link depends only on the local flag, so it
        // disappears after the page reloads.
        if (CipLoaded)
        {
            builder.AddMarkupContent(123, "<a href=\"/runtime\" class=\"btn btn-outline\">▶ Open SCADA runtime</a>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(124, "\n\n");

        // signals card
        builder.OpenElement(125, "div");
        builder.AddAttribute(126, "class", "glass-card");
        builder.OpenElement(127, "div");
        builder.AddAttribute(128, "class", "card-header");
        builder.AddMarkupContent(129, "<h3>Simulated Signals</h3>\n        ");
        builder.OpenElement(130, "div");
        builder.AddAttribute(131, "style", "display:flex;gap:0.5rem;");
        builder.OpenElement(132, "button");
        builder.AddAttribute(133, "class", "btn btn-ghost btn-sm");
        // Adding a row is local only. It takes effect on the server after Apply changes.
        builder.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddSignal));
        builder.AddContent(135, "+ Add signal");
        builder.CloseElement();
        builder.AddMarkupContent(136, "\n            ");
        builder.OpenElement(137, "button");
        builder.AddAttribute(138, "class", "btn btn-ghost btn-sm");
        // Replaces the editable list with the server's demo set, resetting it from the returned
        // status.
        builder.AddAttribute(139, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadDemo));
        builder.AddAttribute(140, "disabled", Busy);
        builder.AddContent(141, "Load demo set");
        builder.CloseElement();
        builder.AddMarkupContent(142, "\n            ");
        builder.OpenElement(143, "button");
        builder.AddAttribute(144, "class", "btn btn-primary btn-sm");
        // Sends the whole local list. The server's reply then replaces the list, so the table
        // shows what was actually accepted.
        builder.AddAttribute(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplySignals));
        builder.AddAttribute(146, "disabled", Busy);
        builder.AddContent(147, "Apply changes");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(148, "\n    ");
        builder.OpenElement(149, "div");
        builder.AddAttribute(150, "class", "card-body");
        // An empty local list shows the placeholder even if live values exist, because the table
        // rows come only from Signals.
        if (Signals.Count == 0)
        {
            builder.AddMarkupContent(151, "<div class=\"empty-state\"><div class=\"icon\">🎛\uFE0F</div><h3>No signals</h3><p>Add a signal or load the demo set.</p></div>");
        }
        else
        {
            builder.OpenElement(152, "div");
            builder.AddAttribute(153, "class", "data-table-wrapper");
            builder.OpenElement(154, "table");
            builder.AddAttribute(155, "class", "data-table");
            builder.AddMarkupContent(156, "<thead><tr><th>Name</th><th>Addr</th><th>Type</th><th>Generator</th>\n                            <th>Min</th><th>Max</th><th>Period&nbsp;(s)</th><th>Unit</th>\n                            <th>Live value</th><th>Manual override</th><th></th></tr></thead>\n                    ");
            builder.OpenElement(157, "tbody");
            // Every iteration reuses the same sequence numbers. They identify the code position,
            // not the row, so the renderer matches rows by order.
            foreach (var s in Signals)
            {
                // Lookups use the row's current name. If a name was edited and not yet applied, it
                // may not match any server signal, and the cell shows N/A until the changes are
                // applied.
                var live = LiveValue(s.Name);
                var forcing = ForcingName(s.Name);

                builder.OpenElement(158, "tr");

                builder.OpenElement(159, "td");
                builder.OpenElement(160, "input");
                builder.AddAttribute(161, "class", "form-control form-control-sm");
                builder.AddAttribute(162, "style", "width:130px;");
                builder.AddAttribute(163, "value", BindConverter.FormatValue(s.Name));
                // The binder writes directly into this row's SimSignal object. C# gives each
                // foreach iteration its own variable, so each row's lambdas modify their own
                // signal.
                builder.AddAttribute(164, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => s.Name = v, s.Name));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(165, "\n                                ");

                builder.OpenElement(166, "td");
                builder.OpenElement(167, "input");
                builder.AddAttribute(168, "type", "number");
                builder.AddAttribute(169, "class", "form-control form-control-sm");
                builder.AddAttribute(170, "style", "width:64px;");
                builder.AddAttribute(171, "value", BindConverter.FormatValue(s.Address, CultureInfo.InvariantCulture));
                // Addresses are parsed as int with the invariant culture. No range check is done
                // here. Whatever the user types is sent on Apply.
                builder.AddAttribute(172, "onchange", EventCallback.Factory.CreateBinder(this, (int v) => s.Address = v, s.Address, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(173, "\n                                ");

                builder.OpenElement(174, "td");
                builder.OpenElement(175, "select");
                builder.AddAttribute(176, "class", "form-control form-control-sm");
                builder.AddAttribute(177, "style", "width:96px;");
                builder.AddAttribute(178, "value", BindConverter.FormatValue(s.DataType));
                builder.AddAttribute(179, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => s.DataType = v, s.DataType));
                builder.SetUpdatesAttributeName("value");
                foreach (var type in DataTypes)
                {
                    builder.OpenElement(180, "option");
                    builder.AddAttribute(181, "value", type);
                    builder.AddContent(182, type);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(183, "\n                                ");

                builder.OpenElement(184, "td");
                // Model and Input signals are driven by the server's process model, so only a
                // badge is shown. The title explains that Input is written by the operator and
                // read by the model.
                if (ModelGenerators.Contains(s.Generator))
                {
                    var isInput = s.Generator == "Input";
                    builder.OpenElement(185, "span");
                    builder.AddAttribute(186, "class", "badge");
                    builder.AddAttribute(187, "title", isInput ? "Written by the operator (HMI), read by the process model" : "Computed by the process model");
                    builder.AddContent(188, isInput ? "Operator input" : "Process model");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(189, "select");
                    builder.AddAttribute(190, "class", "form-control form-control-sm");
                    builder.AddAttribute(191, "style", "width:118px;");
                    builder.AddAttribute(192, "value", BindConverter.FormatValue(s.Generator));
                    // Picking a generator only changes the local object. The running simulator
                    // keeps its current generator until Apply changes.
                    builder.AddAttribute(193, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => s.Generator = v, s.Generator));
                    builder.SetUpdatesAttributeName("value");
                    foreach (var gen in Generators)
                    {
                        builder.OpenElement(194, "option");
                        builder.AddAttribute(195, "value", gen);
                        builder.AddContent(196, gen);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(197, "\n                                ");

                builder.OpenElement(198, "td");
                builder.OpenElement(199, "input");
                builder.AddAttribute(200, "type", "number");
                // "step" set to "any" lets the browser accept fractional values. The binder then
                // parses them as double using the invariant culture.
                builder.AddAttribute(201, "step", "any");
                builder.AddAttribute(202, "class", "form-control form-control-sm");
                builder.AddAttribute(203, "style", "width:80px;");
                builder.AddAttribute(204, "value", BindConverter.FormatValue(s.Min, CultureInfo.InvariantCulture));
                builder.AddAttribute(205, "onchange", EventCallback.Factory.CreateBinder(this, (double v) => s.Min = v, s.Min, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(206, "\n                                ");

                builder.OpenElement(207, "td");
                builder.OpenElement(208, "input");
                builder.AddAttribute(209, "type", "number");
                builder.AddAttribute(210, "step", "any");
                builder.AddAttribute(211, "class", "form-control form-control-sm");
                builder.AddAttribute(212, "style", "width:80px;");
                builder.AddAttribute(213, "value", BindConverter.FormatValue(s.Max, CultureInfo.InvariantCulture));
                builder.AddAttribute(214, "onchange", EventCallback.Factory.CreateBinder(this, (double v) => s.Max = v, s.Max, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(215, "\n                                ");

                builder.OpenElement(216, "td");
                builder.OpenElement(217, "input");
                builder.AddAttribute(218, "type", "number");
                builder.AddAttribute(219, "step", "any");
                builder.AddAttribute(220, "class", "form-control form-control-sm");
                builder.AddAttribute(221, "style", "width:80px;");
                builder.AddAttribute(222, "value", BindConverter.FormatValue(s.PeriodSec, CultureInfo.InvariantCulture));
                // Period in seconds, stored as a double on the signal. It is sent to the server
                // with the rest of the row on Apply.
                builder.AddAttribute(223, "onchange", EventCallback.Factory.CreateBinder(this, (double v) => s.PeriodSec = v, s.PeriodSec, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(224, "\n                                ");

                builder.OpenElement(225, "td");
                builder.OpenElement(226, "input");
                builder.AddAttribute(227, "class", "form-control form-control-sm");
                builder.AddAttribute(228, "style", "width:80px;");
                builder.AddAttribute(229, "value", BindConverter.FormatValue(s.Unit));
                builder.AddAttribute(230, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => s.Unit = v, s.Unit));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(231, "\n                                ");

                builder.OpenElement(232, "td");
                builder.AddAttribute(233, "class", "value-cell");
                // HasValue is false when the server reported no signal with this name, which shows
                // "N/A" instead of a number.
                if (live.HasValue)
                {
                    builder.OpenElement(234, "span");
                    // A forced value is drawn in bold amber so pinned values stand out from
                    // generated ones.
                    builder.AddAttribute(235, "style", forcing ? "color:#f59e0b;font-weight:700;" : "");
                    // Live values are shown rounded to two decimals. For example, 21.456 appears
                    // as 21.46.
                    builder.AddContent(236, live.Value.ToString("F2"));
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(237, "<span class=\"text-muted\">N/A</span>");
                }
                builder.CloseElement();
                builder.AddMarkupContent(238, "\n                                ");

                builder.OpenElement(239, "td");
                builder.OpenElement(240, "div");
                builder.AddAttribute(241, "style", "display:flex;gap:0.35rem;align-items:center;");
                builder.OpenElement(242, "input");
                builder.AddAttribute(243, "type", "number");
                builder.AddAttribute(244, "step", "any");
                builder.AddAttribute(245, "class", "form-control form-control-sm");
                builder.AddAttribute(246, "style", "width:84px;");
                // The override value is edited locally and read only when Force or Release is
                // clicked. Changing it while forced does not update the server until Force is
                // clicked again.
                builder.AddAttribute(247, "value", BindConverter.FormatValue(s.ManualValue, CultureInfo.InvariantCulture));
                builder.AddAttribute(248, "onchange", EventCallback.Factory.CreateBinder(this, (double v) => s.ManualValue = v, s.ManualValue, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                // The server's forcing set decides the button, not the row's local Manual flag.
                // The button therefore flips after the next status arrives, either from the call's
                // reply or the next poll.
                if (forcing)
                {
                    builder.OpenElement(249, "button");
                    builder.AddAttribute(250, "class", "btn btn-ghost btn-sm");
                    // Each lambda captures its own row's signal, so Release and Force act on the
                    // clicked row even though the table is rebuilt every second.
                    builder.AddAttribute(251, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Release(s)));
                    builder.AddAttribute(252, "title", "Return to generator");
                    builder.AddContent(253, "Release");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(254, "button");
                    builder.AddAttribute(255, "class", "btn btn-outline btn-sm");
                    builder.AddAttribute(256, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Force(s)));
                    builder.AddAttribute(257, "title", "Force this value");
                    builder.AddContent(258, "Force");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(259, "\n                                ");

                builder.OpenElement(260, "td");
                builder.OpenElement(261, "button");
                builder.AddAttribute(262, "class", "btn btn-danger btn-sm");
                // Removes the row by reference from the local list only. The signal stays on the
                // server until Apply changes.
                builder.AddAttribute(263, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveSignal(s)));
                builder.AddMarkupContent(264, "✕");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(265, "\n            ");
            builder.AddMarkupContent(266, "<div class=\"form-hint\" style=\"margin-top:0.5rem;\">\n                Values are <strong>raw register values</strong> (before per-register scaling). Use <strong>Force</strong> to pin a value,\n                handy for pushing a tag past an alarm limit on demand. Structural edits take effect after <strong>Apply changes</strong>.\n            </div>");
        }
        builder.CloseElement();
        builder.CloseElement();

        // provision dialog
        if (ShowProvision)
        {
            // Clicking the dark overlay closes the dialog without provisioning.
            builder.OpenElement(267, "div");
            builder.AddAttribute(268, "class", "modal-overlay");
            builder.AddAttribute(269, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowProvision = false));
            builder.OpenElement(270, "div");
            builder.AddAttribute(271, "class", "modal glass-card");
            // Stopping propagation keeps clicks inside the dialog from reaching the overlay's
            // handler, which would close it.
            builder.AddEventStopPropagationAttribute(272, "onclick", true);
            builder.AddAttribute(273, "style", "max-width:460px;");
            builder.OpenElement(274, "div");
            builder.AddAttribute(275, "class", "modal-header");
            builder.AddMarkupContent(276, "<h3>Create demo device configuration</h3>");
            builder.OpenElement(277, "button");
            builder.AddAttribute(278, "class", "modal-close");
            builder.AddAttribute(279, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowProvision = false));
            builder.AddContent(280, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(281, "\n            ");
            builder.OpenElement(282, "div");
            builder.AddAttribute(283, "class", "modal-body");
            builder.OpenElement(284, "p");
            builder.AddMarkupContent(285, "This creates and activates a device configuration pointing at the simulator\n                   (");
            builder.OpenElement(286, "strong");
            builder.AddContent(287, "127.0.0.1:");
            // Uses the same port choice as the connect card, so the dialog shows the address the
            // new configuration will point at.
            builder.AddContent(288, targetPort);
            builder.CloseElement();
            builder.AddContent(289, ", unit 0).");
            builder.CloseElement();
            builder.AddMarkupContent(290, "\n                ");
            builder.OpenElement(291, "div");
            builder.AddAttribute(292, "class", "alert alert-warning");
            builder.AddAttribute(293, "style", "font-size:0.82rem;");
            builder.AddMarkupContent(294, "\n                    Any existing active configuration will be deactivated (not deleted). Polling restarts against the simulator.\n");
            // This extra sentence appears only when the status shows the simulator stopped.
            if (!running)
            {
                builder.AddMarkupContent(295, "<span><br>The simulator will be started automatically if it isn't already running.</span>");
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(296, "\n            ");
            builder.OpenElement(297, "div");
            builder.AddAttribute(298, "class", "modal-footer");
            builder.OpenElement(299, "button");
            builder.AddAttribute(300, "class", "btn btn-ghost");
            builder.AddAttribute(301, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowProvision = false));
            builder.AddContent(302, "Cancel");
            builder.CloseElement();
            builder.AddMarkupContent(303, "\n                ");
            builder.OpenElement(304, "button");
            builder.AddAttribute(305, "class", "btn btn-primary");
            builder.AddAttribute(306, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Provision));
            // The confirm button is disabled while any Busy action runs, so the dialog cannot
            // start a second provisioning during the first.
            builder.AddAttribute(307, "disabled", Busy);
            builder.AddContent(308, "Create & activate");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    // ──────────────────── data ────────────────────

    private async Task Poll()
    {
        // Timer-driven refresh. Any exception is swallowed, and a failed or empty response leaves
        // the previous state on screen until the next tick.
        try
        {
            var resp = await Api.GetSimulatorStatusAsync();
            // resetSignals is false so the poll refreshes only Live, Forcing and Status, leaving
            // the user's in-progress table edits in place.
            if (resp.Success && resp.Data != null) ApplyStatus(resp.Data, resetSignals: false);
        }
        catch { /* transient */ }
    }

    private async Task Refresh(bool resetSignals)
    {
        // Same request as Poll, but the caller chooses whether to reseed the editable list.
        // OnInitializedAsync is the only caller and passes true.
        try
        {
            var resp = await Api.GetSimulatorStatusAsync();
            if (resp.Success && resp.Data != null) ApplyStatus(resp.Data, resetSignals);
        }
        catch { /* ignored */ }
    }

    private void ApplyStatus(SimulatorStatus st, bool resetSignals)
    {
        // Replaces the status, then rebuilds the lookup tables from it. The markup reads only
        // these fields, so one call updates every dependent part of the page.
        Status = st;
        // ToDictionary throws if two signals share a name when case is ignored. In Poll and
        // Refresh the exception is swallowed. In the action methods it is shown through Flash.
        Live = st.Signals.ToDictionary(s => s.Name, s => s.CurrentValue, StringComparer.OrdinalIgnoreCase);
        // Only signals whose Manual flag is set go into the set, so releasing a signal removes it
        // on the next status.
        Forcing = st.Signals.Where(s => s.Manual).Select(s => s.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Each signal is copied so the editable list never shares objects with the status
        // snapshot. Edits then do not change Status.Signals.
        if (resetSignals) Signals = st.Signals.Select(Copy).ToList();
    }

    /// <summary>
    /// Returns null when the name is not in the latest status, which the markup renders as N/A.
    /// </summary>
    private double? LiveValue(string name) => Live.TryGetValue(name, out var v) ? v : null;
    /// <summary>
    /// Case-insensitive, because Forcing is built with an ordinal ignore-case comparer.
    /// </summary>
    private bool ForcingName(string name) => Forcing.Contains(name);

    // ──────────────────── actions ────────────────────

    private async Task Start()
    {
        // Clearing the alert first means the banner shows only the outcome of this call. Busy
        // disables the other action buttons until finally resets it.
        Busy = true; Alert = null;
        try
        {
            // Starts on the typed port with unit id 0, matching the "unit 0" label next to the
            // input.
            var resp = await Api.StartSimulatorAsync(StartPort, 0);
            Flash(resp.Success, resp.Message);
            // Any returned status is applied even when Success is false, and the editable list is
            // reseeded from the signals the server is now running.
            if (resp.Data != null) ApplyStatus(resp.Data, resetSignals: true);
        }
        catch (Exception ex) { Flash(false, ex.Message); }
        finally { Busy = false; }
    }

    private async Task Stop()
    {
        Busy = true; Alert = null;
        try
        {
            var resp = await Api.StopSimulatorAsync();
            Flash(resp.Success, resp.Message);
            // Stopping keeps the local edits, because resetSignals is false.
            if (resp.Data != null) ApplyStatus(resp.Data, resetSignals: false);
        }
        catch (Exception ex) { Flash(false, ex.Message); }
        finally { Busy = false; }
    }

    /// <summary>
    /// Asks the server to load its demo signal set, then reseeds the table from the returned status
    /// so the new signals become editable.
    /// </summary>
    private async Task LoadDemo()
    {
        Busy = true; Alert = null;
        try
        {
            var resp = await Api.LoadSimulatorDemoAsync();
            Flash(resp.Success, resp.Message);
            if (resp.Data != null) ApplyStatus(resp.Data, resetSignals: true);
        }
        catch (Exception ex) { Flash(false, ex.Message); }
        finally { Busy = false; }
    }

    /// <summary>
    /// Sends every local signal, including removed-free and newly added rows, as the full signal
    /// list.
    /// </summary>
    private async Task ApplySignals()
    {
        Busy = true; Alert = null;
        try
        {
            var resp = await Api.SetSimulatorSignalsAsync(Signals);
            // A null server message falls back to "Applied" so the banner always has text after a
            // successful round trip.
            Flash(resp.Success, resp.Message ?? "Applied");
            // Reseeds the table from the server's reply, so the rows show the server's normalized
            // values rather than what was typed.
            if (resp.Data != null) ApplyStatus(resp.Data, resetSignals: true);
        }
        catch (Exception ex) { Flash(false, ex.Message); }
        finally { Busy = false; }
    }

    /// <summary>
    /// Pins the row's current manual value on the server. Busy is not used, so the table stays
    /// interactive during the call.
    /// </summary>
    private async Task Force(SimSignal s)
    {
        try
        {
            var resp = await Api.SetSimulatorManualAsync(s.Name, true, s.ManualValue);
            if (resp.Data != null) ApplyStatus(resp.Data, resetSignals: false);
            // The confirmation appears whenever the call returns without throwing, and it shows
            // the value that was sent.
            Flash(true, $"Forcing {s.Name} = {s.ManualValue}");
        }
        catch (Exception ex) { Flash(false, ex.Message); }
    }

    /// <summary>
    /// Clears forcing for this name. The current manual value is still sent, but with the flag
    /// false so the generator resumes.
    /// </summary>
    private async Task Release(SimSignal s)
    {
        try
        {
            var resp = await Api.SetSimulatorManualAsync(s.Name, false, s.ManualValue);
            if (resp.Data != null) ApplyStatus(resp.Data, resetSignals: false);
            Flash(true, $"Released {s.Name}");
        }
        catch (Exception ex) { Flash(false, ex.Message); }
    }

    private void AddSignal()
    {
        // The next address is two past the highest existing one, or 0 for an empty list. For
        // example, with addresses 0, 2 and 10, the new row gets 12. Two registers fit the default
        // Float32 type.
        var nextAddr = Signals.Count == 0 ? 0 : Signals.Max(x => x.Address) + 2;
        // The default name uses the count plus one. For example, with three rows the new one is
        // "Signal4", which can repeat an existing name after rows were removed.
        Signals.Add(new SimSignal
        {
            Name = $"Signal{Signals.Count + 1}",
            Address = nextAddr,
            DataType = "Float32",
            Generator = "Sine",
            Min = 0,
            Max = 100,
            PeriodSec = 30
        });
    }

    /// <summary>
    /// Local removal only. The server still has the signal until ApplySignals sends the shortened
    /// list.
    /// </summary>
    private void RemoveSignal(SimSignal s) => Signals.Remove(s);

    private void AskProvision() => ShowProvision = true;

    /// <summary>
    /// Provisions the water treatment scenario. The flag is set and the status applied only on
    /// success, so a failed load leaves the table and links as they were.
    /// </summary>
    private async Task LoadWtpDemo()
    {
        Busy = true; Alert = null;
        try
        {
            // The returned status, if any, reseeds the editable list with the scenario's signals.
            var resp = await Api.ProvisionWaterTreatmentDemoAsync();
            Flash(resp.Success, resp.Message);
            if (resp.Success)
            {
                WtpLoaded = true;
                if (resp.Data != null) ApplyStatus(resp.Data, resetSignals: true);
            }
        }
        catch (Exception ex) { Flash(false, ex.Message); }
        finally { Busy = false; }
    }

    /// <summary>
    /// Same flow as the water treatment load, but for the CIP scenario. Its runtime link depends
    /// only on CipLoaded.
    /// </summary>
    private async Task LoadCipDemo()
    {
        Busy = true; Alert = null;
        try
        {
            var resp = await Api.ProvisionCipDemoAsync();
            Flash(resp.Success, resp.Message);
            if (resp.Success)
            {
                CipLoaded = true;
                if (resp.Data != null) ApplyStatus(resp.Data, resetSignals: true);
            }
        }
        catch (Exception ex) { Flash(false, ex.Message); }
        finally { Busy = false; }
    }

    /// <summary>
    /// Creates and activates the demo device configuration. No status is applied here, so the page
    /// picks up any simulator change on the next poll.
    /// </summary>
    private async Task Provision()
    {
        Busy = true; Alert = null;
        try
        {
            var resp = await Api.ProvisionSimulatorConfigAsync();
            // A null message falls back to "Provisioned".
            Flash(resp.Success, resp.Message ?? "Provisioned");
            // The dialog closes whenever the call returns, whatever its Success value. If it
            // throws, the dialog stays open with the error banner behind it.
            ShowProvision = false;
        }
        catch (Exception ex) { Flash(false, ex.Message); }
        finally { Busy = false; }
    }

    // ──────────────────── helpers ────────────────────

    private void Flash(bool ok, string msg) { AlertOk = ok; Alert = msg; }

    /// <summary>
    /// Days fold into the hour count because TotalHours is truncated rather than using Hours. For
    /// example, 3725 s gives "1h 2m", 90000 s gives "25h 0m", 125 s gives "2m 5s", and 42 s gives
    /// "42s".
    /// </summary>
    private static string FormatUptime(double seconds)
    {
        var ts = TimeSpan.FromSeconds(seconds);
        if (ts.TotalHours >= 1) return $"{(int)ts.TotalHours}h {ts.Minutes}m";
        if (ts.TotalMinutes >= 1) return $"{ts.Minutes}m {ts.Seconds}s";
        return $"{ts.Seconds}s";
    }

    /// <summary>
    /// Copies each field one by one so the editable rows are separate objects from the status
    /// snapshot. CurrentValue and Manual are copied too, even though the table reads live values
    /// from Live and Forcing.
    /// </summary>
    private static SimSignal Copy(SimSignal s) => new()
    {
        Name = s.Name,
        Address = s.Address,
        DataType = s.DataType,
        Generator = s.Generator,
        Min = s.Min,
        Max = s.Max,
        PeriodSec = s.PeriodSec,
        Unit = s.Unit,
        Manual = s.Manual,
        ManualValue = s.ManualValue,
        CurrentValue = s.CurrentValue
    };

    /// <summary>
    /// Stops the one-second poller when the component is torn down, so no further ticks call
    /// StateHasChanged on a disposed component. Null when initialization never reached timer
    /// creation.
    /// </summary>
    public void Dispose() => _timer?.Dispose();
}
