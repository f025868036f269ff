/*
 * Builds the batch page as a hand-written render tree with five parts: a card for the running
 * batch (or a start form when none runs), a traceability search, a filterable list of batch
 * records, a modal for one record, and an electronic-signature dialog. Data comes from ApiClient
 * into the fields Running, List, Detail and Trace, which the render methods read; event handlers
 * update those fields and Blazor re-renders. Each signed action follows one path: a Begin method
 * fills Sign, which opens the dialog, and ConfirmSign sends the request to the API call that
 * matches Sign.Kind. Starting a batch asks for a signature only when the security settings require
 * one. A 15-second timer reloads the running batch until Dispose stops it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ModbusDatalogger.Client.Components;
using ModbusDatalogger.Client.Services;

namespace ModbusDatalogger.Client.Pages;

/// <summary>
/// Lot/batch genealogy + the batch record (FDA 21 CFR Part 11). One continuous writable
/// process at a time; material lots and parameter results bind onto it; complete/abort
/// signs it. An administrator reviews and releases.
/// </summary>
[Authorize]
[Route("/batches")]
public class Batches : ComponentBase, IDisposable
{
    /// <summary>
    /// Supplies the signed-in user's roles to OnInitializedAsync; when no provider cascades it, the
    /// value is null and CanOperate and IsAdmin stay false.
    /// </summary>
    [CascadingParameter] private Task<Microsoft.AspNetCore.Components.Authorization.AuthenticationState>? AuthState { get; set; }

    // Inline two-step signing, state-preserving: every transactional control stays
    // on this page and the record area behind the dialog is intact when it closes
    // (no page navigation).
    private sealed record SignRequest(string Kind, string Title, string Meaning, string ConfirmText,
        bool Danger, bool ShowNotes, bool Flag);
    /// <summary>
    /// A non-null value opens the signature dialog and describes what confirming it will do. Kind
    /// selects the branch in ConfirmSign ("start", "end", "review", or anything else for a plain
    /// signature). Flag means abort for "end" and approve for "review".
    /// </summary>
    private SignRequest? Sign;
    /// <summary>
    /// Server message from a failed signed action, shown inside the dialog so the user can retry
    /// without closing it; cleared on cancel and at the start of each confirm.
    /// </summary>
    private string? SignError;
    /// <summary>
    /// Closing notes typed in the dialog; only the "end" path sends them, and BeginEnd empties them
    /// before each new request.
    /// </summary>
    private string SignNotes = "";

    [Inject] private IJSRuntime JS { get; set; } = null!;
    /// <summary>
    /// The only data source here; every load and action goes through it and reads Success, Data and
    /// Message from the response.
    /// </summary>
    [Inject] private ApiClient Api { get; set; } = null!;

    /// <summary>
    /// Rows for the records table, reloaded by LoadList with the current Search and StatusFilter;
    /// replaced by an empty list when the response has no data.
    /// </summary>
    private List<BatchInfo> List = new();
    private List<ProductDef> Products = new();
    /// <summary>
    /// The batch currently in progress, or null; it decides whether the top card shows the live
    /// batch or the start form, and "end" signatures act on its Id.
    /// </summary>
    private BatchInfo? Running;
    /// <summary>
    /// The record shown in the modal; null hides the modal. Review, verifier signatures, material
    /// entry and the PDF download all act on it.
    /// </summary>
    private BatchInfo? Detail;
    /// <summary>
    /// Form model for a new batch; bound field by field in RenderStartForm and replaced with a
    /// fresh instance after a successful start.
    /// </summary>
    private BatchStart Start = new();
    /// <summary>
    /// Form model for the material row being added to Detail; Open resets it so input never carries
    /// over from one record to another.
    /// </summary>
    private BatchMaterial NewMat = new();
    /// <summary>
    /// Result of the last traceability search; stays on screen until the next successful search
    /// replaces it.
    /// </summary>
    private TraceResult? Trace;
    private string TraceQuery = "";
    /// <summary>
    /// Banner text at the top of the page; only Show assigns it, so a message stays until the next
    /// call to Show replaces it.
    /// </summary>
    private string? Alert;
    private bool AlertOk;
    /// <summary>
    /// Shared in-flight flag: it disables the start, add-material and PDF buttons and is passed to
    /// the signature dialog, and each action resets it in a finally block.
    /// </summary>
    private bool Busy;
    /// <summary>
    /// True for Operator or Admin; it gates starting, completing, aborting, adding materials and
    /// verifier signatures.
    /// </summary>
    private bool CanOperate;
    /// <summary>
    /// True only for the Admin role; only admins see the Reject and release buttons on a closed
    /// record.
    /// </summary>
    private bool IsAdmin;
    /// <summary>
    /// From the security settings; when true, BeginStart opens the signature dialog instead of
    /// starting the batch directly.
    /// </summary>
    private bool ESignPolicy;
    private string Search = "";
    /// <summary>
    /// Empty string means all statuses and matches the first option's empty value; any other value
    /// is one of StatusOptions and is passed to GetBatchesAsync.
    /// </summary>
    private string StatusFilter = "";
    /// <summary>
    /// Created in OnInitializedAsync and disposed in Dispose.
    /// </summary>
    private System.Threading.Timer? _timer;

    /// <summary>
    /// Values for the status filter dropdown; the same strings are compared against
    /// BatchInfo.Status elsewhere on this page.
    /// </summary>
    private static readonly string[] StatusOptions = { "Running", "Completed", "Aborted", "Released", "Rejected" };

    /// <summary>
    /// Draws the page from the current field values, top to bottom: title, production navigation,
    /// alert, the running card or start form beside the trace panel, the records table, the detail
    /// modal when Detail is set, and the sign dialog.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed constants that Blazor uses to match elements between renders;
        // they run on from one helper method to the next, so any new element needs a number not
        // already used.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Batches & lots | SENTRIQ Runtime")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenComponent<ProductionNav>(4);
        builder.CloseComponent();

        // The banner's class depends on AlertOk, so success and error messages share one element.
        if (!string.IsNullOrEmpty(Alert))
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "alert " + (AlertOk ? "alert-success" : "alert-error"));
            builder.AddAttribute(7, "role", "status");
            builder.AddContent(8, Alert);
            builder.CloseElement();
        }

        // The responsive grid puts the batch card and the trace card side by side, each at least
        // 340px wide, and wraps them when space is short.
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "style", "display:grid;grid-template-columns:repeat(auto-fit,minmax(340px,1fr));gap:1rem;margin-bottom:1rem;");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "glass-card");
        // Exactly one of the two renders: a running batch replaces the start form, so only one
        // batch can be started from this page at a time.
        if (Running != null) RenderRunning(builder, Running);
        else RenderStartForm(builder);
        builder.CloseElement();
        // The numbering jumps past the numbers used by RenderRunning and RenderStartForm so the
        // trace card keeps its own range.
        builder.AddMarkupContent(179, "\n\n");
        RenderTrace(builder);
        builder.CloseElement();

        builder.AddMarkupContent(233, "\n\n");
        RenderList(builder);

        // The modal appears only after Open has loaded a record; the close button and overlay
        // clicks set Detail back to null.
        if (Detail != null) RenderDetail(builder, Detail);

        // Always rendered, so the dialog component keeps its own state; its visibility comes from
        // the Show parameter, not from this call.
        RenderSignDialog(builder);
    }

    /// <summary>
    /// Draws the running batch card: header, product and order line, start details, live statistics
    /// and progress when Live is present, parameter chips, and operator buttons.
    /// </summary>
    private void RenderRunning(RenderTreeBuilder builder, BatchInfo run)
    {
        var live = run.Live;

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "card-header");
        builder.OpenElement(15, "h3");
        builder.AddContent(16, "Lot ");
        builder.AddContent(17, run.BatchNumber);
        builder.CloseElement();
        builder.AddMarkupContent(18, "<span class=\"run-state\" role=\"status\">Running</span>");
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n");

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "card-body");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "style", "font-size:0.85rem;");
        // Without a product code the line reads "No product"; otherwise it shows the code and
        // name.
        builder.AddContent(24, string.IsNullOrEmpty(run.ProductCode) ? "No product" : run.ProductCode + " " + run.ProductName);
        builder.AddMarkupContent(25, " · order ");
        builder.AddContent(26, string.IsNullOrEmpty(run.OrderNumber) ? "N/A" : run.OrderNumber);
        builder.CloseElement();
        builder.AddMarkupContent(27, "\n");

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "text-muted");
        builder.AddAttribute(30, "style", "font-size:0.75rem;");
        builder.AddContent(31, "started ");
        builder.AddContent(32, run.StartUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
        builder.AddContent(33, " by ");
        builder.AddContent(34, run.StartedBy);
        builder.AddMarkupContent(35, " · ideal ");
        builder.AddContent(36, run.IdealRatePerMin);
        builder.AddContent(37, " /min");
        builder.CloseElement();

        // Statistics and progress need the live snapshot; without it the card shows only the
        // static batch fields and the parameter chips.
        if (live != null)
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "stats-grid");
            builder.AddAttribute(40, "style", "grid-template-columns:repeat(4,1fr);margin:0.75rem 0;");

            builder.OpenElement(41, "div");
            builder.AddMarkupContent(42, "<div class=\"stat-label\">OEE</div>");
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "style", "font-size:1.3rem;font-weight:700;");
            builder.AddContent(45, Pct(live.Oee));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(46, "\n");

            builder.OpenElement(47, "div");
            builder.AddMarkupContent(48, "<div class=\"stat-label\">Good</div>");
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "style", "font-size:1.3rem;font-weight:700;");
            builder.AddContent(51, live.GoodCount.ToString("N0"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(52, "\n");

            builder.OpenElement(53, "div");
            builder.AddMarkupContent(54, "<div class=\"stat-label\">Rejects</div>");
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "style", "font-size:1.3rem;font-weight:700;");
            builder.AddContent(57, live.RejectCount.ToString("N0"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(58, "\n");

            builder.OpenElement(59, "div");
            builder.AddMarkupContent(60, "<div class=\"stat-label\">Down</div>");
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "style", "font-size:1.3rem;font-weight:700;");
            builder.AddContent(63, live.UnplannedStopMinutes.ToString("0"));
            builder.AddContent(64, " m");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            // A target of zero or less skips the progress bar, which also avoids dividing by zero.
            if (run.TargetQuantity > 0)
            {
                // Good count divided by target, times 100, capped at 100; for example, 1200 good
                // against a target of 1000 gives 120, which the cap reduces to 100 so the fill
                // never goes past the track.
                var progress = Math.Min(100, live.GoodCount / run.TargetQuantity * 100);
                builder.OpenElement(65, "div");
                builder.AddAttribute(66, "class", "progress-bar-track");
                builder.AddAttribute(67, "style", "height:10px;");
                builder.AddAttribute(68, "role", "progressbar");
                builder.AddAttribute(69, "aria-valuenow", progress.ToString("0"));
                builder.AddAttribute(70, "aria-valuemin", "0");
                builder.AddAttribute(71, "aria-valuemax", "100");
                builder.OpenElement(72, "div");
                builder.AddAttribute(73, "class", "progress-bar-fill");
                // The same percentage drives the fill width with one optional decimal, while
                // aria-valuenow is rounded to a whole number.
                builder.AddAttribute(74, "style", "width:" + progress.ToString("0.#") + "%;height:100%;");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(75, "\n");

                builder.OpenElement(76, "div");
                builder.AddAttribute(77, "class", "text-muted");
                builder.AddAttribute(78, "style", "font-size:0.72rem;");
                builder.AddContent(79, live.GoodCount.ToString("N0"));
                builder.AddContent(80, " of ");
                builder.AddContent(81, run.TargetQuantity.ToString("N0"));
                builder.AddContent(82, " target");
                builder.CloseElement();
            }
        }

        // Each configured parameter becomes a chip; with no parameters the whole row is left out.
        if (run.Parameters.Count > 0)
        {
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "style", "display:flex;gap:0.4rem;flex-wrap:wrap;margin-top:0.6rem;");
            foreach (var p in run.Parameters)
            {
                // Builds a fixed-point format from the parameter's decimal count, so Decimals 2
                // gives "F2" and a reading of 3.14159 prints as 3.14.
                var fmt = "F" + p.Decimals;
                builder.OpenElement(85, "span");
                // Highlights only a real failure: a parameter with samples that did not pass. One
                // with no samples stays neutral.
                builder.AddAttribute(86, "class", "state-chip " + (p.Samples > 0 && !p.Pass ? "attn" : ""));
                // The hover text shows the observed min and max; a null value prints as nothing
                // after the label.
                builder.AddAttribute(87, "title", $"{p.Label}: min {p.Min?.ToString(fmt)} max {p.Max?.ToString(fmt)}");
                builder.AddContent(88, p.IsCcp ? "CCP " : "");
                builder.AddContent(89, p.Label);
                builder.AddContent(90, " ");
                // No samples shows N/A, a pass shows a check, and a fail shows a cross with the
                // number of excursions.
                builder.AddContent(91, p.Samples == 0 ? "N/A" : p.Pass ? "✔" : $"✖ {p.Excursions}");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Open record, Complete and Abort are offered only to operators and admins; the last two
        // open the signature dialog through BeginEnd.
        if (CanOperate)
        {
            builder.OpenElement(92, "div");
            builder.AddAttribute(93, "style", "display:flex;gap:0.5rem;margin-top:1rem;flex-wrap:wrap;");

            builder.OpenElement(94, "button");
            builder.AddAttribute(95, "class", "btn btn-ghost btn-sm");
            // Opens the full record in the modal, reading Running when clicked rather than using
            // the value from render time.
            builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(Running!.Id)));
            builder.AddContent(97, "Open record");
            builder.CloseElement();
            builder.AddMarkupContent(98, "\n");

            builder.OpenElement(99, "button");
            builder.AddAttribute(100, "class", "btn btn-primary btn-sm");
            // False selects the complete path in BeginEnd; the Abort button passes true.
            builder.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BeginEnd(false)));
            builder.AddContent(102, "Complete batch");
            builder.CloseElement();
            builder.AddMarkupContent(103, "\n");

            builder.OpenElement(104, "button");
            builder.AddAttribute(105, "class", "btn btn-danger btn-sm");
            builder.AddAttribute(106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BeginEnd(true)));
            builder.AddContent(107, "Abort");
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Draws the start form for users who can operate and a short notice for everyone else; each
    /// input writes straight into Start.
    /// </summary>
    private void RenderStartForm(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(108, "<div class=\"card-header\"><h3>Start a batch / lot</h3></div>\n");
        builder.OpenElement(109, "div");
        builder.AddAttribute(110, "class", "card-body");

        // Users who cannot operate get a read-only message instead of the inputs.
        if (!CanOperate)
        {
            builder.AddMarkupContent(111, "<p class=\"text-muted\">No batch running. Operators and administrators can start one.</p>");
        }
        else
        {
            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "form-row");

            builder.OpenElement(114, "div");
            builder.AddAttribute(115, "class", "form-group");
            builder.AddMarkupContent(116, "<label class=\"form-label\" for=\"b-lot\">Lot / batch number *</label>");
            builder.OpenElement(117, "input");
            builder.AddAttribute(118, "id", "b-lot");
            builder.AddAttribute(119, "class", "form-control form-control-sm");
            builder.AddAttribute(120, "placeholder", "e.g. L2026-1011-A");
            // Value and onchange together form two-way binding; the field updates when the input
            // loses focus or is committed, not on every keystroke.
            builder.AddAttribute(121, "value", BindConverter.FormatValue(Start.BatchNumber));
            builder.AddAttribute(122, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => Start.BatchNumber = v, Start.BatchNumber));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(123, "\n");

            builder.OpenElement(124, "div");
            builder.AddAttribute(125, "class", "form-group");
            builder.AddMarkupContent(126, "<label class=\"form-label\" for=\"b-order\">Order</label>");
            builder.OpenElement(127, "input");
            builder.AddAttribute(128, "id", "b-order");
            builder.AddAttribute(129, "class", "form-control form-control-sm");
            builder.AddAttribute(130, "value", BindConverter.FormatValue(Start.OrderNumber));
            builder.AddAttribute(131, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => Start.OrderNumber = v, Start.OrderNumber));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(132, "\n");

            builder.OpenElement(133, "div");
            builder.AddAttribute(134, "class", "form-row");

            builder.OpenElement(135, "div");
            builder.AddAttribute(136, "class", "form-group");
            builder.AddMarkupContent(137, "<label class=\"form-label\" for=\"b-product\">Product</label>\n");
            builder.OpenElement(138, "select");
            builder.AddAttribute(139, "id", "b-product");
            builder.AddAttribute(140, "class", "form-control form-control-sm");
            builder.AddAttribute(141, "value", BindConverter.FormatValue(Start.ProductId));
            // Binds to a nullable int, so the empty first option sets ProductId to null and the
            // batch uses the line's default rate.
            builder.AddAttribute(142, "onchange", EventCallback.Factory.CreateBinder(this, (int? v) => Start.ProductId = v, Start.ProductId));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(143, "option");
            builder.AddAttribute(144, "value");
            builder.AddContent(145, "None (line default rate)");
            builder.CloseElement();
            // Disabled products are left out of the choices but stay in Products.
            foreach (var product in Products.Where(p => p.Enabled))
            {
                builder.OpenElement(146, "option");
                builder.AddAttribute(147, "value", product.Id);
                builder.AddContent(148, product.Code);
                builder.AddContent(149, ": ");
                builder.AddContent(150, product.Name);
                builder.AddContent(151, " (");
                builder.AddContent(152, product.IdealRatePerMin);
                builder.AddContent(153, "/min)");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(154, "\n");

            builder.OpenElement(155, "div");
            builder.AddAttribute(156, "class", "form-group");
            builder.AddMarkupContent(157, "<label class=\"form-label\" for=\"b-target\">Target quantity</label>");
            builder.OpenElement(158, "input");
            builder.AddAttribute(159, "id", "b-target");
            builder.AddAttribute(160, "type", "number");
            builder.AddAttribute(161, "class", "form-control form-control-sm");
            // Invariant culture keeps the number in the dot-decimal form that a number input uses,
            // whatever the UI culture.
            builder.AddAttribute(162, "value", BindConverter.FormatValue(Start.TargetQuantity, CultureInfo.InvariantCulture));
            builder.AddAttribute(163, "onchange", EventCallback.Factory.CreateBinder(this, (double v) => Start.TargetQuantity = v, Start.TargetQuantity, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(164, "\n");

            builder.OpenElement(165, "div");
            builder.AddAttribute(166, "class", "form-group");
            builder.AddMarkupContent(167, "<label class=\"form-label\" for=\"b-notes\">Notes</label>");
            builder.OpenElement(168, "input");
            builder.AddAttribute(169, "id", "b-notes");
            builder.AddAttribute(170, "class", "form-control form-control-sm");
            builder.AddAttribute(171, "value", BindConverter.FormatValue(Start.Notes));
            builder.AddAttribute(172, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => Start.Notes = v, Start.Notes));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(173, "\n");

            builder.OpenElement(174, "button");
            builder.AddAttribute(175, "class", "btn btn-primary btn-sm");
            // The button stays disabled while a request runs or while the lot number is empty or
            // whitespace, so a batch cannot be submitted without one.
            builder.AddAttribute(176, "disabled", Busy || string.IsNullOrWhiteSpace(Start.BatchNumber));
            // Goes to BeginStart, which either asks for a signature or starts the batch directly,
            // depending on ESignPolicy.
            builder.AddAttribute(177, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BeginStart));
            builder.AddMarkupContent(178, "▶ Start batch");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Draws the traceability panel: one input searches by finished lot or supplier lot, and each
    /// matching lot is listed with its materials.
    /// </summary>
    private void RenderTrace(RenderTreeBuilder builder)
    {
        builder.OpenElement(180, "div");
        builder.AddAttribute(181, "class", "glass-card");
        builder.AddMarkupContent(182, "<div class=\"card-header\"><h3>Traceability</h3></div>\n");
        builder.OpenElement(183, "div");
        builder.AddAttribute(184, "class", "card-body");
        builder.AddMarkupContent(185, "<p class=\"text-muted\" style=\"font-size:0.8rem;margin-top:0;\">Search a finished lot (one-down: which material lots went in) or a supplier lot (one-up: which finished lots used it).</p>\n");

        builder.OpenElement(186, "div");
        builder.AddAttribute(187, "style", "display:flex;gap:0.5rem;");
        builder.OpenElement(188, "input");
        builder.AddAttribute(189, "class", "form-control form-control-sm");
        builder.AddAttribute(190, "aria-label", "Lot number");
        builder.AddAttribute(191, "placeholder", "Lot number");
        builder.AddAttribute(192, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, TraceKey));
        builder.AddAttribute(193, "value", BindConverter.FormatValue(TraceQuery));
        // oninput copies every keystroke into TraceQuery, so pressing Enter or clicking Trace
        // searches the text exactly as typed.
        builder.AddAttribute(194, "oninput", EventCallback.Factory.CreateBinder(this, (string? v) => TraceQuery = v!, TraceQuery));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(195, "\n");
        builder.OpenElement(196, "button");
        builder.AddAttribute(197, "class", "btn btn-ghost btn-sm");
        builder.AddAttribute(198, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunTrace));
        builder.AddContent(199, "Trace");
        builder.CloseElement();
        builder.CloseElement();

        // The local copy lets the loop below work on one result even if Trace is replaced during
        // the render.
        var trace = Trace;
        if (trace != null)
        {
            // An empty result names the query that found nothing; the loop below then adds no
            // rows.
            if (trace.Batches.Count == 0)
            {
                builder.OpenElement(200, "p");
                builder.AddAttribute(201, "class", "text-muted");
                builder.AddAttribute(202, "style", "margin-top:0.6rem;");
                builder.AddContent(203, "No lots match \"");
                builder.AddContent(204, trace.Query);
                builder.AddContent(205, "\".");
                builder.CloseElement();
            }
            foreach (var lot in trace.Batches)
            {
                builder.OpenElement(206, "div");
                builder.AddAttribute(207, "style", "border:1px solid var(--border);border-radius:8px;padding:0.5rem 0.7rem;margin-top:0.5rem;font-size:0.82rem;");
                builder.OpenElement(208, "a");
                // Empty href plus preventDefault makes the lot number look like a link without
                // navigating; the click only opens the record modal.
                builder.AddAttribute(209, "href", "");
                builder.AddAttribute(210, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(lot.Id)));
                builder.AddEventPreventDefaultAttribute(211, "onclick", true);
                builder.OpenElement(212, "strong");
                builder.AddContent(213, "Lot ");
                builder.AddContent(214, lot.BatchNumber);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(215, " · ");
                builder.AddContent(216, lot.ProductCode);
                builder.AddMarkupContent(217, " · ");
                builder.AddContent(218, lot.Status);
                builder.AddMarkupContent(219, " · ");
                builder.AddContent(220, lot.StartUtc.ToLocalTime().ToString("yyyy-MM-dd"));
                foreach (var mat in lot.Materials)
                {
                    builder.OpenElement(221, "div");
                    builder.AddAttribute(222, "class", "text-muted");
                    // Bolds the material whose supplier lot equals the query exactly
                    // (case-sensitive), marking the one-up match inside each finished lot.
                    builder.AddAttribute(223, "style", "font-size:0.75rem;" + (mat.SupplierLot == trace.Query ? "color:var(--text);font-weight:700;" : ""));
                    builder.AddMarkupContent(224, "↳ ");
                    builder.AddContent(225, mat.MaterialCode);
                    builder.AddContent(226, " lot ");
                    builder.AddContent(227, mat.SupplierLot);
                    builder.AddContent(228, " (");
                    builder.AddContent(229, mat.Quantity);
                    builder.AddContent(230, " ");
                    builder.AddContent(231, mat.Unit);
                    builder.AddContent(232, ")");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Draws the records table with its search box and status filter; each row opens the record
    /// through Open.
    /// </summary>
    private void RenderList(RenderTreeBuilder builder)
    {
        builder.OpenElement(234, "div");
        builder.AddAttribute(235, "class", "glass-card");

        builder.OpenElement(236, "div");
        builder.AddAttribute(237, "class", "card-header");
        builder.AddMarkupContent(238, "<h3>Batch records</h3>\n");
        builder.OpenElement(239, "div");
        builder.AddAttribute(240, "style", "display:flex;gap:0.5rem;");
        builder.OpenElement(241, "input");
        builder.AddAttribute(242, "class", "form-control form-control-sm");
        builder.AddAttribute(243, "style", "max-width:200px;");
        builder.AddAttribute(244, "aria-label", "Search batches");
        builder.AddAttribute(245, "placeholder", "Search lot / order / SKU");
        builder.AddAttribute(246, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, SearchKey));
        builder.AddAttribute(247, "value", BindConverter.FormatValue(Search));
        // Search updates on each keystroke but the table reloads only when Enter is pressed
        // (SearchKey).
        builder.AddAttribute(248, "oninput", EventCallback.Factory.CreateBinder(this, (string? v) => Search = v!, Search));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(249, "\n");
        builder.OpenElement(250, "select");
        builder.AddAttribute(251, "class", "form-control form-control-sm");
        builder.AddAttribute(252, "style", "max-width:150px;");
        builder.AddAttribute(253, "aria-label", "Status filter");
        builder.AddAttribute(254, "value", BindConverter.FormatValue(StatusFilter));
        // Unlike the search box, changing the status reloads the list right away: the binder sets
        // StatusFilter and then awaits LoadList.
        builder.AddAttribute(255, "onchange", EventCallback.Factory.CreateBinder(this, new Func<string?, Task>(v =>
        {
            StatusFilter = v!;
            return LoadList();
        }), StatusFilter));
        builder.SetUpdatesAttributeName("value");
        // The empty value maps to an empty StatusFilter, which requests every status.
        builder.OpenElement(256, "option");
        builder.AddAttribute(257, "value");
        builder.AddContent(258, "All statuses");
        builder.CloseElement();
        foreach (var status in StatusOptions)
        {
            builder.OpenElement(259, "option");
            builder.AddAttribute(260, "value", status);
            builder.AddContent(261, status);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(262, "\n");

        builder.OpenElement(263, "div");
        builder.AddAttribute(264, "class", "card-body");
        builder.OpenElement(265, "div");
        builder.AddAttribute(266, "class", "data-table-wrapper");
        builder.OpenElement(267, "table");
        builder.AddAttribute(268, "class", "data-table");
        builder.AddMarkupContent(269, "<thead><tr><th scope=\"col\">Lot</th><th scope=\"col\">Product</th><th scope=\"col\">Start</th><th scope=\"col\">End</th><th scope=\"col\">Good</th><th scope=\"col\">OEE</th><th scope=\"col\">Status</th><th scope=\"col\"></th></tr></thead>\n");
        builder.OpenElement(270, "tbody");
        foreach (var b in List)
        {
            // Running rows show an ellipsis instead of stored good count and OEE; the running card
            // shows the live figures.
            var running = b.Status == "Running";
            builder.OpenElement(271, "tr");

            builder.OpenElement(272, "td");
            builder.OpenElement(273, "strong");
            builder.AddContent(274, b.BatchNumber);
            builder.CloseElement();
            builder.AddContent(275, string.IsNullOrEmpty(b.OrderNumber) ? "" : " · " + b.OrderNumber);
            builder.CloseElement();
            builder.AddMarkupContent(276, "\n");

            builder.OpenElement(277, "td");
            builder.AddContent(278, b.ProductCode);
            builder.CloseElement();
            builder.AddMarkupContent(279, "\n");

            builder.OpenElement(280, "td");
            builder.AddAttribute(281, "class", "timestamp-cell");
            builder.AddContent(282, b.StartUtc.ToLocalTime().ToString("MM-dd HH:mm"));
            builder.CloseElement();
            builder.AddMarkupContent(283, "\n");

            builder.OpenElement(284, "td");
            builder.AddAttribute(285, "class", "timestamp-cell");
            // A record with no end time shows N/A in the End column.
            builder.AddContent(286, b.EndUtc?.ToLocalTime().ToString("MM-dd HH:mm") ?? "N/A");
            builder.CloseElement();
            builder.AddMarkupContent(287, "\n");

            builder.OpenElement(288, "td");
            builder.AddContent(289, running ? "…" : b.GoodCount.ToString("N0"));
            builder.CloseElement();
            builder.AddMarkupContent(290, "\n");

            builder.OpenElement(291, "td");
            builder.AddContent(292, running ? "…" : Pct(b.Oee));
            builder.CloseElement();
            builder.AddMarkupContent(293, "\n");

            builder.OpenElement(294, "td");
            builder.OpenElement(295, "span");
            builder.AddAttribute(296, "class", "state-chip");
            builder.AddContent(297, StatusText(b.Status));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(298, "\n");

            builder.OpenElement(299, "td");
            builder.OpenElement(300, "button");
            builder.AddAttribute(301, "class", "btn btn-ghost btn-sm");
            builder.AddAttribute(302, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(b.Id)));
            builder.AddContent(303, "Open");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        // Eight columns match the header, so the empty-state message spans the whole table.
        if (List.Count == 0)
        {
            builder.AddMarkupContent(304, "<tr><td colspan=\"8\" class=\"text-muted\">No batches yet.</td></tr>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Draws the record modal: header, summary, totals, parameter results, materials (with an add
    /// row when editable), signatures, the record hash, and footer actions that depend on status
    /// and role.
    /// </summary>
    private void RenderDetail(RenderTreeBuilder builder, BatchInfo d)
    {
        builder.OpenElement(305, "div");
        builder.AddAttribute(306, "class", "modal-overlay");
        // Clicking the dimmed overlay closes the modal by clearing Detail.
        builder.AddAttribute(307, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Detail = null; }));
        builder.OpenElement(308, "div");
        builder.AddAttribute(309, "class", "modal glass-card");
        // Stops clicks inside the dialog from reaching the overlay, which would otherwise close
        // it.
        builder.AddEventStopPropagationAttribute(310, "onclick", true);
        builder.AddAttribute(311, "style", "max-width:900px;width:96vw;");
        builder.AddAttribute(312, "role", "dialog");
        builder.AddAttribute(313, "aria-modal", "true");
        builder.AddAttribute(314, "aria-label", "Batch record");

        builder.OpenElement(315, "div");
        builder.AddAttribute(316, "class", "modal-header");
        builder.OpenElement(317, "h3");
        builder.AddContent(318, "Batch record: lot ");
        builder.AddContent(319, d.BatchNumber);
        builder.AddContent(320, " ");
        builder.OpenElement(321, "span");
        builder.AddAttribute(322, "class", "state-chip");
        builder.AddContent(323, StatusText(d.Status));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(324, "\n");
        builder.OpenElement(325, "button");
        builder.AddAttribute(326, "class", "modal-close");
        builder.AddAttribute(327, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Detail = null; }));
        builder.AddAttribute(328, "aria-label", "Close");
        builder.AddContent(329, "×");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(330, "\n");

        builder.OpenElement(331, "div");
        builder.AddAttribute(332, "class", "modal-body");
        builder.AddAttribute(333, "style", "max-height:72vh;overflow:auto;");

        builder.OpenElement(334, "div");
        builder.AddAttribute(335, "class", "form-row");
        builder.AddAttribute(336, "style", "font-size:0.82rem;");
        builder.OpenElement(337, "div");
        builder.AddMarkupContent(338, "<strong>Product</strong><br>");
        builder.AddContent(339, string.IsNullOrEmpty(d.ProductCode) ? "N/A" : d.ProductCode + " " + d.ProductName);
        builder.CloseElement();
        builder.AddMarkupContent(340, "\n");
        builder.OpenElement(341, "div");
        builder.AddMarkupContent(342, "<strong>Started</strong><br>");
        builder.AddContent(343, d.StartUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
        builder.AddMarkupContent(344, " · ");
        builder.AddContent(345, d.StartedBy);
        builder.CloseElement();
        builder.AddMarkupContent(346, "\n");
        builder.OpenElement(347, "div");
        builder.AddMarkupContent(348, "<strong>Ended</strong><br>");
        builder.AddContent(349, d.EndUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "running");
        builder.AddContent(350, " ");
        builder.AddContent(351, string.IsNullOrEmpty(d.EndedBy) ? "" : "· " + d.EndedBy);
        builder.CloseElement();
        builder.AddMarkupContent(352, "\n");
        builder.OpenElement(353, "div");
        builder.AddMarkupContent(354, "<strong>Reviewed</strong><br>");
        builder.AddContent(355, d.ReviewedAtUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "N/A");
        builder.AddContent(356, " ");
        builder.AddContent(357, d.ReviewedBy);
        builder.CloseElement();
        builder.CloseElement();

        // While running, the live counters are fresher than the stored totals.
        var live = d.Status == "Running" && d.Live != null ? d.Live : null;

        builder.OpenElement(358, "div");
        builder.AddAttribute(359, "class", "stats-grid");
        builder.AddAttribute(360, "style", "grid-template-columns:repeat(auto-fit,minmax(110px,1fr));margin:0.8rem 0;");

        builder.OpenElement(361, "div");
        builder.AddAttribute(362, "class", "stat-card");
        builder.OpenElement(363, "div");
        builder.AddAttribute(364, "class", "stat-content");
        builder.AddMarkupContent(365, "<div class=\"stat-label\">Total</div>");
        builder.OpenElement(366, "div");
        builder.AddAttribute(367, "class", "stat-value");
        builder.AddAttribute(368, "style", "font-size:1.2rem;");
        // Each total prefers the live counter when one was chosen above and falls back to the
        // stored total, so closed records always show stored values.
        builder.AddContent(369, (live?.TotalCount ?? d.TotalCount).ToString("N0"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(370, "\n");

        builder.OpenElement(371, "div");
        builder.AddAttribute(372, "class", "stat-card");
        builder.OpenElement(373, "div");
        builder.AddAttribute(374, "class", "stat-content");
        builder.AddMarkupContent(375, "<div class=\"stat-label\">Good</div>");
        builder.OpenElement(376, "div");
        builder.AddAttribute(377, "class", "stat-value");
        builder.AddAttribute(378, "style", "font-size:1.2rem;");
        builder.AddContent(379, (live?.GoodCount ?? d.GoodCount).ToString("N0"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(380, "\n");

        builder.OpenElement(381, "div");
        builder.AddAttribute(382, "class", "stat-card");
        builder.OpenElement(383, "div");
        builder.AddAttribute(384, "class", "stat-content");
        builder.AddMarkupContent(385, "<div class=\"stat-label\">Rejects</div>");
        builder.OpenElement(386, "div");
        builder.AddAttribute(387, "class", "stat-value");
        builder.AddAttribute(388, "style", "font-size:1.2rem;");
        builder.AddContent(389, (live?.RejectCount ?? d.RejectCount).ToString("N0"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(390, "\n");

        builder.OpenElement(391, "div");
        builder.AddAttribute(392, "class", "stat-card");
        builder.OpenElement(393, "div");
        builder.AddAttribute(394, "class", "stat-content");
        builder.AddMarkupContent(395, "<div class=\"stat-label\">OEE</div>");
        builder.OpenElement(396, "div");
        builder.AddAttribute(397, "class", "stat-value");
        builder.AddAttribute(398, "style", "font-size:1.2rem;");
        builder.AddContent(399, Pct(live?.Oee ?? d.Oee));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(400, "\n\n");

        builder.AddMarkupContent(401, "<h4>Critical parameters</h4>");
        // With no parameters, a hint about where to configure them replaces the results table.
        if (d.Parameters.Count == 0)
        {
            builder.AddMarkupContent(402, "<p class=\"text-muted\" style=\"font-size:0.8rem;\">None configured. Add them under Production setup → Critical parameters.</p>");
        }
        else
        {
            builder.OpenElement(403, "table");
            builder.AddAttribute(404, "class", "data-table");
            builder.AddMarkupContent(405, "<thead><tr><th scope=\"col\">Parameter</th><th scope=\"col\">Spec</th><th scope=\"col\">Min</th><th scope=\"col\">Max</th><th scope=\"col\">TWA</th><th scope=\"col\">Out of spec</th><th scope=\"col\">Result</th></tr></thead>\n");
            builder.OpenElement(406, "tbody");
            foreach (var p in d.Parameters)
            {
                // Formats this row's spec, min, max and time-weighted average to the parameter's
                // own number of decimals.
                var fmt = "F" + p.Decimals;
                builder.OpenElement(407, "tr");

                builder.OpenElement(408, "td");
                builder.AddContent(409, p.IsCcp ? "CCP · " : "");
                builder.AddContent(410, p.Label);
                builder.CloseElement();

                builder.OpenElement(411, "td");
                // A missing spec limit prints N/A, so a one-sided spec reads, for example, "N/A to
                // 5.00".
                builder.AddContent(412, p.SpecLow?.ToString(fmt) ?? "N/A");
                builder.AddContent(413, " to ");
                builder.AddContent(414, p.SpecHigh?.ToString(fmt) ?? "N/A");
                builder.CloseElement();
                builder.AddMarkupContent(415, "\n");

                builder.OpenElement(416, "td");
                // Min, max and average may be null; a null value leaves the cell empty instead of
                // printing N/A.
                builder.AddContent(417, p.Min?.ToString(fmt));
                builder.CloseElement();
                builder.OpenElement(418, "td");
                builder.AddContent(419, p.Max?.ToString(fmt));
                builder.CloseElement();
                builder.OpenElement(420, "td");
                builder.AddContent(421, p.TimeWeightedAvg?.ToString(fmt));
                builder.CloseElement();
                builder.AddMarkupContent(422, "\n");

                builder.OpenElement(423, "td");
                builder.AddContent(424, p.SecondsOutOfSpec.ToString("0"));
                builder.AddContent(425, " s (");
                builder.AddContent(426, p.Excursions);
                builder.AddMarkupContent(427, "×)");
                builder.CloseElement();
                builder.AddMarkupContent(428, "\n");

                builder.OpenElement(429, "td");
                // No samples gives NO DATA without a colour class; otherwise the result reads PASS
                // or FAIL, styled to match.
                builder.AddAttribute(430, "class", p.Samples == 0 ? "" : p.Pass ? "result-pass" : "result-fail");
                builder.AddAttribute(431, "style", "font-weight:700;");
                builder.AddContent(432, p.Samples == 0 ? "NO DATA" : p.Pass ? "PASS" : "FAIL");
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.AddMarkupContent(433, "<h4 style=\"margin-top:1rem;\">Materials consumed</h4>\n");
        builder.OpenElement(434, "table");
        builder.AddAttribute(435, "class", "data-table");
        builder.AddMarkupContent(436, "<thead><tr><th scope=\"col\">Material</th><th scope=\"col\">Description</th><th scope=\"col\">Supplier lot</th><th scope=\"col\">Qty</th><th scope=\"col\">Recorded</th></tr></thead>\n");
        builder.OpenElement(437, "tbody");
        foreach (var m in d.Materials)
        {
            builder.OpenElement(438, "tr");
            builder.OpenElement(439, "td");
            builder.AddContent(440, m.MaterialCode);
            builder.CloseElement();
            builder.OpenElement(441, "td");
            builder.AddContent(442, m.Description);
            builder.CloseElement();
            builder.OpenElement(443, "td");
            builder.OpenElement(444, "strong");
            builder.AddContent(445, m.SupplierLot);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(446, "td");
            builder.AddContent(447, m.Quantity);
            builder.AddContent(448, " ");
            builder.AddContent(449, m.Unit);
            builder.CloseElement();
            builder.OpenElement(450, "td");
            builder.AddContent(451, m.CapturedBy);
            builder.AddMarkupContent(452, " · ");
            builder.AddContent(453, m.CapturedAtUtc.ToLocalTime().ToString("MM-dd HH:mm"));
            builder.CloseElement();
            builder.CloseElement();
        }
        // Five columns match the materials header.
        if (d.Materials.Count == 0)
        {
            builder.AddMarkupContent(454, "<tr><td colspan=\"5\" class=\"text-muted\">No materials recorded.</td></tr>");
        }
        builder.CloseElement();
        builder.CloseElement();

        // Materials can be added only by operators or admins and only until a record is released
        // or rejected; running, completed and aborted records still accept them.
        if (CanOperate && !(d.Status == "Released" || d.Status == "Rejected"))
        {
            builder.OpenElement(455, "div");
            builder.AddAttribute(456, "class", "form-row");
            builder.AddAttribute(457, "style", "margin-top:0.5rem;");

            builder.OpenElement(458, "div");
            builder.AddAttribute(459, "class", "form-group");
            builder.OpenElement(460, "input");
            builder.AddAttribute(461, "class", "form-control form-control-sm");
            builder.AddAttribute(462, "aria-label", "Material code");
            builder.AddAttribute(463, "placeholder", "Material code");
            builder.AddAttribute(464, "value", BindConverter.FormatValue(NewMat.MaterialCode));
            builder.AddAttribute(465, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => NewMat.MaterialCode = v, NewMat.MaterialCode));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(466, "\n");

            builder.OpenElement(467, "div");
            builder.AddAttribute(468, "class", "form-group");
            builder.OpenElement(469, "input");
            builder.AddAttribute(470, "class", "form-control form-control-sm");
            builder.AddAttribute(471, "aria-label", "Description");
            builder.AddAttribute(472, "placeholder", "Description");
            builder.AddAttribute(473, "value", BindConverter.FormatValue(NewMat.Description));
            builder.AddAttribute(474, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => NewMat.Description = v, NewMat.Description));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(475, "\n");

            builder.OpenElement(476, "div");
            builder.AddAttribute(477, "class", "form-group");
            builder.OpenElement(478, "input");
            builder.AddAttribute(479, "class", "form-control form-control-sm");
            builder.AddAttribute(480, "aria-label", "Supplier lot");
            builder.AddAttribute(481, "placeholder", "Supplier lot *");
            builder.AddAttribute(482, "value", BindConverter.FormatValue(NewMat.SupplierLot));
            builder.AddAttribute(483, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => NewMat.SupplierLot = v, NewMat.SupplierLot));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(484, "\n");

            builder.OpenElement(485, "div");
            builder.AddAttribute(486, "class", "form-group");
            builder.OpenElement(487, "input");
            builder.AddAttribute(488, "type", "number");
            builder.AddAttribute(489, "step", "any");
            builder.AddAttribute(490, "class", "form-control form-control-sm");
            builder.AddAttribute(491, "aria-label", "Quantity");
            builder.AddAttribute(492, "placeholder", "Qty");
            builder.AddAttribute(493, "value", BindConverter.FormatValue(NewMat.Quantity, CultureInfo.InvariantCulture));
            // Quantity is parsed with invariant culture, and step "any" lets the number input
            // accept fractional amounts.
            builder.AddAttribute(494, "onchange", EventCallback.Factory.CreateBinder(this, (double v) => NewMat.Quantity = v, NewMat.Quantity, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(495, "\n");

            builder.OpenElement(496, "div");
            builder.AddAttribute(497, "class", "form-group");
            builder.OpenElement(498, "input");
            builder.AddAttribute(499, "class", "form-control form-control-sm");
            builder.AddAttribute(500, "aria-label", "Unit");
            builder.AddAttribute(501, "placeholder", "Unit");
            builder.AddAttribute(502, "value", BindConverter.FormatValue(NewMat.Unit));
            builder.AddAttribute(503, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => NewMat.Unit = v, NewMat.Unit));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(504, "\n");

            builder.OpenElement(505, "div");
            builder.AddAttribute(506, "class", "form-group");
            builder.AddAttribute(507, "style", "flex:0 0 auto;");
            builder.OpenElement(508, "button");
            builder.AddAttribute(509, "class", "btn btn-ghost btn-sm");
            // AddMaterial posts NewMat against Detail; on success it reloads the record, which
            // also clears the row.
            builder.AddAttribute(510, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddMaterial));
            builder.AddAttribute(511, "disabled", Busy);
            builder.AddContent(512, "+ Add");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.AddMarkupContent(513, "<h4 style=\"margin-top:1rem;\">Electronic signatures</h4>");
        // The "Not signed yet" notice shows only when there are no signatures; otherwise each
        // signature gets one block.
        if (d.Signatures.Count == 0)
        {
            builder.AddMarkupContent(514, "<p class=\"text-muted\" style=\"font-size:0.8rem;\">Not signed yet.</p>");
        }
        foreach (var sig in d.Signatures)
        {
            builder.OpenElement(515, "div");
            builder.AddAttribute(516, "style", "font-size:0.82rem;border-left:3px solid var(--border-strong);padding-left:0.6rem;margin-bottom:0.4rem;");
            builder.OpenElement(517, "strong");
            builder.AddContent(518, sig.Meaning);
            builder.CloseElement();
            builder.AddContent(519, ": ");
            builder.AddContent(520, sig.FullName);
            builder.AddContent(521, " (");
            builder.AddContent(522, sig.UserName);
            builder.AddContent(523, "), ");
            builder.AddContent(524, sig.SignedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
            builder.AddMarkupContent(525, "<br>\n");
            builder.OpenElement(526, "span");
            builder.AddAttribute(527, "class", "text-muted");
            builder.AddContent(528, "Reason: ");
            builder.AddContent(529, sig.Reason);
            builder.AddMarkupContent(530, " · record hash ");
            // Hashes longer than 12 characters are cut to their first 12 plus an ellipsis; shorter
            // ones are shown in full.
            builder.AddContent(531, sig.RecordHash.Length > 12 ? sig.RecordHash.Substring(0, 12) + "…" : sig.RecordHash);
            builder.CloseElement();
            builder.CloseElement();
        }
        // The full record hash is printed only when the record has one; word-break lets the long
        // value wrap inside the modal.
        if (!string.IsNullOrEmpty(d.RecordHash))
        {
            builder.OpenElement(532, "p");
            builder.AddAttribute(533, "class", "text-muted");
            builder.AddAttribute(534, "style", "font-size:0.72rem;font-family:var(--font-mono, monospace);word-break:break-all;");
            builder.AddContent(535, "Record SHA-256: ");
            builder.AddContent(536, d.RecordHash);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(537, "\n");

        // Only Completed and Aborted records can take verifier signatures or a review; Running,
        // Released and Rejected records cannot.
        var closed = d.Status == "Completed" || d.Status == "Aborted";

        builder.OpenElement(538, "div");
        builder.AddAttribute(539, "class", "modal-footer");
        builder.AddAttribute(540, "style", "flex-wrap:wrap;gap:0.5rem;");
        builder.OpenElement(541, "button");
        builder.AddAttribute(542, "class", "btn btn-ghost btn-sm");
        // Reads Detail when clicked, so the PDF is always for the record on screen.
        builder.AddAttribute(543, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pdf(Detail!)));
        builder.AddAttribute(544, "disabled", Busy);
        builder.AddMarkupContent(545, "⬇ Batch record PDF");
        builder.CloseElement();
        // Operators and admins may add a "Verified" signature to a closed record, and this does
        // not change its status.
        if (CanOperate && closed)
        {
            builder.OpenElement(546, "button");
            builder.AddAttribute(547, "class", "btn btn-ghost btn-sm");
            builder.AddAttribute(548, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BeginSign("Verified")));
            builder.AddContent(549, "Sign as verifier");
            builder.CloseElement();
        }
        // Reject and release appear only for admins on a closed record; both go through
        // BeginReview and the signature dialog.
        if (IsAdmin && closed)
        {
            builder.OpenElement(550, "button");
            builder.AddAttribute(551, "class", "btn btn-danger btn-sm");
            builder.AddAttribute(552, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BeginReview(false)));
            builder.AddContent(553, "Reject");
            builder.CloseElement();
            builder.AddMarkupContent(554, "\n");
            builder.OpenElement(555, "button");
            builder.AddAttribute(556, "class", "btn btn-primary btn-sm");
            builder.AddAttribute(557, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BeginReview(true)));
            builder.AddMarkupContent(558, "QA approve & release");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Passes the current SignRequest to ESignDialog; the dialog collects the password and reason
    /// and returns them through OnConfirm.
    /// </summary>
    private void RenderSignDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ESignDialog>(559);
        // The dialog is shown whenever a request is pending; clearing Sign anywhere closes it.
        builder.AddComponentParameter(560, "Show", Sign != null);
        builder.AddComponentParameter(561, "Title", Sign?.Title ?? "");
        builder.AddComponentParameter(562, "Meaning", Sign?.Meaning ?? "");
        // The fallbacks only apply while Sign is null, when the dialog is hidden anyway.
        builder.AddComponentParameter(563, "ConfirmText", Sign?.ConfirmText ?? "Sign");
        builder.AddComponentParameter(564, "Danger", Sign?.Danger ?? false);
        builder.AddComponentParameter(565, "Busy", Busy);
        builder.AddComponentParameter(566, "Error", SignError);
        // The confirmed password and optional reason go to ConfirmSign as a tuple.
        builder.AddComponentParameter(567, "OnConfirm", EventCallback.Factory.Create<(string Password, string? Reason)>(this, ConfirmSign));
        // Cancel drops the pending request and its error, so the next signature starts clean.
        builder.AddComponentParameter(568, "OnCancel", EventCallback.Factory.Create(this, () =>
        {
            Sign = null;
            SignError = null;
        }));
        // Closing notes are shown only for requests with ShowNotes set, which BeginEnd sets for
        // both complete and abort.
        builder.AddAttribute(569, "ChildContent", (RenderFragment)(content =>
        {
            if (Sign?.ShowNotes ?? false)
            {
                content.OpenElement(570, "div");
                content.AddAttribute(571, "class", "form-group");
                content.AddMarkupContent(572, "<label class=\"form-label\" for=\"sign-notes\">Closing notes</label>");
                content.OpenElement(573, "input");
                content.AddAttribute(574, "id", "sign-notes");
                content.AddAttribute(575, "class", "form-control");
                content.AddAttribute(576, "value", BindConverter.FormatValue(SignNotes));
                content.AddAttribute(577, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => SignNotes = v!, SignNotes));
                content.SetUpdatesAttributeName("value");
                content.CloseElement();
                content.CloseElement();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Loads roles, products and the e-signature policy, then the running batch and the list, and
    /// only then starts the refresh timer, so the first render after loading already has data.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Without an authentication state both role flags stay false and the page is read-only.
        if (AuthState != null)
        {
            var st = await AuthState;
            IsAdmin = st.User.IsInRole("Admin");
            CanOperate = IsAdmin || st.User.IsInRole("Operator");
        }
        // A failed product fetch is ignored; Products stays empty and the selector offers only the
        // "None" option.
        try { var p = await Api.GetProductsAsync(); Products = p.Data ?? new(); } catch { }
        // If the settings call fails or has no data, ESignPolicy stays false and starting a batch
        // skips the signature dialog.
        try { var s = await Api.GetSecuritySettingsAsync(); ESignPolicy = s.Data?.RequireESignature ?? false; } catch {}
        // Loads the running batch before the list so the top card and the table come from the same
        // load.
        await Refresh();
        // Fires first after 15 seconds and then every 15 seconds; each tick reloads only the
        // running batch, not the list or the open record.
        _timer = new System.Threading.Timer(async _ =>
        {
            // The timer runs off the renderer's thread, so InvokeAsync moves the reload and
            // StateHasChanged back onto the component's dispatcher.
            await InvokeAsync(async () => { await LoadRunning(); StateHasChanged(); });
        }, null, 15000, 15000);
    }

    /// <summary>
    /// Reloads both the running batch and the list; used after start, end, review and signing so
    /// the card and the table agree.
    /// </summary>
    private async Task Refresh()
    {
        await LoadRunning();
        await LoadList();
    }

    /// <summary>
    /// An unsuccessful response clears Running and shows the start form; an exception keeps the
    /// previous value.
    /// </summary>
    private async Task LoadRunning()
    {
        try { var r = await Api.GetRunningBatchAsync(); Running = r.Success ? r.Data : null; } catch { }
    }

    /// <summary>
    /// Sends the current search text and status filter; an exception leaves the previous rows in
    /// place.
    /// </summary>
    private async Task LoadList()
    {
        try { var r = await Api.GetBatchesAsync(Search, StatusFilter); List = r.Data ?? new(); } catch { }
    }

    /// <summary>
    /// Only Enter reloads the list, so typing alone never calls the API.
    /// </summary>
    private async Task SearchKey(KeyboardEventArgs e)
    {
        if (e.Key == "Enter") await LoadList();
    }

    /// <summary>
    /// Lets Enter in the trace box run the same search as the Trace button.
    /// </summary>
    private async Task TraceKey(KeyboardEventArgs e)
    {
        if (e.Key == "Enter") await RunTrace();
    }

    /// <summary>
    /// Empty or whitespace queries do nothing; otherwise the trimmed text is sent, and an exception
    /// keeps the previous result.
    /// </summary>
    private async Task RunTrace()
    {
        if (string.IsNullOrWhiteSpace(TraceQuery)) return;
        try { Trace = (await Api.TraceAsync(TraceQuery.Trim())).Data; } catch { }
    }

    /// <summary>
    /// Loads one record into the modal; used by the list, the trace links, the running card, and to
    /// refresh after changes.
    /// </summary>
    private async Task Open(long id)
    {
        try
        {
            var r = await Api.GetBatchAsync(id);
            if (r.Success)
            {
                Detail = r.Data;
                // A fresh material model for each opened or reloaded record clears the add row.
                NewMat = new BatchMaterial();
            }
            else Show(r.Message ?? "Not found", false);
        }
        catch (Exception ex) { Show(ex.Message, false); }
    }

    /// <summary>
    /// Under the e-signature policy this only opens the dialog and DoStart runs later from
    /// ConfirmSign; otherwise the batch starts at once with no credentials.
    /// </summary>
    private async Task BeginStart()
    {
        if (ESignPolicy)
        {
            Sign = new SignRequest("start", "Start batch", "Performed", "Start batch", false, false, false);
            return;
        }
        await DoStart(null, null);
    }

    /// <summary>
    /// Sends Start along with the credentials, or with nulls when no signature is required. Errors
    /// go to the dialog when it is open and to the page banner otherwise.
    /// </summary>
    private async Task DoStart(string? pw, string? reason)
    {
        Busy = true;
        try
        {
            var r = await Api.StartBatchAsync(Start, pw, reason);
            // On success the message uses the batch number before Start is replaced, then the
            // dialog closes and the card and list reload.
            if (r.Success) { Show($"Batch {Start.BatchNumber} started", true); Start = new(); Sign = null; await Refresh(); }
            else if (Sign != null) { SignError = r.Message; }
            else Show(r.Message ?? "Failed", false);
        }
        finally { Busy = false; }
    }

    /// <summary>
    /// Always needs a signature with closing notes: abort is marked as danger and sets Flag true,
    /// complete sets Flag false, and both use Kind "end".
    /// </summary>
    private void BeginEnd(bool abort)
    {
        SignNotes = "";
        Sign = abort
            ? new SignRequest("end", $"Abort batch {Running!.BatchNumber}", "Aborted", "Abort batch", true, true, true)
            : new SignRequest("end", $"Complete batch {Running!.BatchNumber}", "Performed", "Complete & sign", false, true, false);
    }

    /// <summary>
    /// Builds a review request for the open record; approve selects the release wording and the
    /// Approved meaning, and a rejection is shown as danger.
    /// </summary>
    private void BeginReview(bool approve)
    {
        Sign = new SignRequest("review",
            approve ? $"Release lot {Detail!.BatchNumber}" : $"Reject lot {Detail!.BatchNumber}",
            approve ? "Approved" : "Rejected",
            approve ? "Approve & release" : "Reject lot",
            !approve, false, approve); // Flag carries approve
    }

    /// <summary>
    /// A plain signature on the open record; ConfirmSign sends it through the default branch with
    /// this meaning.
    /// </summary>
    private void BeginSign(string meaning)
    {
        Sign = new SignRequest("sign", $"Sign lot {Detail!.BatchNumber}", meaning, "Sign", false, false, false);
    }

    // Execute the guarded action with the confirmed identity; the page (and the
    // whole batch record) stays put, so a failed attempt keeps the data visible
    // and re-signing is instant — no re-download, no re-navigation.
    private async Task ConfirmSign((string Password, string? Reason) s)
    {
        // A confirm can arrive after the request was cleared, so a missing request is ignored.
        if (Sign == null) return;
        SignError = null;
        // A start is handled by DoStart, which manages Busy and errors itself, so this method
        // returns straight after it.
        if (Sign.Kind == "start") { await DoStart(s.Password, s.Reason); return; }

        Busy = true;
        try
        {
            // Kind selects the call: "end" completes or aborts the running batch using Flag and
            // the closing notes, "review" sends Flag as the approval decision for the open record,
            // and anything else adds a signature with the request's meaning.
            ApiResponse<BatchInfo> r = Sign.Kind switch
            {
                "end" => await Api.EndBatchAsync(Running!.Id, Sign.Flag, SignNotes, s.Password, s.Reason),
                "review" => await Api.ReviewBatchAsync(Detail!.Id, Sign.Flag, s.Reason, s.Password, s.Reason),
                _ => await Api.SignBatchAsync(Detail!.Id, Sign.Meaning, s.Password, s.Reason),
            };
            // On failure the dialog stays open with the server's message, and the record behind it
            // is left as it was.
            if (!r.Success) { SignError = r.Message; return; }

            Show(r.Message ?? "Done", true);
            // The id is taken from the response before the dialog closes and the page reloads.
            var reopenId = r.Data?.Id;
            Sign = null;
            await Refresh();
            // Keep the record open on whatever we signed/changed, so the result
            // (status, hash, signature chip) is right there.
            if (reopenId != null && Detail != null) await Open(reopenId.Value);
        }
        finally { Busy = false; }
    }

    /// <summary>
    /// Does nothing without an open record; the form inputs are already bound into NewMat.
    /// </summary>
    private async Task AddMaterial()
    {
        if (Detail == null) return;
        Busy = true;
        try
        {
            var r = await Api.AddMaterialAsync(Detail.Id, NewMat);
            // Reloading the record after a successful add shows the new row and resets the form;
            // failures go to the page banner.
            if (r.Success) await Open(Detail.Id); else Show(r.Message ?? "Failed", false);
        }
        finally { Busy = false; }
    }

    /// <summary>
    /// Fetches the report bytes for the record and hands them to the browser as a download; errors
    /// appear in the banner.
    /// </summary>
    private async Task Pdf(BatchInfo b)
    {
        Busy = true;
        try
        {
            var data = await Api.DownloadBatchReportAsync(b.Id);
            // The bytes are Base64-encoded so they can cross the JS interop boundary as a string,
            // and the lot number goes into the file name.
            await JS.InvokeVoidAsync("torroriaDownload", $"BatchRecord_{b.BatchNumber}.pdf", "application/pdf",
                Convert.ToBase64String(data));
        }
        catch (Exception ex) { Show("PDF failed: " + ex.Message, false); }
        finally { Busy = false; }
    }

    /// <summary>
    /// Adds a symbol to the statuses it knows; Completed and any other value are shown unchanged.
    /// </summary>
    private static string StatusText(string s) => s switch
    {
        "Running" => "▶ Running",
        "Released" => "✔ Released",
        "Rejected" => "✖ Rejected",
        "Aborted" => "■ Aborted",
        _ => s
    };
    /// <summary>
    /// Turns a fraction into a percentage with one decimal, so 0.873 becomes "87.3%".
    /// </summary>
    private static string Pct(double v) => (v * 100).ToString("0.0") + "%";

    /// <summary>
    /// Sets the banner text and whether it is shown as a success or an error.
    /// </summary>
    private void Show(string m, bool ok) { Alert = m; AlertOk = ok; }
    /// <summary>
    /// Stops the refresh timer so it no longer fires after the component is gone.
    /// </summary>
    public void Dispose() { _timer?.Dispose(); }
}
