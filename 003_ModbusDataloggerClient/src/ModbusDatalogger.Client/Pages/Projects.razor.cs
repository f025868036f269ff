using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using ModbusDatalogger.Client.Components;
using ModbusDatalogger.Client.Layout;
using ModbusDatalogger.Client.Services;
using ModbusDatalogger.Contracts;

namespace ModbusDatalogger.Client.Pages;

/// <summary>
/// The project picker: the admin's landing after sign-in and where the workspaces send everyone when no
/// project is open, so it stands outside them. Admins create, open, rename and archive projects.
/// </summary>
[Route("/projects")]
[Layout(typeof(LoginLayout))]
[Authorize]
public partial class Projects
{
    [Inject] private ApiClient Api { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [CascadingParameter] private Task<AuthenticationState>? AuthState { get; set; }

    private ProjectListDto? _list;
    private bool _admin, _busy;
    private string? _alert, _restarting;
    private bool _alertOk;

    // create (no id) / rename dialog
    private CreateProjectRequest? _edit;
    private string? _editId, _editError;

    private ConfirmDialog _confirm = null!;

    protected override async Task OnInitializedAsync()
    {
        if (AuthState is not null) _admin = (await AuthState).User.IsInRole("Admin");
        await Load();
    }

    private void Alert(string? m, bool ok) { _alert = m; _alertOk = ok; }

    private async Task Load()
    {
        var r = await Api.GetProjectsAsync();
        if (r.Success) _list = r.Data ?? new();
        else Alert(r.Message ?? "The projects could not be read.", false);
    }

    private void NewProject() { _editId = null; _editError = null; _edit = new CreateProjectRequest(); }

    private void Rename(ProjectSummaryDto p)
    {
        _editId = p.Id; _editError = null;
        _edit = new CreateProjectRequest { Name = p.Name, Description = p.Description };
    }

    private async Task SaveEdit()
    {
        if (_edit is null) return;
        _busy = true;
        try
        {
            if (_editId is not null)
            {
                var u = await Api.UpdateProjectAsync(_editId, new UpdateProjectRequest { Name = _edit.Name, Description = _edit.Description });
                if (!u.Success) { _editError = u.Message; return; }
                _edit = null;
                await Load();
                return;
            }
            if (string.IsNullOrEmpty(_edit.CopyFromId)) _edit.CopyFromId = null;
            var r = await Api.CreateProjectAsync(_edit);
            if (!r.Success) { _editError = r.Message; return; }
            var name = _edit.Name;
            _edit = null;
            Alert(r.Message, true);
            if (r.Data?.Restarting == true) await WaitForRestart(r.Data.ProjectId, name);
            else await Load();
        }
        finally { _busy = false; }
    }

    private async Task Open(ProjectSummaryDto p)
    {
        if (!await _confirm.AskAsync("Open “" + p.Name + "”?",
                "The server restarts on this project. Logging, polling and every connected operator pause for a few seconds.", "Open"))
            return;
        _busy = true;
        try
        {
            var r = await Api.OpenProjectAsync(p.Id);
            if (!r.Success) { Alert(r.Message, false); return; }
            if (r.Data?.Restarting == true) await WaitForRestart(p.Id, p.Name);
            else Nav.NavigateTo("/", forceLoad: true);
        }
        finally { _busy = false; }
    }

    /// <summary>Polls until the restarted server runs the project, then reloads the app on it.</summary>
    private async Task WaitForRestart(string id, string name)
    {
        _restarting = name;
        StateHasChanged();
        for (var i = 0; i < 120; i++)
        {
            await Task.Delay(1000);
            try
            {
                if ((await Api.GetActiveProjectAsync())?.Data?.Id == id) { Nav.NavigateTo("/", forceLoad: true); return; }
            }
            catch (HttpRequestException) { /* still restarting */ }
        }
        _restarting = null;
        Alert("The server has not come back on the project within two minutes. Check that the service is running, then reload.", false);
    }

    private async Task Archive(ProjectSummaryDto p)
    {
        if (!await _confirm.AskAsync("Archive “" + p.Name + "”?",
                "The project leaves the list. Its folder is kept under projects/_deleted on the server.", "Archive", true))
            return;
        _busy = true;
        try
        {
            var r = await Api.DeleteProjectAsync(p.Id);
            Alert(r.Message, r.Success);
            await Load();
        }
        finally { _busy = false; }
    }
}
