/*
 * Shows the two workspace buttons only inside an AuthorizeView limited to the Admin and Operator
 * roles, and marks the active button from the current URL on each render. When it is initialized
 * and again on every LocationChanged event, it records the current path with ShellState under the
 * workspace that path belongs to. A click on the other workspace asks ShellState for that
 * workspace's last recorded path and navigates there. Dispose removes the event subscription that
 * OnInitializedAsync adds.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using ModbusDatalogger.Client.Services;

namespace ModbusDatalogger.Client.Components.Shell;

/// <summary>
/// Two-segment Runtime / Engineering switch. Portable across the app:
/// the current workspace is derived from the URL (so it stays in sync) and
/// <see cref="ShellState.RememberPathAsync"/> records the last page visited
/// in each workspace so the toggle can return to where the user left off.
/// Visible to Operators and Admins only — Viewer accounts never see it.
/// </summary>
public class WorkspaceSwitch : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ShellState Shell { get; set; } = default!;

    /// <summary>
    /// Computed again on every read, so a render after navigation picks up the new workspace
    /// without any stored field.
    /// </summary>
    private Workspace Current => ShellState.WorkspaceOf(Nav.ToBaseRelativePath(Nav.Uri));

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthorizeView>(0);
        builder.AddComponentParameter(1, "Roles", "Admin,Operator");
        // The buttons are built inside the Authorized fragment, so users without either role get
        // no markup at all.
        builder.AddAttribute(2, "Authorized", (RenderFragment<AuthenticationState>)(context => inner =>
        {
            inner.OpenElement(3, "div");
            inner.AddAttribute(4, "class", "ws-switch");
            inner.AddAttribute(5, "role", "tablist");
            inner.AddAttribute(6, "aria-label", "Workspace");

            inner.OpenElement(7, "button");
            inner.AddAttribute(8, "role", "tab");
            inner.AddAttribute(9, "aria-selected", Current == Workspace.Runtime);
            inner.AddAttribute(10, "class", "ws-opt ws-opt-runtime " + (Current == Workspace.Runtime ? "active" : ""));
            inner.AddAttribute(11, "title", "Runtime: operate the plant");
            inner.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Go(Workspace.Runtime)));
            inner.OpenComponent<Icon>(13);
            inner.AddComponentParameter(14, "Name", "monitor-play");
            inner.AddComponentParameter(15, "Size", 15);
            inner.CloseComponent();
            inner.AddMarkupContent(16, "<span>Runtime</span>");
            inner.CloseElement();
            inner.AddMarkupContent(17, "\n            ");

            inner.OpenElement(18, "button");
            inner.AddAttribute(19, "role", "tab");
            inner.AddAttribute(20, "aria-selected", Current == Workspace.Engineering);
            inner.AddAttribute(21, "class", "ws-opt ws-opt-eng " + (Current == Workspace.Engineering ? "active" : ""));
            inner.AddAttribute(22, "title", "Engineering: configure devices, tags, screens and alarms");
            inner.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Go(Workspace.Engineering)));
            inner.OpenComponent<Icon>(24);
            inner.AddComponentParameter(25, "Name", "wrench");
            inner.AddComponentParameter(26, "Size", 15);
            inner.CloseComponent();
            inner.AddMarkupContent(27, "<span>Engineering</span>");
            inner.CloseElement();

            inner.CloseElement();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // Subscribing before the first Remember means every later navigation is recorded too, not
        // only the initial page.
        Nav.LocationChanged += OnLocationChanged;
        await Remember();
    }

    /// <summary>
    /// Event handlers cannot return a Task, so the handler awaits Remember inside an async void
    /// method.
    /// </summary>
    private async void OnLocationChanged(object? sender, LocationChangedEventArgs e)
        => await Remember();

    private Task Remember()
    {
        var path = "/" + Nav.ToBaseRelativePath(Nav.Uri);
        return Shell.RememberPathAsync(ShellState.WorkspaceOf(path), path);
    }

    private async Task Go(Workspace target)
    {
        // Clicking the workspace already shown does nothing, so it never jumps away from the
        // current page.
        if (target == Current) return;
        Nav.NavigateTo(await Shell.LastPathAsync(target));
    }

    public void Dispose()
    {
        // Unsubscribes so NavigationManager stops calling Remember on this component after it
        // leaves the page.
        Nav.LocationChanged -= OnLocationChanged;
    }
}
