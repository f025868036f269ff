/*
 * Serves the HTTP endpoints that manage alarm notifications: contacts, on-call shifts and
 * escalation policies. It also offers read-only views of who is on duty now, past incidents and
 * the notification log. Each action opens its own short-lived database context from the factory
 * and disposes it when the request ends; list reads use no-tracking queries. Every save or delete
 * commits first, then writes an audit entry, then calls Invalidate on the escalation service so
 * that later escalation work reads the committed configuration. Validation failures come back as
 * 200 with a Fail payload, and unknown ids on contacts and shifts come back as 404.
 */
using System.Security.Claims;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Licensing;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;
using ModbusDatalogger.Server.Services;
using ModbusDatalogger.Server.Services.Escalation;

namespace ModbusDatalogger.Server.Controllers;

/// <summary>
/// Advanced alarm notifications: the on-call rota, who the escalation policies
/// notify at each level, and the incident / notification logs.
/// </summary>
[ApiController]
[Route("api/oncall")]
[Authorize]
[RequireFeature(Feature.Notifications)]
public class OnCallController : ControllerBase
{
    /// <summary>
    /// A factory rather than one shared context, so each request creates and disposes its own
    /// context.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    /// <summary>
    /// Answers who is on duty now and sends test notifications; it is told to invalidate after
    /// every configuration change made here.
    /// </summary>
    private readonly IEscalationService _escalation;
    private readonly IAuditLogService _audit;

    public OnCallController(
        IDbContextFactory<AppDbContext> dbFactory,
        IEscalationService escalation,
        IAuditLogService audit)
    {
        _dbFactory = dbFactory;
        _escalation = escalation;
        _audit = audit;
    }

    // ── Contacts ───────────────────────────────────────────────────────────

