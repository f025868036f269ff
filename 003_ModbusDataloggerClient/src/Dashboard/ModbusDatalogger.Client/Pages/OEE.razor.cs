/*
 * Renders a Blazor page, built by hand through RenderTreeBuilder, that shows line OEE figures for
 * a chosen time window, a loss waterfall, a downtime Pareto and a table where users in the Admin
 * or Operator role give each stop a reason and a comment. OnInitializedAsync reads the user's
 * roles, loads the reason list once, loads status and Pareto through LoadStatus, and then starts a
 * 30-second timer that reloads them on the component's dispatcher. Unsaved edits in the table live
 * in Drafts, keyed by each stop's start time, so that a timed refresh keeps them, while picking a
 * different window clears them. Code sends one stop's draft to the API and, on success, drops that
 * draft and reloads. Dispose stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ModbusDatalogger.Client.Components;
using ModbusDatalogger.Client.Services;

namespace ModbusDatalogger.Client.Pages;

/// <summary>
/// Only authenticated users reach /oee. IDisposable lets the framework call Dispose when the page
/// is removed, which stops the refresh timer.
/// </summary>
[Authorize]
[Route("/oee")]
public class Oee : ComponentBase, IDisposable
{
	/// <summary>
	/// Every piece of data on the page comes through this client: reasons, OEE status, Pareto, and
	/// saving a coded stop.
	/// </summary>
	[Inject] private ApiClient Api { get; set; } = default!;
	/// <summary>
	/// When no authentication state cascades down, CanCode stays false, so the reason select and
	/// the comment input are disabled and no Save buttons render.
	/// </summary>
	[CascadingParameter] private Task<Microsoft.AspNetCore.Components.Authorization.AuthenticationState>? AuthState { get; set; }

	/// <summary>
	/// While this is null, the render shows only the window buttons and a skeleton line. It is
	/// replaced only when a status call reports success.
	/// </summary>
	private OeeStatus? Status;
	/// <summary>
	/// The render treats a null Pareto the same as one with no items.
	/// </summary>
	private Pareto? Pareto;
	/// <summary>
	/// Filled once at start-up. If that call fails this stays empty, and each reason select offers
	/// only "Uncoded".
	/// </summary>
	private List<DowntimeReason> Reasons = new();
	/// <summary>
	/// Created lazily during render from the server's values for each stop, keyed by StartUtc. Two
	/// stops with the same start time would share one draft.
	/// </summary>
	private readonly Dictionary<DateTime, StopDraft> Drafts = new();
	/// <summary>
	/// The selected window in hours. The default of 8 matches the "Shift (8 h)" entry, so that
	/// button shows as pressed on first render.
	/// </summary>
	private int Hours = 8;
	/// <summary>
	/// Busy disables every row's Save button while a Code call is in flight. CanCode is set from
	/// the Admin or Operator role.
	/// </summary>
	private bool Busy, CanCode;
	/// <summary>
	/// Set only through Show. The banner stays until a later Show call replaces its text, and
	/// AlertOk picks success or error styling.
	/// </summary>
	private string? Alert;
	private bool AlertOk;
	/// <summary>
	/// Created at the end of OnInitializedAsync and disposed in Dispose.
	/// </summary>
	private System.Threading.Timer? _timer;

	/// <summary>
	/// Each entry pairs a button label with the hours passed to LoadStatus and on to the API calls.
	/// 168 is 7 × 24.
	/// </summary>
	private static readonly (string Text, int Hours)[] Windows =
	{
		("1 h", 1), ("Shift (8 h)", 8), ("24 h", 24), ("7 days", 168)
	};

	/// <summary>
	/// Sequence numbers are fixed per source position, so the renderer can match elements between
	/// renders. The loops reuse the same numbers on every iteration. The method returns early after
	/// the toolbar when Status is null, and again after the empty-state card when OEE is not
	/// enabled.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<PageTitle>(0);
		builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Production | WELVOTIA Runtime")));
		builder.CloseComponent();
		builder.AddMarkupContent(3, "\n\n");
		builder.OpenComponent<ProductionNav>(4);
		builder.CloseComponent();

		if (!string.IsNullOrEmpty(Alert))
		{
			builder.OpenElement(5, "div");
			builder.AddAttribute(6, "class", "alert " + (AlertOk ? "alert-success" : "alert-error"));
			builder.AddAttribute(7, "role", "status");
			builder.AddContent(8, Alert);
			builder.CloseElement();
		}

		builder.OpenElement(9, "div");
		builder.AddAttribute(10, "style", "display:flex;align-items:center;gap:0.6rem;margin-bottom:0.9rem;flex-wrap:wrap;");
		builder.AddMarkupContent(11, "<span class=\"text-muted\" style=\"font-size:0.82rem;\">Window:</span>");
		// One toggle button per window. The one whose hours equal Hours gets the primary style and
		// aria-pressed="true".
		foreach (var (text, hours) in Windows)
		{
			// The click lambda captures hh, so each button reloads with its own window's hours.
			var hh = hours;
			builder.OpenElement(12, "button");
			builder.AddAttribute(13, "class", "btn " + (Hours == hh ? "btn-primary" : "btn-ghost") + " btn-sm");
			// Clicking calls LoadStatus without keepDrafts, which discards every unsaved draft.
			// The EventCallback re-renders the page once the task completes.
			builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadStatus(hh)));
			builder.AddAttribute(15, "aria-pressed", Hours == hh ? "true" : "false");
			builder.AddContent(16, text);
			builder.CloseElement();
		}
		// The running-batch chip appears only when the status reports a current batch.
		if (Status?.CurrentBatch != null)
		{
			builder.OpenElement(17, "a");
			builder.AddAttribute(18, "href", "/batches");
			builder.AddAttribute(19, "class", "tag-chip");
			builder.AddAttribute(20, "style", "margin-left:auto;text-decoration:none;");
			builder.AddMarkupContent(21, "▶ Batch ");
			builder.AddContent(22, Status.CurrentBatch);
			builder.AddContent(23, " running");
			builder.CloseElement();
		}
		builder.CloseElement();

		if (Status == null)
		{
			builder.AddMarkupContent(24, "<div class=\"skeleton skeleton-text\" style=\"width:40%;\"></div>");
			return;
		}

		// A disabled status, or any non-empty message even when enabled, replaces the whole
		// dashboard, stop table included, with a setup prompt. The message text is shown when
		// present, and otherwise a default hint.
		if (!Status.Enabled || !string.IsNullOrEmpty(Status.Message))
		{
			builder.OpenElement(25, "div");
			builder.AddAttribute(26, "class", "empty-state");
			builder.AddMarkupContent(27, "<div class=\"icon\">🏭</div>\n        ");
			builder.AddMarkupContent(28, "<h3>OEE not configured</h3>\n        ");
			builder.OpenElement(29, "p");
			builder.AddContent(30, Status.Message ?? "Configure the line tags in Production setup.");
			builder.CloseElement();
			builder.AddMarkupContent(31, "\n        ");
			builder.AddMarkupContent(32, "<a class=\"btn btn-primary btn-sm\" href=\"/oee/setup\">Open production setup</a>");
			builder.CloseElement();
			return;
		}

		// Key figures
		builder.OpenElement(33, "div");
		// The auto-fit grid wraps the five key-figure cards onto as many rows as the width needs,
		// with each card at least 170px wide.
		builder.AddAttribute(34, "class", "stats-grid");
		builder.AddAttribute(35, "style", "grid-template-columns:repeat(auto-fit,minmax(170px,1fr));");

		builder.OpenElement(36, "div");
		builder.AddAttribute(37, "class", "stat-card oee-hero");
		builder.OpenElement(38, "div");
		builder.AddAttribute(39, "class", "stat-content");
		builder.OpenElement(40, "div");
		builder.AddAttribute(41, "class", "stat-label");
		builder.AddContent(42, "OEE: ");
		builder.AddContent(43, Status.LineName);
		builder.CloseElement();
		builder.AddMarkupContent(44, "\n                ");
		builder.OpenElement(45, "div");
		builder.AddAttribute(46, "class", "stat-value");
		// Pct expects a fraction, so an Oee of 0.853 displays as "85.3%".
		builder.AddContent(47, Pct(Status.Oee));
		builder.CloseElement();
		builder.AddMarkupContent(48, "\n                ");
		// BulletBar receives the raw fractions for the actual OEE and the target OEE.
		builder.OpenComponent<BulletBar>(49);
		builder.AddComponentParameter(50, "Value", Status.Oee);
		builder.AddComponentParameter(51, "Target", Status.TargetOee);
		builder.CloseComponent();
		builder.AddMarkupContent(52, "\n                ");
		builder.OpenElement(53, "div");
		builder.AddAttribute(54, "class", "text-muted");
		builder.AddAttribute(55, "style", "font-size:0.72rem;margin-top:0.25rem;");
		builder.AddContent(56, "TEEP ");
		builder.AddContent(57, Pct(Status.Teep));
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(58, "\n        ");

		builder.OpenElement(59, "div");
		builder.AddAttribute(60, "class", "stat-card");
		builder.OpenElement(61, "div");
		builder.AddAttribute(62, "class", "stat-content");
		builder.AddMarkupContent(63, "<div class=\"stat-label\">Availability</div>");
		builder.OpenElement(64, "div");
		builder.AddAttribute(65, "class", "stat-value");
		builder.AddContent(66, Pct(Status.Availability));
		builder.CloseElement();
		builder.OpenElement(67, "div");
		builder.AddAttribute(68, "class", "text-muted");
		builder.AddAttribute(69, "style", "font-size:0.72rem;");
		builder.AddContent(70, "operating ");
		builder.AddContent(71, Status.OperatingMinutes);
		builder.AddContent(72, " of ");
		builder.AddContent(73, Status.PlannedProductionMinutes);
		builder.AddContent(74, " min planned");
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(75, "\n        ");

		builder.OpenElement(76, "div");
		builder.AddAttribute(77, "class", "stat-card");
		builder.OpenElement(78, "div");
		builder.AddAttribute(79, "class", "stat-content");
		builder.AddMarkupContent(80, "<div class=\"stat-label\">Performance</div>");
		builder.OpenElement(81, "div");
		// When the status flags RateOverrun, the value gets the dev-up class, a tooltip and a
		// suffix saying the ideal rate looks too low. Otherwise the title attribute is null.
		builder.AddAttribute(82, "class", "stat-value " + (Status.RateOverrun ? "dev-up" : ""));
		builder.AddAttribute(83, "title", Status.RateOverrun ? "Running faster than the ideal rate. Check the configured ideal rate." : null);
		builder.AddContent(84, Pct(Status.Performance));
		builder.CloseElement();
		builder.OpenElement(85, "div");
		builder.AddAttribute(86, "class", "text-muted");
		builder.AddAttribute(87, "style", "font-size:0.72rem;");
		builder.AddContent(88, Status.ActualRatePerMin);
		builder.AddContent(89, " vs ideal ");
		builder.AddContent(90, Status.IdealRatePerMin);
		builder.AddContent(91, " /min");
		builder.AddContent(92, Status.RateOverrun ? "; ideal rate looks too low" : "");
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(93, "\n        ");

		builder.OpenElement(94, "div");
		builder.AddAttribute(95, "class", "stat-card");
		builder.OpenElement(96, "div");
		builder.AddAttribute(97, "class", "stat-content");
		builder.AddMarkupContent(98, "<div class=\"stat-label\">Quality</div>");
		builder.OpenElement(99, "div");
		builder.AddAttribute(100, "class", "stat-value");
		builder.AddContent(101, Pct(Status.Quality));
		builder.CloseElement();
		builder.OpenElement(102, "div");
		builder.AddAttribute(103, "class", "text-muted");
		builder.AddAttribute(104, "style", "font-size:0.72rem;");
		// "N0" adds group separators and no decimals, so 12345 shows as "12,345" in an English
		// culture.
		builder.AddContent(105, Status.GoodCount.ToString("N0"));
		builder.AddMarkupContent(106, " good · ");
		builder.AddContent(107, Status.RejectCount.ToString("N0"));
		builder.AddContent(108, " rejects");
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(109, "\n        ");

		builder.OpenElement(110, "div");
		builder.AddAttribute(111, "class", "stat-card");
		builder.OpenElement(112, "div");
		builder.AddAttribute(113, "class", "stat-content");
		builder.AddMarkupContent(114, "<div class=\"stat-label\">Micro-stops</div>");
		builder.OpenElement(115, "div");
		builder.AddAttribute(116, "class", "stat-value");
		builder.AddContent(117, Status.MicroStopCount);
		builder.CloseElement();
		builder.OpenElement(118, "div");
		builder.AddAttribute(119, "class", "text-muted");
		builder.AddAttribute(120, "style", "font-size:0.72rem;");
		builder.AddContent(121, Status.MicroStopMinutes);
		builder.AddContent(122, " min (speed loss)");
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		// Loss waterfall and downtime Pareto
		builder.OpenElement(123, "div");
		// The loss waterfall and the Pareto sit side by side and stack once the width drops below
		// two 320px columns.
		builder.AddAttribute(124, "style", "display:grid;grid-template-columns:repeat(auto-fit,minmax(320px,1fr));gap:1rem;margin-bottom:1rem;");

		builder.OpenElement(125, "div");
		builder.AddAttribute(126, "class", "glass-card");
		builder.OpenElement(127, "div");
		builder.AddAttribute(128, "class", "card-header");
		builder.AddMarkupContent(129, "<h3>Loss waterfall</h3>");
		builder.OpenElement(130, "span");
		builder.AddAttribute(131, "class", "text-muted");
		builder.AddAttribute(132, "style", "font-size:0.75rem;");
		builder.AddMarkupContent(133, "minutes · last ");
		builder.AddContent(134, Status.WindowHours);
		builder.AddContent(135, " h");
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(136, "\n            ");
		builder.OpenElement(137, "div");
		builder.AddAttribute(138, "class", "card-body");
		// Waterfall yields eight rows. Each bar's width is its minutes as a share of the whole
		// window, set by Width.
		foreach (var (label, minutes, cls, desc) in Waterfall())
		{
			builder.OpenElement(139, "div");
			builder.AddAttribute(140, "class", "hbar");
			builder.AddAttribute(141, "title", desc);
			builder.OpenElement(142, "span");
			builder.AddContent(143, label);
			builder.CloseElement();
			builder.AddMarkupContent(144, "\n                        ");
			builder.OpenElement(145, "div");
			builder.AddAttribute(146, "class", "hbar-track");
			builder.OpenElement(147, "div");
			builder.AddAttribute(148, "class", "hbar-fill " + cls);
			builder.AddAttribute(149, "style", "width:" + Width(minutes) + "%;");
			builder.CloseElement();
			builder.CloseElement();
			builder.AddMarkupContent(150, "\n                        ");
			builder.OpenElement(151, "span");
			builder.AddAttribute(152, "class", "hbar-val");
			// The "0" format rounds to whole minutes, so 39.6 shows as "40".
			builder.AddContent(153, minutes.ToString("0"));
			builder.CloseElement();
			builder.CloseElement();
		}
		builder.AddMarkupContent(154, "<div class=\"hbar-legend\" aria-hidden=\"true\"><span><i class=\"hbar-fill total\"></i>Time</span>\n                    <span><i class=\"hbar-fill loss\"></i>Loss</span>\n                    <span><i class=\"hbar-fill\"></i>Planned / operating</span></div>");
		// This note appears only when some minutes in the window had no data.
		if (Status.NoDataMinutes > 0)
		{
			builder.OpenElement(155, "p");
			builder.AddAttribute(156, "class", "text-muted");
			builder.AddAttribute(157, "style", "font-size:0.75rem;margin:0.5rem 0 0;");
			builder.AddMarkupContent(158, "⚠ ");
			builder.AddContent(159, Status.NoDataMinutes);
			builder.AddContent(160, " min had no data (communication gaps) and counted as downtime.");
			builder.CloseElement();
		}
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(161, "\n\n        ");

		builder.OpenElement(162, "div");
		builder.AddAttribute(163, "class", "glass-card");
		builder.OpenElement(164, "div");
		builder.AddAttribute(165, "class", "card-header");
		builder.AddMarkupContent(166, "<h3>Downtime Pareto</h3>");
		// When Pareto is null, the lifted comparison null > 0 is false, so no chip is rendered.
		if (Pareto?.UncodedCount > 0)
		{
			builder.OpenElement(167, "a");
			builder.AddAttribute(168, "class", "state-chip attn");
			builder.AddAttribute(169, "href", "/oee/terminal");
			builder.AddAttribute(170, "title", "Code these stops on the downtime terminal");
			builder.AddContent(171, Pareto.UncodedCount);
			builder.AddContent(172, " uncoded");
			builder.CloseElement();
		}
		builder.CloseElement();
		builder.AddMarkupContent(173, "\n            ");
		builder.OpenElement(174, "div");
		builder.AddAttribute(175, "class", "card-body");
		if (Pareto == null || Pareto.Items.Count == 0)
		{
			builder.AddMarkupContent(176, "<p class=\"text-muted\">No downtime events in this window.</p>");
		}
		else
		{
			// Bars scale to the largest item across all items, not only the ten shown. The 1.0
			// floor stops a very small maximum from stretching bars. For example, if the biggest
			// item is 0.4 min, max becomes 1 and that bar is 40% wide.
			var max = Math.Max(1.0, Pareto.Items.Max(i => i.Minutes));
			// Takes the first ten items in the order the API returned them.
			foreach (var item in Pareto.Items.Take(10))
			{
				// An item without a code is labeled "Uncoded" and gets the uncoded fill class. Its
				// name is not shown.
				var uncoded = string.IsNullOrEmpty(item.Code);
				builder.OpenElement(177, "div");
				builder.AddAttribute(178, "class", "hbar pareto");
				builder.OpenElement(179, "span");
				builder.AddAttribute(180, "title", item.Category);
				builder.AddContent(181, uncoded ? "Uncoded" : item.Name);
				builder.CloseElement();
				builder.AddMarkupContent(182, "\n                            ");
				builder.OpenElement(183, "div");
				builder.AddAttribute(184, "class", "hbar-track");
				builder.OpenElement(185, "div");
				builder.AddAttribute(186, "class", "hbar-fill " + (uncoded ? "uncoded" : ""));
				// Invariant culture keeps a dot as the decimal separator in the CSS width. The
				// visible minutes below use the current culture.
				builder.AddAttribute(187, "style", "width:" + (item.Minutes / max * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%;");
				builder.CloseElement();
				builder.CloseElement();
				builder.AddMarkupContent(188, "\n                            ");
				builder.OpenElement(189, "span");
				builder.AddAttribute(190, "class", "hbar-val");
				builder.AddContent(191, item.Minutes.ToString("0.#"));
				builder.AddMarkupContent(192, " min · ");
				builder.AddContent(193, item.Count);
				builder.AddMarkupContent(194, "×");
				builder.CloseElement();
				builder.CloseElement();
			}
		}
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		// Downtime events
		builder.OpenElement(195, "div");
		builder.AddAttribute(196, "class", "glass-card");
		builder.OpenElement(197, "div");
		builder.AddAttribute(198, "class", "card-header");
		builder.AddMarkupContent(199, "<h3>Downtime events: code every stop</h3>\n            ");
		builder.OpenElement(200, "span");
		// Running state comes from the status at its last load, so it can lag by up to one
		// refresh.
		builder.AddAttribute(201, "class", "run-state " + (Status.RunningNow ? "" : "stopped"));
		builder.AddAttribute(202, "role", "status");
		builder.AddContent(203, Status.RunningNow ? "Running" : "Stopped");
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(204, "\n        ");
		builder.OpenElement(205, "div");
		builder.AddAttribute(206, "class", "card-body");
		if (Status.Stops.Count == 0)
		{
			builder.AddMarkupContent(207, "<p class=\"text-muted\">No stops longer than the configured minimum.</p>");
		}
		else
		{
			builder.OpenElement(208, "div");
			builder.AddAttribute(209, "class", "data-table-wrapper");
			builder.OpenElement(210, "table");
			builder.AddAttribute(211, "class", "data-table");
			builder.AddMarkupContent(212, "<thead><tr><th scope=\"col\">Started</th><th scope=\"col\">Duration</th><th scope=\"col\">Reason</th><th scope=\"col\">Comment</th><th scope=\"col\"></th></tr></thead>\n                        ");
			builder.OpenElement(213, "tbody");
			foreach (var s in Status.Stops)
			{
				// A draft already in the dictionary wins over the server's values. After a timed
				// refresh the user's edit stays, but a server-side change to that stop does not
				// show until its draft is removed.
				if (!Drafts.TryGetValue(s.StartUtc, out var draft))
					Drafts[s.StartUtc] = draft = new StopDraft { ReasonId = s.ReasonId, Comment = s.Comment ?? "" };

				builder.OpenElement(214, "tr");

				builder.OpenElement(215, "td");
				builder.AddAttribute(216, "class", "timestamp-cell");
				// The UTC start is converted to local time for display and for the select's
				// aria-label.
				builder.AddContent(217, s.StartUtc.ToLocalTime().ToString("MM-dd HH:mm:ss"));
				builder.AddContent(218, s.Ongoing ? " ⏳" : "");
				builder.CloseElement();
				builder.AddMarkupContent(219, "\n                                    ");

				builder.OpenElement(220, "td");
				builder.AddAttribute(221, "class", "value-cell");
				builder.AddContent(222, s.Minutes.ToString("0.#"));
				builder.AddContent(223, " min");
				builder.AddContent(224, s.NoData ? " · no data" : "");
				builder.CloseElement();
				builder.AddMarkupContent(225, "\n                                    ");

				builder.OpenElement(226, "td");
				builder.OpenElement(227, "select");
				builder.AddAttribute(228, "class", "form-control form-control-sm");
				builder.AddAttribute(229, "aria-label", "Reason for stop at " + s.StartUtc.ToLocalTime().ToString("HH:mm"));
				builder.AddAttribute(230, "disabled", !CanCode);
				builder.AddAttribute(231, "value", BindConverter.FormatValue(draft.ReasonId));
				// The binder parses the chosen option into int? and writes it to this row's draft.
				// The empty-valued "Uncoded" option parses to null.
				builder.AddAttribute(232, "onchange", EventCallback.Factory.CreateBinder(this, (int? value) => draft.ReasonId = value, draft.ReasonId));
				// Marks value as the attribute the onchange event updates, so the renderer keeps
				// the DOM value in step with the draft, as @bind does.
				builder.SetUpdatesAttributeName("value");
				builder.OpenElement(233, "option");
				builder.AddAttribute(234, "value");
				builder.AddContent(235, "Uncoded");
				builder.CloseElement();
				// Only enabled reasons are offered, grouped by category in the order each category
				// first appears in Reasons.
				foreach (var group in Reasons.Where(r => r.Enabled).GroupBy(r => r.Category))
				{
					builder.OpenElement(236, "optgroup");
					builder.AddAttribute(237, "label", group.Key);
					foreach (var reason in group)
					{
						builder.OpenElement(238, "option");
						builder.AddAttribute(239, "value", reason.Id);
						builder.AddContent(240, reason.Code);
						builder.AddContent(241, ": ");
						builder.AddContent(242, reason.Name);
						builder.AddContent(243, reason.IsPlanned ? " (planned)" : "");
						builder.CloseElement();
					}
					builder.CloseElement();
				}
				builder.CloseElement();
				builder.CloseElement();
				builder.AddMarkupContent(244, "\n                                    ");

				builder.OpenElement(245, "td");
				builder.OpenElement(246, "input");
				builder.AddAttribute(247, "class", "form-control form-control-sm");
				builder.AddAttribute(248, "aria-label", "Comment");
				builder.AddAttribute(249, "disabled", !CanCode);
				builder.AddAttribute(250, "value", BindConverter.FormatValue(draft.Comment));
				// Comments are captured on change, meaning when the input loses focus after an
				// edit, not on each keystroke.
				builder.AddAttribute(251, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => draft.Comment = value, draft.Comment));
				builder.SetUpdatesAttributeName("value");
				builder.CloseElement();
				builder.CloseElement();
				builder.AddMarkupContent(252, "\n                                    ");

				builder.OpenElement(253, "td");
				if (CanCode)
				{
					builder.OpenElement(254, "button");
					builder.AddAttribute(255, "class", "btn btn-ghost btn-sm");
					// The lambda captures this row's stop and draft, so Save sends exactly what
					// that row shows.
					builder.AddAttribute(256, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Code(s, draft)));
					// Busy is shared, so while one row saves, every row's Save button is disabled.
					builder.AddAttribute(257, "disabled", Busy);
					builder.AddContent(258, "Save");
					builder.CloseElement();
				}
				// Shows who coded the stop, as last reported by the server.
				if (!string.IsNullOrEmpty(s.CodedBy))
				{
					builder.OpenElement(259, "span");
					builder.AddAttribute(260, "class", "text-muted");
					builder.AddAttribute(261, "style", "font-size:0.7rem;");
					builder.AddContent(262, "by ");
					builder.AddContent(263, s.CodedBy);
					builder.CloseElement();
				}
				builder.CloseElement();

				builder.CloseElement();
			}
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
		}
		builder.CloseElement();
		builder.CloseElement();
	}

	/// <summary>
	/// The order matters. Roles and reasons are read first so the first full render has them, the
	/// first status load runs before the timer exists, and the timer's first tick comes 30 seconds
	/// later.
	/// </summary>
	protected override async Task OnInitializedAsync()
	{
		// The same task is awaited twice. Once the first await completes, the second returns the
		// same state at once.
		if (AuthState is not null) CanCode = (await AuthState).User.IsInRole("Admin") || (await AuthState).User.IsInRole("Operator");
		try
		{
			// A failed or throwing reasons call is ignored, and the page carries on with an empty
			// reason list.
			var rr = await Api.GetReasonsAsync();
			if (rr.Success && rr.Data is not null) Reasons = rr.Data;
		}
		catch { }
		await LoadStatus(Hours);
		// The timer fires on a thread-pool thread. InvokeAsync moves the reload onto the
		// component's dispatcher, keepDrafts preserves edits in progress, and StateHasChanged is
		// needed because a timer tick is not a UI event.
		_timer = new System.Threading.Timer(async _ =>
		{
			await InvokeAsync(async () => { await LoadStatus(Hours, keepDrafts: true); StateHasChanged(); });
		}, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
	}

	/// <summary>
	/// Hours is set before fetching, so the pressed button changes even if the calls fail. The
	/// Pareto is fetched whatever the status result was. Any exception is swallowed and leaves the
	/// previous Status and Pareto in place.
	/// </summary>
	private async Task LoadStatus(int hours, bool keepDrafts = false)
	{
		Hours = hours;
		if (!keepDrafts) Drafts.Clear();
		try
		{
			var r = await Api.GetOeeStatusAsync(hours);
			// A success with null Data sets Status to null, and the page falls back to the
			// skeleton. On failure, the old Status stays and any message appears as an error
			// banner.
			if (r.Success) Status = r.Data;
			else if (!string.IsNullOrEmpty(r.Message)) Show(r.Message, false);
			var p = await Api.GetParetoAsync(hours);
			if (p.Success) Pareto = p.Data;
		}
		catch { }
	}

	/// <summary>
	/// Ongoing stops are sent with a null end time. Success or failure shows the server's message,
	/// or else "Saved" or "Failed". On success, this stop's draft is dropped so that the reload
	/// rebuilds it from the server's values, while other rows keep their drafts. Busy is reset in
	/// finally even if the call throws.
	/// </summary>
	private async Task Code(OeeStop s, StopDraft d)
	{
		Busy = true;
		try
		{
			var r = await Api.CodeStopAsync(s.StartUtc, s.Ongoing ? null : s.EndUtc, d.ReasonId, d.Comment);
			Show(r.Message ?? (r.Success ? "Saved" : "Failed"), r.Success);
			if (r.Success)
			{
				Drafts.Remove(s.StartUtc);
				await LoadStatus(Hours, keepDrafts: true);
			}
		}
		finally { Busy = false; }
	}

	/// <summary>
	/// Only called from the render after Status has been checked for null. With OperatingMinutes
	/// 400, Performance 0.9 and Quality 0.95: speed loss is 400 × 0.1 = 40, net run is 360, quality
	/// loss is 360 × 0.05 = 18, and fully productive is 342.
	/// </summary>
	private IEnumerable<(string Label, double Minutes, string Cls, string Desc)> Waterfall()
	{
		var s = Status!;
		// Capping Performance at 1 keeps speed loss from going negative when the line runs faster
		// than its ideal rate.
		var performanceFrac = Math.Min(1.0, s.Performance);
		var speedLoss = s.OperatingMinutes * (1 - performanceFrac);
		var netRun = s.OperatingMinutes * performanceFrac;
		var qualityLoss = netRun * (1 - s.Quality);
		yield return ("Calendar time", s.WindowMinutes, "total", "Total time in the window");
		yield return ("Planned stops", s.PlannedStopMinutes, "", "Breaks, not-scheduled time, planned maintenance, CIP (not a loss)");
		yield return ("Planned production", s.PlannedProductionMinutes, "total", "Calendar time − planned stops");
		yield return ("Availability loss", s.UnplannedStopMinutes, "loss", "Unplanned downtime (stops ≥ minimum duration)");
		yield return ("Operating time", s.OperatingMinutes, "", "Planned production − unplanned downtime");
		yield return ("Speed loss", speedLoss, "loss", "Micro-stops and slow running");
		yield return ("Quality loss", qualityLoss, "loss", "Time spent making rejects");
		yield return ("Fully productive", netRun - qualityLoss, "total", "Good parts at ideal rate = OEE × planned production time");
	}

	/// <summary>
	/// Returns a percentage of the window clamped to 0–100 and formatted with a dot decimal. For
	/// example, 120 of 480 minutes gives "25". A window of zero or fewer minutes gives "0" for
	/// every bar.
	/// </summary>
	private string Width(double minutes) => Status!.WindowMinutes <= 0 ? "0"
		: Math.Clamp(minutes / Status.WindowMinutes * 100, 0, 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

	/// <summary>
	/// Multiplies a fraction by 100 with one decimal in the current culture, so 0.5 becomes
	/// "50.0%".
	/// </summary>
	private static string Pct(double v) => (v * 100).ToString("0.0") + "%";
	private void Show(string m, bool ok) { Alert = m; AlertOk = ok; }

	/// <summary>
	/// Stops timed refreshes once the component is disposed. A timer is created only after
	/// initialization, so it may be null here.
	/// </summary>
	public void Dispose() => _timer?.Dispose();

	/// <summary>
	/// Holds one stop's unsaved reason and comment between renders until Code succeeds or the
	/// window changes.
	/// </summary>
	private sealed class StopDraft
	{
		public int? ReasonId { get; set; }
		public string Comment { get; set; } = "";
	}
}
