/*
 * Renders the licensing page by building its render tree by hand. The page shows the current
 * licence state, this PC's network adapters, an optional transfer panel, the edition's feature
 * list and a key activation form. Load fills Status from the API when the component initialises
 * and again every 15 seconds from a timer. Until Status arrives, only a skeleton placeholder is
 * drawn. Button handlers change private fields that the next render reads, and Blazor re-renders
 * after each EventCallback completes. Dispose stops the timer so that it no longer calls Load once
 * the component is gone.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ModbusDatalogger.Client.Layout;
using ModbusDatalogger.Client.Services;

namespace ModbusDatalogger.Client.Pages;

/// <summary>
/// Only authenticated users can reach the page, which renders inside EngineeringLayout at /license.
/// </summary>
[Authorize]
[Layout(typeof(EngineeringLayout))]
[Route("/license")]
public class License : ComponentBase, IDisposable
{
    /// <summary>
    /// Both services are set by dependency injection before any lifecycle method runs, so null!
    /// only silences the compiler.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;

    [Inject] private ApiClient Api { get; set; } = null!;

    /// <summary>
    /// A null value means no status has loaded yet, and the skeleton is shown. Load never sets it
    /// back to null, so a failed refresh keeps the last good status on screen.
    /// </summary>
    private LicenseStatus? Status;
    /// <summary>
    /// Bound to the key textarea on change and cleared after a successful activation.
    /// </summary>
    private string KeyInput = "";
    /// <summary>
    /// True while an activation call is in flight; it disables the button and shows a spinner.
    /// </summary>
    private bool Activating;
    /// <summary>
    /// Result text of the last activation attempt. ActivateSuccess picks the success or error alert
    /// style for it.
    /// </summary>
    private string? ActivateMessage;
    private bool ActivateSuccess;
    /// <summary>
    /// Set by Copy and shown under the MAC row until the next copy attempt replaces it.
    /// </summary>
    private string? CopyMessage;
    /// <summary>
    /// Optional reason bound to the transfer input and passed as is to the transfer request call.
    /// </summary>
    private string? TransferReason;
    private string? TransferMessage;
    /// <summary>
    /// True while a transfer request is being fetched; it disables the download button.
    /// </summary>
    private bool Transferring;
    /// <summary>
    /// Created in OnInitializedAsync to poll the status; released in Dispose.
    /// </summary>
    private System.Threading.Timer? _timer;

    /// <summary>
    /// Shared inline styles, so every side panel and info grid looks the same.
    /// </summary>
    private const string PanelStyle = "margin-top:1.25rem;padding:0.9rem 1rem;border:1px solid var(--border,#334155);border-radius:8px;";
    private const string InfoGridStyle = "display:grid;grid-template-columns:repeat(auto-fit,minmax(220px,1fr));gap:0.6rem;";

    // The plain-English capability labels for the Edition line.
    private static readonly Dictionary<string, string> AllFeatures = new()
    {
        ["Alarms"] = "Alarms & ISA-18.2 pack",
        ["Notifications"] = "Email / webhook alerts",
        ["Hmi"] = "HMI builder & SCADA runtime",
        ["Scada3d"] = "3D plant builder & runtime",
        ["Simulator"] = "Simulator & demo scenarios",
        ["RealTimePush"] = "Real-time push updates",
        ["ModbusRtu"] = "Modbus RTU (serial)",
        ["ScheduledReports"] = "Scheduled emailed reports",
        ["OpcUa"] = "OPC UA client",
        ["Mqtt"] = "MQTT / UNS publisher",
        ["Oee"] = "OEE & downtime",
        ["Api"] = "REST API & keys"
    };

    /// <summary>
    /// The literal sequence numbers let Blazor's diff match each frame to the same source position
    /// between renders. Each helper uses its own range so that numbers never collide across
    /// branches.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // PageTitle takes its text as a ChildContent RenderFragment, which writes the document
        // title.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "License | SENTRIQ Engineering")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "glass-card");
        builder.AddAttribute(6, "style", "max-width:860px;");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "card-header");
        builder.AddMarkupContent(9, "<h3>Licensing</h3>\n        ");
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "class", "btn btn-ghost btn-sm");
        // Refresh calls Load directly; Blazor re-renders when the returned task completes.
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Load));
        builder.AddContent(13, "Refresh");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n    ");

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "card-body");
        if (Status == null)
        {
            builder.AddMarkupContent(17, "<div class=\"skeleton skeleton-text\" style=\"width:60%;\"></div>");
        }
        else
        {
            // Exactly one headline block is drawn. Licensed wins, then Mode "Trial", and every
            // other state goes to BuildProblem.
            if (Status.Licensed) BuildLicensed(builder, Status);
            else if (Status.Mode == "Trial") BuildTrial(builder, Status);
            else BuildProblem(builder, Status);

            BuildMachine(builder, Status);

            // The transfer panel appears only when a licence holder is recorded or the status
            // flags the wrong machine. For example, a plain trial with no licensee hides it.
            if (Status.LicensedTo != null || Status.WrongMachine) BuildTransfer(builder);

            // The edition and activation sections appear for every loaded state, so a key can be
            // entered whether licensed, on trial or in a problem state.
            BuildEdition(builder, Status);
            BuildActivation(builder);
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Converts a stamp to the local time zone of the running process. A missing value shows "N/A",
    /// so absent trial or activation times never throw.
    /// </summary>
    private static string LocalStamp(DateTime? value) => value?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "N/A";

    /// <summary>
    /// Static because it only reads the passed status. It shows the licensee, masked key, serial,
    /// bound MAC, expiry and activation time as a grid.
    /// </summary>
    private static void BuildLicensed(RenderTreeBuilder builder, LicenseStatus status)
    {
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "alert alert-success");
        builder.OpenElement(20, "strong");
        builder.AddContent(21, "Licensed to ");
        builder.AddContent(22, status.LicensedTo);
        builder.AddContent(23, ".");
        builder.CloseElement();
        builder.AddMarkupContent(24, " Thank you. Data logging is fully enabled.\n                ");
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n                ");

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "info-grid");
        builder.AddAttribute(28, "style", InfoGridStyle);

        builder.OpenElement(29, "div");
        builder.AddMarkupContent(30, "<span class=\"text-muted\">License key:</span> ");
        builder.OpenElement(31, "span");
        builder.AddAttribute(32, "style", "font-family:monospace;");
        builder.AddContent(33, status.LicenseKeyMasked);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(34, "\n                    ");

        builder.OpenElement(35, "div");
        builder.AddMarkupContent(36, "<span class=\"text-muted\">License no.:</span> ");
        builder.AddContent(37, status.LicenseSerial);
        builder.CloseElement();
        builder.AddMarkupContent(38, "\n                    ");

        builder.OpenElement(39, "div");
        builder.AddMarkupContent(40, "<span class=\"text-muted\">Bound to MAC:</span> ");
        builder.OpenElement(41, "span");
        builder.AddAttribute(42, "style", "font-family:monospace;");
        builder.AddContent(43, status.LicenseMac);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(44, "\n                    ");

        builder.OpenElement(45, "div");
        builder.AddMarkupContent(46, "<span class=\"text-muted\">Valid until:</span> ");
        // Expiry is printed as a date only, with no local-time conversion. A null expiry is shown
        // as "No expiry".
        builder.AddContent(47, status.ExpiresOn?.ToString("yyyy-MM-dd") ?? "No expiry");
        builder.CloseElement();
        builder.AddMarkupContent(48, "\n                    ");

        builder.OpenElement(49, "div");
        builder.AddMarkupContent(50, "<span class=\"text-muted\">Activated:</span> ");
        builder.AddContent(51, LocalStamp(status.ActivatedAtUtc));
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Shows the trial message and its start, end and remaining days. It is used only when the
    /// status is unlicensed and Mode is "Trial".
    /// </summary>
    private static void BuildTrial(RenderTreeBuilder builder, LicenseStatus status)
    {
        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "alert alert-info");
        builder.AddMarkupContent(54, "<strong>Evaluation.</strong> ");
        builder.AddContent(55, status.Message);
        builder.CloseElement();
        builder.AddMarkupContent(56, "\n                ");

        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "info-grid");
        builder.AddAttribute(59, "style", InfoGridStyle);

        builder.OpenElement(60, "div");
        builder.AddMarkupContent(61, "<span class=\"text-muted\">Evaluation started:</span> ");
        builder.AddContent(62, LocalStamp(status.TrialStartUtc));
        builder.CloseElement();
        builder.AddMarkupContent(63, "\n                    ");

        builder.OpenElement(64, "div");
        builder.AddMarkupContent(65, "<span class=\"text-muted\">Evaluation ends:</span> ");
        builder.AddContent(66, LocalStamp(status.TrialEndUtc));
        builder.CloseElement();
        builder.AddMarkupContent(67, "\n                    ");

        builder.OpenElement(68, "div");
        builder.AddMarkupContent(69, "<span class=\"text-muted\">Remaining:</span> ");
        // Formatted with no decimals, so a fractional count such as 2.6 would show as 3.
        builder.AddContent(70, status.TrialDaysRemaining.ToString("0"));
        builder.AddContent(71, " day(s)");
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(72, "\n                ");
        builder.AddMarkupContent(73, "<div class=\"form-hint\" style=\"margin-top:0.4rem;\">\n                    When the evaluation ends, logging continues for 14 more days with engineering locked, so a pilot\n                    loses no data while the order is processed.\n                </div>");
    }

    /// <summary>
    /// Handles every unlicensed, non-trial state. The alert is a warning while data acquisition is
    /// still running and an error once it is paused.
    /// </summary>
    private static void BuildProblem(RenderTreeBuilder builder, LicenseStatus status)
    {
        builder.OpenElement(74, "div");
        builder.AddAttribute(75, "class", "alert " + (status.Operational ? "alert-warning" : "alert-error"));
        builder.OpenElement(76, "strong");
        // ModeTitle turns the mode into the bold headline, and the server message follows it.
        builder.AddContent(77, ModeTitle(status.Mode));
        builder.CloseElement();
        builder.AddContent(78, " ");
        builder.AddContent(79, status.Message);
        builder.CloseElement();
        builder.AddMarkupContent(80, "\n                ");

        builder.OpenElement(81, "div");
        builder.AddAttribute(82, "class", "info-grid");
        builder.AddAttribute(83, "style", InfoGridStyle);

        builder.OpenElement(84, "div");
        builder.AddMarkupContent(85, "<span class=\"text-muted\">Data acquisition:</span> ");
        builder.AddContent(86, status.Operational ? "running" : "paused");
        builder.CloseElement();
        builder.AddMarkupContent(87, "\n                    ");

        builder.OpenElement(88, "div");
        builder.AddMarkupContent(89, "<span class=\"text-muted\">Engineering:</span> ");
        builder.AddContent(90, status.EngineeringLocked ? "locked (read-only)" : "available");
        builder.CloseElement();

        // The pattern match unwraps the nullable stamp, so the grace row appears only when a grace
        // end is known.
        if (status.GraceEndsUtc is DateTime graceEnds)
        {
            builder.OpenElement(91, "div");
            builder.AddMarkupContent(92, "<span class=\"text-muted\">Grace period ends:</span> ");
            builder.AddContent(93, graceEnds.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
            builder.CloseElement();
        }

        // Licence details are listed only when a licensee exists, such as a valid licence on the
        // wrong machine.
        if (status.LicensedTo != null)
        {
            builder.OpenElement(94, "div");
            builder.AddMarkupContent(95, "<span class=\"text-muted\">Licence:</span> ");
            builder.AddContent(96, status.LicensedTo);
            builder.AddMarkupContent(97, " · no. ");
            builder.AddContent(98, status.LicenseSerial);
            builder.AddMarkupContent(99, " · MAC ");
            builder.AddContent(100, status.LicenseMac);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// An instance method because it binds the Copy handler and reads CopyMessage. Only the first
    /// adapter is offered as the MAC to send.
    /// </summary>
    private void BuildMachine(RenderTreeBuilder builder, LicenseStatus status)
    {
        builder.OpenElement(101, "div");
        builder.AddAttribute(102, "style", PanelStyle);
        builder.AddMarkupContent(103, "<div style=\"font-weight:700;margin-bottom:0.4rem;\">This PC</div>");

        if (status.MachineAdapters.Count == 0)
        {
            builder.AddMarkupContent(104, "<div class=\"text-muted\">No network adapter with a hardware MAC address was found. A license key needs one.</div>");
        }
        else
        {
            // The order of MachineAdapters as received decides which MAC is shown in the copy box.
            var first = status.MachineAdapters[0];
            builder.AddMarkupContent(105, "<div class=\"form-hint\" style=\"margin-bottom:0.5rem;\">\n                        A license key works only on the PC it was issued for. To get one, send this MAC address\n                        to Torroria (sales@torroria.in):\n                    </div>\n                    ");

            builder.OpenElement(106, "div");
            builder.AddAttribute(107, "style", "display:flex;gap:0.5rem;align-items:center;flex-wrap:wrap;");
            builder.OpenElement(108, "input");
            builder.AddAttribute(109, "class", "form-control");
            builder.AddAttribute(110, "readonly");
            builder.AddAttribute(111, "value", first.Mac);
            builder.AddAttribute(112, "data-select-on-focus");
            builder.AddAttribute(113, "style", "font-family:monospace;font-size:1.05rem;letter-spacing:1px;max-width:240px;");
            builder.CloseElement();
            builder.AddMarkupContent(114, "\n                        ");
            builder.OpenElement(115, "button");
            builder.AddAttribute(116, "class", "btn btn-ghost btn-sm");
            // The lambda captures first, so Copy always receives that adapter's MAC regardless of
            // later renders.
            builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Copy(first.Mac)));
            builder.AddContent(118, "Copy");
            builder.CloseElement();
            builder.AddMarkupContent(119, "\n                        ");
            builder.OpenElement(120, "span");
            builder.AddAttribute(121, "class", "text-muted");
            builder.AddAttribute(122, "style", "font-size:0.8rem;");
            builder.AddContent(123, first.Description);
            builder.AddContent(124, " ");
            builder.AddContent(125, first.Connected ? "" : "(disconnected)");
            builder.CloseElement();
            builder.CloseElement();

            if (!string.IsNullOrEmpty(CopyMessage))
            {
                builder.OpenElement(126, "div");
                builder.AddAttribute(127, "class", "form-hint");
                builder.AddContent(128, CopyMessage);
                builder.CloseElement();
            }

            // The remaining adapters are listed in a collapsed details element only when there is
            // more than one. Three adapters give a summary of "(2)".
            if (status.MachineAdapters.Count > 1)
            {
                builder.OpenElement(129, "details");
                builder.AddAttribute(130, "style", "margin-top:0.5rem;font-size:0.83rem;");
                builder.OpenElement(131, "summary");
                builder.AddAttribute(132, "class", "text-muted");
                builder.AddContent(133, "Other network adapters on this PC (");
                builder.AddContent(134, status.MachineAdapters.Count - 1);
                builder.AddContent(135, ")");
                builder.CloseElement();
                // Each iteration reuses sequence numbers 136 to 145. Without @key, Blazor matches
                // these repeated frames by position, so a reordered list is diffed in place.
                foreach (var adapter in status.MachineAdapters.Skip(1))
                {
                    builder.OpenElement(136, "div");
                    builder.OpenElement(137, "span");
                    builder.AddAttribute(138, "style", "font-family:monospace;");
                    builder.AddContent(139, adapter.Mac);
                    builder.CloseElement();
                    builder.AddContent(140, " ");
                    builder.OpenElement(141, "span");
                    builder.AddAttribute(142, "class", "text-muted");
                    builder.AddContent(143, adapter.Description);
                    builder.AddContent(144, " ");
                    builder.AddContent(145, adapter.Connected ? "" : "(disconnected)");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.AddMarkupContent(146, "<div class=\"form-hint\" style=\"margin-top:0.4rem;\">The adapter must stay enabled; an unplugged cable is fine. Replacing it needs a re-issued key (see Licence transfer).</div>");
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Lets the user download a transfer request file. It is an instance method because it binds
    /// TransferReason and the DownloadTransfer handler.
    /// </summary>
    private void BuildTransfer(RenderTreeBuilder builder)
    {
        builder.OpenElement(147, "div");
        builder.AddAttribute(148, "style", PanelStyle);
        builder.AddMarkupContent(149, "<div style=\"font-weight:700;margin-bottom:0.4rem;\">Licence transfer</div>\n                    ");
        builder.AddMarkupContent(150, "<div class=\"form-hint\" style=\"margin-bottom:0.5rem;\">\n                        Replaced the network card or the PC, or moving the licence to new hardware? Download a transfer\n                        request on the <strong>new</strong> PC and e-mail it to support@torroria.in. Torroria re-issues the\n                        same licence for this PC's MAC address. During the 14-day grace period everything keeps running.\n                    </div>\n                    ");

        builder.OpenElement(151, "div");
        builder.AddAttribute(152, "style", "display:flex;gap:0.5rem;align-items:center;flex-wrap:wrap;");
        builder.OpenElement(153, "input");
        builder.AddAttribute(154, "class", "form-control");
        builder.AddAttribute(155, "style", "max-width:360px;");
        builder.AddAttribute(156, "placeholder", "Reason (e.g. motherboard replaced)");
        // This limit applies only in the browser; the reason string is sent as held in
        // TransferReason.
        builder.AddAttribute(157, "maxlength", "300");
        // Manual two-way binding: the value is formatted from the field, and onchange writes it
        // back. SetUpdatesAttributeName tells the renderer that the browser itself updates value,
        // which keeps later diffs consistent.
        builder.AddAttribute(158, "value", BindConverter.FormatValue(TransferReason));
        builder.AddAttribute(159, "onchange", EventCallback.Factory.CreateBinder(this, value => TransferReason = value, TransferReason));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(160, "\n                        ");
        builder.OpenElement(161, "button");
        builder.AddAttribute(162, "class", "btn btn-ghost btn-sm");
        builder.AddAttribute(163, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadTransfer));
        // Disabling the button while Transferring is true stops a second request from starting
        // before the first finishes.
        builder.AddAttribute(164, "disabled", Transferring);
        if (Transferring)
        {
            builder.AddMarkupContent(165, "<span class=\"spinner-sm\"></span>");
        }
        builder.AddMarkupContent(166, "                            Download transfer request\n                        ");
        builder.CloseElement();
        builder.CloseElement();

        if (!string.IsNullOrEmpty(TransferMessage))
        {
            builder.OpenElement(167, "div");
            builder.AddAttribute(168, "class", "form-hint");
            builder.AddContent(169, TransferMessage);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Shows the edition name, the connection and tag limits, and a tick or cross for each feature
    /// label in AllFeatures.
    /// </summary>
    private static void BuildEdition(RenderTreeBuilder builder, LicenseStatus status)
    {
        builder.OpenElement(170, "div");
        builder.AddAttribute(171, "style", PanelStyle);

        builder.OpenElement(172, "div");
        builder.AddAttribute(173, "style", "display:flex;align-items:center;gap:0.6rem;margin-bottom:0.5rem;flex-wrap:wrap;");
        builder.AddMarkupContent(174, "<span style=\"font-weight:700;\">Edition:</span>\n                    ");
        builder.OpenElement(175, "span");
        builder.AddAttribute(176, "class", "status-badge polling");
        builder.AddAttribute(177, "style", "font-size:0.8rem;");
        builder.AddContent(178, status.Edition);
        builder.CloseElement();
        builder.AddMarkupContent(179, "\n                    ");
        builder.OpenElement(180, "span");
        builder.AddAttribute(181, "class", "text-muted");
        builder.AddAttribute(182, "style", "font-size:0.8rem;");
        builder.AddMarkupContent(183, "\n                        · up to ");
        builder.AddContent(184, status.MaxConnections);
        builder.AddMarkupContent(185, " active connection(s)\n                        · ");
        // A null MaxTags means no limit. Otherwise N0 adds culture group separators, so 5000 shows
        // as "5,000" in an English culture.
        builder.AddContent(186, status.MaxTags?.ToString("N0") ?? "unlimited");
        builder.AddMarkupContent(187, " tag(s)\n                    ");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(188, "\n                ");

        builder.OpenElement(189, "div");
        builder.AddAttribute(190, "style", "display:grid;grid-template-columns:repeat(auto-fit,minmax(190px,1fr));gap:0.3rem;font-size:0.83rem;");
        foreach (var feature in AllFeatures)
        {
            // Each label is ticked when status.Has reports its key. Feature keys that are not in
            // AllFeatures are never shown.
            var enabled = status.Has(feature.Key);
            builder.OpenElement(191, "div");
            builder.AddAttribute(192, "style", "color:" + (enabled ? "var(--text, #e2e8f0)" : "var(--text-muted,#64748b)") + ";");
            builder.AddContent(193, enabled ? "✓" : "✗");
            builder.AddContent(194, " ");
            builder.AddContent(195, feature.Value);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(196, "\n                ");
        builder.AddMarkupContent(197, "<div class=\"form-hint\" style=\"margin-top:0.4rem;\">Contact sales@torroria.in to add features or upgrade.</div>");

        builder.CloseElement();
    }

    /// <summary>
    /// Shows the key textarea, the activate button and the result alert of the last attempt.
    /// </summary>
    private void BuildActivation(RenderTreeBuilder builder)
    {
        builder.OpenElement(198, "div");
        builder.AddAttribute(199, "style", "margin-top:1.5rem;");
        builder.AddMarkupContent(200, "<label class=\"form-label\">License Key</label>\n                ");
        builder.OpenElement(201, "textarea");
        builder.AddAttribute(202, "class", "form-control");
        builder.AddAttribute(203, "rows", "4");
        builder.AddAttribute(204, "spellcheck", "false");
        builder.AddAttribute(205, "placeholder", "PDL-XXXXX-XXXXX-...");
        builder.AddAttribute(206, "style", "font-family:monospace;letter-spacing:1px;resize:vertical;");
        builder.AddAttribute(207, "value", BindConverter.FormatValue(KeyInput));
        // Same manual binding pattern as the transfer reason: KeyInput updates on change, not on
        // every keystroke.
        builder.AddAttribute(208, "onchange", EventCallback.Factory.CreateBinder(this, value => KeyInput = value, KeyInput));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(209, "\n                ");
        builder.AddMarkupContent(210, "<div class=\"form-hint\">Paste the whole key exactly as supplied by Torroria (it starts with PDL-).</div>\n                ");

        builder.OpenElement(211, "div");
        builder.AddAttribute(212, "style", "margin-top:1rem;");
        builder.OpenElement(213, "button");
        builder.AddAttribute(214, "class", "btn btn-primary");
        builder.AddAttribute(215, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Activate));
        // The button stays disabled during activation, so overlapping activation calls are not
        // sent.
        builder.AddAttribute(216, "disabled", Activating);
        if (Activating)
        {
            builder.AddMarkupContent(217, "<span class=\"spinner-sm\"></span>");
        }
        builder.AddMarkupContent(218, "                        Activate License\n                    ");
        builder.CloseElement();
        builder.CloseElement();

        if (!string.IsNullOrEmpty(ActivateMessage))
        {
            builder.OpenElement(219, "div");
            // The alert style follows ActivateSuccess, so a message from a failed activation shows
            // as an error.
            builder.AddAttribute(220, "class", "alert " + (ActivateSuccess ? "alert-success" : "alert-error") + " mt-2");
            builder.AddContent(221, ActivateMessage);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Maps the mode to a headline. "Trial" never reaches here because BuildRenderTree sends it to
    /// BuildTrial, and null or unknown modes fall to the default text.
    /// </summary>
    private static string ModeTitle(string? mode) => mode switch
    {
        "Grace" => "Licence problem: grace period.",
        "Restricted" => "Licence not valid. Engineering is locked.",
        "TrialEnded" => "Evaluation ended.",
        _ => "No valid licence."
    };

    /// <summary>
    /// Fetches the transfer request as bytes and hands them to a page JavaScript download function.
    /// Any failure is reported through TransferMessage, and the finally block resets Transferring
    /// even on the early return.
    /// </summary>
    private async Task DownloadTransfer()
    {
        Transferring = true;
        TransferMessage = null;

        try
        {
            // The call returns either bytes or a message; null bytes mean the server refused, so
            // its message is shown instead of a file.
            var (bytes, message) = await Api.DownloadLicenseTransferRequestAsync(TransferReason);
            if (bytes is null)
            {
                TransferMessage = message;
                return;
            }

            // The name uses the serial when known, otherwise "request", plus the local date.
            // Serial 1042 gives licence-transfer-1042-yyyyMMdd.json with today's digits.
            var fileName = $"licence-transfer-{Status?.LicenseSerial?.ToString() ?? "request"}-{DateTime.Now:yyyyMMdd}.json";

            // The bytes are sent as Base64 because JS interop passes arguments as JSON, which
            // cannot carry a raw byte array.
            await JS.InvokeVoidAsync("torroriaDownload", fileName, "application/json",
                Convert.ToBase64String(bytes));

            TransferMessage = $"Saved {fileName}. E-mail it to support@torroria.in.";
        }
        catch (Exception ex)
        {
            TransferMessage = $"Error: {ex.Message}";
        }
        finally
        {
            Transferring = false;
        }
    }

    /// <summary>
    /// Awaiting the first Load means the render after initialisation already has data; the first
    /// render, before the await finishes, shows the skeleton. The timer first fires after 15
    /// seconds and then every 15 seconds.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await Load();
        _timer = new System.Threading.Timer(async _ =>
        {
            // Timer callbacks run on a thread-pool thread, so InvokeAsync moves the work onto the
            // renderer's context. StateHasChanged is needed because a timer tick is not an event
            // callback and triggers no render by itself.
            await InvokeAsync(async () =>
            {
                await Load();
                StateHasChanged();
            });
        }, null, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
    }

    /// <summary>
    /// Replaces Status only when the response reports success and carries data. A failed response
    /// or any exception leaves the current Status, or the skeleton, as it was.
    /// </summary>
    private async Task Load()
    {
        try
        {
            var response = await Api.GetLicenseStatusAsync();
            if (response.Success && response.Data != null) Status = response.Data;
        }
        catch { }
    }

    /// <summary>
    /// Writes the text through the browser Clipboard API via JS interop. If that call throws, the
    /// user is told to copy the MAC by hand instead.
    /// </summary>
    private async Task Copy(string text)
    {
        try
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", text);
            CopyMessage = "Copied to the clipboard.";
        }
        catch
        {
            CopyMessage = "Select the MAC address and press Ctrl+C to copy it.";
        }
    }

    /// <summary>
    /// A blank or whitespace-only key is rejected without calling the API. Otherwise the trimmed
    /// key is sent.
    /// </summary>
    private async Task Activate()
    {
        if (string.IsNullOrWhiteSpace(KeyInput))
        {
            ActivateMessage = "Please enter a license key.";
            ActivateSuccess = false;
            return;
        }

        Activating = true;
        ActivateMessage = null;

        try
        {
            var response = await Api.ActivateLicenseAsync(KeyInput.Trim());
            ActivateSuccess = response.Success;
            // A server message wins. Without one, a generic text matching the success flag is
            // shown.
            ActivateMessage = response.Message ?? (response.Success ? "License activated." : "Activation failed.");
            // Status is replaced whenever the response carries data, even on failure, so the page
            // reflects the server's latest view.
            if (response.Data != null) Status = response.Data;
            // The key is cleared only on success, so a mistyped key stays in the box for
            // correction.
            if (response.Success) KeyInput = "";
        }
        catch (Exception ex)
        {
            ActivateMessage = $"Error: {ex.Message}";
            ActivateSuccess = false;
        }
        finally
        {
            Activating = false;
        }
    }

    /// <summary>
    /// The timer exists only after initialisation, hence the null-conditional dispose.
    /// </summary>
    public void Dispose() => _timer?.Dispose();
}
