/*
 * Serves the report-preset API, where a preset is a named, per-user list of tag names with
 * aggregation settings that can be shared with all users. List returns the caller's own presets
 * plus shared ones, each with the names of schedules that reference it. Create and Update both go
 * through Save, which validates, checks sharing and edit rights, enforces unique names per owner,
 * normalises tags and persists the preset. Delete refuses while any schedule references the
 * preset. Changes to shared presets are written to the audit log, and each request opens its own
 * DbContext from the factory.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;
using System.Security.Claims;
using System.Text.Json;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Controllers;

[ApiController]
[Route("api/reports/presets")]
[Authorize]
[RuntimeOperation]
public class ReportPresetsController : ControllerBase
{
    /// <summary>
    /// Validate checks this against the count of non-blank entries, before Save trims and removes
    /// duplicates.
    /// </summary>
    internal const int MaxTags = 500;
    /// <summary>
    /// The empty string means no aggregation, and a null Aggregation is treated as it in both
    /// Validate and Save.
    /// </summary>
    private static readonly string[] Aggregations = { "", "1m", "5m", "15m", "1h", "1d" };
    private static readonly string[] Functions = { "avg", "min", "max", "sum", "count" };

    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IAuditLogService _audit;

    public ReportPresetsController(IDbContextFactory<AppDbContext> dbFactory, IAuditLogService audit)
    {
        _dbFactory = dbFactory;
        _audit = audit;
    }

    /// <summary>
    /// Falls back to an empty string when the name-identifier claim is missing, so owner
    /// comparisons then match an empty OwnerUserId.
    /// </summary>
    private string UserId => User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier) ?? "";
    private string UserName => User.Identity?.Name ?? "Unknown";
    /// <summary>
    /// Governs only whether a preset may be marked Shared; edit rights come from CanEdit.
    /// </summary>
    private bool CanShare => User.IsInRole("Admin") || User.IsInRole("Operator");

    [HttpGet]
    public async Task<ActionResult<ApiResponse<List<ReportPresetDto>>>> List()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var presets = await db.ReportPresets.AsNoTracking()
            .Where(p => p.OwnerUserId == UserId || p.Shared)
            .OrderBy(p => p.Name)
            .ToListAsync();
        // Which schedules deliver which preset — the "used by" list.
        var schedules = await db.ReportSchedules.AsNoTracking()
            .Where(s => s.PresetId != null)
            .Select(s => new { s.PresetId, s.Name })
            .ToListAsync();
        // Schedules are loaded in one query and matched to presets in memory, so each preset's
        // UsedBySchedules is a scan of that list.
        return Ok(ApiResponse<List<ReportPresetDto>>.Ok(presets.Select(p => ToDto(p,
            schedules.Where(s => s.PresetId == p.Id).Select(s => s.Name).ToList())).ToList(), "Success"));
    }

    [HttpPost]
    public Task<ActionResult<ApiResponse<ReportPresetDto>>> Create([FromBody] ReportPresetDto dto) => Save(null, dto);

    [HttpPut("{id:int}")]
    public Task<ActionResult<ApiResponse<ReportPresetDto>>> Update(int id, [FromBody] ReportPresetDto dto) => Save(id, dto);

    private async Task<ActionResult<ApiResponse<ReportPresetDto>>> Save(int? id, ReportPresetDto dto)
    {
        var err = Validate(dto);
        // Validation and business-rule failures return 200 with a Fail body, while missing or
        // forbidden presets use 404 and 403.
        if (err != null) return Ok(ApiResponse<ReportPresetDto>.Fail(err));
        // Checked only when Shared is requested, so anyone with edit rights can unshare a preset.
        if (dto.Shared && !CanShare)
            return Ok(ApiResponse<ReportPresetDto>.Fail("Only Operators and Admins can share a preset."));

        await using var db = await _dbFactory.CreateDbContextAsync();
        ReportPreset p;
        if (id is int existing)
        {
            p = await db.ReportPresets.FindAsync(existing);
            if (p == null) return NotFound(ApiResponse<ReportPresetDto>.Fail("Preset not found."));
            if (!CanEdit(p)) return StatusCode(403, ApiResponse<ReportPresetDto>.Fail("Only the owner or an Admin can change this preset."));
        }
        else
        {
            // Id stays 0 until SaveChangesAsync, which the duplicate-name check below relies on.
            p = new ReportPreset { OwnerUserId = UserId, OwnerName = UserName };
            db.ReportPresets.Add(p);
        }

        var name = dto.Name.Trim();
        var owner = p.OwnerUserId;
        // Names are unique per owner, not globally; on update the original owner is used, so an
        // Admin editing a shared preset is checked against that owner's names.
        if (await db.ReportPresets.AnyAsync(x => x.Id != p.Id && x.OwnerUserId == owner && x.Name == name))
            return Ok(ApiResponse<ReportPresetDto>.Fail("You already have a preset with that name."));

        p.Name = name;
        p.Shared = dto.Shared;
        // For example [" A", "a", ""] is stored as ["A"]: trimmed, blanks dropped, and later
        // case-insensitive duplicates removed, keeping the first.
        p.TagNamesJson = JsonSerializer.Serialize(dto.TagNames
            .Select(t => t.Trim()).Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList());
        p.ConnectionId = dto.ConnectionId;
        p.Aggregation = dto.Aggregation ?? "";
        p.AggregateFunction = dto.AggregateFunction;
        // For example -5 becomes 0 and 10000 becomes 9600.
        p.PeriodHours = Math.Clamp(dto.PeriodHours, 0, 9600);
        p.UpdatedAt = DateTime.UtcNow;
        // After this call a new preset has its database Id, which the audit entry and the schedule
        // query below need.
        await db.SaveChangesAsync();

        // A new shared preset is logged as shared and an update as updated; the tag count is from
        // the request, before duplicates were removed.
        if (p.Shared)
            await _audit.LogAsync(UserId, UserName, id == null ? "Report Preset Shared" : "Report Preset Updated",
                "Config", "ReportPreset", p.Id.ToString(), null, null,
                HttpContext.Connection.RemoteIpAddress?.ToString(), $"{p.Name}: {dto.TagNames.Count} tag(s)");

        var schedules = await db.ReportSchedules.AsNoTracking()
            .Where(s => s.PresetId == p.Id).Select(s => s.Name).ToListAsync();
        return Ok(ApiResponse<ReportPresetDto>.Ok(ToDto(p, schedules), "Preset saved."));
    }

    /// <summary>
    /// Returns the first failing rule's message, or null when the DTO passes every check.
    /// </summary>
    internal static string? Validate(ReportPresetDto dto)
    {
        if (string.IsNullOrWhiteSpace(dto.Name)) return "Give the preset a name.";
        if (dto.Name.Trim().Length > 100) return "Names are up to 100 characters.";
        var tags = dto.TagNames.Count(t => !string.IsNullOrWhiteSpace(t));
        if (tags == 0) return "Select at least one tag.";
        if (tags > MaxTags) return $"A preset holds at most {MaxTags} tags.";
        if (!Aggregations.Contains(dto.Aggregation ?? "")) return "Unknown aggregation.";
        if (!Functions.Contains(dto.AggregateFunction)) return "Unknown aggregate function.";
        return null;
    }

    [HttpDelete("{id:int}")]
    public async Task<ActionResult<ApiResponse>> Delete(int id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var p = await db.ReportPresets.FindAsync(id);
        if (p == null) return NotFound(ApiResponse.Fail("Preset not found."));
        if (!CanEdit(p)) return StatusCode(403, ApiResponse.Fail("Only the owner or an Admin can delete this preset."));

        // Deleting a preset a schedule delivers would silently break that schedule — refuse.
        var used = await db.ReportSchedules.AsNoTracking().Where(s => s.PresetId == id).Select(s => s.Name).ToListAsync();
        // With schedules A and B the message reads "Scheduled report(s) 'A', 'B' deliver this
        // preset. Change them first."
        if (used.Count > 0)
            return Ok(ApiResponse.Fail("Scheduled report(s) " + string.Join(", ", used.Select(n => $"'{n}'"))
                + $" deliver this preset. Change them first."));

        db.ReportPresets.Remove(p);
        await db.SaveChangesAsync();
        // The removed entity is still in memory, so its Shared flag and Name remain readable for
        // the audit entry.
        if (p.Shared)
            await _audit.LogAsync(UserId, UserName, "Report Preset Deleted", "Config", "ReportPreset", id.ToString(),
                null, null, HttpContext.Connection.RemoteIpAddress?.ToString(), p.Name);
        return Ok(ApiResponse.Ok("Preset deleted."));
    }

    /// <summary>
    /// Owners can always edit; Admins can edit only shared presets, so another user's private
    /// preset is off-limits even to them.
    /// </summary>
    private bool CanEdit(ReportPreset p) => p.OwnerUserId == UserId || (p.Shared && User.IsInRole("Admin"));

    /// <summary>
    /// Mine and CanEdit depend on the current caller, and a stored JSON null yields an empty tag
    /// list.
    /// </summary>
    private ReportPresetDto ToDto(ReportPreset p, List<string> usedBy) => new()
    {
        Id = p.Id, Name = p.Name, Shared = p.Shared,
        TagNames = JsonSerializer.Deserialize<List<string>>(p.TagNamesJson) ?? new List<string>(),
        ConnectionId = p.ConnectionId, Aggregation = p.Aggregation,
        AggregateFunction = p.AggregateFunction, PeriodHours = p.PeriodHours,
        OwnerName = p.OwnerName, Mine = p.OwnerUserId == UserId, CanEdit = CanEdit(p),
        UsedBySchedules = usedBy
    };
}
