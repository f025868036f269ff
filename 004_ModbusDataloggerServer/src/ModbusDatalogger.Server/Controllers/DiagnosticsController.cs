/*
 * Serves read-only diagnostics over two authorized GET endpoints: a page of log entries chosen by
 * query-string filter fields, and system information at /system.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Controllers;

[ApiController]
[Route("api/diagnostics")]
[Authorize]
public class DiagnosticsController : ControllerBase
{
    private readonly IDiagnosticsService _diagnostics;

    public DiagnosticsController(IDiagnosticsService diagnostics) => _diagnostics = diagnostics;

    [HttpGet]
    public async Task<ActionResult<ApiResponse<DiagnosticLogPageDto>>> GetLogs([FromQuery] DiagnosticFilterDto filter)
    {
        // The filter is passed to the service unchanged, and its result is wrapped in a success
        // ApiResponse.
        var page = await _diagnostics.GetLogsAsync(filter);
        return Ok(ApiResponse<DiagnosticLogPageDto>.Ok(page));
    }

    [HttpGet("system")]
    public async Task<ActionResult<ApiResponse<SystemInfoDto>>> GetSystemInfo()
    {
        var info = await _diagnostics.GetSystemInfoAsync();
        return Ok(ApiResponse<SystemInfoDto>.Ok(info));
    }
}
