/*
 * Manages alarm rules stored through Entity Framework Core, records alarm transitions, and derives
 * KPIs and a filterable event history. Each public method opens its own short-lived context from
 * the factory, so no tracking state is shared between calls. Transitions, such as those returned
 * by the state service on acknowledgement, go through PersistTransitionsAsync. It writes
 * AlarmEvent rows, logs raises and clears to diagnostics, queues notifications, publishes to the
 * optional feed and signals SignalR clients with "alarmsChanged". GetHistoryAsync and
 * ExportHistoryCsvAsync share FilterQuery, so paging and export apply the same filters.
 */
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Hubs;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace ModbusDatalogger.Server.Services;

/// <summary>
/// Alarm management: configurable rule CRUD, shelving, KPIs
/// (MTTA, chattering, peak rate…) and a filterable history with CSV export.
/// </summary>
public class AlarmService : IAlarmService
{
    /// <summary>
    /// A factory rather than a single context lets each method create and dispose its own context,
    /// even when calls run concurrently.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IAlarmStateService _state;
    private readonly IAuditLogService _audit;
    private readonly IDiagnosticsService _diagnostics;
    private readonly INotificationQueue _notifications;
    private readonly IHubContext<LiveHub> _hub;
    /// <summary>
    /// Optional dependency defaulting to null; when it is absent, PersistTransitionsAsync skips
    /// publishing.
    /// </summary>
    private readonly AlarmTransitionFeed? _feed;

    public AlarmService(IDbContextFactory<AppDbContext> dbFactory,
        IAlarmStateService state, IAuditLogService audit,
        IDiagnosticsService diagnostics, INotificationQueue notifications,
        IHubContext<LiveHub> hub, AlarmTransitionFeed? feed = null)
    {
        _dbFactory = dbFactory;
        _state = state;
        _audit = audit;
        _diagnostics = diagnostics;
        _notifications = notifications;
        _hub = hub;
        _feed = feed;
    }

    // ── Rule CRUD ───────────────────────────────────────────────────────────

