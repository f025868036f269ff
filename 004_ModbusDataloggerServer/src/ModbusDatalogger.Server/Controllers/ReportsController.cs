/*
 * Serves report data built by IReportService from the same ReportFilterDto query parameters in
 * several shapes: a time series for charts, a pivoted table, tag and connection lookup lists, and
 * Excel or PDF downloads. Report branding and default column settings are read and written through
 * IReportSettingsService. Reads and downloads need only an authenticated user, while saving
 * settings also needs the Admin or Operator role. Both download endpoints write an audit entry
 * through IAuditLogService once the file bytes have been produced.
 */
using System.Collections.Generic;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class ReportsController : ControllerBase
{
    private readonly IReportService _reportService;
    private readonly IReportSettingsService _settings;
    /// <summary>
    /// Used only by the two download endpoints, to record who generated which report and with which
    /// filters.
    /// </summary>
    private readonly IAuditLogService _audit;
    private readonly ILogger<ReportsController> _logger;

    public ReportsController(IReportService reportService, IReportSettingsService settings, IAuditLogService audit, ILogger<ReportsController> logger)
    {
        _reportService = reportService;
        _settings = settings;
        _audit = audit;
        _logger = logger;
    }

    /// <summary>Get historical time-series report data for chart visualization.</summary>
    [HttpGet("data")]
    public async Task<ActionResult<ApiResponse<ReportDataDto>>> GetData([FromQuery] ReportFilterDto filter)
    {
        var data = await _reportService.GetReportDataAsync(filter);
        return Ok(ApiResponse<ReportDataDto>.Ok(data));
    }

    /// <summary>Pivot report data for tabular view.</summary>
    [HttpGet("pivot")]
    public async Task<ActionResult<ApiResponse<ReportPivotDto>>> GetPivot([FromQuery] ReportFilterDto filter)
    {
        var pivot = await _reportService.GetReportPivotAsync(filter);
        return Ok(ApiResponse<ReportPivotDto>.Ok(pivot));
    }

    /// <summary>Get available tags to populate report configuration dropdowns.</summary>
    [HttpGet("tags")]
    public async Task<ActionResult<ApiResponse<List<string>>>> GetTags([FromQuery] int? connectionId)
    {
        var tags = await _reportService.GetAvailableTagsAsync(connectionId);
        return Ok(ApiResponse<List<string>>.Ok(tags));
    }

    /// <summary>Get available connections.</summary>
    [HttpGet("connections")]
    public async Task<ActionResult<ApiResponse<List<ReportConnectionDto>>>> GetConnections()
    {
        var connections = await _reportService.GetConnectionsAsync();
        return Ok(ApiResponse<List<ReportConnectionDto>>.Ok(connections));
    }

    /// <summary>Get report branding + default column preferences.</summary>
    [HttpGet("settings")]
    public async Task<ActionResult<ApiResponse<ReportSettingsDto>>> GetSettings()
    {
        var dto = await _settings.GetAsync();
        return Ok(ApiResponse<ReportSettingsDto>.Ok(dto));
    }

    /// <summary>Update report branding + default column preferences (admin/operator).</summary>
    [HttpPut("settings")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse<ReportSettingsDto>>> SaveSettings([FromBody] ReportSettingsDto dto)
    {
        // An invalid settings body gets a 400 carrying the API's failure envelope, before any
        // identity is read or anything is saved.
        if (!ModelState.IsValid)
        {
            return BadRequest(ApiResponse<ReportSettingsDto>.Fail("Invalid report settings"));
        }
        // Identity falls back to placeholder strings when claims are absent, and the IP is null
        // when the connection reports no remote address.
        var userId = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "UNKNOWN";
        var userName = User.Identity?.Name ?? "Unknown";
        var ip = HttpContext.Connection.RemoteIpAddress?.ToString();
        var saved = await _settings.SaveAsync(dto, userId, userName, ip);
        return Ok(ApiResponse<ReportSettingsDto>.Ok(saved, "Report settings saved"));
    }

    /// <summary>Generate and download Excel report.</summary>
    [HttpGet("excel")]
    public async Task<IActionResult> DownloadExcel([FromQuery] ReportFilterDto filter)
    {
        var userId = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "UNKNOWN";
        var userName = User.Identity?.Name ?? "Unknown";
        var ip = HttpContext.Connection.RemoteIpAddress?.ToString();

        // The bytes are generated before the audit call, so if generation throws, no audit entry
        // is written and the exception propagates.
        var bytes = await _reportService.GenerateExcelAsync(filter);

        // The audit detail joins tag names with commas, so TagNames of T1 and T2 gives "Tags:
        // T1,T2", and a null list gives an empty tag part instead of an exception.
        await _audit.LogAsync(
            userId, userName, "Excel Report Generated",
            "Report", null, null, null, null, ip,
            $"Filters: {filter.StartDate} to {filter.EndDate}, Tags: {string.Join(",", filter.TagNames ?? new List<string>())}");

        // The file name carries a UTC timestamp to the second, so two exports in the same second
        // get the same name.
        return File(bytes, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", $"ModbusReport_{DateTime.UtcNow:yyyyMMdd_HHmmss}.xlsx");
    }

    /// <summary>Generate and download PDF report.</summary>
    [HttpGet("pdf")]
    public async Task<IActionResult> DownloadPdf([FromQuery] ReportFilterDto filter)
    {
        var userId = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "UNKNOWN";
        var userName = User.Identity?.Name ?? "Unknown";
        var ip = HttpContext.Connection.RemoteIpAddress?.ToString();

        // Follows the same sequence as the Excel download: build the bytes, audit with the same
        // detail format, then return them as application/pdf.
        var bytes = await _reportService.GeneratePdfAsync(filter);

        await _audit.LogAsync(
            userId, userName, "PDF Report Generated",
            "Report", null, null, null, null, ip,
            $"Filters: {filter.StartDate} to {filter.EndDate}, Tags: {string.Join(",", filter.TagNames ?? new List<string>())}");

        return File(bytes, "application/pdf", $"ModbusReport_{DateTime.UtcNow:yyyyMMdd_HHmmss}.pdf");
    }
}
