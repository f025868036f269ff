/*
 * Runs user scripts inside the server and keeps their status. LoadAsync reads script rows and the
 * global switch into an immutable Snapshot that it swaps in whole, compiling library scripts once
 * and sharing them with every server script. A 250 ms tick polls the tag registry for changes, and
 * the alarm feed pushes transitions into per-script queues. TryDispatch then starts one DrainAsync
 * task per script, guarded by its Busy flag. Each run goes through Execute, which holds the per-id
 * RunLock, builds a scoped context for the sandbox, and hands the result to Record for counters
 * and backoff. Stats outlive reloads, and _writeCauses links a script's writes to the tag changes
 * they cause, so the loop guard can stop long chains.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;
using ModbusDatalogger.Server.Runtime;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Scripting;

/// The in-process script executor. A background tick collects trigger events
/// per script (startup → alarm → tag change → timer) and drains them on the
/// thread pool; manual calls run on the thread pool as well. A counting
/// semaphore caps how many scripts are running at once.
///
/// Concurrency rules, so a run never corrupts another:
///  - a script runs at most once at a time; an event arriving while it runs (or
///    while it is faulted in backoff) is kept in the pending state
///  - timer: the next run is due one interval after the previous run ended
///  - tagchange: one run per changed tag; repeated changes of the same tag
///    coalesce, keeping the first previous value and the newest current value
///  - alarm: drained in queue order
public sealed class ScriptHost : BackgroundService
{
    /// <summary>
    /// Values of the stored Kind column. Only server-kind rows are scheduled; library rows are
    /// compiled and passed to every server script.
    /// </summary>
    public const string KindServer = "server";
    public const string KindLibrary = "library";

    /// <summary>
    /// Compared ordinally against the stored Trigger column. The tick never queues work for a
    /// manual-trigger script, so such a script runs only through RunNowAsync.
    /// </summary>
    public const string TriggerTimer = "timer";
    public const string TriggerTagChange = "tagchange";
    public const string TriggerAlarm = "alarm";
    public const string TriggerStartup = "startup";
    public const string TriggerManual = "manual";

    /// <summary>
    /// Lists of the accepted values, built from the constants above.
    /// </summary>
    public static readonly string[] Kinds = [KindServer, KindLibrary];
    public static readonly string[] Triggers =
        [TriggerTimer, TriggerTagChange, TriggerAlarm, TriggerStartup, TriggerManual];

    private readonly IServiceProvider _services;
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly TagRegistry _registry;
    private readonly IAlarmStateService _alarmState;
    private readonly ScriptConsole _console;
    private readonly AlarmTransitionFeed _alarmFeed;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<ScriptHost> _logger;

    /// <summary>
    /// A private token that is cancelled by the host's stopping token or by Dispose. It is passed
    /// to engines, run-lock waits, pool waits and writes, so everything in progress sees the stop.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Allows at most four Execute calls at once, counting drain runs and manual runs together.
    /// </summary>
    private readonly SemaphoreSlim _pool = new(4, 4);
    /// <summary>
    /// Serializes LoadAsync, so a reload from the tick and one from an API call never build two
    /// snapshots at the same time.
    /// </summary>
    private readonly SemaphoreSlim _loadLock = new(1, 1);
    /// <summary>
    /// Keyed by script id, not by ServerScript object, so counters and backoff survive a reload
    /// that rebuilds the script.
    /// </summary>
    private readonly ConcurrentDictionary<int, ScriptStats> _stats = new();

    /// tag (OrdinalIgnoreCase) → (depth, until). A change of a tag that a script
    /// wrote within the cause window carries that script's depth + 1.
    private readonly ConcurrentDictionary<string, (int Depth, DateTime Until)> _writeCauses =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Readers copy _snap into a local once, so a whole pass works on one consistent set of
    /// definitions.
    /// </summary>
    private sealed record Snapshot(bool Loaded, bool Enabled,
        IReadOnlyList<LibraryScript> Libraries, IReadOnlyDictionary<int, ServerScript> Scripts)
    {
        /// <summary>
        /// Loaded is false here, so the first EnsureLoadedAsync call loads from the database.
        /// </summary>
        public static readonly Snapshot Empty = new(false, false, Array.Empty<LibraryScript>(),
            new Dictionary<int, ServerScript>());
    }

    /// <summary>
    /// Volatile, so the tick, the drain tasks and alarm callbacks see the newest reference without
    /// taking a lock.
    /// </summary>
    private volatile Snapshot _snap = Snapshot.Empty;
    /// <summary>
    /// A value of 1 means a reload is requested; starting at 1 makes the first tick load.
    /// </summary>
    private int _reloadRequested = 1;
    /// <summary>
    /// Becomes true once and never resets; after that, LoadAsync marks newly appearing startup
    /// scripts itself.
    /// </summary>
    private volatile bool _startupDone;

    public ScriptHost(IServiceProvider services, IDbContextFactory<AppDbContext> dbFactory,
        TagRegistry registry, IAlarmStateService alarmState, ScriptConsole console,
        AlarmTransitionFeed alarmFeed, IHostApplicationLifetime lifetime, ILogger<ScriptHost> logger)
    {
        _services = services;
        _dbFactory = dbFactory;
        _registry = registry;
        _alarmState = alarmState;
        _console = console;
        _alarmFeed = alarmFeed;
        _lifetime = lifetime;
        _logger = logger;
    }

    // === control ==============================================================

    /// Reload definitions at the next tick. Cheap; safe to call from any thread.
    public void Reload() => Interlocked.Exchange(ref _reloadRequested, 1);

    /// <summary>
    /// Loads at once without checking the flag; LoadAsync clears the flag either way.
    /// </summary>
    public Task ReloadNowAsync() => LoadAsync();

    public async Task<bool> IsEnabledAsync()
    {
        await EnsureLoadedAsync();
        return _snap.Enabled;
    }

    public async Task<IReadOnlyList<LibraryScript>> GetLibrariesAsync()
    {
        await EnsureLoadedAsync();
        return _snap.Libraries;
    }

    /// Manual run, regardless of trigger and enable flag. Takes a pool slot; the
    /// per-script run lock keeps it from overlapping a queued run of the same
    /// script.
    public async Task<ScriptRunResult?> RunNowAsync(int id, CancellationToken ct)
    {
        await EnsureLoadedAsync();
        var snap = _snap;
        if (!snap.Enabled)
            return new ScriptRunResult { Ok = false, Error = "Scripting is switched off (Scripts → Settings)." };
        if (!snap.Scripts.TryGetValue(id, out var s)) return null;

        // The wait for a pool slot uses the caller's token, so a cancelled request gives up before
        // it takes a slot.
        await _pool.WaitAsync(ct);
        try
        {
            // Depth 0 means writes from a manual run start a cause chain at depth 1.
            return await Task.Run(() => Execute(s, Event(TriggerManual), 0, TriggerManual), ct);
        }
        finally { _pool.Release(); }
    }

    /// <summary>
    /// Reads every row from the database, including disabled scripts and libraries, so the list
    /// covers all definitions and not only the snapshot.
    /// </summary>
    public async Task<List<ScriptStatusDto>> GetStatusAsync()
    {
        await EnsureLoadedAsync();
        var snap = _snap;
        await using var db = await _dbFactory.CreateDbContextAsync();
        var defs = await db.Scripts.AsNoTracking().OrderBy(s => s.Name)
            .Select(s => new { s.Id, s.Name, s.Kind, s.Trigger, s.Enabled }).ToListAsync();
        return defs.Select(d =>
        {
            _stats.TryGetValue(d.Id, out var st);
            var isLib = d.Kind == KindLibrary;
            // Checks are made in order. The global switch off beats everything, and running beats
            // faulted. A library shows faulted only while it has a compile error. A server script
            // shows faulted only at five or more consecutive failures, so one with four failures
            // reports idle.
            var state = !snap.Enabled ? "off"
                : !isLib && !d.Enabled ? "disabled"
                : st is { Running: true } ? "running"
                : isLib ? (st?.LastError != null ? "faulted" : "idle")
                : st is { ConsecutiveFailures: >= 5 } ? "faulted"
                : "idle";
            return new ScriptStatusDto
            {
                Id = d.Id, Name = d.Name, Kind = d.Kind,
                Trigger = isLib ? "" : d.Trigger,
                Enabled = d.Enabled, State = state,
                LastRunAt = st?.LastRunAt, LastDurationMs = st?.LastDurationMs,
                Runs = st?.Runs ?? 0, Errors = st?.Errors ?? 0, LastError = st?.LastError
            };
        }).ToList();
    }

    // === executor =============================================================

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Links the host's stopping token to _shutdown, so runs already in progress see the stop.
        using var reg = stoppingToken.Register(CancelShutdown);
        // Unsubscribed in finally, so the handler does not outlive the loop.
        _alarmFeed.Published += OnAlarmTransitions;
        try
        {
            // startedAt is taken after ApplicationStarted, so the startup deadline is measured
            // from application start.
            await WaitForStartedAsync(stoppingToken);
            var startedAt = DateTime.UtcNow;
            _logger.LogInformation("Script host started");
            // A 250 ms granularity means timer due times and tag changes are seen at most about a
            // quarter second late.
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(250));
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                // A failing tick is only logged; the loop keeps ticking.
                try { await TickAsync(startedAt); }
                catch (Exception ex) { _logger.LogError(ex, "Script host tick failed"); }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        finally { _alarmFeed.Published -= OnAlarmTransitions; }
    }

    private async Task WaitForStartedAsync(CancellationToken ct)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inside the lifetime
        // callback.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var r1 = _lifetime.ApplicationStarted.Register(() => tcs.TrySetResult());
        // Cancellation makes the await throw OperationCanceledException, which ExecuteAsync
        // swallows while stopping.
        using var r2 = ct.Register(() => tcs.TrySetCanceled(ct));
        await tcs.Task;
    }

    private async Task TickAsync(DateTime startedAt)
    {
        // Reloading before reading _snap lets this same tick use the new definitions.
        if (Volatile.Read(ref _reloadRequested) == 1) await LoadAsync();
        var snap = _snap;
        var now = DateTime.UtcNow;

        // Startup scripts wait for the first complete value set. Measuring from
        // host start is wrong while Modbus is still connecting — every startup
        // script would roll, read garbage and give up. A hard wall-clock deadline
        // covers a gateway that never answers at all.
        if (!_startupDone
            && (now - startedAt >= ScriptLimits.StartupWait || FirstScanComplete()))
        {
            // Pending flags are set even while the global switch is off; the off check comes later
            // in the tick.
            _startupDone = true;
            foreach (var s in snap.Scripts.Values.Where(x => x.Trigger == TriggerStartup))
                lock (s.Lock) s.StartupPending = true;
        }

        // While off, Observe does not run and Seen keeps its last values. After switching back on,
        // a reused script reports one change per tag, taking the value it saw before the switch as
        // Previous.
        if (!snap.Enabled) return;

        // Expired causes are purged here. ConcurrentDictionary allows removal while it is being
        // enumerated.
        foreach (var (k, v) in _writeCauses) if (v.Until < now) _writeCauses.TryRemove(k, out _);

        foreach (var s in snap.Scripts.Values)
        {
            // Only tagchange scripts are observed, but every script gets a dispatch check for its
            // startup, alarm or timer work.
            if (s.Trigger == TriggerTagChange) Observe(s, now);
            TryDispatch(s, now);
        }
    }

    /// Every defined tag has a value. With no defined tags at all the first scan
    /// does not count as complete.
    private bool FirstScanComplete()
    {
        var any = false;
        foreach (var slot in _registry.Slots)
        {
            if (slot.Definition == null) continue;
            any = true;
            // A single defined tag without a value keeps startup scripts waiting, until the
            // deadline passes.
            if (slot.Value == null) return false;
        }
        return any;
    }

    /// What changed since this script last saw it. Runs on the executor thread
    /// only, so `Seen` needs no further locking against itself.
    private void Observe(ServerScript s, DateTime now)
    {
        // Watch holds at most 100 tags, capped in LoadAsync.
        foreach (var tag in s.Watch)
        {
            // Unknown tags and tags without a value are skipped and not added to Seen. Their first
            // value later becomes a baseline, not an event.
            if (!_registry.TryGet(tag, out var slot) || slot.Value is not { } cur) continue;
            // The first sighting only records a baseline. A rebuilt script therefore fires no
            // event for values that were already present.
            if (!s.Seen.TryGetValue(tag, out var prev)) { s.Seen[tag] = cur; continue; }
            // Only Seq is compared, so a new sample with an equal value still counts as a change.
            if (cur.Seq == prev.Seq) continue;

            s.Seen[tag] = cur;
            // Expired causes count as depth 0.
            var depth = _writeCauses.TryGetValue(tag, out var c) && c.Until >= now ? c.Depth : 0;
            lock (s.Lock)
            {
                // Coalesce: keep the original Previous, latest Current.
                s.Changes[tag] = s.Changes.TryGetValue(tag, out var ex)
                    ? ex with { Current = cur, Depth = Math.Max(ex.Depth, depth) }
                    : new PendingChange(slot.Name, prev, cur, depth);
            }
        }
    }

    /// <summary>
    /// Runs on the feed's publishing thread and only builds JSON and queues it; the next tick
    /// dispatches the work.
    /// </summary>
    private void OnAlarmTransitions(IReadOnlyList<AlarmTransition> transitions)
    {
        var snap = _snap;
        if (!snap.Enabled) return;

        foreach (var s in snap.Scripts.Values)
        {
            if (s.Trigger != TriggerAlarm) continue;
            foreach (var t in transitions)
            {
                // Any other transition type is ignored.
                var type = t.Type switch
                    { "Raised" => "raised", "Cleared" => "cleared", "Acknowledged" => "acked", _ => null };
                if (type is null) continue;
                // An empty prefix list accepts every alarm. The prefixes come from the same Tags
                // column as Watch.
                if (s.AlarmPrefixes.Length > 0
                    && !s.AlarmPrefixes.Any(p => t.Rule.Tag.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                    continue;
                // JSON has no NaN or Infinity, so a non-finite value becomes null. Marking the
                // timestamp as UTC makes the serializer write it with a Z suffix.
                var json = JsonSerializer.Serialize(new
                {
                    type = TriggerAlarm, rule = t.Rule.Name, tag = t.Rule.Tag,
                    priority = t.Rule.Priority, transition = type,
                    value = double.IsFinite(t.Value) ? t.Value : (double?)null,
                    message = t.Message, timestamp = DateTime.SpecifyKind(t.Timestamp, DateTimeKind.Utc),
                    user = t.UserName
                }, Json);
                lock (s.Lock)
                {
                    // Keeps the newest 200 events. If 250 arrive while the script is busy or in
                    // backoff, the oldest 50 are dropped.
                    s.AlarmEvents.Enqueue(json);
                    while (s.AlarmEvents.Count > 200) s.AlarmEvents.Dequeue();
                }
            }
        }
    }

    private void TryDispatch(ServerScript s, DateTime now)
    {
        // A cheap early exit. The CompareExchange below is the real claim on the script.
        if (Volatile.Read(ref s.Busy) == 1) return;
        // During backoff, events keep collecting, with alarms capped and changes coalesced, and
        // run once the backoff ends.
        if (now < Stats(s.Id).BackoffUntil) return;

        bool any;
        lock (s.Lock)
            any = s.StartupPending || s.AlarmEvents.Count > 0 || s.Changes.Count > 0
                  || (s.Trigger == TriggerTimer && now >= s.NextDue);
        if (!any) return;
        // Only the caller that flips Busy from 0 to 1 starts a drain, so no two drains run for one
        // script.
        if (Interlocked.CompareExchange(ref s.Busy, 1, 0) != 0) return;

        // Not awaited. DrainAsync catches its own exceptions and always clears Busy.
        _ = Task.Run(() => DrainAsync(s));
    }

    /// Owns all of a script's queues while Busy == 1. Runs one event at a time
    /// and re-looks-up the script each pass, so a reload that stops, disables or
    /// replaces it takes effect immediately.
    private async Task DrainAsync(ServerScript s)
    {
        try
        {
            while (!_shutdown.IsCancellationRequested)
            {
                var snap = _snap;
                // A reload that rebuilds a script puts a new object in the snapshot. This drain
                // then stops, and events still queued on the old object are not run.
                if (!snap.Enabled || !snap.Scripts.TryGetValue(s.Id, out var cur) || !ReferenceEquals(cur, s)
                    || DateTime.UtcNow < Stats(s.Id).BackoffUntil) break;

                // TakeNext removes the item under the lock, so Observe and the alarm handler can
                // keep adding while this run executes.
                var work = TakeNext(s, DateTime.UtcNow);
                if (work is null) break;

                // Writes record depth + 1. For example, a manual run writes X, causing depth 1;
                // the X run writes Y, causing depth 2; the Y run writes Z, causing depth 3; the
                // change of Z is then skipped.
                if (work.Depth >= 3)
                {
                    var msg = $"Loop guard: change of '{work.Tag}' was caused by a chain of {work.Depth} "
                        + "script writes; run skipped.";
                    _console.Append(s.Name, "warn", msg);
                    _logger.LogWarning("Script {Name}: {Message}", s.Name, msg);
                    // A skipped item takes no pool slot; the loop goes straight to the next item.
                    continue;
                }

                await _pool.WaitAsync(_shutdown.Token);
                try { Execute(s, work.EventJson, work.Depth, work.Trigger); }
                finally { _pool.Release(); }

                // Measured after the run ends, so a 5000 ms timer whose run takes 2 s starts about
                // 7 s apart.
                if (work.Trigger == TriggerTimer)
                    lock (s.Lock) s.NextDue = DateTime.UtcNow.AddMilliseconds(s.IntervalMs);
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested) { }
        catch (Exception ex) { _logger.LogError(ex, "Script {Name}: dispatch failed", s.Name); }
        finally { Volatile.Write(ref s.Busy, 0); }
    }

    /// Startup ▸ alarm ▸ tag change ▸ timer.
    private static Work? TakeNext(ServerScript s, DateTime now)
    {
        lock (s.Lock)
        {
            // Takes one item per call. Startup runs only once, since the flag is cleared here.
            if (s.StartupPending) { s.StartupPending = false; return new Work(Event(TriggerStartup), 0, TriggerStartup); }
            if (s.AlarmEvents.Count > 0) return new Work(s.AlarmEvents.Dequeue(), 0, TriggerAlarm);
            if (s.Changes.Count > 0)
            {
                // Takes whichever change the dictionary yields first.
                var ch = s.Changes.Values.First();
                s.Changes.Remove(ch.Tag);
                return new Work(ChangeEvent(ch), ch.Depth, TriggerTagChange, ch.Tag);
            }
            if (s.Trigger == TriggerTimer && now >= s.NextDue)
            {
                // MaxValue stops the tick from seeing the timer as due again until DrainAsync sets
                // the next due time after the run.
                s.NextDue = DateTime.MaxValue;
                return new Work(Event(TriggerTimer), 0, TriggerTimer);
            }
        }
        return null;
    }

    /// <summary>
    /// Web defaults give camelCase property names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// For example, Event("timer") gives {"type":"timer"}.
    /// </summary>
    private static string Event(string type) => JsonSerializer.Serialize(new { type }, Json);

    private static string ChangeEvent(PendingChange c) => JsonSerializer.Serialize(new
    {
        type = TriggerTagChange, tag = c.Tag,
        value = ToJsonValue(c.Current),
        old = ToJsonValue(c.Previous),
        quality = LiveQuality.ToText(c.Current.Quality),
        timestamp = DateTime.SpecifyKind(c.Current.Timestamp, DateTimeKind.Utc)
    }, Json);

    // === one run ==============================================================

    private ScriptRunResult Execute(ServerScript s, string eventJson, int depth, string trigger)
    {
        // RunLock keeps runs of one id from overlapping, including a manual run and a drained run.
        // Running is what GetStatusAsync reports.
        var st = Stats(s.Id);
        st.RunLock.Wait(_shutdown.Token);
        try
        {
            st.Running = true;
            var started = DateTime.UtcNow;
            // A fresh DI scope per run, so the writer, historian and diagnostics services live for
            // one run only; the scope is disposed after Record.
            using var scope = _services.CreateScope();
            var sp = scope.ServiceProvider;
            var writer = sp.GetRequiredService<ITagWriteService>();
            var historian = sp.GetRequiredService<IHistorianQueryService>();

            var ctx = new ScriptRunContext
            {
                Mode = ScriptMode.Server,
                ScriptName = s.Name,
                EventJson = eventJson,
                Registry = _registry,
                ActiveAlarms = () => _alarmState.GetActive(),
                History = (tag, from, to, n) =>
                    historian.GetTrendAsync(new[] { tag }, from, to, n).GetAwaiter().GetResult()
                        .FirstOrDefault()?.Points ?? [],
                Writer = (tag, value) => RealWrite(s, st, writer, tag, value, depth, trigger),
                OnLog = (level, message) => _console.Append(s.Name, level, message),
                Cancel = _shutdown.Token,
            };
            // The same Engine instance is passed on every run of this ServerScript object;
            // LoadAsync creates a new one only when it rebuilds the script.
            var result = ScriptSandbox.RunPersistent(s.Engine, s.Code, ctx, s.Libraries, ScriptLimits.Server);
            Record(s, st, started, result, sp);
            return result;
        }
        finally
        {
            // Cleared in finally, so a throwing run does not stay marked as running.
            st.Running = false;
            st.RunLock.Release();
        }
    }

    /// <summary>
    /// A sliding one-minute window. With 600 writes in the last 60 s, the 601st is refused without
    /// writing and without recording a cause.
    /// </summary>
    private ScriptWriteOutcome RealWrite(ServerScript s, ScriptStats st, ITagWriteService writer,
        string tag, double value, int depth, string trigger)
    {
        var now = DateTime.UtcNow;
        lock (st.WriteTimes)
        {
            // Drops timestamps a minute old or older before counting.
            while (st.WriteTimes.Count > 0 && now - st.WriteTimes.Peek() >= TimeSpan.FromMinutes(1))
                st.WriteTimes.Dequeue();
            if (st.WriteTimes.Count >= 600)
                return new ScriptWriteOutcome(false, false,
                    "rate limit: at most 600 writes per minute per script.");
            st.WriteTimes.Enqueue(now);
        }

        // Recorded before the write, so the change that Observe later sees carries depth + 1 even
        // if the value lands before WriteAsync returns.
        _writeCauses[tag] = (depth + 1, now + ScriptLimits.CauseWindow);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
        // The linked token ends the write at WriteTimeout or at shutdown, whichever comes first.
        timeout.CancelAfter(ScriptLimits.WriteTimeout);
        var actor = WriteActor.Script(s.Name);
        // Blocks the script thread until the write completes; the reason string names the script
        // and its trigger.
        var result = writer.WriteAsync(tag, value, actor, $"script:{s.Name} ({trigger})", timeout.Token).GetAwaiter().GetResult();
        return new ScriptWriteOutcome(result.Success, result.Verified, result.Message);
    }

    /// <summary>
    /// Called inside RunLock, so two runs of one script never update these counters at the same
    /// time.
    /// </summary>
    private void Record(ServerScript s, ScriptStats st, DateTime started, ScriptRunResult result, IServiceProvider sp)
    {
        st.Runs++;
        st.LastRunAt = started;
        st.LastDurationMs = result.DurationMs;
        if (result.Ok)
        {
            // The recovery message matches the status threshold of five failures, where
            // GetStatusAsync starts reporting faulted.
            if (st.ConsecutiveFailures >= 5)
                _console.Append(s.Name, "info", "Recovered. Running normally again.");
            st.ConsecutiveFailures = 0;
            st.BackoffUntil = default;
            return;
        }

        st.Errors++;
        st.LastError = result.Error;
        st.ConsecutiveFailures++;
        _console.Append(s.Name, "error", result.Error ?? "Script failed.");

        // A zero backoff from ScriptLimits means no wait; the failure is still counted.
        var backoff = ScriptLimits.Backoff(st.ConsecutiveFailures);
        if (backoff > TimeSpan.Zero)
        {
            st.BackoffUntil = DateTime.UtcNow + backoff;
            _console.Append(s.Name, "warn",
                $"{st.ConsecutiveFailures} consecutive failures. Faulted; next run in {backoff.TotalSeconds:0} s.");
        }
        _logger.LogWarning("Script {Name} failed: {Error}", s.Name, result.Error);

        // One Diagnostic event per distinct error, at most once a minute per script.
        var now = DateTime.UtcNow;
        // For example, the same error every 10 s logs one Diagnostic event per minute, while a
        // different error logs at once.
        if (st.LastDiagError != result.Error || now - st.LastDiagAt >= TimeSpan.FromMinutes(1))
        {
            st.LastDiagError = result.Error;
            st.LastDiagAt = now;
            try
            {
                // Blocks until the diagnostic entry is written. A failure is logged at debug level
                // only, so it does not change the returned run result.
                sp.GetRequiredService<IDiagnosticsService>()
                    .LogAsync("Warning", "Script", $"Script error: {s.Name}", result.Error).GetAwaiter().GetResult();
            }
            catch (Exception ex) { _logger.LogDebug(ex, "Diagnostics write failed"); }
        }
    }

    // === load =================================================================

    private async Task EnsureLoadedAsync()
    {
        // Loads when nothing has loaded yet or a reload is pending, so API calls never read a
        // stale or empty snapshot.
        if (!_snap.Loaded || Volatile.Read(ref _reloadRequested) == 1) await LoadAsync();
    }

    private async Task LoadAsync()
    {
        await _loadLock.WaitAsync();
        try
        {
            // Cleared before reading, so a Reload during the load triggers another load on the
            // next tick. If the load fails, the previous snapshot stays and the flag stays
            // cleared.
            Interlocked.Exchange(ref _reloadRequested, 0);

            // The on/off switch lives in the *system* database (it should survive a
            // project database switch). It is global, independent of the active
            // project, and defaults to on when the row does not exist yet.
            var factory = _services.GetService<IDbContextFactory<SystemDbContext>>();
            bool enabled;
            if (factory != null)
            {
                await using var sys = await factory.CreateDbContextAsync();
                enabled = (await sys.SecuritySettings.AsNoTracking().OrderBy(x => x.Id).FirstOrDefaultAsync())?.ScriptsEnabled ?? true;
            }
            else
            {
                await using var db = await _dbFactory.CreateDbContextAsync();
                enabled = (await db.SecuritySettings.AsNoTracking().OrderBy(x => x.Id).FirstOrDefaultAsync())?.ScriptsEnabled ?? true;
            }

            await using var db2 = await _dbFactory.CreateDbContextAsync();
            var rows = await db2.Scripts.AsNoTracking().ToListAsync();

            var libs = new List<LibraryScript>();
            var combined = new StringBuilder();
            // Sorting by name makes the combined text, and so its hash, independent of database
            // row order.
            foreach (var r in rows.Where(r => r.Kind == KindLibrary).OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase))
            {
                // The separators keep the boundaries between name and code distinct, so name "ab"
                // with code "c" hashes differently from name "a" with code "bc".
                combined.Append(r.Name).Append('\x1').Append(r.Code).Append('\x2');
                var (lib, error) = ScriptSandbox.CompileLibrary(r.Name, r.Code);
                var st = Stats(r.Id);
                // A failed library is left out of libs, and its error is printed once until it
                // changes.
                if (lib != null) { libs.Add(lib); st.LastError = null; }
                else if (st.LastError != error)
                {
                    st.LastError = error;
                    _console.Append(r.Name, "error", "Library not loaded: " + error);
                }
            }
            // Folded into every script key, so any library edit rebuilds all server scripts.
            var libraryHash = Hash(combined.ToString());

            var prior = _snap;
            var now = DateTime.UtcNow;
            var scripts = new Dictionary<int, ServerScript>();
            // Only enabled server rows enter Scripts, so disabled scripts and libraries are never
            // dispatched.
            foreach (var r in rows.Where(r => r.Kind == KindServer && r.Enabled))
            {
                // The key covers everything that should make a script rebuild its
                // isolator and forget its trigger state. The global switch does
                // NOT — that only flips whether it runs.
                var key = Hash($"{r.Name}\x1{r.Trigger}\x1{r.IntervalMs}\x1{r.Tags}\x1{r.Code}\x1{libraryHash}");
                // True only if the previous snapshot was loaded, switched on and held this id.
                // Switching the global switch on therefore re-arms startup scripts.
                var kept = prior.Loaded && prior.Enabled && prior.Scripts.ContainsKey(r.Id);
                // An unchanged key reuses the object, keeping its Seen values, queues, NextDue and
                // engine.
                if (!prior.Scripts.TryGetValue(r.Id, out var s) || s.Key != key)
                {
                    // Intervals are clamped to at least 1000 ms; a stored 200 becomes 1000.
                    var interval = Math.Max(1000, r.IntervalMs);
                    s = new ServerScript
                    {
                        Id = r.Id, Name = r.Name, Trigger = r.Trigger,
                        IntervalMs = interval, Code = r.Code, Key = key,
                        Watch = ScriptHost.SplitList(r.Tags).Take(100).ToArray(),
                        AlarmPrefixes = ScriptHost.SplitList(r.Tags).ToArray(),
                        Libraries = libs,
                        Engine = new PersistentEngine(_shutdown.Token),
                        NextDue = now.AddMilliseconds(interval),
                    };
                }
                // A startup script that appears (or comes back on) after host
                // start runs once now.
                if (enabled && !kept && _startupDone && s.Trigger == TriggerStartup)
                    lock (s.Lock) s.StartupPending = true;
                scripts[r.Id] = s;
            }

            // Only stats of rows that no longer exist are pruned; disabled scripts keep their
            // counters.
            foreach (var id in _stats.Keys)
                if (rows.All(r => r.Id != id)) _stats.TryRemove(id, out _);

            // Published in a single reference write, so readers see either the old set or the new
            // one.
            _snap = new Snapshot(true, enabled, libs, scripts);
        }
        catch (Exception ex) { _logger.LogError(ex, "Reloading script definitions failed"); }
        finally { _loadLock.Release(); }
    }

    /// <summary>
    /// Splits on commas, semicolons and newlines, trims, drops empty entries and removes
    /// case-insensitive duplicates. For example, "A, b;a\n" gives A and b.
    /// </summary>
    public static IEnumerable<string> SplitList(string? list) =>
        (list ?? "").Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// An uppercase hex SHA-256, used only to tell whether a definition changed.
    /// </summary>
    private static string Hash(string s) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(s)));

    /// <summary>
    /// Creates an entry on first use, so any id can be looked up without checking first.
    /// </summary>
    private ScriptStats Stats(int id) => _stats.GetOrAdd(id, _ => new ScriptStats());

    private void CancelShutdown()
    {
        // Swallows ObjectDisposedException, so cancelling still works from both Dispose and the
        // stopping-token callback.
        try { _shutdown.Cancel(); } catch (ObjectDisposedException) { }
    }

    public override void Dispose()
    {
        base.Dispose();
        CancelShutdown();
    }

    // === per-script state =====================================================

    private sealed class ServerScript
    {
        public int Id { get; init; }
        public string Name { get; init; } = "";
        public string Trigger { get; init; } = "";
        public int IntervalMs { get; init; }
        public string Code { get; init; } = "";
        public string Key { get; init; } = "";
        public string[] Watch { get; init; } = Array.Empty<string>();
        public string[] AlarmPrefixes { get; init; } = Array.Empty<string>();
        public IReadOnlyList<LibraryScript> Libraries { get; init; } = Array.Empty<LibraryScript>();
        public PersistentEngine? Engine { get; init; }

        /// <summary>
        /// Guards Changes, AlarmEvents, NextDue and StartupPending. Seen is touched only by the
        /// tick.
        /// </summary>
        public readonly object Lock = new();
        /// <summary>
        /// 0 or 1, changed only through Volatile and Interlocked calls; 1 means a DrainAsync owns
        /// the queues.
        /// </summary>
        public int Busy;
        public readonly Dictionary<string, PendingChange> Changes = new(StringComparer.OrdinalIgnoreCase);
        public readonly Queue<string> AlarmEvents = new();
        public readonly Dictionary<string, TagValue> Seen = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The next time a timer run is due; MaxValue while a timer run is pending or in progress.
        /// </summary>
        public DateTime NextDue;
        public bool StartupPending;
    }

    /// <summary>
    /// Previous is the value before the first coalesced change; Depth is the highest cause depth
    /// among the merged changes.
    /// </summary>
    private sealed record PendingChange(string Tag, TagValue Previous, TagValue Current, int Depth);

    /// <summary>
    /// Tag is set only for tag-change work and appears in the loop-guard message.
    /// </summary>
    private sealed record Work(string EventJson, int Depth, string Trigger, string? Tag = null);

    private sealed class ScriptStats
    {
        /// <summary>
        /// Per id rather than per object, so a rebuilt script's runs also wait for a run of the old
        /// object still in progress.
        /// </summary>
        public readonly SemaphoreSlim RunLock = new(1, 1);
        /// <summary>
        /// Timestamps of this script's writes within the last minute, used by the rate limit in
        /// RealWrite.
        /// </summary>
        public readonly Queue<DateTime> WriteTimes = new();
        /// <summary>
        /// Volatile, because GetStatusAsync reads it from another thread without taking RunLock.
        /// </summary>
        public volatile bool Running;
        public long Runs;
        public long Errors;
        public DateTime? LastRunAt;
        public double? LastDurationMs;
        public string? LastError;
        /// <summary>
        /// Reset to zero on the first success; it drives both the backoff length and the faulted
        /// state.
        /// </summary>
        public int ConsecutiveFailures;
        public DateTime BackoffUntil;
        public string? LastDiagError;
        public DateTime LastDiagAt;
    }

    /// Converts a TagValue to the JSON text or number the script sees: the text
    /// when there is one, otherwise the value, or null when it is missing or not
    /// finite.
    internal static object? ToJsonValue(TagValue? v) => v is null ? null
        : v.Text != null ? (object?)v.Text
        : (double.IsFinite(v.Value) ? (object?)v.Value : null);
}
