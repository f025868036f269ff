/*
 * Renders the live overview page as a hand-built render tree: a status strip with device and tag
 * KPIs and one chip per device connection, then one section per device holding a tile for each
 * visible tag. Data comes from two sources: a REST snapshot of device status, loaded once at start
 * and again on a slow timer, and a push stream whose values and status are merged over that
 * snapshot by MergeLive. Catalog display settings (tile size, colour, font size, decimals, order,
 * dashboard visibility) are loaded into _display and _hidden and re-read when the push service
 * reports a catalog change. Event subscriptions and the timer are created in OnInitializedAsync
 * and released in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ModbusDatalogger.Client.Components.Shell;
using ModbusDatalogger.Client.Services;
using ModbusDatalogger.Contracts;

namespace ModbusDatalogger.Client.Pages;

[Authorize]
[Route("/")]
public class Dashboard : ComponentBase, IDisposable
{
    [Inject] private ApiClient Api { get; set; } = null!;
    [Inject] private ShellState Shell { get; set; } = null!;
    [Inject] private LiveDataService Live { get; set; } = null!;
    [Inject] private TagCatalogService Catalog { get; set; } = null!;

    /// <summary>
    /// Null until the first REST load succeeds or MergeLive creates an empty instance, so every
    /// read goes through null-conditional access.
    /// </summary>
    private DeviceStatus? Status;
    /// <summary>
    /// True only before the first load attempt finishes; it switches the tile area to skeletons and
    /// the Logging KPI to an ellipsis.
    /// </summary>
    private bool Loading = true;
    /// <summary>
    /// Read only when the timer is created, so changing it later does not change the refresh
    /// period.
    /// </summary>
    private int RefreshIntervalSec = 30;
    private string? ErrorMessage;
    private Timer? _refreshTimer;

    // Display config (tile size / colour / decimals) per live tag from Engineering.
    private Dictionary<string, RegisterDefinition> _display =
        new(StringComparer.OrdinalIgnoreCase);

    // Tags marked "not on dashboard" in the catalog — hidden everywhere on this page.
    private HashSet<string> _hidden = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Sequence numbers are fixed per source position, not per item, so loop bodies reuse the same
    /// numbers and Blazor's diff can match elements across renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Overview | WELVOTIA Runtime")));
        builder.CloseComponent();

        // Status strip: KPIs and device chips.
        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "ov-status");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "ov-status-summary");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "ov-kpi");
        builder.AddMarkupContent(9, "<span class=\"ov-kpi-label\">Devices</span>");
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "ov-kpi-value");
        // Online count over all connections, for example 2 of 3 connected renders "2 / 3 online".
        builder.AddContent(12, Online);
        builder.OpenElement(13, "small");
        builder.AddContent(14, $" / {Conns.Count} online");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "ov-kpi");
        builder.AddMarkupContent(17, "<span class=\"ov-kpi-label\">Live tags</span>");
        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "ov-kpi-value");
        // Both this count and BadCount come from the full Status.LiveData list, before the _hidden
        // filter that OrderedLiveData applies.
        builder.AddContent(20, Status?.LiveData?.Count ?? 0);
        if (BadCount > 0)
        {
            builder.OpenElement(21, "small");
            builder.AddAttribute(22, "class", "ov-bad");
            builder.AddContent(23, $" · {BadCount} not live");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "ov-kpi");
        builder.AddMarkupContent(26, "<span class=\"ov-kpi-label\">Logging</span>");
        builder.OpenElement(27, "span");
        builder.AddAttribute(28, "class", "ov-kpi-value");
        // Shows "Active" when the last known status says polling; otherwise an ellipsis while
        // still loading, else "Stopped".
        builder.AddContent(29, Status?.IsPolling == true ? "Active" : Loading ? "…" : "Stopped");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "ov-kpi");
        builder.AddMarkupContent(32, "<span class=\"ov-kpi-label\">Updates</span>");
        builder.OpenElement(33, "span");
        builder.AddAttribute(34, "class", "ov-kpi-value");
        builder.AddContent(35, Live.IsPush ? "Push" : "Polling 1 s");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "ov-devices");
        builder.AddAttribute(38, "aria-label", "Device communication");
        // One chip per connection; the tooltip appends the status message only when it is
        // non-empty, so a healthy device shows just endpoint and tag count.
        foreach (var conn in Conns)
        {
            var detail = string.IsNullOrEmpty(conn.StatusMessage) ? "" : " · " + conn.StatusMessage;
            builder.OpenElement(39, "span");
            builder.AddAttribute(40, "class", "state-chip " + (conn.IsConnected ? "" : "bad"));
            builder.AddAttribute(41, "title", $"{conn.Endpoint} · {conn.RegisterCount} tag(s){detail}");
            builder.OpenElement(42, "span");
            builder.AddAttribute(43, "class", "dot " + (conn.IsConnected ? "ok" : "bad"));
            builder.CloseElement();
            builder.AddContent(44, conn.DeviceName);
            if (!conn.IsConnected)
                builder.AddMarkupContent(45, "<span>· OFFLINE</span>");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        if (Loading)
        {
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "live-data-grid");
            // Eight placeholder tiles fill the grid until the first data arrives.
            for (var i = 0; i < 8; i++)
                builder.AddMarkupContent(48, "<div class=\"live-data-item\"><div class=\"skeleton skeleton-text\"></div><div class=\"skeleton skeleton-value\"></div></div>");
            builder.CloseElement();
        }
        else if (Status?.LiveData is null || Status.LiveData.Count == 0)
        {
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "glass-card empty-state");
            builder.AddMarkupContent(51, "<h3>No live data</h3>");
            builder.AddMarkupContent(52, "<p>No device is polling yet, or no tags are configured.</p>");
            // The link to the device configuration page is rendered only for users in the Admin or
            // Operator role.
            builder.OpenComponent<AuthorizeView>(53);
            builder.AddComponentParameter(54, "Roles", "Admin,Operator");
            builder.AddAttribute(55, "ChildContent", (RenderFragment<AuthenticationState>)(_ => link =>
                link.AddMarkupContent(56, "<a class=\"btn btn-primary btn-sm\" href=\"/devices\">Configure devices in Engineering</a>")));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            // One section per device, tiles in display order.
            foreach (var group in OrderedLiveData().GroupBy(p => p.ConfigId))
            {
                // Points whose ConfigId matches no connection still get a section, headed "Tags"
                // and without a state chip.
                var conn = Conns.FirstOrDefault(c => c.ConfigId == group.Key);
                builder.OpenElement(57, "section");
                builder.AddAttribute(58, "class", "ov-group");
                builder.OpenElement(59, "header");
                builder.AddAttribute(60, "class", "ov-group-head");
                builder.OpenElement(61, "h2");
                builder.AddContent(62, conn?.DeviceName ?? "Tags");
                builder.CloseElement();
                if (conn is not null)
                {
                    builder.OpenElement(63, "span");
                    builder.AddAttribute(64, "class", "state-chip " + (conn.IsConnected ? "" : "bad"));
                    builder.OpenElement(65, "span");
                    builder.AddAttribute(66, "class", "dot " + (conn.IsConnected ? "ok" : "bad"));
                    builder.CloseElement();
                    builder.AddContent(67, conn.IsConnected ? "Communicating" : "Offline");
                    builder.CloseElement();
                    if (conn.LastPollTime.HasValue)
                    {
                        builder.OpenElement(68, "span");
                        builder.AddAttribute(69, "class", "ov-group-meta");
                        builder.AddContent(70, "Last poll " + conn.LastPollTime.Value.ToLocalTime().ToString("HH:mm:ss"));
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();

                builder.OpenElement(71, "div");
                builder.AddAttribute(72, "class", "live-data-grid");
                foreach (var point in group)
                {
                    var display = DisplayFor(point.TagName);
                    var alarm = AlarmFor(point.TagName);
                    // With no active alarm on the tag the class list gets no alarm classes;
                    // otherwise the priority class from AlarmBanner marks the tile.
                    var alarmClass = alarm is not null ? "in-alarm " + AlarmBanner.PriClass(alarm.Priority) : "";
                    builder.OpenElement(73, "div");
                    builder.AddAttribute(74, "class", "live-data-item " + (point.IsGood ? "" : "not-live") + " " + alarmClass);
                    builder.AddAttribute(75, "style", TileStyle(display));
                    builder.AddAttribute(76, "title", QualityTitle(point));
                    if (!string.IsNullOrEmpty(display?.Color))
                    {
                        builder.OpenElement(77, "span");
                        builder.AddAttribute(78, "class", "tile-swatch");
                        builder.AddAttribute(79, "style", "background:" + display.Color);
                        builder.CloseElement();
                    }

                    builder.OpenElement(80, "div");
                    builder.AddAttribute(81, "class", "live-data-tag");
                    if (alarm is not null)
                    {
                        builder.OpenElement(82, "i");
                        // An acknowledged alarm keeps its priority badge but stops blinking.
                        builder.AddAttribute(83, "class", "alm-pri " + AlarmBanner.PriClass(alarm.Priority) + " " + (alarm.State == "Acked" ? "" : "blink"));
                        builder.AddAttribute(84, "title", $"{alarm.Priority} alarm: {alarm.Name}");
                        builder.AddContent(85, AlarmBanner.PriNum(alarm.Priority));
                        builder.CloseElement();
                    }
                    builder.OpenElement(86, "span");
                    builder.AddContent(87, point.TagName);
                    builder.CloseElement();
                    if (!point.IsGood)
                    {
                        builder.OpenElement(88, "span");
                        builder.AddAttribute(89, "class", "q-flag");
                        // Any non-good quality other than "Stale" is shown as a communications
                        // failure.
                        builder.AddContent(90, point.Quality == "Stale" ? "STALE" : "COMMS");
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    builder.OpenElement(91, "div");
                    builder.AddAttribute(92, "class", "live-data-value");
                    builder.AddAttribute(93, "style", ValueStyle(display));
                    // Text supplied by the point wins over numeric formatting; otherwise the value
                    // uses the tile's decimals, e.g. 3.14159 with Decimals 2 becomes "3.14".
                    builder.AddContent(94, point.Text ?? point.Value.ToString(ValueFormat(display)));
                    builder.OpenElement(95, "span");
                    builder.AddAttribute(96, "class", "live-data-unit");
                    builder.AddContent(97, point.Unit);
                    builder.CloseElement();
                    builder.CloseElement();

                    if (!point.IsGood)
                    {
                        builder.OpenElement(98, "div");
                        builder.AddAttribute(99, "class", "live-data-time");
                        // For a non-good point the timestamp is read as the time of the last good
                        // sample and shown in local time.
                        builder.AddContent(100, "Last good " + point.Timestamp.ToLocalTime().ToString("HH:mm:ss"));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        if (ErrorMessage is not null)
        {
            builder.OpenElement(101, "div");
            builder.AddAttribute(102, "class", "alert alert-error mt-2");
            builder.AddContent(103, ErrorMessage);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Display config loads first so the first render after LoadStatus already has tile order and
    /// hidden tags applied.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadDisplayConfig();
        // First-pull only (instant load), then push-driven: values + status over one persistent
        // connection. No recursive timers, no heavy polling.
        await LoadStatus();
        Live.OnValues += HandleValues;
        Live.OnStatus += HandleStatus;
        Live.OnCatalogChanged += HandleCatalogChanged;
        // Handlers are attached before starting the stream; if the service already holds data,
        // MergeLive applies it immediately instead of waiting for the next push.
        Live.EnsureStarted();
        if (Live.HasData) MergeLive();

        // Device status (list + counts) refresh slowly; tag values arrive over the push channel.
        _refreshTimer = new Timer(async _ => { await InvokeAsync(async () => { await LoadStatus(); StateHasChanged(); }); },
            null, TimeSpan.FromSeconds(RefreshIntervalSec), TimeSpan.FromSeconds(RefreshIntervalSec));
    }

    /// <summary>
    /// The changed list is not used; MergeLive copies the service's whole current point set
    /// instead.
    /// </summary>
    private void HandleValues(IReadOnlyList<LiveDataPoint> changed)
    {
        // Push stream already executed; just update the bound values. No runtime round-trip.
        _ = InvokeAsync(() => { MergeLive(); StateHasChanged(); });
    }

    private void HandleStatus() => _ = InvokeAsync(() => { MergeLive(); StateHasChanged(); });

    /// <summary>
    /// A catalog change reloads display settings and hidden tags; tile values are left alone.
    /// </summary>
    private void HandleCatalogChanged() =>
        _ = InvokeAsync(async () => { await LoadDisplayConfig(); StateHasChanged(); });

    /// <summary>Merges the latest pushed tag values and status into the bound device status.</summary>
    private void MergeLive()
    {
        // Creating an empty status lets pushed data render even when the REST load failed or has
        // not finished.
        Status ??= new DeviceStatus();
        // Only points with a positive TagId reach the page, and the list is replaced wholesale
        // rather than merged per tag.
        if (Live.HasData) Status.LiveData = Live.Points.Where(p => p.TagId > 0).ToList();
        var s = Live.Status;
        if (s is not null)
        {
            Status.IsPolling = s.IsPolling;
            Status.IsConnected = s.IsConnected;
            Status.StatusMessage = s.StatusMessage;
            Status.LastPollTime = s.LastPollTime;
            Status.TotalRecordsLogged = s.TotalRecordsLogged;
            // Connections are replaced by the pushed list, so the device chips and KPIs follow the
            // push stream between REST refreshes.
            Status.Connections = s.Connections;
        }
        // Any successful merge ends the loading state, even before the REST call returns.
        Loading = false;
    }

    /// <summary>
    /// Returns a fresh empty list when nothing is known, so the render code can count and iterate
    /// without null checks.
    /// </summary>
    private List<ConnectionStatus> Conns => Status?.Connections ?? new();

    private int Online => Conns.Count(c => c.IsConnected);

    // Count of tags not currently live-good (never read or stale) across the table.
    private int BadCount => Status?.LiveData?.Count(p => !p.IsGood) ?? 0;

    /// <summary>
    /// Picks one alarm per tag: unacknowledged before acknowledged, then by PriorityRank ascending.
    /// Example: an acknowledged alarm of rank 1 and an unacknowledged one of rank 3 yield the
    /// unacknowledged one.
    /// </summary>
    private ActiveAlarm? AlarmFor(string tag) =>
        Shell.ActiveAlarms.Where(a => string.Equals(a.Tag, tag, StringComparison.OrdinalIgnoreCase))
            .OrderBy(a => a.State == "Acked" ? 1 : 0)
            .ThenBy(a => ShellState.PriorityRank(a.Priority)).FirstOrDefault();

    /// <summary>
    /// Failures set ErrorMessage but keep the previous Status, so the page keeps showing the last
    /// data it had.
    /// </summary>
    private async Task LoadStatus()
    {
        try
        {
            var response = await Api.GetDeviceStatusAsync();
            if (response.Success && response.Data is not null)
            {
                Status = response.Data; ErrorMessage = null;
                // The REST snapshot replaces Status wholesale, so pushed values and status are
                // laid back over it to avoid showing older values than the stream already
                // delivered.
                MergeLive(); // preserve freshest push values
            }
            else ErrorMessage = response.Message ?? "Failed to load device status.";
        }
        catch (Exception ex) { ErrorMessage = $"Connection error: {ex.Message}"; }
        finally { Loading = false; }
    }

    /// <summary>
    /// Examples: 1,234,567 gives "1.2M", 1,500 gives "1.5K", 999 gives "999"; negative numbers fall
    /// to the last branch.
    /// </summary>
    private string FormatNumber(long num) => num switch
    {
        >= 1_000_000 => $"{num / 1_000_000.0:F1}M",
        >= 1_000 => $"{num / 1_000.0:F1}K",
        _ => num.ToString("N0")
    };

    private static string QualityTitle(LiveDataPoint p)
    {
        // Good points get an empty tooltip.
        if (p.IsGood) return "";
        return p.Quality == "Stale" ? "Stale: no fresh sample" : "Read failed / device offline: last known value";
    }

    private async Task LoadDisplayConfig()
    {
        try
        {
            // Any exception here, including a duplicate tag name under case-insensitive comparison
            // in ToDictionary, is swallowed and leaves the previous _display and _hidden in place.
            var cat = await Catalog.GetAsync(true);
            // System tags get no display entry, so they fall back to default tile size, two
            // decimals and last place in the order.
            _display = cat.Where(t => !t.IsSystem).ToDictionary(t => t.Name, t => new RegisterDefinition
            {
                TagName = t.Name, TileSize = t.TileSize, Color = t.TileColor,
                FontSize = t.TileFontSize,
                Decimals = t.DataType == TagDataType.Bool ? 0 : t.Decimals,
                DisplayOrder = t.SortOrder
            }, StringComparer.OrdinalIgnoreCase);
            // Built from all catalog tags, system tags included.
            _hidden = cat.Where(t => !t.ShowOnDashboard).Select(t => t.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch { }
    }

    /// <summary>
    /// Lookup is case-insensitive because of the dictionary's comparer.
    /// </summary>
    private RegisterDefinition? DisplayFor(string tag) =>
        _display.TryGetValue(tag, out var d) ? d : null;

    /// <summary>Dashboard cards in the tags/tile config sequence (Edit Tags order), not
    /// device polling/group order; tags without display config sort last.</summary>
    private IEnumerable<LiveDataPoint> OrderedLiveData() =>
        Status?.LiveData is null ? Enumerable.Empty<LiveDataPoint>()
        // Hidden tags are skipped on this page only.
        : Status.LiveData.Where(p => !_hidden.Contains(p.TagName))
            .OrderBy(p => DisplayFor(p.TagName)?.DisplayOrder ?? int.MaxValue)
            .ThenBy(p => p.TagName);

    /// <summary>
    /// Matching is exact and case-sensitive; null or any other value gives the 210px default.
    /// </summary>
    private static string TileBasis(string? size) => size switch
    {
        "small" => "150px", "large" => "300px", "wide" => "460px", _ => "210px"
    };

    private static string TileStyle(RegisterDefinition? d)
    {
        // The basis is also the minimum width, so tiles may shrink no further than their size
        // class.
        var b = TileBasis(d?.TileSize);
        return $"flex:0 1 {b};min-width:{b};";
    }

    /// <summary>
    /// Without a positive font size the inline style stays empty and the stylesheet applies.
    /// </summary>
    private static string ValueStyle(RegisterDefinition? d)
    {
        if (d is null) return "";
        var s = "";
        if (d.FontSize > 0) s += $"font-size:{d.FontSize}px;";
        return s;
    }

    /// <summary>
    /// Missing config gives two decimals; configured values are clamped to 0–6, so 9 becomes "F6"
    /// and -1 becomes "F0".
    /// </summary>
    private static string ValueFormat(RegisterDefinition? d) =>
        "F" + Math.Clamp(d?.Decimals ?? 2, 0, 6);

    /// <summary>
    /// The timer is disposed first so no further refresh starts, then the handlers are detached
    /// from the live service so it stops calling back into this removed component.
    /// </summary>
    public void Dispose()
    {
        _refreshTimer?.Dispose();
        Live.OnValues -= HandleValues;
        Live.OnStatus -= HandleStatus;
        Live.OnCatalogChanged -= HandleCatalogChanged;
    }
}
