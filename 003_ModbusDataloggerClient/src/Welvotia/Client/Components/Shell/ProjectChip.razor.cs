/*
 * Shows a link chip with the current project's name that leads to the project list. It re-renders
 * whenever the shared shell state raises Changed. It subscribes in OnInitialized and unsubscribes
 * in Dispose, so the shared state keeps no handler for a removed component.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using ModbusDatalogger.Client.Services;

namespace ModbusDatalogger.Client.Components.Shell;

public class ProjectChip : ComponentBase, IDisposable
{
    [Inject] private ShellState Shell { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        var project = Shell.Project;
        // Nothing is rendered when there is no project or its Id is null.
        if (project is { Id: not null })
        {
            __builder.OpenElement(0, "a");
            __builder.AddAttribute(1, "class", "project-chip");
            __builder.AddAttribute(2, "href", "/projects");
            __builder.AddAttribute(3, "title", "Project: " + project.Name + ". Click to switch or create a project.");
            __builder.OpenComponent<Icon>(4);
            __builder.AddComponentParameter(5, "Name", "folder");
            __builder.AddComponentParameter(6, "Size", 15);
            __builder.CloseComponent();
            __builder.AddMarkupContent(7, "\r\n        ");
            __builder.OpenElement(8, "span");
            __builder.AddContent(9, project.Name);
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }

    protected override void OnInitialized() => Shell.Changed += OnChanged;
    /// <summary>
    /// InvokeAsync moves the re-render onto the component's dispatcher, because the event may be
    /// raised from another context.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);
    public void Dispose() => Shell.Changed -= OnChanged;
}
