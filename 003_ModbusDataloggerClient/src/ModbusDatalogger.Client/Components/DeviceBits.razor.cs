/*
 * Static render helpers and formatters for device views: status chips, protocol badges, usage
 * meters, poll intervals and relative times. Each RenderFragment writes its markup directly
 * through the builder, so the sequence numbers are hard-coded.
 */
namespace ModbusDatalogger.Client.Components;

using Microsoft.AspNetCore.Components;
using ModbusDatalogger.Contracts;

/// <summary>Shared rendering helpers for device status chips and protocol badges.</summary>
public class DeviceBits : ComponentBase
{
    public static RenderFragment StatusChip(DeviceRuntimeState state, string title = null) => b =>
    {
        // Any state not listed, including enum values added later, renders with class "off" and
        // the label Disabled.
        var (cls, dot, label) = state switch
        {
            DeviceRuntimeState.Online => ("ok", "●", "Online"),
            DeviceRuntimeState.Degraded => ("warn", "▲", "Degraded"),
            DeviceRuntimeState.Offline => ("bad", "■", "Offline"),
            DeviceRuntimeState.Starting => ("idle", "◌", "Starting"),
            DeviceRuntimeState.Unlicensed => ("lock", "🔒", "Unlicensed"),
            _ => ("off", "○", "Disabled"),
        };
        b.OpenElement(0, "span");
        b.AddAttribute(1, "class", "state-chip " + cls);
        b.AddAttribute(2, "title", title);
        // The symbol is hidden from screen readers, so only the text label is announced.
        b.OpenElement(3, "span"); b.AddAttribute(4, "aria-hidden", "true"); b.AddContent(5, dot); b.CloseElement();
        b.AddContent(6, " ");
        b.AddContent(7, label);
        b.CloseElement();
    };

    public static RenderFragment ProtocolBadge(DeviceProtocol p) => b =>
    {
        // Any protocol not listed falls through to the OPC UA label.
        var label = p switch
        {
            DeviceProtocol.ModbusTcp => "Modbus TCP",
            DeviceProtocol.ModbusRtu => "Modbus RTU",
            DeviceProtocol.Internal => "Calculated",
            DeviceProtocol.SiemensS7 => "Siemens S7",
            DeviceProtocol.EtherNetIp => "EtherNet/IP",
            DeviceProtocol.MqttSubscribe => "MQTT",
            _ => "OPC UA",
        };
        b.OpenElement(8, "span");
        // The CSS class is the enum name lowercased, e.g. ModbusTcp gives proto-modbustcp.
        b.AddAttribute(9, "class", "proto-badge proto-" + p.ToString().ToLowerInvariant());
        b.AddContent(10, label);
        b.CloseElement();
    };

    /// <summary>Small inline usage/limit bar. Pass max=null (or 0) for unlimited.</summary>
    public static RenderFragment Meter(string label, int used, int? max) => b =>
    {
        // The percentage is capped at 100, e.g. used 45 of max 50 gives 90 and used 60 of 50 gives
        // 100. Without a positive max it stays 0.
        var pct = max.HasValue && max.Value > 0 ? Math.Min(100.0, used * 100.0 / max.Value) : 0;
        // Reaching max gives "full"; otherwise 80% or more gives "high". For example, 45/50 is
        // high and 50/50 is full.
        var state = max.HasValue && used >= max.Value ? "full" : pct >= 80 ? "high" : "";
        b.OpenElement(11, "div");
        b.AddAttribute(12, "class", "usage-meter " + state);
        b.AddAttribute(13, "role", "meter");
        b.AddAttribute(14, "aria-label", label);
        b.AddAttribute(15, "aria-valuenow", used);
        b.AddAttribute(16, "aria-valuemax", max ?? used);
        b.OpenElement(17, "div"); b.AddAttribute(18, "class", "usage-meter-text");
        b.OpenElement(19, "span"); b.AddContent(20, label); b.CloseElement();
        b.OpenElement(21, "strong"); b.AddContent(22, used.ToString("N0"));
            b.AddContent(23, " / "); b.AddContent(24, max.HasValue ? max.Value.ToString("N0") : "∞"); b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(25, "\n            ");
        b.OpenElement(26, "div"); b.AddAttribute(27, "class", "usage-meter-bar");
        // Invariant culture keeps a dot as the decimal separator in the CSS width, whatever the
        // user's locale.
        b.OpenElement(28, "div"); b.AddAttribute(29, "style", "width:" + (max.HasValue ? pct.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) : "0") + "%"); b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    };

    /// <summary>Format a poll interval in a human-readable unit.</summary>
    public static string FormatInterval(int ms)
    {
        // Picks the largest unit that divides evenly. For example, 7200000 gives "2 h", and 90000
        // gives "90 s" because it is not a whole number of minutes.
        if (ms % 3600000 == 0) return $"{ms / 3600000} h";
        if (ms % 60000 == 0) return $"{ms / 60000} min";
        if (ms % 1000 == 0) return $"{ms / 1000} s";
        return $"{ms} ms";
    }

    public static string Ago(DateTime? utc)
    {
        if (!utc.HasValue) return "N/A";
        var d = (DateTime.UtcNow - utc.Value).TotalSeconds;
        // Differences under two seconds, including timestamps in the future, read as "now".
        if (d < 2) return "now";
        if (d < 60) return $"{d:0}s ago";
        if (d < 3600) return $"{d / 60:0}m ago";
        // Anything an hour or older shows the local date and time instead of a relative age.
        return utc.Value.ToLocalTime().ToString("dd MMM HH:mm");
    }
}
