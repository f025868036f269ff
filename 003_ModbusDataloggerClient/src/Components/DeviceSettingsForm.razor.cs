/*
 * Renders an editable form for one device and writes every edit straight into the DeviceDto it was
 * given, raising OnChange after each one. An optional general group edits name, scan rate and
 * description. Below it, a switch on the runtime type of Device.Settings renders one protocol
 * section, and any settings object deriving from ModbusSettingsBase also gets a collapsible block
 * of advanced Modbus fields. All inputs sit inside one fieldset whose disabled state follows
 * ReadOnly. After the fieldset, the messages from DeviceRules.Validate are listed when
 * ShowValidation is on.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ModbusDatalogger.Contracts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ModbusDatalogger.Client.Components
{
    /// <summary>
    /// Everything that is edited per device: name, scan rate and the
    /// protocol-specific transport settings.
    /// </summary>
    public class DeviceSettingsForm : ComponentBase
    {
        /// <summary>
        /// Edited in place: every handler below assigns to this object or to the Settings instance
        /// it holds, never to a copy, so the parent sees each change through its own reference to
        /// the same DTO. The new() default only covers the time before parameters are set.
        /// BuildRenderTree dereferences Device and Device.Settings without a null check on Device,
        /// so a caller must not pass null here.
        /// </summary>
        [Parameter] [EditorRequired] public DeviceDto Device { get; set; } = new();

        /// <summary>Show the name / scan-rate / description group.</summary>
        [Parameter] public bool ShowGeneral { get; set; } = true;

        /// <summary>Show the inline summary of <see cref="Errors"/> below the form.</summary>
        [Parameter] public bool ShowValidation { get; set; } = true;

        /// <summary>
        /// Rendered as the fieldset's disabled attribute, so the browser disables every control
        /// inside the fieldset at once, including the two RTU link buttons, without any per-field
        /// checks. The handlers stay attached; disabled controls simply raise no change or click
        /// events. The validation alert is rendered after the fieldset closes, so it is still shown
        /// while ReadOnly is true.
        /// </summary>
        [Parameter] public bool ReadOnly { get; set; }
        /// <summary>
        /// Raised after a single field has been written into Device, never before, so a handler
        /// that reads Device sees the value the user just entered. It fires once per committed
        /// field edit, not once per keystroke, because the text inputs bind to onchange.
        /// </summary>
        [Parameter] public EventCallback OnChange { get; set; }

        /// <summary>Candidate ports for the RTU serial-port picker. When empty,
        /// a hint says that no serial ports were detected.</summary>
        [Parameter] public IReadOnlyList<string>? SerialPorts { get; set; }

        /// <summary>Validation errors of the current device.</summary>
        public List<string> Errors => DeviceRules.Validate(Device);

        /// <summary>
        /// Every edit lambda calls this as its last step. The Task returned by InvokeAsync is not
        /// awaited, so the lambda returns before the parent's handler has finished. When the parent
        /// never assigned OnChange, the default callback has no delegate and invoking it does
        /// nothing.
        /// </summary>
        private void Changed() => OnChange.InvokeAsync();

        /// <summary>
        /// Rebuilds the whole tree on every render. Sequence numbers are literal constants per call
        /// site, and each protocol case uses its own range (40s, 80s to 200s, 210s, 300s, 360s,
        /// 450s, 460s), so when the Settings type changes the diff sees different frames and
        /// replaces the inputs instead of reusing one protocol's elements for another. The numbers
        /// inside loops repeat on each iteration, so those siblings are matched by position.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Only the general group, the protocol section and the advanced Modbus block are
            // inside this fieldset; it closes before the error list is rendered.
            builder.OpenElement(0, "fieldset");
            builder.AddAttribute(1, "class", "settings-form");
            // A bool attribute value: Blazor writes the disabled attribute when ReadOnly is true
            // and leaves it out when false, so no disabled="False" text ever reaches the DOM.
            builder.AddAttribute(2, "disabled", ReadOnly);

            // With ShowGeneral false, only the transport settings are rendered. Name,
            // DefaultScanRateMs and Description are then neither shown nor touched, and they keep
            // whatever values the DTO already holds.
            if (ShowGeneral)
            {
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "form-row");

                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "form-group");
                // AddMarkupContent inserts the string as raw HTML without encoding. Every call in
                // this method passes a constant literal, while text that can come from data (port
                // names, LineDescription, error messages) goes through AddContent. Each label's
                // for attribute matches the id of the input rendered right after it.
                builder.AddMarkupContent(7, "<label class=\"form-label\" for=\"dev-name\">Device name</label>");
                builder.OpenElement(8, "input");
                builder.AddAttribute(9, "id", "dev-name");
                builder.AddAttribute(10, "class", "form-control");
                builder.AddAttribute(11, "maxlength", "100");
                builder.AddAttribute(12, "placeholder", "e.g. Boiler PLC");
                // FormatValue turns the current Name into the attribute text; when Name is null,
                // the input starts empty.
                builder.AddAttribute(13, "value", BindConverter.FormatValue(Device.Name));
                // CreateBinder reads ChangeEventArgs.Value, converts it to the property's type and
                // only then runs the lambda, which stores the value and calls Changed. The current
                // Name is passed as the existing value, so input that cannot be converted leaves
                // the property unchanged. onchange fires when the field is committed (blur or
                // Enter), not on each keystroke.
                builder.AddAttribute(14, "onchange", EventCallback.Factory.CreateBinder(this, value => { Device.Name = value; Changed(); }, Device.Name));
                // Marks value as the attribute this event updates, so the renderer treats the DOM
                // as already holding the typed text and still writes back a different value if a
                // later render supplies one. Every bound text, number and select field below
                // repeats this pairing.
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                // The scan-rate group is the second cell of the same form-row as the name; the row
                // closes after it.
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "form-group");
                builder.AddMarkupContent(17, "<label class=\"form-label\" for=\"dev-scan\">Default scan rate</label>");
                // DurationInput is a child component that exchanges a duration in milliseconds as
                // int?. This form only passes a starting value and reacts to ValueChanged; how the
                // child displays or parses the duration is left to it.
                builder.OpenComponent<DurationInput>(18);
                builder.AddComponentParameter(19, "Id", "dev-scan");
                builder.AddComponentParameter(20, "AriaLabel", "Default scan rate");
                // The cast turns the int property into int? for the child; the value passed down
                // is never null, so the child always starts from a number.
                builder.AddComponentParameter(21, "Value", (int?)Device.DefaultScanRateMs);
                // A cleared duration arrives as null and is stored as 1000 instead, so
                // DefaultScanRateMs never becomes empty through this form. Example: the user
                // clears the field, v is null, and the property becomes 1000 ms.
                builder.AddComponentParameter(22, "ValueChanged", EventCallback.Factory.Create<int?>(this, v => { Device.DefaultScanRateMs = v ?? 1000; Changed(); }));
                builder.CloseComponent();
                builder.AddMarkupContent(23, "<div class=\"form-hint\">Tags without their own rate are read this often.</div>");
                builder.CloseElement();

                builder.CloseElement();

                // Description is opened after the row closes, so it sits on its own line below the
                // name and scan rate.
                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "form-group");
                builder.AddMarkupContent(26, "<label class=\"form-label\" for=\"dev-desc\">Description</label>");
                builder.OpenElement(27, "input");
                builder.AddAttribute(28, "id", "dev-desc");
                builder.AddAttribute(29, "class", "form-control");
                builder.AddAttribute(30, "maxlength", "500");
                builder.AddAttribute(31, "placeholder", "Location, purpose, asset number…");
                builder.AddAttribute(32, "value", BindConverter.FormatValue(Device.Description));
                builder.AddAttribute(33, "onchange", EventCallback.Factory.CreateBinder(this, value => { Device.Description = value; Changed(); }, Device.Description));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }

            // Matches on the runtime type of Device.Settings. Exactly one case body renders, and a
            // Settings value that matches none of the listed types, including null, renders no
            // protocol section. Each case variable (tcp, rtu, s7, eip, mqtt, ua) is the same
            // object that Device.Settings holds, so the lambdas that capture it write straight
            // into the DTO.
            switch (Device.Settings)
            {
                // Modbus TCP section: host, port and unit id in one row. The advanced Modbus block
                // after the switch adds the remaining fields when the settings type derives from
                // ModbusSettingsBase.
                case ModbusTcpSettings tcp:
                    builder.AddMarkupContent(40, "<h4 class=\"form-section-title\">Modbus TCP connection</h4>");
                    builder.OpenElement(41, "div");
                    builder.AddAttribute(42, "class", "form-row");

                    builder.OpenElement(43, "div");
                    builder.AddAttribute(44, "class", "form-group");
                    builder.AddMarkupContent(45, "<label class=\"form-label\" for=\"tcp-host\">IP address / host name</label>");
                    builder.OpenElement(46, "input");
                    builder.AddAttribute(47, "id", "tcp-host");
                    builder.AddAttribute(48, "class", "form-control font-mono");
                    builder.AddAttribute(49, "placeholder", "192.168.1.10");
                    builder.AddAttribute(50, "value", BindConverter.FormatValue(tcp.Host));
                    // The host is kept exactly as typed; no address parsing or trimming happens
                    // here.
                    builder.AddAttribute(51, "onchange", EventCallback.Factory.CreateBinder(this, value => { tcp.Host = value; Changed(); }, tcp.Host));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(52, "div");
                    builder.AddAttribute(53, "class", "form-group");
                    builder.AddMarkupContent(54, "<label class=\"form-label\" for=\"tcp-port\">Port</label>");
                    builder.OpenElement(55, "input");
                    builder.AddAttribute(56, "id", "tcp-port");
                    builder.AddAttribute(57, "type", "number");
                    builder.AddAttribute(58, "class", "form-control");
                    // min and max on a number input only drive the browser's spinner and validity
                    // state. This component does not clamp, so a typed port outside 1 to 65535
                    // still reaches the binder and is stored unless it cannot be converted at all.
                    builder.AddAttribute(59, "min", "1");
                    builder.AddAttribute(60, "max", "65535");
                    // Formatting and parsing both use the invariant culture, so the text in the
                    // number input round-trips to the same integer whatever culture the component
                    // runs under. Every numeric field in this method pairs the same culture on
                    // both calls.
                    builder.AddAttribute(61, "value", BindConverter.FormatValue(tcp.Port, CultureInfo.InvariantCulture));
                    builder.AddAttribute(62, "onchange", EventCallback.Factory.CreateBinder(this, value => { tcp.Port = value; Changed(); }, tcp.Port, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(63, "div");
                    builder.AddAttribute(64, "class", "form-group");
                    builder.AddMarkupContent(65, "<label class=\"form-label\" for=\"tcp-unit\">Unit id</label>");
                    builder.OpenElement(66, "input");
                    builder.AddAttribute(67, "id", "tcp-unit");
                    builder.AddAttribute(68, "type", "number");
                    builder.AddAttribute(69, "class", "form-control");
                    // Allows the full byte range 0 to 255, unlike the RTU slave id further down,
                    // which stops at 247; the hint below covers the 0 and 255 cases.
                    builder.AddAttribute(70, "min", "0");
                    builder.AddAttribute(71, "max", "255");
                    builder.AddAttribute(72, "value", BindConverter.FormatValue(tcp.UnitId, CultureInfo.InvariantCulture));
                    builder.AddAttribute(73, "onchange", EventCallback.Factory.CreateBinder(this, value => { tcp.UnitId = value; Changed(); }, tcp.UnitId, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.AddMarkupContent(74, "<div class=\"form-hint\">Usually 1; 0 or 255 for some PLCs; the slave id behind a gateway.</div>");
                    builder.CloseElement();

                    builder.CloseElement();
                    break;

                // The RTU section has three parts: a two-button link selector, one of two
                // transport blocks chosen by rtu.Link, and the slave id that both links share.
                case ModbusRtuSettings rtu:
                    builder.AddMarkupContent(80, "<h4 class=\"form-section-title\">Modbus RTU connection</h4>");
                    builder.OpenElement(81, "div");
                    builder.AddAttribute(82, "class", "segmented");
                    builder.AddAttribute(83, "role", "radiogroup");
                    builder.AddAttribute(84, "aria-label", "Physical link");

                    builder.OpenElement(85, "button");
                    // type="button" keeps a click on the selector from submitting any form that
                    // encloses this component.
                    builder.AddAttribute(86, "type", "button");
                    builder.AddAttribute(87, "role", "radio");
                    builder.AddAttribute(88, "aria-checked", rtu.Link == RtuLink.Serial);
                    // The active class and aria-checked are both computed from rtu.Link on every
                    // render, so a click only has to change Link and the next render moves the
                    // highlight to the other button.
                    builder.AddAttribute(89, "class", rtu.Link == RtuLink.Serial ? "active" : "");
                    // The lambda ignores the MouseEventArgs; the generic type only matches the
                    // onclick event. Switching Link changes which transport block renders below
                    // but clears nothing, so SerialPort, BaudRate, Host and Port all keep their
                    // values and return when the user switches back.
                    builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { rtu.Link = RtuLink.Serial; Changed(); }));
                    builder.AddContent(91, "Serial port (RS-485 / RS-232)");
                    builder.CloseElement();
                    // A whitespace text node between the two buttons, like the one Razor markup
                    // would keep; it affects only the spacing between the inline buttons.
                    builder.AddMarkupContent(92, "\r\n                ");
                    builder.OpenElement(93, "button");
                    builder.AddAttribute(94, "type", "button");
                    builder.AddAttribute(95, "role", "radio");
                    builder.AddAttribute(96, "aria-checked", rtu.Link == RtuLink.TcpGateway);
                    builder.AddAttribute(97, "class", rtu.Link == RtuLink.TcpGateway ? "active" : "");
                    builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { rtu.Link = RtuLink.TcpGateway; Changed(); }));
                    builder.AddContent(99, "Serial-to-Ethernet gateway");
                    builder.CloseElement();

                    builder.CloseElement();

                    // Any Link value other than Serial, not only TcpGateway, falls through to the
                    // gateway branch.
                    if (rtu.Link == RtuLink.Serial)
                    {
                        builder.OpenElement(100, "div");
                        builder.AddAttribute(101, "class", "form-row");

                        builder.OpenElement(102, "div");
                        builder.AddAttribute(103, "class", "form-group");
                        builder.AddMarkupContent(104, "<label class=\"form-label\" for=\"rtu-port\">Serial port</label>");
                        builder.OpenElement(105, "input");
                        builder.AddAttribute(106, "id", "rtu-port");
                        builder.AddAttribute(107, "class", "form-control font-mono");
                        // The list attribute ties this input to the datalist with id "rtu-ports"
                        // below. It remains a free-text field with suggestions, so a port name
                        // that is not in SerialPorts can still be typed and stored.
                        builder.AddAttribute(108, "list", "rtu-ports");
                        builder.AddAttribute(109, "placeholder", "COM3");
                        builder.AddAttribute(110, "value", BindConverter.FormatValue(rtu.SerialPort));
                        builder.AddAttribute(111, "onchange", EventCallback.Factory.CreateBinder(this, value => { rtu.SerialPort = value; Changed(); }, rtu.SerialPort));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();
                        builder.OpenElement(112, "datalist");
                        builder.AddAttribute(113, "id", "rtu-ports");
                        // A null SerialPorts is treated as an empty array, which yields an empty
                        // datalist rather than a null reference.
                        foreach (var port in SerialPorts ?? System.Array.Empty<string>())
                        {
                            // Sequence numbers 114 and 115 repeat on every iteration; the diff
                            // pairs these sibling options by position, which is fine for a list
                            // that only changes when the parameter changes.
                            builder.OpenElement(114, "option");
                            builder.AddAttribute(115, "value", port);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.OpenElement(116, "div");
                        builder.AddAttribute(117, "class", "form-hint");
                        // Any() behind the null-conditional yields null for a null list, and ==
                        // true turns both null and false into the no-ports message. Example: a
                        // list of "COM3" and "COM4" renders "Detected: COM3, COM4".
                        builder.AddContent(118, SerialPorts?.Any() == true
                            ? "Detected: " + string.Join(", ", SerialPorts)
                            : "No serial ports detected on the server.");
                        builder.CloseElement();
                        builder.CloseElement();

                        builder.OpenElement(119, "div");
                        builder.AddAttribute(120, "class", "form-group");
                        builder.AddMarkupContent(121, "<label class=\"form-label\" for=\"rtu-baud\">Baud rate</label>");
                        builder.OpenElement(122, "select");
                        builder.AddAttribute(123, "id", "rtu-baud");
                        builder.AddAttribute(124, "class", "form-control");
                        // The select's value is the current baud rate as text, and each option
                        // below uses the same number for value and label, so the binder converts
                        // the chosen text back into BaudRate's type. Only rates listed in
                        // DeviceRules.StandardBaudRates can be picked here.
                        builder.AddAttribute(125, "value", BindConverter.FormatValue(rtu.BaudRate));
                        builder.AddAttribute(126, "onchange", EventCallback.Factory.CreateBinder(this, value => { rtu.BaudRate = value; Changed(); }, rtu.BaudRate));
                        builder.SetUpdatesAttributeName("value");
                        // Options are generated in the order StandardBaudRates returns them;
                        // repeated sequence numbers 127 to 129 are paired by position on each
                        // render.
                        foreach (var baud in DeviceRules.StandardBaudRates)
                        {
                            builder.OpenElement(127, "option");
                            builder.AddAttribute(128, "value", baud);
                            builder.AddContent(129, baud);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.CloseElement();

                        builder.OpenElement(130, "div");
                        builder.AddAttribute(131, "class", "form-group");
                        builder.AddMarkupContent(132, "<label class=\"form-label\" for=\"rtu-parity\">Parity</label>");
                        builder.OpenElement(133, "select");
                        builder.AddAttribute(134, "id", "rtu-parity");
                        builder.AddAttribute(135, "class", "form-control");
                        builder.AddAttribute(136, "value", BindConverter.FormatValue(rtu.Parity));
                        // The explicit SerialParity type argument makes the binder parse the
                        // option text back into the enum. The option values below are enum
                        // members, which render as their member names, and FormatValue renders the
                        // current Parity the same way, so the current value and one option always
                        // agree.
                        builder.AddAttribute(137, "onchange", EventCallback.Factory.CreateBinder<SerialParity>(this, value => { rtu.Parity = value; Changed(); }, rtu.Parity));
                        builder.SetUpdatesAttributeName("value");
                        builder.OpenElement(138, "option");
                        builder.AddAttribute(139, "value", SerialParity.None);
                        builder.AddContent(140, "None");
                        builder.CloseElement();
                        builder.OpenElement(141, "option");
                        builder.AddAttribute(142, "value", SerialParity.Even);
                        builder.AddContent(143, "Even");
                        builder.CloseElement();
                        builder.OpenElement(144, "option");
                        builder.AddAttribute(145, "value", SerialParity.Odd);
                        builder.AddContent(146, "Odd");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();

                        builder.OpenElement(147, "div");
                        builder.AddAttribute(148, "class", "form-group");
                        builder.AddMarkupContent(149, "<label class=\"form-label\" for=\"rtu-stop\">Stop bits</label>");
                        builder.OpenElement(150, "select");
                        builder.AddAttribute(151, "id", "rtu-stop");
                        builder.AddAttribute(152, "class", "form-control");
                        builder.AddAttribute(153, "value", BindConverter.FormatValue(rtu.StopBits));
                        // Only 1 and 2 are offered. The option values are plain strings, and the
                        // binder converts the chosen one to whatever type StopBits has.
                        builder.AddAttribute(154, "onchange", EventCallback.Factory.CreateBinder(this, value => { rtu.StopBits = value; Changed(); }, rtu.StopBits));
                        builder.SetUpdatesAttributeName("value");
                        builder.OpenElement(155, "option");
                        builder.AddAttribute(156, "value", "1");
                        builder.AddContent(157, "1");
                        builder.CloseElement();
                        builder.OpenElement(158, "option");
                        builder.AddAttribute(159, "value", "2");
                        builder.AddContent(160, "2");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();

                        builder.CloseElement();

                        builder.OpenElement(161, "div");
                        builder.AddAttribute(162, "class", "form-hint");
                        // This hint sits outside the form-row that just closed, so it spans the
                        // full width under the serial fields.
                        builder.AddContent(163, "Line: ");
                        builder.OpenElement(164, "strong");
                        // LineDescription is read from the settings object and rendered as encoded
                        // text; this form never writes it.
                        builder.AddContent(165, rtu.LineDescription);
                        builder.CloseElement();
                        builder.AddContent(166, ". Every device on the same port must use the same line settings; they share the bus and take turns.");
                        builder.CloseElement();
                    }
                    else
                    {
                        // Gateway branch: host and port of the serial-to-Ethernet device. The
                        // serial fields are not rendered here but keep their stored values.
                        builder.OpenElement(167, "div");
                        builder.AddAttribute(168, "class", "form-row");

                        builder.OpenElement(169, "div");
                        builder.AddAttribute(170, "class", "form-group");
                        builder.AddMarkupContent(171, "<label class=\"form-label\" for=\"gw-host\">Gateway IP / host</label>");
                        builder.OpenElement(172, "input");
                        builder.AddAttribute(173, "id", "gw-host");
                        builder.AddAttribute(174, "class", "form-control font-mono");
                        // No placeholder here, unlike the TCP and S7 host fields; the input starts
                        // empty when Host is null.
                        builder.AddAttribute(175, "value", BindConverter.FormatValue(rtu.Host));
                        builder.AddAttribute(176, "onchange", EventCallback.Factory.CreateBinder(this, value => { rtu.Host = value; Changed(); }, rtu.Host));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();
                        builder.CloseElement();

                        builder.OpenElement(177, "div");
                        builder.AddAttribute(178, "class", "form-group");
                        builder.AddMarkupContent(179, "<label class=\"form-label\" for=\"gw-port\">Gateway port</label>");
                        builder.OpenElement(180, "input");
                        builder.AddAttribute(181, "id", "gw-port");
                        builder.AddAttribute(182, "type", "number");
                        builder.AddAttribute(183, "class", "form-control");
                        builder.AddAttribute(184, "min", "1");
                        builder.AddAttribute(185, "max", "65535");
                        // Same port range and invariant-culture round trip as the TCP port; the
                        // hint lists common values only as text.
                        builder.AddAttribute(186, "value", BindConverter.FormatValue(rtu.Port, CultureInfo.InvariantCulture));
                        builder.AddAttribute(187, "onchange", EventCallback.Factory.CreateBinder(this, value => { rtu.Port = value; Changed(); }, rtu.Port, CultureInfo.InvariantCulture));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();
                        builder.AddMarkupContent(188, "<div class=\"form-hint\">Raw RTU frames over TCP (often 4001 or 502).</div>");
                        builder.CloseElement();

                        builder.CloseElement();
                    }

                    // Rendered after the if/else, so the slave id is shown for both links and
                    // keeps its value when the link is switched.
                    builder.OpenElement(189, "div");
                    builder.AddAttribute(190, "class", "form-row");
                    builder.OpenElement(191, "div");
                    builder.AddAttribute(192, "class", "form-group");
                    builder.AddMarkupContent(193, "<label class=\"form-label\" for=\"rtu-unit\">Slave id</label>");
                    builder.OpenElement(194, "input");
                    builder.AddAttribute(195, "id", "rtu-unit");
                    builder.AddAttribute(196, "type", "number");
                    builder.AddAttribute(197, "class", "form-control");
                    // 1 to 247 is the accepted range for the browser spinner; as with the other
                    // number fields, a typed value outside it is not clamped here.
                    builder.AddAttribute(198, "min", "1");
                    builder.AddAttribute(199, "max", "247");
                    builder.AddAttribute(200, "value", BindConverter.FormatValue(rtu.UnitId, CultureInfo.InvariantCulture));
                    builder.AddAttribute(201, "onchange", EventCallback.Factory.CreateBinder(this, value => { rtu.UnitId = value; Changed(); }, rtu.UnitId, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    break;

                // S7 section: host, port and CPU family in one row, then rack, slot and timeout in
                // a second row, followed by a static setup note.
                case SiemensS7Settings s7:
                    builder.AddMarkupContent(210, "<h4 class=\"form-section-title\">Siemens S7 CPU</h4>");
                    builder.OpenElement(211, "div");
                    builder.AddAttribute(212, "class", "form-row");

                    builder.OpenElement(213, "div");
                    builder.AddAttribute(214, "class", "form-group");
                    builder.AddMarkupContent(215, "<label class=\"form-label\" for=\"s7-host\">IP address / host name</label>");
                    builder.OpenElement(216, "input");
                    builder.AddAttribute(217, "id", "s7-host");
                    builder.AddAttribute(218, "class", "form-control font-mono");
                    builder.AddAttribute(219, "placeholder", "192.168.0.1");
                    builder.AddAttribute(220, "value", BindConverter.FormatValue(s7.Host));
                    builder.AddAttribute(221, "onchange", EventCallback.Factory.CreateBinder(this, value => { s7.Host = value; Changed(); }, s7.Host));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(222, "div");
                    builder.AddAttribute(223, "class", "form-group");
                    builder.AddMarkupContent(224, "<label class=\"form-label\" for=\"s7-port\">Port</label>");
                    builder.OpenElement(225, "input");
                    builder.AddAttribute(226, "id", "s7-port");
                    builder.AddAttribute(227, "type", "number");
                    builder.AddAttribute(228, "class", "form-control");
                    builder.AddAttribute(229, "min", "1");
                    builder.AddAttribute(230, "max", "65535");
                    builder.AddAttribute(231, "value", BindConverter.FormatValue(s7.Port, CultureInfo.InvariantCulture));
                    builder.AddAttribute(232, "onchange", EventCallback.Factory.CreateBinder(this, value => { s7.Port = value; Changed(); }, s7.Port, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(233, "div");
                    builder.AddAttribute(234, "class", "form-group");
                    builder.AddMarkupContent(235, "<label class=\"form-label\" for=\"s7-cpu\">CPU family</label>");
                    builder.OpenElement(236, "select");
                    builder.AddAttribute(237, "id", "s7-cpu");
                    builder.AddAttribute(238, "class", "form-control");
                    // The option values below are fixed strings such as "S71200", separate from
                    // their display labels. The binder converts the chosen string to CpuType's
                    // type, so these values must stay in the form that type accepts, and renaming
                    // one would break selection of that CPU.
                    builder.AddAttribute(239, "value", BindConverter.FormatValue(s7.CpuType));
                    builder.AddAttribute(240, "onchange", EventCallback.Factory.CreateBinder(this, value => { s7.CpuType = value; Changed(); }, s7.CpuType));
                    builder.SetUpdatesAttributeName("value");
                    builder.OpenElement(241, "option");
                    builder.AddAttribute(242, "value", "S71200");
                    builder.AddContent(243, "S7-1200");
                    builder.CloseElement();
                    builder.OpenElement(244, "option");
                    builder.AddAttribute(245, "value", "S71500");
                    builder.AddContent(246, "S7-1500");
                    builder.CloseElement();
                    builder.OpenElement(247, "option");
                    builder.AddAttribute(248, "value", "S7300");
                    builder.AddContent(249, "S7-300");
                    builder.CloseElement();
                    builder.OpenElement(250, "option");
                    builder.AddAttribute(251, "value", "S7400");
                    builder.AddContent(252, "S7-400");
                    builder.CloseElement();
                    builder.OpenElement(253, "option");
                    builder.AddAttribute(254, "value", "S7200");
                    builder.AddContent(255, "S7-200 (CP 243)");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();

                    builder.OpenElement(256, "div");
                    builder.AddAttribute(257, "class", "form-row");

                    builder.OpenElement(258, "div");
                    builder.AddAttribute(259, "class", "form-group");
                    builder.AddMarkupContent(260, "<label class=\"form-label\" for=\"s7-rack\">Rack</label>");
                    builder.OpenElement(261, "input");
                    builder.AddAttribute(262, "id", "s7-rack");
                    builder.AddAttribute(263, "type", "number");
                    builder.AddAttribute(264, "class", "form-control");
                    // Rack 0 to 7 and slot 0 to 31 are browser hints only; the hint text under
                    // Slot gives the usual pairs, rack 0 slot 2 and rack 0 slot 1.
                    builder.AddAttribute(265, "min", "0");
                    builder.AddAttribute(266, "max", "7");
                    builder.AddAttribute(267, "value", BindConverter.FormatValue(s7.Rack, CultureInfo.InvariantCulture));
                    builder.AddAttribute(268, "onchange", EventCallback.Factory.CreateBinder(this, value => { s7.Rack = value; Changed(); }, s7.Rack, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(269, "div");
                    builder.AddAttribute(270, "class", "form-group");
                    builder.AddMarkupContent(271, "<label class=\"form-label\" for=\"s7-slot\">Slot</label>");
                    builder.OpenElement(272, "input");
                    builder.AddAttribute(273, "id", "s7-slot");
                    builder.AddAttribute(274, "type", "number");
                    builder.AddAttribute(275, "class", "form-control");
                    builder.AddAttribute(276, "min", "0");
                    builder.AddAttribute(277, "max", "31");
                    builder.AddAttribute(278, "value", BindConverter.FormatValue(s7.Slot, CultureInfo.InvariantCulture));
                    builder.AddAttribute(279, "onchange", EventCallback.Factory.CreateBinder(this, value => { s7.Slot = value; Changed(); }, s7.Slot, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.AddMarkupContent(280, "<div class=\"form-hint\">S7-300: rack 0 slot 2 · S7-1200/1500: rack 0 slot 1</div>");
                    builder.CloseElement();

                    builder.OpenElement(281, "div");
                    builder.AddAttribute(282, "class", "form-group");
                    builder.AddMarkupContent(283, "<label class=\"form-label\" for=\"s7-timeout\">Timeout</label>");
                    builder.OpenComponent<DurationInput>(284);
                    builder.AddComponentParameter(285, "Id", "s7-timeout");
                    builder.AddComponentParameter(286, "AriaLabel", "Timeout");
                    builder.AddComponentParameter(287, "Value", (int?)s7.TimeoutMs);
                    // A cleared timeout is stored as 3000 ms rather than null, matching the
                    // fallback used for the Modbus response timeout.
                    builder.AddComponentParameter(288, "ValueChanged", EventCallback.Factory.Create<int?>(this, v => { s7.TimeoutMs = v ?? 3000; Changed(); }));
                    builder.CloseComponent();
                    builder.CloseElement();

                    builder.CloseElement();

                    // Static guidance shown for every S7 device regardless of the CPU family
                    // selected; it does not change with CpuType.
                    builder.AddMarkupContent(289, "<div class=\"alert alert-info\" style=\"font-size:0.85rem;\">S7-1200 / S7-1500: in TIA Portal enable <strong>Permit access with PUT/GET</strong> on the CPU and switch <strong>Optimized block access</strong> off on the data blocks you read.</div>");
                    break;

                // EtherNet/IP section: host and controller type, then route path and timeout.
                case EtherNetIpSettings eip:
                    builder.AddMarkupContent(300, "<h4 class=\"form-section-title\">Allen-Bradley controller (EtherNet/IP)</h4>");
                    builder.OpenElement(301, "div");
                    builder.AddAttribute(302, "class", "form-row");

                    builder.OpenElement(303, "div");
                    builder.AddAttribute(304, "class", "form-group");
                    builder.AddMarkupContent(305, "<label class=\"form-label\" for=\"eip-host\">IP address / host name</label>");
                    builder.OpenElement(306, "input");
                    builder.AddAttribute(307, "id", "eip-host");
                    builder.AddAttribute(308, "class", "form-control font-mono");
                    builder.AddAttribute(309, "placeholder", "192.168.1.10");
                    builder.AddAttribute(310, "value", BindConverter.FormatValue(eip.Host));
                    builder.AddAttribute(311, "onchange", EventCallback.Factory.CreateBinder(this, value => { eip.Host = value; Changed(); }, eip.Host));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(312, "div");
                    builder.AddAttribute(313, "class", "form-group");
                    builder.AddMarkupContent(314, "<label class=\"form-label\" for=\"eip-type\">Controller</label>");
                    builder.OpenElement(315, "select");
                    builder.AddAttribute(316, "id", "eip-type");
                    builder.AddAttribute(317, "class", "form-control");
                    // As with the S7 CPU list, the option values ("ControlLogix", "Micro800" and
                    // so on) are strings converted to PlcType's type, and each differs from its
                    // display label.
                    builder.AddAttribute(318, "value", BindConverter.FormatValue(eip.PlcType));
                    builder.AddAttribute(319, "onchange", EventCallback.Factory.CreateBinder(this, value => { eip.PlcType = value; Changed(); }, eip.PlcType));
                    builder.SetUpdatesAttributeName("value");
                    builder.OpenElement(320, "option");
                    builder.AddAttribute(321, "value", "ControlLogix");
                    builder.AddContent(322, "ControlLogix / CompactLogix");
                    builder.CloseElement();
                    builder.OpenElement(323, "option");
                    builder.AddAttribute(324, "value", "Micro800");
                    builder.AddContent(325, "Micro800");
                    builder.CloseElement();
                    builder.OpenElement(326, "option");
                    builder.AddAttribute(327, "value", "MicroLogix");
                    builder.AddContent(328, "MicroLogix (PCCC)");
                    builder.CloseElement();
                    builder.OpenElement(329, "option");
                    builder.AddAttribute(330, "value", "Slc500");
                    builder.AddContent(331, "SLC 500 (PCCC)");
                    builder.CloseElement();
                    builder.OpenElement(332, "option");
                    builder.AddAttribute(333, "value", "Plc5");
                    builder.AddContent(334, "PLC-5 (PCCC)");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();

                    builder.OpenElement(335, "div");
                    builder.AddAttribute(336, "class", "form-row");

                    builder.OpenElement(337, "div");
                    builder.AddAttribute(338, "class", "form-group");
                    builder.AddMarkupContent(339, "<label class=\"form-label\" for=\"eip-path\">Route (backplane, slot)</label>");
                    builder.OpenElement(340, "input");
                    builder.AddAttribute(341, "id", "eip-path");
                    builder.AddAttribute(342, "class", "form-control font-mono");
                    builder.AddAttribute(343, "placeholder", "1,0");
                    // The route is stored as typed, for example "1,0"; nothing here splits or
                    // checks it, and an empty value is accepted, which is what the hint suggests
                    // for Micro800.
                    builder.AddAttribute(344, "value", BindConverter.FormatValue(eip.Path));
                    builder.AddAttribute(345, "onchange", EventCallback.Factory.CreateBinder(this, value => { eip.Path = value; Changed(); }, eip.Path));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.AddMarkupContent(346, "<div class=\"form-hint\">ControlLogix CPU in slot 0: 1,0 · CompactLogix: 1,0 · Micro800: leave empty</div>");
                    builder.CloseElement();

                    builder.OpenElement(347, "div");
                    builder.AddAttribute(348, "class", "form-group");
                    builder.AddMarkupContent(349, "<label class=\"form-label\" for=\"eip-timeout\">Timeout</label>");
                    builder.OpenComponent<DurationInput>(350);
                    builder.AddComponentParameter(351, "Id", "eip-timeout");
                    builder.AddComponentParameter(352, "AriaLabel", "Timeout");
                    builder.AddComponentParameter(353, "Value", (int?)eip.TimeoutMs);
                    // A cleared timeout falls back to 5000 ms here, a different default from the
                    // S7 (3000) and OPC UA (10000) timeouts.
                    builder.AddComponentParameter(354, "ValueChanged", EventCallback.Factory.Create<int?>(this, v => { eip.TimeoutMs = v ?? 5000; Changed(); }));
                    builder.CloseComponent();
                    builder.CloseElement();

                    builder.CloseElement();
                    break;

                // MQTT section: broker host, port and TLS flag; then credentials; then client id
                // and the staleness window; then static help on how tags name topics.
                case MqttSubscribeSettings mqtt:
                    builder.AddMarkupContent(360, "<h4 class=\"form-section-title\">MQTT broker</h4>");
                    builder.OpenElement(361, "div");
                    builder.AddAttribute(362, "class", "form-row");

                    builder.OpenElement(363, "div");
                    builder.AddAttribute(364, "class", "form-group");
                    builder.AddMarkupContent(365, "<label class=\"form-label\" for=\"mq-host\">Broker host</label>");
                    builder.OpenElement(366, "input");
                    builder.AddAttribute(367, "id", "mq-host");
                    builder.AddAttribute(368, "class", "form-control font-mono");
                    builder.AddAttribute(369, "placeholder", "broker.local");
                    builder.AddAttribute(370, "value", BindConverter.FormatValue(mqtt.BrokerHost));
                    builder.AddAttribute(371, "onchange", EventCallback.Factory.CreateBinder(this, value => { mqtt.BrokerHost = value; Changed(); }, mqtt.BrokerHost));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(372, "div");
                    builder.AddAttribute(373, "class", "form-group");
                    builder.AddMarkupContent(374, "<label class=\"form-label\" for=\"mq-port\">Port</label>");
                    builder.OpenElement(375, "input");
                    builder.AddAttribute(376, "id", "mq-port");
                    builder.AddAttribute(377, "type", "number");
                    builder.AddAttribute(378, "class", "form-control");
                    builder.AddAttribute(379, "min", "1");
                    builder.AddAttribute(380, "max", "65535");
                    // Port and TLS are stored independently; choosing TLS does not change the
                    // port, and the hint only lists 1883 and 8883 as typical values.
                    builder.AddAttribute(381, "value", BindConverter.FormatValue(mqtt.BrokerPort, CultureInfo.InvariantCulture));
                    builder.AddAttribute(382, "onchange", EventCallback.Factory.CreateBinder(this, value => { mqtt.BrokerPort = value; Changed(); }, mqtt.BrokerPort, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.AddMarkupContent(383, "<div class=\"form-hint\">1883 plain · 8883 TLS</div>");
                    builder.CloseElement();

                    builder.OpenElement(384, "div");
                    builder.AddAttribute(385, "class", "form-group");
                    // Inline flex with align-items:end pushes the checkbox down to the bottom of
                    // its cell so it lines up with the inputs beside it.
                    builder.AddAttribute(386, "style", "display:flex;align-items:end;");
                    builder.OpenElement(387, "label");
                    builder.AddAttribute(388, "class", "form-check");
                    builder.AddAttribute(389, "style", "margin:0;");
                    builder.OpenElement(390, "input");
                    builder.AddAttribute(391, "type", "checkbox");
                    // For a bool, FormatValue passes the bool through, so Blazor adds the checked
                    // attribute when UseTls is true and omits it when false.
                    builder.AddAttribute(392, "checked", BindConverter.FormatValue(mqtt.UseTls));
                    // The binder converts the checkbox's reported state to bool; checked maps to
                    // true, unchecked to false.
                    builder.AddAttribute(393, "onchange", EventCallback.Factory.CreateBinder(this, value => { mqtt.UseTls = value; Changed(); }, mqtt.UseTls));
                    // checked, not value, is the property this event updates for a checkbox, so
                    // that is the attribute flagged for the renderer.
                    builder.SetUpdatesAttributeName("checked");
                    builder.CloseElement();
                    builder.AddContent(394, " ");
                    builder.AddMarkupContent(395, "<span>TLS</span>");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();

                    builder.OpenElement(396, "div");
                    builder.AddAttribute(397, "class", "form-row");

                    builder.OpenElement(398, "div");
                    builder.AddAttribute(399, "class", "form-group");
                    builder.AddMarkupContent(400, "<label class=\"form-label\" for=\"mq-user\">User name</label>");
                    builder.OpenElement(401, "input");
                    builder.AddAttribute(402, "id", "mq-user");
                    builder.AddAttribute(403, "class", "form-control");
                    // autocomplete="off" asks the browser not to offer saved entries for the user
                    // name.
                    builder.AddAttribute(404, "autocomplete", "off");
                    builder.AddAttribute(405, "placeholder", "(none)");
                    builder.AddAttribute(406, "value", BindConverter.FormatValue(mqtt.Username));
                    builder.AddAttribute(407, "onchange", EventCallback.Factory.CreateBinder(this, value => { mqtt.Username = value; Changed(); }, mqtt.Username));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(408, "div");
                    builder.AddAttribute(409, "class", "form-group");
                    builder.AddMarkupContent(410, "<label class=\"form-label\" for=\"mq-pw\">Password</label>");
                    builder.OpenElement(411, "input");
                    builder.AddAttribute(412, "id", "mq-pw");
                    // The password field is not bound through CreateBinder; it uses its own value
                    // and onchange handlers so the stored secret can be handled as raw text.
                    builder.AddAttribute(413, "type", "password");
                    builder.AddAttribute(414, "class", "form-control");
                    // autocomplete="new-password" tells the browser this is a new secret, so it
                    // should not autofill a saved password into the field.
                    builder.AddAttribute(415, "autocomplete", "new-password");
                    // Password lives on Device, not on the settings object, so the MQTT and OPC UA
                    // sections edit the same property. Its value is written directly, without
                    // FormatValue, and no SetUpdatesAttributeName call follows, unlike the bound
                    // fields.
                    builder.AddAttribute(416, "value", Device.Password);
                    // A plain ChangeEventArgs handler: whatever text the browser reports is stored
                    // as is, an empty string included, and a null event value stores null.
                    builder.AddAttribute(417, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Device.Password = e.Value?.ToString(); Changed(); }));
                    // When Password equals the eight-bullet mask string, the placeholder says a
                    // password is stored; any other value, including null or newly typed text,
                    // gives an empty placeholder.
                    builder.AddAttribute(418, "placeholder", Device.Password == "••••••••" ? "Stored. Type to replace." : string.Empty);
                    builder.CloseElement();
                    builder.AddMarkupContent(419, "<div class=\"form-hint\">Write-only: stored encrypted, never shown again.</div>");
                    builder.CloseElement();

                    builder.CloseElement();

                    builder.OpenElement(420, "div");
                    builder.AddAttribute(421, "class", "form-row");

                    builder.OpenElement(422, "div");
                    builder.AddAttribute(423, "class", "form-group");
                    builder.AddMarkupContent(424, "<label class=\"form-label\" for=\"mq-client\">Client id</label>");
                    builder.OpenElement(425, "input");
                    builder.AddAttribute(426, "id", "mq-client");
                    builder.AddAttribute(427, "class", "form-control font-mono");
                    builder.AddAttribute(428, "placeholder", "(automatic)");
                    builder.AddAttribute(429, "value", BindConverter.FormatValue(mqtt.ClientId));
                    // An empty client id is stored as entered; the "(automatic)" placeholder is
                    // display text only and is never written to ClientId.
                    builder.AddAttribute(430, "onchange", EventCallback.Factory.CreateBinder(this, value => { mqtt.ClientId = value; Changed(); }, mqtt.ClientId));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(431, "div");
                    builder.AddAttribute(432, "class", "form-group");
                    builder.AddMarkupContent(433, "<label class=\"form-label\" for=\"mq-stale\">Mark Bad when silent for</label>");
                    builder.OpenComponent<DurationInput>(434);
                    builder.AddComponentParameter(435, "Id", "mq-stale");
                    builder.AddComponentParameter(436, "AriaLabel", "Stale after");
                    // The staleness window is stored in whole seconds but DurationInput works in
                    // milliseconds, so the value is multiplied by 1000 on the way down. Example:
                    // StaleAfterSec 30 is passed as 30000.
                    builder.AddComponentParameter(437, "Value", (int?)(mqtt.StaleAfterSec * 1000));
                    // The way back uses integer division, so the sub-second part of an entered
                    // duration is dropped: 2500 ms stores 2, which returns to the child as 2000 ms
                    // on the next render. A cleared field (null) stores 0, which the hint below
                    // describes as keeping the last value forever.
                    builder.AddComponentParameter(438, "ValueChanged", EventCallback.Factory.Create<int?>(this, v => { mqtt.StaleAfterSec = (v ?? 0) / 1000; Changed(); }));
                    builder.CloseComponent();
                    builder.AddMarkupContent(439, "<div class=\"form-hint\">0 = keep the last value forever</div>");
                    builder.CloseElement();

                    builder.CloseElement();

                    // Static help text; the two code samples show topic-plus-selector strings that
                    // a tag can carry, and this form neither builds nor checks them.
                    builder.AddMarkupContent(440, "<p class=\"text-muted\" style=\"font-size:0.85rem;\">Each tag subscribes to one topic: the payload itself, a JSON field\r\n               (<code>plant/line1/state | $.temperature</code>) or a Sparkplug B metric (<code>spBv1.0/Plant/DDATA/edge1/pump1 | metric:Speed</code>).</p>");
                    break;

                // Matched by type only, with no variable, because this settings type has nothing
                // to edit; the section is pure text and no handler is attached.
                case InternalSettings:
                    builder.AddMarkupContent(450, "<h4 class=\"form-section-title\">Calculated &amp; memory tags</h4>");
                    builder.AddMarkupContent(451, "<p class=\"text-muted\">Nothing to connect to. Add tags with a definition such as <code>= {P1_KW} + {P2_KW}</code>,\r\n               <code>total({FT101}, h)</code>, <code>runhours({P101_RUN})</code> or <code>memory(0)</code>. They are logged, trended,\r\n               alarmed and reported like any other tag.</p>");
                    break;

                // OPC UA section: endpoint URL on its own line, then user name, password and
                // request timeout in one row.
                case OpcUaSettings ua:
                    builder.AddMarkupContent(460, "<h4 class=\"form-section-title\">OPC UA server</h4>");
                    builder.OpenElement(461, "div");
                    builder.AddAttribute(462, "class", "form-group");
                    builder.AddMarkupContent(463, "<label class=\"form-label\" for=\"ua-url\">Endpoint URL</label>");
                    builder.OpenElement(464, "input");
                    builder.AddAttribute(465, "id", "ua-url");
                    builder.AddAttribute(466, "class", "form-control font-mono");
                    builder.AddAttribute(467, "placeholder", "opc.tcp://192.168.1.50:4840");
                    builder.AddAttribute(468, "value", BindConverter.FormatValue(ua.EndpointUrl));
                    // The endpoint URL is stored as typed; no scheme or format check happens here,
                    // and the placeholder is only an example.
                    builder.AddAttribute(469, "onchange", EventCallback.Factory.CreateBinder(this, value => { ua.EndpointUrl = value; Changed(); }, ua.EndpointUrl));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.AddMarkupContent(470, "<div class=\"form-hint\">Security policy None; the server certificate is accepted automatically.</div>");
                    builder.CloseElement();

                    builder.OpenElement(471, "div");
                    builder.AddAttribute(472, "class", "form-row");

                    builder.OpenElement(473, "div");
                    builder.AddAttribute(474, "class", "form-group");
                    builder.AddMarkupContent(475, "<label class=\"form-label\" for=\"ua-user\">User name</label>");
                    builder.OpenElement(476, "input");
                    builder.AddAttribute(477, "id", "ua-user");
                    builder.AddAttribute(478, "class", "form-control");
                    builder.AddAttribute(479, "autocomplete", "off");
                    builder.AddAttribute(480, "placeholder", "(anonymous)");
                    builder.AddAttribute(481, "value", BindConverter.FormatValue(ua.Username));
                    builder.AddAttribute(482, "onchange", EventCallback.Factory.CreateBinder(this, value => { ua.Username = value; Changed(); }, ua.Username));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(483, "div");
                    builder.AddAttribute(484, "class", "form-group");
                    builder.AddMarkupContent(485, "<label class=\"form-label\" for=\"ua-pw\">Password</label>");
                    builder.OpenElement(486, "input");
                    builder.AddAttribute(487, "id", "ua-pw");
                    builder.AddAttribute(488, "type", "password");
                    builder.AddAttribute(489, "class", "form-control");
                    builder.AddAttribute(490, "autocomplete", "new-password");
                    // Same Device.Password property as the MQTT field, with the same write-only
                    // handling and mask placeholder.
                    builder.AddAttribute(491, "value", Device.Password);
                    builder.AddAttribute(492, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Device.Password = e.Value?.ToString(); Changed(); }));
                    builder.AddAttribute(493, "placeholder", Device.Password == "••••••••" ? "Stored. Type to replace." : "");
                    builder.CloseElement();
                    builder.AddMarkupContent(494, "<div class=\"form-hint\">Write-only: stored encrypted, never shown again.</div>");
                    builder.CloseElement();

                    builder.OpenElement(495, "div");
                    builder.AddAttribute(496, "class", "form-group");
                    builder.AddMarkupContent(497, "<label class=\"form-label\" for=\"ua-timeout\">Request timeout</label>");
                    builder.OpenComponent<DurationInput>(498);
                    builder.AddComponentParameter(499, "Id", "ua-timeout");
                    builder.AddComponentParameter(500, "AriaLabel", "Request timeout");
                    builder.AddComponentParameter(501, "Value", (int?)ua.TimeoutMs);
                    // A cleared request timeout falls back to 10000 ms, the longest default among
                    // the duration fields in this form.
                    builder.AddComponentParameter(502, "ValueChanged", EventCallback.Factory.Create<int?>(this, v => { ua.TimeoutMs = v ?? 10000; Changed(); }));
                    builder.CloseComponent();
                    builder.CloseElement();

                    builder.CloseElement();
                    break;
            }

            // Runs after the switch, so the block is appended below whichever protocol section
            // matched, for any settings type deriving from ModbusSettingsBase. A details element
            // starts collapsed, so these fields stay hidden until the summary is clicked, and
            // their values are kept whether the block is open or closed.
            if (Device.Settings is ModbusSettingsBase modbus)
            {
                builder.OpenElement(510, "details");
                builder.AddAttribute(511, "class", "advanced");
                builder.AddMarkupContent(512, "<summary>Advanced Modbus settings</summary>");

                builder.OpenElement(513, "div");
                builder.AddAttribute(514, "class", "form-row");

                builder.OpenElement(515, "div");
                builder.AddAttribute(516, "class", "form-group");
                builder.AddMarkupContent(517, "<label class=\"form-label\" for=\"mb-timeout\">Response timeout</label>");
                builder.OpenComponent<DurationInput>(518);
                builder.AddComponentParameter(519, "Id", "mb-timeout");
                builder.AddComponentParameter(520, "AriaLabel", "Response timeout");
                builder.AddComponentParameter(521, "Value", (int?)modbus.TimeoutMs);
                // Null falls back to 3000 ms, so the response timeout never becomes empty through
                // this field.
                builder.AddComponentParameter(522, "ValueChanged", EventCallback.Factory.Create<int?>(this, v => { modbus.TimeoutMs = v ?? 3000; Changed(); }));
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(523, "div");
                builder.AddAttribute(524, "class", "form-group");
                builder.AddMarkupContent(525, "<label class=\"form-label\" for=\"mb-delay\">Inter-request delay (ms)</label>");
                builder.OpenElement(526, "input");
                builder.AddAttribute(527, "id", "mb-delay");
                builder.AddAttribute(528, "type", "number");
                builder.AddAttribute(529, "class", "form-control");
                // Delay between requests in whole milliseconds, 0 to 5000 on the spinner; 0 means
                // no added wait between requests.
                builder.AddAttribute(530, "min", "0");
                builder.AddAttribute(531, "max", "5000");
                builder.AddAttribute(532, "value", BindConverter.FormatValue(modbus.InterRequestDelayMs, CultureInfo.InvariantCulture));
                builder.AddAttribute(533, "onchange", EventCallback.Factory.CreateBinder(this, value => { modbus.InterRequestDelayMs = value; Changed(); }, modbus.InterRequestDelayMs, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(534, "div");
                builder.AddAttribute(535, "class", "form-group");
                builder.AddMarkupContent(536, "<label class=\"form-label\" for=\"mb-style\">Address notation</label>");
                builder.OpenElement(537, "select");
                builder.AddAttribute(538, "id", "mb-style");
                builder.AddAttribute(539, "class", "form-control");
                builder.AddAttribute(540, "value", BindConverter.FormatValue(modbus.AddressStyle));
                // Explicit AddressStyle type argument, like the parity select: the options are
                // enum members that render as member names, and the binder parses the chosen name
                // back into the enum.
                builder.AddAttribute(541, "onchange", EventCallback.Factory.CreateBinder<AddressStyle>(this, value => { modbus.AddressStyle = value; Changed(); }, modbus.AddressStyle));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(542, "option");
                builder.AddAttribute(543, "value", AddressStyle.Modicon);
                builder.AddContent(544, "Modicon (40001 = HR 0)");
                builder.CloseElement();
                builder.OpenElement(545, "option");
                builder.AddAttribute(546, "value", AddressStyle.ZeroBased);
                builder.AddContent(547, "0-based (HR 0)");
                builder.CloseElement();
                builder.OpenElement(548, "option");
                builder.AddAttribute(549, "value", AddressStyle.OneBased);
                builder.AddContent(550, "1-based (HR 1)");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();

                builder.OpenElement(551, "div");
                builder.AddAttribute(552, "class", "form-row");

                builder.OpenElement(553, "div");
                builder.AddAttribute(554, "class", "form-group");
                builder.AddMarkupContent(555, "<label class=\"form-label\" for=\"mb-block\">Max registers per read</label>");
                builder.OpenElement(556, "input");
                builder.AddAttribute(557, "id", "mb-block");
                builder.AddAttribute(558, "type", "number");
                builder.AddAttribute(559, "class", "form-control");
                builder.AddAttribute(560, "min", "1");
                // Upper spinner bound of 125 registers per read; as elsewhere, the bound is not
                // enforced in code here.
                builder.AddAttribute(561, "max", "125");
                builder.AddAttribute(562, "value", BindConverter.FormatValue(modbus.MaxBlockRegisters, CultureInfo.InvariantCulture));
                builder.AddAttribute(563, "onchange", EventCallback.Factory.CreateBinder(this, value => { modbus.MaxBlockRegisters = value; Changed(); }, modbus.MaxBlockRegisters, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(564, "div");
                builder.AddAttribute(565, "class", "form-group");
                builder.AddMarkupContent(566, "<label class=\"form-label\" for=\"mb-gap\">Bridge gaps up to (registers)</label>");
                builder.OpenElement(567, "input");
                builder.AddAttribute(568, "id", "mb-gap");
                builder.AddAttribute(569, "type", "number");
                builder.AddAttribute(570, "class", "form-control");
                builder.AddAttribute(571, "min", "0");
                // Gap bridging from 0 to 100 registers on the spinner; 0 is an allowed value.
                builder.AddAttribute(572, "max", "100");
                builder.AddAttribute(573, "value", BindConverter.FormatValue(modbus.MaxBlockGap, CultureInfo.InvariantCulture));
                builder.AddAttribute(574, "onchange", EventCallback.Factory.CreateBinder(this, value => { modbus.MaxBlockGap = value; Changed(); }, modbus.MaxBlockGap, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(575, "div");
                builder.AddAttribute(576, "class", "form-group");
                builder.AddMarkupContent(577, "<label class=\"form-label\" for=\"mb-bits\">Max bits per read</label>");
                builder.OpenElement(578, "input");
                builder.AddAttribute(579, "id", "mb-bits");
                builder.AddAttribute(580, "type", "number");
                builder.AddAttribute(581, "class", "form-control");
                builder.AddAttribute(582, "min", "1");
                // Bit-read blocks go up to 2000 on the spinner, a separate limit from the register
                // count above.
                builder.AddAttribute(583, "max", "2000");
                builder.AddAttribute(584, "value", BindConverter.FormatValue(modbus.MaxBlockBits, CultureInfo.InvariantCulture));
                builder.AddAttribute(585, "onchange", EventCallback.Factory.CreateBinder(this, value => { modbus.MaxBlockBits = value; Changed(); }, modbus.MaxBlockBits, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();

                builder.OpenElement(586, "div");
                builder.AddAttribute(587, "class", "form-row");

                builder.OpenElement(588, "div");
                builder.AddAttribute(589, "class", "form-group");
                builder.AddMarkupContent(590, "<label class=\"form-label\" for=\"mb-demote\">Demote after failed polls</label>");
                builder.OpenElement(591, "input");
                builder.AddAttribute(592, "id", "mb-demote");
                builder.AddAttribute(593, "type", "number");
                builder.AddAttribute(594, "class", "form-control");
                // 0 to 100 failed polls on the spinner; the hint marks 0 as never demoting.
                builder.AddAttribute(595, "min", "0");
                builder.AddAttribute(596, "max", "100");
                builder.AddAttribute(597, "value", BindConverter.FormatValue(modbus.DemoteAfterFailures, CultureInfo.InvariantCulture));
                builder.AddAttribute(598, "onchange", EventCallback.Factory.CreateBinder(this, value => { modbus.DemoteAfterFailures = value; Changed(); }, modbus.DemoteAfterFailures, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(599, "<div class=\"form-hint\">0 = never. A demoted device is skipped so it cannot starve others on a shared bus.</div>");
                builder.CloseElement();

                builder.OpenElement(600, "div");
                builder.AddAttribute(601, "class", "form-group");
                builder.AddMarkupContent(602, "<label class=\"form-label\" for=\"mb-demote-for\">Demote for (s)</label>");
                builder.OpenElement(603, "input");
                builder.AddAttribute(604, "id", "mb-demote-for");
                builder.AddAttribute(605, "type", "number");
                builder.AddAttribute(606, "class", "form-control");
                // Demotion length in whole seconds, 1 to 3600 on the spinner, stored without any
                // conversion to milliseconds.
                builder.AddAttribute(607, "min", "1");
                builder.AddAttribute(608, "max", "3600");
                builder.AddAttribute(609, "value", BindConverter.FormatValue(modbus.DemoteForSec, CultureInfo.InvariantCulture));
                builder.AddAttribute(610, "onchange", EventCallback.Factory.CreateBinder(this, value => { modbus.DemoteForSec = value; Changed(); }, modbus.DemoteForSec, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(611, "div");
                builder.AddAttribute(612, "class", "form-group form-check-group");
                builder.OpenElement(613, "label");
                builder.AddAttribute(614, "class", "form-check");
                builder.OpenElement(615, "input");
                builder.AddAttribute(616, "type", "checkbox");
                // Same bool checkbox pattern as the TLS flag: checked is rendered from
                // UseSingleRegisterWrite and written back through the bool binder.
                builder.AddAttribute(617, "checked", BindConverter.FormatValue(modbus.UseSingleRegisterWrite));
                builder.AddAttribute(618, "onchange", EventCallback.Factory.CreateBinder(this, value => { modbus.UseSingleRegisterWrite = value; Changed(); }, modbus.UseSingleRegisterWrite));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddMarkupContent(619, "<span>Write single registers with FC06 (else FC16)</span>");
                builder.CloseElement();
                builder.CloseElement();

                // Closes the last form-row; the details element closes on the next call.
                builder.CloseElement();

                builder.CloseElement();
            }

            // Closes the fieldset opened at the top; everything rendered after this point is
            // unaffected by ReadOnly.
            builder.CloseElement();

            // Errors is a computed property, so this condition and the loop below each call
            // DeviceRules.Validate once; nothing changes Device in between, so both see the same
            // messages. No alert element is rendered when the list is empty or ShowValidation is
            // false.
            if (ShowValidation && Errors.Count > 0)
            {
                builder.OpenElement(620, "div");
                builder.AddAttribute(621, "class", "alert alert-error");
                builder.AddAttribute(622, "role", "alert");
                builder.AddAttribute(623, "style", "margin-top:0.75rem;");
                builder.OpenElement(624, "ul");
                builder.AddAttribute(625, "class", "plain-list");
                // One list item per message, in the order DeviceRules.Validate returns them;
                // sequence numbers 626 and 627 repeat on each iteration.
                foreach (var error in Errors)
                {
                    builder.OpenElement(626, "li");
                    // AddContent encodes the message as text, so an error string that contains
                    // markup characters is shown literally rather than parsed as HTML.
                    builder.AddContent(627, error);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
        }
    }
}
