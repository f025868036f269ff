/*
 * Exposes alarm state, rules, acknowledgement, shelving, KPIs and history over HTTP, and every
 * action requires an authenticated user and the Alarms feature. Reads of active alarms and
 * summaries go to the state service. Acknowledgements, rule changes, KPIs, history and exports go
 * to the alarm service. Actions that change something pass the caller's name-identifier claim,
 * user name and remote IP along with the request. Most outcomes, including failures from Ack and
 * Shelve, come back as HTTP 200 with success or failure carried in the ApiResponse body.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ModbusDatalogger.Licensing;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Services;
using System.Security.Claims;

namespace ModbusDatalogger.Server.Controllers;

[ApiController]
[Route("api/alarms")]
[Authorize]
[RequireFeature(Feature.Alarms)]
public class AlarmsController : ControllerBase
{
    private readonly IAlarmService _alarms;
    private readonly IAlarmStateService _state;

    public AlarmsController(IAlarmService alarms, IAlarmStateService state)
    {
        _alarms = alarms;
        _state = state;
    }

    [HttpGet("active")]
    public ActionResult<ApiResponse<List<ActiveAlarmDto>>> GetActive()
        => Ok(ApiResponse<List<ActiveAlarmDto>>.Ok(_state.GetActive()));

    [HttpGet("summary")]
    public ActionResult<ApiResponse<AlarmSummaryDto>> GetSummary()
        => Ok(ApiResponse<AlarmSummaryDto>.Ok(_state.GetSummary()));

    /// <summary>
    /// Only Admin or Operator may call this, and the body may be omitted, in which case the note
    /// passed on is null.
    /// </summary>
    [RuntimeOperation]
    [HttpPost("{ruleId:int}/ack")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse>> Ack(int ruleId, [FromBody] AckRequest? request)
    {
        // A missing claim falls back to "UNKNOWN" and a missing identity name to "Unknown", while
        // the IP string is null when the connection has no remote address.
        var userId = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "UNKNOWN";
        var username = User.Identity?.Name ?? "Unknown";
        var ip = HttpContext.Connection.RemoteIpAddress?.ToString();
        var ok = await _alarms.AckAsync(ruleId, userId, username, request?.Note, ip);
        // A false result from the service becomes a failure message, still sent with status 200.
        return Ok(ok ? ApiResponse.Ok("Acknowledged") : ApiResponse.Fail("No active alarm to acknowledge"));
    }

    [RuntimeOperation]
    [HttpPost("rules/{ruleId:int}/shelve")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse<AlarmRuleDto>>> Shelve(int ruleId, [FromBody] ShelveRequest request)
    {
        var userId = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "UNKNOWN";
        var username = User.Identity?.Name ?? "Unknown";
        var ip = HttpContext.Connection.RemoteIpAddress?.ToString();
        var res = await _alarms.ShelveAsync(ruleId, request.Minutes, userId, username, ip);
        // Null from the service means no rule with this id; otherwise the message depends on
        // Minutes, so 30 gives "Shelved for 30 min" while 0 or a negative value gives "Unshelved".
        return res == null
            ? Ok(ApiResponse<AlarmRuleDto>.Fail("Rule not found"))
            : Ok(ApiResponse<AlarmRuleDto>.Ok(res, request.Minutes > 0 ? $"Shelved for {request.Minutes} min" : "Unshelved"));
    }

    /// <summary>
    /// hours defaults to 24 when the query omits it and reaches the service unchanged.
    /// </summary>
    [HttpGet("kpi")]
    public async Task<ActionResult<ApiResponse<AlarmKpiDto>>> GetKpi([FromQuery] int hours = 24)
        => Ok(ApiResponse<AlarmKpiDto>.Ok(await _alarms.GetKpiAsync(hours)));

    [HttpGet("rules")]
    public async Task<ActionResult<ApiResponse<List<AlarmRuleDto>>>> GetRules()
    {
        var list = await _alarms.GetRulesAsync();
        return Ok(ApiResponse<List<AlarmRuleDto>>.Ok(list));
    }

    [HttpPut("rules")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse<AlarmRuleDto>>> SaveRule([FromBody] AlarmRuleDto dto)
    {
        // Only a model validation failure yields 400 here; otherwise the rule is saved with the
        // caller's identity.
        if (!ModelState.IsValid)
        {
            return BadRequest(ApiResponse<AlarmRuleDto>.Fail("Invalid alarm rule"));
        }

        var userId = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "UNKNOWN";
        var username = User.Identity?.Name ?? "Unknown";
        var ip = HttpContext.Connection.RemoteIpAddress?.ToString();
        var res = await _alarms.SaveRuleAsync(dto, userId, username, ip);
        return Ok(ApiResponse<AlarmRuleDto>.Ok(res, "Alarm rule saved"));
    }

    [HttpDelete("rules/{id:int}")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse>> DeleteRule(int id)
    {
        var userId = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "UNKNOWN";
        var username = User.Identity?.Name ?? "Unknown";
        var ip = HttpContext.Connection.RemoteIpAddress?.ToString();
        // The response text is fixed once the service call completes, and nothing it returns is
        // checked.
        await _alarms.DeleteRuleAsync(id, userId, username, ip);
        return Ok(ApiResponse.Ok("Alarm rule deleted"));
    }

    [HttpGet("history")]
    public async Task<ActionResult<ApiResponse<AlarmHistoryPageDto>>> GetHistory([FromQuery] AlarmFilterDto filter)
        => Ok(ApiResponse<AlarmHistoryPageDto>.Ok(await _alarms.GetHistoryAsync(filter)));

    [HttpGet("history/export")]
    public async Task<IActionResult> ExportHistory([FromQuery] AlarmFilterDto filter)
    {
        var bytes = await _alarms.ExportHistoryCsvAsync(filter);
        // The file name carries the current UTC time as yyyyMMdd_HHmmss, so exports made in
        // different seconds get distinct names.
        return File(bytes, "text/csv", $"AlarmHistory_{DateTime.UtcNow:yyyyMMdd_HHmmss}.csv");
    }
}
