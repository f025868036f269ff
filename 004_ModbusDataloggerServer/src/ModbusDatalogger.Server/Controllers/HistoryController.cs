using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Controllers;

[ApiController]
[Route("api/history")]
[Authorize]
public class HistoryController : ControllerBase
{
    private readonly IHistorianQueryService _historian;

    public HistoryController(IHistorianQueryService historian) => _historian = historian;

    /// <summary>
    /// Bucketed series for charting: up to <paramref name="maxPoints"/> points per tag. Pass
    /// <paramref name="from"/>/<paramref name="to"/> for an absolute window, or omit them and give
    /// <paramref name="minutes"/> for a window ending now.
    /// </summary>
    [HttpGet("trend")]
    public async Task<ActionResult<ApiResponse<List<TrendSeriesDto>>>> Trend(
        [FromQuery] string tags, [FromQuery] DateTime? from, [FromQuery] DateTime? to,
        [FromQuery] int minutes = 60, [FromQuery] int maxPoints = 600)
    {
        var names = (tags ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (names.Length == 0)
            return Ok(ApiResponse<List<TrendSeriesDto>>.Fail("At least one tag is required."));

        var endUtc = (to ?? DateTime.UtcNow).ToUniversalTime();
        var startUtc = (from ?? endUtc.AddMinutes(-Math.Clamp(minutes, 1, 576000))).ToUniversalTime();
        if (endUtc - startUtc > TimeSpan.FromDays(400)) startUtc = endUtc.AddDays(-400); // bound the scan

        var series = await _historian.GetTrendAsync(names, startUtc, endUtc, maxPoints);
        return Ok(ApiResponse<List<TrendSeriesDto>>.Ok(series));
    }
}
