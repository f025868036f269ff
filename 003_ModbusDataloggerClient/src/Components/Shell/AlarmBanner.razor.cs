/*
 * Renders a live alarm banner from the injected ShellState: a state link with the unacknowledged
 * or active count, per-priority counts, the top alarm, and action links. The component subscribes
 * to ShellState.Changed when initialized and rerenders whenever it fires, and it unsubscribes in
 * Dispose. Every render reads Shell afresh, so the markup always reflects the state at the moment
 * of rendering. The static PriClass and PriNum helpers map a priority name to a CSS class and a
 * digit, and Counts uses the same mapping.
 */
using ModbusDatalogger.Client.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ModbusDatalogger.Client.Components.Shell;

public class AlarmBanner : ComponentBase, IDisposable
{
    [Inject] private ShellState Shell { get; set; } = null!;

    protected override void OnInitialized() => Shell.Changed += OnChanged;
    /// <summary>
    /// InvokeAsync moves the rerender onto the renderer's dispatcher, whatever thread raises
    /// Changed.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    public void Dispose() => Shell.Changed -= OnChanged;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Nothing is rendered when the feature is off, but the Changed subscription stays active,
        // so the banner appears as soon as the feature is reported.
        if (!Shell.HasFeature("Alarms"))
            return;

        var summary = Shell.Alarms;
        var unacked = summary?.Unacked ?? 0;
        // The larger of the two sources wins. If the summary says 3 and the list holds 5, active
        // is 5; with no summary, the list count alone is used.
        var active = Math.Max(summary?.Active ?? 0, Shell.ActiveAlarms.Count);
        var top = Shell.TopAlarm;

        builder.OpenElement(0, "div");
        // Unacknowledged takes precedence over active. With unacked 2 and active 5, the class is
        // "has-unacked"; only when both are 0 is it "quiet".
        builder.AddAttribute(1, "class", "alarm-banner " + (unacked > 0 ? "has-unacked" : active > 0 ? "has-active" : "quiet"));
        builder.AddAttribute(2, "role", "region");
        builder.AddAttribute(3, "aria-label", "Alarm summary");
        builder.AddAttribute(4, "aria-live", "polite");

        // State link
        builder.OpenElement(5, "a");
        builder.AddAttribute(6, "class", "ab-state");
        builder.AddAttribute(7, "href", "/alarms");
        builder.AddAttribute(8, "title", "Open the alarm list");
        builder.OpenComponent<Icon>(9);
        builder.AddComponentParameter(10, "Name", "bell");
        builder.AddComponentParameter(11, "Size", 16);
        builder.CloseComponent();
        // The text follows the same precedence as the CSS class above, so the class and the
        // wording always agree.
        if (unacked > 0)
        {
            builder.OpenElement(12, "span");
            builder.OpenElement(13, "strong");
            builder.AddContent(14, unacked);
            builder.CloseElement();
            builder.AddContent(15, " unacknowledged");
            builder.CloseElement();
        }
        else if (active > 0)
        {
            builder.OpenElement(16, "span");
            builder.OpenElement(17, "strong");
            builder.AddContent(18, active);
            builder.CloseElement();
            builder.AddContent(19, " active, all acknowledged");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(20, "<span>No active alarms</span>");
        }
        builder.CloseElement();

