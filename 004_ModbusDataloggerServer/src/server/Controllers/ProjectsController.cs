/*
 * Manages the install's projects through a ProjectCatalog: listing them, reporting the running
 * one, and creating, renaming, deleting and opening them. The catalog separates the project the
 * server is running now (Running) from the stored entries (All, Find) and from the project marked
 * active with SetActive. Opening marks the chosen project active and, unless it is already the
 * running one, asks ProjectRuntime to restart the host. Create can chain into that same open path.
 * Each change is audited with the caller's id, name and IP. InvalidOperationException from the
 * catalog becomes a failed ApiResponse sent with HTTP 200.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Services;
using ModbusDatalogger.Server.Services.Projects;
using System.Security.Claims;

namespace ModbusDatalogger.Server.Controllers;

/// <summary>
/// Project management. Switching projects restarts the server on the chosen project,
/// so almost everything here is admin-only and runtime work is license-gated.
/// </summary>
[ApiController]
[Route("api/projects")]
[Authorize]
public class ProjectsController : ControllerBase
{
    private readonly ProjectCatalog _catalog;
    private readonly IAuditLogService _audit;
    private readonly Microsoft.Extensions.Hosting.IHostApplicationLifetime _lifetime;
    private readonly Microsoft.Extensions.Logging.ILogger<ProjectsController> _logger;

    public ProjectsController(ProjectCatalog catalog, IAuditLogService audit,
        Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime, Microsoft.Extensions.Logging.ILogger<ProjectsController> logger)
    { _catalog = catalog; _audit = audit; _lifetime = lifetime; _logger = logger; }

    /// <summary>
    /// These fallbacks keep audit entries writable when the claim or identity name is missing.
    /// </summary>
    private string UserId => User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "UNKNOWN";
    private string UserName => User.Identity?.Name ?? "Unknown";
    /// <summary>
    /// May be null when the connection has no remote address. It is passed to the audit log as it
    /// is.
    /// </summary>
    private string? Ip => HttpContext.Connection.RemoteIpAddress?.ToString();

    /// <summary>The install's projects with summary stats.</summary>
    [HttpGet]
    public ActionResult<ApiResponse<ProjectListDto>> List()
    {
        // Null when nothing is running. Summarize receives this id, and the ordering below uses
        // the IsActive value it sets.
        var running = _catalog.Running?.Id;
        // The active project sorts first. The rest are ordered newest first by last-opened time,
        // or by creation time if never opened. Example: A, opened two hours ago, and B, created
        // one hour ago and never opened, compare at one hour versus two, so B comes before A.
        var dto = new ProjectListDto
        {
            ActiveProjectId = running,
            Projects = _catalog.All
                .Select(p => _catalog.Summarize(p, running))
                .OrderByDescending(p => p.IsActive)
                .ThenByDescending(p => p.LastOpenedUtc ?? p.CreatedUtc)
                .ToList()
        };
        return Ok(ApiResponse<ProjectListDto>.Ok(dto));
    }

    /// <summary>Which project is running and since when — shown in the UI's project indicator.</summary>
    [HttpGet("active")]
    [RuntimeOperation]
    public ActionResult<ApiResponse<ActiveProjectDto>> Active() => Ok(ApiResponse<ActiveProjectDto>.Ok(new ActiveProjectDto
    {
        Id = _catalog.Running?.Id,
        Name = _catalog.Find(_catalog.Running?.Id ?? "")?.Name ?? _catalog.Running?.Name,
        StartedUtc = ProjectRuntime.StartedUtc
    }));

    [HttpPost]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse<OpenProjectResult>>> Create([FromBody] CreateProjectRequest req)
    {
        try
        {
            // The catalog builds the new entry, seeded from CopyFromId when one is given, and
            // throws InvalidOperationException for requests it rejects.
            var entry = _catalog.Create(req.Name, req.Description, UserName, req.CopyFromId);
            // The source name only shapes the audit wording. A null CopyFromId, or an id Find
            // cannot resolve, produces the "(empty)" text.
            var source = req.CopyFromId is null ? null : _catalog.Find(req.CopyFromId)?.Name;
            await _audit.LogAsync(UserId, UserName, "Project Created", "Config", "Project", entry.Id,
                null, null, Ip, source is null ? $"'{entry.Name}' (empty)" : $"'{entry.Name}' as a copy of '{source}'");

            var result = new OpenProjectResult { ProjectId = entry.Id };
            // If OpenCore throws here, the catch returns a failed response even though the project
            // was already created and audited.
            if (req.Open) result.Restarting = await OpenCore(entry.Id);
            return Ok(ApiResponse<OpenProjectResult>.Ok(result, $"Project '{entry.Name}' created"));
        }
        catch (InvalidOperationException ioe) { return Ok(ApiResponse<OpenProjectResult>.Fail(ioe.Message)); }
    }

    [HttpPut("{id}")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse<ProjectSummaryDto>>> Update(string id, [FromBody] UpdateProjectRequest req)
    {
        try
        {
            // The old name is read before Update changes the entry, so the audit records both the
            // old and the new name.
            var oldName = _catalog.Find(id)?.Name;
            var entry = _catalog.Update(id, req.Name, req.Description);
            await _audit.LogAsync(UserId, UserName, "Project Renamed", "Config", "Project", id,
                oldName, entry.Name, Ip, null);
            // Summarize is given the running id again, so the returned summary flags the project
            // as active the same way List does.
            return Ok(ApiResponse<ProjectSummaryDto>.Ok(_catalog.Summarize(entry, _catalog.Running?.Id)));
        }
        catch (InvalidOperationException ioe) { return Ok(ApiResponse<ProjectSummaryDto>.Fail(ioe.Message)); }
    }

    [HttpDelete("{id}")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse>> Delete(string id)
    {
        try
        {
            // The name is captured before deletion because Find cannot resolve it afterwards. An
            // unknown id falls back to the id itself.
            var name = _catalog.Find(id)?.Name ?? id;
            // This compares against the running project, not the project marked active, and
            // returns before the catalog is touched.
            if (_catalog.Running?.Id == id)
                return Ok(ApiResponse.Fail("The running project cannot be deleted. Open another project first."));

            _catalog.Delete(id);
            await _audit.LogAsync(UserId, UserName, "Project Deleted", "Config", "Project", id,
                null, null, Ip, $"'{name}' moved to projects/_deleted");
            return Ok(ApiResponse.Ok($"Project '{name}' deleted"));
        }
        catch (InvalidOperationException ioe) { return Ok(ApiResponse.Fail(ioe.Message)); }
    }

    /// <summary>Makes a project the one that runs at boot and restarts the server into it.</summary>
    [HttpPost("{id}/open")]
    [Authorize(Roles = "Admin")]
    [RuntimeOperation]
    public async Task<ActionResult<ApiResponse<OpenProjectResult>>> Open(string id)
    {
        try
        {
            // False means the project was already running, so the response reports that instead of
            // a restart.
            var willRestart = await OpenCore(id);
            return Ok(ApiResponse<OpenProjectResult>.Ok(
                new OpenProjectResult { ProjectId = id, Restarting = willRestart },
                willRestart ? "Opening project. The server is restarting." : "Project is already running"));
        }
        catch (InvalidOperationException ioe) { return Ok(ApiResponse<OpenProjectResult>.Fail(ioe.Message)); }
    }

    /// <summary>
    /// The switch itself: record the new active project, audit it, then request a restart
    /// so the server comes back serving the chosen project.
    /// </summary>
    private async Task<bool> OpenCore(string id)
    {
        // An unknown id throws here, before anything changes. Each caller's catch turns this into
        // a failed response.
        var entry = _catalog.Find(id) ?? throw new InvalidOperationException("Project not found.");

        // SetActive runs before the running check, so choosing the project that is already running
        // still records it as active.
        _catalog.SetActive(id);
        if (_catalog.Running?.Id == id)
            return false; // already the one running, so nothing restarts

        // The old value is the running project's name, the one being left, and the new value is
        // the chosen one. The audit is awaited before the restart request is made.
        await _audit.LogAsync(UserId, UserName, "Project Opened", "Config", "Project", id,
            _catalog.Running?.Name, entry.Name, Ip, "Server restarts on the selected project");

        // Returning true tells callers to report that the server is restarting.
        ProjectRuntime.RequestRestart(_lifetime, _logger);
        return true;
    }
}
