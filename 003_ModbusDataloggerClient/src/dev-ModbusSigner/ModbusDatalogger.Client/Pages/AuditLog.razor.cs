/*
 * A Blazor page at /audit-log, shown only to authorized users, that fetches one page of audit
 * events from ApiClient and builds its markup by hand in BuildRenderTree. The filter inputs write
 * straight into the shared Filter object through change binders. The Search button, the pagination
 * buttons and the first initialization all go through LoadLogs, which sends Filter to
 * GetAuditLogsAsync and stores the result in Page or a message in ErrorMessage. Clicking a row
 * flips its id in ExpandedIds, which adds a detail row beneath it; every load clears those
 * expansions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ModbusDatalogger.Client.Services;

namespace ModbusDatalogger.Client.Pages
{
    [Authorize]
    [Route("/audit-log")]
    [Layout(typeof(Layout.EngineeringLayout))]
    public class AuditLog : ComponentBase
    {
        /// <summary>
        /// The same pattern both formats the value for the datetime-local inputs and parses their
        /// change events back, with the invariant culture, so a value shown in the browser reads
        /// back unchanged.
        /// </summary>
        private const string DateBindFormat = "yyyy-MM-ddTHH:mm:ss";
        /// <summary>
        /// Shared by the Old Value and New Value boxes; the 120px max-height with overflow:auto
        /// makes long values scroll instead of stretching the row.
        /// </summary>
        private const string ValueBoxStyle = "font-size:0.78rem;max-height:120px;overflow:auto;background:var(--bg-primary);padding:0.5rem;border-radius:var(--radius-sm);";

        [Inject] private ApiClient Api { get; set; } = default!;

        /// <summary>
        /// Holds the last successful result and is null until one arrives; a failed load leaves it
        /// unchanged, so the error alert can appear below older results.
        /// </summary>
        private AuditLogPage? Page;
        /// <summary>
        /// The defaults are computed when the component instance is created: a seven-day window
        /// ending at the local DateTime.Now, page 1, 25 rows per page. Edits to these fields only
        /// reach the server on the next LoadLogs, and nothing here resets Page to 1 when Search is
        /// pressed.
        /// </summary>
        private AuditLogFilter Filter = new()
        {
            StartDate = DateTime.Now.AddDays(-7),
            EndDate = DateTime.Now,
            Page = 1,
            PageSize = 25
        };
        /// <summary>
        /// Ids of rows whose detail row is open; a HashSet keeps each id at most once.
        /// </summary>
        private HashSet<long> ExpandedIds = new();
        /// <summary>
        /// Starts true so the first render, which happens before OnInitializedAsync finishes,
        /// already shows the spinner and a disabled Search button.
        /// </summary>
        private bool Loading = true;
        private string? ErrorMessage;

        /// <summary>
        /// Hand-written render tree; each call site keeps a fixed sequence number so the renderer
        /// can diff one render against the next, and calls inside loops reuse the same numbers for
        /// every row.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Audit trail | WELVOTIA Engineering")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\n\n");

            // Filter bar
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "filter-bar");

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "form-group");
            builder.AddMarkupContent(8, "<label class=\"form-label\">Start Date</label>\n        ");
            builder.OpenElement(9, "input");
            builder.AddAttribute(10, "type", "datetime-local");
            builder.AddAttribute(11, "class", "form-control form-control-sm");
            // The value attribute is formatted with DateBindFormat, and the onchange binder parses
            // the browser's value back into Filter.StartDate; SetUpdatesAttributeName tells the
            // renderer that this event updates "value" on the element.
            builder.AddAttribute(12, "value", BindConverter.FormatValue(Filter.StartDate, DateBindFormat, CultureInfo.InvariantCulture));
            // Bound on change rather than on input, so Filter changes when the field is committed,
            // not on every keystroke.
            builder.AddAttribute(13, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime? value) => Filter.StartDate = value, Filter.StartDate, DateBindFormat, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(14, "\n    ");

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "form-group");
            builder.AddMarkupContent(17, "<label class=\"form-label\">End Date</label>\n        ");
            builder.OpenElement(18, "input");
            builder.AddAttribute(19, "type", "datetime-local");
            builder.AddAttribute(20, "class", "form-control form-control-sm");
            // Same two-way pattern as the start date, writing Filter.EndDate.
            builder.AddAttribute(21, "value", BindConverter.FormatValue(Filter.EndDate, DateBindFormat, CultureInfo.InvariantCulture));
            builder.AddAttribute(22, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime? value) => Filter.EndDate = value, Filter.EndDate, DateBindFormat, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(23, "\n    ");

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "form-group");
            builder.AddMarkupContent(26, "<label class=\"form-label\">Category</label>\n        ");
            builder.OpenElement(27, "select");
            builder.AddAttribute(28, "class", "form-control form-control-sm");
            builder.AddAttribute(29, "value", BindConverter.FormatValue(Filter.Category, (CultureInfo?)null));
            // Option values (Auth, Config, Device, User, System) are the strings stored in
            // Filter.Category and sent to the API; the visible labels differ from them.
            builder.AddAttribute(30, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => Filter.Category = value, Filter.Category, (CultureInfo?)null));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(31, "option");
            // The "All Categories" option carries a value attribute with no text.
            builder.AddAttribute(32, "value");
            builder.AddContent(33, "All Categories");
            builder.CloseElement();
            builder.AddMarkupContent(34, "\n            ");
            builder.OpenElement(35, "option");
            builder.AddAttribute(36, "value", "Auth");
            builder.AddContent(37, "Authentication");
            builder.CloseElement();
            builder.AddMarkupContent(38, "\n            ");
            builder.OpenElement(39, "option");
            builder.AddAttribute(40, "value", "Config");
            builder.AddContent(41, "Configuration");
            builder.CloseElement();
            builder.AddMarkupContent(42, "\n            ");
            builder.OpenElement(43, "option");
            builder.AddAttribute(44, "value", "Device");
            builder.AddContent(45, "Device");
            builder.CloseElement();
            builder.AddMarkupContent(46, "\n            ");
            builder.OpenElement(47, "option");
            builder.AddAttribute(48, "value", "User");
            builder.AddContent(49, "User Management");
            builder.CloseElement();
            builder.AddMarkupContent(50, "\n            ");
            builder.OpenElement(51, "option");
            builder.AddAttribute(52, "value", "System");
            builder.AddContent(53, "System");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(54, "\n    ");

            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "form-group");
            builder.AddMarkupContent(57, "<label class=\"form-label\">Action</label>\n        ");
            builder.OpenElement(58, "input");
            builder.AddAttribute(59, "type", "text");
            builder.AddAttribute(60, "class", "form-control form-control-sm");
            builder.AddAttribute(61, "placeholder", "e.g. Login, Update…");
            builder.AddAttribute(62, "value", BindConverter.FormatValue(Filter.Action, (CultureInfo?)null));
            // Free-text action filter, written to Filter.Action on change and applied on the next
            // search.
            builder.AddAttribute(63, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => Filter.Action = value, Filter.Action, (CultureInfo?)null));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(64, "\n    ");

            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "form-group");
            builder.AddAttribute(67, "style", "display:flex;align-items:end;");
            builder.OpenElement(68, "button");
            builder.AddAttribute(69, "class", "btn btn-primary btn-sm");
            // Calls LoadLogs directly. Blazor re-renders after the handler's first await and again
            // when it completes, so the spinner appears while the request runs.
            builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadLogs));
            // Disabled during a load, so this button cannot start a second request while one is
            // pending.
            builder.AddAttribute(71, "disabled", Loading);
            if (Loading)
            {
                builder.AddMarkupContent(72, "<span class=\"spinner-sm\"></span>");
            }
            builder.AddMarkupContent(73, "            Search\n        ");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(74, "\n\n");

            // Results card
            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "glass-card");
            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "class", "card-header");
            builder.OpenElement(79, "h3");
            builder.AddContent(80, "Audit Events (");
            // Shows 0 until a page has loaded.
            builder.AddContent(81, Page?.TotalCount ?? 0);
            builder.AddContent(82, " total)");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(83, "\n    ");

            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "class", "card-body");
            // Branch order matters: while loading only the spinner shows; otherwise a null or
            // empty page shows the empty state, and only a non-empty page reaches the table.
            if (Loading)
            {
                builder.AddMarkupContent(86, "<div style=\"padding:2rem;text-align:center;\"><div class=\"spinner\"></div>\n                <p class=\"text-muted mt-1\">Loading audit logs…</p></div>");
            }
            else if (Page == null || Page.Items.Count == 0)
            {
                builder.AddMarkupContent(87, "<div class=\"empty-state\"><div class=\"icon\">📋</div>\n                <h3>No Audit Logs Found</h3>\n                <p>Adjust your filters or check back later.</p></div>");
            }
            else
            {
                RenderTable(builder, Page);

                // Pagination is drawn only when there is more than one page.
                if (Page.TotalPages > 1)
                {
                    RenderPagination(builder, Page);
                }
            }
            builder.CloseElement();
            builder.CloseElement();

            // Drawn after the results card, so a failed first load shows both the empty state and
            // this message. Its sequence numbers 211 to 213 are distinct from every other number
            // used in this component.
            if (!string.IsNullOrEmpty(ErrorMessage))
            {
                builder.OpenElement(211, "div");
                builder.AddAttribute(212, "class", "alert alert-error mt-2");
                builder.AddContent(213, ErrorMessage);
                builder.CloseElement();
            }
        }

        /// <summary>
        /// Emits the table wrapper, the static header row and one body row per item, plus a detail
        /// row right after each item whose id is in ExpandedIds.
        /// </summary>
        private void RenderTable(RenderTreeBuilder builder, AuditLogPage page)
        {
            builder.OpenElement(88, "div");
            builder.AddAttribute(89, "class", "data-table-wrapper");
            builder.OpenElement(90, "table");
            builder.AddAttribute(91, "class", "data-table");
            builder.AddMarkupContent(92, "<thead><tr><th style=\"width:32px;\"></th>\n                            <th>Timestamp</th>\n                            <th>User</th>\n                            <th>Action</th>\n                            <th>Category</th>\n                            <th>Entity</th>\n                            <th>IP Address</th></tr></thead>\n                    ");
            builder.OpenElement(93, "tbody");

            foreach (var item in page.Items)
            {
                // Read once per item so the toggle arrow's class and the detail row agree.
                var expanded = ExpandedIds.Contains(item.Id);

                builder.OpenElement(94, "tr");
                builder.AddAttribute(95, "class", "expandable-row");
                // The whole row is the click target; the toggle button inside has no handler of
                // its own, so clicks on it reach the row. The lambda captures this iteration's
                // item, so each row toggles its own Id.
                builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleExpand(item.Id)));

                builder.OpenElement(97, "td");
                builder.OpenElement(98, "button");
                // Produces "expand-toggle expanded" when open and "expand-toggle " when closed.
                builder.AddAttribute(99, "class", "expand-toggle " + (expanded ? "expanded" : ""));
                builder.AddMarkupContent(100, "›");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(101, "\n                                ");

                builder.OpenElement(102, "td");
                builder.AddAttribute(103, "class", "timestamp-cell");
                // Formatted with this pattern as received from the API; no time zone conversion
                // happens here.
                builder.AddContent(104, item.Timestamp.ToString("yyyy-MM-dd HH:mm:ss"));
                builder.CloseElement();
                builder.AddMarkupContent(105, "\n                                ");

                builder.OpenElement(106, "td");
                builder.OpenElement(107, "span");
                builder.AddAttribute(108, "style", "color:var(--text-primary);font-weight:500;");
                // A null UserName is displayed as "System".
                builder.AddContent(109, item.UserName ?? "System");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(110, "\n                                ");

                builder.OpenElement(111, "td");
                builder.AddAttribute(112, "style", "font-weight:500;color:var(--text-primary);");
                builder.AddContent(113, item.Action);
                builder.CloseElement();
                builder.AddMarkupContent(114, "\n                                ");

                builder.OpenElement(115, "td");
                builder.OpenElement(116, "span");
                // The badge's colour class comes from GetCategoryClass, while the badge text is
                // the raw category.
                builder.AddAttribute(117, "class", "category-badge " + GetCategoryClass(item.Category));
                builder.AddContent(118, item.Category);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(119, "\n                                ");

                builder.OpenElement(120, "td");
                builder.AddAttribute(121, "class", "text-muted");
                builder.AddAttribute(122, "style", "font-size:0.825rem;");
                // The Entity cell stays empty without an EntityType; an EntityId is shown only
                // alongside a type, so EntityType "Device" with EntityId "12" renders as "Device
                // #12".
                if (!string.IsNullOrEmpty(item.EntityType))
                {
                    builder.OpenElement(123, "span");
                    builder.AddContent(124, item.EntityType);
                    builder.CloseElement();
                    if (!string.IsNullOrEmpty(item.EntityId))
                    {
                        builder.OpenElement(125, "span");
                        builder.AddAttribute(126, "class", "font-mono");
                        builder.AddAttribute(127, "style", "color:var(--text-dim);");
                        builder.AddContent(128, " #");
                        builder.AddContent(129, item.EntityId);
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
                builder.AddMarkupContent(130, "\n                                ");

                builder.OpenElement(131, "td");
                builder.AddAttribute(132, "class", "text-muted");
                builder.AddAttribute(133, "style", "font-size:0.8rem;font-family:monospace;");
                builder.AddContent(134, item.IpAddress);
                builder.CloseElement();
                builder.CloseElement();

                // The detail row is emitted as a sibling tr directly after its row, inside the
                // same tbody.
                if (expanded)
                {
                    RenderDetailRow(builder, item);
                }
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Static because it reads only the item. It shows the event id and user id, then Details,
        /// Old Value and New Value, each only when non-empty.
        /// </summary>
        private static void RenderDetailRow(RenderTreeBuilder builder, AuditLogItem item)
        {
            builder.OpenElement(135, "tr");
            builder.AddAttribute(136, "class", "detail-row");
            builder.OpenElement(137, "td");
            // Spans all seven header columns, including the narrow toggle column.
            builder.AddAttribute(138, "colspan", "7");
            builder.OpenElement(139, "div");
            builder.AddAttribute(140, "class", "detail-content");

            builder.OpenElement(141, "div");
            builder.AddAttribute(142, "class", "detail-item");
            builder.AddMarkupContent(143, "<span class=\"detail-label\">Event ID</span>\n                                                ");
            builder.OpenElement(144, "span");
            builder.AddAttribute(145, "class", "detail-value font-mono");
            builder.AddContent(146, item.Id);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(147, "\n                                            ");

            builder.OpenElement(148, "div");
            builder.AddAttribute(149, "class", "detail-item");
            builder.AddMarkupContent(150, "<span class=\"detail-label\">User ID</span>\n                                                ");
            builder.OpenElement(151, "span");
            builder.AddAttribute(152, "class", "detail-value font-mono");
            // A null UserId is shown as "N/A".
            builder.AddContent(153, item.UserId ?? "N/A");
            builder.CloseElement();
            builder.CloseElement();

            if (!string.IsNullOrEmpty(item.Details))
            {
                builder.OpenElement(154, "div");
                builder.AddAttribute(155, "class", "detail-item");
                // grid-column:1/-1 makes the Details block span the full width of the detail grid.
                builder.AddAttribute(156, "style", "grid-column:1/-1;");
                builder.AddMarkupContent(157, "<span class=\"detail-label\">Details</span>\n                                                    ");
                builder.OpenElement(158, "span");
                builder.AddAttribute(159, "class", "detail-value");
                builder.AddContent(160, item.Details);
                builder.CloseElement();
                builder.CloseElement();
            }

            // Old and new values use the monospace scroll-box style, so long serialized values
            // stay within 120px.
            if (!string.IsNullOrEmpty(item.OldValue))
            {
                builder.OpenElement(161, "div");
                builder.AddAttribute(162, "class", "detail-item");
                builder.AddMarkupContent(163, "<span class=\"detail-label\">Old Value</span>\n                                                    ");
                builder.OpenElement(164, "span");
                builder.AddAttribute(165, "class", "detail-value font-mono");
                builder.AddAttribute(166, "style", ValueBoxStyle);
                builder.AddContent(167, item.OldValue);
                builder.CloseElement();
                builder.CloseElement();
            }

            if (!string.IsNullOrEmpty(item.NewValue))
            {
                builder.OpenElement(168, "div");
                builder.AddAttribute(169, "class", "detail-item");
                builder.AddMarkupContent(170, "<span class=\"detail-label\">New Value</span>\n                                                    ");
                builder.OpenElement(171, "span");
                builder.AddAttribute(172, "class", "detail-value font-mono");
                builder.AddAttribute(173, "style", ValueBoxStyle);
                builder.AddContent(174, item.NewValue);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Draws "Page X of Y (N total)" plus first, previous, a window of numbered pages, next and
        /// last buttons; each button calls GoToPage.
        /// </summary>
        private void RenderPagination(RenderTreeBuilder builder, AuditLogPage page)
        {
            builder.OpenElement(175, "div");
            builder.AddAttribute(176, "class", "pagination");

            builder.OpenElement(177, "div");
            builder.AddAttribute(178, "class", "pagination-info");
            builder.AddMarkupContent(179, "\n                        Page ");
            builder.AddContent(180, page.Page);
            builder.AddContent(181, " of ");
            builder.AddContent(182, page.TotalPages);
            builder.AddContent(183, " (");
            builder.AddContent(184, page.TotalCount);
            builder.AddMarkupContent(185, " total)\n                    ");
            builder.CloseElement();
            builder.AddMarkupContent(186, "\n                    ");

            builder.OpenElement(187, "div");
            builder.AddAttribute(188, "class", "pagination-buttons");

            builder.OpenElement(189, "button");
            // First and previous are disabled on page 1, so they never request page 0.
            builder.AddAttribute(190, "disabled", page.Page <= 1);
            builder.AddAttribute(191, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPage(1)));
            builder.AddMarkupContent(192, "«");
            builder.CloseElement();
            builder.AddMarkupContent(193, "\n                        ");

            builder.OpenElement(194, "button");
            builder.AddAttribute(195, "disabled", page.Page <= 1);
            // Reads the Page field when clicked rather than the page parameter; both are the same
            // object until a later load replaces it.
            builder.AddAttribute(196, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPage(Page!.Page - 1)));
            builder.AddMarkupContent(197, "‹");
            builder.CloseElement();

            // Shows up to five page numbers centred on the current page and clamped to
            // 1..TotalPages: page 1 of 10 gives 1 to 3, page 5 of 10 gives 3 to 7, and page 10 of
            // 10 gives 8 to 10.
            for (var i = Math.Max(1, page.Page - 2); i <= Math.Min(page.TotalPages, page.Page + 2); i++)
            {
                // Copies the loop variable, because the for-loop's i is one shared variable;
                // without the copy, every button's lambda would see i's final value when clicked.
                var pg = i;
                builder.OpenElement(198, "button");
                // The current page's button is marked active but stays clickable, and clicking it
                // reloads the same page.
                builder.AddAttribute(199, "class", pg == page.Page ? "active" : "");
                builder.AddAttribute(200, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPage(pg)));
                builder.AddContent(201, pg);
                builder.CloseElement();
            }

            builder.OpenElement(202, "button");
            // Next and last are disabled on the final page, so they never request a page past
            // TotalPages.
            builder.AddAttribute(203, "disabled", page.Page >= page.TotalPages);
            builder.AddAttribute(204, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPage(Page!.Page + 1)));
            builder.AddMarkupContent(205, "›");
            builder.CloseElement();
            builder.AddMarkupContent(206, "\n                        ");

            builder.OpenElement(207, "button");
            builder.AddAttribute(208, "disabled", page.Page >= page.TotalPages);
            builder.AddAttribute(209, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPage(Page!.TotalPages)));
            builder.AddMarkupContent(210, "»");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Runs once when the component starts and loads the first page with the default filter.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadLogs();
        }

        /// <summary>
        /// Sets Loading, clears the old error and all expansions, then asks the API with the
        /// current Filter. A successful result with data replaces Page; any other result sets
        /// ErrorMessage to the server's message or a fallback; an exception becomes an "Error: ..."
        /// message. In every case finally clears Loading.
        /// </summary>
        private async Task LoadLogs()
        {
            Loading = true;
            ErrorMessage = null;
            // Expanded ids belong to the previous result and may not appear in the new one, so
            // they are dropped before each load.
            ExpandedIds.Clear();

            try
            {
                // Filter is passed as the live object, so the request carries whatever the inputs
                // last committed.
                var result = await Api.GetAuditLogsAsync(Filter);
                if (result.Success && result.Data != null)
                {
                    Page = result.Data;
                }
                else
                {
                    // On failure Page keeps its previous value, so the table can still show the
                    // earlier results.
                    ErrorMessage = result.Message ?? "Failed to load audit logs.";
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Error: {ex.Message}";
            }
            finally
            {
                Loading = false;
            }
        }

        /// <summary>
        /// Stores the target page in Filter before loading, so any committed filter edits are sent
        /// together with the new page number.
        /// </summary>
        private async Task GoToPage(int page)
        {
            Filter.Page = page;
            await LoadLogs();
        }

        /// <summary>
        /// Flips membership of the id; the event callback's re-render then adds or removes that
        /// row's detail row.
        /// </summary>
        private void ToggleExpand(long id)
        {
            if (ExpandedIds.Contains(id))
                ExpandedIds.Remove(id);
            else
                ExpandedIds.Add(id);
        }

        /// <summary>
        /// Lowercases the category with the current culture and maps it to a CSS class: "Auth"
        /// gives "auth", "Config" or "Configuration" give "config", and null or unknown values such
        /// as "Billing" fall back to "system".
        /// </summary>
        private string GetCategoryClass(string? category) => category?.ToLower() switch
        {
            "auth" => "auth",
            "config" or "configuration" => "config",
            "device" => "device",
            "user" => "user",
            "system" => "system",
            _ => "system"
        };
    }
}
