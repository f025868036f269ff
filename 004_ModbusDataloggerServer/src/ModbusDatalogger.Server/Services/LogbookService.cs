/*
 * Keeps an electronic shift logbook. Each page covers one shift window and holds operator entries,
 * a checklist and a handover summary, and it moves through Open, HandedOver, Accepted and
 * SignedOff via HandOverAsync, AcceptAsync and the PrepareSignOffAsync/CompleteSignOffAsync pair.
 * GetCurrentAsync returns the newest unfinished page, or opens one for the window WindowAt
 * resolves from configured shifts, seeding its checklist from the stored or built-in list. Every
 * method opens its own database context from the factory. Entry, checklist and transition writes
 * are saved first and audited afterwards. Sign-off takes two calls: the first returns a SHA-256
 * over the accepted page, and the second recomputes it and closes the page only on a match.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services;

/// <summary>
/// Shift logbook: electronic shift turnover. The outgoing operator records the day's
/// log entries, ticks a standardised startup checklist, and hands over; the incoming
/// operator accepts; the shift supervisor signs off with a hashed, immutable record.
/// The entry stream is the evidence the handover is built on, so the flow is one-way
/// (Open → HandedOver → Accepted → SignedOff) and every transition plus every entry
/// lands in the audit log.
/// </summary>
public sealed class LogbookService
{
    /// <summary>
    /// Each method creates its own short-lived context from this factory and disposes it on return,
    /// so no tracked state carries over between calls.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IAuditLogService _audit;
    /// <summary>
    /// AddEntryAsync accepts a category only on an exact, case-sensitive match against this array.
    /// </summary>
    public static readonly string[] Categories = { "Note", "Event", "Maintenance", "Quality", "Safety" };

    /// <summary>
    /// Seeded into new pages and returned by GetChecklistAsync whenever no LogbookSettings row
    /// exists yet.
    /// </summary>
    internal static readonly string[] DefaultChecklist =
    {
        "Plant walk-down done: no leaks, unusual noise or smells",
        "Active and shelved alarms reviewed with the incoming operator",
        "Equipment out of service / under permit communicated",
        "Chemical and consumable stock checked",
        "Pending work and open instructions handed over"
    };

    /// <summary>Serializes shift-opening so two browsers hitting /shift at the same instant create one page.</summary>
    private static readonly SemaphoreSlim OpenGate = new(1, 1);
    /// <summary>
    /// Web defaults (camelCase names, case-insensitive reads) are used for every ChecklistItemDto
    /// list stored in ChecklistJson. Reads and writes of those lists must keep passing these
    /// options so the property names match.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The signed-in user, captured from the HTTP context in the controller.</summary>
    public sealed record Actor(string UserId, string UserName, string Ip);

    public LogbookService(IDbContextFactory<AppDbContext> dbFactory, IAuditLogService audit)
    {
        _dbFactory = dbFactory;
        _audit = audit;
    }

    // ========================================================================
    // Shift windows
    // ========================================================================

    /// <summary>
    /// The shift window containing <paramref name="local"/>: an enabled Shift's bare
    /// StartTime/EndTime pair resolved to the occurrence covering that instant
    /// (two days either side covers overnight shifts), else the gap between the last
    /// shift that ended and the next that starts, else the conventional 6/14/22-hour
    /// window so the feature still works before Shift Report has any shifts configured.
    /// </summary>
    internal static (string Name, DateTime StartLocal, DateTime EndLocal) WindowAt(
        DateTime local, IReadOnlyList<Shift> shifts)
    {
        // Every dated occurrence of every enabled shift from two days before to two days after the
        // instant is collected as concrete start/end pairs.
        var all = new List<(string Name, DateTime Start, DateTime End)>();
        foreach (var s in shifts.Where(x => x.Enabled))
        {
            // A shift whose times do not parse is skipped rather than failing the whole lookup.
            if (!TimeOnly.TryParse(s.StartTime, out var st) || !TimeOnly.TryParse(s.EndTime, out var et)) continue;
            for (var d = -2; d <= 2; d++)
            {
                var date = local.Date.AddDays(d);
                // DaysMask bit n is the weekday with DayOfWeek value n, Sunday being bit 0. A
                // 22:00–06:00 shift is looked up at 03:00 on a Tuesday with the Monday bit set: d
                // = -1 gives Monday 22:00 to Tuesday 06:00, which covers the instant.
                if ((s.DaysMask & (1 << (int)date.DayOfWeek)) == 0) continue;
                var start = date + st.ToTimeSpan();
                var end = date + et.ToTimeSpan();
                if (end <= start) end = end.AddDays(1);  // overnight
                all.Add((s.Name, start, end));
            }
        }

        if (all.Count == 0)
        {
            // No shifts defined: conventional 6/14/22 eight-hour windows.
            var h = local.Hour < 6 ? (22, -1, "Night") : local.Hour < 14 ? (6, 0, "Morning") : local.Hour < 22 ? (14, 0, "Afternoon") : (22, 0, "Night");
            var start = local.Date.AddDays(h.Item2).AddHours(h.Item1);
            return (h.Item3, start, start.AddHours(8));
        }

        // When occurrences overlap, the one that started earliest wins. A default tuple with a
        // null Name signals that nothing covers the instant.
        var current = all.Where(o => local >= o.Start && local < o.End).OrderBy(o => o.Start).FirstOrDefault();
        if (current.Name != null) return current;
        // Example with only 06–14 and 14–22 shifts at 23:00: the gap runs from the latest end at
        // or before now (22:00 today) to the earliest later start (06:00 tomorrow). With no later
        // start, the gap lasts eight hours.
        var gapStart = all.Where(o => o.End <= local).Select(o => (DateTime?)o.End).Max()
               ?? local.Date;
        var gapEnd = all.Where(o => o.Start > local).Select(o => (DateTime?)o.Start).Min()
               ?? gapStart.AddHours(8);
        return ("Between shifts", gapStart, gapEnd);
    }

    // ========================================================================
    // Read
    // ========================================================================

    /// <summary>
    /// The page shift operators work on: the newest unfinished page, created now for
    /// the running shift if there is none.
    /// </summary>
    public async Task<ShiftLogDto?> GetCurrentAsync(DateTime? nowUtc = null)
    {
        // Callers may pass the current time; otherwise the real clock is used for both window
        // resolution and the alarm board.
        var now = nowUtc ?? DateTime.UtcNow;
        // The gate is static, so it is shared by every instance in the process. It makes the
        // read-then-create sequence below atomic, and the finally block always releases it.
        await OpenGate.WaitAsync();
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // The Id tie-break keeps the choice stable when two pages share a start time.
            var latest = await db.ShiftLogs.OrderByDescending(l => l.StartUtc).ThenByDescending(l => l.Id)
                .FirstOrDefaultAsync();
            // A page that is still Open or HandedOver remains the working page even after its
            // window has ended. A new page is created only once the latest one is Accepted or
            // SignedOff, or when there are no pages at all.
            if (latest is { Status: "Open" or "HandedOver" })
                return await ToDtoAsync(db, latest, now);

            var shifts = await db.Set<Shift>().AsNoTracking().ToListAsync();
            // Windows are resolved in the server's local time zone and stored back as UTC.
            var (name, startLocal, endLocal) = WindowAt(now.ToLocalTime(), shifts);
            // A leftover page from the very start of this window (restart, clock step)
            // is followed by the next window rather than forked into two pages for the same shift.
            if (latest != null && startLocal.ToUniversalTime() <= latest.StartUtc)
                (name, startLocal, endLocal) = WindowAt(latest.EndUtc.ToLocalTime().AddMinutes(1), shifts);

            var checklist = await GetChecklistAsync(db);
            var log = new ShiftLog
            {
                ShiftName = name,
                StartUtc = startLocal.ToUniversalTime(),
                EndUtc = endLocal.ToUniversalTime(),
                ChecklistJson = JsonSerializer.Serialize(checklist.Select(i => new ChecklistItemDto { Item = i }).ToList(), Json)
            };
            db.ShiftLogs.Add(log);
            await db.SaveChangesAsync();
            return await ToDtoAsync(db, log, now);
        }
        finally
        {
            OpenGate.Release();
        }
    }

    public async Task<ShiftLogDto?> GetAsync(long id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var log = await db.ShiftLogs.AsNoTracking().FirstOrDefaultAsync(l => l.Id == id);
        // This is a read-only lookup that returns null for an unknown id. The alarm board runs up
        // to the real current time.
        return log is null ? null : await ToDtoAsync(db, log, DateTime.UtcNow);
    }

    public async Task<List<ShiftLogSummaryDto>> ListAsync(int take = 60, string? status = null)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var q = db.ShiftLogs.AsNoTracking();
        // The status filter is an exact string comparison; an empty or null status lists every
        // page.
        if (!string.IsNullOrEmpty(status)) q = q.Where(l => l.Status == status);
        // The page count is clamped to 1–500, so a zero or negative take still returns one page.
        var logs = await q.OrderByDescending(l => l.StartUtc).Take(Math.Clamp(take, 1, 500)).ToListAsync();

        var ids = logs.Select(l => l.Id).ToList();
        // Entry counts for the listed pages come from a single grouped query. Pages with no
        // entries are absent from the dictionary, and GetValueOrDefault reports them as 0.
        var counts = await db.ShiftLogEntries.Where(e => ids.Contains(e.ShiftLogId))
            .GroupBy(e => e.ShiftLogId)
            .Select(g => new { g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.Count);

        return logs.Select(l => new ShiftLogSummaryDto
        {
            Id = l.Id,
            ShiftName = l.ShiftName,
            StartUtc = Utc(l.StartUtc),
            EndUtc = Utc(l.EndUtc),
            Status = l.Status,
            EntryCount = counts.GetValueOrDefault(l.Id),
            HandedOverBy = l.HandedOverBy,
            AcceptedBy = l.AcceptedBy,
            SignedOffBy = l.SignedOffBy
        }).ToList();
    }

    // ========================================================================
    // Entries
    // ========================================================================

    public async Task<(bool Ok, string Error, ShiftLogEntryDto? Entry)> AddEntryAsync(
        long logId, NewLogEntryRequest req, Actor actor)
    {
        // Validation runs before the database is opened, in this order: empty text, length after
        // trimming, category. The first failure is returned as the user message.
        var text = (req.Text ?? "").Trim();
        if (text.Length == 0) return (false, "Write the entry.", null);
        if (text.Length > 2000) return (false, "Entries are up to 2,000 characters.", null);
        if (!Categories.Contains(req.Category)) return (false, "Unknown category.", null);

        await using var db = await _dbFactory.CreateDbContextAsync();
        var log = await db.ShiftLogs.FindAsync(logId);
        if (log is null) return (false, "Logbook page not found.", null);
        // Entries may still be written after handover, until the incoming operator accepts the
        // page.
        if (log.Status is not ("Open" or "HandedOver"))
            return (false, "This shift's page is closed. Write in the current shift.", null);

        var entry = new ShiftLogEntry
        {
            ShiftLogId = logId,
            UserId = actor.UserId,
            UserName = actor.UserName,
            Category = req.Category,
            Text = text
        };

        // An entry can refer to an alarm event; capture a snapshot of it so the
        // evidence survives the event's retention window.
        if (req.AlarmEventId is { } alarmId)
        {
            // A referenced alarm that no longer exists rejects the whole entry instead of saving
            // it without the link.
            var a = await db.AlarmEvents.AsNoTracking().FirstOrDefaultAsync(x => x.Id == alarmId);
            if (a is null) return (false, "That alarm event no longer exists.", null);
            entry.AlarmEventId = a.Id;
            // The snapshot combines the local time, priority, rule, tag and any message, cut to
            // 400 characters, so the entry still reads correctly if the alarm row is later
            // removed.
            entry.AlarmText = Trunc(
                $"{a.Timestamp.ToLocalTime():HH:mm:ss} {a.Priority} {a.RuleName} ({a.Tag})" +
                (string.IsNullOrEmpty(a.Message) ? "" : ": " + a.Message), 400);
        }

        db.ShiftLogEntries.Add(entry);
        // Saving before the audit call and the mapping means the entry's database-generated values
        // are available to both.
        await db.SaveChangesAsync();
        await _audit.LogAsync(actor.UserId, actor.UserName, "Logbook Entry", "Operation", "ShiftLog", logId.ToString(),
            null, null, actor.Ip,
            $"[{entry.Category}] {Trunc(text, 300)}" + (entry.AlarmEventId != null ? $" · alarm #{entry.AlarmEventId}" : ""));
        return (true, "Entry added.", ToDto(entry));
    }

    // ========================================================================
    // Checklist
    // ========================================================================

    /// <summary>The site's standard checklist (falls back to the built-in five items).</summary>
    public async Task<List<string>> GetChecklistAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // This public overload only opens a context; the private overload does the work so
        // GetCurrentAsync can reuse its existing context.
        return await GetChecklistAsync(db);
    }

    private static async Task<List<string>> GetChecklistAsync(AppDbContext db)
    {
        var row = await db.LogbookSettings.AsNoTracking().FirstOrDefaultAsync();
        return row is null
            ? DefaultChecklist.ToList()
            : JsonSerializer.Deserialize<List<string>>(row.ChecklistJson) ?? new List<string>();
    }

    /// <summary>
    /// Edits the standard checklist. Open pages are updated in step so the items the
    /// crew is about to sign on match what will be recorded; handed-over pages keep the
    /// checklist they were handed over with.
    /// </summary>
    public async Task<(bool Ok, string Error)> SaveChecklistAsync(List<string> items, Actor actor)
    {
        // Items are trimmed, blanks are dropped, and duplicates are removed by exact text before
        // the limits apply. Thirty-five entries that contain duplicates can therefore still pass
        // if 30 or fewer distinct items remain.
        var clean = items
            .Select(i => (i ?? "").Trim()).Where(i => i.Length > 0).Distinct().ToList();
        if (clean.Count > 30) return (false, "Up to 30 checklist items.");
        if (clean.Any(i => i.Length > 200)) return (false, "Checklist items are up to 200 characters.");

        await using var db = await _dbFactory.CreateDbContextAsync();
        var row = await db.LogbookSettings.FirstOrDefaultAsync();
        // The settings table is treated as a single row, which is created the first time a
        // checklist is saved.
        if (row is null) db.LogbookSettings.Add(row = new LogbookSettings());
        row.ChecklistJson = JsonSerializer.Serialize(clean);
        row.UpdatedAt = DateTime.UtcNow;

        // Only Open pages are rewritten, and each rewritten page's item states are reset to blank.
        // HandedOver and later pages keep their checklist, and with it the input to their sign-off
        // hash.
        var open = await db.ShiftLogs.Where(l => l.Status == "Open").ToListAsync();
        foreach (var log in open)
            log.ChecklistJson = JsonSerializer.Serialize(
                clean.Select(i => new ChecklistItemDto { Item = i }).ToList(), Json);

        await db.SaveChangesAsync();
        await _audit.LogAsync(actor.UserId, actor.UserName, "Handover Checklist Updated", "Config", "LogbookSettings", "1",
            null, null, actor.Ip, string.Join(" | ", clean));
        return (true, "Checklist saved.");
    }

    // ========================================================================
    // Handover → acceptance → sign-off
    // ========================================================================

    public async Task<(bool Ok, string Error)> HandOverAsync(long logId, HandoverRequest req, Actor actor)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var log = await db.ShiftLogs.FindAsync(logId);
        if (log is null) return (false, "Logbook page not found.");
        if (log.Status != "Open") return (false, "This shift is already " + Describe(log.Status) + ".");

        // The page's own stored checklist defines which items must be answered; the posted list
        // only supplies states and comments.
        var serverItems = JsonSerializer.Deserialize<List<ChecklistItemDto>>(log.ChecklistJson, Json) ?? new();
        var posted = req.Checklist ?? new List<ChecklistItemDto>();

        // The checklist comes from the server; each item takes the posted state,
        // matched by text, so a client cannot add, drop or rename items.
        var merged = new List<ChecklistItemDto>();
        foreach (var item in serverItems)
        {
            // Posted items are matched by exact text, and the first match wins. Posted items that
            // are not on the server list are ignored.
            var p = posted.FirstOrDefault(x => x.Item == item.Item);
            var state = p?.State ?? "";
            // A missing or blank state fails the handover at the first unanswered item, and
            // nothing on the page is changed.
            if (state is not ("Done" or "NA" or "Issue"))
                return (false, $"Complete the checklist: “{item.Item}”.");
            var comment = (p?.Comment ?? "").Trim();
            // An Issue needs a non-blank comment. Done and NA may have an empty one. Comments are
            // stored cut to 500 characters.
            if (state == "Issue" && comment.Length == 0)
                return (false, $"Describe the issue for “{item.Item}”.");
            merged.Add(new ChecklistItemDto { Item = item.Item, State = state, Comment = Trunc(comment, 500) });
        }

        var summary = (req.Summary ?? "").Trim();
        // The summary is checked after the checklist, so checklist errors are reported first.
        if (summary.Length == 0) return (false, "Write a handover summary for the incoming operator.");

        // Every validation has already passed at this point, so the merged checklist, summary and
        // status are saved together in one SaveChangesAsync call.
        log.ChecklistJson = JsonSerializer.Serialize(merged, Json);
        log.Summary = Trunc(summary, 4000);
        log.Status = "HandedOver";
        log.HandedOverBy = actor.UserName;
        log.HandedOverAt = DateTime.UtcNow;
        await db.SaveChangesAsync();

        var issues = merged.Count(i => i.State == "Issue");
        await _audit.LogAsync(actor.UserId, actor.UserName, "Shift Handed Over", "Operation", "ShiftLog", logId.ToString(),
            null, null, actor.Ip,
            $"{log.ShiftName} {log.StartUtc.ToLocalTime():yyyy-MM-dd HH:mm}: {merged.Count} checklist item(s), {issues} issue(s)");
        return (true, "Handed over. The incoming operator accepts it to take over the logbook.");
    }

    public async Task<(bool Ok, string Error)> AcceptAsync(long logId, AcceptHandoverRequest req, Actor actor)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var log = await db.ShiftLogs.FindAsync(logId);
        if (log is null) return (false, "Logbook page not found.");
        if (log.Status != "HandedOver")
            return (false, log.Status == "Open" ? "This shift has not been handed over yet." : "This shift is already " + Describe(log.Status) + ".");
        // The person who handed over cannot accept. User names are compared case-insensitively, so
        // changing only the case of a name does not get past this check.
        if (string.Equals(log.HandedOverBy, actor.UserName, StringComparison.OrdinalIgnoreCase))
            return (false, "The incoming operator accepts the handover. Sign in as the next shift's operator.");

        log.Status = "Accepted";
        log.AcceptedBy = actor.UserName;
        log.AcceptedAt = DateTime.UtcNow;
        // The optional note is trimmed and cut to 1,000 characters. It is never null, which the
        // audit message below relies on.
        log.AcceptNote = Trunc((req.Note ?? "").Trim(), 1000);
        await db.SaveChangesAsync();
        await _audit.LogAsync(actor.UserId, actor.UserName, "Shift Handover Accepted", "Operation", "ShiftLog", logId.ToString(),
            null, null, actor.Ip,
            $"{log.ShiftName} {log.StartUtc.ToLocalTime():yyyy-MM-dd HH:mm} from {log.HandedOverBy}" +
            (log.AcceptNote.Length > 0 ? ": " + log.AcceptNote : ""));
        return (true, "Handover accepted. The logbook is now on your shift.");
    }

    /// <summary>The hash the sign-off binds: the accepted page and its entries in order.</summary>
    public async Task<(bool Ok, string Error, string Hash)> PrepareSignOffAsync(long logId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var log = await db.ShiftLogs.AsNoTracking().FirstOrDefaultAsync(l => l.Id == logId);
        // On failure the hash is null, so callers must check Ok before using it.
        if (log is null) return (false, "Logbook page not found.", null!);
        if (log.Status == "SignedOff") return (false, "Already signed off by " + log.SignedOffBy + ".", null!);
        if (log.Status != "Accepted") return (false, "Sign off after the handover has been accepted.", null!);
        // Entries are hashed in Id order. CompleteSignOffAsync uses the same order, and both must
        // stay aligned or the hashes will never match.
        var entries = await db.ShiftLogEntries.AsNoTracking().Where(e => e.ShiftLogId == logId)
            .OrderBy(e => e.Id).ToListAsync();
        return (true, "", Hash(log, entries));
    }

    public async Task<(bool Ok, string Error)> CompleteSignOffAsync(
        long logId, string hash, string? comment, Actor actor)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var log = await db.ShiftLogs.FindAsync(logId);
        // A page that disappeared or moved on since PrepareSignOffAsync gets the same reload
        // message as a hash mismatch.
        if (log is null || log.Status != "Accepted")
            return (false, "The page changed while signing. Reload it.");

        var entries = await db.ShiftLogEntries.AsNoTracking().Where(e => e.ShiftLogId == logId)
            .OrderBy(e => e.Id).ToListAsync();
        // The hash is recomputed from the current page and entries. An entry added or a field
        // changed after PrepareSignOffAsync changes it and blocks the sign-off.
        var computed = Hash(log, entries);
        // The comparison trims the posted hash and ignores case. The computed lowercase value is
        // what gets stored.
        if (!string.Equals(computed, (hash ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            return (false, "The page changed while signing. Reload it.");
        hash = computed;

        log.Status = "SignedOff";
        log.SignedOffBy = actor.UserName;
        log.SignedOffAt = DateTime.UtcNow;
        log.SupervisorComment = Trunc((comment ?? "").Trim(), 1000);
        // Status and the sign-off fields are not hashed, so recomputing Hash over the signed-off
        // page with the same entries gives back this stored value.
        log.RecordHash = hash;
        await db.SaveChangesAsync();
        await _audit.LogAsync(actor.UserId, actor.UserName, "Shift Log Signed Off", "Operation", "ShiftLog", logId.ToString(),
            null, null, actor.Ip,
            $"{log.ShiftName} {log.StartUtc.ToLocalTime():yyyy-MM-dd HH:mm} · hash {hash[..12]}…" +
            (log.SupervisorComment.Length > 0 ? " · " + log.SupervisorComment : ""));
        return (true, "Signed off.");
    }

    /// <summary>SHA-256 over the canonical page: id, window, checklist, summary, handover, and the entries in order.</summary>
    internal static string Hash(ShiftLog log, IEnumerable<ShiftLogEntry> entries)
    {
        // The canonical form is the default-options JSON of this anonymous object, with properties
        // in declaration order. Reordering or renaming a property, or changing the serializer
        // options, changes every hash, and stored RecordHash values would no longer recompute.
        var canonical = JsonSerializer.Serialize(new
        {
            log.Id,
            log.ShiftName,
            StartUtc = Utc(log.StartUtc).ToString("o"),
            EndUtc = Utc(log.EndUtc).ToString("o"),
            log.ChecklistJson,
            log.Summary,
            log.HandedOverBy,
            HandedOverAt = log.HandedOverAt?.ToString("o"),
            log.AcceptedBy,
            AcceptedAt = log.AcceptedAt?.ToString("o"),
            log.AcceptNote,
            Entries = entries.Select(e => new
            {
                e.Id,
                At = Utc(e.AtUtc).ToString("o"),
                e.UserName,
                e.Category,
                e.Text,
                e.AlarmEventId,
                e.AlarmText
            })
        });
        // The hash is the SHA-256 of the UTF-8 bytes, written as 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
    }

    // ========================================================================
    // DTO mapping
    // ========================================================================

    private static async Task<ShiftLogDto> ToDtoAsync(AppDbContext db, ShiftLog log, DateTime now)
    {
        // For display, entries are ordered by time, with Id as the tie-break.
        var entries = await db.ShiftLogEntries.AsNoTracking().Where(e => e.ShiftLogId == log.Id)
            .OrderBy(e => e.AtUtc).ThenBy(e => e.Id).ToListAsync();

        // Alarm board for the shift: alarms raised from the shift start until the later
        // of the shift end and the acceptance (or now, while not yet accepted).
        var until = new[] { log.EndUtc, log.AcceptedAt ?? now }.Max();
        var raised = db.AlarmEvents.AsNoTracking()
            .Where(a => a.Transition == "Raised" && a.Timestamp >= log.StartUtc && a.Timestamp <= until);
        // At most the 200 newest raised alarms are loaded for the board.
        var first = await raised.OrderByDescending(a => a.Timestamp).Take(200).ToListAsync();

        var dto = new ShiftLogDto
        {
            Id = log.Id,
            ShiftName = log.ShiftName,
            StartUtc = Utc(log.StartUtc),
            EndUtc = Utc(log.EndUtc),
            Status = log.Status,
            Summary = log.Summary,
            Checklist = JsonSerializer.Deserialize<List<ChecklistItemDto>>(log.ChecklistJson, Json) ?? new(),
            HandedOverBy = log.HandedOverBy,
            HandedOverAt = UtcN(log.HandedOverAt),
            AcceptedBy = log.AcceptedBy,
            AcceptedAt = UtcN(log.AcceptedAt),
            AcceptNote = log.AcceptNote,
            SignedOffBy = log.SignedOffBy,
            SignedOffAt = UtcN(log.SignedOffAt),
            SupervisorComment = log.SupervisorComment,
            RecordHash = log.RecordHash,
            Entries = entries.Select(ToDto).ToList(),
            Alarms = first.Select(a => new ShiftAlarmDto
            {
                Id = a.Id,
                Timestamp = Utc(a.Timestamp),
                RuleName = a.RuleName,
                Tag = a.Tag,
                Priority = a.Priority,
                Message = a.Message ?? ""
            }).ToList()
        };
        // Fewer than 200 loaded means the list is complete and its length is the count. Otherwise
        // a separate count query gives the true total.
        dto.AlarmCount = first.Count < 200 ? first.Count : await raised.CountAsync();
        return dto;
    }

    private static ShiftLogEntryDto ToDto(ShiftLogEntry e) => new()
    {
        Id = e.Id,
        AtUtc = Utc(e.AtUtc),
        UserName = e.UserName,
        Category = e.Category,
        Text = e.Text,
        AlarmEventId = e.AlarmEventId,
        AlarmText = e.AlarmText
    };

    /// <summary>
    /// This only relabels the Kind as UTC without shifting the clock value, so it assumes the
    /// stored values already are UTC.
    /// </summary>
    private static DateTime Utc(DateTime t) => DateTime.SpecifyKind(t, DateTimeKind.Utc);
    private static DateTime? UtcN(DateTime? t) => t.HasValue ? Utc(t.Value) : null;
    /// <summary>
    /// Keeps the first n characters; strings at or under the limit are returned unchanged.
    /// </summary>
    private static string Trunc(string s, int n) => s.Length <= n ? s : s[..n];
    /// <summary>
    /// Known statuses become readable phrases for error messages. Any other status is shown
    /// lowercased.
    /// </summary>
    private static string Describe(string status) => status switch
    {
        "HandedOver" => "handed over",
        "Accepted" => "accepted",
        "SignedOff" => "signed off",
        _ => status.ToLowerInvariant()
    };
}
