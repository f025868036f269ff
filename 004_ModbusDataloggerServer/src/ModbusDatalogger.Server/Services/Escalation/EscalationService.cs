using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services.Escalation;

/// <summary>Turns alarm transitions into notifications.</summary>
///
/// <para>
/// Raising: find a policy for the rule and send level 1 at once. Acknowledging: stop, and tell
/// the others who did it. Standing: every tick, send whatever level is now due. Every send is
/// one <c>NotificationLog</c> row, so the log is a record of who was told, not just of failures.
/// </para>
///
/// <para>
/// State is in the database, not in memory, because the server restarts. <c>NextLevel</c> and
/// <c>NotifiedContactIds</c> live on the incident, so the tick picks up open incidents where it
/// left off.
/// </para>
///
/// <para>
/// One lock serialises the tick and transition handling.
/// </para>
public sealed class EscalationService : IEscalationService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IServiceScopeFactory _scopes;
    private readonly CatalogState _catalog;
    private readonly ILogger<EscalationService> _logger;
    private readonly Func<DateTime> _utcNow;
    private readonly SemaphoreSlim _lock = new(1, 1);

    // Caches. Reloaded from the database once they are older than CacheTtl, and on demand
    // through Invalidate.
    private List<EscalationPolicy> _policies = [];
    private List<NotifyContact> _contacts = [];
    private List<OnCallShift> _shifts = [];
    private DateTime _loadedAt = DateTime.MinValue;
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(60);

    public EscalationService(
        IDbContextFactory<AppDbContext> dbFactory,
        IServiceScopeFactory scopes,
        CatalogState catalog,
        ILogger<EscalationService> logger,
        Func<DateTime>? utcNow = null)
    {
        _dbFactory = dbFactory;
        _scopes = scopes;
        _catalog = catalog;
        _logger = logger;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    public void Invalidate() => _loadedAt = DateTime.MinValue;

    // ====================================================================== caches

    private async Task LoadAsync()
    {
        if (DateTime.UtcNow - _loadedAt < CacheTtl) return;

        await using var db = await _dbFactory.CreateDbContextAsync();
        _policies = await db.EscalationPolicies.AsNoTracking().Where(p => p.Enabled).ToListAsync();
        _contacts = await db.NotifyContacts.AsNoTracking().ToListAsync();
        _shifts = await db.OnCallShifts.AsNoTracking().ToListAsync();
        _loadedAt = DateTime.UtcNow;
    }

    // Path label per rule, taken from the tag catalog. The catalog changes rarely (an import),
    // so this is refreshed when the catalog version bumps rather than on a schedule.
    private Dictionary<string, string> _tagPaths = new(StringComparer.OrdinalIgnoreCase);
    private long _tagPathsVersion = -1;

    private async Task<string?> TagPathAsync(string tag)
    {
        if (_tagPathsVersion != _catalog.Version)
        {
            using var scope = _scopes.CreateScope();
            var catalog = await scope.ServiceProvider.GetRequiredService<ITagService>().GetCatalogAsync();
            _tagPaths = catalog.Tags.GroupBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Path, StringComparer.OrdinalIgnoreCase);
            _tagPathsVersion = _catalog.Version;
        }
        return _tagPaths.TryGetValue(tag, out var path) ? path : null;
    }

    // Which policy applies to this rule, if any.
    public async Task<EscalationPolicy?> PolicyForAsync(AlarmRule rule)
    {
        await LoadAsync();
        if (_policies.Count == 0) return null;
        return EscalationPlanner.PolicyFor(_policies, rule.Priority, rule.Tag, await TagPathAsync(rule.Tag));
    }

    // ====================================================================== transitions

    private static DateTime Local(DateTime utc) => TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), TimeZoneInfo.Local);

    public async Task HandleTransitionsAsync(IReadOnlyList<AlarmTransition> transitions, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            await LoadAsync();
            foreach (var t in transitions)
            {
                try
                {
                    switch (t.Type)
                    {
                        case "Raised": await OnRaisedAsync(t, ct); break;
                        case "Acknowledged": await OnAckedAsync(t, ct); break;
                        case "Cleared": await OnClearedAsync(t, ct); break;
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Escalation: {Type} of {Rule} failed", t.Type, t.Rule.Name);
                }
            }
        }
        finally { _lock.Release(); }
    }

    private async Task OnRaisedAsync(AlarmTransition t, CancellationToken ct)
    {
        var policy = EscalationPlanner.PolicyFor(_policies, t.Rule.Priority, t.Rule.Tag, await TagPathAsync(t.Rule.Tag));
        if (policy is null) return;

        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        // A rule that re-raises before it was acknowledged must not end up with two open
        // incidents: the second one's acknowledgement would only close the newest. The older
        // notification trail is already in the log, so closing loses nothing.
        foreach (var old in await db.AlarmIncidents.Where(i => i.RuleId == t.Rule.Id && i.ClosedAtUtc == null).ToListAsync(ct))
            old.ClosedAtUtc = _utcNow();

        var now = _utcNow();
        var inc = new AlarmIncident
        {
            RuleId = t.Rule.Id,
            RuleName = t.Rule.Name,
            Tag = t.Rule.Tag,
            Priority = t.Rule.Priority,
            Message = Trunc(t.Message, 500),
            Value = double.IsFinite(t.Value) ? t.Value : 0,
            PolicyId = policy.Id,
            RaisedAtUtc = now,
            ClockStartUtc = now,
        };
        db.AlarmIncidents.Add(inc);
        await db.SaveChangesAsync(ct);

        await ProcessAsync(db, inc, policy, ct);
        await db.SaveChangesAsync(ct);
    }

    private async Task OnAckedAsync(AlarmTransition t, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var inc = await db.AlarmIncidents.Where(i => i.RuleId == t.Rule.Id && i.ClosedAtUtc == null)
            .OrderByDescending(i => i.Id).FirstOrDefaultAsync(ct);
        if (inc is null) return;

        var via = _remoteAcks.TryRemove(t.Rule.Id, out var remote) ? remote : ("app", t.UserName ?? "operator");

        inc.AckedAtUtc = _utcNow();
        inc.AckedBy = Trunc(via.Item2, 100);
        inc.AckedVia = via.Item1;
        inc.ClosedAtUtc = _utcNow(); // out of the escalation hands

        var policy = await db.EscalationPolicies.AsNoTracking().FirstOrDefaultAsync(p => p.Id == inc.PolicyId, ct);
        if (policy?.NotifyOnAck ?? false)
            await FollowUpAsync(db, inc, "Acknowledged", $"{via.Item2} ({via.Item1})", ct);

        await db.SaveChangesAsync(ct);
    }

    private async Task OnClearedAsync(AlarmTransition t, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var inc = await db.AlarmIncidents.Where(i => i.RuleId == t.Rule.Id && i.ClosedAtUtc == null)
            .OrderByDescending(i => i.Id).FirstOrDefaultAsync(ct);
        if (inc is null) return;

        inc.ClearedAtUtc = _utcNow();
        var policy = await db.EscalationPolicies.AsNoTracking().FirstOrDefaultAsync(p => p.Id == inc.PolicyId, ct);
        if (policy is null || policy.StopOnClear)
            inc.ClosedAtUtc = _utcNow();

        if (policy?.NotifyOnClear == true)
            await FollowUpAsync(db, inc, "Cleared", null, ct);

        await db.SaveChangesAsync(ct);
    }

    // ====================================================================== the tick

    public async Task TickAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            await LoadAsync();
            await using var db = await _dbFactory.CreateDbContextAsync(ct);
            var open = await db.AlarmIncidents.Where(i => i.ClosedAtUtc == null).ToListAsync(ct);
            if (open.Count == 0) return;

            var policies = await db.EscalationPolicies.AsNoTracking().ToDictionaryAsync(p => p.Id, ct);
            foreach (var inc in open)
            {
                if (!policies.TryGetValue(inc.PolicyId, out var policy) || !policy.Enabled)
                    inc.ClosedAtUtc = _utcNow();
                else
                    await ProcessAsync(db, inc, policy, ct);
            }
            await db.SaveChangesAsync(ct);
        }
        finally { _lock.Release(); }
    }

    private async Task ProcessAsync(AppDbContext db, AlarmIncident inc, EscalationPolicy p, CancellationToken ct)
    {
        var now = _utcNow();
        var local = Local(now);
        var sends = EscalationPlanner.Due(inc, p, EscalationPlanner.Levels(p), now, local);
        if (sends.Count == 0) return;

        using var scope = _scopes.CreateScope();
        var notify = scope.ServiceProvider.GetRequiredService<INotificationService>();
        var settings = await notify.GetSettingsAsync();

        foreach (var s in sends)
        {
            var contacts = Recipients(s.Step, now, out var note);
            if (note is not null) Log(db, inc, s.Level, s.Kind, "-", "rota", false, note);

            // Only offer replies by SMS if there is a way back (a public address and a Twilio account).
            var smsReplies = !string.IsNullOrWhiteSpace(settings.PublicBaseUrl) && !string.IsNullOrWhiteSpace(settings.TwilioAccountSid);
            var message = AlarmMessage.For(inc, s.Level, s.Kind, null, smsReplies);

            await DeliverAsync(db, notify, settings, inc, s.Level, s.Kind, s.Step.Channels, contacts, message, ct);

            var ids = EscalationPlanner.Ids(inc.NotifiedContactIds);
            ids.AddRange(contacts.Select(c => c.Id).Where(id => !ids.Contains(id)));
            inc.NotifiedContactIds = Trunc(string.Join(",", ids), 1000);
        }
    }

    // Who one step notifies. An on-call step with nobody on call falls back to the step's named
    // contacts, and says so, because someone has to hear about this.
    private List<NotifyContact> Recipients(EscalationLevel step, DateTime utcNow, out string? note)
    {
        List<int> ids;
        note = null;
        if (step.Target == "oncall")
        {
            ids = EscalationPlanner.OnDuty(_shifts, Local(utcNow));
            if (ids.Count == 0)
            {
                ids = step.ContactIds;
                note = ids.Count > 0 ? "nobody on call; notified the level's backup contacts" : "nobody on call and no backup contacts";
            }
        }
        else ids = step.ContactIds;

        return _contacts.Where(c => c.Enabled && ids.Contains(c.Id)).ToList();
    }

    private async Task DeliverAsync(AppDbContext db, INotificationService notify, NotificationSettings s,
        AlarmIncident inc, int level, string kind, IEnumerable<string> channels,
        List<NotifyContact> contacts, AlarmMessage msg, CancellationToken ct)
    {
        foreach (var ch in channels.Distinct())
        {
            // Webhooks and a Telegram group chat are one endpoint, not one per person.
            if (ch == "webhook" || (ch == "telegram" && contacts.All(c => string.IsNullOrWhiteSpace(c.TelegramChatId))))
            {
                var (ok, detail) = await notify.SendToAsync(ch, null, msg, s, ct);
                Log(db, inc, level, kind, ch, ch == "webhook" ? "webhook" : "group chat", ok, detail);
                continue;
            }
            foreach (var c in contacts)
            {
                if (ch == "telegram" && string.IsNullOrWhiteSpace(c.TelegramChatId)) continue;
                var (ok, detail) = await notify.SendToAsync(ch, c, msg, s, ct);
                Log(db, inc, level, kind, ch, c.Name, ok, detail);
            }
        }
    }

    // The second notification about an incident: it has been acknowledged, or has cleared, and
    // the people already told should hear it. Sent only to the channels the levels reached so far
    // use (no voice), and only to people who were actually notified.
    private async Task FollowUpAsync(AppDbContext db, AlarmIncident inc, string kind, string? by, CancellationToken ct)
    {
        var ids = EscalationPlanner.Ids(inc.NotifiedContactIds);
        if (ids.Count == 0) return;

        var p = await db.EscalationPolicies.AsNoTracking().FirstOrDefaultAsync(x => x.Id == inc.PolicyId, ct);
        var channels = p is null ? [] : EscalationPlanner.Levels(p).Take(Math.Max(1, inc.NextLevel))
            .SelectMany(l => l.Channels).Where(c => c != "voice").Distinct().ToList();
        if (channels.Count == 0) return;

        using var scope = _scopes.CreateScope();
        var notify = scope.ServiceProvider.GetRequiredService<INotificationService>();
        var settings = await notify.GetSettingsAsync();
        var contacts = _contacts.Where(c => ids.Contains(c.Id)).ToList();
        await DeliverAsync(db, notify, settings, inc, inc.NextLevel, kind, channels, contacts,
            AlarmMessage.For(inc, inc.NextLevel, kind, by, false), ct);
    }

    // ====================================================================== acknowledging over SMS / phone

    public async Task<(bool Found, string Text)> AckFromRemoteAsync(long incidentId, NotifyContact? contact, string via, string? remoteName = null)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var inc = await db.AlarmIncidents.FirstOrDefaultAsync(i => i.Id == incidentId);
        if (inc is null) return (false, $"Incident #{incidentId} not found.");
        if (inc.AckedAtUtc is not null) return (true, $"Incident #{incidentId} was already acknowledged by {inc.AckedBy}.");

        var who = contact is not null
            ? string.IsNullOrWhiteSpace(contact.UserName) ? contact.Name ?? "" : contact.UserName!
            : remoteName ?? via;
        var userId = "contact:" + (contact?.Id.ToString() ?? via);

        using var scope = _scopes.CreateScope();
        if (!string.IsNullOrWhiteSpace(contact?.UserName))
        {
            var user = await scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>().FindByNameAsync(contact.UserName!);
            if (user is not null) userId = user.Id;
        }

        var alarms = scope.ServiceProvider.GetRequiredService<IAlarmService>();
        _remoteAcks[inc.RuleId] = (via, who);
        if (!await alarms.AckAsync(inc.RuleId, userId, who, $"Acknowledged via {via} (incident #{inc.Id})", null))
        {
            _remoteAcks.TryRemove(inc.RuleId, out _);
            if (inc.ClosedAtUtc is null)
            {
                // The alarm is no longer active; close the incident here.
                inc.AckedAtUtc = _utcNow(); inc.AckedBy = Trunc(who, 100); inc.AckedVia = via;
                inc.ClosedAtUtc = _utcNow();
                await db.SaveChangesAsync();
            }
            return (true, $"Incident #{incidentId} closed. The alarm was no longer active.");
        }

        // AckAsync publishes back through HandleTransitionsAsync, which considers the incident
        // acknowledged and follows up; do not do it twice.
        Log(db, inc, inc.NextLevel, "Inbound", via, who, true, "acknowledged");
        await db.SaveChangesAsync();
        return (true, $"Alarm {inc.RuleName} acknowledged by {who}. Escalation stopped.");
    }

    // Who is on call right now.
    public async Task<List<NotifyContact>> OnDutyNowAsync()
    {
        Invalidate();
        await LoadAsync();
        var ids = EscalationPlanner.OnDuty(_shifts, Local(_utcNow()));
        return _contacts.Where(c => c.Enabled && ids.Contains(c.Id)).ToList();
    }

    // How and by whom a remote acknowledgement came in, per rule, until OnAckedAsync picks it up.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, (string Via, string By)> _remoteAcks = new();

    // ====================================================================== test

    // Sends a test for one level to the people it would reach. Simulated: no alarm, no incident.
    public async Task<(bool Ok, string Text)> SendTestAsync(int policyId, int level, string requestedBy)
    {
        Invalidate();
        await LoadAsync();
        await using var db = await _dbFactory.CreateDbContextAsync();
        var p = await db.EscalationPolicies.AsNoTracking().FirstOrDefaultAsync(x => x.Id == policyId);
        if (p is null) return (false, "Policy not found.");
        var levels = EscalationPlanner.Levels(p);
        if (level < 1 || level > levels.Count) return (false, $"The policy has {levels.Count} level(s).");
        var step = levels[level - 1];

        var contacts = Recipients(step, _utcNow(), out var note);
        var fake = new AlarmIncident
        {
            Id = 0, RuleName = p.Name + " (test by " + requestedBy + ")", Priority = p.MinPriority,
            Message = "Test notification. No alarm is active.", Tag = "-", RaisedAtUtc = _utcNow(),
        };

        using var scope = _scopes.CreateScope();
        var notify = scope.ServiceProvider.GetRequiredService<INotificationService>();
        var settings = await notify.GetSettingsAsync();
        // The rows this test adds are the ones after "before".
        var before = db.NotificationLog.Local.Count;
        await DeliverAsync(db, notify, settings, fake, level, "Test", step.Channels, contacts,
            AlarmMessage.For(fake, level, "Test", null, false), default);
        foreach (var row in db.NotificationLog.Local) row.IncidentId = null; // a test has no incident
        var results = db.NotificationLog.Local.Skip(before).ToList();
        await db.SaveChangesAsync();

        var ok = results.Count(r => r.Success);
        return (ok > 0, $"Test level {level}: {ok} of {results.Count} message(s) sent" +
            (note is null ? "" : " (" + note + ")") +
            (results.Any(r => !r.Success) ? "; failures: " + string.Join("; ", results.Where(r => !r.Success).Select(r => $"{r.Channel} {r.Recipient}: {r.Detail}")) : "."));
    }

    private void Log(AppDbContext db, AlarmIncident inc, int level, string kind, string channel, string recipient, bool ok, string? detail)
    {
        db.NotificationLog.Add(new NotificationLogEntry
        {
            TimestampUtc = _utcNow(),
            IncidentId = inc.Id == 0 ? null : inc.Id,
            RuleName = Trunc(inc.RuleName, 100),
            Level = level,
            Kind = kind,
            Channel = Trunc(channel, 20),
            Recipient = Trunc(recipient, 200),
            Success = ok,
            Detail = Trunc(detail, 500),
        });
        if (!ok)
            _logger.LogWarning("Escalation {Kind} L{Level} via {Channel} to {Recipient} failed: {Detail}", kind, level, channel, recipient, detail);
    }

    private static string Trunc(string? s, int max) => string.IsNullOrEmpty(s) ? "" : s.Length <= max ? s : s[..max];
}
