/*
 * Wraps each routed page in the Engineering shell (top bar, project explorer rail, status banners
 * and page header) when the user is authorized, and shows only the bare page body otherwise. The
 * current URL, normalized through AppNav, decides which explorer entry is active, what the
 * breadcrumb and title show, and whether the content area is full-bleed. On initialization the
 * layout subscribes to ShellState and navigation events, starts the shell for authenticated users,
 * redirects to /projects when there is no project, and restores the explorer's collapsed flag from
 * localStorage. Explorer entries pass through Visible for feature and role checks and may carry a
 * status badge from Badge. Dispose removes both event subscriptions.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ModbusDatalogger.Client.Components.Shell;
using ModbusDatalogger.Client.Services;

namespace ModbusDatalogger.Client.Layout;

/// <summary>
/// The Engineering shell: a top bar and a collapsible project explorer rail.
/// Explorer items are filtered by feature and role.
/// </summary>
public class EngineeringLayout : LayoutComponentBase, IDisposable
{
    /// <summary>
    /// Cascaded authentication state; when no provider cascades it, _user stays null and every
    /// role-restricted explorer entry is hidden.
    /// </summary>
    [CascadingParameter] private Task<AuthenticationState>? AuthState { get; set; }
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ShellState Shell { get; set; } = default!;

    /// <summary>
    /// _collapsed is persisted in localStorage; _mobileOpen is cleared on navigation, on a backdrop
    /// click and on any click inside the explorer nav.
    /// </summary>
    private bool _collapsed;
    private bool _mobileOpen;
    /// <summary>
    /// Set once in OnInitializedAsync after the auth task completes; Visible reads it, so
    /// role-restricted entries stay hidden until then.
    /// </summary>
    private ClaimsPrincipal? _user;

    /// <summary>
    /// Recomputed from Nav.Uri on every access, so Meta, IsDetail and IsFullBleed always reflect
    /// the current location without cached state.
    /// </summary>
    private string Path => AppNav.Normalize(Nav.ToBaseRelativePath(Nav.Uri));
    private (NavSection? Section, NavEntry? Entry) Meta => AppNav.FindEngineering(Path);
    /// <summary>
    /// True when the path matched an entry but is not exactly that entry's Href; detail pages get a
    /// breadcrumb link back to the entry instead of a title.
    /// </summary>
    private bool IsDetail => Meta.Entry is { } e && Path != e.Href;
    private bool IsFullBleed => AppNav.FullBleed.Contains(Path);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // AuthorizeView chooses between the full shell and the bare Body; unauthorized users never
        // see the explorer or top bar.
        builder.OpenComponent<AuthorizeView>(0);
        builder.AddComponentParameter(1, nameof(AuthorizeView.Authorized),
            (RenderFragment<AuthenticationState>)(_ => RenderShell));
        builder.AddComponentParameter(2, nameof(AuthorizeView.NotAuthorized),
            (RenderFragment<AuthenticationState>)(_ => b => b.AddContent(0, Body)));
        builder.CloseComponent();
    }

    private void RenderShell(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        // The collapsed class is the only thing that hides the rail; the state itself lives in
        // _collapsed.
        b.AddAttribute(1, "class", "ws ws-eng theme-eng " + (_collapsed ? "explorer-collapsed" : ""));
        RenderTopBar(b);

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "eng-body");
        RenderExplorer(b);
        // The backdrop exists only while the mobile drawer is open; tapping it closes the drawer
        // and triggers a re-render through the EventCallback.
        if (_mobileOpen)
        {
            b.OpenElement(4, "div");
            b.AddAttribute(5, "class", "mobile-backdrop");
            b.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _mobileOpen = false; }));
            b.CloseElement();
        }
        RenderMain(b);
        b.CloseElement();

        b.CloseElement();
    }

    private void RenderTopBar(RenderTreeBuilder b)
    {
        b.OpenElement(10, "header");
        b.AddAttribute(11, "class", "eng-topbar");

        b.OpenElement(12, "button");
        b.AddAttribute(13, "class", "icon-btn eng-menu-btn");
        b.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _mobileOpen = !_mobileOpen; }));
        // Stops the toggle click from bubbling to ancestor elements, so the open or close it just
        // did is not undone by another handler.
        b.AddEventStopPropagationAttribute(15, "onclick", true);
        b.AddAttribute(16, "aria-label", "Project explorer");
        b.OpenComponent<Icon>(17);
        b.AddComponentParameter(18, "Name", "menu");
        b.AddComponentParameter(19, "Size", 18);
        b.CloseComponent();
        b.CloseElement();

        b.OpenElement(20, "a");
        b.AddAttribute(21, "class", "eng-brand");
        b.AddAttribute(22, "href", "/engineering");
        b.AddAttribute(23, "aria-label", "Engineering home");
        b.OpenComponent<BrandMark>(24);
        b.AddComponentParameter(25, "Size", 26);
        b.AddComponentParameter(26, "Product", "Engineering");
        b.CloseComponent();
        b.CloseElement();

        b.OpenElement(27, "span");
        b.AddAttribute(28, "class", "mode-pill");
        b.AddAttribute(29, "title", "You are configuring the project. Changes here affect what operators see in Runtime.");
        b.OpenComponent<Icon>(30);
        b.AddComponentParameter(31, "Name", "wrench");
        b.AddComponentParameter(32, "Size", 13);
        b.CloseComponent();
        b.AddMarkupContent(33, " Engineering mode");
        b.CloseElement();

        b.OpenComponent<ProjectChip>(34);
        b.CloseComponent();
        b.AddMarkupContent(35, "<span class=\"eng-topbar-spacer\"></span>");

        b.OpenElement(36, "span");
        // The pill reflects ServerUnreachable at render time; OnShellChanged re-renders when
        // ShellState raises Changed.
        b.AddAttribute(37, "class", "conn-pill " + (Shell.ServerUnreachable ? "offline" : "live"));
        b.AddAttribute(38, "title", Shell.ServerUnreachable ? "Server unreachable" : "Connected to the WELVOTIA server");
        b.AddMarkupContent(39, "<span class=\"conn-dot\"></span>");
        b.AddContent(40, Shell.ServerUnreachable ? "Offline" : "Connected");
        b.CloseElement();

        b.OpenComponent<WorkspaceSwitch>(41);
        b.CloseComponent();
        b.OpenComponent<UserMenu>(42);
        b.CloseComponent();

        b.CloseElement();
    }

    private void RenderExplorer(RenderTreeBuilder b)
    {
        b.OpenElement(50, "aside");
        b.AddAttribute(51, "class", "eng-explorer " + (_mobileOpen ? "mobile-open" : ""));
        b.AddAttribute(52, "aria-label", "Project explorer");

        b.OpenElement(53, "nav");
        b.AddAttribute(54, "class", "explorer-nav");
        // Clicks on any explorer link bubble up here and close the mobile drawer after choosing a
        // page.
        b.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _mobileOpen = false; }));
        // The home entry is always shown first, is not filtered by Visible and never gets a badge.
        RenderExplorerItem(b, AppNav.EngineeringHome, showBadge: false);
        foreach (var section in AppNav.Engineering)
        {
            // Sections whose items are all filtered out are skipped entirely, title included.
            var items = section.Items.Where(Visible).ToList();
            if (items.Count == 0) continue;

            b.OpenElement(56, "div");
            b.AddAttribute(57, "class", "explorer-section");
            b.OpenElement(58, "div");
            b.AddAttribute(59, "class", "explorer-section-title");
            b.AddContent(60, section.Title);
            b.CloseElement();
            foreach (var item in items)
                RenderExplorerItem(b, item, showBadge: true);
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(61, "div");
        b.AddAttribute(62, "class", "explorer-footer");
        // Licence usage bars appear only once Shell.Usage has been loaded.
        if (Shell.Usage is { } usage)
        {
            b.OpenElement(63, "div");
            b.AddAttribute(64, "class", "explorer-usage");
            b.AddAttribute(65, "title", "Licence usage for the " + usage.Edition + " edition");
            b.OpenComponent<UsageBar>(66);
            b.AddComponentParameter(67, "Label", "Devices");
            b.AddComponentParameter(68, "Used", usage.EnabledDevices);
            b.AddComponentParameter(69, "Max", (int?)usage.MaxDevices);
            b.CloseComponent();
            b.OpenComponent<UsageBar>(70);
            b.AddComponentParameter(71, "Label", "Tags");
            b.AddComponentParameter(72, "Used", usage.LicensedTags);
            b.AddComponentParameter(73, "Max", usage.MaxTags);
            b.CloseComponent();
            b.CloseElement();
        }

        b.OpenElement(74, "div");
        b.AddAttribute(75, "class", "explorer-version");
        b.OpenElement(76, "span");
        b.AddContent(77, AppInfo.ProductLabel);
        b.CloseElement();
        if (Shell.License != null)
        {
            b.OpenElement(78, "span");
            b.AddAttribute(79, "class", "explorer-edition");
            b.AddContent(80, Shell.License.Edition);
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(81, "button");
        b.AddAttribute(82, "class", "explorer-collapse");
        b.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleCollapsed));
        // Title and chevron both flip with _collapsed so the button describes the action it will
        // take.
        b.AddAttribute(84, "title", _collapsed ? "Expand explorer" : "Collapse explorer");
        b.AddAttribute(85, "aria-label", "Toggle explorer");
        b.OpenComponent<Icon>(86);
        b.AddComponentParameter(87, "Name", _collapsed ? "chevron-right" : "chevron-left");
        b.AddComponentParameter(88, "Size", 16);
        b.CloseComponent();
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
    }

    private void RenderExplorerItem(RenderTreeBuilder b, NavEntry entry, bool showBadge)
    {
        // Active state comes from AppNav.Matches, not a plain string comparison with Path.
        bool active = AppNav.Matches(entry, Path);
        b.OpenElement(100, "a");
        b.AddAttribute(101, "href", entry.Href);
        b.AddAttribute(102, "class", "explorer-item " + (active ? "active" : ""));
        // A null value makes Blazor omit aria-current on inactive items.
        b.AddAttribute(103, "aria-current", active ? "page" : null);
        b.AddAttribute(104, "title", entry.Label);
        b.OpenComponent<Icon>(105);
        b.AddComponentParameter(106, "Name", entry.Icon);
        b.AddComponentParameter(107, "Size", 17);
        b.CloseComponent();
        b.OpenElement(108, "span");
        b.AddAttribute(109, "class", "explorer-label");
        b.AddContent(110, entry.Label);
        b.CloseElement();
        // Only section items are badged, and only when Badge returns a value for that href.
        if (showBadge && Badge(entry.Href) is { } badge)
        {
            b.OpenElement(111, "span");
            b.AddAttribute(112, "class", "explorer-badge " + badge.Css);
            b.AddAttribute(113, "title", badge.Title);
            b.AddContent(114, badge.Text);
            b.CloseElement();
        }
        b.CloseElement();
    }

    private void RenderMain(RenderTreeBuilder b)
    {
        b.OpenElement(120, "main");
        b.AddAttribute(121, "class", "eng-main");
        b.OpenComponent<StatusBanners>(122);
        b.CloseComponent();
        // Full-bleed paths skip the page header and use a different content class.
        if (IsFullBleed)
        {
            b.OpenElement(123, "div");
            b.AddAttribute(124, "class", "eng-content full-bleed");
            b.AddContent(125, Body);
            b.CloseElement();
        }
        else
        {
            b.OpenElement(126, "div");
            b.AddAttribute(127, "class", "eng-content");
            RenderPageHeader(b);
            b.AddContent(128, Body);
            b.CloseElement();
        }
        b.CloseElement();
    }

    private void RenderPageHeader(RenderTreeBuilder b)
    {
        var entry = Meta.Entry;
        // No header when the path matched no entry or when on the Engineering home itself.
        if (entry is null || entry.Href == "/engineering") return;

        b.OpenElement(130, "header");
        b.AddAttribute(131, "class", "page-header");
        b.OpenElement(132, "nav");
        b.AddAttribute(133, "class", "crumbs");
        b.AddAttribute(134, "aria-label", "Breadcrumb");
        b.AddMarkupContent(135, "<a href=\"/engineering\">Engineering</a>");
        if (Meta.Section is { } section)
        {
            b.OpenComponent<Icon>(136);
            b.AddComponentParameter(137, "Name", "chevron-right");
            b.AddComponentParameter(138, "Size", 12);
            b.CloseComponent();
            b.OpenElement(139, "span");
            b.AddContent(140, section.Title);
            b.CloseElement();
        }
        if (IsDetail)
        {
            b.OpenComponent<Icon>(141);
            b.AddComponentParameter(142, "Name", "chevron-right");
            b.AddComponentParameter(143, "Size", 12);
            b.CloseComponent();
            b.OpenElement(144, "a");
            b.AddAttribute(145, "href", entry.Href);
            b.AddContent(146, entry.Label);
            b.CloseElement();
        }
        b.CloseElement();

        // The title and optional description are shown only on an entry's own page, not on its
        // detail pages.
        if (!IsDetail)
        {
            b.OpenElement(147, "h1");
            b.AddAttribute(148, "class", "page-header-title");
            b.AddContent(149, entry.Label);
            b.CloseElement();
            if (!string.IsNullOrEmpty(entry.Description))
            {
                b.OpenElement(150, "p");
                b.AddAttribute(151, "class", "page-header-desc");
                b.AddContent(152, entry.Description);
                b.CloseElement();
            }
        }
        b.CloseElement();
    }

    /// <summary>
    /// An entry is shown only if its Feature, when set, is enabled and, when Roles is set, the user
    /// is in at least one role from the comma-separated list; a null _user fails every role check.
    /// </summary>
    private bool Visible(NavEntry e)
    {
        if (e.Feature is not null && !Shell.HasFeature(e.Feature)) return false;
        if (e.Roles is not null && !e.Roles.Split(',').Any(r => _user?.IsInRole(r) == true)) return false;
        return true;
    }

    private BadgeInfo? Badge(string href)
    {
        // Alarm entries never get a badge, whichever alarm path is used.
        if (href == "/alarms" || href == "/engineering/alarms") return null;
        // Device badge only when at least one device exists; e.g. total 5, online 3 gives "2
        // offline" styled bad, while online 5 gives a plain "5".
        if (href == "/devices" && Shell.Health is { DevicesTotal: > 0 } h)
        {
            return h.DevicesOnline >= h.DevicesTotal
                ? new BadgeInfo($"{h.DevicesTotal}", "", "Enabled devices, all communicating")
                : new BadgeInfo($"{h.DevicesTotal - h.DevicesOnline} offline", "bad", "Devices not communicating");
        }
        if (href == "/tags" && Shell.Usage is { } u)
            return new BadgeInfo(u.LicensedTags.ToString("N0"), "", "Licensed tags in the project");
        // The licence badge appears only while Licensed is false; Mode picks text and severity,
        // and any unlisted mode falls back to "Paused".
        if (href == "/license" && Shell.License is { Licensed: false } l)
        {
            BadgeInfo mode = l.Mode switch
            {
                "Trial" => new BadgeInfo($"{l.TrialDaysRemaining:0} d", "warn", "Evaluation days remaining"),
                "Grace" => new BadgeInfo("Grace", "warn", "Licence problem. Full operation continues during the grace period."),
                "Restricted" => new BadgeInfo("Locked", "bad", "Licence not valid. Engineering is locked; logging continues."),
                "TrialEnded" => new BadgeInfo("Ended", "bad", "Evaluation ended. Engineering is locked; logging continues."),
                _ => new BadgeInfo("Paused", "bad", "No valid licence. Logging is paused."),
            };
            return mode;
        }
        return null;
    }

    /// <summary>
    /// Css is appended to the badge's class list; an empty string keeps the default style.
    /// </summary>
    private record BadgeInfo(string Text, string Css, string Title);

    protected override async Task OnInitializedAsync()
    {
        // Handlers are attached before any await so ShellState changes during startup still
        // trigger a re-render; Dispose detaches them.
        Shell.Changed += OnShellChanged;
        Nav.LocationChanged += OnLocationChanged;
        if (AuthState is not null)
        {
            _user = (await AuthState).User;
            if (_user.Identity?.IsAuthenticated == true)
            {
                // The shell is started only for authenticated users; unauthenticated visitors get
                // no shell data.
                await Shell.StartAsync();
                // No project has a short-circuit for the whole workspace.
                if (Shell.NoProject) { Nav.NavigateTo("/projects"); return; }
                // Usage is refreshed with true here and with false, unawaited, on each later
                // navigation.
                await Shell.RefreshUsageAsync(true);
            }
        }

        // JS interop can throw when it is unavailable; any failure is swallowed and _collapsed
        // stays false.
        try
        {
            var collapsed = await JS.InvokeAsync<string?>("localStorage.getItem", "torroria.eng.collapsed");
            _collapsed = collapsed == "1";
        }
        catch { }
    }

    private async Task ToggleCollapsed()
    {
        // The flag flips before the storage write so the UI changes even if persisting fails.
        _collapsed = !_collapsed;
        try { await JS.InvokeVoidAsync("localStorage.setItem", "torroria.eng.collapsed", _collapsed ? "1" : "0"); } catch { }
    }

    private void OnShellChanged()
    {
        // Losing the project during the session redirects just as it does at startup, instead of
        // re-rendering.
        if (Shell.NoProject) { Nav.NavigateTo("/projects"); return; }
        // InvokeAsync marshals the re-render onto the renderer's context because the event can
        // fire from elsewhere.
        InvokeAsync(StateHasChanged);
    }

    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        // Closes the mobile drawer on every navigation; the usage refresh is fire-and-forget and
        // not awaited.
        _mobileOpen = false;
        _ = Shell.RefreshUsageAsync(false);
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Removes the handlers so services that may outlive this layout stop calling into it.
    /// </summary>
    public void Dispose()
    {
        Shell.Changed -= OnShellChanged;
        Nav.LocationChanged -= OnLocationChanged;
    }
}
