/*
 * Gives administrators a report of upgrade activity: the most recent diagnostic entries whose
 * source is Upgrade, plus a flag, taken from the initializer's last report, telling whether the
 * current startup performed an upgrade.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Models.DTOs;

namespace ModbusDatalogger.Server.Controllers;

[ApiController]
[Route("api/system")]
[Authorize(Roles = "Admin")]
public class SystemController : ControllerBase
{
    /// <summary>
    /// What the last startup did, so the operator sees a clear
    /// "upgraded from vX to vY" note instead of a silent data-format change.
    /// </summary>
    [HttpGet("upgrade-report")]
    public async Task<ActionResult<ApiResponse<UpgradeReportDto>>> UpgradeReport(
        [FromServices] IDbContextFactory<AppDbContext> dbFactory,
        [FromServices] DatabaseInitializer init)
    {
        await using var db = await dbFactory.CreateDbContextAsync();

        // Newest first, capped at 500 entries; when an entry has no Message, its Event text is
        // shown instead.
        var notes = await db.DiagnosticLogEntries.AsNoTracking()
            .Where(d => d.Source == "Upgrade")
            .OrderByDescending(d => d.Timestamp)
            .Take(500)
            .Select(d => new UpgradeNoteDto
            {
                Timestamp = d.Timestamp,
                Level = d.Level,
                Message = d.Message ?? d.Event,
            })
            .ToListAsync();

        // The flag needs both an upgrade and at least one note, so an upgrade that recorded no
        // notes reads as false.
        var dto = new UpgradeReportDto
        {
            UpgradedThisStart = init.LastReport.Upgraded && init.LastReport.Notes.Count > 0,
            Notes = notes,
        };
        return Ok(ApiResponse<UpgradeReportDto>.Ok(dto));
    }
}

/// <summary>
/// Payload for the upgrade report; the note list defaults to empty rather than null.
/// </summary>
public class UpgradeReportDto
{
    public bool UpgradedThisStart { get; set; }
    public List<UpgradeNoteDto> Notes { get; set; } = new();
}

public class UpgradeNoteDto
{
    public DateTime Timestamp { get; set; }
    public string Level { get; set; } = "";
    public string Message { get; set; } = "";
}
