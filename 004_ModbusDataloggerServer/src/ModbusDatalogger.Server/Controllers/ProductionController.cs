/*
 * Serves the api/production HTTP endpoints by handing each request to the injected production
 * service and wrapping the result in an ApiResponse envelope. The catalogue sections (reasons,
 * shifts, calendar, products, parameters) share one shape. There is a read, plus an Admin-only
 * save and delete that also pass the caller's id, name and address to the service. Reads and saves
 * go through Run, which turns an ArgumentException into a failed envelope with status 200 rather
 * than an error status. Batch endpoints also use the e-signature service: starting checks a
 * signature first, while ending and reviewing sign the batch's record hash. The PDF endpoints
 * render reports the service builds.
 */
using System.Security.Claims;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Services;
using ModbusDatalogger.Server.Licensing;
using Microsoft.AspNetCore.Authorization;
using ModbusDatalogger.Licensing;
using Microsoft.AspNetCore.Mvc;

namespace ModbusDatalogger.Server.Controllers;

/// <summary>
/// Production-context REST surface: downtime reason catalogue, shift patterns,
/// production calendar, products, critical parameters, code-stop ("what did that
/// downtime event mean?") and the Pareto that drives it, plus shift reports and
/// batch records.
/// </summary>
[ApiController]
[Route("api/production")]
[Authorize]
[RequireFeature(Feature.Oee)]
public class ProductionController : ControllerBase
{
    /// <summary>
    /// The service that holds all production logic; apart from the signature, branding and alarm
    /// services injected per action, every endpoint delegates here.
    /// </summary>
    private readonly IProductionService _prod;
    public ProductionController(IProductionService prod) => _prod = prod;

    /// <summary>
    /// Falls back to "UNKNOWN" when the NameIdentifier claim is missing, so the service never
    /// receives a null id; note that UserName's fallback is cased differently.
    /// </summary>
    private string UserId => User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "UNKNOWN";
    private string UserName => User.Identity?.Name ?? "Unknown";
    /// <summary>
    /// Null when the connection has no remote address, so the service calls that take it must
    /// accept a null address.
    /// </summary>
    private string? Ip => HttpContext.Connection.RemoteIpAddress?.ToString();

    /// <summary>
    /// Awaits the action and returns its result with the given success message. Only
    /// ArgumentException is caught, so other exceptions leave this method unhandled. Clients must
    /// read the envelope's success flag, because a validation failure still arrives as HTTP 200.
    /// </summary>
    private async Task<ActionResult<ApiResponse<T>>> Run<T>(Func<Task<T>> action, string message = "Saved")
    {
        try
        {
            var r = await action();
            return Ok(ApiResponse<T>.Ok(r, message));
        }
        catch (ArgumentException ex)
        {
            // The exception message is passed to the client unchanged, so service-side validation
            // text is what the user sees.
            return Ok(ApiResponse<T>.Fail(ex.Message));
        }
    }

    // --- Downtime reasons --------------------------------------------------

    [HttpGet("reasons")]
    public Task<ActionResult<ApiResponse<List<DowntimeReasonDto>>>> Reasons() => Run(() => _prod.GetReasonsAsync(), "OK");

    [HttpPut("reasons")]
    [Authorize(Roles = "Admin")]
    public Task<ActionResult<ApiResponse<DowntimeReasonDto>>> SaveReason([FromBody] DowntimeReasonDto dto)
        => Run(() => _prod.SaveReasonAsync(dto, UserId, UserName, Ip), "Reason saved");

