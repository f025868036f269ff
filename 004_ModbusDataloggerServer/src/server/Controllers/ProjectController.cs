/*
 * Admin-only export and import of the whole project configuration as one JSON bundle. Export asks
 * the project service for a bundle, serializes it, writes an audit entry with its counts and
 * returns it as a timestamped file download. Import must pass e-signature verification first; it
 * then hands the bundle and the licensed connection limit to the project service and, only if that
 * returns, asks polling to restart. A failed verification or an InvalidOperationException from the
 * import comes back as HTTP 200 carrying a failed ApiResponse, not an error status.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Services;
using System.Security.Claims;
using System.Text.Json;

namespace ModbusDatalogger.Server.Controllers;

[ApiController]
[Route("api/project")]
[Authorize(Roles = "Admin")] // configuration import/export is Admin only
public class ProjectController : ControllerBase
{
    private readonly IProjectService _project;
    private readonly IFeatureGate _features;
    private readonly IPollingControlService _polling;
    private readonly IAuditLogService _audit;

    public ProjectController(IProjectService project, IFeatureGate features,
        IPollingControlService polling, IAuditLogService audit)
    {
        _project = project; _features = features; _polling = polling; _audit = audit;
    }

    /// <summary>Downloads the current project configuration as a .json bundle.</summary>
    [HttpGet("export")]
    public async Task<IActionResult> Export([FromQuery] bool includeSecrets = false)
    {
        var userName = User.Identity?.Name ?? "Unknown";
        var bundle = await _project.ExportAsync(includeSecrets, userName);
        // Serializes with the options object the project service exposes, not the serializer
        // defaults, so the file's JSON shape follows that service's settings.
        var json = JsonSerializer.SerializeToUtf8Bytes(bundle, _project.JsonOptions);

        // The audit detail records the connection, screen and alarm rule counts and whether
        // secrets went out. It is written after the bundle is built, so a failed export leaves no
        // entry.
        await _audit.LogAsync(
            User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "UNKNOWN", userName,
            "Project Exported", "Config", "Project", null, null, null,
            HttpContext.Connection.RemoteIpAddress?.ToString(),
            $"{bundle.Connections.Count} connections, {bundle.HmiScreens.Count} screens, " +
            $"{bundle.AlarmRules.Count} alarm rules; secrets {(includeSecrets ? "INCLUDED" : "excluded")}");

        // DateTime.Now is the server's local time, to the minute. A download at 14:05 local time
        // gets a name ending in -1405.json.
        var fileName = $"torroria-project-{DateTime.Now:yyyyMMdd-HHmm}.json";
        return File(json, "application/json", fileName);
    }

    /// <summary>
    /// Imports a bundle after e-signature verification, then requests a polling restart
    /// so the applied configuration takes over.
    /// </summary>
    [HttpPost("import")]
    [RequestSizeLimit(20_000_000)]
    public async Task<ActionResult<ApiResponse<ProjectImportResultDto>>> Import(
        [FromBody] ProjectImportRequest request, [FromServices] IESignatureService esign)
    {
        // Verification runs before anything is read or changed. When it fails, the import never
        // starts and the service's message goes straight back to the caller.
        var (ok, _, message) = await esign.VerifyAsync(HttpContext);
        if (!ok) return Ok(ApiResponse<ProjectImportResultDto>.Fail(message)); // message explains e-sig required

        var userId = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "UNKNOWN";
        var userName = User.Identity?.Name ?? "Unknown";
        var ip = HttpContext.Connection.RemoteIpAddress?.ToString();

        try
        {
            // The licensed connection limit is read on every request and passed in, so the import
            // service enforces it against the current license.
            var maxConnections = await _features.GetMaxConnectionsAsync();
            var result = await _project.ImportAsync(request, maxConnections, userId, userName, ip);

            // Restart polling so the applied configuration takes over cleanly.
            _polling.RequestRestart();

            return Ok(ApiResponse<ProjectImportResultDto>.Ok(result,
                $"Project imported: {result.Created} created, {result.Updated} updated, {result.Skipped} skipped"));
        }
        catch (InvalidOperationException ioe)
        {
            // InvalidOperationException from the limit lookup or the import is turned into a
            // failed response. Because it is thrown before RequestRestart, polling is not
            // restarted for a rejected import.
            return Ok(ApiResponse<ProjectImportResultDto>.Fail(ioe.Message));
        }
    }
}
