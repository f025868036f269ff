using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace ModbusDatalogger.Client.Pages;

/// <summary>This route now forwards to the Devices workspace so old bookmarks and links
/// keep working.</summary>
[Authorize]
[Route("/configuration")]
public class Configuration : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = null!;

    protected override void OnInitialized() => Nav.NavigateTo("/devices", false, true);
}
