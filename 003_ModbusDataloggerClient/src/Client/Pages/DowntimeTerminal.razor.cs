/*
 * Renders a shop-floor terminal where operators assign downtime reasons to machine stops. It shows
 * live line state and shift OEE, a list of uncoded stops, a two-step category-then-reason panel
 * for the selected stop, and an undo toast. OnInitializedAsync loads the reason list, then Refresh
 * pulls the last 8 hours of status. A timer repeats that refresh every 5 seconds. Code posts the
 * chosen reason and opens a 5-second undo window. Undo posts the same stop with no reason, and a
 * sequence counter makes stale undo timers do nothing. Dispose stops both timers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ModbusDatalogger.Client.Components;
using ModbusDatalogger.Client.Services;

namespace ModbusDatalogger.Client.Pages
{
    /// <summary>
    /// Shop-floor downtime-coding kiosk.
    ///
    /// Live machine state + the uncoded-stop queue (newest first) with tap-to-select and a
    /// two-tap code-entry flow (category, then reason) sized for an operator at the machine.
    /// A freshly coded stop can be undone for a few seconds.
    /// </summary>
    [Authorize(Roles = "Admin,Operator")]
    [Route("/oee/terminal")]
    public class DowntimeTerminal : ComponentBase, IDisposable
    {
        /// <summary>
        /// Status stays null until the first successful Refresh. While it is null, the state line
        /// shows "…" and the OEE block is not rendered.
        /// </summary>
        private OeeStatus? Status;
        private List<DowntimeReason> Reasons = new();
        /// <summary>
        /// Uncoded is rebuilt by every successful Refresh from Status.Stops, so it is never edited
        /// in place.
        /// </summary>
        private List<OeeStop> Uncoded = new();
        /// <summary>
        /// Stops are identified by StartUtc rather than by reference throughout this class: for
        /// highlighting, for dropping a vanished selection, and for reselecting after Undo.
        /// </summary>
        private OeeStop? Selected;
        private string? Category;
        private string Comment = "";
        /// <summary>
        /// Busy disables the reason buttons and the Undo button while a request is in flight.
        /// ShowAll is only ever set to true, so once expanded the list stays expanded.
        /// </summary>
        private bool Busy, ShowAll;
        private string? Alert;
        /// <summary>
        /// AlertOk picks the success or error style for Alert. _scrollToPanel is a one-shot flag
        /// set by Select and consumed by OnAfterRenderAsync.
        /// </summary>
        private bool AlertOk, _scrollToPanel;
        // Only this many uncoded stops are rendered up front; "Show all" reveals the rest.
        // Keeps the kiosk snappy when a long backlog builds up (e.g. weekend, nothing coded).
        private const int VisibleStops = 10;
        /// <summary>
        /// The JS runtime is used only to scroll the code panel into view.
        /// </summary>
        [Inject] private IJSRuntime JS { get; set; } = default!;
        [Inject] private ApiClient Api { get; set; } = default!;
        /// <summary>
        /// _timer drives the periodic Refresh. It is created once in OnInitializedAsync and
        /// released in Dispose.
        /// </summary>
        private System.Threading.Timer? _timer;
        /// <summary>
        /// LastCoded holds the stop and the reason code shown in the undo toast. A null value hides
        /// the toast and makes Undo a no-op.
        /// </summary>
        private (OeeStop Stop, string Code)? LastCoded;
        private System.Threading.Timer? _undoTimer;
        /// <summary>
        /// _undoSeq is a generation counter. StartUndoWindow and Undo both increment it, so a
        /// hide-timer callback that captured an older value returns without touching LastCoded. It
        /// also serves as the toast's render key.
        /// </summary>
        private int _undoSeq;
        /// <summary>
        /// UndoMs sets both the length of the undo window and the status polling interval.
        /// </summary>
        private const int UndoMs = 5000;

        /// <summary>
        /// The sequence numbers passed to the builder are fixed per source position, and Blazor's
        /// diffing relies on them staying constant between renders. New output needs its own unused
        /// numbers.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Downtime terminal | SENTRIQ Runtime")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\n\n");
            builder.OpenComponent<ProductionNav>(4);
            builder.CloseComponent();
            builder.AddMarkupContent(5, "\n\n");

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "terminal-grid");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "term-side");

            // ---------------- live state ----------------
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "glass-card term-status");
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "term-line");
            builder.AddContent(14, Status?.LineName ?? "Line");
            builder.CloseElement();
            builder.AddMarkupContent(15, "\n        ");
            builder.OpenElement(16, "div");
            // The "stopped" class is added only when Status is known and not running. A null
            // Status gets neither modifier.
            builder.AddAttribute(17, "class", "term-state " + (Status?.RunningNow == false ? "stopped" : ""));
            builder.AddAttribute(18, "role", "status");
            builder.AddAttribute(19, "aria-live", "polite");
            builder.AddContent(20, Status == null ? "…" : Status.RunningNow ? "RUNNING" : "STOPPED");
            builder.CloseElement();
            // The comparison with false is false when Status is null, so Status is known to be
            // non-null inside this block.
            if (Status?.RunningNow == false)
            {
                var ongoing = Status.Stops.FirstOrDefault(s => s.Ongoing);
                if (ongoing != null)
                {
                    builder.OpenElement(21, "div");
                    builder.AddAttribute(22, "class", "term-elapsed");
                    // Elapsed is computed at render time, so it advances only when the page
                    // re-renders. The 5-second poll makes that happen at least every 5 seconds.
                    builder.AddContent(23, Elapsed(ongoing.StartUtc));
                    builder.CloseElement();
                    builder.AddMarkupContent(24, "\n            ");
                    builder.OpenElement(25, "div");
                    builder.AddAttribute(26, "class", "term-line");
                    builder.AddContent(27, "since ");
                    builder.AddContent(28, ongoing.StartUtc.ToLocalTime().ToString("HH:mm:ss"));
                    builder.CloseElement();
                }
            }
            if (Status != null)
            {
                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "style", "margin-top:1.25rem;text-align:left;");
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "style", "display:flex;justify-content:space-between;align-items:baseline;gap:0.5rem;");
                builder.AddMarkupContent(33, "<span class=\"term-line\">Shift OEE</span>\n                    ");
                builder.OpenElement(34, "strong");
                builder.AddAttribute(35, "style", "font-size:1.4rem;font-variant-numeric:tabular-nums;");
                // Oee is a fraction. For example, 0.734 is multiplied to 73.4 and shown as "73.4
                // %".
                builder.AddContent(36, (Status.Oee * 100d).ToString("0.0"));
                builder.AddContent(37, " %");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(38, "\n                ");
                builder.OpenComponent<BulletBar>(39);
                builder.AddComponentParameter(40, "Value", Status.Oee);
                builder.AddComponentParameter(41, "Target", Status.TargetOee);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(42, "\n            ");
                builder.OpenElement(43, "div");
                builder.AddAttribute(44, "class", "term-line");
                builder.AddAttribute(45, "style", "margin-top:0.75rem;");
                // "N0" adds group separators and no decimals, so 12345 becomes "12,345" in an
                // en-US culture.
                builder.AddContent(46, Status.GoodCount.ToString("N0"));
                builder.AddMarkupContent(47, " good · ");
                // This is the full uncoded count, not just the number of rows visible below.
                builder.AddContent(48, Uncoded.Count);
                builder.AddContent(49, " uncoded stop(s)");
                builder.CloseElement();
            }
            builder.CloseElement();

            // ---------------- code panel ----------------
            if (Selected != null)
            {
                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", "glass-card term-code");
                builder.AddAttribute(52, "id", "term-code");
                builder.OpenElement(53, "div");
                builder.AddAttribute(54, "class", "card-header");
                builder.OpenElement(55, "h3");
                builder.AddContent(56, "Code stop ");
                builder.AddContent(57, Selected.StartUtc.ToLocalTime().ToString("HH:mm:ss"));
                builder.AddMarkupContent(58, " · ");
                // "0.#" keeps at most one decimal, so 7.46 shows as "7.5" and 12.0 shows as "12".
                builder.AddContent(59, Selected.Minutes.ToString("0.#"));
                builder.AddContent(60, " min");
                builder.CloseElement();
                builder.AddMarkupContent(61, "\n                ");
                builder.OpenElement(62, "button");
                builder.AddAttribute(63, "class", "btn btn-ghost term-btn");
                builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearSelection));
                builder.AddContent(65, "Cancel");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(66, "\n            ");
                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "card-body");
                builder.AddMarkupContent(69, "<h4 class=\"term-step\" style=\"margin-top:0;\">1 · Category</h4>\n                ");
                builder.OpenElement(70, "div");
                builder.AddAttribute(71, "class", "term-choices");
                // Categories come from enabled reasons, deduplicated and kept in the order they
                // first appear in Reasons. If the reason fetch failed, no buttons are rendered.
                foreach (var category in Reasons.Where(r => r.Enabled).Select(r => r.Category).Distinct())
                {
                    builder.OpenElement(72, "button");
                    builder.AddAttribute(73, "class", "btn term-btn " + (Category == category ? "btn-primary" : "btn-ghost"));
                    builder.AddAttribute(74, "aria-pressed", Category == category ? "true" : "false");
                    // Each foreach iteration has its own category variable, so each button's
                    // lambda sets its own category. Switching category keeps Comment.
                    builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Category = category; }));
                    builder.AddContent(76, category);
                    builder.CloseElement();
                }
                builder.CloseElement();
                // The reason step appears only after a category is chosen. Select and
                // ClearSelection both reset Category to null.
                if (Category != null)
                {
                    builder.AddMarkupContent(77, "<h4 class=\"term-step\">2 · Reason</h4>\n                    ");
                    builder.OpenElement(78, "div");
                    builder.AddAttribute(79, "class", "term-choices reasons");
                    foreach (var reason in Reasons.Where(r => r.Enabled && r.Category == Category))
                    {
                        builder.OpenElement(80, "button");
                        builder.AddAttribute(81, "class", "btn btn-ghost term-btn term-reason");
                        builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Code(reason)));
                        // Disabling every reason button while Busy stops a second tap from posting
                        // a second code for the same stop.
                        builder.AddAttribute(83, "disabled", Busy);
                        builder.OpenElement(84, "span");
                        builder.AddContent(85, reason.Name);
                        builder.CloseElement();
                        builder.OpenElement(86, "small");
                        builder.AddContent(87, reason.Code);
                        builder.AddContent(88, reason.IsPlanned ? " · planned" : "");
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(89, "\n                    ");
                    builder.OpenElement(90, "div");
                    builder.AddAttribute(91, "class", "form-group term-comment");
                    builder.AddAttribute(92, "style", "margin-top:0.75rem;margin-bottom:0;");
                    builder.AddMarkupContent(93, "<label class=\"form-label\" for=\"term-comment\">Comment (optional)</label>");
                    builder.OpenElement(94, "input");
                    builder.AddAttribute(95, "id", "term-comment");
                    builder.AddAttribute(96, "class", "form-control");
                    // Comment is bound on change rather than on input, so it updates when the
                    // field loses focus or Enter is pressed.
                    builder.AddAttribute(97, "value", BindConverter.FormatValue(Comment));
                    builder.AddAttribute(98, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => Comment = value, Comment));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(99, "\n\n    ");

            // ---------------- uncoded queue ----------------
            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "glass-card");
            builder.AddMarkupContent(102, "<div class=\"card-header\"><h3>Uncoded stops (last 8 h)</h3></div>\n        ");
            builder.OpenElement(103, "div");
            builder.AddAttribute(104, "class", "card-body");
            if (!string.IsNullOrEmpty(Alert))
            {
                builder.OpenElement(105, "div");
                builder.AddAttribute(106, "class", "alert " + (AlertOk ? "alert-success" : "alert-error"));
                builder.AddAttribute(107, "role", "status");
                builder.AddContent(108, Alert);
                builder.CloseElement();
            }
            if (Uncoded.Count == 0)
            {
                builder.AddMarkupContent(109, "<p class=\"text-muted\" style=\"font-size:1rem;\">✔ All stops are coded.</p>");
            }
            else
            {
                builder.OpenElement(110, "div");
                builder.AddAttribute(111, "class", "term-stops");
                // Uncoded is sorted newest first, so the collapsed view shows the 10 most recent
                // stops.
                IEnumerable<OeeStop> visible = ShowAll ? Uncoded : Uncoded.Take(VisibleStops);
                foreach (var stop in visible)
                {
                    bool isSelected = Selected?.StartUtc == stop.StartUtc;
                    builder.OpenElement(112, "button");
                    builder.AddAttribute(113, "class", "btn term-btn " + (isSelected ? "btn-primary" : "btn-ghost"));
                    builder.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(stop)));
                    builder.AddAttribute(115, "aria-pressed", isSelected ? "true" : "false");
                    builder.OpenElement(116, "span");
                    builder.AddContent(117, stop.StartUtc.ToLocalTime().ToString("HH:mm:ss"));
                    builder.AddContent(118, stop.Ongoing ? " (ongoing)" : "");
                    builder.CloseElement();
                    builder.AddMarkupContent(119, "\n                            ");
                    builder.OpenElement(120, "span");
                    builder.AddContent(121, stop.Minutes.ToString("0.#"));
                    builder.AddContent(122, " min");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                // The expand button appears only when the backlog is larger than VisibleStops and
                // the list has not been expanded yet.
                if (!ShowAll && Uncoded.Count > VisibleStops)
                {
                    builder.OpenElement(123, "button");
                    builder.AddAttribute(124, "class", "btn btn-ghost term-btn");
                    builder.AddAttribute(125, "style", "width:100%;margin-top:0.5rem;");
                    builder.AddAttribute(126, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ShowAll = true; }));
                    builder.AddContent(127, "Show all ");
                    builder.AddContent(128, Uncoded.Count);
                    builder.AddContent(129, " uncoded stops");
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // ---------------- undo toast ----------------
            if (LastCoded is { } coded)
            {
                builder.OpenElement(130, "div");
                builder.AddAttribute(131, "class", "undo-toast");
                builder.AddAttribute(132, "role", "status");
                builder.AddAttribute(133, "aria-live", "polite");
                // Keying the toast by _undoSeq makes each new coding produce a new toast element
                // instead of reusing the previous one.
                builder.SetKey(_undoSeq);
                builder.OpenElement(134, "span");
                builder.AddContent(135, "Stop at ");
                builder.OpenElement(136, "strong");
                builder.AddContent(137, coded.Stop.StartUtc.ToLocalTime().ToString("HH:mm:ss"));
                builder.CloseElement();
                builder.AddContent(138, " coded as ");
                builder.OpenElement(139, "strong");
                builder.AddContent(140, coded.Code);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(141, "\n        ");
                builder.OpenElement(142, "button");
                builder.AddAttribute(143, "class", "btn btn-ghost");
                builder.AddAttribute(144, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Undo));
                builder.AddAttribute(145, "disabled", Busy);
                builder.AddContent(146, "Undo");
                builder.CloseElement();
                builder.AddMarkupContent(147, "\n        <div class=\"undo-countdown\" aria-hidden=\"true\"></div>");
                builder.CloseElement();
            }
        }

        protected override async Task OnInitializedAsync()
        {
            // A failed reason fetch is ignored and leaves Reasons empty, so the code panel then
            // offers no categories.
            try { var r = await Api.GetReasonsAsync(); Reasons = r.Data ?? new(); } catch { }
            await Refresh();
            // The timer callback runs on a thread-pool thread. InvokeAsync moves the work onto the
            // component's dispatcher, and StateHasChanged is needed because no UI event triggers a
            // render here. The first tick comes 5000 ms after start and then every 5000 ms after
            // that.
            _timer = new System.Threading.Timer(async _ => { await InvokeAsync(async () => { await Refresh(); StateHasChanged(); }); },
                                                null, UndoMs, UndoMs);
        }
        private async Task Refresh()
        {
            try
            {
                // The 8-hour argument matches the "last 8 h" heading on the queue.
                var s = await Api.GetOeeStatusAsync(8);
                if (s.Success && s.Data != null)
                {
                    Status = s.Data;
                    // Stops that already have a reason code or are flagged NoData are excluded.
                    // The rest are ordered newest first.
                    Uncoded = s.Data.Stops.Where(x => x.ReasonCode == null && !x.NoData)
                                          .OrderByDescending(x => x.StartUtc).ToList();
                    // A selected stop that is no longer in the uncoded list closes the code panel
                    // on the next render.
                    if (Selected != null && Uncoded.All(x => x.StartUtc != Selected.StartUtc)) Selected = null; // got picked up elsewhere
                }
            }
            catch { }
        }
        // ---------------- selection ----------------
        private void Select(OeeStop s) { Selected = s; Category = null; Comment = ""; Alert = null; _scrollToPanel = true; }
        private void ClearSelection() { Selected = null; Category = null; Comment = ""; }
        /// <summary>
        /// Only the flag decides whether to scroll; firstRender is ignored. The flag is cleared
        /// before the await so that a render finishing during the call does not scroll again.
        /// Script errors are swallowed.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (!_scrollToPanel) return;
            _scrollToPanel = false;
            try { await JS.InvokeVoidAsync("torroriaScrollIntoView", "term-code"); } catch { }
        }
        /// <summary>
        /// Posts the chosen reason for the selected stop. On success it resets the panel and opens
        /// the undo window, and it always refreshes from the server afterwards. Failures surface in
        /// Alert instead of throwing.
        /// </summary>
        private async Task Code(DowntimeReason r)
        {
            if (Selected == null) return;
            // A local copy is kept because Selected is cleared on success and Refresh may null it.
            var stop = Selected;
            Busy = true; Alert = null;
            try
            {
                // Ongoing stops are sent with a null end, since they have not finished yet.
                var res = await Api.CodeStopAsync(stop.StartUtc, stop.Ongoing ? null : stop.EndUtc, r.Id, Comment);
                if (res.Success)
                {
                    Selected = null; Category = null; Comment = "";
                    StartUndoWindow(stop, r.Code);
                }
                else { Alert = res.Message ?? "Coding failed."; AlertOk = false; }
                // Refresh also runs after a rejected request, so the list matches the server in
                // both outcomes.
                await Refresh();
            }
            catch (Exception ex) { Alert = "Error: " + ex.Message; AlertOk = false; }
            finally { Busy = false; }
        }
        /// <summary>
        /// Each call replaces the previous toast and timer. The one-shot timer hides the toast
        /// after UndoMs only if no newer window or Undo has incremented _undoSeq in the meantime.
        /// </summary>
        private void StartUndoWindow(OeeStop stop, string code)
        {
            LastCoded = (stop, code);
            var seq = ++_undoSeq;
            _undoTimer?.Dispose();
            _undoTimer = new System.Threading.Timer(_ => { InvokeAsync(() => { if (seq != _undoSeq) return; LastCoded = null; StateHasChanged(); }); }, null, UndoMs, System.Threading.Timeout.Infinite);
        }
        private async Task Undo()
        {
            // Undo clears the toast and increments _undoSeq before any await. That way a
            // hide-timer callback that fires during the request finds a mismatched sequence and
            // does nothing.
            if (LastCoded is not { } last) return;
            var stop = last.Stop;
            LastCoded = null; _undoSeq++;
            _undoTimer?.Dispose();
            Busy = true;
            try
            {
                // Undo sends the same stop with a null reason id and an empty comment, which is
                // the request used to uncode it.
                var res = await Api.CodeStopAsync(stop.StartUtc, stop.Ongoing ? null : stop.EndUtc, null, "");
                AlertOk = res.Success;
                Alert = res.Success ? $"Undone. The stop at {stop.StartUtc.ToLocalTime():HH:mm:ss} is uncoded again." : (res.Message ?? "Undo failed.");
                await Refresh();
                // After a successful undo, the stop is reselected if it is back in the uncoded
                // list. This goes through Selected directly rather than through Select, so no
                // scroll is triggered.
                if (res.Success) Selected = Uncoded.FirstOrDefault(x => x.StartUtc == stop.StartUtc);
            }
            catch (Exception ex) { Alert = "Error: " + ex.Message; AlertOk = false; }
            finally { Busy = false; }
        }
        /// <summary>
        /// Elapsed is shown as "h:mm:ss" from one hour upward and as "mm:ss" below that. For
        /// example, 75 minutes shows as "1:15:00" and 4 minutes 5 seconds shows as "04:05".
        /// </summary>
        private static string Elapsed(DateTime startUtc)
        {
            var ts = DateTime.UtcNow - startUtc;
            return ts.TotalHours >= 1 ? ts.ToString(@"h\:mm\:ss") : ts.ToString(@"mm\:ss");
        }
        /// <summary>
        /// Disposing both timers stops further refreshes and hide callbacks once the page is left.
        /// </summary>
        public void Dispose() { _timer?.Dispose(); _undoTimer?.Dispose(); }
    }
}