        // Counts by priority
        if (active > 0)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "ab-counts");
            builder.AddAttribute(23, "aria-label", "Active alarms by priority");
            // Counts always yields four buckets, and empty ones are skipped. Sequence numbers
            // repeat inside the loop because Blazor's diffing needs them fixed per source
            // position, not unique per item.
            foreach (var (cls, num, label, count) in Counts(Shell.ActiveAlarms))
            {
                if (count == 0) continue;
                builder.OpenElement(24, "span");
                builder.AddAttribute(25, "class", "ab-count");
                builder.AddAttribute(26, "title", label);
                builder.OpenElement(27, "i");
                builder.AddAttribute(28, "class", "alm-pri " + cls);
                builder.AddContent(29, num);
                builder.CloseElement();
                builder.AddContent(30, count);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Top alarm
        builder.OpenElement(31, "a");
        builder.AddAttribute(32, "class", "ab-top");
        builder.AddAttribute(33, "href", "/alarms");
        if (top != null)
        {
            builder.OpenElement(34, "i");
            // Any state other than exactly "Acked" makes the badge blink.
            builder.AddAttribute(35, "class", "alm-pri " + PriClass(top.Priority) + " " + (top.State == "Acked" ? "" : "blink"));
            builder.AddContent(36, PriNum(top.Priority));
            builder.CloseElement();
            builder.AddMarkupContent(37, "\r\n                ");
            builder.OpenElement(38, "span");
            builder.AddAttribute(39, "class", "ab-time");
            // RaisedAt is shown in local time with a 24-hour clock, e.g. 14:05:09.
            builder.AddContent(40, top.RaisedAt.ToLocalTime().ToString("HH:mm:ss"));
            builder.CloseElement();
            builder.AddMarkupContent(41, "\r\n                ");
            builder.OpenElement(42, "span");
            builder.AddAttribute(43, "class", "ab-tag");
            builder.AddContent(44, top.Name);
            builder.CloseElement();
            builder.AddMarkupContent(45, "\r\n                ");
            builder.OpenElement(46, "span");
            builder.AddAttribute(47, "class", "ab-msg");
            // The tag stands in when the message is null or empty.
            builder.AddContent(48, string.IsNullOrEmpty(top.Message) ? top.Tag : top.Message);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(49, "\r\n\r\n        ");

        // Actions
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "ab-actions");
        // Only an unacknowledged top alarm gets a button, and AuthorizeView shows it only to users
        // in the Admin or Operator role.
        if (top != null && top.State != "Acked")
        {
            builder.OpenComponent<AuthorizeView>(52);
            builder.AddComponentParameter(53, "Roles", "Admin,Operator");
            builder.AddAttribute(54, "ChildContent", (RenderFragment<AuthenticationState>)(context => inner =>
            {
                inner.OpenElement(55, "button");
                inner.AddAttribute(56, "class", "btn btn-sm btn-ghost");
                // The handler captures this render's top alarm, so a click acknowledges the RuleId
                // that was on screen when the banner last rendered.
                inner.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Shell.AckAsync(top.RuleId)));
                inner.AddAttribute(58, "title", "Acknowledge: " + top.Name);
                inner.AddContent(59, "Ack");
                inner.CloseElement();
            }));
            builder.CloseComponent();
        }
        builder.OpenElement(60, "a");
        builder.AddAttribute(61, "class", "btn btn-sm btn-ghost");
        builder.AddAttribute(62, "href", "/alarms");
        builder.AddContent(63, "All alarms");
        // With 4 active alarms the link reads "All alarms (4)"; with none, no suffix is added.
        builder.AddContent(64, active > 0 ? $" ({active})" : "");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The last bucket catches every priority that is not Critical, High or Medium, including null.
    /// The four counts therefore add up to the list size.
    /// </summary>
    private static IEnumerable<(string Cls, string Num, string Label, int Count)> Counts(List<ActiveAlarm> list) =>
    [
        ("p1", "1", "Critical", list.Count(a => a.Priority == "Critical")),
        ("p2", "2", "High",     list.Count(a => a.Priority == "High")),
        ("p3", "3", "Medium",   list.Count(a => a.Priority == "Medium")),
        ("p4", "4", "Low",      list.Count(a => a.Priority is not ("Critical" or "High" or "Medium"))),
    ];
    /// <summary>
    /// Unknown priorities fall to "p4" and "4", matching the catch-all bucket in Counts.
    /// </summary>
    public static string PriClass(string p) => p switch { "Critical" => "p1", "High" => "p2", "Medium" => "p3", _ => "p4" };
    public static string PriNum(string p)   => p switch { "Critical" => "1",  "High" => "2",  "Medium" => "3",  _ => "4" };
}
