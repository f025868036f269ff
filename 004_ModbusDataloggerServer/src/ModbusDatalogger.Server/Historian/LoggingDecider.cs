using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Runtime;

namespace ModbusDatalogger.Server.Historian;

/// <summary>
/// Decides whether one cycle's value is stored: Off, Cyclic (resample at the
/// device interval) and Value (deadband against the last stored value, with a
/// forced write after MaxIntervalSec). Held per tag between cycles.
/// </summary>
public sealed class LoggingDecider
{
    private readonly Dictionary<int, State> _state = new();

    /// <summary>Returns the row to store for a decoded value, or null to skip.</summary>
    public Sample? OnValue(TagDefinition tag, long nowMs, double value)
    {
        if (tag.LogMode == LogMode.Disabled || tag.IsString || !double.IsFinite(value)) return null;
        var s = GetState(tag.Id);
        var qualityBack = s.LastQuality != TagQuality.Good;

        if (tag.LogMode == LogMode.Periodic)
        {
            var interval = Math.Max(100, tag.LogIntervalMs);
            var bucket = nowMs / interval;
            if (bucket == s.LastBucket && !qualityBack) return null; // not due yet
            s.LastBucket = bucket;
            return Record(s, tag.Id, bucket * interval, value);
        }

        // Value mode.
        var forced = tag.LogMaxIntervalSec > 0 && nowMs - s.LastTs >= tag.LogMaxIntervalSec * 1000L;
        if (qualityBack || forced || s.LastValue is null ||
            Exceeds(tag, s.LastValue.Value, value))
            return Record(s, tag.Id, nowMs, value);
        return null;
    }

    /// <summary>Records a bad quality (register error) as a row carrying no value.</summary>
    public Sample? OnBad(TagDefinition tag, long nowMs)
    {
        if (tag.LogMode == LogMode.Disabled || tag.IsString) return null;
        var s = GetState(tag.Id);
        if (s.LastQuality == TagQuality.Bad) return null; // already recorded
        s.LastQuality = TagQuality.Bad;
        s.LastValue = null;
        s.LastTs = nowMs;
        return new Sample(tag.Id, nowMs, null, TagQuality.Bad);
    }

    /// <summary>Forgets the held value of a tag.</summary>
    public void Reset(int tagId) => _state.Remove(tagId);

    private State GetState(int id)
        => _state.TryGetValue(id, out var s) ? s : _state[id] = new State();

    private static Sample Record(State s, int tagId, long ts, double value)
    {
        // Strictly increasing timestamps within a tag — keeps lookups unambiguous.
        if (ts <= s.LastTs) ts = s.LastTs + 1;
        s.LastTs = ts;
        s.LastValue = value;
        s.LastQuality = TagQuality.Good;
        return new Sample(tagId, ts, value, TagQuality.Good);
    }

    /// <summary>
    /// True when the change warrants a new row. Deadband 0 compares exact
    /// values; otherwise the difference must exceed the absolute deadband,
    /// whose Percent mode means percent of the configured Eng low/high span.
    /// </summary>
    public static bool Exceeds(TagDefinition tag, double last, double value)
    {
        var d = tag.LogDeadband;
        if (d <= 0) return value != last;
        if (tag.LogDeadbandMode == DeadbandMode.Percent &&
            tag.EngLow is { } lo && tag.EngHigh is { } hi && hi > lo)
            d = (hi - lo) * d / 100.0;
        return Math.Abs(value - last) > d;
    }

    private sealed class State
    {
        public double? LastValue;
        public long LastTs = long.MinValue, LastBucket = long.MinValue;
        public byte LastQuality = 255;
    }
}
