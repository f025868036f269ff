/*
 * Runs the automation script bound to an element trigger on a stored screen or scene, in response
 * to a UI event posted by an authorised user. The request is checked in a fixed order: document
 * type, the licence for that type, trigger, parameter count and variables. The script is then
 * taken from the stored document, the host-wide scripting switch is checked, and a per-user slot
 * is taken from the limiter before the run. After the licence check, validation failures come back
 * as 200 with a failed ApiResponse rather than as 400.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Licensing;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Scripting;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Controllers;

/// <summary>
/// Runs a screen/scene's automation script on a UI event ("click", "press", …). Gated on the
/// HMI feature for screens and the Scene feature for scenes.
/// The document (and so the script to run) always comes from the DB by id — the browser never
/// supplies script code. Per-user concurrency cap.
/// </summary>
[ApiController]
[Route("api/scripts/ui")]
[Authorize]
[RuntimeOperation]
public class ScriptUiController : ControllerBase
{
    private readonly IFeatureGate _features;
    private readonly IHmiService _hmi;
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly ScriptRunService _runner;
    private readonly UiScriptLimiter _limiter;
    private readonly ScriptHost _host;

    public ScriptUiController(
        IFeatureGate features, IHmiService hmi, IDbContextFactory<AppDbContext> dbFactory,
        ScriptRunService runner, UiScriptLimiter limiter, ScriptHost host)
    {
        _features = features;
        _hmi = hmi;
        _dbFactory = dbFactory;
        _runner = runner;
        _limiter = limiter;
        _host = host;
    }

    /// <summary>
    /// Run the automation script attached to an element's trigger. Body:
    /// { docType screen|scene, docId, elementId, trigger, actionIndex, params{}, vars{} }.
    /// </summary>
    [HttpPost("run")]
    public async Task<ActionResult<ApiResponse<ScriptRunResult>>> Run([FromBody] UiScriptRunRequest req)
    {
        // Null, surrounding spaces and case are normalised, so " Scene " passes. Any other value
        // gets a 400 before any licence or database work.
        string docType = (req.DocType ?? "").Trim().ToLowerInvariant();
        if (docType != "screen" && docType != "scene")
            return BadRequest(ApiResponse<ScriptRunResult>.Fail("docType must be screen or scene."));

        // Scenes need the Scada3d licence and screens need Hmi; an unlicensed request gets the
        // attribute's NotLicensed response.
        Feature docFeature = docType == "scene" ? Feature.Scada3d : Feature.Hmi;
        if (!await _features.IsEnabledAsync(docFeature)) return RequireFeatureAttribute.NotLicensed(docFeature);

        string trigger = (req.Trigger ?? "").Trim();
        // The trimmed trigger must be 1 to 50 characters, so a whitespace-only trigger counts as
        // missing.
        if (trigger.Length == 0 || trigger.Length > 50) return Ok(ApiResponse<ScriptRunResult>.Fail("A trigger (e.g. click) is required."));
        // Null params are allowed; only more than 100 entries is refused.
        if (req.Params is not null && req.Params.Count > 100) return Ok(ApiResponse<ScriptRunResult>.Fail("At most 100 parameters."));
        // ToVars yields either the converted variables or an error message. The converted vars go
        // to the runner, while the raw req.Vars also go into the event bindings.
        var (vars, verr) = ScriptRunService.ToVars(req.Vars);
        if (verr is not null) return Ok(ApiResponse<ScriptRunResult>.Fail(verr));

        // Pull the script from the document referenced by id (never from the client body).
        string? scriptSource;
        string? missing;
        string? docName = null;
        if (docType == "screen")
        {
            // Screens are loaded through the HMI service, whereas scenes are read straight from
            // the database below.
            ModbusDatalogger.Server.Models.DTOs.HmiScreenDto? scr = await _hmi.GetScreenAsync(req.DocId);
            if (scr is null) return NotFound(ApiResponse<ScriptRunResult>.Fail("Screen not found"));
            docName = scr.Name;
            (scriptSource, missing) = ScriptDocuments.FindInScreen(scr, req.ElementId, trigger, req.ActionIndex);
        }
        else
        {
            // The context comes from the factory and is disposed at the end of this block; the
            // query is untracked and projects only Name and Json.
            await using AppDbContext db = await _dbFactory.CreateDbContextAsync();
            var row = await db.Scenes3d.AsNoTracking()
                .Where(s => s.Id == req.DocId).Select(s => new { s.Name, s.Json })
                .FirstOrDefaultAsync();
            if (row is null) return NotFound(ApiResponse<ScriptRunResult>.Fail("Scene not found"));
            docName = row.Name;
            (scriptSource, missing) = ScriptDocuments.FindInScene(row.Json, req.ElementId, trigger, req.ActionIndex);
        }
        // missing carries the finder's reason when it gives one; otherwise a generic message is
        // sent.
        if (scriptSource is null) return Ok(ApiResponse<ScriptRunResult>.Fail(missing ?? "Script not found."));

        // This runs after the lookup, so an unknown document still yields 404 when scripting is
        // off. The response envelope succeeds, but the result carries Ok = false.
        if (!await _host.IsEnabledAsync())
            return Ok(ApiResponse<ScriptRunResult>.Ok(new ScriptRunResult { Ok = false, Error = "Scripting is switched off by the administrator." }, "Script not run"));

        using System.IDisposable? slot = await _limiter.TryAcquireAsync(User.Identity?.Name ?? "?", HttpContext.RequestAborted);
        // A null slot means this user name's cap is reached. The acquire is tied to
        // RequestAborted, and the slot is disposed when Run returns.
        if (slot is null)
            return StatusCode(429, ApiResponse<ScriptRunResult>.Fail("Too many script runs. Wait a moment and retry."));

        string bindings = ScriptRunService.UiEvent(
            trigger, req.ElementId, req.Params, req.Vars,
            User.Identity?.Name ?? "", User.FindAll(ClaimTypes.Role).Select(c => c.Value));
        // For example, screen "Pump", element "btn1", trigger "click" and index 0 give
        // "screen:Pump/btn1:click[0]". An empty element id shows as "(document)".
        string label = $"{docType}:{docName}/{(string.IsNullOrEmpty(req.ElementId) ? "(document)" : req.ElementId)}:{trigger}[{req.ActionIndex}]";
        ScriptRunResult result = await _runner.RunUiAsync(
            scriptSource, label, bindings, vars, docType == "scene", HttpContext.RequestAborted);
        // A failed script still returns 200, and only the message ("Script failed") and result.Ok
        // tell it apart.
        return Ok(ApiResponse<ScriptRunResult>.Ok(result, result.Ok ? "OK" : "Script failed"));
    }
}
