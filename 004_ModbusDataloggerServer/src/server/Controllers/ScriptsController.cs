using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;
using ModbusDatalogger.Server.Scripting;
using ModbusDatalogger.Server.Services;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;

namespace ModbusDatalogger.Server.Controllers;

/// <summary>
/// The scripting feature: server scripts the script host runs (events /
/// schedules), plus the test, status and console endpoints that power the
/// editor, and the master switch.
///
/// Every change to a script is **e-signed** (the same 21 CFR Part 11(c)
/// signature the users page, recipes and time settings use), and carries the
/// code's <b>SHA-256</b> in the audit trail. A script's code runs with the
/// credentials of whoever saved it, so an unaccountable edit would be a
/// back-door straight into your equipment - the signed audit of every change
/// is the control for that, along with the script-writer role check.
/// </summary>
[ApiController]
[Route("api/scripts")]
[Authorize]
// Scripting lets a process engineer control the equipment from in-process
// code, so it is a licensed feature.
[ModbusDatalogger.Server.Licensing.RequireFeature(ModbusDatalogger.Licensing.Feature.Scripting)]
public class ScriptsController : ControllerBase
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IAuditLogService _audit;
    private readonly IESignatureService _esign;
    private readonly ScriptHost _host;
    private readonly ScriptConsole _console;

    public ScriptsController(IDbContextFactory<AppDbContext> dbFactory,
        IAuditLogService audit, IESignatureService esign, ScriptHost host, ScriptConsole console)
    {
        _dbFactory = dbFactory; _audit = audit; _esign = esign; _host = host; _console = console;
    }

    /// <summary>List scripts.</summary>
    [HttpGet]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse<List<ScriptDto>>>> List()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var rows = await db.Scripts.AsNoTracking().OrderBy(s => s.Name).ToListAsync();
        return Ok(ApiResponse<List<ScriptDto>>.Ok(rows.Select(ToDto).ToList(), "Success"));
    }

    /// <summary>One script, code included (for the editor).</summary>
    [HttpGet("{id:int}")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse<ScriptDto>>> Get(int id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var s = await db.Scripts.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        return s == null ? NotFound(ApiResponse<ScriptDto>.Fail("Script not found")) : Ok(ApiResponse<ScriptDto>.Ok(ToDto(s), "Success"));
    }

    /// <summary>The status of every server script - run counts, last run, last error . for the editor's run log.</summary>
    [HttpGet("status")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse<List<ScriptStatusDto>>>> Status()
        => Ok(ApiResponse<List<ScriptStatusDto>>.Ok(await _host.GetStatusAsync(), "Success"));

    /// <summary>Console output - User(...) boxes and console.log from the UI (and Admin) script runs. After = last seen id.</summary>
    [HttpGet("console")]
    [Authorize(Roles = "Admin,Operator")]
    public ActionResult<ApiResponse<List<ScriptConsoleLineDto>>> GetConsole([FromQuery] long after = 0)
        => Ok(ApiResponse<List<ScriptConsoleLineDto>>.Ok(_console.After(after), "Success"));

    /// <summary>The master switch. While off, no script runs - the Windows PC board's "script stop".</summary>
    [HttpGet("settings")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse<ScriptSettingsDto>>> GetSettings()
    {
        await using var db = await HttpContext.RequestServices.GetRequiredService<IDbContextFactory<SystemDbContext>>().CreateDbContextAsync();
        var s = await db.SecuritySettings.AsNoTracking().OrderBy(x => x.Id).FirstOrDefaultAsync();
        return Ok(ApiResponse<ScriptSettingsDto>.Ok(new ScriptSettingsDto { Enabled = s?.ScriptsEnabled ?? true }, "Success"));
    }

    /// <summary>Create or replace a script (e-signed; the script's code hash is in the audit).</summary>
    [HttpPut]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse<ScriptDto>>> Save([FromBody] ScriptDto dto)
    {
        var problem = ScriptValidation.Normalize(dto);
        if (problem != null) return Ok(ApiResponse<ScriptDto>.Fail(problem));

        await using var db = await _dbFactory.CreateDbContextAsync();
        var existing = dto.Id > 0 ? await db.Scripts.FirstOrDefaultAsync(x => x.Id == dto.Id) : null;
        if (dto.Id > 0 && existing == null) return NotFound(ApiResponse<ScriptDto>.Fail("Script not found"));
        if (await db.Scripts.AnyAsync(x => x.Name == dto.Name && x.Id != dto.Id))
            return Ok(ApiResponse<ScriptDto>.Fail($"A script named '{dto.Name}' already exists. Script names must be unique."));

        var (signed, reason, signErr) = await _esign.VerifyAsync(HttpContext);
        if (!signed) return Ok(ApiResponse<ScriptDto>.Fail(signErr));

        var userName = User.Identity?.Name ?? "Unknown";
        var oldHash = existing == null ? null : Sha(existing.Code);
        var isNew = existing == null;
        var entity = existing ?? new Script { CreatedAt = DateTime.UtcNow };
        if (existing != null && Changed(existing, dto))
            await RevisionStore.AddAsync(db, "script", existing.Id, existing.Name,
                System.Text.Json.JsonSerializer.Serialize(ToDto(existing), RevisionStore.Json), userName);

        entity.Name = dto.Name; entity.Description = dto.Description; entity.Kind = dto.Kind;
        entity.Trigger = dto.Trigger; entity.IntervalMs = dto.IntervalMs; entity.Tags = dto.Tags;
        entity.Code = dto.Code; entity.Enabled = dto.Enabled;
        entity.UpdatedAt = DateTime.UtcNow; entity.UpdatedBy = Trunc(userName, 100);
        if (isNew) db.Scripts.Add(entity);
        await db.SaveChangesAsync();

        var newHash = Sha(entity.Code);
        await _audit.LogAsync(UserId, userName,
            $"Script Saved: {entity.Name}", "Config", "Script", entity.Id.ToString(),
            oldHash, newHash, Ip,
            $"{(isNew ? "created" : "updated")}; {entity.Kind}{(entity.Kind == "server" ? "/" + entity.Trigger : "")}, " +
            $"{(entity.Enabled ? "enabled" : "disabled")}; code SHA-256 {oldHash ?? "∅"} → {newHash}" + Signed(reason));
        await _host.ReloadNowAsync();
        return Ok(ApiResponse<ScriptDto>.Ok(ToDto(entity), "Script saved"));
    }

    /// <summary>Delete a script (e-signed; history kept).</summary>
    [HttpDelete("{id:int}")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse>> Delete(int id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var s = await db.Scripts.FirstOrDefaultAsync(x => x.Id == id);
        if (s == null) return NotFound(ApiResponse.Fail("Script not found"));
        var (signed, reason, err) = await _esign.VerifyAsync(HttpContext);
        if (!signed) return Ok(ApiResponse.Fail(err));

        await RevisionStore.AddAsync(db, "script", s.Id, s.Name,
            System.Text.Json.JsonSerializer.Serialize(ToDto(s), RevisionStore.Json), User.Identity?.Name ?? "Unknown");
        db.Scripts.Remove(s);
        await db.SaveChangesAsync();
        await _audit.LogAsync(UserId, User.Identity?.Name ?? "Unknown",
            $"Script Deleted: {s.Name}", "Config", "Script", id.ToString(),
            Sha(s.Code), null, Ip, $"{s.Kind}; code SHA-256 {Sha(s.Code)}" + Signed(reason));
        await _host.ReloadNowAsync();
        return Ok(ApiResponse.Ok("Script deleted"));
    }

    /// <summary>Enable or disable one script (e-signed).</summary>
    [HttpPost("{id:int}/enable")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse<ScriptDto>>> Enable(int id, [FromQuery] bool enabled = true)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var s = await db.Scripts.FirstOrDefaultAsync(x => x.Id == id);
        if (s == null) return NotFound(ApiResponse<ScriptDto>.Fail("Script not found"));
        var (signed, reason, err) = await _esign.VerifyAsync(HttpContext);
        if (!signed) return Ok(ApiResponse<ScriptDto>.Fail(err));

        var was = s.Enabled; s.Enabled = enabled; s.UpdatedAt = DateTime.UtcNow; s.UpdatedBy = Trunc(User.Identity?.Name ?? "Unknown", 100);
        await db.SaveChangesAsync();
        await _audit.LogAsync(UserId, User.Identity?.Name ?? "Unknown",
            $"Script {(enabled ? "ENABLED" : "DISABLED")}: {s.Name}", "Config", "Script", id.ToString(),
            was.ToString(), enabled.ToString(), Ip, $"{s.Kind}/{s.Trigger}; code SHA-256 {Sha(s.Code)}" + Signed(reason));
        await _host.ReloadNowAsync();
        return Ok(ApiResponse<ScriptDto>.Ok(ToDto(s), enabled ? "Script enabled" : "Script disabled"));
    }

    /// <summary>
    /// Run a <b>server</b> script once, now (e-signed; restricted to admins,
    /// because it executes the script's code right away with the saved
    /// credentials). The script runs live - its Set* calls make real connections
    /// and real writes - and the run log records it exactly like an automatic run.
    /// </summary>
    [HttpPost("{id:int}/run")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse<ScriptRunResult>>> RunNow(int id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var s = await db.Scripts.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        if (s == null) return NotFound(ApiResponse<ScriptRunResult>.Fail("Script not found"));
        var (signed, reason, err) = await _esign.VerifyAsync(HttpContext);
        if (!signed) return Ok(ApiResponse<ScriptRunResult>.Fail(err));

        var result = await _host.RunNowAsync(id, HttpContext.RequestAborted);
        if (result == null)
            return Ok(ApiResponse<ScriptRunResult>.Fail(s.Kind == "library"
                ? "Library scripts are not run on their own."
                : "Only enabled server scripts can be run. Enable the script first, or use Test for a dry run."));

        await _audit.LogAsync(UserId, User.Identity?.Name ?? "Unknown",
            $"Script Run: {s.Name}", "Control", "Script", id.ToString(),
            null, null, Ip, $"{(result.Ok ? "completed" : "failed: " + result.Error)} in {result.DurationMs} ms" + Signed(reason));
        return Ok(ApiResponse<ScriptRunResult>.Ok(result, result.Ok ? "Run completed" : "Run failed"));
    }

    /// <summary>
    /// Switch scripting on or off - the Windows PC board's software stop. Turning
    /// it on is e-signed; turning it off needs no esign (it cuts it in a safe
    /// direction). Off, no script runs.
    /// </summary>
    [HttpPut("settings")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse<ScriptSettingsDto>>> SaveSettings([FromBody] ScriptSettingsDto dto)
    {
        string? reason = null;
        if (dto.Enabled)
        {
            var (signed, esigReason, err) = await _esign.VerifyAsync(HttpContext);
            if (!signed) return Ok(ApiResponse<ScriptSettingsDto>.Fail(err));
            reason = esigReason;
        }

        await using var db = await HttpContext.RequestServices.GetRequiredService<IDbContextFactory<SystemDbContext>>().CreateDbContextAsync();
        var s = await db.SecuritySettings.OrderBy(x => x.Id).FirstOrDefaultAsync();
        var created = s == null;
        s ??= new ModbusDatalogger.Server.Models.Entities.SecuritySettings();
        var was = s.ScriptsEnabled;
        s.ScriptsEnabled = dto.Enabled;
        s.UpdatedAt = DateTime.UtcNow;
        if (created) db.SecuritySettings.Add(s);
        await db.SaveChangesAsync();

        await _audit.LogAsync(UserId, User.Identity?.Name ?? "Unknown",
            $"Scripting {(dto.Enabled ? "ENABLED" : "DISABLED")} (global)", "Config", "SecuritySettings",
            s.Id.ToString(), was.ToString(), dto.Enabled.ToString(), Ip,
            Signed(reason).TrimStart(' ', ';'));
        await _host.ReloadNowAsync();
        return Ok(ApiResponse<ScriptSettingsDto>.Ok(
            new ScriptSettingsDto { Enabled = s.ScriptsEnabled },
            dto.Enabled ? "Scripting enabled" : "Scripting disabled. No script runs."));
    }

    /// <summary>
    /// Dry-run an editor buffer <b>without saving</b> it. Two modes:
    /// <c>ui</c> (the default) runs it as a UI script; <c>server</c> runs it as
    /// a server script with <c>event</c> as the <c>Event</c> global, a <b>live</b>
    /// run. Deliberately not e-signed - dry-running changes nothing durable, and
    /// forcing a signature for a test run would kill the fast edit-test loop.
    /// </summary>
    [HttpPost("test")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse<ScriptRunResult>>> Test(
        [FromBody] ScriptTestRequest req,
        [FromServices] ScriptRunService runner, [FromServices] UiScriptLimiter limiter)
    {
        var mode = (req.Mode ?? "ui").Trim().ToLowerInvariant();
        if (mode != "ui" && mode != "server")
            return BadRequest(ApiResponse<ScriptRunResult>.Fail("mode must be ui or server."));
        if (mode == "server" && !User.IsInRole("Admin"))
            return StatusCode(403, ApiResponse<ScriptRunResult>.Fail("Server-script test runs are restricted to administrators."));

        var code = req.Code ?? "";
        if (Encoding.UTF8.GetByteCount(code) > 262144)
            return Ok(ApiResponse<ScriptRunResult>.Fail($"Code is too large (max {256} KB)."));
        if (req.Params != null && req.Params.Count > 100)
            return Ok(ApiResponse<ScriptRunResult>.Fail($"At most {100} parameters."));
        var (vars, varsErr) = ScriptRunService.ToVars(req.Vars);
        if (varsErr != null) return Ok(ApiResponse<ScriptRunResult>.Fail(varsErr));

        using var lease = await limiter.TryAcquireAsync(User.Identity?.Name ?? "?", HttpContext.RequestAborted);
        if (lease == null)
            return StatusCode(429, ApiResponse<ScriptRunResult>.Fail("Too many script runs. Wait a moment and retry."));

        ScriptRunResult result;
        if (mode == "server")
        {
            var eventJson = System.Text.Json.JsonSerializer.Serialize(
                new { trigger = string.IsNullOrWhiteSpace(req.Trigger) ? "manual" : req.Trigger.Trim() }, RevisionStore.Json);
            if (!string.IsNullOrWhiteSpace(req.EventJson) || req.Event is { ValueKind: not (System.Text.Json.JsonValueKind.Undefined or System.Text.Json.JsonValueKind.Null) })
            {
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(!string.IsNullOrWhiteSpace(req.EventJson) ? req.EventJson : req.Event!.Value.GetRawText(),
                        new System.Text.Json.JsonDocumentOptions { MaxDepth = 32 });
                    if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
                        return Ok(ApiResponse<ScriptRunResult>.Fail("eventJson must be a JSON object."));
                    eventJson = doc.RootElement.GetRawText();
                }
                catch (System.Text.Json.JsonException jex)
                {
                    return Ok(ApiResponse<ScriptRunResult>.Fail("eventJson is not valid JSON: " + jex.Message));
                }
            }
            result = await runner.DryRunServerAsync(code, eventJson, HttpContext.RequestAborted);
        }
        else
        {
            var userEvent = ScriptRunService.UiEvent(
                string.IsNullOrWhiteSpace(req.Trigger) ? "click" : req.Trigger.Trim(),
                "test", req.Params, req.Vars, User.Identity?.Name ?? "",
                User.FindAll(System.Security.Claims.ClaimTypes.Role).Select(c => c.Value));
            // The editor says whether the document being saved is a scene or a page.
            var sceneDoc = string.Equals(req.DocType, "scene", StringComparison.OrdinalIgnoreCase);
            result = await runner.RunUiAsync(code, "test", userEvent, vars, sceneDoc,
                HttpContext.RequestAborted);
        }
        return Ok(ApiResponse<ScriptRunResult>.Ok(result, result.Ok ? "OK" : "Script failed"));
    }

    // ---------------------------------------------------------------- helpers

    private static bool Changed(Script s, ScriptDto d) =>
        s.Name != d.Name || s.Description != d.Description || s.Kind != d.Kind || s.Trigger != d.Trigger
        || s.IntervalMs != d.IntervalMs || s.Tags != d.Tags || s.Code != d.Code || s.Enabled != d.Enabled;

    public static ScriptDto ToDto(Script s) => new()
    {
        Id = s.Id, Name = s.Name, Description = s.Description, Kind = s.Kind, Trigger = s.Trigger,
        IntervalMs = s.IntervalMs, Tags = s.Tags, Code = s.Code, Enabled = s.Enabled,
        CreatedAt = s.CreatedAt, UpdatedAt = s.UpdatedAt, UpdatedBy = s.UpdatedBy,
    };

    public static string Sha(string code) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(code ?? ""))).ToLowerInvariant();

    private static string Signed(string? reason) => reason == null ? "" : $"; E-SIGNED, reason: {reason}";
    private static string Trunc(string s, int max) => s.Length > max ? s.Substring(0, max) : s;
    private string UserId => User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier) ?? "UNKNOWN";
    private string? Ip => HttpContext.Connection.RemoteIpAddress?.ToString();
}
