/*
 * Renders and drives an admin page for three integration features: an MQTT publisher settings form
 * with live status, a list of REST API keys with create and revoke actions, and a static note on
 * adding OPC UA servers. On first load the page fetches the MQTT settings, then the publisher
 * status, then the key list through the injected ApiClient. After that a five-second timer keeps
 * refreshing only the status. Form inputs write straight into the fields through bind callbacks,
 * and a button handler sends those fields to the server. Busy, Alert and AlertOk are the shared
 * flags that every action sets and the render tree reads back.
 */
using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ModbusDatalogger.Client.Components;
using ModbusDatalogger.Client.Layout;
using ModbusDatalogger.Client.Services;

namespace ModbusDatalogger.Client.Pages;

/// <summary>
/// Only users in the Admin or Operator role reach this page. The Role dropdown further down still
/// lets them issue keys with any of the three roles.
/// </summary>
[Authorize(Roles = "Admin,Operator")]
[Layout(typeof(EngineeringLayout))]
[Route("/integrations")]
public class Integrations : ComponentBase, IDisposable
{
    /// <summary>
    /// Supplied by dependency injection before OnInitializedAsync runs; the null-forgiving default
    /// only keeps the compiler quiet until then.
    /// </summary>
    [Inject] private ApiClient Api { get; set; } = default!;

    /// <summary>
    /// Null until Load finishes. The render tree tests for null to show a skeleton instead of the
    /// form, and Save returns early while it is null.
    /// </summary>
    MqttSettings Mqtt = default!;
    /// <summary>
    /// Stays null until a status request succeeds. The header badge and the published-count line
    /// are left out while it is null.
    /// </summary>
    MqttStatus? Status;
    /// <summary>
    /// Set by Save, Test and CreateKey while a request is in flight. It disables the Save, Test
    /// publish and Create key buttons so a second click can't start an overlapping call.
    /// </summary>
    bool Busy;
    /// <summary>
    /// Text of the banner at the top of the page; null or empty hides it. It is set only through
    /// Show, and AlertOk picks the success or error style.
    /// </summary>
    string? Alert;
    bool AlertOk;
    /// <summary>
    /// Polls the publisher status; created in OnInitializedAsync and disposed in Dispose.
    /// </summary>
    System.Threading.Timer? _timer;

    // REST API keys
    List<ApiKeyInfo> Keys = new();
    /// <summary>
    /// Bound to the Key name input. CreateKey rejects blank or whitespace-only values and clears
    /// the field after a successful create.
    /// </summary>
    string NewKeyName = "";
    /// <summary>
    /// Its default matches the first option of the Role select, so the dropdown and the value agree
    /// before the user picks anything.
    /// </summary>
    string NewKeyRole = "Viewer";
    /// <summary>
    /// Holds the full key from the last successful create so it can be shown once. CreateKey clears
    /// it at the start of every attempt, and nothing persists it.
    /// </summary>
    string? NewKeyValue;

    /// <summary>
    /// The integer on each builder call is a fixed sequence number that Blazor uses to match frames
    /// between renders. Keep them constant and in source order when editing; inside the key loop
    /// the same numbers are reused for every row, which the diff allows.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle takes its text as a ChildContent render fragment, so the title string is built
        // inside a lambda and not passed as a plain attribute.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Integrations | SENTRIQ Engineering")));
        builder.CloseComponent();

        // The banner sits above all cards, so the results of key actions also show at the top and
        // not beside the key table.
        if (!string.IsNullOrEmpty(Alert))
        {
            builder.OpenElement(3, "div");
            // With Alert "Saved." and AlertOk true, the class becomes "alert alert-success"; with
            // AlertOk false it becomes "alert alert-error".
            builder.AddAttribute(4, "class", "alert " + (AlertOk ? "alert-success" : "alert-error"));
            builder.AddContent(5, Alert);
            builder.CloseElement();
        }

