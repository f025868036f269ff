/*
 * Shows one production day's OEE report and offers the same day as a downloadable PDF; the data is
 * fetched from the API for the ISO date string held in Date. Every navigation handler (date input,
 * previous/next, Today) rewrites Date and then calls Load. Load clears Report, so the render tree
 * shows a skeleton until the fetch finishes. BuildRenderTree reads only Report, Date and Busy: a
 * null Report stops rendering after the toolbar, and otherwise it draws shift cards, a day-totals
 * table and a downtime Pareto table. Pct formats each ratio shown as a percentage, and Pdf hands
 * the downloaded bytes to a JavaScript function as base64.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ModbusDatalogger.Client.Components;
using ModbusDatalogger.Client.Services;

namespace ModbusDatalogger.Client.Pages;

/// <summary>
/// Shift Report: one OEE card per shift of a production day, the day totals
/// with TEEP, and the downtime Pareto with its uncoded count, plus a PDF
/// download of the same report.
/// </summary>
[Authorize]
[Route("/oee/shifts")]
public class OeeShiftReport : ComponentBase
{
    /// <summary>
    /// Null only while a fetch is pending. Once Load finishes it never leaves this null, because an
    /// exception or a null Data is replaced by an empty report for the current Date.
    /// </summary>
    private ShiftReport? Report;
    /// <summary>
    /// Kept as a yyyy-MM-dd string because the same value is bound to the date input, passed to
    /// both API calls and used in the PDF file name.
    /// </summary>
    private string Date = DateTime.Today.ToString("yyyy-MM-dd");
    /// <summary>
    /// True only while Pdf is running; it drives the disabled attribute of the download button.
    /// </summary>
    private bool Busy;

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ApiClient Api { get; set; } = default!;

    /// <summary>
    /// Sequence numbers are fixed per source position, so the numbers inside the two foreach loops
    /// repeat for every item. The renderer diffs by these positions, so changing them between
    /// renders makes it rebuild elements instead of updating them.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Shift report | SENTRIQ Runtime")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenComponent<ProductionNav>(4);
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\n\n");

        // Toolbar: day navigation and PDF download
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "style", "display:flex;align-items:center;gap:0.6rem;margin-bottom:1rem;flex-wrap:wrap;");

        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "class", "btn btn-ghost btn-sm");
        // Shift re-parses Date, moves it by whole days and reloads, so the arrows always step
        // relative to the date currently shown.
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Shift(-1)));
        builder.AddAttribute(11, "aria-label", "Previous day");
        builder.AddMarkupContent(12, "◀");
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n    ");

        builder.OpenElement(14, "input");
        builder.AddAttribute(15, "type", "date");
        builder.AddAttribute(16, "class", "form-control form-control-sm");
        builder.AddAttribute(17, "style", "max-width:170px;");
        builder.AddAttribute(18, "aria-label", "Production date");
        // The value is one-way: edits come back only through OnDate, which stores the new string
        // and reloads.
        builder.AddAttribute(19, "value", Date);
        builder.AddAttribute(20, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnDate));
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n    ");

        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "class", "btn btn-ghost btn-sm");
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Shift(1)));
        builder.AddAttribute(25, "aria-label", "Next day");
        builder.AddMarkupContent(26, "▶");
        builder.CloseElement();
        builder.AddMarkupContent(27, "\n    ");

        builder.OpenElement(28, "button");
        builder.AddAttribute(29, "class", "btn btn-ghost btn-sm");
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Today));
        builder.AddContent(31, "Today");
        builder.CloseElement();
        builder.AddMarkupContent(32, "\n    ");

        builder.OpenElement(33, "button");
        builder.AddAttribute(34, "class", "btn btn-primary btn-sm");
        builder.AddAttribute(35, "style", "margin-left:auto;");
        builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Pdf));
        // When Busy is false Blazor omits the disabled attribute entirely rather than writing
        // disabled="false".
        builder.AddAttribute(37, "disabled", Busy);
        builder.AddMarkupContent(38, "⬇ Shift report PDF");
        builder.CloseElement();
        builder.CloseElement();

        // Load sets Report to null before each fetch, so this branch shows the placeholder on
        // first load and on every day change. Returning here skips everything below that
        // dereferences Report.
        if (Report == null)
        {
            builder.AddMarkupContent(39, "<div class=\"skeleton skeleton-text\" style=\"width:40%;\"></div>");
            return;
        }

        // Shift cards
        if (Report.Shifts.Count == 0)
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "alert alert-info");
            builder.AddContent(42, "No shifts started on ");
            builder.AddContent(43, Report.Date);
            builder.AddContent(44, ". Define your shift calendar under ");
            builder.AddMarkupContent(45, "<a href=\"/oee/setup\">Production setup</a>; until then the day is reported as one block.");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "stats-grid");
            builder.AddAttribute(48, "style", "grid-template-columns:repeat(auto-fit,minmax(230px,1fr));");
            foreach (ShiftOee shift in Report.Shifts)
            {
                builder.OpenElement(49, "div");
                // In-progress shifts get the highlighted card style; otherwise the class ends in a
                // trailing space, which has no effect.
                builder.AddAttribute(50, "class", "stat-card " + (shift.InProgress ? "oee-hero" : ""));
                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "stat-content");

                builder.OpenElement(53, "div");
                builder.AddAttribute(54, "class", "stat-label");
                builder.AddContent(55, "Shift ");
                builder.AddContent(56, shift.ShiftName);
                builder.AddContent(57, " ");
                // The separators are emitted only when there is a crew or the shift is running, so
                // a finished shift without a crew shows just its name.
                builder.AddContent(58, string.IsNullOrEmpty(shift.CrewName) ? "" : "· " + shift.CrewName);
                builder.AddContent(59, " ");
                builder.AddContent(60, shift.InProgress ? "· in progress" : "");
                builder.CloseElement();
                builder.AddMarkupContent(61, "\n                        ");

                builder.OpenElement(62, "div");
                builder.AddAttribute(63, "class", "text-muted");
                builder.AddAttribute(64, "style", "font-size:0.72rem;");
                // Start and end arrive in UTC and are shown in the time zone of whichever process
                // runs this component.
                builder.AddContent(65, shift.StartUtc.ToLocalTime().ToString("HH:mm"));
                builder.AddContent(66, " to ");
                builder.AddContent(67, shift.EndUtc.ToLocalTime().ToString("HH:mm"));
                builder.CloseElement();
                builder.AddMarkupContent(68, "\n                        ");

                builder.OpenElement(69, "div");
                builder.AddAttribute(70, "class", "stat-value");
                builder.AddContent(71, Pct(shift.Oee.Oee));
                builder.CloseElement();
                builder.AddMarkupContent(72, "\n                        ");

                // BulletBar receives the raw ratios for value and target, not the formatted
                // strings.
                builder.OpenComponent<BulletBar>(73);
                builder.AddComponentParameter(74, "Value", shift.Oee.Oee);
                builder.AddComponentParameter(75, "Target", shift.Oee.TargetOee);
                builder.CloseComponent();
                builder.AddMarkupContent(76, "\n                        ");

                builder.OpenElement(77, "div");
                builder.AddAttribute(78, "style", "font-size:0.75rem;margin-top:0.4rem;");
                builder.AddContent(79, "A ");
                builder.AddContent(80, Pct(shift.Oee.Availability));
                builder.AddMarkupContent(81, " · P ");
                // Performance is capped at 1 for display only, so 1.07 shows as 100.0%, while
                // availability, quality and the OEE value above are shown as delivered.
                builder.AddContent(82, Pct(Math.Min(1d, shift.Oee.Performance)));
                builder.AddMarkupContent(83, " · Q ");
                builder.AddContent(84, Pct(shift.Oee.Quality));
                builder.CloseElement();
                builder.AddMarkupContent(85, "\n                        ");

                builder.OpenElement(86, "div");
                builder.AddAttribute(87, "class", "text-muted");
                builder.AddAttribute(88, "style", "font-size:0.72rem;");
                builder.AddContent(89, shift.Oee.GoodCount.ToString("N0"));
                builder.AddMarkupContent(90, " good · ");
                builder.AddContent(91, shift.Oee.RejectCount.ToString("N0"));
                builder.AddMarkupContent(92, " rejects · ");
                // Stop minutes use default number formatting, unlike the counts beside them, which
                // use N0 thousands separators.
                builder.AddContent(93, shift.Oee.UnplannedStopMinutes);
                builder.AddContent(94, " min down");
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // This grid places the day-totals card and the Pareto card side by side and wraps them
        // into one column when there is less than 320px per card. It is closed by the last
        // CloseElement of the method.
        builder.OpenElement(95, "div");
        builder.AddAttribute(96, "style", "display:grid;grid-template-columns:repeat(auto-fit,minmax(320px,1fr));gap:1rem;");

        // Day totals
        builder.OpenElement(97, "div");
        builder.AddAttribute(98, "class", "glass-card");
        builder.OpenElement(99, "div");
        builder.AddAttribute(100, "class", "card-header");
        builder.OpenElement(101, "h3");
        builder.AddContent(102, "Production day ");
        builder.AddContent(103, Report.Date);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(104, "\n            ");

        builder.OpenElement(105, "div");
        builder.AddAttribute(106, "class", "card-body");
        builder.OpenElement(107, "table");
        builder.AddAttribute(108, "class", "data-table");
        builder.OpenElement(109, "tbody");

        builder.OpenElement(110, "tr");
        builder.AddMarkupContent(111, "<th scope=\"row\">OEE (target)</th>");
        builder.OpenElement(112, "td");
        // Day figures come ready-made in Report.Day; this table only formats them, and nothing
        // here sums the shift cards.
        builder.AddContent(113, Pct(Report.Day.Oee));
        builder.AddContent(114, " (");
        builder.AddContent(115, Pct(Report.Day.TargetOee));
        builder.AddContent(116, ")");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(117, "\n                        ");

        builder.OpenElement(118, "tr");
        builder.AddMarkupContent(119, "<th scope=\"row\">Planned production time</th>");
        builder.OpenElement(120, "td");
        builder.AddContent(121, Report.Day.PlannedProductionMinutes);
        builder.AddContent(122, " min");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(123, "\n                        ");

        builder.OpenElement(124, "tr");
        builder.AddMarkupContent(125, "<th scope=\"row\">Planned stops / not scheduled</th>");
        builder.OpenElement(126, "td");
        builder.AddContent(127, Report.Day.PlannedStopMinutes);
        builder.AddContent(128, " min");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(129, "\n                        ");

        builder.OpenElement(130, "tr");
        builder.AddMarkupContent(131, "<th scope=\"row\">Unplanned downtime</th>");
        builder.OpenElement(132, "td");
        builder.AddContent(133, Report.Day.UnplannedStopMinutes);
        builder.AddContent(134, " min");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(135, "\n                        ");

        builder.OpenElement(136, "tr");
        builder.AddMarkupContent(137, "<th scope=\"row\">Micro-stops</th>");
        builder.OpenElement(138, "td");
        builder.AddContent(139, Report.Day.MicroStopCount);
        builder.AddContent(140, " (");
        builder.AddContent(141, Report.Day.MicroStopMinutes);
        builder.AddContent(142, " min)");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(143, "\n                        ");

        builder.OpenElement(144, "tr");
        builder.AddMarkupContent(145, "<th scope=\"row\">Total / good / rejects</th>");
        builder.OpenElement(146, "td");
        builder.AddContent(147, Report.Day.TotalCount.ToString("N0"));
        builder.AddContent(148, " / ");
        builder.AddContent(149, Report.Day.GoodCount.ToString("N0"));
        builder.AddContent(150, " / ");
        builder.AddContent(151, Report.Day.RejectCount.ToString("N0"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(152, "\n                        ");

        builder.OpenElement(153, "tr");
        builder.AddMarkupContent(154, "<th scope=\"row\">TEEP</th>");
        builder.OpenElement(155, "td");
        builder.AddContent(156, Pct(Report.Day.Teep));
        builder.CloseElement();
        builder.CloseElement();

        // Closes the tbody, the table, the card body and the day-totals card, in that order.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(157, "\n        ");

        // Downtime Pareto
        builder.OpenElement(158, "div");
        builder.AddAttribute(159, "class", "glass-card");
        builder.OpenElement(160, "div");
        builder.AddAttribute(161, "class", "card-header");
        builder.AddMarkupContent(162, "<h3>Downtime Pareto</h3>");
        // The chip linking to the terminal page appears only when at least one stop still has no
        // reason code.
        if (Report.Pareto.UncodedCount > 0)
        {
            builder.OpenElement(163, "a");
            builder.AddAttribute(164, "class", "state-chip attn");
            builder.AddAttribute(165, "href", "/oee/terminal");
            builder.AddContent(166, Report.Pareto.UncodedCount);
            builder.AddContent(167, " uncoded: code now");
            builder.CloseElement();
        }
        // Closes the Pareto card header, whether or not the chip was added.
        builder.CloseElement();
        builder.AddMarkupContent(168, "\n            ");

        builder.OpenElement(169, "div");
        builder.AddAttribute(170, "class", "card-body");
        // An empty item list shows a line of text instead of a table with no rows.
        if (Report.Pareto.Items.Count == 0)
        {
            builder.AddMarkupContent(171, "<p class=\"text-muted\">No downtime.</p>");
        }
        else
        {
            builder.OpenElement(172, "table");
            builder.AddAttribute(173, "class", "data-table");
            builder.AddMarkupContent(174, "<thead><tr><th scope=\"col\">Reason</th><th scope=\"col\">Minutes</th><th scope=\"col\">Events</th><th scope=\"col\">Share</th></tr></thead>\n                        ");
            builder.OpenElement(175, "tbody");
            foreach (ParetoItem item in Report.Pareto.Items)
            {
                builder.OpenElement(176, "tr");
                builder.OpenElement(177, "td");
                // An item with an empty or null code is the uncoded bucket; coded items show the
                // code followed by the name.
                builder.AddContent(178, string.IsNullOrEmpty(item.Code) ? "Uncoded" : item.Code + " " + item.Name);
                builder.CloseElement();
                builder.AddMarkupContent(179, "\n                                    ");
                builder.OpenElement(180, "td");
                // Minutes keep at most one decimal place, so 12.0 prints as 12 and 12.34 as 12.3.
                builder.AddContent(181, item.Minutes.ToString("0.#"));
                builder.CloseElement();
                builder.OpenElement(182, "td");
                builder.AddContent(183, item.Count);
                builder.CloseElement();
                builder.AddMarkupContent(184, "\n                                    ");
                builder.OpenElement(185, "td");
                // Share is the item's minutes over the Pareto total; for example, 45 of 180
                // minutes gives 25%. A total of zero or less shows N/A instead of dividing.
                builder.AddContent(186, Report.Pareto.TotalMinutes > 0d ? (item.Minutes / Report.Pareto.TotalMinutes).ToString("P0") : "N/A");
                builder.CloseElement();
                builder.CloseElement();
            }
            // Closes the tbody and then the table; the two closes after the if/else close the card
            // body and the Pareto card.
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The first load runs during initialization. The component renders once with the skeleton
    /// while the fetch is awaited and again after Report is set.
    /// </summary>
    protected override Task OnInitializedAsync() => Load();

    private async Task Load()
    {
        // Clearing Report first makes the render that happens during the await show the skeleton
        // instead of the previous day's data.
        Report = null;
        // A response with null Data and any exception both become an empty report stamped with the
        // requested date, so the page leaves the loading state in either case.
        try { Report = (await Api.GetShiftReportAsync(Date)).Data ?? new ShiftReport { Date = Date }; }
        catch { Report = new ShiftReport { Date = Date }; }
    }

    private async Task OnDate(ChangeEventArgs e)
    {
        // If the input event carries no value, the previous Date is kept and the same day is
        // simply reloaded.
        Date = e.Value?.ToString() ?? Date;
        await Load();
    }

    private async Task Shift(int days)
    {
        // Adding days to the parsed date carries across month and year boundaries. The result is
        // written back in the same yyyy-MM-dd form used everywhere else on the page.
        Date = DateTime.Parse(Date).AddDays(days).ToString("yyyy-MM-dd");
        await Load();
    }

    private async Task Today()
    {
        // Uses the local calendar date of the running process, the same source as the field's
        // initial value.
        Date = DateTime.Today.ToString("yyyy-MM-dd");
        await Load();
    }

    private async Task Pdf()
    {
        // Set before the first await, so the render triggered by that await shows the button
        // disabled.
        Busy = true;
        try
        {
            // The finally block re-enables the button even when the download or the interop call
            // throws; the exception itself still propagates to the caller.
            var bytes = await Api.DownloadShiftReportPdfAsync(Date);
            // The bytes are passed to JavaScript as a base64 string, together with a file name
            // built from Date and the PDF MIME type.
            await JS.InvokeVoidAsync("torroriaDownload", $"ShiftReport_{Date}.pdf", "application/pdf", Convert.ToBase64String(bytes));
        }
        finally { Busy = false; }
    }

    /// <summary>
    /// Turns a ratio into a percentage with one decimal place; for example, 0.8534 becomes 85.3%.
    /// Values above 1 are not clamped here, so 1.2 prints as 120.0%.
    /// </summary>
    private static string Pct(double v) => (v * 100).ToString("0.0") + "%";
}
