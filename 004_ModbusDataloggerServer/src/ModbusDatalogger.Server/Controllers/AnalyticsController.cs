/*
 * Serves statistics for one register tag over an optional date range, passing optional high and
 * low limits and a bucket count to the analytics service and wrapping its result.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Controllers;

[ApiController]
[Route("api/analytics")]
[Authorize]
public class AnalyticsController : ControllerBase
{
    private readonly IAnalyticsService _analytics;
    public AnalyticsController(IAnalyticsService analytics) { _analytics = analytics; }

    [HttpGet("register")]
    public async Task<ActionResult<ApiResponse<RegisterAnalyticsDto>>> GetRegister(
        [FromQuery] string tag, [FromQuery] DateTime? startDate, [FromQuery] DateTime? endDate,
        [FromQuery] double? highLimit, [FromQuery] double? lowLimit, [FromQuery] int buckets = 20)
    {
        // buckets defaults to 20 when omitted, and no argument is checked here before the call.
        var r = await _analytics.GetRegisterAnalyticsAsync(tag, startDate, endDate, highLimit, lowLimit, buckets);
        return Ok(ApiResponse<RegisterAnalyticsDto>.Ok(r));
    }
}
