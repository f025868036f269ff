/*
 * Shows a live clock that a one-second timer refreshes, with an optional short date and the full
 * date in the title tooltip. Names and formats follow the current culture.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ModbusDatalogger.Client.Components.Shell;

public class ShellClock : ComponentBase, IDisposable
{
    [Parameter] public bool ShowDate { get; set; } = true;

    /// <summary>
    /// Set at construction, so the first render shows a time before the timer's first tick.
    /// </summary>
    private DateTime _now = DateTime.Now;
    private Timer? _timer;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "time");
        __builder.AddAttribute(1, "class", "shell-clock");
        __builder.AddAttribute(2, "title", _now.ToString("dddd d MMMM yyyy"));
        __builder.OpenElement(3, "span");
        __builder.AddAttribute(4, "class", "shell-clock-time");
        __builder.AddContent(5, _now.ToString("HH:mm:ss"));
        __builder.CloseElement();
        if (ShowDate)
        {
            __builder.OpenElement(6, "span");
            __builder.AddAttribute(7, "class", "shell-clock-date");
            __builder.AddContent(8, _now.ToString("dd MMM"));
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    /// <summary>
    /// The timer first fires after one second and then every second. Its callback runs off the
    /// dispatcher, so the update and re-render go through InvokeAsync.
    /// </summary>
    protected override void OnInitialized()
        => _timer = new Timer(_ => InvokeAsync(() => { _now = DateTime.Now; StateHasChanged(); }),
            null, 1000, 1000);

    public void Dispose() => _timer?.Dispose();
}