    public async Task<List<AlarmRuleDto>> GetRulesAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var rules = await db.AlarmRules.AsNoTracking().OrderBy(x => x.Name).ToListAsync();
        return rules.Select(MapToDto).ToList();
    }

    public async Task<List<AlarmRule>> GetEnabledRulesAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.AlarmRules.AsNoTracking().Where(x => x.Enabled).ToListAsync();
    }

    public async Task<AlarmRuleDto> SaveRuleAsync(AlarmRuleDto dto, string userId, string userName, string ip)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // An Id of zero or less means create. A positive Id that matches no row also leaves rule
        // null, so it is inserted as a new rule and gets a generated key, not dto.Id.
        var rule = dto.Id > 0 ? await db.AlarmRules.FirstOrDefaultAsync(x => x.Id == dto.Id) : null;
        bool isNew = rule == null;
        // CreatedAt is set only when the rule is new; existing rules keep their original value.
        rule ??= new AlarmRule { CreatedAt = DateTime.UtcNow };

        rule.Name = dto.Name;
        rule.Enabled = dto.Enabled;
        rule.Tag = dto.Tag;
        rule.ConditionType = dto.ConditionType;
        rule.Limit = dto.Limit;
        rule.Deadband = dto.Deadband;
        rule.OnDelaySec = dto.OnDelaySec;
        rule.OffDelaySec = dto.OffDelaySec;
        rule.Priority = dto.Priority;
        rule.Latching = dto.Latching;
        rule.AlarmWhenTrue = dto.AlarmWhenTrue;
        rule.NoDataSeconds = dto.NoDataSeconds;
        rule.Setpoint = dto.Setpoint;
        // Saving a rule copies ShelvedUntil from the DTO as well, so the editor can change
        // shelving directly.
        rule.ShelvedUntil = dto.ShelvedUntil;
        rule.MessageTemplate = dto.MessageTemplate;
        rule.UpdatedAt = DateTime.UtcNow;

        // An existing rule was loaded with tracking, so SaveChangesAsync alone writes its updates;
        // only a new rule has to be added.
        if (isNew) db.AlarmRules.Add(rule);
        await db.SaveChangesAsync();

        // Audit runs after the save so that rule.Id holds the key the database generated for a new
        // rule.
        await _audit.LogAsync(userId, userName, "Alarm Rule " + (isNew ? "Created" : "Updated") + ": " + rule.Name,
            "Config", "AlarmRule", rule.Id.ToString(), null, null, ip,
            $"{rule.Tag} {rule.ConditionType} {rule.Limit} [{rule.Priority}]");
        return MapToDto(rule);
    }

    public async Task DeleteRuleAsync(int id, string userId, string userName, string ip)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var rule = await db.AlarmRules.FirstOrDefaultAsync(x => x.Id == id);
        // An unknown id is a silent no-op and writes no audit entry.
        if (rule != null)
        {
            db.AlarmRules.Remove(rule);
            await db.SaveChangesAsync();
            await _audit.LogAsync(userId, userName, "Alarm Rule Deleted: " + rule.Name,
                "Config", "AlarmRule", id.ToString(), null, null, ip, null);
        }
    }

    // ── Audit trail ─────────────────────────────────────────────────────────

    public async Task PersistTransitionsAsync(IReadOnlyList<AlarmTransition> transitions)
    {
        // An empty batch returns before a context is opened, so nothing is logged, queued or
        // broadcast.
        if (transitions.Count == 0) return;
        await using var db = await _dbFactory.CreateDbContextAsync();

        foreach (var t in transitions)
        {
            db.AlarmEvents.Add(new AlarmEvent
            {
                RuleId = t.Rule.Id,
                RuleName = t.Rule.Name,
                Tag = t.Rule.Tag,
                Priority = t.Rule.Priority,
                Transition = t.Type,
                Value = t.Value,
                Timestamp = t.Timestamp,
                UserId = t.UserId,
                UserName = t.UserName,
                Message = t.Message,
                Note = t.Note
            });
        }
        // One SaveChangesAsync writes the whole batch. If it throws, the diagnostics,
        // notifications, feed and hub steps below are not reached.
        await db.SaveChangesAsync();

        // Raise / Clear also go to the diagnostics log
        foreach (var t in transitions.Where(x => x.Type == "Raised" || x.Type == "Cleared"))
        {
            // Cleared maps to Info, Raised with Critical priority to Error, and every other raise
            // to Warning.
            var level = t.Type == "Cleared" ? "Info" : t.Rule.Priority == "Critical" ? "Error" : "Warning";
            await _diagnostics.LogAsync(level, "Alarm", $"Alarm {t.Type}: {t.Rule.Name}", t.Message, null);
        }

        // The full batch is passed on, including acknowledgements and other types that the
        // diagnostics loop above filters out.
        _notifications.QueueAlarmTransitions(transitions);
        _feed?.Publish(transitions);

        // Errors from the hub broadcast are swallowed, so a client push failure cannot fail a
        // persist that has already been saved.
        try { await _hub.Clients.All.SendAsync("alarmsChanged"); } catch { }
    }

    public async Task<bool> AckAsync(int ruleId, string userId, string userName, string? note, string ip)
    {
        // The state service returns null when there is nothing to acknowledge; the method then
        // returns false and records nothing.
        var t = _state.Acknowledge(ruleId, userId, userName, note);
        if (t == null) return false;
        // Goes through the shared persist path so an acknowledgement is stored, notified and
        // broadcast like any other transition.
        await PersistTransitionsAsync(new[] { t });
        await _audit.LogAsync(userId, userName, "Alarm Acknowledged: " + t.Rule.Name,
            "Control", "AlarmRule", ruleId.ToString(), null, null, ip, note);
        return true;
    }

    public async Task<AlarmRuleDto?> ShelveAsync(int ruleId, int minutes, string userId, string userName, string ip)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var rule = await db.AlarmRules.FirstOrDefaultAsync(x => x.Id == ruleId);
        if (rule == null) return null;

        // A positive value shelves the rule from now; zero or a negative value clears
        // ShelvedUntil. For example, 30 gives UtcNow plus 30 minutes.
        bool shelving = minutes > 0;
        rule.ShelvedUntil = shelving ? DateTime.UtcNow.AddMinutes(minutes) : null;
        rule.UpdatedAt = DateTime.UtcNow;
        // The rule update is saved before the audit event is added, so the two are written in
        // separate SaveChangesAsync calls.
        await db.SaveChangesAsync();

        // Shelving is recorded in the audit trail (alongside raises/acks/clears)
        db.AlarmEvents.Add(new AlarmEvent
        {
            RuleId = rule.Id,
            RuleName = rule.Name,
            Tag = rule.Tag,
            Priority = rule.Priority,
            Transition = shelving ? "Shelved" : "Unshelved",
            Value = 0,
            Timestamp = DateTime.UtcNow,
            UserId = userId,
            UserName = userName,
            Message = shelving
                ? $"{rule.Name} shelved for {minutes} min by {userName}"
                : rule.Name + " unshelved by " + userName
        });
        // Value is 0 because shelving has no process value attached.
        await db.SaveChangesAsync();

        await _audit.LogAsync(userId, userName,
            shelving ? $"Alarm Shelved: {rule.Name} ({minutes} min)" : "Alarm Unshelved: " + rule.Name,
            "Control", "AlarmRule", ruleId.ToString(), null, null, ip, null);
        try { await _hub.Clients.All.SendAsync("alarmsChanged"); } catch { }
        return MapToDto(rule);
    }

    // ── KPIs & history ──────────────────────────────────────────────────────

    public async Task<AlarmKpiDto> GetKpiAsync(int hours)
    {
        // Window bounds are forced into 1 to 720 hours: 0 becomes 1 and 1000 becomes 720. This
        // also keeps the per-hour division below from dividing by zero.
        hours = Math.Clamp(hours, 1, 720);
        var windowStart = DateTime.UtcNow.AddHours(-hours);

        await using var db = await _dbFactory.CreateDbContextAsync();
        // Ascending timestamp order is required by the MTTA pairing loop, which assumes each
        // rule's events arrive in time order.
        var raw = await db.AlarmEvents.AsNoTracking().Where(x => x.Timestamp >= windowStart)
            .OrderBy(x => x.Timestamp)
            .Select(x => new { x.RuleId, x.RuleName, x.Transition, x.Priority, x.Timestamp }).ToListAsync();
        var raises = raw.Where(e => e.Transition == "Raised").ToList();

        // Flood detection: bucket raises into 10-minute windows
        var bucket = TimeSpan.FromMinutes(10).Ticks;
        // Integer division floors each timestamp to its 10-minute slot, so 10:17:45 falls into the
        // 10:10 bucket. Only buckets that have raises appear in the dictionary.
        var byBucket = raises.GroupBy(e => new DateTime(e.Timestamp.Ticks / bucket * bucket, DateTimeKind.Utc))
            .ToDictionary(g => g.Key, g => g.Count());
        // Floors the current time the same way so InFloodNow can look up the slot in progress.
        var nowBucket = new DateTime(DateTime.UtcNow.Ticks / bucket * bucket, DateTimeKind.Utc);

        // MTTA: Raised → Acknowledged per rule
        var ackDeltas = new List<double>();
        // Each Raised starts a pending time and the next Acknowledged closes it. A raise at 10:00
        // acknowledged at 10:05 adds 5 minutes. A second raise before any acknowledgement replaces
        // the pending one. An acknowledgement whose raise lies before the window is ignored.
        foreach (var grp in raw.GroupBy(e => e.RuleId))
        {
            DateTime? raisedAt = null;
            foreach (var e in grp)
            {
                if (e.Transition == "Raised") raisedAt = e.Timestamp;
                else if (e.Transition == "Acknowledged" && raisedAt != null)
                {
                    ackDeltas.Add((e.Timestamp - raisedAt.Value).TotalMinutes);
                    raisedAt = null;
                }
            }
        }

        // A rule counts as chattering when it has at least 5 raises in one clock hour. Its
        // reported count is its highest such hourly count, and only the top 10 rules are kept.
        const long hour = 3600L * TimeSpan.TicksPerSecond;
        var chattering = raises.GroupBy(e => (e.RuleName, e.Timestamp.Ticks / hour))
            .Where(g => g.Count() >= 5)
            .GroupBy(g => g.Key.RuleName)
            .Select(g => new KpiCountDto { Name = g.Key, Count = g.Max(x => x.Count()) })
            .OrderByDescending(x => x.Count).Take(10).ToList();

        // Active, unacknowledged and standing counts come from the in-memory state service, not
        // from the event table.
        var active = _state.GetActive();
        var shelved = await db.AlarmRules.AsNoTracking()
            .CountAsync(r => r.ShelvedUntil != null && r.ShelvedUntil > DateTime.UtcNow);

        // A flood period is a 10-minute bucket with more than 10 raises, so exactly 10 does not
        // count. StandingAlarms counts active alarms raised more than 24 hours ago. AvgAckMinutes
        // stays null when no raise-to-acknowledge pair exists.
        return new AlarmKpiDto
        {
            WindowHours = hours,
            TotalRaised = raises.Count,
            RaisedPerHour = Math.Round((double)raises.Count / hours, 2),
            FloodPeriods = byBucket.Count(b => b.Value > 10),
            InFloodNow = byBucket.TryGetValue(nowBucket, out var cur) && cur > 10,
            PeakPer10Min = byBucket.Count == 0 ? 0 : byBucket.Values.Max(),
            AvgAckMinutes = ackDeltas.Count == 0 ? null : Math.Round(ackDeltas.Average(), 1),
            ActiveNow = active.Count,
            UnackedNow = active.Count(a => a.State != "Acked"),
            StandingAlarms = active.Count(a => a.RaisedAt < DateTime.UtcNow.AddHours(-24)),
            ShelvedRules = shelved,
            BadActors = raises.GroupBy(e => e.RuleName)
                .Select(g => new KpiCountDto { Name = g.Key, Count = g.Count() })
                .OrderByDescending(x => x.Count).Take(10).ToList(),
            Chattering = chattering,
            PriorityDistribution = raises.GroupBy(e => e.Priority).ToDictionary(g => g.Key, g => g.Count()),
            RatePer10Min = byBucket.OrderBy(b => b.Key)
                .Select(b => new KpiCountDto { Name = b.Key.ToString("HH:mm"), Count = b.Value }).ToList()
        };
    }

    public async Task<AlarmHistoryPageDto> GetHistoryAsync(AlarmFilterDto filter)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var query = FilterQuery(db, filter);
        // The total is counted on the filtered query before paging, so the client can compute the
        // page count.
        int total = await query.CountAsync();
        // Page is 1-based: page 3 with a PageSize of 50 skips 100 rows and takes the next 50,
        // newest first.
        var events = await query.OrderByDescending(x => x.Timestamp)
            .Skip((filter.Page - 1) * filter.PageSize).Take(filter.PageSize)
            .Select(x => new AlarmEventDto
            {
                Id = x.Id, RuleId = x.RuleId, RuleName = x.RuleName, Tag = x.Tag, Priority = x.Priority,
                Transition = x.Transition, Value = x.Value, Timestamp = x.Timestamp, UserName = x.UserName,
                Message = x.Message, Note = x.Note
            }).ToListAsync();

        return new AlarmHistoryPageDto { Items = events, TotalCount = total, Page = filter.Page, PageSize = filter.PageSize };
    }

    public async Task<byte[]> ExportHistoryCsvAsync(AlarmFilterDto filter)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Export is capped at the 100,000 newest matching events.
        var events = await FilterQuery(db, filter).OrderByDescending(x => x.Timestamp).Take(100000).ToListAsync();

        var sb = new System.Text.StringBuilder();
        // The header order must match the field order joined below.
        sb.AppendLine("Timestamp (UTC),Priority,Alarm,Tag,Transition,Value,User,Message,Note");
        foreach (var e in events)
            sb.AppendLine(string.Join(',', e.Timestamp.ToString("yyyy-MM-dd HH:mm:ss"), Csv(e.Priority), Csv(e.RuleName),
                Csv(e.Tag), Csv(e.Transition), e.Value.ToString("F4"), Csv(e.UserName), Csv(e.Message), Csv(e.Note)));
        // Encoding.UTF8.GetBytes emits no byte-order mark.
        return System.Text.Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Builds an untracked query with optional filters. Each date bound is inclusive, and empty
    /// strings for priority, tag or transition mean no filter.
    /// </summary>
    private static IQueryable<AlarmEvent> FilterQuery(AppDbContext db, AlarmFilterDto f)
    {
        IQueryable<AlarmEvent> q = db.AlarmEvents.AsNoTracking();
        // ToUniversalTime treats Unspecified-kind input as local time before converting, to match
        // the UTC timestamps that are stored.
        if (f.StartDate.HasValue) q = q.Where(x => x.Timestamp >= f.StartDate.Value.ToUniversalTime());
        if (f.EndDate.HasValue) q = q.Where(x => x.Timestamp <= f.EndDate.Value.ToUniversalTime());
        if (!string.IsNullOrEmpty(f.Priority)) q = q.Where(x => x.Priority == f.Priority);
        if (!string.IsNullOrEmpty(f.Tag)) q = q.Where(x => x.Tag == f.Tag);
        if (!string.IsNullOrEmpty(f.Transition)) q = q.Where(x => x.Transition == f.Transition);
        return q;
    }

    /// <summary>
    /// Fields that contain a comma or a quote are wrapped in quotes, with inner quotes doubled, so
    /// a"b,c becomes "a""b,c". Null or empty values become an empty field.
    /// </summary>
    private static string Csv(string? s) =>
        string.IsNullOrEmpty(s) ? "" : (s.Contains(',') || s.Contains('"') ? "\"" + s.Replace("\"", "\"\"") + "\"" : s);

    /// <summary>
    /// Copies the same rule fields SaveRuleAsync writes, plus Id. CreatedAt and UpdatedAt are not
    /// exposed.
    /// </summary>
    private static AlarmRuleDto MapToDto(AlarmRule r) => new()
    {
        Id = r.Id, Name = r.Name, Enabled = r.Enabled, Tag = r.Tag, ConditionType = r.ConditionType,
        Limit = r.Limit, Deadband = r.Deadband, OnDelaySec = r.OnDelaySec, OffDelaySec = r.OffDelaySec,
        Priority = r.Priority, Latching = r.Latching, AlarmWhenTrue = r.AlarmWhenTrue,
        NoDataSeconds = r.NoDataSeconds, Setpoint = r.Setpoint, ShelvedUntil = r.ShelvedUntil, MessageTemplate = r.MessageTemplate
    };
}
