/*
 * Computes calculated tags on each read cycle without talking to any device. Each tag definition
 * is parsed and ordered so that referenced tags come first, then evaluated as an expression,
 * totaliser, run-hours counter or edge counter. Inputs come from this cycle's values or from the
 * tag registry. Accumulated values live in a dictionary keyed by tag id that is shared by reads,
 * writes and persistence; changes are flagged dirty and saved to the database. A periodic save
 * runs from ReadAsync once 30 seconds have passed, and forced saves run on writes, on close and at
 * application stop.
 */
namespace ModbusDatalogger.Server.Drivers.Internal;

using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Models.Entities;
using ModbusDatalogger.Server.Runtime;

public sealed class InternalDriver : IProtocolDriver
{
    // How often the write-behind persist is allowed to run.
    private static readonly TimeSpan PersistEvery = TimeSpan.FromSeconds(30);
    // Longest interval a single step will charge to a stateful tag.
    private static readonly TimeSpan MaxStep = TimeSpan.FromMinutes(5);

    private readonly TagRegistry _registry;
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly ILogger<InternalDriver> _logger;
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Per-tag accumulator state, filled from the database on first use or created when a tag is
    /// first read or written.
    /// </summary>
    private readonly ConcurrentDictionary<int, State> _state = new();
    private readonly SemaphoreSlim _persistLock = new(1, 1);
    private DateTime _lastPersist = DateTime.UtcNow;

    public InternalDriver(
        TagRegistry registry,
        IDbContextFactory<AppDbContext> dbFactory,
        ILogger<InternalDriver> logger,
        IHostApplicationLifetime? lifetime = null,
        Func<DateTime>? utcNow = null)
    {
        _registry = registry;
        _dbFactory = dbFactory;
        _logger = logger;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);

