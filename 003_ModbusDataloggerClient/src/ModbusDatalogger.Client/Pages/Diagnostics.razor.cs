/*
 * Renders a diagnostics page for signed-in users: four summary cards and a system information
 * panel filled from one API call, and a filtered, paged event log filled from another. On
 * initialization the component loads both once, then starts a timer that keeps reloading only the
 * system information and re-rendering. The log reloads only when the Filter button or a page arrow
 * is clicked. Info, Page and Filter are shared between the loaders and the render method: the
 * loaders replace Info and Page only with successful, non-null responses, and rendering shows
 * placeholders while they are still null. Disposal stops the timer so it no longer fires after the
 * component is gone.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ModbusDatalogger.Client.Services;

namespace ModbusDatalogger.Client.Pages;

[Microsoft.AspNetCore.Authorization.Authorize]
[Microsoft.AspNetCore.Components.Layout(typeof(ModbusDatalogger.Client.Layout.EngineeringLayout))]
[Microsoft.AspNetCore.Components.Route("/diagnostics")]
public class Diagnostics : ComponentBase, IDisposable
{
    /// <summary>
    /// Latest system snapshot; null until the first successful load, and never set back to null
    /// afterwards, so a failed refresh keeps showing the previous values.
    /// </summary>
    private SystemInfo? Info;
    /// <summary>
    /// Current page of log entries; like Info, it is only ever replaced by non-null data, so once
    /// set it stays set.
    /// </summary>
    private DiagnosticPage? Page;
    /// <summary>
    /// Query sent with every log request; the selects write Level and Source into it and GoToPage
    /// writes Page, so it carries the user's choices between requests, starting at page 1 with 50
    /// rows.
    /// </summary>
    private ModbusDatalogger.Client.Services.DiagnosticFilter Filter = new() { Page = 1, PageSize = 50 };
    /// <summary>
    /// Periodic refresh of Info; created at the end of OnInitializedAsync and released in Dispose.
    /// </summary>
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Refresh period in seconds, read once when the timer is created and also shown in the
    /// auto-refresh label, so both always show the same number.
    /// </summary>
    private int RefreshSec = 5;

    [Inject] private ModbusDatalogger.Client.Services.ApiClient Api { get; set; } = null!;

    /// <summary>
    /// The numbers passed to each builder call identify fixed positions in the markup, so the
    /// renderer can compare one render with the next and update only what changed; the same numbers
    /// repeat for each log row inside the loop.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Comms diagnostics | WELVOTIA Engineering")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        // Summary cards
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "stats-grid");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "stat-card");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "stat-content");
        builder.AddMarkupContent(10, "<div class=\"stat-label\">Service Uptime</div>\n            ");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "stat-value");
        // With no data yet, zero seconds is formatted, so the card shows "0m 0s" instead of being
        // empty.
        builder.AddContent(13, FormatUptime(Info?.UptimeSeconds ?? 0d));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n    ");

        // One value drives both the badge and its dot class, so they always agree; a missing
        // snapshot counts as offline.
        var connectionClass = (Info?.IsConnected ?? false) ? "online" : "offline";
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "stat-card");
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "stat-content");
        builder.AddMarkupContent(19, "<div class=\"stat-label\">Connection</div>\n            ");
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "stat-value");
        builder.OpenElement(22, "span");
        builder.AddAttribute(23, "class", "status-badge " + connectionClass);
        builder.OpenElement(24, "span");
        builder.AddAttribute(25, "class", "status-dot " + connectionClass);
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n                    ");
        builder.AddContent(27, (Info?.IsConnected ?? false) ? "Online" : "Offline");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(28, "\n    ");

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "stat-card");
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "stat-content");
        builder.AddMarkupContent(33, "<div class=\"stat-label\">Records / Hour</div>\n            ");
        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "stat-value");
        // The null-conditional covers the whole ToString call, so a missing snapshot gives null
        // and falls back to "0"; N0 adds group separators, for example 12345 becomes "12,345"
        // under an English culture.
        builder.AddContent(36, Info?.RecordsLastHour.ToString("N0") ?? "0");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(37, "\n    ");

        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "stat-card");
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "stat-content");
        builder.AddMarkupContent(42, "<div class=\"stat-label\">Errors (24h)</div>\n            ");
        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "stat-value");
        // The lifted comparison is false when Info is null, so the danger colour appears only for
        // a known count above zero.
        builder.AddAttribute(45, "style", Info?.ErrorsLast24h > 0 ? "color:var(--danger,#ef4444);" : "");
        builder.AddContent(46, Info?.ErrorsLast24h ?? 0);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(47, "\n\n");

        // System information
        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "glass-card mb-2");
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "card-header");
        builder.AddMarkupContent(52, "<h3>System Information</h3>\n        ");
        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "auto-refresh");
        builder.AddMarkupContent(55, "<span class=\"refresh-dot\"></span> Auto-refresh ");
        builder.AddContent(56, RefreshSec);
        builder.AddContent(57, "s");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(58, "\n    ");
        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "card-body");
        // A skeleton bar stands in until the first snapshot arrives; the last-error alert sits
        // inside the else branch, so it cannot appear before then.
        if (Info is null)
        {
            builder.AddMarkupContent(61, "<div class=\"skeleton skeleton-text\" style=\"width:60%;\"></div>");
        }
        else
        {
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "info-grid");
            builder.AddAttribute(64, "style", "display:grid;grid-template-columns:repeat(auto-fit,minmax(220px,1fr));gap:0.75rem;");

            builder.OpenElement(65, "div");
            builder.AddMarkupContent(66, "<span class=\"text-muted\">Status:</span> ");
            builder.AddContent(67, Info.StatusMessage);
            builder.CloseElement();
            builder.AddMarkupContent(68, "\n                ");

            builder.OpenElement(69, "div");
            builder.AddMarkupContent(70, "<span class=\"text-muted\">Polling:</span> ");
            builder.AddContent(71, Info.IsPolling ? "Active" : "Stopped");
            builder.CloseElement();
            builder.AddMarkupContent(72, "\n                ");

            builder.OpenElement(73, "div");
            builder.AddMarkupContent(74, "<span class=\"text-muted\">Device:</span> ");
            builder.AddContent(75, Info.DeviceName ?? "N/A");
            builder.CloseElement();
            builder.AddMarkupContent(76, "\n                ");

            builder.OpenElement(77, "div");
            builder.AddMarkupContent(78, "<span class=\"text-muted\">Address:</span> ");
            builder.AddContent(79, Info.IpAddress ?? "N/A");
            builder.AddContent(80, ":");
            builder.AddContent(81, Info.Port);
            builder.CloseElement();
            builder.AddMarkupContent(82, "\n                ");

            builder.OpenElement(83, "div");
            builder.AddMarkupContent(84, "<span class=\"text-muted\">Interval:</span> ");
            builder.AddContent(85, Info.PollIntervalMs?.ToString() ?? "N/A");
            builder.AddContent(86, " ms");
            builder.CloseElement();
            builder.AddMarkupContent(87, "\n                ");

            builder.OpenElement(88, "div");
            builder.AddMarkupContent(89, "<span class=\"text-muted\">Active Registers:</span> ");
            builder.AddContent(90, Info.ActiveRegisterCount);
            builder.CloseElement();
            builder.AddMarkupContent(91, "\n                ");

            builder.OpenElement(92, "div");
            builder.AddMarkupContent(93, "<span class=\"text-muted\">Last Poll:</span> ");
            // Timestamps are converted to the browser-side local time before formatting; a missing
            // last poll shows "N/A".
            builder.AddContent(94, Info.LastPollTime?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? "N/A");
            builder.CloseElement();
            builder.AddMarkupContent(95, "\n                ");

            builder.OpenElement(96, "div");
            builder.AddMarkupContent(97, "<span class=\"text-muted\">Total Records:</span> ");
            builder.AddContent(98, Info.TotalRecordsLogged.ToString("N0"));
            builder.CloseElement();
            builder.AddMarkupContent(99, "\n                ");

            builder.OpenElement(100, "div");
            builder.AddMarkupContent(101, "<span class=\"text-muted\">Database Size:</span> ");
            builder.AddContent(102, Info.DatabaseSizeMb);
            builder.AddContent(103, " MB / ");
            builder.AddContent(104, Info.MaxDatabaseSizeMb);
            builder.AddContent(105, " MB");
            builder.CloseElement();
            builder.AddMarkupContent(106, "\n                ");

            builder.OpenElement(107, "div");
            builder.AddMarkupContent(108, "<span class=\"text-muted\">Retention:</span> ");
            builder.AddContent(109, Info.RetentionDays);
            builder.AddContent(110, " days");
            builder.CloseElement();
            builder.AddMarkupContent(111, "\n                ");

            builder.OpenElement(112, "div");
            builder.AddMarkupContent(113, "<span class=\"text-muted\">Last Rotation:</span> ");
            builder.AddContent(114, Info.LastRotationAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "Never");
            builder.CloseElement();
            builder.AddMarkupContent(115, "\n                ");

            builder.OpenElement(116, "div");
            builder.AddMarkupContent(117, "<span class=\"text-muted\">App Version:</span> ");
            builder.AddContent(118, Info.AppVersion);
            builder.CloseElement();
            builder.AddMarkupContent(119, "\n                ");

            builder.OpenElement(120, "div");
            builder.AddMarkupContent(121, "<span class=\"text-muted\">Machine:</span> ");
            builder.AddContent(122, Info.MachineName);
            builder.CloseElement();
            builder.AddMarkupContent(123, "\n                ");

            builder.OpenElement(124, "div");
            builder.AddMarkupContent(125, "<span class=\"text-muted\">Started:</span> ");
            builder.AddContent(126, Info.ProcessStartTimeUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
            builder.CloseElement();
            builder.CloseElement();

            // The alert is shown only when a non-empty error message exists; if LastErrorAt is
            // null, the parentheses render with nothing between them.
            if (!string.IsNullOrEmpty(Info.LastError))
            {
                builder.OpenElement(127, "div");
                builder.AddAttribute(128, "class", "alert alert-error mt-2");
                builder.AddMarkupContent(129, "<strong>Last error</strong> (");
                builder.AddContent(130, Info.LastErrorAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
                builder.AddContent(131, "): ");
                builder.AddContent(132, Info.LastError);
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(133, "\n\n");

        // Diagnostic log
        builder.OpenElement(134, "div");
        builder.AddAttribute(135, "class", "glass-card");
        builder.OpenElement(136, "div");
        builder.AddAttribute(137, "class", "card-header");
        builder.OpenElement(138, "h3");
        builder.AddContent(139, "Diagnostic Log (");
        builder.AddContent(140, Page?.TotalCount ?? 0);
        builder.AddContent(141, ")");
        builder.CloseElement();
        builder.AddMarkupContent(142, "\n        ");
        builder.OpenElement(143, "div");
        builder.AddAttribute(144, "class", "btn-group");
        builder.AddAttribute(145, "style", "gap:0.5rem;align-items:end;");

        builder.OpenElement(146, "select");
        builder.AddAttribute(147, "class", "form-control form-control-sm");
        builder.AddAttribute(148, "style", "width:auto;");
        // The value attribute reflects the current Filter.Level, so the select keeps showing the
        // user's choice across re-renders.
        builder.AddAttribute(149, "value", BindConverter.FormatValue(Filter.Level));
        // The binder writes the chosen option straight into Filter.Level but sends no request; the
        // new level takes effect only when Filter is clicked.
        builder.AddAttribute(150, "onchange", EventCallback.Factory.CreateBinder(this, value => Filter.Level = value, Filter.Level));
        // Marks "value" as the attribute this binding updates, so the renderer treats browser-side
        // changes to it as already applied.
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(151, "option");
        // The "All" option's value attribute is added without text, so choosing it hands the
        // binder an empty value rather than a level name.
        builder.AddAttribute(152, "value");
        builder.AddContent(153, "All Levels");
        builder.CloseElement();
        builder.AddMarkupContent(154, "\n                ");
        builder.OpenElement(155, "option");
        builder.AddAttribute(156, "value", "Info");
        builder.AddContent(157, "Info");
        builder.CloseElement();
        builder.AddMarkupContent(158, "\n                ");
        builder.OpenElement(159, "option");
        builder.AddAttribute(160, "value", "Warning");
        builder.AddContent(161, "Warning");
        builder.CloseElement();
        builder.AddMarkupContent(162, "\n                ");
        builder.OpenElement(163, "option");
        builder.AddAttribute(164, "value", "Error");
        builder.AddContent(165, "Error");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(166, "\n            ");

        builder.OpenElement(167, "select");
        builder.AddAttribute(168, "class", "form-control form-control-sm");
        builder.AddAttribute(169, "style", "width:auto;");
        builder.AddAttribute(170, "value", BindConverter.FormatValue(Filter.Source));
        builder.AddAttribute(171, "onchange", EventCallback.Factory.CreateBinder(this, value => Filter.Source = value, Filter.Source));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(172, "option");
        builder.AddAttribute(173, "value");
        builder.AddContent(174, "All Sources");
        builder.CloseElement();
        builder.AddMarkupContent(175, "\n                ");
        builder.OpenElement(176, "option");
        builder.AddAttribute(177, "value", "System");
        builder.AddContent(178, "System");
        builder.CloseElement();
        builder.AddMarkupContent(179, "\n                ");
        builder.OpenElement(180, "option");
        builder.AddAttribute(181, "value", "Polling");
        builder.AddContent(182, "Polling");
        builder.CloseElement();
        builder.AddMarkupContent(183, "\n                ");
        builder.OpenElement(184, "option");
        builder.AddAttribute(185, "value", "Connection");
        builder.AddContent(186, "Connection");
        builder.CloseElement();
        builder.AddMarkupContent(187, "\n                ");
        builder.OpenElement(188, "option");
        builder.AddAttribute(189, "value", "Rotation");
        builder.AddContent(190, "Rotation");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(191, "\n            ");

        builder.OpenElement(192, "button");
        builder.AddAttribute(193, "class", "btn btn-primary btn-sm");
        // Sends the current Filter as it stands, including whatever page number it holds, and
        // replaces the table when the call succeeds.
        builder.AddAttribute(194, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadLog));
        builder.AddContent(195, "Filter");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(196, "\n    ");

        builder.OpenElement(197, "div");
        builder.AddAttribute(198, "class", "card-body");
        // A failed first load and an empty result look the same here: both show the empty-state
        // panel.
        if (Page is null || Page.Items.Count == 0)
        {
            builder.AddMarkupContent(199, "<div class=\"empty-state\"><div class=\"icon\">🩺</div>\n                <h3>No Diagnostic Events</h3>\n                <p>System diagnostics will appear here as the service runs.</p></div>");
        }
        else
        {
            builder.OpenElement(200, "div");
            builder.AddAttribute(201, "class", "data-table-wrapper");
            builder.OpenElement(202, "table");
            builder.AddAttribute(203, "class", "data-table");
            builder.AddMarkupContent(204, "<thead><tr><th>Time</th>\n                            <th>Level</th>\n                            <th>Source</th>\n                            <th>Event</th>\n                            <th>Message</th></tr></thead>\n                    ");
            builder.OpenElement(205, "tbody");
            // Rows are emitted in the order the API returned them and have no key, so they are
            // matched by position when a new page replaces the old one.
            foreach (var item in Page.Items)
            {
                builder.OpenElement(206, "tr");
                builder.OpenElement(207, "td");
                builder.AddAttribute(208, "class", "timestamp-cell");
                builder.AddContent(209, item.Timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
                builder.CloseElement();
                builder.AddMarkupContent(210, "\n                                ");
                builder.OpenElement(211, "td");
                builder.OpenElement(212, "span");
                builder.AddAttribute(213, "class", "status-badge " + LevelClass(item.Level));
                builder.AddContent(214, item.Level);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(215, "\n                                ");
                builder.OpenElement(216, "td");
                builder.AddContent(217, item.Source);
                builder.CloseElement();
                builder.AddMarkupContent(218, "\n                                ");
                builder.OpenElement(219, "td");
                builder.AddContent(220, item.Event);
                builder.CloseElement();
                builder.AddMarkupContent(221, "\n                                ");
                builder.OpenElement(222, "td");
                builder.AddAttribute(223, "class", "text-muted");
                // The full detail text goes into the tooltip while the cell shows only the
                // message.
                builder.AddAttribute(224, "title", item.Detail);
                builder.AddContent(225, item.Message);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Paging controls appear only when there is more than one page; for example, 120
            // entries at 50 per page give 3 pages, while 40 entries give none.
            if (Page.TotalPages > 1)
            {
                builder.OpenElement(226, "div");
                builder.AddAttribute(227, "class", "pagination");
                builder.OpenElement(228, "div");
                builder.AddAttribute(229, "class", "pagination-info");
                builder.AddContent(230, "Page ");
                builder.AddContent(231, Page.Page);
                builder.AddContent(232, " of ");
                builder.AddContent(233, Page.TotalPages);
                builder.AddContent(234, " (");
                builder.AddContent(235, Page.TotalCount);
                builder.AddContent(236, " total)");
                builder.CloseElement();
                builder.AddMarkupContent(237, "\n                    ");
                builder.OpenElement(238, "div");
                builder.AddAttribute(239, "class", "pagination-buttons");
                builder.OpenElement(240, "button");
                // The previous button is disabled on page 1 and the next button on the last page,
                // so GoToPage is not reached with page 0 or TotalPages + 1 from these buttons.
                builder.AddAttribute(241, "disabled", Page.Page <= 1);
                // The lambda reads Page when clicked rather than when rendered; the null-forgiving
                // operator relies on Page having been set before these buttons could render.
                builder.AddAttribute(242, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPage(Page!.Page - 1)));
                builder.AddMarkupContent(243, "‹");
                builder.CloseElement();
                builder.AddMarkupContent(244, "\n                        ");
                builder.OpenElement(245, "button");
                builder.AddAttribute(246, "disabled", Page.Page >= Page.TotalPages);
                builder.AddAttribute(247, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPage(Page!.Page + 1)));
                builder.AddMarkupContent(248, "›");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Info is loaded before the log and both before the timer starts, so the first timer tick,
    /// RefreshSec seconds later, never races the initial loads.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadInfo();
        await LoadLog();
        // The timer fires on a thread-pool thread, not in the component's rendering context, and
        // its first tick waits a full period because the due time equals the interval.
        _timer = new System.Threading.Timer(async _ =>
        {
            // InvokeAsync moves the work onto the component's dispatcher, and StateHasChanged is
            // required because a timer callback is not a UI event, so Blazor would not re-render
            // on its own.
            await InvokeAsync(async () => { await LoadInfo(); StateHasChanged(); });
        }, null, TimeSpan.FromSeconds(RefreshSec), TimeSpan.FromSeconds(RefreshSec));
    }

    /// <summary>
    /// Fetches the system snapshot; any exception is swallowed and an unsuccessful or empty
    /// response is ignored, leaving Info as it was.
    /// </summary>
    private async Task LoadInfo()
    {
        try
        {
            var r = await Api.GetSystemInfoAsync();
            // Info changes only when the call reports success and carries data, so a bad response
            // never blanks the cards.
            if (r.Success && r.Data is not null) Info = r.Data;
        }
        catch { }
    }

    /// <summary>
    /// Fetches one page of log entries for the current Filter, with the same keep-previous-value
    /// behaviour on failure as LoadInfo.
    /// </summary>
    private async Task LoadLog()
    {
        try
        {
            var r = await Api.GetDiagnosticsAsync(Filter);
            if (r.Success && r.Data is not null) Page = r.Data;
        }
        catch { }
    }

    /// <summary>
    /// Sets the requested page before loading; for example, on page 3 of 5 the next arrow sets
    /// Filter.Page to 4 and reloads, and if that request fails the table still shows page 3 while
    /// Filter already holds 4.
    /// </summary>
    private async Task GoToPage(int page)
    {
        Filter.Page = page;
        await LoadLog();
    }

    /// <summary>
    /// Reuses the status-badge modifier classes for log levels: "Error" maps to offline and
    /// "Warning" to polling; every other string, including "Info" and unknown levels, falls to
    /// online; the match is case-sensitive.
    /// </summary>
    private static string LevelClass(string level) => level switch
    {
        "Error" => "offline",
        "Warning" => "polling",
        _ => "online"
    };

    /// <summary>
    /// Picks the coarsest unit that applies and drops the smaller parts: 93784 seconds is 1 day 2 h
    /// 3 m 4 s and shows "1d 2h 3m"; 3725 seconds shows "1h 2m"; 125 seconds shows "2m 5s".
    /// </summary>
    private static string FormatUptime(double seconds)
    {
        var ts = TimeSpan.FromSeconds(seconds);
        // TotalDays is truncated by the cast, so 1.9 days shows as "1d" plus the leftover hours
        // and minutes instead of rounding up to 2.
        if (ts.TotalDays >= 1) return $"{(int)ts.TotalDays}d {ts.Hours}h {ts.Minutes}m";
        if (ts.TotalHours >= 1) return $"{(int)ts.TotalHours}h {ts.Minutes}m";
        return $"{ts.Minutes}m {ts.Seconds}s";
    }

    /// <summary>
    /// Stops further ticks once the component is removed; without it, the timer would keep calling
    /// the API and StateHasChanged on a component that is gone.
    /// </summary>
    public void Dispose() => _timer?.Dispose();
}
