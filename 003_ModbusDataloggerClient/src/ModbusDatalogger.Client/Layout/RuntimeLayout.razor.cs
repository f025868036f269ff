using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Routing;
using ModbusDatalogger.Client.Services;

namespace ModbusDatalogger.Client.Layout
{
    /// <summary>
    /// Operator workspace shell: brand row + runtime nav + status area, with the loaded project's
    /// alarm banner and status banners, over the workspace body.
    /// </summary>
    public partial class RuntimeLayout : IDisposable
    {
        [Inject] private NavigationManager Nav { get; set; } = default!;
        [Inject] private ShellState Shell { get; set; } = default!;
        [CascadingParameter] private Task<AuthenticationState>? AuthState { get; set; }

        private string Path => AppNav.Normalize(Nav.ToBaseRelativePath(Nav.Uri));

        protected override async Task OnInitializedAsync()
        {
            Shell.Changed += OnShellChanged;
            Nav.LocationChanged += OnLocationChanged;

            bool authed = AuthState != null
                          && (await AuthState).User.Identity?.IsAuthenticated == true;
            if (authed)
            {
                await Shell.StartAsync();
                // No active project: land on the picker rather than an empty workspace.
                if (Shell.NoProject) Nav.NavigateTo("/projects");
            }
        }

        private void OnShellChanged()
        {
            if (Shell.NoProject) { Nav.NavigateTo("/projects"); return; }
            InvokeAsync(StateHasChanged);
        }

        private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
            => InvokeAsync(StateHasChanged);

        public void Dispose()
        {
            Shell.Changed -= OnShellChanged;
            Nav.LocationChanged -= OnLocationChanged;
        }
    }
}