    /// <summary>
    /// Deletes call the service directly rather than through Run, so an ArgumentException here is
    /// not turned into a failed envelope.
    /// </summary>
    [HttpDelete("reasons/{id:int}")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse>> DeleteReason(int id)
    {
        await _prod.DeleteReasonAsync(id, UserId, UserName, Ip);
        return Ok(ApiResponse.Ok("Reason deleted"));
    }

    // --- Shifts ------------------------------------------------------------

    [HttpGet("shifts")]
    public Task<ActionResult<ApiResponse<List<ShiftDto>>>> Shifts() => Run(() => _prod.GetShiftsAsync(), "OK");

    [HttpPut("shifts")]
    [Authorize(Roles = "Admin")]
    public Task<ActionResult<ApiResponse<ShiftDto>>> SaveShift([FromBody] ShiftDto dto)
        => Run(() => _prod.SaveShiftAsync(dto, UserId, UserName, Ip), "Shift saved");

    [HttpDelete("shifts/{id:int}")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse>> DeleteShift(int id)
    {
        await _prod.DeleteShiftAsync(id, UserId, UserName, Ip);
        return Ok(ApiResponse.Ok("Shift deleted"));
    }

    // --- Calendar exceptions -----------------------------------------------

    [HttpGet("calendar")]
    public Task<ActionResult<ApiResponse<List<CalendarExceptionDto>>>> Calendar([FromQuery] int days = 60)
        => Run(() => _prod.GetExceptionsAsync(DateTime.UtcNow.AddDays(-days), DateTime.UtcNow.AddDays(days)), "OK");

    [HttpPut("calendar")]
    [Authorize(Roles = "Admin")]
    public Task<ActionResult<ApiResponse<CalendarExceptionDto>>> SaveException([FromBody] CalendarExceptionDto dto)
        => Run(() => _prod.SaveExceptionAsync(dto, UserId, UserName, Ip), "Calendar entry saved");

    [HttpDelete("calendar/{id:int}")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse>> DeleteException(int id)
    {
        await _prod.DeleteExceptionAsync(id, UserId, UserName, Ip);
        return Ok(ApiResponse.Ok("Calendar entry deleted"));
    }

    // --- Products -----------------------------------------------------------

    [HttpGet("products")]
    public Task<ActionResult<ApiResponse<List<ProductDto>>>> Products() => Run(() => _prod.GetProductsAsync(), "OK");

    [HttpPut("products")]
    [Authorize(Roles = "Admin")]
    public Task<ActionResult<ApiResponse<ProductDto>>> SaveProduct([FromBody] ProductDto dto)
        => Run(() => _prod.SaveProductAsync(dto, UserId, UserName, Ip), "Product saved");

    [HttpDelete("products/{id:int}")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse>> DeleteProduct(int id)
    {
        await _prod.DeleteProductAsync(id, UserId, UserName, Ip);
        return Ok(ApiResponse.Ok("Product deleted"));
    }

    // --- Critical parameters ------------------------------------------------

    [HttpGet("parameters")]
    public Task<ActionResult<ApiResponse<List<CriticalParameterDto>>>> Parameters() => Run(() => _prod.GetParametersAsync(), "OK");

    [HttpPut("parameters")]
    [Authorize(Roles = "Admin")]
    public Task<ActionResult<ApiResponse<CriticalParameterDto>>> SaveParameter([FromBody] CriticalParameterDto dto)
        => Run(() => _prod.SaveParameterAsync(dto, UserId, UserName, Ip), "Parameter saved");

    [HttpDelete("parameters/{id:int}")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse>> DeleteParameter(int id)
    {
        await _prod.DeleteParameterAsync(id, UserId, UserName, Ip);
        return Ok(ApiResponse.Ok("Parameter deleted"));
    }

    // --- Stop coding + Pareto ----------------------------------------------

    [RuntimeOperation]
    [HttpPost("downtime/code")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse>> CodeStop([FromBody] CodeStopRequest req)
    {
        // Handled by hand rather than through Run because this action returns the untyped
        // ApiResponse with no data.
        try
        {
            await _prod.CodeStopAsync(req, UserId, UserName, Ip);
            // A request with a null ReasonId still goes to the service; here it only selects the
            // "Coding cleared" message instead of "Stop coded".
            return Ok(ApiResponse.Ok(req.ReasonId == null ? "Coding cleared" : "Stop coded"));
        }
        catch (ArgumentException ex)
        {
            return Ok(ApiResponse.Fail(ex.Message));
        }
    }

    /// <summary>
    /// The window always ends now and is clamped to between 1 and 744 hours; for example hours=0
    /// gives a 1-hour window and hours=1000 gives 744 hours.
    /// </summary>
    [HttpGet("pareto")]
    public Task<ActionResult<ApiResponse<ParetoDto>>> Pareto([FromQuery] int hours = 24)
        => Run(() => _prod.GetParetoAsync(DateTime.UtcNow.AddHours(-Math.Clamp(hours, 1, 744)), DateTime.UtcNow), "OK");

    // --- Shift-boundary report ---------------------------------------------

    [HttpGet("shift-report")]
    public Task<ActionResult<ApiResponse<ShiftReportDto>>> ShiftReport([FromQuery] string? date)
    {
        // A missing or unparseable date does not cause an error: it falls back to the date
        // ProductionCalendar.LocalDateOf derives from the current UTC time, so "date=abc" returns
        // today's report.
        var d = DateOnly.TryParse(date, out var p) ? p : ProductionCalendar.LocalDateOf(DateTime.UtcNow);
        return Run(() => _prod.GetShiftReportAsync(d), "OK");
    }

    [HttpGet("shift-report/pdf")]
    public async Task<IActionResult> ShiftReportPdf([FromQuery] string? date, [FromServices] IReportSettingsService branding)
    {
        // Same date fallback as the JSON report; this action does not go through Run, so service
        // exceptions are not converted into an envelope.
        var d = DateOnly.TryParse(date, out var p) ? p : ProductionCalendar.LocalDateOf(DateTime.UtcNow);
        var report = await _prod.GetShiftReportAsync(d);
        var bytes = ModbusDatalogger.Server.Helpers.ProductionReportGenerator.ShiftReport(report, await branding.GetAsync());
        // The download name is built from the report's own Date rather than the raw query string.
        return File(bytes, "application/pdf", $"ShiftReport_{report.Date}.pdf");
    }

    // --- Batch record ------------------------------------------------------

    [HttpGet("batches")]
    public Task<ActionResult<ApiResponse<List<BatchDto>>>> Batches([FromQuery] string? search, [FromQuery] string? status, [FromQuery] int take = 100)
        => Run(() => _prod.GetBatchesAsync(search, status, take), "OK");

    /// <summary>
    /// The service may return no batch, which Run wraps as a successful envelope with null data
    /// rather than a failure.
    /// </summary>
    [HttpGet("batches/running")]
    public Task<ActionResult<ApiResponse<BatchDto?>>> Running() => Run(() => _prod.GetRunningBatchAsync(), "OK");

    [HttpGet("batches/{id:long}")]
    public async Task<ActionResult<ApiResponse<BatchDto>>> Batch(long id)
    {
        // A missing batch yields a failed envelope with status 200, whereas BatchReport answers
        // the same case with 404.
        var b = await _prod.GetBatchAsync(id, includeLive: true);
        return b == null ? Ok(ApiResponse<BatchDto>.Fail("Batch not found")) : Ok(ApiResponse<BatchDto>.Ok(b, "Success"));
    }

    [RuntimeOperation]
    [HttpPost("batches")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse<BatchDto>>> StartBatch([FromBody] BatchStartRequest req, [FromServices] IESignatureService esign)
    {
        // The signature is checked before the service is called, so a rejected check leaves no
        // batch started.
        var (granted, _, err) = await esign.VerifyAsync(HttpContext);
        if (!granted) return Ok(ApiResponse<BatchDto>.Fail(err));
        return await Run(() => _prod.StartBatchAsync(req, UserId, UserName, Ip), "Batch started");
    }
    [RuntimeOperation]
    [HttpPost("batches/{id:long}/end")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse<BatchDto>>> EndBatch(long id, [FromBody] BatchEndRequest req, [FromServices] IESignatureService esign)
    {
        // The signer is checked before the batch is closed, so a rejected signer leaves the batch
        // open.
        var (signerOk, serr) = await esign.VerifySignerAsync(HttpContext);
        if (!signerOk) return Ok(ApiResponse<BatchDto>.Fail(serr));
        try
        {
            var batch = await _prod.EndBatchAsync(id, req, UserId, UserName, Ip);
            // Completing *is* the signing act (21 CFR 11.50): sign the final record hash.
            var (signed, _, signErr) = await esign.SignAsync(HttpContext, "Batch", id.ToString(),
                req.Abort ? "Aborted" : "Performed", batch.RecordHash, always: true);
            // At this point the close has already taken effect, so a signing failure leaves the
            // batch closed but unsigned and the message tells the user to sign it from the batch
            // record.
            if (!signed)
                return Ok(ApiResponse<BatchDto>.Fail("Batch closed but the signature was not applied: " + signErr +
                    " Sign it from the batch record."));
            // Reloaded after signing so the response carries the applied signature; the
            // null-forgiving operator relies on the batch that was just closed still being found.
            var final = await _prod.GetBatchAsync(id, includeLive: false);
            return Ok(ApiResponse<BatchDto>.Ok(final!, req.Abort ? "Batch aborted" : "Batch completed and signed"));
        }
        catch (ArgumentException ex) { return Ok(ApiResponse<BatchDto>.Fail(ex.Message)); }
    }

    [RuntimeOperation]
    [HttpPost("batches/{id:long}/review")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse<BatchDto>>> ReviewBatch(long id, [FromBody] BatchReviewRequest req, [FromServices] IESignatureService esign)
    {
        try
        {
            // The hash is read from the record before the review is stored, and the signature is
            // applied first. If signing fails, ReviewBatchAsync is never called and the review is
            // not recorded.
            var (_, recordHash) = await _prod.GetBatchRecordAsync(id);
            var (signed, _, signErr) = await esign.SignAsync(HttpContext, "Batch", id.ToString(),
                req.Approve ? "Approved" : "Rejected", recordHash, always: true);
            if (!signed) return Ok(ApiResponse<BatchDto>.Fail(signErr));
            await _prod.ReviewBatchAsync(id, req, UserId, UserName, Ip);
            var fresh = await _prod.GetBatchAsync(id, includeLive: false);
            return Ok(ApiResponse<BatchDto>.Ok(fresh!, req.Approve ? "Batch released" : "Batch rejected"));
        }
        catch (ArgumentException ex) { return Ok(ApiResponse<BatchDto>.Fail(ex.Message)); }
    }

    /// <summary>Additional signature on a batch (QA pipeline: Performed → Verified → Reviewed).</summary>
    [RuntimeOperation]
    [HttpPost("batches/{id:long}/sign")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse<BatchDto>>> SignBatch(long id, [FromQuery] string meaning, [FromServices] IESignatureService esign)
    {
        // Only these three meanings are accepted here; any other value is refused before the batch
        // is loaded. Approved and Rejected are applied only through the review endpoint.
        if (meaning is not ("Performed" or "Verified" or "Reviewed"))
            return Ok(ApiResponse<BatchDto>.Fail("Meaning must be Performed, Verified or Reviewed."));
        try
        {
            // This action only adds a signature against the current record hash; it calls no
            // service method that changes the batch.
            var (_, recordHash) = await _prod.GetBatchRecordAsync(id);
            var (granted, _, err) = await esign.SignAsync(HttpContext, "Batch", id.ToString(), meaning, recordHash, always: true);
            if (!granted) return Ok(ApiResponse<BatchDto>.Fail(err));
            var fresh = await _prod.GetBatchAsync(id, includeLive: false);
            return Ok(ApiResponse<BatchDto>.Ok(fresh!, "Signed"));
        }
        catch (ArgumentException ex) { return Ok(ApiResponse<BatchDto>.Fail(ex.Message)); }
    }

    /// <summary>
    /// Unlike the other writes, only the user name is passed to the service, not the user id or
    /// address.
    /// </summary>
    [RuntimeOperation]
    [HttpPost("batches/{id:long}/materials")]
    [Authorize(Roles = "Admin,Operator")]
    public Task<ActionResult<ApiResponse<BatchMaterialDto>>> AddMaterial(long id, [FromBody] BatchMaterialDto dto)
        => Run(() => _prod.AddMaterialAsync(id, dto, UserName), "Material recorded");

    /// <summary>
    /// The lot string is passed to the service as given, and validation failures return through
    /// Run.
    /// </summary>
    [HttpGet("trace")]
    public Task<ActionResult<ApiResponse<TraceResultDto>>> Trace([FromQuery] string lot)
        => Run(() => _prod.TraceAsync(lot), "OK");

    [HttpGet("batches/{id:long}/report")]
    public async Task<IActionResult> BatchReport(long id, [FromServices] IReportSettingsService branding, [FromServices] IAlarmService alarms)
    {
        // Returns 404 when the batch is absent, unlike the JSON batch endpoint.
        var b = await _prod.GetBatchAsync(id, includeLive: true);
        if (b == null) return NotFound();
        // Alarm history covers the batch's start to its end, or up to now if it is still open.
        // Only the first page of at most 200 entries is included in the report.
        var history = await alarms.GetHistoryAsync(new() { StartDate = b.StartUtc, EndDate = b.EndUtc ?? DateTime.UtcNow, Page = 1, PageSize = 200 });
        var bytes = ModbusDatalogger.Server.Helpers.ProductionReportGenerator.BatchReport(b, history.Items, await branding.GetAsync(), UserName);
        return File(bytes, "application/pdf", $"BatchRecord_{b.BatchNumber}.pdf");
    }
}
