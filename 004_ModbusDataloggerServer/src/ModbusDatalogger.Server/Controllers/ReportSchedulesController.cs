/*
 * Exposes HTTP endpoints to list, save, delete and immediately run report schedules, each a thin
 * pass-through to IReportSchedulerService. Any authenticated caller can list. Saving, deleting and
 * running also need the Admin or Operator role, on top of the class-level authorization and
 * feature requirement. The save and delete calls pass the caller's identity and address to the
 * service along with the data.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Controllers;

/// <summary>
/// CRUD + on-demand execution for scheduled report deliveries.
/// </summary>
[ApiController]
[Route("api/reports/schedules")]
[Authorize]
[RequireFeature(ModbusDatalogger.Licensing.Feature.ScheduledReports)]
public class ReportSchedulesController : ControllerBase
{
    private readonly IReportSchedulerService _scheduler;

    public ReportSchedulesController(IReportSchedulerService scheduler) => _scheduler = scheduler;

    /// <summary>List schedules.</summary>
    [HttpGet]
    public async Task<ActionResult<ApiResponse<List<ReportSchedule>>>> GetAll() =>
        Ok(ApiResponse<List<ReportSchedule>>.Ok(await _scheduler.GetSchedulesAsync()));

    /// <summary>Create or update a schedule.</summary>
    [HttpPut]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse<ReportSchedule>>> Save(
        [FromBody] ReportSchedule schedule)
    {
        // Missing claims fall back to placeholder identity strings instead of failing the request,
        // and the IP stays null when the connection reports no remote address.
        var userId = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "UNKNOWN";
        var userName = User.Identity?.Name ?? "Unknown";
        var ip = HttpContext.Connection.RemoteIpAddress?.ToString();
        var saved = await _scheduler.SaveScheduleAsync(schedule, userId, userName, ip);
        return Ok(ApiResponse<ReportSchedule>.Ok(saved, "Schedule saved"));
    }

    /// <summary>Delete a schedule.</summary>
    [HttpDelete("{id:int}")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse>> Delete(int id)
    {
        var userId = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "UNKNOWN";
        var userName = User.Identity?.Name ?? "Unknown";
        var ip = HttpContext.Connection.RemoteIpAddress?.ToString();
        await _scheduler.DeleteScheduleAsync(id, userId, userName, ip);
        return Ok(ApiResponse.Ok("Schedule deleted"));
    }

    /// <summary>Run a schedule immediately.</summary>
    [HttpPost("{id:int}/run")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse>> RunNow(int id)
    {
        // A failed run still answers HTTP 200, with the outcome and the service's message carried
        // in the response envelope, so clients must check the envelope rather than the status
        // code.
        var (ok, message) = await _scheduler.RunAsync(id);
        return Ok(ok ? ApiResponse.Ok(message) : ApiResponse.Fail(message));
    }
}
