/*
 * Serves shift logbook pages under api/logbook and hands all page logic to LogbookService along
 * with an Actor built from the caller's claims and IP. Reads are open to any authenticated user.
 * Adding entries, handing over and accepting need Admin or Operator, while sign-off and checklist
 * edits need Admin. Handover and acceptance must pass e-signature verification first. Sign-off
 * chains prepare, sign and complete, so a review is recorded only for the hash that was signed.
 * Failures come back as HTTP 200 with a failed ApiResponse, except a missing page in Get, which
 * returns 404.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Services;
using System.Security.Claims;

namespace ModbusDatalogger.Server.Controllers;

[ApiController]
[Route("api/logbook")]
[Authorize]
[RuntimeOperation]
public class LogbookController : ControllerBase
{
    private readonly LogbookService _logbook;
    private readonly IESignatureService _esign;

    public LogbookController(LogbookService logbook, IESignatureService esign)
    {
        _logbook = logbook;
        _esign = esign;
    }

    /// <summary>
    /// Rebuilt from the current request on every access. A missing name-identifier claim becomes an
    /// empty string, and a missing name becomes "Unknown".
    /// </summary>
    private LogbookService.Actor Actor => new(
        User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "",
        User.Identity?.Name ?? "Unknown",
        HttpContext.Connection.RemoteIpAddress?.ToString());

    [HttpGet("current")]
    public async Task<ActionResult<ApiResponse<ShiftLogDto>>> Current()
        => Ok(ApiResponse<ShiftLogDto>.Ok(await _logbook.GetCurrentAsync()));

    [HttpGet("{id:long}")]
    public async Task<ActionResult<ApiResponse<ShiftLogDto>>> Get(long id)
    {
        var log = await _logbook.GetAsync(id);
        // A null page maps to 404 with a failure message, and any other result is wrapped in a
        // successful response.
        return log == null
            ? NotFound(ApiResponse<ShiftLogDto>.Fail("Logbook page not found."))
            : Ok(ApiResponse<ShiftLogDto>.Ok(log));
    }

    /// <summary>
    /// take defaults to 60 and status to null, and both go to ListAsync unchanged, so any limits or
    /// filter rules are applied by the service.
    /// </summary>
    [HttpGet]
    public async Task<ActionResult<ApiResponse<List<ShiftLogSummaryDto>>>> List(
        [FromQuery] int take = 60, [FromQuery] string? status = null)
        => Ok(ApiResponse<List<ShiftLogSummaryDto>>.Ok(await _logbook.ListAsync(take, status)));

    [HttpPost("{id:long}/entries")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse<ShiftLogEntryDto>>> AddEntry(long id, [FromBody] NewLogEntryRequest req)
    {
        // entry is dereferenced only when ok is true. On failure, msg carries the service's
        // reason.
        var (ok, msg, entry) = await _logbook.AddEntryAsync(id, req, Actor);
        return Ok(ok ? ApiResponse<ShiftLogEntryDto>.Ok(entry!, msg) : ApiResponse<ShiftLogEntryDto>.Fail(msg));
    }

    [HttpPost("{id:long}/handover")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse>> HandOver(long id, [FromBody] HandoverRequest req)
    {
        // VerifyAsync checks the signature from the request context, and its middle result is
        // discarded. A null error falls back to a generic message, and the handover is attempted
        // only after verification passes.
        var (gate, _, gateError) = await _esign.VerifyAsync(HttpContext);
        if (!gate) return Ok(ApiResponse.Fail(gateError ?? "Electronic signature required."));

        var (ok, msg) = await _logbook.HandOverAsync(id, req, Actor);
        return Ok(ok ? ApiResponse.Ok(msg) : ApiResponse.Fail(msg));
    }

    [HttpPost("{id:long}/accept")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse>> Accept(long id, [FromBody] AcceptHandoverRequest req)
    {
        // Applies the same verification as handover before the acceptance reaches the service.
        var (gate, _, gateError) = await _esign.VerifyAsync(HttpContext);
        if (!gate) return Ok(ApiResponse.Fail(gateError ?? "Electronic signature required."));

        var (ok, msg) = await _logbook.AcceptAsync(id, req, Actor);
        return Ok(ok ? ApiResponse.Ok(msg) : ApiResponse.Fail(msg));
    }

    /// <summary>
    /// Supervisor review + signature, in three steps:
    ///   1. PrepareSignOffAsync validates the page and returns the record hash
    ///      to sign as the "Reviewed" item.
    ///   2. The e-signature ceremony applies the signature for exactly that hash.
    ///   3. Only after it succeeds does CompleteSignOffAsync record the review.
    /// </summary>
    [HttpPost("{id:long}/signoff")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse>> SignOff(long id, [FromBody] ShiftSignOffRequest req)
    {
        // Phase 1: validate and obtain the exact record hash.
        var (ok, msg, hash) = await _logbook.PrepareSignOffAsync(id);
        // A page that fails validation returns here, so no signature ceremony is started for it.
        if (!ok) return Ok(ApiResponse.Fail(msg));

        // Phase 2: the e-signature ceremony.
        var (signed, _, ceremonyError) = await _esign.SignAsync(
            HttpContext, "ShiftLog", id.ToString(), "Reviewed", hash!, always: true);
        // SignAsync receives the page id, the "Reviewed" item, the prepared hash and always: true.
        // If signing fails, the method returns before CompleteSignOffAsync, so no review is
        // recorded.
        if (!signed)
            return Ok(ApiResponse.Fail(ceremonyError ?? "The signature was not applied."));

        // Only a fully signed page is recorded as reviewed.
        var (done, msg2) = await _logbook.CompleteSignOffAsync(id, hash!, req.Comment, Actor);
        // The same hash that was signed is passed to CompleteSignOffAsync, but the service may
        // still refuse, and its message is then returned as a failure.
        return Ok(done ? ApiResponse.Ok(msg2) : ApiResponse.Fail(msg2));
    }

    /// <summary>Checklist for the new-page composer (any signed-in user can read).</summary>
    [HttpGet("settings")]
    public async Task<ActionResult<ApiResponse<LogbookSettingsDto>>> Settings()
    {
        // Only Checklist is filled in, and every other LogbookSettingsDto member keeps its default
        // value.
        var dto = new LogbookSettingsDto { Checklist = await _logbook.GetChecklistAsync() };
        return Ok(ApiResponse<LogbookSettingsDto>.Ok(dto));
    }

    [HttpPut("settings")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse>> SaveSettings([FromBody] LogbookSettingsDto dto)
    {
        // Only dto.Checklist is forwarded, together with the Actor, and the service's success flag
        // and message are passed straight back to the caller.
        var (ok, msg) = await _logbook.SaveChecklistAsync(dto.Checklist, Actor);
        return Ok(ok ? ApiResponse.Ok(msg) : ApiResponse.Fail(msg));
    }
}