    [HttpGet("contacts")]
    public async Task<ActionResult<ApiResponse<List<NotifyContact>>>> Contacts()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var list = await db.NotifyContacts.AsNoTracking().OrderBy(c => c.Name).ToListAsync();
        return Ok(ApiResponse<List<NotifyContact>>.Ok(list));
    }

    [HttpPut("contacts")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse<NotifyContact>>> SaveContact([FromBody] NotifyContact c)
    {
        // Validation failures return 200 with a Fail body rather than a 400, so clients check the
        // payload, not the status code.
        if (string.IsNullOrWhiteSpace(c.Name))
            return Ok(ApiResponse<NotifyContact>.Fail("Enter a name."));

        // Normalising comes before the format check, so "+91 98765 43210" becomes "+919876543210"
        // (12 digits after '+') and passes; an empty phone skips the check and is stored as empty.
        c.Phone = NormalisePhone(c.Phone);
        if (c.Phone.Length > 0 && !Regex.IsMatch(c.Phone, @"^\+\d{8,15}$"))
            return Ok(ApiResponse<NotifyContact>.Fail("Phone numbers need the international format, e.g. +919876543210."));

        await using var db = await _dbFactory.CreateDbContextAsync();

        // Id 0 means a new contact, which is added as received, so the trimming below runs only on
        // updates.
        if (c.Id == 0)
        {
            db.NotifyContacts.Add(c);
        }
        else
        {
            var existing = await db.NotifyContacts.FirstOrDefaultAsync(x => x.Id == c.Id);
            if (existing is null) return NotFound(ApiResponse<NotifyContact>.Fail("Contact not found."));

            existing.Name = c.Name.Trim();
            existing.Email = c.Email.Trim();
            existing.Phone = c.Phone;
            existing.TelegramChatId = c.TelegramChatId.Trim();
            existing.UserName = c.UserName.Trim();
            existing.Enabled = c.Enabled;
            // The response and the audit line then show the stored, tracked entity rather than the
            // request body.
            c = existing;
        }

        await db.SaveChangesAsync();
        await AuditAsync($"On-call Contact Saved: {c.Name}");
        // Invalidation runs after SaveChangesAsync so the escalation service never reloads data
        // that has not been committed yet.
        _escalation.Invalidate();
        return Ok(ApiResponse<NotifyContact>.Ok(c));
    }

    [HttpDelete("contacts/{id:int}")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse>> DeleteContact(int id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var c = await db.NotifyContacts.FirstOrDefaultAsync(x => x.Id == id);
        if (c is null) return NotFound(ApiResponse.Fail("Contact not found."));

        db.NotifyContacts.Remove(c);
        await db.SaveChangesAsync();
        await AuditAsync($"On-call Contact Deleted: {c.Name}");
        _escalation.Invalidate();
        return Ok(ApiResponse.Ok("Deleted."));
    }

    // ── Rota ───────────────────────────────────────────────────────────────

    [HttpGet("shifts")]
    public async Task<ActionResult<ApiResponse<List<OnCallShift>>>> Shifts()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var list = await db.OnCallShifts.AsNoTracking().OrderBy(s => s.StartTime).ToListAsync();
        return Ok(ApiResponse<List<OnCallShift>>.Ok(list));
    }

    [HttpPut("shifts")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse<OnCallShift>>> SaveShift([FromBody] OnCallShift s)
    {
        if (string.IsNullOrWhiteSpace(s.Name))
            return Ok(ApiResponse<OnCallShift>.Fail("Enter a name."));
        // A null from EscalationPlanner.Minutes is treated as an unparseable time, and the shift
        // is rejected.
        if (EscalationPlanner.Minutes(s.StartTime) is null || EscalationPlanner.Minutes(s.EndTime) is null)
            return Ok(ApiResponse<OnCallShift>.Fail("Start and end are HH:mm (24 h)."));
        // Only the low seven bits count, one per day; a mask of 0x80 alone masks to 0 and is
        // rejected. New shifts keep the mask as sent, and updates store it masked.
        if ((s.DaysMask & 0x7F) == 0)
            return Ok(ApiResponse<OnCallShift>.Fail("Pick at least one day."));

        // Keep only contact ids - the field is a CSV.
        s.ContactIds = string.Join(",", EscalationPlanner.Ids(s.ContactIds));

        await using var db = await _dbFactory.CreateDbContextAsync();

        if (s.Id == 0)
        {
            db.OnCallShifts.Add(s);
        }
        else
        {
            var existing = await db.OnCallShifts.FirstOrDefaultAsync(x => x.Id == s.Id);
            if (existing is null) return NotFound(ApiResponse<OnCallShift>.Fail("Shift not found."));

            existing.Name = s.Name.Trim();
            // High bits are dropped here, so only the seven day bits are stored on update.
            existing.DaysMask = s.DaysMask & 0x7F;
            existing.StartTime = s.StartTime;
            existing.EndTime = s.EndTime;
            existing.ContactIds = s.ContactIds;
            existing.Enabled = s.Enabled;
            s = existing;
        }

        await db.SaveChangesAsync();
        await AuditAsync($"On-call Shift Saved: {s.Name}");
        _escalation.Invalidate();
        return Ok(ApiResponse<OnCallShift>.Ok(s));
    }

    [HttpDelete("shifts/{id:int}")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse>> DeleteShift(int id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var s = await db.OnCallShifts.FirstOrDefaultAsync(x => x.Id == id);
        if (s is null) return NotFound(ApiResponse.Fail("Shift not found."));

        db.OnCallShifts.Remove(s);
        await db.SaveChangesAsync();
        await AuditAsync($"On-call Shift Deleted: {s.Name}");
        _escalation.Invalidate();
        return Ok(ApiResponse.Ok("Deleted."));
    }

    [HttpGet("now")]
    public async Task<ActionResult<ApiResponse<List<NotifyContact>>>> OnDutyNow()
    {
        // The rota evaluation is left to the escalation service; this action only wraps its
        // result.
        var people = await _escalation.OnDutyNowAsync();
        return Ok(ApiResponse<List<NotifyContact>>.Ok(people));
    }

    // ── Escalation policies ────────────────────────────────────────────────

    [HttpGet("policies")]
    public async Task<ActionResult<ApiResponse<List<EscalationPolicyDto>>>> Policies()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // ThenBy Id gives a stable order when several policies share the same SortOrder.
        var list = await db.EscalationPolicies.AsNoTracking()
            .OrderBy(p => p.SortOrder).ThenBy(p => p.Id).ToListAsync();
        return Ok(ApiResponse<List<EscalationPolicyDto>>.Ok(
            list.Select(EscalationPolicyDto.From).ToList()));
    }

    [HttpPut("policies")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse<EscalationPolicyDto>>> SavePolicy([FromBody] EscalationPolicyDto dto)
    {
        if (string.IsNullOrWhiteSpace(dto.Name))
            return Ok(ApiResponse<EscalationPolicyDto>.Fail("Enter a name."));
        if (dto.Levels.Count == 0)
            return Ok(ApiResponse<EscalationPolicyDto>.Fail("Add at least one level."));

        // Unknown channel names are dropped silently and duplicates removed, so a level left with
        // no known channel fails below.
        var knownChannels = new HashSet<string> { "email", "sms", "voice", "telegram", "whatsapp", "webhook" };
        // The index drives the 1-based level numbers in error messages and sets the delay rule for
        // the first level.
        foreach (var (level, i) in dto.Levels.Select((l, i) => (l, i)))
        {
            level.Channels = level.Channels.Where(knownChannels.Contains).Distinct().ToList();
            if (level.Channels.Count == 0)
                return Ok(ApiResponse<EscalationPolicyDto>.Fail($"Level {i + 1}: pick at least one channel."));
            // Any target other than "oncall" or "contacts" is coerced to "oncall" rather than
            // rejected.
            if (level.Target != "oncall" && level.Target != "contacts") level.Target = "oncall";
            if (level.Target == "contacts" && level.ContactIds.Count == 0)
                return Ok(ApiResponse<EscalationPolicyDto>.Fail($"Level {i + 1}: pick the contacts to notify."));

            // First level is sent the moment the alarm fires; later ones get a real delay.
            level.DelayMinutes = i == 0 ? Math.Max(0, level.DelayMinutes) : Math.Max(1, level.DelayMinutes);
        }
        // Delays must rise strictly after clamping. [0, 5, 5] fails with "Level 3 must come later
        // than level 2", while [0, 0] becomes [0, 1] and passes.
        for (var i = 1; i < dto.Levels.Count; i++)
            if (dto.Levels[i].DelayMinutes <= dto.Levels[i - 1].DelayMinutes)
                return Ok(ApiResponse<EscalationPolicyDto>.Fail(
                    $"Level {i + 1} must come later than level {i} (delays are minutes after the alarm)."));

        // Quiet hours are checked only when QuietStart is non-blank; in that case both times must
        // parse.
        if (!string.IsNullOrWhiteSpace(dto.QuietStart) &&
            (EscalationPlanner.Minutes(dto.QuietStart) is null || EscalationPlanner.Minutes(dto.QuietEnd) is null))
            return Ok(ApiResponse<EscalationPolicyDto>.Fail("Quiet hours are HH:mm (24 h)."));

        await using var db = await _dbFactory.CreateDbContextAsync();

        EscalationPolicy p;
        if (dto.Id == 0)
        {
            p = new EscalationPolicy();
            db.EscalationPolicies.Add(p);
        }
        else
        {
            // Unlike the contact and shift paths, an unknown policy id throws KeyNotFoundException
            // instead of returning NotFound.
            p = await db.EscalationPolicies.FirstOrDefaultAsync(x => x.Id == dto.Id)
                ?? throw new KeyNotFoundException();
        }

        // ApplyTo copies the validated DTO onto the tracked entity. The response is rebuilt from
        // the entity with From, so it reflects what was saved, including a new Id.
        dto.ApplyTo(p);
        await db.SaveChangesAsync();
        await AuditAsync($"Escalation Policy Saved: {p.Name}",
            $"{p.MinPriority}+, areas '{p.Areas}', {dto.Levels.Count} level(s)");
        _escalation.Invalidate();
        return Ok(ApiResponse<EscalationPolicyDto>.Ok(EscalationPolicyDto.From(p)));
    }

    [HttpDelete("policies/{id:int}")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse>> DeletePolicy(int id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var p = await db.EscalationPolicies.FirstOrDefaultAsync(x => x.Id == id);
        if (p is null) return NotFound(ApiResponse.Fail("Policy not found."));

        db.EscalationPolicies.Remove(p);
        await db.SaveChangesAsync();
        await AuditAsync($"Escalation Policy Deleted: {p.Name}");
        _escalation.Invalidate();
        return Ok(ApiResponse.Ok("Deleted."));
    }

    /// <summary>Sends a test notification through one level's channels right now.</summary>
    [HttpPost("policies/{id:int}/test")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse>> TestPolicy(int id, [FromQuery] int level = 1)
    {
        // The level is 1-based and defaults to 1, and the sender name falls back to "user". The
        // result is audited whether the test succeeded or not.
        var (ok, msg) = await _escalation.SendTestAsync(id, level, User.Identity?.Name ?? "user");
        await AuditAsync($"Escalation Test Sent: policy {id} level {level}", msg);
        return Ok(ok ? ApiResponse.Ok(msg) : ApiResponse.Fail(msg));
    }

    // ── History ────────────────────────────────────────────────────────────

    [HttpGet("incidents")]
    public async Task<ActionResult<ApiResponse<List<AlarmIncident>>>> Incidents([FromQuery] int take = 50)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Newest first by Id; take is clamped to 1..500, so take=0 returns one row and take=10000
        // returns 500.
        var list = await db.AlarmIncidents.AsNoTracking().OrderByDescending(i => i.Id)
            .Take(Math.Clamp(take, 1, 500)).ToListAsync();
        return Ok(ApiResponse<List<AlarmIncident>>.Ok(list));
    }

    [HttpGet("log")]
    public async Task<ActionResult<ApiResponse<List<NotificationLogEntry>>>> Log(
        [FromQuery] long? incident, [FromQuery] int take = 200)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var q = db.NotificationLog.AsNoTracking();
        // The incident filter is optional, and take is clamped to 1..2000 before newest-first
        // ordering by Id.
        if (incident.HasValue) q = q.Where(x => x.IncidentId == incident.Value);
        var list = await q.OrderByDescending(x => x.Id).Take(Math.Clamp(take, 1, 2000)).ToListAsync();
        return Ok(ApiResponse<List<NotificationLogEntry>>.Ok(list));
    }

    /// <summary>Accepts "+91 98765 43210", "9876543210" or "919876543210" and gives back "+919876543210".</summary>
    internal static string NormalisePhone(string phone)
    {
        // Keeps only digits and '+' characters wherever they occur, so spaces, dashes and brackets
        // vanish; null becomes an empty string.
        var digits = new string((phone ?? "").Where(ch => char.IsDigit(ch) || ch == '+').ToArray());

        // Indian mobiles written without the country code.
        if (digits.Length == 10 && digits[0] is >= '6' and <= '9') digits = "+91" + digits;
        // Runs after the 10-digit rule: "0091 98765 43210" gives "00919876543210" and then
        // "+919876543210", while a ten-digit string starting with '0' is left unprefixed.
        if (digits.StartsWith("00")) digits = "+" + digits[2..];
        return digits;
    }

    /// <summary>
    /// Records the caller's id claim (or "UNKNOWN"), their name (or "Unknown"), the action under
    /// the "Config" category, and the remote IP, which may be null.
    /// </summary>
    private Task AuditAsync(string action, string? details = null) => _audit.LogAsync(
        User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "UNKNOWN",
        User.Identity?.Name ?? "Unknown",
        action,
        "Config",
        ip: HttpContext.Connection.RemoteIpAddress?.ToString(),
        details: details);
}
