/*
 * Renders the shift logbook page through a hand-written render tree that shows one of three
 * things: a history table, a loading placeholder, or the full view of one shift log with its
 * entries, alarms, handover checklist and three confirmation dialogs. On initialization it reads
 * the user's roles, the e-signature policy and, for admins, the checklist template. It then starts
 * a 20-second timer that reloads the log while no dialog is open and history is hidden. Each
 * query-string change runs OnParametersSetAsync, which loads either the history list or a log.
 * Every action calls ApiClient, reloads the log on success, and reports failures in the page
 * banner or inside the open dialog.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ModbusDatalogger.Client.Components;
using ModbusDatalogger.Client.Components.Shell;
using ModbusDatalogger.Client.Services;

namespace ModbusDatalogger.Client.Pages;

/// <summary>
/// The shift logbook: a handover record with operator handover, acceptance by the incoming operator and
/// supervisor sign-off, mirroring the shift-handover procedure (SOP-OPS-04).
/// </summary>
[Authorize]
[Route("/logbook")]
public class Logbook : ComponentBase, IDisposable
{
    /// <summary>
    /// Values offered in the category select of the add-entry form. "Note" comes first and is also
    /// the value the form resets to after a successful save, so the default and the first option
    /// agree. Each entry's category is also lowercased into a "c-" CSS class when rendered.
    /// </summary>
    private static readonly string[] Categories = ["Note", "Event", "Maintenance", "Quality", "Safety"];

    /// <summary>
    /// Bound from the "id" query value. When it is set, Load fetches that specific log instead of
    /// the current one, Writable turns false so the log is read-only, the history view is
    /// suppressed, and a "Back to history" link appears.
    /// </summary>
    [SupplyParameterFromQuery(Name = "id")]
    public long? ViewId { get; set; }

    /// <summary>
    /// Only the value 1 turns on the history list, and only when no id is also given;
    /// OnParametersSetAsync makes that decision.
    /// </summary>
    [SupplyParameterFromQuery(Name = "history")]
    public int? History { get; set; }

    /// <summary>
    /// When no authentication state is cascaded, the role checks in OnInitializedAsync are skipped.
    /// _canWrite and _isAdmin then stay false and _me stays empty, so no write or sign-off controls
    /// render.
    /// </summary>
    [CascadingParameter]
    private Task<AuthenticationState>? AuthState { get; set; }

    [Inject]
    private ApiClient Api { get; set; } = default!;

    [Inject]
    private NavigationManager Nav { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Null until the first successful Load. While it is null and history is hidden, the render
    /// shows a skeleton placeholder. Load assigns it only on success, so a failed reload keeps the
    /// previously loaded log on screen.
    /// </summary>
    private ShiftLogDto? _log;
    /// <summary>
    /// Replaced only by a successful history response; a failed call leaves the earlier rows in
    /// place and sets the banner.
    /// </summary>
    private List<ShiftLogSummaryDto> _history = [];
    /// <summary>
    /// Status filter sent to GetShiftLogsAsync. The empty string corresponds to the "All" option;
    /// the other option values are the raw status names.
    /// </summary>
    private string _historyFilter = "";
    private bool _showHistory;
    /// <summary>
    /// True for users in either the Admin or Operator role; it gates adding entries, handing over
    /// and accepting.
    /// </summary>
    private bool _canWrite;
    /// <summary>
    /// Admin role only; it gates supervisor sign-off and the checklist template editor.
    /// </summary>
    private bool _isAdmin;
    /// <summary>
    /// Comes from the security settings and stays false if that call fails. It sets
    /// RequireSignature on the handover and accept dialogs, while the sign-off dialog always
    /// requires a signature.
    /// </summary>
    private bool _esignPolicy;
    /// <summary>
    /// Identity name of the signed-in user. SameUser compares it case-insensitively against the
    /// log's HandedOverBy to decide whether the accept button is disabled.
    /// </summary>
    private string _me = "";

    private string _newCategory = "Note";
    private string _newText = "";
    /// <summary>
    /// Holds the selected alarm id as text, with the empty string meaning no alarm. AddEntry parses
    /// it back to a number.
    /// </summary>
    private string _newAlarm = "";

    /// <summary>
    /// Set for the duration of each write call. It disables the Add entry button and is passed to
    /// every dialog as Busy.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Chooses between success and error styling for the banner that shows _msg.
    /// </summary>
    private bool _ok;
    /// <summary>
    /// Page banner text, cleared on every parameter change so a message from one view does not
    /// carry into the next.
    /// </summary>
    private string? _msg;
    /// <summary>
    /// Error text shown inside the open dialog. Failed confirmations write here rather than to the
    /// banner, so the dialog stays open with the reason.
    /// </summary>
    private string? _dialogError;
    private Dialog _dialog = Dialog.None;
    /// <summary>
    /// Working copy of the checklist built by OpenHandover. Edits in the handover dialog change
    /// these objects, not _log.Checklist, so cancelling discards them.
    /// </summary>
    private List<ChecklistItemDto> _handover = [];
    private string _handoverSummary = "";
    private string _acceptNote = "";
    private string _signComment = "";
    private string _template = "";
    /// <summary>
    /// Periodic refresh started in OnInitializedAsync and released in Dispose.
    /// </summary>
    private System.Threading.Timer? _timer;

    /// <summary>
    /// Only one dialog can be open at a time. Each ESignDialog compares its own value against
    /// _dialog to decide Show, and None hides all three.
    /// </summary>
    private enum Dialog
    {
        None, Handover, Accept, SignOff,
    }

    /// <summary>
    /// Example: an operator on the current shift whose log is HandedOver gets true; the same log
    /// opened through ?id= gets false; any log in Accepted or SignedOff status gets false. It
    /// controls the add-entry form and the per-alarm Note buttons.
    /// </summary>
    private bool Writable => _canWrite && ViewId is null && _log is { Status: "Open" or "HandedOver" };

    /// <summary>
    /// Every checklist item must be Done or NA, or be Issue with a non-blank comment, and the
    /// summary must not be blank. An item whose State is still empty fails the check. An empty
    /// checklist passes All, so only the summary then matters. The result disables the handover
    /// dialog's confirm button.
    /// </summary>
    private bool HandoverComplete =>
        _handover.All(c => c.State is "Done" or "NA" || (c.State == "Issue" && !string.IsNullOrWhiteSpace(c.Comment)))
        && !string.IsNullOrWhiteSpace(_handoverSummary);

    /// <summary>
    /// Each sequence number is a fixed literal tied to its position in this method, and Blazor's
    /// diff matches frames by these numbers across renders. Inside loops the same numbers repeat on
    /// every iteration. New markup needs its own fresh literals, and existing ones must not be
    /// shuffled between positions.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Logbook | WELVOTIA Runtime")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "tabs");
        builder.OpenElement(6, "a");
        // The "Current shift" tab is active whenever no id is given, including while the history
        // list is shown.
        builder.AddAttribute(7, "class", "tab-item " + (ViewId is null ? "active" : ""));
        builder.AddAttribute(8, "href", "/logbook");
        // A null attribute value makes Blazor leave the attribute out, so aria-current appears
        // only on the current-shift view.
        builder.AddAttribute(9, "aria-current", ViewId is null ? "page" : null);
        builder.AddContent(10, "Current shift");
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n");
        builder.OpenElement(12, "a");
        // The History tab also counts as active while a single log from ?id= is viewed, because
        // that view is reached from the history table.
        builder.AddAttribute(13, "class", "tab-item " + (ViewId is not null || _showHistory ? "active" : ""));
        builder.AddAttribute(14, "href", "/logbook?history=1");
        builder.AddContent(15, "History");
        builder.CloseElement();
        builder.CloseElement();

        // The banner sits above both the history and log views, and any Show call with non-empty
        // text makes it appear.
        if (!string.IsNullOrEmpty(_msg))
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "alert " + (_ok ? "alert-success" : "alert-error"));
            builder.AddAttribute(18, "role", "status");
            builder.AddContent(19, _msg);
            builder.CloseElement();
        }

        // The history branch ends with an early return, so none of the log view or the dialogs are
        // rendered while it is active.
        if (_showHistory && ViewId is null)
        {
            builder.OpenElement(20, "section");
            builder.AddAttribute(21, "class", "glass-card");
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "card-header");
            builder.AddMarkupContent(24, "<h3>Shift logs</h3>\n");
            builder.OpenElement(25, "select");
            builder.AddAttribute(26, "class", "form-control form-control-sm");
            builder.AddAttribute(27, "style", "width:auto;");
            builder.AddAttribute(28, "aria-label", "Filter by status");
            builder.AddAttribute(29, "value", BindConverter.FormatValue(_historyFilter));
            // The binder sets the filter first and then awaits a reload, so the table always
            // reflects the newly chosen status.
            builder.AddAttribute(30, "onchange", EventCallback.Factory.CreateBinder(this, new Func<string, Task>(async value =>
            {
                _historyFilter = value;
                await LoadHistory();
            }), _historyFilter));
            // Declares that this change handler updates the value attribute, which keeps the
            // rendered value in step with what the browser holds.
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(31, "option");
            builder.AddAttribute(32, "value");
            builder.AddContent(33, "All");
            builder.CloseElement();
            builder.AddMarkupContent(34, "\n");
            builder.OpenElement(35, "option");
            builder.AddAttribute(36, "value", "Accepted");
            builder.AddContent(37, "Awaiting sign-off");
            builder.CloseElement();
            builder.AddMarkupContent(38, "\n");
            builder.OpenElement(39, "option");
            builder.AddAttribute(40, "value", "SignedOff");
            builder.AddContent(41, "Signed off");
            builder.CloseElement();
            builder.AddMarkupContent(42, "\n");
            builder.OpenElement(43, "option");
            builder.AddAttribute(44, "value", "HandedOver");
            builder.AddContent(45, "Awaiting acceptance");
            builder.CloseElement();
            builder.AddMarkupContent(46, "\n");
            builder.OpenElement(47, "option");
            builder.AddAttribute(48, "value", "Open");
            builder.AddContent(49, "Open");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(50, "\n");
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "card-body");
            // The same empty message appears when the filter matches nothing and when no history
            // load has succeeded yet.
            if (_history.Count == 0)
            {
                builder.AddMarkupContent(53, "<p class=\"text-muted\" style=\"margin:0;\">No shift logs yet.</p>");
            }
            else
            {
                builder.OpenElement(54, "div");
                builder.AddAttribute(55, "class", "data-table-wrapper");
                builder.OpenElement(56, "table");
                builder.AddAttribute(57, "class", "data-table compact");
                builder.AddMarkupContent(58, "<thead><tr><th>Shift</th><th>Status</th><th class=\"num\">Entries</th><th>Handed over</th><th>Accepted</th><th>Signed off</th></tr></thead>\n");
                builder.OpenElement(59, "tbody");
                foreach (var h in _history)
                {
                    builder.OpenElement(60, "tr");
                    builder.AddAttribute(61, "class", "row-link");
                    // A row click navigates to ?id= for that log, which reruns
                    // OnParametersSetAsync and loads the log read-only. Each closure captures its
                    // own h, because a foreach variable is fresh per iteration.
                    builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo($"/logbook?id={h.Id}")));
                    builder.OpenElement(63, "td");
                    builder.OpenElement(64, "strong");
                    builder.AddContent(65, h.ShiftName);
                    builder.CloseElement();
                    builder.OpenElement(66, "div");
                    builder.AddAttribute(67, "class", "cell-sub");
                    // Window turns the start and end into one local-time range string.
                    builder.AddContent(68, Window(h.StartUtc, h.EndUtc));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(69, "\n");
                    builder.OpenElement(70, "td");
                    builder.OpenElement(71, "span");
                    // The status is lowercased into a CSS class; for example "HandedOver" becomes
                    // "s-handedover", while the visible label comes from StatusText.
                    builder.AddAttribute(72, "class", "log-status s-" + h.Status.ToLowerInvariant());
                    builder.AddContent(73, StatusText(h.Status));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(74, "\n");
                    builder.OpenElement(75, "td");
                    builder.AddAttribute(76, "class", "num");
                    builder.AddContent(77, h.EntryCount);
                    builder.CloseElement();
                    builder.AddMarkupContent(78, "\n");
                    builder.OpenElement(79, "td");
                    // Dash shows "N/A" for each handover, acceptance or sign-off step that has no
                    // name yet.
                    builder.AddContent(80, Dash(h.HandedOverBy));
                    builder.CloseElement();
                    builder.AddMarkupContent(81, "\n");
                    builder.OpenElement(82, "td");
                    builder.AddContent(83, Dash(h.AcceptedBy));
                    builder.CloseElement();
                    builder.AddMarkupContent(84, "\n");
                    builder.OpenElement(85, "td");
                    builder.AddContent(86, Dash(h.SignedOffBy));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // This placeholder shows when the first Load is still pending, or when it failed and no
        // log has ever been assigned.
        if (_log is null)
        {
            builder.AddMarkupContent(87, "<div class=\"glass-card\"><div class=\"card-body\"><div class=\"skeleton skeleton-text\" style=\"width:40%;\"></div></div></div>");
            return;
        }

        // Local alias used for the rest of this render, including the bodies of the three dialogs.
        var log = _log;

        builder.OpenElement(88, "section");
        builder.AddAttribute(89, "class", "glass-card log-head");
        builder.OpenElement(90, "div");
        builder.OpenElement(91, "div");
        builder.AddAttribute(92, "class", "log-title");
        builder.AddContent(93, log.ShiftName);
        builder.AddContent(94, " ");
        builder.OpenElement(95, "span");
        builder.AddAttribute(96, "class", "log-status s-" + log.Status.ToLowerInvariant());
        builder.AddContent(97, StatusText(log.Status));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(98, "\n");
        builder.OpenElement(99, "div");
        builder.AddAttribute(100, "class", "text-muted log-window");
        builder.AddContent(101, Window(log.StartUtc, log.EndUtc));
        builder.CloseElement();
        // The warning appears only while the log is still Open after its end time. For example, an
        // end of 14:00 UTC with the clock at 14:05 UTC shows it, with the end time converted to
        // local time.
        if (log.Status == "Open" && log.EndUtc < DateTime.UtcNow)
        {
            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "log-warn");
            builder.AddContent(104, "This shift ended at ");
            builder.AddContent(105, log.EndUtc.ToLocalTime().ToString("HH:mm"));
            builder.AddContent(106, ". Hand it over so the next shift's page can open.");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(107, "\n");
        builder.OpenElement(108, "div");
        builder.AddAttribute(109, "class", "log-actions");
        // Hand over is offered only on an Open log and only to writers; OpenHandover prepares the
        // dialog state before showing it.
        if (log.Status == "Open" && _canWrite)
        {
            builder.OpenElement(110, "button");
            builder.AddAttribute(111, "class", "btn btn-primary btn-sm");
            builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenHandover));
            builder.AddMarkupContent(113, "Hand over…");
            builder.CloseElement();
        }
        if (log.Status == "HandedOver" && _canWrite)
        {
            builder.OpenElement(114, "button");
            builder.AddAttribute(115, "class", "btn btn-primary btn-sm");
            builder.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _dialog = Dialog.Accept));
            // On a HandedOver log, the accept button is disabled when the signed-in user is the
            // one who handed over. The title then explains that the incoming operator accepts.
            // When the users differ, the title is null and is omitted.
            builder.AddAttribute(117, "disabled", SameUser(log.HandedOverBy));
            builder.AddAttribute(118, "title", SameUser(log.HandedOverBy) ? "The incoming operator accepts the handover" : null);
            builder.AddContent(119, "Accept handover");
            builder.CloseElement();
        }
        // Sign-off is offered only to admins, and only once the log has reached Accepted.
        if (log.Status == "Accepted" && _isAdmin)
        {
            builder.OpenElement(120, "button");
            builder.AddAttribute(121, "class", "btn btn-primary btn-sm");
            builder.AddAttribute(122, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _dialog = Dialog.SignOff));
            builder.AddMarkupContent(123, "Supervisor sign-off…");
            builder.CloseElement();
        }
        // Only the read-only view of a past log gets the link back to the history list.
        if (ViewId is not null)
        {
            builder.AddMarkupContent(124, "<a class=\"btn btn-ghost btn-sm\" href=\"/logbook?history=1\">Back to history</a>");
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(125, "div");
        builder.AddAttribute(126, "class", "log-layout");

        builder.OpenElement(127, "section");
        builder.AddAttribute(128, "class", "glass-card");
        builder.AddAttribute(129, "aria-label", "Log entries");
        builder.OpenElement(130, "div");
        builder.AddAttribute(131, "class", "card-header");
        builder.OpenElement(132, "h3");
        builder.AddContent(133, "Log ");
        builder.OpenElement(134, "span");
        builder.AddAttribute(135, "class", "text-muted");
        builder.AddAttribute(136, "style", "font-weight:400;font-size:0.8rem;");
        builder.AddContent(137, log.Entries.Count);
        builder.AddContent(138, " entr");
        // Picks the singular form only for exactly one entry: 1 renders "1 entry", while 0 or 3
        // render "0 entries" or "3 entries".
        builder.AddContent(139, log.Entries.Count == 1 ? "y" : "ies");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The add form appears only when Writable holds, so past logs and handed-off logs show
        // entries without it.
        if (Writable)
        {
            builder.OpenElement(140, "div");
            builder.AddAttribute(141, "class", "log-add");
            builder.OpenElement(142, "select");
            builder.AddAttribute(143, "class", "form-control form-control-sm");
            builder.AddAttribute(144, "aria-label", "Category");
            builder.AddAttribute(145, "value", BindConverter.FormatValue(_newCategory));
            builder.AddAttribute(146, "onchange", EventCallback.Factory.CreateBinder(this, value => _newCategory = value, _newCategory));
            builder.SetUpdatesAttributeName("value");
            foreach (var category in Categories)
            {
                builder.OpenElement(147, "option");
                builder.AddAttribute(148, "value", category);
                builder.AddContent(149, category);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(150, "\n");
            builder.OpenElement(151, "textarea");
            builder.AddAttribute(152, "class", "form-control form-control-sm");
            builder.AddAttribute(153, "rows", "2");
            builder.AddAttribute(154, "maxlength", "2000");
            builder.AddAttribute(155, "placeholder", "What happened, what you did, what the next shift must know…");
            builder.AddAttribute(156, "aria-label", "Entry text");
            builder.AddAttribute(157, "value", BindConverter.FormatValue(_newText));
            // oninput updates _newText on every keystroke, so the Add entry button enables as soon
            // as text is typed.
            builder.AddAttribute(158, "oninput", EventCallback.Factory.CreateBinder(this, value => _newText = value, _newText));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(159, "\n");
            builder.OpenElement(160, "div");
            builder.AddAttribute(161, "class", "log-add-row");
            builder.OpenElement(162, "select");
            builder.AddAttribute(163, "class", "form-control form-control-sm");
            builder.AddAttribute(164, "aria-label", "Link an alarm");
            builder.AddAttribute(165, "value", BindConverter.FormatValue(_newAlarm));
            // Option values are alarm ids as text. NoteAlarm writes an id into _newAlarm, which
            // makes the matching option appear selected on the next render.
            builder.AddAttribute(166, "onchange", EventCallback.Factory.CreateBinder(this, value => _newAlarm = value, _newAlarm));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(167, "option");
            builder.AddAttribute(168, "value");
            builder.AddContent(169, "No alarm linked");
            builder.CloseElement();
            // Only alarms belonging to this log are offered for linking.
            foreach (var alarm in log.Alarms)
            {
                builder.OpenElement(170, "option");
                builder.AddAttribute(171, "value", alarm.Id);
                builder.AddContent(172, alarm.Timestamp.ToLocalTime().ToString("HH:mm"));
                builder.AddMarkupContent(173, " · ");
                builder.AddContent(174, alarm.Priority);
                builder.AddMarkupContent(175, " · ");
                builder.AddContent(176, alarm.RuleName);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(177, "\n");
            builder.OpenElement(178, "button");
            builder.AddAttribute(179, "class", "btn btn-primary btn-sm");
            builder.AddAttribute(180, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddEntry));
            // Disabled while a call is in flight or the text is blank; whitespace alone counts as
            // blank.
            builder.AddAttribute(181, "disabled", _busy || string.IsNullOrWhiteSpace(_newText));
            builder.AddContent(182, "Add entry");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(183, "div");
        builder.AddAttribute(184, "class", "card-body");
        // The empty-state text is followed by an empty list element, which is still rendered.
        if (log.Entries.Count == 0)
        {
            builder.AddMarkupContent(185, "<p class=\"text-muted\" style=\"margin:0;font-size:0.85rem;\">No entries yet this shift.</p>");
        }
        builder.OpenElement(186, "ol");
        builder.AddAttribute(187, "class", "log-entries");
        // Entries are rendered in the reverse of the order the server returned them.
        foreach (var entry in log.Entries.AsEnumerable().Reverse())
        {
            builder.OpenElement(188, "li");
            builder.OpenElement(189, "div");
            builder.AddAttribute(190, "class", "log-entry-meta");
            builder.OpenElement(191, "span");
            builder.AddAttribute(192, "class", "log-time");
            builder.AddContent(193, entry.AtUtc.ToLocalTime().ToString("HH:mm"));
            builder.CloseElement();
            builder.AddMarkupContent(194, "\n");
            builder.OpenElement(195, "span");
            builder.AddAttribute(196, "class", "log-cat c-" + entry.Category.ToLowerInvariant());
            builder.AddContent(197, entry.Category);
            builder.CloseElement();
            builder.AddMarkupContent(198, "\n");
            builder.OpenElement(199, "span");
            builder.AddAttribute(200, "class", "text-muted");
            builder.AddContent(201, entry.UserName);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(202, "\n");
            builder.OpenElement(203, "div");
            builder.AddAttribute(204, "class", "log-text");
            builder.AddContent(205, entry.Text);
            builder.CloseElement();
            // The linked-alarm line, with its bell icon, is added only when the entry carries
            // alarm text.
            if (!string.IsNullOrEmpty(entry.AlarmText))
            {
                builder.OpenElement(206, "div");
                builder.AddAttribute(207, "class", "log-alarm");
                builder.OpenComponent<Icon>(208);
                builder.AddComponentParameter(209, "Name", "bell");
                builder.AddComponentParameter(210, "Size", 12);
                builder.CloseComponent();
                builder.AddContent(211, " ");
                builder.AddContent(212, entry.AlarmText);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(213, "\n\n");

        builder.OpenElement(214, "div");
        builder.AddAttribute(215, "class", "log-side");

        builder.OpenElement(216, "section");
        builder.AddAttribute(217, "class", "glass-card");
        builder.AddAttribute(218, "aria-label", "Alarms this shift");
        builder.OpenElement(219, "div");
        builder.AddAttribute(220, "class", "card-header");
        builder.AddMarkupContent(221, "<h3>Alarms this shift</h3>");
        builder.OpenElement(222, "span");
        builder.AddAttribute(223, "class", "text-muted");
        builder.AddAttribute(224, "style", "font-size:0.8rem;");
        // The header shows the server's AlarmCount field, while the list below is built from the
        // Alarms collection.
        builder.AddContent(225, log.AlarmCount);
        builder.AddContent(226, " raised");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(227, "\n");
        builder.OpenElement(228, "div");
        builder.AddAttribute(229, "class", "card-body");
        if (log.Alarms.Count == 0)
        {
            builder.AddMarkupContent(230, "<p class=\"text-muted\" style=\"margin:0;font-size:0.85rem;\">No alarms raised.</p>");
        }
        else
        {
            builder.OpenElement(231, "div");
            builder.AddAttribute(232, "class", "log-prio");
            // Alarms are grouped by Priority, and each group shows its key and count, ordered by
            // the key's default ordering.
            foreach (var group in log.Alarms.GroupBy(a => a.Priority).OrderBy(g => g.Key))
            {
                builder.OpenElement(233, "span");
                builder.AddContent(234, group.Key);
                builder.AddContent(235, " ");
                builder.OpenElement(236, "strong");
                builder.AddContent(237, group.Count());
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(238, "\n");
            builder.OpenElement(239, "ul");
            builder.AddAttribute(240, "class", "log-alarms");
            // At most 25 alarms are listed, in the order the server returned them.
            foreach (var alarm in log.Alarms.Take(25))
            {
                builder.OpenElement(241, "li");
                builder.OpenElement(242, "span");
                builder.AddAttribute(243, "class", "log-time");
                builder.AddContent(244, alarm.Timestamp.ToLocalTime().ToString("HH:mm"));
                builder.CloseElement();
                builder.AddMarkupContent(245, "\n");
                builder.OpenElement(246, "span");
                builder.AddAttribute(247, "class", "log-alarm-name");
                builder.AddAttribute(248, "title", alarm.Message);
                builder.AddContent(249, alarm.RuleName);
                builder.AddContent(250, " ");
                builder.OpenElement(251, "span");
                builder.AddAttribute(252, "class", "text-muted");
                builder.AddContent(253, alarm.Tag);
                builder.CloseElement();
                builder.CloseElement();
                if (Writable)
                {
                    builder.OpenElement(254, "button");
                    builder.AddAttribute(255, "class", "btn btn-ghost btn-sm");
                    // The Note button only prefills the add form through NoteAlarm; the entry is
                    // written when the user adds text and clicks Add entry.
                    builder.AddAttribute(256, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NoteAlarm(alarm)));
                    builder.AddAttribute(257, "title", "Write a log entry about this alarm");
                    builder.AddContent(258, "Note");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            // The overflow link counts what the list left out; for example, 30 alarms list 25 rows
            // and render "+5 more".
            if (log.Alarms.Count > 25)
            {
                builder.OpenElement(259, "a");
                builder.AddAttribute(260, "class", "form-hint");
                builder.AddAttribute(261, "href", "/alarms");
                builder.AddContent(262, "+");
                builder.AddContent(263, log.Alarms.Count - 25);
                builder.AddContent(264, " more in the alarm history");
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(265, "\n\n");

        builder.OpenElement(266, "section");
        builder.AddAttribute(267, "class", "glass-card");
        builder.AddAttribute(268, "aria-label", "Handover");
        builder.AddMarkupContent(269, "<div class=\"card-header\"><h3>Handover</h3></div>\n");
        builder.OpenElement(270, "div");
        builder.AddAttribute(271, "class", "card-body");
        // The explanatory hint appears only before handover, while the checklist and summary are
        // still to be completed.
        if (log.Status == "Open")
        {
            builder.AddMarkupContent(272, "<p class=\"text-muted\" style=\"margin:0 0 0.5rem;font-size:0.84rem;\">At the end of the shift the outgoing operator completes the checklist and writes a summary.</p>");
        }
        builder.OpenElement(273, "ul");
        builder.AddAttribute(274, "class", "log-checklist");
        foreach (var check in log.Checklist)
        {
            builder.OpenElement(275, "li");
            builder.AddAttribute(276, "class", "st-" + (string.IsNullOrEmpty(check.State) ? "todo" : check.State.ToLowerInvariant()));
            builder.OpenElement(277, "span");
            builder.AddAttribute(278, "class", "ck");
            // Any state other than the three known ones, including null, shows the open-circle
            // marker.
            builder.AddContent(279, check.State switch
            {
                "Done" => "✓",
                "NA" => "N/A",
                "Issue" => "!",
                _ => "○",
            });
            builder.CloseElement();
            builder.AddMarkupContent(280, "\n");
            builder.OpenElement(281, "span");
            builder.AddContent(282, check.Item);
            if (!string.IsNullOrEmpty(check.Comment))
            {
                builder.OpenElement(283, "span");
                builder.AddAttribute(284, "class", "text-muted");
                builder.AddContent(285, ": ");
                builder.AddContent(286, check.Comment);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        if (!string.IsNullOrEmpty(log.Summary))
        {
            builder.OpenElement(287, "div");
            builder.AddAttribute(288, "class", "log-summary");
            builder.AddContent(289, log.Summary);
            builder.CloseElement();
        }
        builder.OpenElement(290, "dl");
        builder.AddAttribute(291, "class", "stat-list log-sign");
        // Each signature row appears only when its timestamp has a value; the pattern match
        // unwraps the nullable DateTime.
        if (log.HandedOverAt is DateTime handedOverAt)
        {
            builder.AddMarkupContent(292, "<dt>Handed over</dt>");
            builder.OpenElement(293, "dd");
            builder.AddContent(294, log.HandedOverBy);
            builder.AddMarkupContent(295, " · ");
            builder.AddContent(296, handedOverAt.ToLocalTime().ToString("dd MMM HH:mm"));
            builder.CloseElement();
        }
        if (log.AcceptedAt is DateTime acceptedAt)
        {
            builder.AddMarkupContent(297, "<dt>Accepted</dt>");
            builder.OpenElement(298, "dd");
            builder.AddContent(299, log.AcceptedBy);
            builder.AddMarkupContent(300, " · ");
            builder.AddContent(301, acceptedAt.ToLocalTime().ToString("dd MMM HH:mm"));
            builder.CloseElement();
        }
        if (log.SignedOffAt is DateTime signedOffAt)
        {
            builder.AddMarkupContent(302, "<dt>Signed off</dt>");
            builder.OpenElement(303, "dd");
            builder.AddContent(304, log.SignedOffBy);
            builder.AddMarkupContent(305, " · ");
            builder.AddContent(306, signedOffAt.ToLocalTime().ToString("dd MMM HH:mm"));
            builder.CloseElement();
        }
        builder.CloseElement();
        if (!string.IsNullOrEmpty(log.AcceptNote))
        {
            builder.OpenElement(307, "p");
            builder.AddAttribute(308, "class", "form-hint");
            builder.AddContent(309, "Incoming note: ");
            builder.AddContent(310, log.AcceptNote);
            builder.CloseElement();
        }
        if (!string.IsNullOrEmpty(log.SupervisorComment))
        {
            builder.OpenElement(311, "p");
            builder.AddAttribute(312, "class", "form-hint");
            builder.AddContent(313, "Supervisor: ");
            builder.AddContent(314, log.SupervisorComment);
            builder.CloseElement();
        }
        // The hash is shown as returned by the server. The break-all style lets the long string
        // wrap inside the narrow side column.
        if (!string.IsNullOrEmpty(log.RecordHash))
        {
            builder.OpenElement(315, "p");
            builder.AddAttribute(316, "class", "form-hint");
            builder.AddAttribute(317, "style", "word-break:break-all;");
            builder.AddContent(318, "Record SHA-256 ");
            builder.AddContent(319, log.RecordHash);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // The template editor appears only to admins on the current-shift view, never on a past
        // log.
        if (_isAdmin && ViewId is null)
        {
            builder.OpenElement(320, "details");
            builder.AddAttribute(321, "class", "glass-card log-template");
            builder.AddMarkupContent(322, "<summary>Handover checklist template</summary>\n");
            builder.OpenElement(323, "div");
            builder.AddAttribute(324, "class", "card-body");
            builder.OpenElement(325, "textarea");
            builder.AddAttribute(326, "class", "form-control form-control-sm");
            builder.AddAttribute(327, "rows", "6");
            builder.AddAttribute(328, "aria-label", "Checklist items, one per line");
            builder.AddAttribute(329, "value", BindConverter.FormatValue(_template));
            // The binding uses onchange, so _template takes the textarea's text when the change
            // event fires, typically on blur, rather than per keystroke.
            builder.AddAttribute(330, "onchange", EventCallback.Factory.CreateBinder(this, value => _template = value, _template));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(331, "\n");
            builder.AddMarkupContent(332, "<p class=\"form-hint\">One item per line. The open shift picks up changes; handed-over shifts keep what was signed.</p>\n");
            builder.OpenElement(333, "button");
            builder.AddAttribute(334, "class", "btn btn-ghost btn-sm");
            builder.AddAttribute(335, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveTemplate));
            builder.AddContent(336, "Save checklist");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // All three dialogs are always part of the render tree, and Show decides which one, if
        // any, is visible.
        builder.OpenComponent<ESignDialog>(337);
        builder.AddComponentParameter(338, "Show", _dialog == Dialog.Handover);
        builder.AddComponentParameter(339, "Title", "Hand over the shift");
        builder.AddComponentParameter(340, "Meaning", "Handed over");
        builder.AddComponentParameter(341, "ConfirmText", "Hand over");
        builder.AddComponentParameter(342, "RequireSignature", _esignPolicy);
        builder.AddComponentParameter(343, "Busy", _busy);
        builder.AddComponentParameter(344, "Error", _dialogError);
        // The confirm button stays disabled until HandoverComplete holds for the edited copy in
        // _handover and the summary.
        builder.AddComponentParameter(345, "ConfirmDisabled", !HandoverComplete);
        builder.AddComponentParameter(346, "ReasonPlaceholder", "e.g. End of shift per SOP-OPS-04");
        // The dialog passes back a username and password pair, which ConfirmHandover forwards as
        // credentials.
        builder.AddComponentParameter(347, "OnConfirm", EventCallback.Factory.Create<(string, string)>(this, ConfirmHandover));
        builder.AddComponentParameter(348, "OnCancel", EventCallback.Factory.Create(this, CloseDialog));
        builder.AddAttribute(349, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenElement(350, "ul");
            body.AddAttribute(351, "class", "log-checklist edit");
            // These items are the copies made by OpenHandover, so state buttons and comments
            // change only _handover.
            foreach (var item in _handover)
            {
                body.OpenElement(352, "li");
                body.OpenElement(353, "span");
                body.AddAttribute(354, "class", "ck-item");
                body.AddContent(355, item.Item);
                body.CloseElement();
                body.AddMarkupContent(356, "\n");
                body.OpenElement(357, "div");
                body.AddAttribute(358, "class", "segmented ck-states");
                body.AddAttribute(359, "role", "group");
                body.AddAttribute(360, "aria-label", item.Item);
                foreach (var state in new[] { "Done", "NA", "Issue" })
                {
                    body.OpenElement(361, "button");
                    body.AddAttribute(362, "type", "button");
                    body.AddAttribute(363, "class", item.State == state ? "active" : string.Empty);
                    body.AddAttribute(364, "aria-pressed", item.State == state ? "true" : "false");
                    // The click sets the item's state directly. Because the callback targets this
                    // component, it re-renders afterwards and HandoverComplete is recomputed. Each
                    // closure captures its own item and state from the loops.
                    body.AddAttribute(365, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => item.State = state));
                    body.AddContent(366, state == "NA" ? "N/A" : state);
                    body.CloseElement();
                }
                body.CloseElement();
                // The comment field appears only for Issue. Switching an item away from Issue
                // hides the field but keeps any comment already typed on the item, and that
                // comment is sent with the handover.
                if (item.State == "Issue")
                {
                    body.OpenElement(367, "input");
                    body.AddAttribute(368, "class", "form-control form-control-sm");
                    body.AddAttribute(369, "placeholder", "Describe the issue");
                    body.AddAttribute(370, "aria-label", "Issue for " + item.Item);
                    body.AddAttribute(371, "value", BindConverter.FormatValue(item.Comment));
                    body.AddAttribute(372, "oninput", EventCallback.Factory.CreateBinder(this, value => item.Comment = value, item.Comment));
                    body.SetUpdatesAttributeName("value");
                    body.CloseElement();
                }
                body.CloseElement();
            }
            body.CloseElement();
            body.AddMarkupContent(373, "\n");
            body.OpenElement(374, "div");
            body.AddAttribute(375, "class", "form-group");
            body.AddMarkupContent(376, "<label class=\"form-label\" for=\"ho-summary\">Summary for the incoming operator</label>\n");
            body.OpenElement(377, "textarea");
            body.AddAttribute(378, "id", "ho-summary");
            body.AddAttribute(379, "class", "form-control");
            body.AddAttribute(380, "rows", "3");
            body.AddAttribute(381, "maxlength", "4000");
            body.AddAttribute(382, "placeholder", "Plant state, running equipment, open issues, instructions…");
            body.AddAttribute(383, "value", BindConverter.FormatValue(_handoverSummary));
            // oninput keeps _handoverSummary current on every keystroke, so the confirm button
            // enables as soon as the summary is non-blank.
            body.AddAttribute(384, "oninput", EventCallback.Factory.CreateBinder(this, value => _handoverSummary = value, _handoverSummary));
            body.SetUpdatesAttributeName("value");
            body.CloseElement();
            body.CloseElement();
        }));
        builder.CloseComponent();

        // The accept dialog passes no ConfirmDisabled, and its note is optional.
        builder.OpenComponent<ESignDialog>(385);
        builder.AddComponentParameter(386, "Show", _dialog == Dialog.Accept);
        builder.AddComponentParameter(387, "Title", "Accept the handover");
        builder.AddComponentParameter(388, "Meaning", "Accepted");
        builder.AddComponentParameter(389, "ConfirmText", "Accept");
        builder.AddComponentParameter(390, "RequireSignature", _esignPolicy);
        builder.AddComponentParameter(391, "Busy", _busy);
        builder.AddComponentParameter(392, "Error", _dialogError);
        builder.AddComponentParameter(393, "OnConfirm", EventCallback.Factory.Create<(string, string)>(this, ConfirmAccept));
        builder.AddComponentParameter(394, "OnCancel", EventCallback.Factory.Create(this, CloseDialog));
        builder.AddAttribute(395, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenElement(396, "p");
            body.AddAttribute(397, "style", "font-size:0.85rem;margin-top:0;");
            body.AddContent(398, "From ");
            body.OpenElement(399, "strong");
            body.AddContent(400, log.HandedOverBy);
            body.CloseElement();
            body.AddContent(401, ": ");
            body.AddContent(402, log.Summary);
            body.CloseElement();
            // Issues are listed from the server's checklist, so the incoming operator sees each
            // item flagged at handover together with its comment.
            if (log.Checklist.Any(c => c.State == "Issue"))
            {
                body.OpenElement(403, "div");
                body.AddAttribute(404, "class", "alert alert-warning");
                body.AddAttribute(405, "style", "font-size:0.84rem;");
                foreach (var issue in log.Checklist.Where(c => c.State == "Issue"))
                {
                    body.OpenElement(406, "div");
                    body.OpenElement(407, "strong");
                    body.AddContent(408, issue.Item);
                    body.CloseElement();
                    body.AddContent(409, ": ");
                    body.AddContent(410, issue.Comment);
                    body.CloseElement();
                }
                body.CloseElement();
            }
            body.OpenElement(411, "div");
            body.AddAttribute(412, "class", "form-group");
            body.AddMarkupContent(413, "<label class=\"form-label\" for=\"ac-note\">Note (optional)</label>\n");
            body.OpenElement(414, "input");
            body.AddAttribute(415, "id", "ac-note");
            body.AddAttribute(416, "class", "form-control");
            body.AddAttribute(417, "placeholder", "Walked the plant with the outgoing operator");
            body.AddAttribute(418, "value", BindConverter.FormatValue(_acceptNote));
            body.AddAttribute(419, "onchange", EventCallback.Factory.CreateBinder(this, value => _acceptNote = value, _acceptNote));
            body.SetUpdatesAttributeName("value");
            body.CloseElement();
            body.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<ESignDialog>(420);
        builder.AddComponentParameter(421, "Show", _dialog == Dialog.SignOff);
        builder.AddComponentParameter(422, "Title", "Supervisor sign-off");
        builder.AddComponentParameter(423, "Meaning", "Reviewed");
        builder.AddComponentParameter(424, "ConfirmText", "Sign off");
        // Sign-off always demands a signature, whatever the e-signature policy says.
        builder.AddComponentParameter(425, "RequireSignature", true);
        builder.AddComponentParameter(426, "Busy", _busy);
        builder.AddComponentParameter(427, "Error", _dialogError);
        builder.AddComponentParameter(428, "OnConfirm", EventCallback.Factory.Create<(string, string)>(this, ConfirmSignOff));
        builder.AddComponentParameter(429, "OnCancel", EventCallback.Factory.Create(this, CloseDialog));
        builder.AddComponentParameter(430, "ReasonPlaceholder", "e.g. Shift record reviewed");
        builder.AddAttribute(431, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenElement(432, "p");
            body.AddAttribute(433, "style", "font-size:0.85rem;margin-top:0;");
            body.AddContent(434, "The page (");
            body.AddContent(435, log.Entries.Count);
            body.AddContent(436, " entr");
            body.AddContent(437, log.Entries.Count == 1 ? "y" : "ies");
            body.AddContent(438, ", the checklist and the handover) is frozen with your signature.");
            body.CloseElement();
            body.AddMarkupContent(439, "\n");
            body.OpenElement(440, "div");
            body.AddAttribute(441, "class", "form-group");
            body.AddMarkupContent(442, "<label class=\"form-label\" for=\"so-comment\">Supervisor comment (optional)</label>\n");
            body.OpenElement(443, "input");
            body.AddAttribute(444, "id", "so-comment");
            body.AddAttribute(445, "class", "form-control");
            body.AddAttribute(446, "value", BindConverter.FormatValue(_signComment));
            body.AddAttribute(447, "onchange", EventCallback.Factory.CreateBinder(this, value => _signComment = value, _signComment));
            body.SetUpdatesAttributeName("value");
            body.CloseElement();
            body.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Roles are read first because the admin check further down decides whether the template is
    /// fetched. The timer starts last, after all settings are in place.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (AuthState is not null)
        {
            var user = (await AuthState).User;
            _me = user.Identity?.Name ?? string.Empty;
            _isAdmin = user.IsInRole("Admin");
            _canWrite = _isAdmin || user.IsInRole("Operator");
        }

        try
        {
            // A failure here leaves _esignPolicy false, so the handover and accept dialogs do not
            // require a signature.
            var security = await Api.GetSecuritySettingsAsync();
            _esignPolicy = security.Data?.RequireESignature ?? false;
        }
        catch
        {
            // Without the policy the dialogs leave out the e-signature block.
        }

        if (_isAdmin)
        {
            try
            {
                var ls = await Api.GetLogbookSettingsAsync();
                // The list is joined with newlines, which SaveTemplate splits again. For example,
                // ["Pumps checked", "Tanks"] becomes "Pumps checked\nTanks".
                _template = string.Join("\n", ls.Data?.Checklist ?? []);
            }
            catch
            {
            }
        }

        // The first tick comes 20 seconds after start, then one every 20 seconds. InvokeAsync runs
        // the work on the renderer's context. The reload is skipped while any dialog is open or
        // history is shown, so it never runs under an open dialog or replaces the history view.
        // StateHasChanged is needed because a timer tick is not a UI event.
        _timer = new System.Threading.Timer(
            async _ => await InvokeAsync(async () =>
            {
                if (_dialog == Dialog.None && !_showHistory)
                {
                    await Load();
                    StateHasChanged();
                }
            }),
            null, TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(20));
    }

    /// <summary>
    /// Runs after OnInitializedAsync and again whenever the query values change, so tab clicks and
    /// row clicks land here.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // History needs history=1 and no id. For example, ?history=1&id=5 shows log 5, not the
        // list.
        _showHistory = History == 1 && ViewId is null;
        _msg = null;
        if (_showHistory)
            await LoadHistory();
        else
            await Load();
    }

    private async Task Load()
    {
        try
        {
            // A given id fetches that log; otherwise the current shift's log is requested.
            var r = ViewId is long id ? await Api.GetShiftLogAsync(id) : await Api.GetCurrentShiftLogAsync();
            // On failure _log keeps its previous value and the banner shows the server's message.
            if (r.Success && r.Data is not null)
                _log = r.Data;
            else
                Show(r.Message, false);
        }
        catch (Exception ex)
        {
            Show(ex.Message, false);
        }
    }

    private async Task LoadHistory()
    {
        try
        {
            // The current status filter is sent, with the empty string used for "All".
            var r = await Api.GetShiftLogsAsync(_historyFilter);
            if (r.Success && r.Data is not null)
                _history = r.Data;
        }
        catch (Exception ex)
        {
            Show(ex.Message, false);
        }
    }

    private async Task AddEntry()
    {
        // Without a loaded log there is no id to post to, so nothing is sent.
        if (_log is null) return;
        _busy = true;
        try
        {
            var r = await Api.AddShiftLogEntryAsync(_log.Id, new NewLogEntryRequest
            {
                Category = _newCategory,
                Text = _newText,
                AlarmEventId = long.TryParse(_newAlarm, out var a) ? a : null,
            });
            if (r.Success)
            {
                // The form is reset only after success, so a failed save keeps the typed text and
                // selections for another try.
                _newText = string.Empty;
                _newAlarm = string.Empty;
                _newCategory = "Note";
                _msg = null;
                // The reload brings the new entry into the list, along with anything else the
                // server changed.
                await Load();
            }
            else
            {
                Show(r.Message, false);
            }
        }
        catch (Exception ex)
        {
            Show(ex.Message, false);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>Links the new log entry to an alarm row and files it as an event, so the next shift sees
    /// what happened.</summary>
    private void NoteAlarm(ShiftAlarmDto a)
    {
        // Sets only the alarm link and the category; the entry text stays as it was.
        _newAlarm = a.Id.ToString();
        _newCategory = "Event";
    }

    private void OpenHandover()
    {
        // Copies each checklist item, so edits in the dialog and a later cancel leave the loaded
        // log untouched. The null-forgiving access holds because the hand-over button renders only
        // once _log is set.
        _handover = _log!.Checklist.Select(c => new ChecklistItemDto
        {
            Item = c.Item, State = c.State, Comment = c.Comment,
        }).ToList();
        // The summary is prefilled from the log, so reopening the dialog starts from what the
        // server holds.
        _handoverSummary = _log.Summary;
        // Clearing _dialogError stops an error from an earlier attempt from showing in the fresh
        // dialog.
        _dialogError = null;
        _dialog = Dialog.Handover;
    }

    private async Task ConfirmHandover((string Username, string Password) sig)
    {
        _busy = true;
        try
        {
            // Nullable turns empty username or password fields into null, so when no signature was
            // entered no credentials are sent.
            var r = await Api.HandOverShiftAsync(_log!.Id,
                new HandoverRequest { Summary = _handoverSummary, Checklist = _handover },
                Nullable(sig.Username), Nullable(sig.Password));
            if (r.Success)
            {
                // Success closes the dialog, shows the server's message in the banner and reloads.
                // Load calls Show only on failure, so the success banner survives a good reload.
                CloseDialog();
                Show(r.Message, true);
                await Load();
            }
            else
            {
                // A failed response keeps the dialog open and shows the reason inside it.
                _dialogError = r.Message;
            }
        }
        catch (Exception ex)
        {
            _dialogError = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task ConfirmAccept((string Username, string Password) sig)
    {
        _busy = true;
        try
        {
            var r = await Api.AcceptShiftAsync(_log!.Id, new AcceptHandoverRequest { Note = _acceptNote },
                Nullable(sig.Username), Nullable(sig.Password));
            if (r.Success)
            {
                CloseDialog();
                Show(r.Message, true);
                // The note is cleared only after success, so a failed attempt keeps what was
                // typed.
                _acceptNote = string.Empty;
                await Load();
            }
            else
            {
                _dialogError = r.Message;
            }
        }
        catch (Exception ex)
        {
            _dialogError = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task ConfirmSignOff((string Username, string Password) sig)
    {
        _busy = true;
        try
        {
            // Unlike handover and accept, the signature fields go through unchanged, without the
            // empty-to-null conversion.
            var r = await Api.SignOffShiftAsync(_log!.Id, new ShiftSignOffRequest { Comment = _signComment },
                sig.Username, sig.Password);
            if (r.Success)
            {
                CloseDialog();
                Show(r.Message, true);
                // The comment is reset only on success, matching how the accept note is handled.
                _signComment = string.Empty;
                await Load();
            }
            else
            {
                _dialogError = r.Message;
            }
        }
        catch (Exception ex)
        {
            _dialogError = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Each line is trimmed and blank lines are dropped. For example, "  Pumps \n\nTanks\r" saves
    /// ["Pumps", "Tanks"]; Trim also removes the trailing carriage return.
    /// </summary>
    private async Task SaveTemplate()
    {
        var r = await Api.SaveLogbookSettingsAsync(new LogbookSettingsDto
        {
            Checklist = _template.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList(),
        });
        // The server's message goes to the banner, styled by success.
        Show(r.Message, r.Success);
        // The reload lets the open shift's checklist show the saved template.
        if (r.Success) await Load();
    }

    /// <summary>
    /// Clearing the error as well lets the next dialog open without a stale message.
    /// </summary>
    private void CloseDialog()
    {
        _dialog = Dialog.None;
        _dialogError = null;
    }

    /// <summary>
    /// Comparison ignores case, so "op1" and "OP1" count as the same user. A null name never equals
    /// _me, because _me is never null.
    /// </summary>
    private bool SameUser(string? name) => string.Equals(name, _me, StringComparison.OrdinalIgnoreCase);

#pragma warning disable CA1508
    /// <summary>
    /// Maps empty or null input to null and passes any other text through; for example, "" becomes
    /// null and "x" stays "x".
    /// </summary>
    private static string? Nullable(string? s) => string.IsNullOrEmpty(s) ? null : s;
#pragma warning restore CA1508

    /// <summary>
    /// Sets the banner text and its success flag together, so the styling always matches the latest
    /// message.
    /// </summary>
    private void Show(string? m, bool ok)
    {
        _msg = m;
        _ok = ok;
    }

    /// <summary>
    /// Returns "N/A" for null or empty names, so empty table cells read as not yet done.
    /// </summary>
    private static string Dash(string? s) => string.IsNullOrEmpty(s) ? "N/A" : s;

    /// <summary>
    /// Maps status codes to the labels shown to users; any unknown status is shown as its raw
    /// value.
    /// </summary>
    private static string StatusText(string s) => s switch
    {
        "Open" => "Open",
        "HandedOver" => "Awaiting acceptance",
        "Accepted" => "Awaiting sign-off",
        "SignedOff" => "Signed off",
        _ => s,
    };

    /// <summary>
    /// Both ends are converted to local time before comparing dates. A 06:00 to 14:00 shift on one
    /// day shows only the end time after the full start. A 22:00 to 06:00 shift crossing midnight
    /// shows day and date on both ends.
    /// </summary>
    private static string Window(DateTime startUtc, DateTime endUtc)
    {
        var s = startUtc.ToLocalTime();
        var e = endUtc.ToLocalTime();
        return $"{s:ddd dd MMM HH:mm} to {(e.Date == s.Date ? e.ToString("HH:mm") : e.ToString("ddd dd MMM HH:mm"))}";
    }

    /// <summary>
    /// Disposing the timer stops further ticks; a tick already running is not awaited.
    /// </summary>
    public void Dispose() => _timer?.Dispose();
}
