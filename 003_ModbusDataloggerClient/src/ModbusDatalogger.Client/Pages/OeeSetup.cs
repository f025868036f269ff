/*
 * Renders a tabbed editor, for signed-in users, for the production data behind OEE: line settings,
 * shifts with working days and breaks, calendar exceptions, downtime reasons, products and
 * critical parameters. OnInitializedAsync reads the Admin role, loads the line settings and then
 * calls ReloadAll to fill the five lists through ApiClient. Each render builds only the selected
 * tab, with inputs bound straight onto the loaded objects, so edits change memory only. A Save or
 * Delete button sends one object through Do, which sets Busy, shows the response as an alert and,
 * on success, reloads every list from the server.
 */
#pragma warning disable 1591

namespace ModbusDatalogger.Client.Pages
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Authorization;
    using Microsoft.AspNetCore.Components.Forms;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.JSInterop;
    using ModbusDatalogger.Contracts;
    using ModbusDatalogger.Client;
    using ModbusDatalogger.Client.Components;
    using ModbusDatalogger.Client.Services;
    using ModbusDatalogger.Client.Layout;

    /// <summary>
    /// Any authenticated user can open this route. Admin rights are checked separately, through the
    /// Admin role in OnInitializedAsync, and they only decide which notice and which Save, Add and
    /// Delete buttons are rendered.
    /// </summary>
    [Authorize]
    [Layout(typeof(EngineeringLayout))]
    [Route("/oee/setup")]
    public class OeeSetup : ComponentBase
    {
        /// <summary>
        /// Used once, during initialization, to read the tag catalog.
        /// </summary>
        [Inject] private TagCatalogService Catalog { get; set; } = null!;
        /// <summary>
        /// Every read and write of the master data on this page goes through this client. The
        /// responses expose Data, plus Success and Message for writes.
        /// </summary>
        [Inject] private ApiClient Api { get; set; } = null!;
        /// <summary>
        /// Can be null when nothing cascades an authentication state. In that case the role check
        /// is skipped and IsAdmin stays false.
        /// </summary>
        [CascadingParameter] private Task<AuthenticationState>? AuthState { get; set; }

        /// <summary>
        /// Starts false. Blazor can render while OnInitializedAsync is still awaiting, so the
        /// read-only notice can show briefly before the role check finishes.
        /// </summary>
        private bool IsAdmin = false;
        /// <summary>
        /// True while Do waits on the server. Buttons that bind their disabled attribute to this
        /// flag cannot start another call until the current one finishes.
        /// </summary>
        private bool Busy = false;
        /// <summary>
        /// The alert text is shown above the tabs whenever it is non-empty. Show sets it, and it
        /// stays until the next Show.
        /// </summary>
        private string? Alert = null;
        /// <summary>
        /// Picks the success or error style for the current alert.
        /// </summary>
        private bool AlertOk = false;
        /// <summary>
        /// Holds the key of the selected tab. It must equal one of the keys in Tabs; any other
        /// value matches no case in the switch, so no tab body is rendered.
        /// </summary>
        private string Tab = "line";
        /// <summary>
        /// Stays null until initialization loads or creates it. While it is null the "line" tab
        /// renders nothing, and the Save line settings button is never built.
        /// </summary>
        private OeeSettings? Settings = null;

        /// <summary>
        /// Receives the names of every non-system tag in the catalog at initialization. It stays
        /// empty if that call throws.
        /// </summary>
        private List<string> Tags = new();
        /// <summary>
        /// ReloadAll replaces this list and the four below it with new instances. The render
        /// methods bind inputs directly to their items, so edits change these objects in place.
        /// </summary>
        private List<ShiftDef> Shifts = new();
        private List<CalendarEntry> Calendar = new();
        private List<DowntimeReason> Reasons = new();
        private List<ProductDef> Products = new();
        private List<CriticalParameterDef> Params = new();
        /// <summary>
        /// Draft for the add-exception form. It is kept apart from Calendar so typing into the form
        /// never changes a row in the table. A new draft is created after every add attempt.
        /// </summary>
        private CalendarEntry NewEx = NewException();

        /// <summary>
        /// Each pair is a key and a button label. The array order sets the order of the tab
        /// buttons, and every key must match a case in the BuildRenderTree switch.
        /// </summary>
        private static readonly (string, string)[] Tabs = new (string, string)[]
        {
            ("line",    "Line & counters"),
            ("shifts",  "Shift calendar"),
            ("calendar","Holidays & exceptions"),
            ("reasons", "Downtime reasons"),
            ("products","Products / SKUs"),
            ("params",  "Critical parameters"),
        };
        /// <summary>
        /// Index i names the day whose bit is 1 &lt;&lt; i in a shift's DaysMask. Sunday comes
        /// first, as in the System.DayOfWeek numbering, so Sunday is bit 1 and Saturday is bit 64.
        /// </summary>
        private static readonly string[] DayNames = { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };
        /// <summary>
        /// Options for the downtime reason Category select. Calendar exceptions use their own
        /// shorter list, built inline in RenderCalendar.
        /// </summary>
        private static readonly string[] Categories = { "Breakdown", "Changeover", "Material", "Quality", "Operator", "Utility", "Starved", "Blocked", "Cleaning", "PlannedMaintenance", "Break", "NoOrders", "Other" };

        /// <summary>
        /// Builds a fresh draft from midnight tomorrow to midnight the day after, in local time.
        /// For example, if today is day D, the draft runs from D+1 00:00 to D+2 00:00 with category
        /// Holiday.
        /// </summary>
        private static CalendarEntry NewException() => new()
        {
            StartUtc = DateTime.Today.AddDays(1),
            EndUtc = DateTime.Today.AddDays(2),
            Category = "Holiday",
        };

        /// <summary>
        /// Builds the page title, the optional alert, the read-only notice for non-admins, the tab
        /// strip and then only the body of the selected tab. Each sequence number is fixed to one
        /// source position, so Blazor's diff can match frames between renders. Loops reuse the same
        /// numbers because every iteration emits the same structure.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Production model | WELVOTIA Engineering")));
            builder.CloseComponent();

            // The alert element is emitted only when there is text to show. role="status" lets
            // assistive technology announce it.
            if (!string.IsNullOrEmpty(Alert))
            {
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "alert " + (AlertOk ? "alert-success" : "alert-error"));
                builder.AddAttribute(5, "role", "status");
                builder.AddContent(6, Alert);
                builder.CloseElement();
            }

            // Non-admins see this notice. Admin-only buttons are left out further down in each
            // tab.
            if (!IsAdmin)
            {
                builder.AddMarkupContent(7, "<div class=\"alert alert-info\">Production master data is maintained by administrators. You are viewing it read-only.</div>");
            }

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "tabs");
            builder.AddAttribute(10, "role", "tablist");
            // Each tuple is split into its key and label. The key drives both the active class and
            // aria-selected.
            foreach (var (key, label) in Tabs)
            {
                builder.OpenElement(11, "button");
                builder.AddAttribute(12, "class", "tab-item " + (Tab == key ? "active" : ""));
                builder.AddAttribute(13, "role", "tab");
                builder.AddAttribute(14, "aria-selected", Tab == key);
                // A C# foreach gives each iteration its own key variable, so each button's lambda
                // selects its own tab. Because the callback is created with this component as
                // receiver, Blazor re-renders the page after Tab changes.
                builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Tab = key));
                builder.AddContent(16, label);
                builder.CloseElement();
            }
            builder.CloseElement();

            switch (Tab)
            {
                case "line":
                    // Guards against rendering the line form before Settings has been loaded or
                    // defaulted.
                    if (Settings != null) RenderLine(builder, Settings);
                    break;
                case "shifts":
                    RenderShifts(builder);
                    break;
                case "calendar":
                    RenderCalendar(builder);
                    break;
                case "reasons":
                    RenderReasons(builder);
                    break;
                case "products":
                    RenderProducts(builder);
                    break;
                case "params":
                    RenderParams(builder);
                    break;
            }
        }

        /// <summary>
        /// Renders the line settings form bound onto the given settings object. Every change is
        /// written into Settings at once, but nothing reaches the server until SaveLine runs.
        /// </summary>
        private void RenderLine(RenderTreeBuilder builder, OeeSettings settings)
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "glass-card");
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "card-body");

            builder.OpenElement(21, "label");
            builder.AddAttribute(22, "class", "form-check");
            builder.OpenElement(23, "input");
            builder.AddAttribute(24, "type", "checkbox");
            // Only this Enabled checkbox is disabled for non-admins. The other inputs in this form
            // still accept edits; what non-admins lack is the Save button.
            builder.AddAttribute(25, "disabled", !IsAdmin);
            // Two-way binding: FormatValue writes the current bool into "checked", and
            // CreateBinder parses the changed value back into settings.Enabled.
            builder.AddAttribute(26, "checked", BindConverter.FormatValue(settings.Enabled));
            builder.AddAttribute(27, "onchange", EventCallback.Factory.CreateBinder(this, __value => settings.Enabled = __value, settings.Enabled));
            // Tells the renderer that the change event updates "checked", so the diff treats the
            // DOM's own value as current and does not overwrite it.
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddContent(28, " ");
            builder.AddMarkupContent(29, "<span>Enable OEE</span>");
            builder.CloseElement();
            builder.AddMarkupContent(30, "\n");

            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "form-row");

            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "form-group");
            builder.AddMarkupContent(35, "<label class=\"form-label\">Line name</label>");
            builder.OpenElement(36, "input");
            builder.AddAttribute(37, "class", "form-control form-control-sm");
            builder.AddAttribute(38, "value", BindConverter.FormatValue(settings.LineName));
            builder.AddAttribute(39, "onchange", EventCallback.Factory.CreateBinder(this, __value => settings.LineName = __value, settings.LineName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(40, "\n");

            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "form-group");
            builder.AddMarkupContent(43, "<label class=\"form-label\">Default ideal rate (units / minute)</label>");
            builder.OpenElement(44, "input");
            builder.AddAttribute(45, "type", "number");
            builder.AddAttribute(46, "step", "any");
            builder.AddAttribute(47, "class", "form-control form-control-sm");
            // Number inputs always use a dot as the decimal mark, so formatting and parsing use
            // the invariant culture to avoid misreading under a comma-decimal culture.
            builder.AddAttribute(48, "value", BindConverter.FormatValue(settings.IdealRatePerMin, CultureInfo.InvariantCulture));
            builder.AddAttribute(49, "onchange", EventCallback.Factory.CreateBinder(this, __value => settings.IdealRatePerMin = __value, settings.IdealRatePerMin, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(50, "<div class=\"form-hint\">Used when no batch with a product is running.</div>");
            builder.CloseElement();
            builder.AddMarkupContent(51, "\n");

            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "form-group");
            builder.AddMarkupContent(54, "<label class=\"form-label\">OEE target (%)</label>");
            builder.OpenElement(55, "input");
            builder.AddAttribute(56, "type", "number");
            builder.AddAttribute(57, "step", "1");
            builder.AddAttribute(58, "class", "form-control form-control-sm");
            // TargetOee is stored as a fraction and shown as a percentage. A stored 0.85 is
            // displayed as about 85.
            builder.AddAttribute(59, "value", settings.TargetOee * 100d);
            // The typed percentage goes through Parse and is divided by 100. Typing 90 stores 0.9,
            // and text that does not parse becomes 0, which stores a target of 0.
            builder.AddAttribute(60, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => settings.TargetOee = Parse(e.Value) / 100d));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(61, "\n");

            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "form-row");

            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "form-group");
            builder.AddMarkupContent(66, "<label class=\"form-label\">Running tag (≥ 0.5 = running)</label>\n");
            builder.OpenComponent<TagPicker>(67);
            builder.AddComponentParameter(68, "NumericOnly", true);
            builder.AddComponentParameter(69, "IncludeSystem", false);
            builder.AddComponentParameter(70, "InputClass", "form-control-sm");
            builder.AddComponentParameter(71, "AriaLabel", "RunningTag");
            // TagPicker is bound through the Value and ValueChanged pair. Each selection writes
            // the chosen tag name into settings.RunningTag.
            builder.AddComponentParameter(72, "Value", settings.RunningTag);
            builder.AddComponentParameter(73, "ValueChanged", EventCallback.Factory.Create<string>(this, (string __value) => settings.RunningTag = __value));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(74, "\n");

            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "form-group");
            builder.AddMarkupContent(77, "<label class=\"form-label\">Piece counter tag (cumulative)</label>\n");
            builder.OpenComponent<TagPicker>(78);
            builder.AddComponentParameter(79, "NumericOnly", true);
            builder.AddComponentParameter(80, "IncludeSystem", false);
            builder.AddComponentParameter(81, "InputClass", "form-control-sm");
            builder.AddComponentParameter(82, "AriaLabel", "CountTag");
            builder.AddComponentParameter(83, "Value", settings.CountTag);
            builder.AddComponentParameter(84, "ValueChanged", EventCallback.Factory.Create<string>(this, (string __value) => settings.CountTag = __value));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(85, "\n");

            builder.OpenElement(86, "div");
            builder.AddAttribute(87, "class", "form-group");
            builder.AddMarkupContent(88, "<label class=\"form-label\">Reject counter tag (optional)</label>\n");
            builder.OpenComponent<TagPicker>(89);
            builder.AddComponentParameter(90, "NumericOnly", true);
            builder.AddComponentParameter(91, "IncludeSystem", false);
            builder.AddComponentParameter(92, "InputClass", "form-control-sm");
            builder.AddComponentParameter(93, "AriaLabel", "RejectTag");
            builder.AddComponentParameter(94, "Value", settings.RejectTag);
            builder.AddComponentParameter(95, "ValueChanged", EventCallback.Factory.Create<string>(this, (string __value) => settings.RejectTag = __value));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(96, "\n");

            builder.OpenElement(97, "div");
            builder.AddAttribute(98, "class", "form-row");

            builder.OpenElement(99, "div");
            builder.AddAttribute(100, "class", "form-group");
            builder.AddMarkupContent(101, "<label class=\"form-label\">The piece counter counts…</label>\n");
            builder.OpenElement(102, "select");
            builder.AddAttribute(103, "class", "form-control form-control-sm");
            // The option values "Total" and "Good" are the strings written into CounterMode. The
            // option labels describe how good and reject units are derived in each mode.
            builder.AddAttribute(104, "value", BindConverter.FormatValue(settings.CounterMode));
            builder.AddAttribute(105, "onchange", EventCallback.Factory.CreateBinder(this, __value => settings.CounterMode = __value, settings.CounterMode));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(106, "option");
            builder.AddAttribute(107, "value", "Total");
            builder.AddMarkupContent(108, "every unit (good = total − rejects)");
            builder.CloseElement();
            builder.AddMarkupContent(109, "\n");
            builder.OpenElement(110, "option");
            builder.AddAttribute(111, "value", "Good");
            builder.AddContent(112, "good units only (total = good + rejects)");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(113, "\n");

            builder.OpenElement(114, "div");
            builder.AddAttribute(115, "class", "form-group");
            builder.AddMarkupContent(116, "<label class=\"form-label\">PLC counter width</label>\n");
            builder.OpenElement(117, "select");
            builder.AddAttribute(118, "class", "form-control form-control-sm");
            // The options send "0", "16" or "32". The binder converts the selected string back to
            // the type of CounterBits.
            builder.AddAttribute(119, "value", BindConverter.FormatValue(settings.CounterBits));
            builder.AddAttribute(120, "onchange", EventCallback.Factory.CreateBinder(this, __value => settings.CounterBits = __value, settings.CounterBits));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(121, "option");
            builder.AddAttribute(122, "value", "0");
            builder.AddContent(123, "Unknown (treat large drops as resets)");
            builder.CloseElement();
            builder.AddMarkupContent(124, "\n");
            builder.OpenElement(125, "option");
            builder.AddAttribute(126, "value", "16");
            builder.AddContent(127, "16-bit (wraps at 65 536)");
            builder.CloseElement();
            builder.AddMarkupContent(128, "\n");
            builder.OpenElement(129, "option");
            builder.AddAttribute(130, "value", "32");
            builder.AddContent(131, "32-bit (wraps at 4 294 967 296)");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(132, "\n");

            builder.OpenElement(133, "div");
            builder.AddAttribute(134, "class", "form-group");
            builder.AddMarkupContent(135, "<label class=\"form-label\">Minimum stop (s); shorter stops are micro-stops</label>");
            builder.OpenElement(136, "input");
            builder.AddAttribute(137, "type", "number");
            builder.AddAttribute(138, "class", "form-control form-control-sm");
            // MinStopSeconds is bound as a number with the invariant culture, like the other
            // numeric inputs.
            builder.AddAttribute(139, "value", BindConverter.FormatValue(settings.MinStopSeconds, CultureInfo.InvariantCulture));
            builder.AddAttribute(140, "onchange", EventCallback.Factory.CreateBinder(this, __value => settings.MinStopSeconds = __value, settings.MinStopSeconds, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(141, "<div class=\"form-hint\">Micro-stops count as speed loss, not downtime.</div>");
            builder.CloseElement();

            builder.CloseElement();

            // Only admins get the save button. It is disabled while any Do call is running.
            if (IsAdmin)
            {
                builder.OpenElement(142, "button");
                builder.AddAttribute(143, "class", "btn btn-primary btn-sm");
                // Sends the whole Settings object in a single call. See SaveLine for why the other
                // lists are not reloaded afterwards.
                builder.AddAttribute(144, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveLine));
                builder.AddAttribute(145, "disabled", Busy);
                builder.AddContent(146, "Save line settings");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders one editable block for each shift, then the buttons for adding shifts. All
        /// inputs change the ShiftDef objects in Shifts directly, and each shift is saved
        /// separately with its own button.
        /// </summary>
        private void RenderShifts(RenderTreeBuilder builder)
        {
            builder.OpenElement(147, "div");
            builder.AddAttribute(148, "class", "glass-card");
            builder.OpenElement(149, "div");
            builder.AddAttribute(150, "class", "card-body");
            builder.AddMarkupContent(151, "<p class=\"text-muted\" style=\"font-size:0.82rem;margin-top:0;\">Time outside every shift, planned breaks and calendar exceptions is <strong>planned non-production time</strong>. It does not count against Availability. With no shifts defined, the whole calendar is planned production time.</p>");

            // The lambdas inside capture s, so each callback edits its own shift even though all
            // blocks share the same sequence numbers.
            foreach (var s in Shifts)
            {
                builder.OpenElement(152, "div");
                builder.AddAttribute(153, "class", "config-section");
                builder.AddAttribute(154, "style", "border:1px solid var(--border);border-radius:8px;padding:0.75rem;margin-bottom:0.75rem;");

                builder.OpenElement(155, "div");
                builder.AddAttribute(156, "class", "form-row");

                builder.OpenElement(157, "div");
                builder.AddAttribute(158, "class", "form-group");
                builder.AddMarkupContent(159, "<label class=\"form-label\">Shift</label>");
                builder.OpenElement(160, "input");
                builder.AddAttribute(161, "class", "form-control form-control-sm");
                builder.AddAttribute(162, "value", BindConverter.FormatValue(s.Name));
                builder.AddAttribute(163, "onchange", EventCallback.Factory.CreateBinder(this, __value => s.Name = __value, s.Name));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(164, "\n");

                builder.OpenElement(165, "div");
                builder.AddAttribute(166, "class", "form-group");
                builder.AddMarkupContent(167, "<label class=\"form-label\">Crew</label>");
                builder.OpenElement(168, "input");
                builder.AddAttribute(169, "class", "form-control form-control-sm");
                builder.AddAttribute(170, "value", BindConverter.FormatValue(s.CrewName));
                builder.AddAttribute(171, "onchange", EventCallback.Factory.CreateBinder(this, __value => s.CrewName = __value, s.CrewName));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(172, "\n");

                builder.OpenElement(173, "div");
                builder.AddAttribute(174, "class", "form-group");
                builder.AddMarkupContent(175, "<label class=\"form-label\">Start (HH:mm)</label>");
                builder.OpenElement(176, "input");
                builder.AddAttribute(177, "type", "time");
                builder.AddAttribute(178, "class", "form-control form-control-sm");
                // The time input gives and takes HH:mm strings, so StartTime is passed through
                // without a converter.
                builder.AddAttribute(179, "value", s.StartTime);
                // If the change carries no value, the previous StartTime is kept rather than being
                // set to null.
                builder.AddAttribute(180, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => s.StartTime = e.Value?.ToString() ?? s.StartTime));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(181, "\n");

                builder.OpenElement(182, "div");
                builder.AddAttribute(183, "class", "form-group");
                builder.AddMarkupContent(184, "<label class=\"form-label\">End (HH:mm)</label>");
                builder.OpenElement(185, "input");
                builder.AddAttribute(186, "type", "time");
                builder.AddAttribute(187, "class", "form-control form-control-sm");
                builder.AddAttribute(188, "value", s.EndTime);
                // Same rule as the start time: a null value leaves EndTime unchanged.
                builder.AddAttribute(189, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => s.EndTime = e.Value?.ToString() ?? s.EndTime));
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.AddMarkupContent(190, "\n");

                builder.OpenElement(191, "div");
                builder.AddAttribute(192, "style", "display:flex;gap:0.4rem;flex-wrap:wrap;align-items:center;margin-bottom:0.5rem;");
                builder.AddAttribute(193, "role", "group");
                builder.AddAttribute(194, "aria-label", "Working days");
                // Builds one chip for each weekday from the bits of DaysMask. For example, a mask
                // of 62 (2+4+8+16+32) turns on Mon to Fri, leaving Sun and Sat dimmed and
                // unchecked.
                for (int i = 0; i < 7; i++)
                {
                    // This is a new local on every pass. The onchange lambda must capture it
                    // rather than i, because the loop variable i of a for statement is shared by
                    // all iterations and ends at 7.
                    int bit = 1 << i;
                    bool on = (s.DaysMask & bit) != 0;
                    builder.OpenElement(195, "label");
                    builder.AddAttribute(196, "class", "tag-chip");
                    // A checked day is drawn at full opacity and an unchecked one at 0.45, so the
                    // working days stand out.
                    builder.AddAttribute(197, "style", "cursor:pointer;opacity:" + (on ? 1d : 0.45).ToString() + ";");
                    builder.OpenElement(198, "input");
                    builder.AddAttribute(199, "type", "checkbox");
                    builder.AddAttribute(200, "style", "margin-right:4px;");
                    builder.AddAttribute(201, "checked", on);
                    // The checkbox's new value is passed to ToggleDay, which sets or clears only
                    // this day's bit and leaves the others as they are.
                    builder.AddAttribute(202, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => ToggleDay(s, bit, e.Value)));
                    builder.CloseElement();
                    builder.AddContent(203, DayNames[i]);
                    builder.CloseElement();
                }
                builder.OpenElement(204, "label");
                builder.AddAttribute(205, "class", "form-check");
                builder.AddAttribute(206, "style", "margin-left:auto;");
                builder.OpenElement(207, "input");
                builder.AddAttribute(208, "type", "checkbox");
                // The shift's Enabled flag uses the standard checkbox binder, with
                // SetUpdatesAttributeName on "checked".
                builder.AddAttribute(209, "checked", BindConverter.FormatValue(s.Enabled));
                builder.AddAttribute(210, "onchange", EventCallback.Factory.CreateBinder(this, __value => s.Enabled = __value, s.Enabled));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddContent(211, " ");
                builder.AddMarkupContent(212, "<span>Enabled</span>");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(213, "\n");

                builder.OpenElement(214, "div");
                builder.AddAttribute(215, "style", "font-size:0.8rem;");
                builder.AddMarkupContent(216, "<strong>Planned breaks</strong>");
                // Lists the shift's breaks. Each row edits its ShiftBreak in place, and the
                // changes are sent only when the whole shift is saved.
                foreach (var br in s.Breaks)
                {
                    builder.OpenElement(217, "div");
                    builder.AddAttribute(218, "class", "form-row");
                    builder.AddAttribute(219, "style", "margin-top:4px;");

                    builder.OpenElement(220, "div");
                    builder.AddAttribute(221, "class", "form-group");
                    builder.OpenElement(222, "input");
                    builder.AddAttribute(223, "class", "form-control form-control-sm");
                    builder.AddAttribute(224, "aria-label", "Break name");
                    builder.AddAttribute(225, "value", BindConverter.FormatValue(br.Name));
                    builder.AddAttribute(226, "onchange", EventCallback.Factory.CreateBinder(this, __value => br.Name = __value, br.Name));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(227, "\n");

                    builder.OpenElement(228, "div");
                    builder.AddAttribute(229, "class", "form-group");
                    builder.OpenElement(230, "input");
                    builder.AddAttribute(231, "type", "number");
                    builder.AddAttribute(232, "class", "form-control form-control-sm");
                    builder.AddAttribute(233, "aria-label", "Minutes after shift start");
                    // OffsetMinutes counts minutes from the shift's start time, as the hint says;
                    // 240 means four hours in.
                    builder.AddAttribute(234, "value", BindConverter.FormatValue(br.OffsetMinutes, CultureInfo.InvariantCulture));
                    builder.AddAttribute(235, "onchange", EventCallback.Factory.CreateBinder(this, __value => br.OffsetMinutes = __value, br.OffsetMinutes, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.AddMarkupContent(236, "<div class=\"form-hint\">min after start</div>");
                    builder.CloseElement();
                    builder.AddMarkupContent(237, "\n");

                    builder.OpenElement(238, "div");
                    builder.AddAttribute(239, "class", "form-group");
                    builder.OpenElement(240, "input");
                    builder.AddAttribute(241, "type", "number");
                    builder.AddAttribute(242, "class", "form-control form-control-sm");
                    builder.AddAttribute(243, "aria-label", "Duration in minutes");
                    builder.AddAttribute(244, "value", BindConverter.FormatValue(br.DurationMinutes, CultureInfo.InvariantCulture));
                    builder.AddAttribute(245, "onchange", EventCallback.Factory.CreateBinder(this, __value => br.DurationMinutes = __value, br.DurationMinutes, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.AddMarkupContent(246, "<div class=\"form-hint\">duration (min)</div>");
                    builder.CloseElement();
                    builder.AddMarkupContent(247, "\n");

                    builder.OpenElement(248, "div");
                    builder.AddAttribute(249, "class", "form-group");
                    builder.AddAttribute(250, "style", "flex:0 0 auto;");
                    builder.OpenElement(251, "button");
                    builder.AddAttribute(252, "class", "btn btn-ghost btn-sm");
                    // Removes this break from the in-memory list by reference. The server copy
                    // keeps it until Save shift sends the shortened list.
                    builder.AddAttribute(253, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => s.Breaks.Remove(br)));
                    builder.AddAttribute(254, "aria-label", "Remove break");
                    builder.AddMarkupContent(255, "✕");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.OpenElement(256, "button");
                builder.AddAttribute(257, "class", "btn btn-ghost btn-sm");
                // A new break starts four hours into the shift and lasts 30 minutes. Like removal,
                // it is stored only when the shift is saved.
                builder.AddAttribute(258, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => s.Breaks.Add(new ShiftBreak { Name = "Break", OffsetMinutes = 240, DurationMinutes = 30 })));
                builder.AddContent(259, "+ break");
                builder.CloseElement();
                builder.CloseElement();

                // Only admins get Save and Delete for a shift, and both are disabled while Busy.
                if (IsAdmin)
                {
                    builder.OpenElement(260, "div");
                    builder.AddAttribute(261, "style", "display:flex;gap:0.5rem;margin-top:0.5rem;");
                    builder.OpenElement(262, "button");
                    builder.AddAttribute(263, "class", "btn btn-primary btn-sm");
                    // Saves this one shift. On success Do reloads every list, which replaces
                    // Shifts with the server's copy.
                    builder.AddAttribute(264, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveShift(s)));
                    builder.AddAttribute(265, "disabled", Busy);
                    builder.AddContent(266, "Save shift");
                    builder.CloseElement();
                    // A Delete button appears only when Id is above zero. Shifts added on this
                    // page get no Id here, so they offer only Save until a reload returns them
                    // from the server.
                    if (s.Id > 0)
                    {
                        builder.OpenElement(267, "button");
                        builder.AddAttribute(268, "class", "btn btn-danger btn-sm");
                        builder.AddAttribute(269, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteShift(s)));
                        builder.AddAttribute(270, "disabled", Busy);
                        builder.AddContent(271, "Delete");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            // Adding a shift only appends a local ShiftDef; nothing is stored until its Save
            // button is used.
            if (IsAdmin)
            {
                builder.OpenElement(272, "button");
                builder.AddAttribute(273, "class", "btn btn-ghost btn-sm");
                builder.AddAttribute(274, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddShift));
                builder.AddContent(275, "+ Add shift");
                builder.CloseElement();
                builder.AddMarkupContent(276, "\n");
                builder.OpenElement(277, "button");
                builder.AddAttribute(278, "class", "btn btn-ghost btn-sm");
                builder.AddAttribute(279, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddThreeShifts));
                // The quick-start button stays disabled once any shift exists, even an unsaved
                // one, so the three default shifts are offered only on an empty list.
                builder.AddAttribute(280, "disabled", Shifts.Count > 0);
                builder.AddMarkupContent(281, "Quick start: 3 × 8 h shifts");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders the add-exception form for admins, then a read-only table of the stored
        /// exceptions. The form edits NewEx, not the table rows.
        /// </summary>
        private void RenderCalendar(RenderTreeBuilder builder)
        {
            builder.OpenElement(282, "div");
            builder.AddAttribute(283, "class", "glass-card");
            builder.OpenElement(284, "div");
            builder.AddAttribute(285, "class", "card-body");
            builder.AddMarkupContent(286, "<p class=\"text-muted\" style=\"font-size:0.82rem;margin-top:0;\">One-off planned non-production windows: public holidays, no orders, planned maintenance, trials.</p>");

            if (IsAdmin)
            {
                builder.OpenElement(287, "div");
                builder.AddAttribute(288, "class", "form-row");

                builder.OpenElement(289, "div");
                builder.AddAttribute(290, "class", "form-group");
                builder.AddMarkupContent(291, "<label class=\"form-label\">From</label>");
                builder.OpenElement(292, "input");
                builder.AddAttribute(293, "type", "datetime-local");
                builder.AddAttribute(294, "class", "form-control form-control-sm");
                // datetime-local inputs use the yyyy-MM-ddTHH:mm:ss shape, so the same format
                // string is used to write the value and to parse it back into NewEx.StartUtc.
                builder.AddAttribute(295, "value", BindConverter.FormatValue(NewEx.StartUtc, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
                builder.AddAttribute(296, "onchange", EventCallback.Factory.CreateBinder(this, __value => NewEx.StartUtc = __value, NewEx.StartUtc, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(297, "\n");

                builder.OpenElement(298, "div");
                builder.AddAttribute(299, "class", "form-group");
                builder.AddMarkupContent(300, "<label class=\"form-label\">To</label>");
                builder.OpenElement(301, "input");
                builder.AddAttribute(302, "type", "datetime-local");
                builder.AddAttribute(303, "class", "form-control form-control-sm");
                builder.AddAttribute(304, "value", BindConverter.FormatValue(NewEx.EndUtc, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
                builder.AddAttribute(305, "onchange", EventCallback.Factory.CreateBinder(this, __value => NewEx.EndUtc = __value, NewEx.EndUtc, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(306, "\n");

                builder.OpenElement(307, "div");
                builder.AddAttribute(308, "class", "form-group");
                builder.AddMarkupContent(309, "<label class=\"form-label\">Category</label>\n");
                builder.OpenElement(310, "select");
                builder.AddAttribute(311, "class", "form-control form-control-sm");
                builder.AddAttribute(312, "value", BindConverter.FormatValue(NewEx.Category));
                builder.AddAttribute(313, "onchange", EventCallback.Factory.CreateBinder(this, __value => NewEx.Category = __value, NewEx.Category));
                builder.SetUpdatesAttributeName("value");
                // Exception categories come from this inline list, which differs from the downtime
                // reason Categories.
                foreach (var category in new[] { "Holiday", "NoOrders", "PlannedMaintenance", "Trial", "Other" })
                {
                    builder.OpenElement(314, "option");
                    builder.AddAttribute(315, "value", category);
                    builder.AddContent(316, category);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(317, "\n");

                builder.OpenElement(318, "div");
                builder.AddAttribute(319, "class", "form-group");
                builder.AddMarkupContent(320, "<label class=\"form-label\">Note</label>");
                builder.OpenElement(321, "input");
                builder.AddAttribute(322, "class", "form-control form-control-sm");
                builder.AddAttribute(323, "value", BindConverter.FormatValue(NewEx.Note));
                builder.AddAttribute(324, "onchange", EventCallback.Factory.CreateBinder(this, __value => NewEx.Note = __value, NewEx.Note));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(325, "\n");

                builder.OpenElement(326, "div");
                builder.AddAttribute(327, "class", "form-group");
                builder.AddAttribute(328, "style", "flex:0 0 auto;align-self:flex-end;");
                builder.OpenElement(329, "button");
                builder.AddAttribute(330, "class", "btn btn-primary btn-sm");
                // Converts the draft to UTC, sends it, and then resets the form; see
                // SaveException.
                builder.AddAttribute(331, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveException));
                builder.AddAttribute(332, "disabled", Busy);
                builder.AddContent(333, "Add");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.OpenElement(334, "div");
            builder.AddAttribute(335, "class", "data-table-wrapper");
            builder.OpenElement(336, "table");
            builder.AddAttribute(337, "class", "data-table");
            builder.AddMarkupContent(338, "<thead><tr><th scope=\"col\">From</th><th scope=\"col\">To</th><th scope=\"col\">Category</th><th scope=\"col\">Note</th><th scope=\"col\">By</th><th scope=\"col\"></th></tr></thead>\n");
            builder.OpenElement(339, "tbody");
            // Table rows are plain text. The only action on a row is the admin's delete button.
            foreach (var entry in Calendar)
            {
                builder.OpenElement(340, "tr");
                builder.OpenElement(341, "td");
                // Stored times are shown in the viewer's local time. ToLocalTime treats a value
                // with unspecified kind as UTC.
                builder.AddContent(342, entry.StartUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
                builder.CloseElement();
                builder.OpenElement(343, "td");
                builder.AddContent(344, entry.EndUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
                builder.CloseElement();
                builder.OpenElement(345, "td");
                builder.AddContent(346, entry.Category);
                builder.CloseElement();
                builder.OpenElement(347, "td");
                builder.AddContent(348, entry.Note);
                builder.CloseElement();
                builder.OpenElement(349, "td");
                builder.AddContent(350, entry.CreatedBy);
                builder.CloseElement();
                builder.AddMarkupContent(351, "\n");
                builder.OpenElement(352, "td");
                // The cell is always emitted, so every row keeps six columns, but only admins get
                // the delete button in it.
                if (IsAdmin)
                {
                    builder.OpenElement(353, "button");
                    builder.AddAttribute(354, "class", "btn btn-ghost btn-sm");
                    builder.AddAttribute(355, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteException(entry)));
                    builder.AddMarkupContent(356, "✕");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            // The placeholder row spans all six header columns.
            if (Calendar.Count == 0)
            {
                builder.AddMarkupContent(357, "<tr><td colspan=\"6\" class=\"text-muted\">No calendar exceptions.</td></tr>");
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders one editable table row for each downtime reason, and for admins the per-row Save
        /// and Delete buttons and the add button.
        /// </summary>
        private void RenderReasons(RenderTreeBuilder builder)
        {
            builder.OpenElement(358, "div");
            builder.AddAttribute(359, "class", "glass-card");
            builder.OpenElement(360, "div");
            builder.AddAttribute(361, "class", "card-body");
            builder.OpenElement(362, "div");
            builder.AddAttribute(363, "class", "data-table-wrapper");
            builder.OpenElement(364, "table");
            builder.AddAttribute(365, "class", "data-table");
            builder.AddMarkupContent(366, "<thead><tr><th scope=\"col\">Code</th><th scope=\"col\">Name</th><th scope=\"col\">Category</th><th scope=\"col\">Planned?</th><th scope=\"col\">Colour</th><th scope=\"col\">Active</th><th scope=\"col\"></th></tr></thead>\n");
            builder.OpenElement(367, "tbody");
            foreach (var rr in Reasons)
            {
                builder.OpenElement(368, "tr");

                builder.OpenElement(369, "td");
                builder.OpenElement(370, "input");
                builder.AddAttribute(371, "class", "form-control form-control-sm");
                builder.AddAttribute(372, "style", "max-width:120px;");
                builder.AddAttribute(373, "aria-label", "Code");
                builder.AddAttribute(374, "value", BindConverter.FormatValue(rr.Code));
                // The code is bound as text like the other string fields, through CreateBinder and
                // SetUpdatesAttributeName.
                builder.AddAttribute(375, "onchange", EventCallback.Factory.CreateBinder(this, __value => rr.Code = __value, rr.Code));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(376, "\n");

                builder.OpenElement(377, "td");
                builder.OpenElement(378, "input");
                builder.AddAttribute(379, "class", "form-control form-control-sm");
                builder.AddAttribute(380, "aria-label", "Name");
                builder.AddAttribute(381, "value", BindConverter.FormatValue(rr.Name));
                builder.AddAttribute(382, "onchange", EventCallback.Factory.CreateBinder(this, __value => rr.Name = __value, rr.Name));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(383, "\n");

                builder.OpenElement(384, "td");
                builder.OpenElement(385, "select");
                builder.AddAttribute(386, "class", "form-control form-control-sm");
                builder.AddAttribute(387, "aria-label", "Category");
                builder.AddAttribute(388, "value", BindConverter.FormatValue(rr.Category));
                // The Category select offers only the values in Categories. A stored category not
                // in that list has no matching option.
                builder.AddAttribute(389, "onchange", EventCallback.Factory.CreateBinder(this, __value => rr.Category = __value, rr.Category));
                builder.SetUpdatesAttributeName("value");
                foreach (var category in Categories)
                {
                    builder.OpenElement(390, "option");
                    builder.AddAttribute(391, "value", category);
                    builder.AddContent(392, category);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(393, "\n");

                builder.OpenElement(394, "td");
                builder.AddAttribute(395, "style", "text-align:center;");
                builder.OpenElement(396, "input");
                builder.AddAttribute(397, "type", "checkbox");
                builder.AddAttribute(398, "aria-label", "Planned");
                builder.AddAttribute(399, "checked", BindConverter.FormatValue(rr.IsPlanned));
                // The Planned? checkbox sets IsPlanned. The hint below the table says planned
                // reasons move time out of planned production time.
                builder.AddAttribute(400, "onchange", EventCallback.Factory.CreateBinder(this, __value => rr.IsPlanned = __value, rr.IsPlanned));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(401, "\n");

                builder.OpenElement(402, "td");
                builder.OpenElement(403, "input");
                builder.AddAttribute(404, "type", "color");
                builder.AddAttribute(405, "aria-label", "Colour");
                // A colour input needs a #rrggbb value, so an empty Color shows a default grey
                // instead. That grey is not written back unless the user picks a colour.
                builder.AddAttribute(406, "value", string.IsNullOrEmpty(rr.Color) ? "#64748b" : rr.Color);
                // The picked colour is stored as text, and a null value becomes an empty string.
                builder.AddAttribute(407, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => rr.Color = e.Value?.ToString() ?? string.Empty));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(408, "\n");

                builder.OpenElement(409, "td");
                builder.AddAttribute(410, "style", "text-align:center;");
                builder.OpenElement(411, "input");
                builder.AddAttribute(412, "type", "checkbox");
                builder.AddAttribute(413, "aria-label", "Active");
                builder.AddAttribute(414, "checked", BindConverter.FormatValue(rr.Enabled));
                builder.AddAttribute(415, "onchange", EventCallback.Factory.CreateBinder(this, __value => rr.Enabled = __value, rr.Enabled));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(416, "\n");

                builder.OpenElement(417, "td");
                builder.AddAttribute(418, "style", "white-space:nowrap;");
                if (IsAdmin)
                {
                    builder.OpenElement(419, "button");
                    builder.AddAttribute(420, "class", "btn btn-ghost btn-sm");
                    // Sends this one reason. A successful save reloads every list, replacing this
                    // row with the server's copy.
                    builder.AddAttribute(421, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveReason(rr)));
                    builder.AddContent(422, "Save");
                    builder.CloseElement();
                    // Only stored reasons, those with Id above zero, can be deleted; rows added
                    // locally show Save only.
                    if (rr.Id > 0)
                    {
                        builder.OpenElement(423, "button");
                        builder.AddAttribute(424, "class", "btn btn-ghost btn-sm");
                        builder.AddAttribute(425, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteReason(rr)));
                        builder.AddAttribute(426, "aria-label", "Delete");
                        builder.AddMarkupContent(427, "✕");
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            if (IsAdmin)
            {
                builder.OpenElement(428, "button");
                builder.AddAttribute(429, "class", "btn btn-ghost btn-sm");
                // A new local row defaults to the Breakdown category, which is the first entry in
                // Categories, so the select starts on a valid value.
                builder.AddAttribute(430, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Reasons.Add(new DowntimeReason { Category = "Breakdown" })));
                builder.AddContent(431, "+ Add reason");
                builder.CloseElement();
            }
            builder.AddMarkupContent(432, "<p class=\"form-hint\">Planned reasons (CIP, planned maintenance, breaks, no orders) move time out of planned production time.</p>");

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders one editable table row for each product, with the same Save and Delete pattern
        /// as reasons.
        /// </summary>
        private void RenderProducts(RenderTreeBuilder builder)
        {
            builder.OpenElement(433, "div");
            builder.AddAttribute(434, "class", "glass-card");
            builder.OpenElement(435, "div");
            builder.AddAttribute(436, "class", "card-body");
            builder.OpenElement(437, "div");
            builder.AddAttribute(438, "class", "data-table-wrapper");
            builder.OpenElement(439, "table");
            builder.AddAttribute(440, "class", "data-table");
            builder.AddMarkupContent(441, "<thead><tr><th scope=\"col\">SKU / code</th><th scope=\"col\">Name</th><th scope=\"col\">Format</th><th scope=\"col\">Ideal rate /min</th><th scope=\"col\">Unit</th><th scope=\"col\">Active</th><th scope=\"col\"></th></tr></thead>\n");
            builder.OpenElement(442, "tbody");
            foreach (var pp in Products)
            {
                builder.OpenElement(443, "tr");

                builder.OpenElement(444, "td");
                builder.OpenElement(445, "input");
                builder.AddAttribute(446, "class", "form-control form-control-sm");
                builder.AddAttribute(447, "aria-label", "Code");
                builder.AddAttribute(448, "value", BindConverter.FormatValue(pp.Code));
                builder.AddAttribute(449, "onchange", EventCallback.Factory.CreateBinder(this, __value => pp.Code = __value, pp.Code));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(450, "\n");

                builder.OpenElement(451, "td");
                builder.OpenElement(452, "input");
                builder.AddAttribute(453, "class", "form-control form-control-sm");
                builder.AddAttribute(454, "aria-label", "Name");
                builder.AddAttribute(455, "value", BindConverter.FormatValue(pp.Name));
                builder.AddAttribute(456, "onchange", EventCallback.Factory.CreateBinder(this, __value => pp.Name = __value, pp.Name));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(457, "\n");

                builder.OpenElement(458, "td");
                builder.OpenElement(459, "input");
                builder.AddAttribute(460, "class", "form-control form-control-sm");
                builder.AddAttribute(461, "aria-label", "Format");
                builder.AddAttribute(462, "placeholder", "PET 500 ml x 24");
                builder.AddAttribute(463, "value", BindConverter.FormatValue(pp.Format));
                builder.AddAttribute(464, "onchange", EventCallback.Factory.CreateBinder(this, __value => pp.Format = __value, pp.Format));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(465, "\n");

                builder.OpenElement(466, "td");
                builder.OpenElement(467, "input");
                builder.AddAttribute(468, "type", "number");
                builder.AddAttribute(469, "step", "any");
                builder.AddAttribute(470, "class", "form-control form-control-sm");
                builder.AddAttribute(471, "style", "max-width:110px;");
                builder.AddAttribute(472, "aria-label", "Ideal rate");
                builder.AddAttribute(473, "value", BindConverter.FormatValue(pp.IdealRatePerMin, CultureInfo.InvariantCulture));
                // A product's ideal rate is bound with the invariant culture. The hint below the
                // table says the running batch's product sets the performance reference, with the
                // line's default rate used otherwise.
                builder.AddAttribute(474, "onchange", EventCallback.Factory.CreateBinder(this, __value => pp.IdealRatePerMin = __value, pp.IdealRatePerMin, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(475, "\n");

                builder.OpenElement(476, "td");
                builder.OpenElement(477, "input");
                builder.AddAttribute(478, "class", "form-control form-control-sm");
                builder.AddAttribute(479, "style", "max-width:80px;");
                builder.AddAttribute(480, "aria-label", "Unit");
                builder.AddAttribute(481, "value", BindConverter.FormatValue(pp.Unit));
                builder.AddAttribute(482, "onchange", EventCallback.Factory.CreateBinder(this, __value => pp.Unit = __value, pp.Unit));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(483, "\n");

                builder.OpenElement(484, "td");
                builder.AddAttribute(485, "style", "text-align:center;");
                builder.OpenElement(486, "input");
                builder.AddAttribute(487, "type", "checkbox");
                builder.AddAttribute(488, "aria-label", "Active");
                builder.AddAttribute(489, "checked", BindConverter.FormatValue(pp.Enabled));
                builder.AddAttribute(490, "onchange", EventCallback.Factory.CreateBinder(this, __value => pp.Enabled = __value, pp.Enabled));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(491, "\n");

                builder.OpenElement(492, "td");
                builder.AddAttribute(493, "style", "white-space:nowrap;");
                if (IsAdmin)
                {
                    builder.OpenElement(494, "button");
                    builder.AddAttribute(495, "class", "btn btn-ghost btn-sm");
                    // Saves only this product; the success path reloads every list, including
                    // Products.
                    builder.AddAttribute(496, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveProduct(pp)));
                    builder.AddContent(497, "Save");
                    builder.CloseElement();
                    if (pp.Id > 0)
                    {
                        builder.OpenElement(498, "button");
                        builder.AddAttribute(499, "class", "btn btn-ghost btn-sm");
                        builder.AddAttribute(500, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteProduct(pp)));
                        builder.AddAttribute(501, "aria-label", "Delete");
                        builder.AddMarkupContent(502, "✕");
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            if (IsAdmin)
            {
                builder.OpenElement(503, "button");
                builder.AddAttribute(504, "class", "btn btn-ghost btn-sm");
                // Appends a blank product locally. It has no Id here, so the critical-parameter
                // product select leaves it out until it is saved and reloaded.
                builder.AddAttribute(505, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Products.Add(new ProductDef())));
                builder.AddContent(506, "+ Add product");
                builder.CloseElement();
            }
            builder.AddMarkupContent(507, "<p class=\"form-hint\">The running batch's product sets the OEE Performance reference (batch-weighted).</p>");

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders one editable row for each critical parameter: a numeric tag, a label, an
        /// optional product scope, spec limits, a CCP flag and the number of decimals.
        /// </summary>
        private void RenderParams(RenderTreeBuilder builder)
        {
            builder.OpenElement(508, "div");
            builder.AddAttribute(509, "class", "glass-card");
            builder.OpenElement(510, "div");
            builder.AddAttribute(511, "class", "card-body");
            builder.AddMarkupContent(512, "<p class=\"text-muted\" style=\"font-size:0.82rem;margin-top:0;\">Critical parameters go into every batch record with min / max / time-weighted average and time out of spec. Mark HACCP critical control points as CCP.</p>\n");
            builder.OpenElement(513, "div");
            builder.AddAttribute(514, "class", "data-table-wrapper");
            builder.OpenElement(515, "table");
            builder.AddAttribute(516, "class", "data-table");
            builder.AddMarkupContent(517, "<thead><tr><th scope=\"col\">Tag</th><th scope=\"col\">Label</th><th scope=\"col\">Product</th><th scope=\"col\">Spec low</th><th scope=\"col\">Spec high</th><th scope=\"col\">CCP</th><th scope=\"col\">Decimals</th><th scope=\"col\"></th></tr></thead>\n");
            builder.OpenElement(518, "tbody");
            foreach (var cp in Params)
            {
                builder.OpenElement(519, "tr");

                builder.OpenElement(520, "td");
                builder.OpenComponent<TagPicker>(521);
                builder.AddComponentParameter(522, "NumericOnly", true);
                builder.AddComponentParameter(523, "IncludeSystem", false);
                builder.AddComponentParameter(524, "InputClass", "form-control-sm");
                builder.AddComponentParameter(525, "AriaLabel", "Parameter tag");
                builder.AddComponentParameter(526, "Value", cp.Tag);
                // The tag chosen in TagPicker is written straight into cp.Tag through
                // ValueChanged.
                builder.AddComponentParameter(527, "ValueChanged", EventCallback.Factory.Create<string>(this, (string __value) => cp.Tag = __value));
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(528, "\n");

                builder.OpenElement(529, "td");
                builder.OpenElement(530, "input");
                builder.AddAttribute(531, "class", "form-control form-control-sm");
                builder.AddAttribute(532, "aria-label", "Label");
                builder.AddAttribute(533, "value", BindConverter.FormatValue(cp.Label));
                builder.AddAttribute(534, "onchange", EventCallback.Factory.CreateBinder(this, __value => cp.Label = __value, cp.Label));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(535, "\n");

                builder.OpenElement(536, "td");
                builder.OpenElement(537, "select");
                builder.AddAttribute(538, "class", "form-control form-control-sm");
                builder.AddAttribute(539, "aria-label", "Product");
                builder.AddAttribute(540, "value", BindConverter.FormatValue(cp.ProductId));
                // ProductId is bound to the select's value. The binder converts the option value,
                // either a product Id or blank, back to the type of ProductId.
                builder.AddAttribute(541, "onchange", EventCallback.Factory.CreateBinder(this, __value => cp.ProductId = __value, cp.ProductId));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(542, "option");
                // The value attribute is added with no value, so this option's value is blank; the
                // select uses it to mean all products.
                builder.AddAttribute(543, "value");
                builder.AddContent(544, "All products");
                builder.CloseElement();
                // Only products with Id above zero are listed, because a parameter refers to a
                // stored product Id and locally added products have none yet.
                foreach (var product in Products.Where(p => p.Id > 0))
                {
                    builder.OpenElement(545, "option");
                    builder.AddAttribute(546, "value", product.Id);
                    builder.AddContent(547, product.Code);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(548, "\n");

                builder.OpenElement(549, "td");
                builder.OpenElement(550, "input");
                builder.AddAttribute(551, "type", "number");
                builder.AddAttribute(552, "step", "any");
                builder.AddAttribute(553, "class", "form-control form-control-sm");
                builder.AddAttribute(554, "style", "max-width:100px;");
                builder.AddAttribute(555, "aria-label", "Spec low");
                builder.AddAttribute(556, "value", BindConverter.FormatValue(cp.SpecLow, CultureInfo.InvariantCulture));
                // SpecLow and SpecHigh use the invariant culture, like every decimal input on this
                // page.
                builder.AddAttribute(557, "onchange", EventCallback.Factory.CreateBinder(this, __value => cp.SpecLow = __value, cp.SpecLow, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(558, "\n");

                builder.OpenElement(559, "td");
                builder.OpenElement(560, "input");
                builder.AddAttribute(561, "type", "number");
                builder.AddAttribute(562, "step", "any");
                builder.AddAttribute(563, "class", "form-control form-control-sm");
                builder.AddAttribute(564, "style", "max-width:100px;");
                builder.AddAttribute(565, "aria-label", "Spec high");
                builder.AddAttribute(566, "value", BindConverter.FormatValue(cp.SpecHigh, CultureInfo.InvariantCulture));
                builder.AddAttribute(567, "onchange", EventCallback.Factory.CreateBinder(this, __value => cp.SpecHigh = __value, cp.SpecHigh, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(568, "\n");

                builder.OpenElement(569, "td");
                builder.AddAttribute(570, "style", "text-align:center;");
                builder.OpenElement(571, "input");
                builder.AddAttribute(572, "type", "checkbox");
                builder.AddAttribute(573, "aria-label", "Critical control point");
                builder.AddAttribute(574, "checked", BindConverter.FormatValue(cp.IsCcp));
                builder.AddAttribute(575, "onchange", EventCallback.Factory.CreateBinder(this, __value => cp.IsCcp = __value, cp.IsCcp));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(576, "\n");

                builder.OpenElement(577, "td");
                builder.OpenElement(578, "input");
                builder.AddAttribute(579, "type", "number");
                builder.AddAttribute(580, "class", "form-control form-control-sm");
                builder.AddAttribute(581, "style", "max-width:70px;");
                builder.AddAttribute(582, "aria-label", "Decimals");
                builder.AddAttribute(583, "value", BindConverter.FormatValue(cp.Decimals, CultureInfo.InvariantCulture));
                // Decimals is bound as a number, like the other numeric fields.
                builder.AddAttribute(584, "onchange", EventCallback.Factory.CreateBinder(this, __value => cp.Decimals = __value, cp.Decimals, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(585, "\n");

                builder.OpenElement(586, "td");
                builder.AddAttribute(587, "style", "white-space:nowrap;");
                if (IsAdmin)
                {
                    builder.OpenElement(588, "button");
                    builder.AddAttribute(589, "class", "btn btn-ghost btn-sm");
                    // Saves this parameter alone; on success Do reloads every list.
                    builder.AddAttribute(590, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveParam(cp)));
                    builder.AddContent(591, "Save");
                    builder.CloseElement();
                    if (cp.Id > 0)
                    {
                        builder.OpenElement(592, "button");
                        builder.AddAttribute(593, "class", "btn btn-ghost btn-sm");
                        builder.AddAttribute(594, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteParam(cp)));
                        builder.AddAttribute(595, "aria-label", "Delete");
                        builder.AddMarkupContent(596, "✕");
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            if (IsAdmin)
            {
                builder.OpenElement(597, "button");
                builder.AddAttribute(598, "class", "btn btn-ghost btn-sm");
                // Appends a blank local parameter with its tag and product not yet chosen; nothing
                // is stored until Save.
                builder.AddAttribute(599, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Params.Add(new CriticalParameterDef())));
                builder.AddContent(600, "+ Add parameter");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Order matters. The role check comes first, then the catalog and settings, then the five
        /// lists. Settings ends up non-null whatever the API does, so the line tab can render once
        /// loading finishes.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            if (AuthState != null)
            {
                // Waits for the cascaded authentication state. IsAdmin is true only when the user
                // has the Admin role.
                var auth = await AuthState;
                IsAdmin = auth.User.IsInRole("Admin");
            }

            try
            {
                // Any failure here is swallowed, leaving Tags empty and letting the rest of
                // initialization go on.
                var catalog = await Catalog.GetAsync(false);
                // Drops system tags and keeps only the names.
                Tags = catalog.Where(t => !t.IsSystem).Select(t => t.Name).ToList();
            }
            catch { }

            // If the call throws or returns no Data, a new default OeeSettings is used, so
            // Settings is never null after this line.
            try { var r = await Api.GetOeeSettingsAsync(); Settings = r.Data ?? new OeeSettings(); } catch { Settings = new OeeSettings(); }
            // Loads the shifts, calendar, reasons, products and parameters.
            await ReloadAll();
        }

        /// <summary>
        /// Fetches each list in its own try block, so one failing call does not stop the others. A
        /// failed fetch keeps that list's previous contents, and a response with null Data sets it
        /// to an empty list. Each successful fetch replaces the list object, so unsaved rows and
        /// edits in that list are dropped.
        /// </summary>
        private async Task ReloadAll()
        {
            try { var r = await Api.GetShiftsAsync(); Shifts = r.Data ?? new(); } catch { }
            try { var r = await Api.GetCalendarAsync(); Calendar = r.Data ?? new(); } catch { }
            try { var r = await Api.GetReasonsAsync(); Reasons = r.Data ?? new(); } catch { }
            try { var r = await Api.GetProductsAsync(); Products = r.Data ?? new(); } catch { }
            try { var r = await Api.GetParametersAsync(); Params = r.Data ?? new(); } catch { }
        }

        /// <summary>
        /// Reads a form value as a double using NumberStyles.Any and the invariant culture, so
        /// "12.5" gives 12.5. A null or unparseable value gives 0 instead of throwing.
        /// </summary>
        private static double Parse(object? v)
            => double.TryParse(v?.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;

        /// <summary>
        /// Runs one write call. It sets Busy, shows the server's Message or a default "Saved" or
        /// "Failed", and, if the call succeeded and reload is true, refreshes every list. An
        /// exception becomes an error alert with its message, and Busy is cleared in finally
        /// whatever happens.
        /// </summary>
        private async Task Do(Func<Task<ApiResponse>> call, bool reload = true)
        {
            Busy = true;
            try
            {
                var r = await call();
                // A server message takes priority. Without one, Success alone chooses between
                // "Saved" and "Failed".
                Show(r.Message ?? (r.Success ? "Saved" : "Failed"), r.Success);
                // The lists are reloaded only after a successful call, so after a failure the
                // user's edits stay on screen and can be fixed and sent again.
                if (r.Success && reload) await ReloadAll();
            }
            catch (Exception ex) { Show(ex.Message, false); }
            finally { Busy = false; }
        }

        /// <summary>
        /// Passes reload: false because the line settings are not among the lists ReloadAll
        /// fetches, and reloading would only drop unsaved edits on the other tabs. The
        /// null-forgiving operator relies on the Save button existing only while Settings is
        /// non-null.
        /// </summary>
        private Task SaveLine() => Do(async () => await Api.SaveOeeSettingsAsync(Settings!), reload: false);

        /// <summary>
        /// Sends the shift with its days and breaks. Do reloads afterwards, so the list reflects
        /// what the server stored.
        /// </summary>
        private Task SaveShift(ShiftDef s) => Do(async () => await Api.SaveShiftAsync(s));
        /// <summary>
        /// Deletes by Id; it is reached only from the Delete button, which exists only for Id above
        /// zero.
        /// </summary>
        private Task DeleteShift(ShiftDef s) => Do(() => Api.DeleteShiftAsync(s.Id));

        /// <summary>
        /// Names the new shift from the current count: with 0 shifts it is "Shift A", with 2 it is
        /// "Shift C". The count is added to the character 'A', so 26 existing shifts give '['.
        /// </summary>
        private void AddShift()
        {
            Shifts.Add(new ShiftDef { Name = $"Shift {(char)('A' + Shifts.Count)}" });
        }

        private void AddThreeShifts()
        {
            // A 24/7 line: 06–14, 14–22, 22–06, each with a short meal break.
            Shifts.Add(new ShiftDef { Name = "A", StartTime = "06:00", EndTime = "14:00", Breaks = { new ShiftBreak { Name = "Lunch", OffsetMinutes = 240, DurationMinutes = 30 } } });
            Shifts.Add(new ShiftDef { Name = "B", StartTime = "14:00", EndTime = "22:00", Breaks = { new ShiftBreak { Name = "Dinner", OffsetMinutes = 240, DurationMinutes = 30 } } });
            // The night shift's end is earlier than its start, so it runs past midnight into the
            // next day.
            Shifts.Add(new ShiftDef { Name = "C", StartTime = "22:00", EndTime = "06:00", Breaks = { new ShiftBreak { Name = "Meal", OffsetMinutes = 240, DurationMinutes = 30 } } });
            // The three shifts exist only locally until each is saved with its own button.
            Show("Three shifts added. Review and save each one.", true);
        }

        /// <summary>
        /// Sets or clears one weekday bit. Only a boxed true sets the bit; false, null or any
        /// non-bool value clears it.
        /// </summary>
        private static void ToggleDay(ShiftDef s, int bit, object? value)
        {
            // Example: a mask of 62 (Mon to Fri) with bit 2 cleared gives 62 & ~2 = 60 (Tue to
            // Fri); setting bit 64 instead gives 126 (Mon to Sat).
            if (value is bool on && on) s.DaysMask |= bit; else s.DaysMask &= ~bit;
        }

        /// <summary>
        /// Copies only the start, end, category and note from the draft, converting both times to
        /// UTC. ToUniversalTime treats a value with unspecified kind as local time.
        /// </summary>
        private async Task SaveException()
        {
            var e = new CalendarEntry
            {
                // The pickers are in the browser's local time; store UTC.
                StartUtc = NewEx.StartUtc.ToUniversalTime(),
                EndUtc = NewEx.EndUtc.ToUniversalTime(),
                Category = NewEx.Category,
                Note = NewEx.Note,
            };
            // The entry is sent through Do, which reloads the lists on success, so the new row
            // appears in the table from the server's data.
            await Do(async () => await Api.SaveCalendarAsync(e));
            // The draft is replaced after Do returns, whether or not the save succeeded, so the
            // form goes back to tomorrow's Holiday defaults.
            NewEx = NewException();
        }

        /// <summary>
        /// Deletes the exception by its Id; the following reload removes the row from the table.
        /// </summary>
        private Task DeleteException(CalendarEntry e) => Do(() => Api.DeleteCalendarAsync(e.Id));

        /// <summary>
        /// Saves one reason; the delete below is offered only for reasons that already have an Id.
        /// </summary>
        private Task SaveReason(DowntimeReason r) => Do(async () => await Api.SaveReasonAsync(r));
        private Task DeleteReason(DowntimeReason r) => Do(() => Api.DeleteReasonAsync(r.Id));

        /// <summary>
        /// Product writes follow the same one-object pattern through Do.
        /// </summary>
        private Task SaveProduct(ProductDef p) => Do(async () => await Api.SaveProductAsync(p));
        private Task DeleteProduct(ProductDef p) => Do(() => Api.DeleteProductAsync(p.Id));

        /// <summary>
        /// Parameter writes also go through Do, reloading every list after a success.
        /// </summary>
        private Task SaveParam(CriticalParameterDef p) => Do(async () => await Api.SaveParameterAsync(p));
        private Task DeleteParam(CriticalParameterDef p) => Do(() => Api.DeleteParameterAsync(p.Id));

        /// <summary>
        /// Only this method sets the alert text and its style. The text stays until the next call
        /// replaces it.
        /// </summary>
        private void Show(string m, bool ok) { Alert = m; AlertOk = ok; }
    }
}
