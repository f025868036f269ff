/*
 * Serves process reports to signed-in users: a list of available reports, a single report as JSON,
 * or a report rendered to PDF or Excel. Each single-report endpoint resolves its time window
 * through Window. It then builds the report through IProcessReportService with the caller's name
 * and the request-abort token, and returns 404 when the build yields null. The download endpoints
 * also load report settings for rendering and write an audit entry before sending the bytes.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ModbusDatalogger.Server.Helpers;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Services;
using System.Security.Claims;

namespace ModbusDatalogger.Server.Controllers;

[ApiController]
[Route("api/process-reports")]
[Authorize]
public class ProcessReportsController : ControllerBase
{
    private readonly IProcessReportService _reports;
    private readonly IReportSettingsService _settings;
    private readonly IAuditLogService _audit;

    public ProcessReportsController(IProcessReportService reports, IReportSettingsService settings,
        IAuditLogService audit)
    {
        _reports = reports;
        _settings = settings;
        _audit = audit;
    }

    [HttpGet]
    public async Task<ActionResult<ApiResponse<List<ProcessReportInfoDto>>>> List()
        => Ok(ApiResponse<List<ProcessReportInfoDto>>.Ok(await _reports.ListAsync()));

    [HttpGet("{key}")]
    public async Task<ActionResult<ApiResponse<ProcessReportDto>>> Get(string key,
        [FromQuery] DateTime? from, [FromQuery] DateTime? to)
    {
        var (f, t) = Window(from, to);
        var r = await _reports.BuildAsync(key, f, t, User.Identity?.Name ?? "Unknown", HttpContext.RequestAborted);
        // A null build result means the key did not resolve, so this endpoint returns an
        // ApiResponse.Fail message while the download endpoints return a bare 404.
        return r == null ? NotFound(ApiResponse<ProcessReportDto>.Fail($"Unknown report '{key}'.")) : Ok(ApiResponse<ProcessReportDto>.Ok(r));
    }

    [HttpGet("{key}/pdf")]
    public async Task<IActionResult> Pdf(string key, [FromQuery] DateTime? from, [FromQuery] DateTime? to)
    {
        var (f, t) = Window(from, to);
        var r = await _reports.BuildAsync(key, f, t, User.Identity?.Name ?? "Unknown", HttpContext.RequestAborted);
        if (r == null) return NotFound();
        var s = await _settings.GetAsync();
        var bytes = ProcessReportGenerator.Pdf(r, s);
        // The audit entry is written only after rendering has produced bytes, so a failed render
        // leaves no record.
        await AuditAsync("PDF", r);
        return File(bytes, "application/pdf", FileName(r, "pdf"));
    }

    [HttpGet("{key}/excel")]
    public async Task<IActionResult> Excel(string key, [FromQuery] DateTime? from, [FromQuery] DateTime? to)
    {
        var (f, t) = Window(from, to);
        var r = await _reports.BuildAsync(key, f, t, User.Identity?.Name ?? "Unknown", HttpContext.RequestAborted);
        if (r == null) return NotFound();
        var s = await _settings.GetAsync();
        var bytes = ProcessReportGenerator.Excel(r, s);
        await AuditAsync("Excel", r);
        return File(bytes, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", FileName(r, "xlsx"));
    }

    /// <summary>
    /// A missing "to" defaults to now and a missing "from" defaults to 24 hours before "to". For
    /// example, when only "to" is given as 12:00 UTC, the window runs from 12:00 the day before to
    /// 12:00.
    /// </summary>
    private static (DateTime, DateTime) Window(DateTime? from, DateTime? to)
    {
        var hi = Utc(to) ?? DateTime.UtcNow;
        var lo = Utc(from) ?? hi.AddHours(-24);
        return (lo, hi);
    }

    /// <summary>
    /// Local values are converted to UTC, while Unspecified values are taken as already UTC, so a
    /// query time without an offset such as 10:00 stays 10:00 UTC.
    /// </summary>
    private static DateTime? Utc(DateTime? t) => t.HasValue
        ? DateTime.SpecifyKind(t.Value, t.Value.Kind == DateTimeKind.Local ? DateTimeKind.Local : DateTimeKind.Utc).ToUniversalTime()
        : null;

    /// <summary>
    /// Builds names such as key_yyyyMMdd_HHmm-yyyyMMdd_HHmm.pdf from the report's own From and To,
    /// which already hold the resolved window.
    /// </summary>
    private static string FileName(ProcessReportDto r, string ext)
        => $"{r.Key}_{r.From:yyyyMMdd_HHmm}-{r.To:yyyyMMdd_HHmm}.{ext}";

    /// <summary>
    /// Records the caller's NameIdentifier claim, or "UNKNOWN", and an action such as "PDF Process
    /// Report Generated" against entity ProcessReport with the report key. It also logs the client
    /// IP and the title with the window in universal sortable format.
    /// </summary>
    private Task AuditAsync(string format, ProcessReportDto r) => _audit.LogAsync(
        User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "UNKNOWN", User.Identity?.Name ?? "Unknown",
        $"{format} Process Report Generated", "Report", "ProcessReport", r.Key,
        ip: HttpContext.Connection.RemoteIpAddress?.ToString(), details: $"{r.Title}: {r.From:u} to {r.To:u}");
}