        if (lifetime is not null)
            lifetime.ApplicationStopping.Register(() =>
            {
                // Shutdown waits at most 3 seconds for a forced save, and any exception is
                // swallowed so stopping continues.
                try { PersistAsync(true).Wait(TimeSpan.FromSeconds(3)); }
                catch { }
            });
    }

    public DeviceProtocol Protocol => DeviceProtocol.Internal;

    public async Task<DriverReadResult> ReadAsync(DeviceDefinition device, IReadOnlyList<TagDefinition> tags, CancellationToken ct)
    {
        var result = new DriverReadResult { AlwaysResponds = true, Requests = 0 };
        var now = _utcNow();
        var items = new List<(TagDefinition, InternalTagDefinition)>();

        foreach (var item in tags)
        {
            // A tag whose definition does not parse fails on its own and is left out of ordering,
            // so tags referring to it fall back to the registry value.
            if (!InternalTags.TryParse(item.NodeId, out var def, out var why))
            {
                result.Failed[item.Id] = why ?? "invalid definition";
                continue;
            }
            items.Add((item, def));
        }

        // Only stateful tags not already in memory cause a database query.
        await LoadStateAsync(items.Where(p => p.Item2.Stateful).Select(p => p.Item1.Id), ct);

        var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // The scope reads the same dictionary that the loop below fills, so later tags see values
        // produced earlier in this pass.
        var scope = new Scope(_registry, values);
        // Dependencies before their users: each tag sees the values produced
        // for this cycle, so a derived tag uses the current value of the tag
        // behind it.
        foreach (var entry in Order(items))
        {
            var tag = entry.Item1;
            var def2 = entry.Item2;
            // A new state starts with LastUtc = now, so its first Step returns 0 and nothing is
            // charged.
            var st = def2.Stateful ? _state.GetOrAdd(tag.Id, _ => new State { Value = def2.InitialValue, LastUtc = now }) : null;
            // A fresh state has an empty Definition, so it also passes here. Timing, rate and edge
            // history restart, but the accumulated Value is kept.
            if (st != null && st.Definition != tag.NodeId) // redefined under the same id
            {
                st.Definition = tag.NodeId;
                st.LastUtc = now;
                st.LastRate = null;
                st.Primed = false;
            }

            double? computed;
            switch (def2.Kind)
            {
                case InternalTagKind.Expression:
                {
                    computed = Evaluate(def2.Expression, scope);
                    break;
                }
                case InternalTagKind.Totaliser:
                {
                    var rate = Evaluate(def2.Expression, scope);
                    // The elapsed time is consumed even when the rate is unavailable. The interval
                    // is then lost rather than charged later.
                    var dt = Step(st!, now);
                    if (rate is { } r && dt > 0)
                    {
                        // Trapezoid rule: average the previous and the current
                        // rate; without a previous rate only the current one counts.
                        var average = st!.LastRate is { } last ? (last + r) / 2 : r;
                        // For example, a previous rate of 8, a current rate of 10, dt of 30 s and
                        // a time base of 3600 give an average of 9, adding 9*30/3600 = 0.075.
                        st.Value += average * dt / def2.TimeBaseSeconds;
                        st.Dirty = true;
                    }
                    // A null rate is stored too, so after a gap the next step uses only its own
                    // rate.
                    st!.LastRate = rate;
                    computed = st.Value;
                    break;
                }
                case InternalTagKind.RunHours:
                {
                    var cond = Truthy(def2.Expression, scope);
                    var dt = Step(st!, now);
                    // The interval is charged to the condition seen at the previous read. An
                    // unknown condition leaves that previous state in force.
                    if (st!.Primed && st.LastTruthy && dt > 0)
                    {
                        st.Value += dt / 3600;
                        st.Dirty = true;
                    }
                    if (cond is { } c) { st.LastTruthy = c; st.Primed = true; }
                    computed = st.Value;
                    break;
                }
                case InternalTagKind.Count:
                {
                    var cond = Truthy(def2.Expression, scope);
                    // The step result is unused, but calling it keeps LastUtc current for a later
                    // change of kind.
                    Step(st!, now);
                    if (cond is { } c)
                    {
                        // Only a false-to-true transition counts. The first known value just
                        // primes, so true, true adds nothing and false, true adds 1.
                        if (st!.Primed && c && !st.LastTruthy) { st.Value += 1; st.Dirty = true; }
                        st.LastTruthy = c;
                        st.Primed = true;
                    }
                    computed = st!.Value;
                    break;
                }
                default:
                    computed = st!.Value;
                    break;
            }

            // Null, NaN or infinite results fail and are kept out of the cycle values, so
            // dependents look the name up in the registry instead.
            if (computed is { } v && double.IsFinite(v))
            {
                // Math.Round uses banker's rounding, so 2.5 becomes 2 and 3.5 becomes 4.
                if (tag.DataType == TagDataType.Bool) v = v != 0 ? 1 : 0;
                else if (tag.DataType == TagDataType.Int32) v = Math.Round(v);
                result.Values[tag.Id] = v;
                values[tag.Name] = v;
            }
            else
                result.Failed[tag.Id] = "input not available (a referenced tag has no good value)";
        }

        // A non-forced save returns at once if another save holds the lock.
        if (now - _lastPersist >= PersistEvery) await PersistAsync(false);

        return result;
    }

    public async Task<WriteOutcome> WriteAsync(DeviceDefinition device, TagDefinition tag, double engineeringValue, CancellationToken ct)
    {
        if (!InternalTags.TryParse(tag.NodeId, out var def, out var why))
            return new WriteOutcome { Message = why ?? "invalid definition" };
        if (!def.Writable)
            return new WriteOutcome { Message = "Expression tags are calculated and cannot be written." };
        // Loads any stored state first so the entry written below is the one that will be
        // persisted.
        await LoadStateAsync(new[] { tag.Id }, ct);
        var st = _state.GetOrAdd(tag.Id, _ => new State { LastUtc = _utcNow(), Definition = tag.NodeId });
        // Bool values become 0 or 1. Other types are stored as given, with no rounding.
        st.Value = tag.DataType == TagDataType.Bool ? (engineeringValue != 0 ? 1 : 0) : engineeringValue;
        st.LastUtc = _utcNow();
        st.Dirty = true;
        // The write is forced to the database at once, and ReadBack reports the in-memory value.
        await PersistAsync(true);
        return new WriteOutcome { Verified = true, ReadBack = st.Value, Message = "Value set" };
    }

    public async Task CloseAsync(DeviceDefinition device)
    {
        await PersistAsync(true);
    }

    /// <summary>
    /// Returns the seconds since the last call, capped at MaxStep. A 20-minute gap counts as 300 s,
    /// and a backwards clock gives 0 while still moving LastUtc forward.
    /// </summary>
    private static double Step(State st, DateTime now)
    {
        var elapsed = now - st.LastUtc;
        st.LastUtc = now;
        if (elapsed <= TimeSpan.Zero) return 0;
        return (elapsed > MaxStep ? MaxStep : elapsed).TotalSeconds;
    }

    private static double? Evaluate(string expression, IExprScope scope)
    {
        var value = Expr.TryEval(expression, scope, null);
        // Boolean results map to 1 or 0.
        return value is bool b ? (b ? 1 : 0) : Expr.Number(value);
    }

    private static bool? Truthy(string expression, IExprScope scope)
    {
        var value = Expr.TryEval(expression, scope, null);
        // Null or NaN means unknown, so callers leave their edge and run state unchanged.
        if (value is null || (value is double d && double.IsNaN(d))) return null;
        return Expr.Truthy(value);
    }

    /// <summary>
    /// Depth-first dependency sort, for example A = B+1 and B = C*2 give C, B, A. Names must be
    /// unique ignoring case, because ToDictionary throws on duplicates. References to names outside
    /// the list are ignored.
    /// </summary>
    internal static IEnumerable<(TagDefinition, InternalTagDefinition)> Order(List<(TagDefinition, InternalTagDefinition)> items)
    {
        var byName = items.ToDictionary(i => i.Item1.Name, StringComparer.OrdinalIgnoreCase);
        var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var order = new List<(TagDefinition, InternalTagDefinition)>();

        foreach (var e in items) Visit(e);
        return order;

        void Visit((TagDefinition, InternalTagDefinition) i)
        {
            // A tag already on the visiting stack is skipped, which breaks cycles: one member of a
            // cycle is emitted before the tag it refers to.
            if (done.Contains(i.Item1.Name) || !visiting.Add(i.Item1.Name)) return;
            IReadOnlyCollection<string> refs = i.Item2.Expression.Length > 0
                ? Expr.TagRefs(i.Item2.Expression, null)
                : Array.Empty<string>();
            foreach (var name in refs)
                if (byName.TryGetValue(name, out var dependency))
                    Visit(dependency);
            visiting.Remove(i.Item1.Name);
            if (done.Add(i.Item1.Name)) order.Add(i);
        }
    }

    private async Task LoadStateAsync(IEnumerable<int> ids, CancellationToken ct)
    {
        // Ids with no stored row get no entry here; ReadAsync or WriteAsync creates one
        // afterwards.
        var missing = ids.Where(id => !_state.ContainsKey(id)).ToList();
        if (missing.Count == 0) return;

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        foreach (var row in await db.InternalTagStates.AsNoTracking().Where(s => missing.Contains(s.TagId)).ToListAsync(ct))
            _state.TryAdd(row.TagId, new State { Value = row.Value, LastUtc = _utcNow(), Definition = row.Definition });
    }

    private async Task PersistAsync(bool force)
    {
        // Forced saves wait up to 2 seconds for the lock, while periodic saves try only once.
        if (!await _persistLock.WaitAsync(force ? 2000 : 0)) return;
        try
        {
            try
            {
                var dirty = _state.Where(kv => kv.Value.Dirty).ToList();
                // Setting the timestamp before the dirty check also restarts the 30-second
                // interval when nothing needs saving.
                _lastPersist = _utcNow();
                if (dirty.Count == 0) return;

                await using var db = await _dbFactory.CreateDbContextAsync();
                var ids = dirty.Select(d => d.Key).ToList();
                // Existing rows are updated in place and missing ones are inserted, giving one row
                // per tag id.
                var existing = await db.InternalTagStates.Where(s => ids.Contains(s.TagId)).ToDictionaryAsync(s => s.TagId);
                foreach (var (id, st) in dirty)
                {
                    if (!existing.TryGetValue(id, out var row))
                    {
                        row = new InternalTagState { TagId = id };
                        db.InternalTagStates.Add(row);
                    }
                    row.Value = st.Value;
                    row.Definition = st.Definition;
                    row.UpdatedUtc = _utcNow();
                    st.Dirty = false;
                }
                await db.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not persist calculated tag state");
            }
        }
        finally
        {
            _persistLock.Release();
        }
    }

    /// <summary>
    /// Mutable accumulator for one tag. LastTruthy is trusted only once Primed is set, and
    /// Definition holds the definition text the state belongs to.
    /// </summary>
    private sealed class State
    {
        public double Value;
        public DateTime LastUtc;
        public bool LastTruthy;
        public double? LastRate;
        public bool Primed;
        public bool Dirty;
        public string Definition = "";
    }

    /// <summary>
    /// Resolves tag names for expressions, checking this cycle's results before the registry.
    /// </summary>
    private sealed class Scope : IExprScope
    {
        private readonly TagRegistry _registry;
        private readonly Dictionary<string, double> _cycle;

        public Scope(TagRegistry registry, Dictionary<string, double> cycle)
        {
            _registry = registry;
            _cycle = cycle;
        }

        public bool TryTag(string name, out double value)
        {
            if (_cycle.TryGetValue(name, out value)) return true;
            if (_registry.TryGet(name, out var slot))
            {
                var current = slot.Value;
                // Registry values count only when good and finite. Otherwise the lookup fails with
                // value 0.
                if (current is not null && current.IsGood && double.IsFinite(current.Value))
                {
                    value = current.Value;
                    return true;
                }
            }
            value = 0;
            return false;
        }

        public string? Quality(string name)
        {
            // Values computed in this cycle always report Good. Registry slots without a value
            // report Bad, and unknown names report null.
            if (_cycle.ContainsKey(name)) return "Good";
            if (!_registry.TryGet(name, out var slot)) return null;
            return slot.Value?.QualityText ?? "Bad";
        }

        public string? Param(string name) => null;

        public object? Var(string name) => null;

        /// <summary>
        /// Local time, unlike the UTC clock used for accumulation.
        /// </summary>
        public DateTime Now => DateTime.Now;
    }
}
