using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Licensing;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Scripting;
using ModbusDatalogger.Server.Services;
using System.Security.Claims;

namespace ModbusDatalogger.Server.Controllers;

/// <summary>
/// The HMI screen builder’s backend. Reading screens is for everyone signed in;
/// saving and deleting screens and writing values needs the Admin or Operator role.
/// </summary>
[ApiController]
[Route("api/hmi")]
[Authorize]
[RequireFeature(Feature.Hmi)]
public class HmiController : ControllerBase
{
    private readonly IHmiService _hmi;
    private readonly ITagWriteService _writes;
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IAuditLogService _audit;
    private readonly ILogger<HmiController> _logger;

    /// <summary>The most writes one batch may carry. A batch is ONE electronic
    /// signature for many writes, sent in order and stopped at the first failure.</summary>
    public const int MaxBatchWrites = 20;

    public HmiController(IHmiService hmi, ITagWriteService writes, IDbContextFactory<AppDbContext> dbFactory,
        IAuditLogService audit, ILogger<HmiController> logger)
    {
        _hmi = hmi;
        _writes = writes;
        _dbFactory = dbFactory;
        _audit = audit;
        _logger = logger;
    }

    [HttpGet("screens")]
    public async Task<ActionResult<ApiResponse<List<HmiScreenSummaryDto>>>> GetScreens()
        => Ok(ApiResponse<List<HmiScreenSummaryDto>>.Ok(await _hmi.GetScreensAsync()));

    /// <summary>The screen a Viewer lands on – the Home one, else the first.</summary>
    [HttpGet("screens/home")]
    public async Task<ActionResult<ApiResponse<HmiScreenDto>>> GetHome()
    {
        var screen = await _hmi.GetHomeScreenAsync();
        return Ok(ApiResponse<HmiScreenDto>.Ok(screen ?? new HmiScreenDto(), screen is null ? "No screens" : "OK"));
    }

    [HttpGet("screens/{id:int}")]
    public async Task<ActionResult<ApiResponse<HmiScreenDto>>> GetScreen(int id)
    {
        var screen = await _hmi.GetScreenAsync(id);
        return screen is null ? NotFound(ApiResponse<HmiScreenDto>.Fail("Screen not found")) : Ok(ApiResponse<HmiScreenDto>.Ok(screen));
    }

    /// <summary>Save a screen. ADDING or CHANGING a script requires the Admin role;
    /// other users may still rearrange screens and change other actions.</summary>
    [HttpPut("screens")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse<HmiScreenDto>>> SaveScreen([FromBody] HmiScreenDto dto)
    {
        var userName = User.Identity?.Name ?? "Unknown";

        if (!User.IsInRole("Admin"))
        {
            var existing = dto.Id > 0 ? await _hmi.GetScreenAsync(dto.Id) : null;
            if (ScriptDocuments.AddsOrChangesScripts(ScriptDocuments.ScriptsOf(dto), ScriptDocuments.ScriptsOf(existing)))
            {
                return Ok(ApiResponse<HmiScreenDto>.Fail(
                    "Only administrators can add or change scripts. Remove the new or edited script actions, or ask an administrator to save this screen."));
            }
        }

        var result = await _hmi.SaveScreenAsync(dto, userName);
        if (!result.Success) return Ok(ApiResponse<HmiScreenDto>.Fail(result.Message));

        var screen = result.Data!;
        await _audit.LogAsync(
            User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "UNKNOWN", userName,
            $"HMI Screen Saved: {screen.Name}", "Config", "HmiScreen", screen.Id.ToString(),
            ip: HttpContext.Connection.RemoteIpAddress?.ToString());
        return Ok(ApiResponse<HmiScreenDto>.Ok(screen, "Screen saved"));
    }

    [HttpDelete("screens/{id:int}")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse>> DeleteScreen(int id)
    {
        await _hmi.DeleteScreenAsync(id);
        return Ok(ApiResponse.Ok("Screen deleted"));
    }

    /// <summary>A runtime OPERATION, not configuration: an Admin or Operator writes
    /// one tag value behind an electronic signature.</summary>
    [RuntimeOperation]
    [HttpPost("write")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse<HmiWriteResult>>> Write(
        [FromBody] HmiWriteRequest request, [FromServices] IESignatureService esign)
    {
        var (ok, signReason, error) = await esign.VerifyAsync(HttpContext);
        if (!ok) return Ok(ApiResponse<HmiWriteResult>.Fail(error!));

        var result = await _writes.WriteAsync(
            request.Tag, request.Value, Actor(signReason: signReason), null, HttpContext.RequestAborted, request.ConfigId);
        return Ok(result.Success
            ? ApiResponse<HmiWriteResult>.Ok(result, result.Verified ? "Write verified" : "Write sent, not verified")
            : ApiResponse<HmiWriteResult>.Fail(result.Message));
    }

    /// <summary>Several writes behind ONE e-signature, sent in order.
    /// Each write still authorises and audits exactly as a single write; the batch
    /// stops at the first failure, so a multi-step action never continues after a
    /// write it could not make.</summary>
    [RuntimeOperation]
    [HttpPost("write-batch")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse<List<HmiWriteResult>>>> WriteBatch(
        [FromBody] HmiWriteBatchRequest request, [FromServices] IESignatureService esign)
    {
        var writes = request.Writes ?? [];
        if (writes.Count == 0)
            return Ok(ApiResponse<List<HmiWriteResult>>.Fail("No writes given."));

        if (writes.Count > MaxBatchWrites)
            return Ok(ApiResponse<List<HmiWriteResult>>.Fail($"At most {MaxBatchWrites} writes per batch."));

        // ONE verification – the batch is ONE signature (the "one dialog, several writes" model).
        var (ok, signReason, error) = await esign.VerifyAsync(HttpContext);
        if (!ok) return Ok(ApiResponse<List<HmiWriteResult>>.Fail(error!));

        var source = string.IsNullOrWhiteSpace(request.Source) ? "batch" : request.Source.Trim();
        if (source.Length > 120) source = source[..120];   // it becomes part of an audit reason

        // Every member of the batch carries the SAME actor and signing reason.
        var actor = Actor(signReason: signReason);
        var results = new List<HmiWriteResult>();
        HmiWriteResult? failure = null;
        var n = 0;
        foreach (var item in writes)
        {
            n++;
            var result = await _writes.WriteAsync(item.Tag, item.Value, actor, $"{source} (write {n} of {writes.Count})", HttpContext.RequestAborted);
            results.Add(result);
            if (!result.Success) { failure = result; break; }
        }

        return Ok(new ApiResponse<List<HmiWriteResult>>
        {
            Success = failure is null,
            Data = results,
            Message = failure is null
                ? $"{results.Count} write(s) sent" + (results.All(r => r.Verified) ? " and verified" : "")
                : $"Write {results.Count} of {writes.Count} failed: {failure.Message}"
                  + (results.Count < writes.Count ? $" The remaining {writes.Count - results.Count} write(s) were not sent." : "")
        });
    }

    private WriteActor Actor(string? signReason) => new(
        User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "UNKNOWN",
        User.Identity?.Name ?? "Unknown",
        HttpContext.Connection.RemoteIpAddress?.ToString(),
        signReason);
}
