/*
 * Serves HTTP endpoints for 3D SCADA scenes, each stored as a name plus a JSON document. Every
 * action opens its own short-lived database context from the factory, and reads use no-tracking
 * queries. A save validates the JSON, stops non-administrators from adding or changing script
 * actions, snapshots the previous version to the revision store when something changed, then
 * writes and audits. The two DTO classes shape the list response and the full scene.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;
using ModbusDatalogger.Server.Scripting;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Controllers;

/// <summary>
/// 3D SCADA scenes. Gated by the Scada3d license feature.
/// </summary>
[ApiController]
[Route("api/scada3d")]
[Authorize]
[RequireFeature(ModbusDatalogger.Licensing.Feature.Scada3d)]
public class Scada3dController : ControllerBase
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IAuditLogService _audit;

    public Scada3dController(IDbContextFactory<AppDbContext> dbFactory, IAuditLogService audit)
    {
        _dbFactory = dbFactory;
        _audit = audit;
    }

    /// <summary>Scene list and metadata.</summary>
    [HttpGet("scenes")]
    public async Task<ActionResult<ApiResponse<List<Scene3dSummaryDto>>>> GetScenes()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var list = await db.Scenes3d.AsNoTracking().OrderBy(s => s.Name)
            .Select(s => new Scene3dSummaryDto { Id = s.Id, Name = s.Name, UpdatedAt = s.UpdatedAt })
            .ToListAsync();
        return Ok(ApiResponse<List<Scene3dSummaryDto>>.Ok(list));
    }

    /// <summary>Load a scene with its JSON document.</summary>
    [HttpGet("scenes/{id:int}")]
    public async Task<ActionResult<ApiResponse<Scene3dDto>>> GetScene(int id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var s = await db.Scenes3d.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        // A missing scene returns 404 with the failure wrapped in the same response envelope the
        // other actions use.
        if (s == null) return NotFound(ApiResponse<Scene3dDto>.Fail("Scene not found"));
        return Ok(ApiResponse<Scene3dDto>.Ok(new Scene3dDto { Id = s.Id, Name = s.Name, Json = s.Json }));
    }

    /// <summary>Save (create/update) a scene document.</summary>
    [HttpPut("scenes")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse<Scene3dDto>>> SaveScene([FromBody] Scene3dDto dto)
    {
        // Replacing a null or blank name here also guarantees the later Trim calls never see null.
        if (string.IsNullOrWhiteSpace(dto.Name)) dto.Name = "Plant";
        // The parse only checks the JSON. A null payload is checked as "{}" and then stored as the
        // empty objects document. A failed check returns 200 with a failure envelope, not 400.
        try { System.Text.Json.JsonDocument.Parse(dto.Json ?? "{}"); }
        catch { return Ok(ApiResponse<Scene3dDto>.Fail("Scene payload is not valid JSON.")); }
        await using var db = await _dbFactory.CreateDbContextAsync();
        // An Id of zero or less creates a scene. A positive Id that matches no row also falls
        // through to creating a new scene with a fresh id.
        Scene3d? e = dto.Id > 0 ? await db.Scenes3d.FirstOrDefaultAsync(x => x.Id == dto.Id) : null;
        var json = dto.Json ?? "{\"objects\":[]}";
        var userName = User.Identity?.Name ?? "Unknown";

        // Operators may save the scene (layout / name) but must not be able to add or
        // change a script action — that is reserved for administrators.
        if (!User.IsInRole("Admin"))
        {
            var saved = ScriptDocuments.ScriptsOfScene(json);
            var existing = e != null ? ScriptDocuments.ScriptsOfScene(e.Json) ?? new List<string>() : new List<string>();
            // A null script list for the incoming document is rejected outright, while a null for
            // the stored document counts as having no scripts.
            if (saved == null || ScriptDocuments.AddsOrChangesScripts(saved, existing))
                return Ok(ApiResponse<Scene3dDto>.Fail("Only administrators can add or change scripts. Remove the new or edited script actions, or ask an administrator to save this scene."));
        }
        if (e == null)
        {
            e = new Scene3d();
            db.Scenes3d.Add(e);
        }
        else if (e.Name != dto.Name.Trim() || e.Json != json)
        {
            // The snapshot reads the entity's old name and JSON, so it must run before the
            // assignments below overwrite them.
            await RevisionStore.AddAsync(db, "scene", e.Id, e.Name,
                System.Text.Json.JsonSerializer.Serialize(
                    new Scene3dDto { Id = e.Id, Name = e.Name, Json = e.Json }, RevisionStore.Json), userName);
        }
        e.Name = dto.Name.Trim();
        e.Json = json;
        e.UpdatedAt = DateTime.UtcNow;
        // For a new scene the generated Id is assigned here, which the audit entry and the
        // response rely on.
        await db.SaveChangesAsync();

        // The audit runs after the commit, so an auditing failure leaves the scene already saved.
        await _audit.LogAsync(User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "UNKNOWN", userName,
            $"3D Scene Saved: {e.Name}", "Config", "Scene3d", e.Id.ToString(),
            ip: HttpContext.Connection.RemoteIpAddress?.ToString());
        return Ok(ApiResponse<Scene3dDto>.Ok(new Scene3dDto { Id = e.Id, Name = e.Name, Json = e.Json }, "Scene saved"));
    }

    /// <summary>Delete a scene.</summary>
    [HttpDelete("scenes/{id:int}")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse>> DeleteScene(int id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var s = await db.Scenes3d.FirstOrDefaultAsync(x => x.Id == id);
        // An unknown id still reports "Scene deleted"; deletions write neither a revision nor an
        // audit entry.
        if (s != null) { db.Scenes3d.Remove(s); await db.SaveChangesAsync(); }
        return Ok(ApiResponse.Ok("Scene deleted"));
    }
}

/// <summary>Scene list item.</summary>
public class Scene3dSummaryDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public DateTime UpdatedAt { get; set; }
}

/// <summary>Scene with its JSON payload.</summary>
public class Scene3dDto
{
    public int Id { get; set; }
    /// <summary>
    /// These defaults apply when the request body omits the fields.
    /// </summary>
    public string Name { get; set; } = "Plant";
    public string Json { get; set; } = "{\"objects\":[]}";
}
