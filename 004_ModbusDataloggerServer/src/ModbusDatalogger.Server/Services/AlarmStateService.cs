/*
 * Keeps per-rule alarm state in memory and turns each batch of tag values into Raised and Cleared
 * transitions, applying deadband, on-delay, off-delay, latching and shelving. Evaluate first
 * records when each tag was last seen. Then, for each rule, it refreshes the rule's runtime
 * record, asks RawCondition whether the limit is crossed, and advances the pending timers, with
 * BuildMessage supplying the text of each raise. Acknowledge, GetActive, GetActiveTags and
 * GetSummary read or change the same records under the same lock. Restore rebuilds records from
 * journal events after a restart, and Prune drops records whose rule id is not in a given set.
 */
using System.Collections.Concurrent;
using System.Globalization;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services;

/// <summary>
/// One reported state change. Evaluate fills Rule, Type, Value, Timestamp and Message, while
/// Acknowledge also sets UserId, UserName and Note and builds a bare AlarmRule holding only Id,
/// Name, Tag and Priority.
/// </summary>
public class AlarmTransition
{
    public AlarmRule Rule { get; init; } = null!;
    public string Type { get; init; } = ""; // Raised | Cleared | Acknowledged | Shelved
    public double Value { get; init; }
    public DateTime Timestamp { get; init; }
    public string Message { get; init; } = "";
    public string? UserId { get; init; }
    public string? UserName { get; init; }
    public string? Note { get; init; }
}

/// <summary>
/// In-memory alarm engine. Evaluate() applies deadband/on-delay/off-delay state
/// transitions and returns the resulting transitions to the caller.
/// </summary>
public class AlarmStateService : IAlarmStateService
{
    /// <summary>
    /// Mutable per-rule record kept in _state under the rule id; Evaluate, Acknowledge and Restore
    /// write its fields only while holding _lock.
    /// </summary>
    private class Runtime
    {
        public int RuleId;
        public string Name = "", Tag = "", Priority = "";
        public bool Active;
        public bool Acked;          // operator has acknowledged the current Active episode
        public bool RtnUnacked;     // cleared without ACK (displayed until acknowledged)
        /// <summary>
        /// Set when the condition first turns true on an inactive alarm, and reset to null on any
        /// pass where it is false.
        /// </summary>
        public DateTime? OnPendingSince;
        public DateTime? OffPendingSince;
        public DateTime RaisedAt;
        public double RaisedValue;
        public double LastValue;
        /// <summary>
        /// PrevValue and PrevTime hold the last accepted sample for the rate, and RatePerMin keeps
        /// its last computed value until a newer sample arrives.
        /// </summary>
        public double PrevValue;
        public DateTime? PrevTime;
        public double RatePerMin;
        public string Message = "";
    }