        // MQTT publisher card
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "glass-card");
        builder.AddAttribute(8, "style", "max-width:860px;");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "card-header");
        builder.AddMarkupContent(11, "<h3>MQTT Publisher (Unified Namespace)</h3>");
        // The badge uses the same online or offline word both as a CSS class suffix and, through
        // the nested dot span, as a second class, so one boolean drives both styles.
        if (Status != null)
        {
            var state = Status.Connected ? "online" : "offline";
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "status-badge " + state);
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "status-dot " + state);
            builder.CloseElement();
            builder.AddMarkupContent(16, "\n                ");
            builder.AddContent(17, Status.Connected ? "Connected" : "Disconnected");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n    ");

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "card-body");
        // Load always assigns Mqtt, falling back to an empty MqttSettings on failure, so the
        // skeleton shows only until the first load completes.
        if (Mqtt == null)
        {
            builder.AddMarkupContent(21, "<div class=\"skeleton skeleton-text\" style=\"width:50%;\"></div>");
        }
        else
        {
            builder.OpenElement(22, "p");
            builder.AddAttribute(23, "style", "font-size:0.85rem;color:var(--text-muted);margin-top:0;");
            builder.AddMarkupContent(24, "\n                Publishes live tag values to your broker: ");
            builder.OpenElement(25, "code");
            builder.AddContent(26, Mqtt.BaseTopic);
            // AddContent HTML-encodes its text, so the angle brackets show up literally as a
            // placeholder. With BaseTopic "plant1", for example, the paragraph reads
            // "plant1/tags/<TagName>".
            builder.AddContent(27, "/tags/<TagName>");
            builder.CloseElement();
            builder.AddMarkupContent(28, " as JSON,\n                plus a retained birth/death message on ");
            builder.OpenElement(29, "code");
            builder.AddContent(30, Mqtt.BaseTopic);
            builder.AddContent(31, "/status");
            builder.CloseElement();
            builder.AddMarkupContent(32, ". Any MES, historian or\n                dashboard can subscribe (the Unified Namespace pattern).\n            ");
            builder.CloseElement();

            builder.OpenElement(33, "label");
            builder.AddAttribute(34, "class", "form-check");
            builder.OpenElement(35, "input");
            builder.AddAttribute(36, "type", "checkbox");
            // Checkboxes bind through the checked attribute and not value; FormatValue turns the
            // bool into the form the renderer uses to set or clear the attribute.
            builder.AddAttribute(37, "checked", BindConverter.FormatValue(Mqtt.Enabled));
            // CreateBinder parses the changed value from the browser and runs the setter. Blazor
            // then re-renders this component, which is how the conditional Sparkplug fields appear
            // or disappear.
            builder.AddAttribute(38, "onchange", EventCallback.Factory.CreateBinder(this, value => Mqtt.Enabled = value, Mqtt.Enabled));
            // Marks checked as the attribute this onchange updates, so the renderer treats the
            // browser's own toggle as already applied and doesn't fight it on the next diff.
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddContent(39, " ");
            builder.AddMarkupContent(40, "<span>Enable publishing</span>");
            builder.CloseElement();

            // Broker host / port
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "form-row");
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "form-group");
            builder.AddMarkupContent(45, "<label class=\"form-label\">Broker host</label>");
            builder.OpenElement(46, "input");
            builder.AddAttribute(47, "class", "form-control form-control-sm");
            builder.AddAttribute(48, "placeholder", "broker.local or test.mosquitto.org");
            builder.AddAttribute(49, "value", BindConverter.FormatValue(Mqtt.BrokerHost));
            builder.AddAttribute(50, "onchange", EventCallback.Factory.CreateBinder(this, value => Mqtt.BrokerHost = value, Mqtt.BrokerHost));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(51, "\n                ");
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "form-group");
            builder.AddMarkupContent(54, "<label class=\"form-label\">Port</label>");
            builder.OpenElement(55, "input");
            builder.AddAttribute(56, "type", "number");
            builder.AddAttribute(57, "class", "form-control form-control-sm");
            // Numeric inputs format and parse with the invariant culture because a number input
            // always exchanges values such as 1883 without group or locale decimal separators; a
            // culture-specific parse could reject or misread them.
            builder.AddAttribute(58, "value", BindConverter.FormatValue(Mqtt.BrokerPort, CultureInfo.InvariantCulture));
            builder.AddAttribute(59, "onchange", EventCallback.Factory.CreateBinder(this, value => Mqtt.BrokerPort = value, Mqtt.BrokerPort, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(60, "\n            ");

            // Credentials
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "form-row");
            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "form-group");
            builder.AddMarkupContent(65, "<label class=\"form-label\">Username (optional)</label>");
            builder.OpenElement(66, "input");
            builder.AddAttribute(67, "class", "form-control form-control-sm");
            builder.AddAttribute(68, "value", BindConverter.FormatValue(Mqtt.Username));
            builder.AddAttribute(69, "onchange", EventCallback.Factory.CreateBinder(this, value => Mqtt.Username = value, Mqtt.Username));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(70, "\n                ");
            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "form-group");
            builder.AddMarkupContent(73, "<label class=\"form-label\">Password</label>");
            builder.OpenElement(74, "input");
            builder.AddAttribute(75, "type", "password");
            builder.AddAttribute(76, "class", "form-control form-control-sm");
            builder.AddAttribute(77, "value", BindConverter.FormatValue(Mqtt.Password));
            builder.AddAttribute(78, "onchange", EventCallback.Factory.CreateBinder(this, value => Mqtt.Password = value, Mqtt.Password));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(79, "\n            ");

            // Topic, payload format, Sparkplug ids, client id
            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "form-row");
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "form-group");
            builder.AddMarkupContent(84, "<label class=\"form-label\">Base topic</label>");
            builder.OpenElement(85, "input");
            builder.AddAttribute(86, "class", "form-control form-control-sm");
            builder.AddAttribute(87, "value", BindConverter.FormatValue(Mqtt.BaseTopic));
            builder.AddAttribute(88, "onchange", EventCallback.Factory.CreateBinder(this, value => Mqtt.BaseTopic = value, Mqtt.BaseTopic));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(89, "\n                ");
            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "form-group");
            builder.AddMarkupContent(92, "<label class=\"form-label\">Payload format</label>");
            builder.OpenElement(93, "select");
            builder.AddAttribute(94, "class", "form-control form-control-sm");
            // The select's value must equal one of the option values exactly. A PayloadFormat the
            // server returns outside "Json" and "SparkplugB" leaves neither option matching.
            builder.AddAttribute(95, "value", BindConverter.FormatValue(Mqtt.PayloadFormat));
            builder.AddAttribute(96, "onchange", EventCallback.Factory.CreateBinder(this, value => Mqtt.PayloadFormat = value, Mqtt.PayloadFormat));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(97, "option");
            builder.AddAttribute(98, "value", "Json");
            builder.AddContent(99, "JSON (UNS topics)");
            builder.CloseElement();
            builder.OpenElement(100, "option");
            builder.AddAttribute(101, "value", "SparkplugB");
            builder.AddContent(102, "Sparkplug B (spBv1.0)");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            // This comparison is case-sensitive against the option value, so the group and edge
            // node ID inputs appear only when PayloadFormat is exactly "SparkplugB".
            if (Mqtt.PayloadFormat == "SparkplugB")
            {
                builder.OpenElement(103, "div");
                builder.AddAttribute(104, "class", "form-group");
                builder.AddMarkupContent(105, "<label class=\"form-label\">Sparkplug group ID</label>");
                builder.OpenElement(106, "input");
                builder.AddAttribute(107, "class", "form-control form-control-sm");
                builder.AddAttribute(108, "value", BindConverter.FormatValue(Mqtt.SparkplugGroupId));
                builder.AddAttribute(109, "onchange", EventCallback.Factory.CreateBinder(this, value => Mqtt.SparkplugGroupId = value, Mqtt.SparkplugGroupId));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(110, "\n                ");
                builder.OpenElement(111, "div");
                builder.AddAttribute(112, "class", "form-group");
                builder.AddMarkupContent(113, "<label class=\"form-label\">Edge node ID (empty = machine name)</label>");
                builder.OpenElement(114, "input");
                builder.AddAttribute(115, "class", "form-control form-control-sm");
                builder.AddAttribute(116, "value", BindConverter.FormatValue(Mqtt.SparkplugEdgeNodeId));
                builder.AddAttribute(117, "onchange", EventCallback.Factory.CreateBinder(this, value => Mqtt.SparkplugEdgeNodeId = value, Mqtt.SparkplugEdgeNodeId));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(118, "div");
            builder.AddAttribute(119, "class", "form-group");
            builder.AddMarkupContent(120, "<label class=\"form-label\">Client id (empty = auto)</label>");
            builder.OpenElement(121, "input");
            builder.AddAttribute(122, "class", "form-control form-control-sm");
            builder.AddAttribute(123, "value", BindConverter.FormatValue(Mqtt.ClientId));
            builder.AddAttribute(124, "onchange", EventCallback.Factory.CreateBinder(this, value => Mqtt.ClientId = value, Mqtt.ClientId));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(125, "\n            ");

            // Interval and flags
            builder.OpenElement(126, "div");
            builder.AddAttribute(127, "class", "form-row");
            builder.OpenElement(128, "div");
            builder.AddAttribute(129, "class", "form-group");
            builder.AddMarkupContent(130, "<label class=\"form-label\">Publish every (s)</label>");
            builder.OpenElement(131, "input");
            builder.AddAttribute(132, "type", "number");
            builder.AddAttribute(133, "class", "form-control form-control-sm");
            // The interval uses the same invariant-culture binding as the port.
            builder.AddAttribute(134, "value", BindConverter.FormatValue(Mqtt.PublishIntervalSec, CultureInfo.InvariantCulture));
            builder.AddAttribute(135, "onchange", EventCallback.Factory.CreateBinder(this, value => Mqtt.PublishIntervalSec = value, Mqtt.PublishIntervalSec, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(136, "\n                ");
            builder.OpenElement(137, "div");
            builder.AddAttribute(138, "class", "form-group");
            builder.AddAttribute(139, "style", "display:flex;flex-direction:column;gap:0.3rem;justify-content:end;");

            builder.OpenElement(140, "label");
            builder.AddAttribute(141, "class", "form-check");
            builder.AddAttribute(142, "style", "margin:0;");
            builder.OpenElement(143, "input");
            builder.AddAttribute(144, "type", "checkbox");
            builder.AddAttribute(145, "checked", BindConverter.FormatValue(Mqtt.OnlyOnChange));
            builder.AddAttribute(146, "onchange", EventCallback.Factory.CreateBinder(this, value => Mqtt.OnlyOnChange = value, Mqtt.OnlyOnChange));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddContent(147, " ");
            builder.AddMarkupContent(148, "<span>Only on change</span>");
            builder.CloseElement();
            builder.AddMarkupContent(149, "\n                    ");

            builder.OpenElement(150, "label");
            builder.AddAttribute(151, "class", "form-check");
            builder.AddAttribute(152, "style", "margin:0;");
            builder.OpenElement(153, "input");
            builder.AddAttribute(154, "type", "checkbox");
            builder.AddAttribute(155, "checked", BindConverter.FormatValue(Mqtt.Retain));
            builder.AddAttribute(156, "onchange", EventCallback.Factory.CreateBinder(this, value => Mqtt.Retain = value, Mqtt.Retain));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddContent(157, " ");
            builder.AddMarkupContent(158, "<span>Retain tag messages</span>");
            builder.CloseElement();
            builder.AddMarkupContent(159, "\n                    ");

            builder.OpenElement(160, "label");
            builder.AddAttribute(161, "class", "form-check");
            builder.AddAttribute(162, "style", "margin:0;");
            builder.OpenElement(163, "input");
            builder.AddAttribute(164, "type", "checkbox");
            builder.AddAttribute(165, "checked", BindConverter.FormatValue(Mqtt.UseTls));
            builder.AddAttribute(166, "onchange", EventCallback.Factory.CreateBinder(this, value => Mqtt.UseTls = value, Mqtt.UseTls));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddContent(167, " ");
            builder.AddMarkupContent(168, "<span>TLS</span>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Actions and publisher status
            builder.OpenElement(169, "div");
            builder.AddAttribute(170, "style", "display:flex;gap:0.5rem;margin-top:0.75rem;align-items:center;flex-wrap:wrap;");
            builder.OpenElement(171, "button");
            builder.AddAttribute(172, "class", "btn btn-primary");
            // EventCallback.Factory.Create ties the handler to this component, so Blazor
            // re-renders once Save starts awaiting and again when it completes, which is how the
            // spinner appears and then clears.
            builder.AddAttribute(173, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
            // When Busy is false the renderer leaves the disabled attribute out entirely instead
            // of writing disabled="false".
            builder.AddAttribute(174, "disabled", Busy);
            if (Busy)
            {
                builder.AddMarkupContent(175, "<span class=\"spinner-sm\"></span>");
            }
            builder.AddContent(176, " Save");
            builder.CloseElement();
            builder.AddMarkupContent(177, "\n                ");
            builder.OpenElement(178, "button");
            builder.AddAttribute(179, "class", "btn btn-ghost btn-sm");
            builder.AddAttribute(180, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Test));
            builder.AddAttribute(181, "disabled", Busy);
            builder.AddContent(182, "Test publish");
            builder.CloseElement();
            if (Status != null)
            {
                builder.OpenElement(183, "span");
                builder.AddAttribute(184, "class", "text-muted");
                builder.AddAttribute(185, "style", "font-size:0.78rem;");
                builder.AddMarkupContent(186, "\n                        Published: ");
                builder.AddContent(187, Status.PublishedCount);
                builder.AddMarkupContent(188, " msg(s)\n                        ");
                // LastPublishUtc is converted to local time before formatting as hours, minutes
                // and seconds. With no publish yet the segment is an empty string and not a
                // placeholder.
                builder.AddContent(189, Status.LastPublishUtc.HasValue
                    ? $" · last {Status.LastPublishUtc.Value.ToLocalTime():HH:mm:ss}"
                    : "");
                builder.AddMarkupContent(190, "\n                        ");
                // The error segment is added only when LastError has text, so a healthy publisher
                // shows just the count and the time.
                builder.AddContent(191, string.IsNullOrEmpty(Status.LastError) ? "" : " · last error: " + Status.LastError);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(192, "\n\n");

        // InteropPanel is rendered with no parameters between the MQTT and REST cards and takes
        // nothing from this page's state.
        builder.OpenComponent<InteropPanel>(193);
        builder.CloseComponent();
        builder.AddMarkupContent(194, "\n\n");

        // REST API card
        builder.OpenElement(195, "div");
        builder.AddAttribute(196, "class", "glass-card");
        builder.AddAttribute(197, "style", "max-width:860px;margin-top:1rem;");
        // The docs link opens in a new tab, so the page and any key still on screen stay where
        // they are.
        builder.AddMarkupContent(198, "<div class=\"card-header\"><h3>REST API</h3>\n        <a href=\"/api/docs\" target=\"_blank\" class=\"btn btn-outline btn-sm\">Open API docs (Swagger)</a></div>\n    ");
        builder.OpenElement(199, "div");
        builder.AddAttribute(200, "class", "card-body");
        builder.AddMarkupContent(201, "<p style=\"font-size:0.85rem;color:var(--text-muted);margin-top:0;\">\n            Third-party systems (MES/ERP/BI) authenticate with an <code>X-Api-Key</code> header.\n            Keys are shown <strong>once</strong> at creation and stored hashed.\n        </p>");
        // The full key appears only while NewKeyValue is set. Reloading the page or starting
        // another create attempt hides it, and the table shows only the prefix.
        if (!string.IsNullOrEmpty(NewKeyValue))
        {
            builder.OpenElement(202, "div");
            builder.AddAttribute(203, "class", "alert alert-success");
            builder.AddAttribute(204, "style", "word-break:break-all;");
            builder.AddMarkupContent(205, "<strong>Copy this key now. It will not be shown again:</strong><br>\n                ");
            builder.OpenElement(206, "code");
            builder.AddAttribute(207, "style", "font-size:0.95rem;");
            builder.AddContent(208, NewKeyValue);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(209, "div");
        builder.AddAttribute(210, "style", "display:flex;gap:0.5rem;align-items:end;flex-wrap:wrap;margin-bottom:0.8rem;");
        builder.OpenElement(211, "div");
        builder.AddAttribute(212, "class", "form-group");
        builder.AddAttribute(213, "style", "margin:0;");
        builder.AddMarkupContent(214, "<label class=\"form-label\">Key name</label>\n                ");
        builder.OpenElement(215, "input");
        builder.AddAttribute(216, "class", "form-control form-control-sm");
        builder.AddAttribute(217, "placeholder", "MES integration");
        builder.AddAttribute(218, "value", BindConverter.FormatValue(NewKeyName));
        builder.AddAttribute(219, "onchange", EventCallback.Factory.CreateBinder(this, value => NewKeyName = value, NewKeyName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(220, "\n            ");
        builder.OpenElement(221, "div");
        builder.AddAttribute(222, "class", "form-group");
        builder.AddAttribute(223, "style", "margin:0;");
        builder.AddMarkupContent(224, "<label class=\"form-label\">Role</label>\n                ");
        // These options have no value attribute, so the HTML standard takes each option's text as
        // its value; that text is what gets bound to NewKeyRole and sent to the server.
        builder.OpenElement(225, "select");
        builder.AddAttribute(226, "class", "form-control form-control-sm");
        builder.AddAttribute(227, "value", BindConverter.FormatValue(NewKeyRole));
        builder.AddAttribute(228, "onchange", EventCallback.Factory.CreateBinder(this, value => NewKeyRole = value, NewKeyRole));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(229, "option");
        builder.AddContent(230, "Viewer");
        builder.CloseElement();
        builder.OpenElement(231, "option");
        builder.AddContent(232, "Operator");
        builder.CloseElement();
        builder.OpenElement(233, "option");
        builder.AddContent(234, "Admin");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(235, "\n            ");
        builder.OpenElement(236, "button");
        builder.AddAttribute(237, "class", "btn btn-primary btn-sm");
        builder.AddAttribute(238, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateKey));
        builder.AddAttribute(239, "disabled", Busy);
        builder.AddContent(240, "Create key");
        builder.CloseElement();
        builder.CloseElement();

        // With no keys, either none exist or LoadKeys has failed and kept the old empty list, and
        // the whole table is left out.
        if (Keys.Count > 0)
        {
            builder.OpenElement(241, "div");
            builder.AddAttribute(242, "class", "data-table-wrapper");
            builder.OpenElement(243, "table");
            builder.AddAttribute(244, "class", "data-table");
            builder.AddMarkupContent(245, "<thead><tr><th>Name</th><th>Prefix</th><th>Role</th><th>Last used</th><th></th></tr></thead>\n                    ");
            builder.OpenElement(246, "tbody");
            // The foreach variable is a fresh variable on each iteration, so each Revoke lambda
            // below captures its own row's Id and not the last one in the list.
            foreach (var k in Keys)
            {
                builder.OpenElement(247, "tr");
                builder.OpenElement(248, "td");
                builder.AddContent(249, k.Name);
                builder.CloseElement();
                builder.AddMarkupContent(250, "\n                                ");
                builder.OpenElement(251, "td");
                builder.OpenElement(252, "code");
                builder.AddContent(253, k.Prefix);
                // Only the prefix of a key comes from the server, so an ellipsis is added to show
                // that the value goes on.
                builder.AddMarkupContent(254, "…");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(255, "\n                                ");
                builder.OpenElement(256, "td");
                builder.AddContent(257, k.Role);
                builder.CloseElement();
                builder.AddMarkupContent(258, "\n                                ");
                builder.OpenElement(259, "td");
                builder.AddAttribute(260, "style", "font-size:0.78rem;");
                // A null LastUsedAt reads "never"; otherwise the time is converted to local time
                // and shown as month-day and hour:minute, without the year.
                builder.AddContent(261, k.LastUsedAt?.ToLocalTime().ToString("MM-dd HH:mm") ?? "never");
                builder.CloseElement();
                builder.AddMarkupContent(262, "\n                                ");
                builder.OpenElement(263, "td");
                builder.OpenElement(264, "button");
                builder.AddAttribute(265, "class", "btn btn-danger btn-sm");
                // Clicking Revoke calls DeleteKey with no confirmation step.
                builder.AddAttribute(266, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteKey(k.Id)));
                builder.AddContent(267, "Revoke");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(268, "\n\n");

        // OPC UA hint card
        builder.AddMarkupContent(269, "<div class=\"glass-card\" style=\"max-width:860px;margin-top:1rem;\"><div class=\"card-header\"><h3>OPC UA Client</h3></div>\n    <div class=\"card-body\"><p style=\"font-size:0.85rem;color:var(--text-muted);margin:0;\">\n            OPC UA servers are added as <strong>devices</strong>: <a href=\"/devices?add=1\">Devices → Add device</a> →\n            <em>OPC UA</em>, then browse the server and bind each tag to a NodeId. Data flows into the same historian,\n            dashboard, alarms and HMI as Modbus connections.\n        </p></div></div>");
    }

    /// <summary>
    /// Runs once, when the component is first initialised. The settings, status and keys are
    /// fetched one after another and not in parallel, and the timer starts only after both loads
    /// have finished.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await Load();
        await LoadKeys();
        // The first tick comes five seconds after start and then every five seconds. The callback
        // runs on a thread-pool thread outside Blazor's event pipeline.
        _timer = new System.Threading.Timer(async _ =>
        {
            // InvokeAsync moves the work onto the renderer's dispatcher, as Blazor requires for
            // state changes, and StateHasChanged is needed because a timer tick doesn't trigger a
            // render by itself.
            await InvokeAsync(async () => { await LoadStatus(); StateHasChanged(); });
        }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Replaces Keys only on a successful response with data. Errors and exceptions leave the
    /// current list in place and show no message.
    /// </summary>
    async Task LoadKeys()
    {
        try
        {
            var r = await Api.GetApiKeysAsync();
            if (r.Success && r.Data != null) Keys = r.Data;
        }
        catch { }
    }

    async Task CreateKey()
    {
        // A blank name stops here before Busy is set or anything is sent, and only the error
        // banner is shown.
        if (string.IsNullOrWhiteSpace(NewKeyName)) { Show("Enter a key name.", false); return; }
        // Clearing Alert and NewKeyValue up front removes the previous key and message before the
        // new request starts, even if it then fails.
        Busy = true; Alert = null; NewKeyValue = null;
        try
        {
            // The name is trimmed before sending, so "  MES  " is stored as "MES". The role goes
            // as the select's text exactly.
            var r = await Api.CreateApiKeyAsync(NewKeyName.Trim(), NewKeyRole);
            if (r.Success && r.Data != null)
            {
                // The plaintext key comes only from this create response; it is copied into
                // NewKeyValue for the one-time display.
                NewKeyValue = r.Data.Key;
                NewKeyName = "";
                await LoadKeys();
            }
            // The server's message wins. Without one, the banner reads "Created." on success or
            // "Failed." otherwise, and a success with no data still reports success but shows no
            // key.
            Show(r.Message ?? (r.Success ? "Created." : "Failed."), r.Success);
        }
        catch (Exception ex) { Show("Error: " + ex.Message, false); }
        finally { Busy = false; }
    }

    /// <summary>
    /// Doesn't set Busy or clear the old banner. The key list is reloaded only when the request
    /// doesn't throw.
    /// </summary>
    async Task DeleteKey(int id)
    {
        // The list is reloaded even when the server reports failure, so the table reflects the
        // server's state either way.
        try { var r = await Api.DeleteApiKeyAsync(id); Show(r.Message ?? "Revoked.", r.Success); await LoadKeys(); }
        catch (Exception ex) { Show("Error: " + ex.Message, false); }
    }

    /// <summary>
    /// Called only from OnInitializedAsync. It guarantees Mqtt is non-null when it returns, so the
    /// form always leaves the skeleton state.
    /// </summary>
    async Task Load()
    {
        try
        {
            var mr = await Api.GetMqttSettingsAsync();
            // On a failed or empty response the form falls back to a fresh MqttSettings, and a
            // server message, if present, goes to the error banner. A thrown exception sets the
            // same defaults with no banner.
            if (mr.Success && mr.Data != null) Mqtt = mr.Data;
            else { Mqtt = new MqttSettings(); if (!string.IsNullOrEmpty(mr.Message)) Show(mr.Message, false); }
        }
        catch { Mqtt = new MqttSettings(); }
        // Status is fetched after the settings have been assigned, so the first render after load
        // can show both the form and the badge.
        await LoadStatus();
    }

    /// <summary>
    /// Shared by initial load, the timer and Test. A failed call, or one that returns Success
    /// false, leaves the previous Status so the badge doesn't flicker to absent; exceptions are
    /// swallowed.
    /// </summary>
    async Task LoadStatus()
    {
        // When Success is true, Status takes Data even if it is null, which hides the badge and
        // the count line.
        try { var r = await Api.GetMqttStatusAsync(); if (r.Success) Status = r.Data; }
        catch { }
    }

    /// <summary>
    /// Sends the whole Mqtt object as bound by the form; individual fields aren't validated on this
    /// side.
    /// </summary>
    async Task Save()
    {
        // Guards the brief window before Load has assigned Mqtt.
        if (Mqtt == null) return;
        Busy = true; Alert = null;
        try
        {
            var r = await Api.SaveMqttSettingsAsync(Mqtt);
            // The response replaces the local settings so the form shows what the server returned;
            // if no data comes back, the user's edits stay in the form.
            if (r.Success && r.Data != null) Mqtt = r.Data;
            Show(r.Message ?? (r.Success ? "Saved." : "Save failed."), r.Success);
        }
        catch (Exception ex) { Show("Error: " + ex.Message, false); }
        finally { Busy = false; }
    }

    /// <summary>
    /// Runs a server-side test publish, then refreshes the status so the published count and
    /// last-error text reflect the attempt without waiting for the next timer tick.
    /// </summary>
    async Task Test()
    {
        Busy = true; Alert = null;
        // "Done." is the fallback banner text when the server sends no message.
        try { var r = await Api.TestMqttAsync(); Show(r.Message ?? "Done.", r.Success); await LoadStatus(); }
        catch (Exception ex) { Show("Error: " + ex.Message, false); }
        finally { Busy = false; }
    }

    /// <summary>
    /// Sets the banner text and its style together; it doesn't re-render by itself, and the calling
    /// handler's completion does that.
    /// </summary>
    void Show(string m, bool ok) { Alert = m; AlertOk = ok; }
    /// <summary>
    /// Stops the polling timer when the component is removed. Without this, ticks would keep
    /// calling the API and StateHasChanged on a component that is no longer shown.
    /// </summary>
    public void Dispose() => _timer?.Dispose();
}
