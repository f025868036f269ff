/*
 * Reports server health in two forms. A liveness probe checks only the database and answers 200 or
 * 503. An authorized /api/health summary combines database reachability, device connection state
 * from the polling service, tag quality counts from the tag registry, and the historian writer's
 * pending samples. Both paths use DbOk.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Historian;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Runtime;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Controllers;

/// <summary>
/// Health summary payload; every count is computed per request and none is stored.
/// </summary>
public class HealthDto
{
    public bool DatabaseOk { get; set; }
    public int DevicesTotal { get; set; }
    public int DevicesOnline { get; set; }
    public List<string> OfflineDevices { get; set; } = new();
    public int BadTags { get; set; }
    public int StaleTags { get; set; }
    public int BufferedSamples { get; set; }
    public DateTime ServerTimeUtc { get; set; }
}

[ApiController]
public class HealthController : ControllerBase
{
    private readonly IPollingControlService _polling;
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IHistorianWriter _buffer;

    public HealthController(IPollingControlService polling, IDbContextFactory<AppDbContext> dbFactory, IHistorianWriter buffer)
    {
        _polling = polling;
        _dbFactory = dbFactory;
        _buffer = buffer;
    }

    /// <summary>Unauthenticated liveness probe (by path, so it doesn't collide with the /api/health route).</summary>
    [HttpGet("/healthz")]
    [AllowAnonymous]
    public async Task<IActionResult> Liveness()
        => await DbOk() ? Ok("ok") : StatusCode(503, "database unavailable");

    [HttpGet("api/health")]
    [Authorize]
    public async Task<ActionResult<ApiResponse<HealthDto>>> Health()
    {
        // Copies the connections into one list, so the total, online and offline figures all come
        // from the same snapshot.
        var conns = _polling.Connections.Values.ToList();
        // TagRegistry is taken from the request's service provider instead of the constructor.
        var values = HttpContext.RequestServices.GetRequiredService<TagRegistry>().Snapshot(false);
        // Quality matches are exact, case-sensitive strings. BufferedSamples adds queued and
        // retry-backlog samples: 120 queued plus 30 awaiting retry reports 150.
        var dto = new HealthDto
        {
            DatabaseOk = await DbOk(),
            DevicesTotal = conns.Count,
            DevicesOnline = conns.Count(c => c.IsConnected),
            OfflineDevices = conns.Where(c => !c.IsConnected).Select(c => c.DeviceName).ToList(),
            BadTags = values.Count(v => v.Quality == "Bad"),
            StaleTags = values.Count(v => v.Quality == "Stale"),
            BufferedSamples = _buffer.Stats.QueueDepth + _buffer.Stats.RetryBacklog,
            ServerTimeUtc = DateTime.UtcNow
        };
        return Ok(ApiResponse<HealthDto>.Ok(dto));
    }

    /// <summary>
    /// Any exception while creating the context or connecting yields false, so callers report an
    /// unavailable database instead of failing the request. Each call opens and disposes its own
    /// context.
    /// </summary>
    private async Task<bool> DbOk()
    {
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            return await db.Database.CanConnectAsync();
        }
        catch { return false; }
    }
}