    private readonly ConcurrentDictionary<int, Runtime> _state = new();
    /// <summary>
    /// Last sample time per tag name, compared case-insensitively; NoData staleness is measured
    /// from it.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _lastSeen = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    public IReadOnlyList<AlarmTransition> Evaluate(IReadOnlyList<AlarmRule> rules,
        IReadOnlyDictionary<string, double> values, bool connected, DateTime now,
        IReadOnlyDictionary<string, DateTime>? sampleTimes = null)
    {
        var transitions = new List<AlarmTransition>();
        // Runs before the lock and covers every tag in values, including tags that no rule uses.
        foreach (var kv in values)
            _lastSeen[kv.Key] = sampleTimes != null && sampleTimes.TryGetValue(kv.Key, out var ts) ? ts : now;

        // Run the whole evaluation under _lock so readers of _state.Values see a consistent set.
        lock (_lock)
        {
            foreach (var r in rules)
            {
                var rt = _state.GetOrAdd(r.Id, _ => new Runtime());
                // Copied on every pass so that the display fields follow edits to the rule.
                rt.RuleId = r.Id; rt.Name = r.Name; rt.Tag = r.Tag; rt.Priority = r.Priority;

                // An alarm shelved into the future is evaluated as inactive.
                if (r.ShelvedUntil.HasValue && r.ShelvedUntil.Value > now)
                {
                    // Shelving wipes the state without emitting Cleared, so an active alarm drops
                    // out of GetActive silently, and the on-delay starts over once the shelf
                    // expires.
                    rt.Active = false; rt.Acked = false; rt.RtnUnacked = false;
                    rt.OnPendingSince = null; rt.OffPendingSince = null;
                    continue;
                }

                bool present = values.TryGetValue(r.Tag, out var value);
                if (present)
                {
                    // RateOfChange uses the elapsed time between sample timestamps rather than
                    // the wall clock; samples not newer than the previous one are ignored.
                    var sampleTime = sampleTimes != null && sampleTimes.TryGetValue(r.Tag, out var st) ? st : now;
                    // The first sample only seeds the rate. Example: 10 at 12:00:00, then 13 at
                    // 12:00:30, gives elapsed 0.5 min and a rate of 3 / 0.5 = 6 per minute; the
                    // absolute value means falls count as well.
                    if (rt.PrevTime == null) { rt.PrevValue = value; rt.PrevTime = sampleTime; }
                    else if (sampleTime > rt.PrevTime.Value)
                    {
                        var elapsed = (sampleTime - rt.PrevTime.Value).TotalMinutes;
                        if (elapsed > 0) rt.RatePerMin = Math.Abs(value - rt.PrevValue) / elapsed;
                        rt.PrevValue = value; rt.PrevTime = sampleTime;
                    }
                    // Updated even when the sample is not newer, so messages and GetActive show
                    // the latest reading.
                    rt.LastValue = value;
                }

                // NoData: a tag never seen starts its staleness clock at its first evaluation.
                if (!_lastSeen.ContainsKey(r.Tag)) _lastSeen[r.Tag] = now;
                // Strictly greater, so with NoDataSeconds 60 a tag last seen 60 s ago is not stale
                // and one seen 61 s ago is.
                bool stale = (now - _lastSeen[r.Tag]).TotalSeconds > r.NoDataSeconds;
                // When the tag is absent, value is 0, and RawCondition returns false for every
                // type except NoData.
                bool condition = RawCondition(r, rt, present, value, connected, stale);

                if (condition)
                {
                    // Any true pass cancels a running off-delay, so a flapping value must stay
                    // clear for the whole OffDelaySec before the alarm clears.
                    rt.OffPendingSince = null;
                    if (!rt.Active)
                    {
                        rt.OnPendingSince ??= now;
                        // With OnDelaySec 5, a condition true at t=0, 3 and 5 raises at t=5; with
                        // 0 it raises on the first true pass. The delay is checked only at
                        // evaluation times.
                        if ((now - rt.OnPendingSince.Value).TotalSeconds >= r.OnDelaySec)
                        {
                            rt.Active = true; rt.Acked = false; rt.RtnUnacked = false;
                            // Falls back to LastValue when the tag is missing, as happens with
                            // NoData raises.
                            rt.RaisedAt = now; rt.RaisedValue = present ? value : rt.LastValue;
                            rt.Message = BuildMessage(r, rt.RaisedValue);
                            transitions.Add(new AlarmTransition
                            {
                                Rule = r, Type = "Raised", Value = rt.RaisedValue, Timestamp = now, Message = rt.Message
                            });
                        }
                    }
                }
                else
                {
                    rt.OnPendingSince = null;
                    // A latching alarm stays active while unacknowledged even after its condition
                    // goes false; once acknowledged, the next false pass starts the off-delay.
                    if (rt.Active && (!r.Latching || rt.Acked))
                    {
                        rt.OffPendingSince ??= now;
                        if ((now - rt.OffPendingSince.Value).TotalSeconds >= r.OffDelaySec)
                        {
                            // Remembers that the alarm cleared without an ack, so GetActive keeps
                            // it until Acknowledge is called.
                            rt.RtnUnacked = !rt.Acked;
                            rt.Active = false; rt.Acked = false; rt.OffPendingSince = null;
                            transitions.Add(new AlarmTransition
                            {
                                Rule = r, Type = "Cleared", Value = present ? value : rt.LastValue,
                                Timestamp = now, Message = r.Name + " cleared"
                            });
                        }
                    }
                }
            }
        }
        return transitions;
    }

    /// <summary>
    /// Applies hysteresis: once active, the threshold is relaxed by Deadband. Example High, limit
    /// 80, deadband 2: it raises at 80, holds at 78.5 and clears below 78. Unlisted types fall
    /// through to the High logic.
    /// </summary>
    private static bool RawCondition(AlarmRule r, Runtime rt, bool present, double value, bool connected, bool stale)
    {
        switch (r.ConditionType)
        {
            case "NoData":
                // Ignores whether the tag is present; the alarm is true while the link is
                // disconnected or the tag is stale.
                return !connected || stale;
            case "Boolean":
                if (!present) return false;
                // A value of 0.5 or more counts as true.
                return (value >= 0.5) == r.AlarmWhenTrue;
            case "Low":
            case "LowLow":
                if (!present) return false;
                return rt.Active ? value <= r.Limit + r.Deadband : value <= r.Limit;
            case "RateOfChange":
                if (!present) return false;
                return rt.Active ? rt.RatePerMin >= Math.Max(0, r.Limit - r.Deadband) : rt.RatePerMin >= r.Limit;
            case "Deviation":
                if (!present) return false;
                var dev = Math.Abs(value - r.Setpoint);
                return rt.Active ? dev >= Math.Max(0, r.Limit - r.Deadband) : dev >= r.Limit;
            default: // High, HighHigh
                if (!present) return false;
                return rt.Active ? value >= r.Limit - r.Deadband : value >= r.Limit;
        }
    }

    /// <summary>
    /// Template placeholders are replaced literally and case-sensitively, formatted to two decimals
    /// in the invariant culture, while the default messages format in the current culture.
    /// </summary>
    private static string BuildMessage(AlarmRule r, double value)
    {
        if (!string.IsNullOrWhiteSpace(r.MessageTemplate))
            return r.MessageTemplate
                .Replace("{tag}", r.Tag)
                .Replace("{value}", value.ToString("F2", CultureInfo.InvariantCulture))
                .Replace("{limit}", r.Limit.ToString("F2", CultureInfo.InvariantCulture));
        return r.ConditionType switch
        {
            "NoData" => r.Tag + ": no data",
            "Boolean" => r.Tag + " is " + (r.AlarmWhenTrue ? "ON" : "OFF"),
            "Low" => $"{r.Tag} LOW ({value:F2} ≤ {r.Limit:F2})",
            "LowLow" => $"{r.Tag} LOW-LOW ({value:F2} ≤ {r.Limit:F2})",
            "HighHigh" => $"{r.Tag} HIGH-HIGH ({value:F2} ≥ {r.Limit:F2})",
            "RateOfChange" => $"{r.Tag} rate of change above {r.Limit:F2}/min (value {value:F2})",
            "Deviation" => $"{r.Tag} deviates from setpoint {r.Setpoint:F2} by more than {r.Limit:F2} (value {value:F2})",
            _ => $"{r.Tag} HIGH ({value:F2} ≥ {r.Limit:F2})"
        };
    }

    /// <summary>
    /// Returns null for an unknown rule or when nothing awaits an ack. Its Timestamp comes from
    /// DateTime.UtcNow, not from the evaluation clock.
    /// </summary>
    public AlarmTransition? Acknowledge(int ruleId, string userId, string userName, string? note)
    {
        lock (_lock)
        {
            if (!_state.TryGetValue(ruleId, out var rt)) return null;
            if (!((rt.Active && !rt.Acked) || rt.RtnUnacked)) return null;

            // Acknowledging a cleared alarm removes it from the list; acknowledging an active one
            // only marks it Acked.
            if (rt.RtnUnacked) rt.RtnUnacked = false;
            else rt.Acked = true;

            return new AlarmTransition
            {
                Rule = new AlarmRule { Id = ruleId, Name = rt.Name, Tag = rt.Tag, Priority = rt.Priority },
                Type = "Acknowledged", Value = rt.LastValue, Timestamp = DateTime.UtcNow,
                Message = rt.Name + " acknowledged", UserId = userId, UserName = userName, Note = note
            };
        }
    }

    /// <summary>
    /// Includes cleared-but-unacknowledged alarms, ordered by PriorityRank with the highest first,
    /// then by newest RaisedAt.
    /// </summary>
    public List<ActiveAlarmDto> GetActive()
    {
        lock (_lock)
        {
            return _state.Values.Where(rt => rt.Active || rt.RtnUnacked)
                .Select(rt => new ActiveAlarmDto
                {
                    RuleId = rt.RuleId, Name = rt.Name, Tag = rt.Tag, Priority = rt.Priority,
                    State = rt.RtnUnacked ? "RtnUnacked" : (rt.Acked ? "Acked" : "Unacked"),
                    RaisedAt = rt.RaisedAt, Value = rt.LastValue, Message = rt.Message
                })
                .OrderByDescending(a => PriorityRank(a.Priority)).ThenByDescending(a => a.RaisedAt)
                .ToList();
        }
    }

    /// <summary>
    /// Only currently active alarms count here; RtnUnacked records are left out.
    /// </summary>
    public HashSet<string> GetActiveTags()
    {
        lock (_lock)
            return _state.Values.Where(rt => rt.Active).Select(rt => rt.Tag).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public AlarmSummaryDto GetSummary()
    {
        lock (_lock)
        {
            var active = _state.Values.Where(rt => rt.Active).ToList();
            return new AlarmSummaryDto
            {
                Active = active.Count,
                Unacked = active.Count(rt => !rt.Acked) + _state.Values.Count(rt => rt.RtnUnacked),
                Critical = active.Count(rt => rt.Priority == "Critical"),
                High = active.Count(rt => rt.Priority == "High"),
                Medium = active.Count(rt => rt.Priority == "Medium"),
                Low = active.Count(rt => rt.Priority == "Low")
            };
        }
    }

    /// <summary>Restore state after restart by replaying recent journal events.</summary>
    public void Restore(IEnumerable<AlarmEvent> journal, IEnumerable<AlarmRule> rules)
    {
        // ToDictionary throws if two rules share an Id.
        var ruleMap = rules.ToDictionary(r => r.Id);
        lock (_lock)
        {
            foreach (var grp in journal.GroupBy(e => e.RuleId))
            {
                if (!ruleMap.TryGetValue(grp.Key, out var rule)) continue;
                // Events are sorted by Timestamp then Id, but the filter below decides "after" by
                // Id alone.
                var ev = grp.OrderBy(e => e.Timestamp).ThenBy(e => e.Id).ToList();

                var lastRaise = ev.LastOrDefault(e => e.Transition == "Raised");
                if (lastRaise == null) continue;

                // Events after the last Raised decide the state of the current episode
                var after = ev.Where(e => e.Id > lastRaise.Id).ToList();
                // Shelved events count as closing the alarm, as they do in Evaluate.
                bool wasCleared = after.Any(e => e.Transition == "Cleared" || e.Transition == "Shelved");
                bool wasAcked = after.Any(e => e.Transition == "Acknowledged");
                if (wasCleared && wasAcked) continue; // episode fully closed before restart

                var rt = _state.GetOrAdd(rule.Id, _ => new Runtime());
                rt.RuleId = rule.Id; rt.Name = rule.Name; rt.Tag = rule.Tag; rt.Priority = rule.Priority;
                rt.RaisedAt = lastRaise.Timestamp; rt.RaisedValue = lastRaise.Value; rt.LastValue = lastRaise.Value;
                // The journalled message wins over a rebuilt one.
                rt.Message = lastRaise.Message ?? BuildMessage(rule, lastRaise.Value);
                // A cleared but unacknowledged episode comes back as RtnUnacked; an uncleared one
                // comes back active, with Acked taken from the events.
                if (wasCleared) { rt.Active = false; rt.RtnUnacked = true; }
                else { rt.Active = true; rt.Acked = wasAcked; }
            }
        }
    }

    /// <summary>
    /// Removes records for rule ids missing from the set; _lastSeen entries are kept.
    /// </summary>
    public void Prune(IEnumerable<int> validRuleIds)
    {
        var valid = validRuleIds.ToHashSet();
        foreach (var key in _state.Keys.ToList())
            if (!valid.Contains(key)) _state.TryRemove(key, out _);
    }

    /// <summary>
    /// Unknown priorities rank 0 and sort after Low in GetActive.
    /// </summary>
    private static int PriorityRank(string p) => p switch
    {
        "Critical" => 4, "High" => 3, "Medium" => 2, "Low" => 1, _ => 0
    };
}
