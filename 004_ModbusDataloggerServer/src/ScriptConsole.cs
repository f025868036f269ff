using ModbusDatalogger.Server.Models.DTOs;

namespace ModbusDatalogger.Server.Scripting;

/// <summary>
/// The Script Editor console: bounded ring of log lines across all script sources, polled by
/// the editor with a monotonic seq cursor — a cursor that fell off the ring yields a plain gap,
/// never an error.
/// </summary>
public sealed class ScriptConsole
{
    public const int Capacity = 2000;

    /// <summary>Bounds one response builder's work.</summary>
    public const int MaxPage = 500;

    private readonly ScriptConsoleLineDto?[] _ring = new ScriptConsoleLineDto?[Capacity];
    private readonly object _lock = new();
    private long _seq;

    /// <summary>Current cursor for seeding a client at startup — everything before counts as seen.</summary>
    public long LastSeq { get { lock (_lock) return _seq; } }

    public void Append(string script, string level, string message)
    {
        lock (_lock)
        {
            var line = new ScriptConsoleLineDto { Seq = ++_seq, Ts = DateTime.UtcNow, Script = script, Level = level, Message = message };
            _ring[(int)(line.Seq % Capacity)] = line;
        }
    }

    /// <summary>Lines with seq > <paramref name="after"/>, oldest first — as many as are in the
    /// ring and within <see cref="MaxPage"/>. Dropped ranges are a silent gap by design.</summary>
    public List<ScriptConsoleLineDto> After(long after)
    {
        lock (_lock)
        {
            var from = Math.Max(Math.Max(after + 1, _seq - Capacity + 1), 1);
            var result = new List<ScriptConsoleLineDto>((int)Math.Min(MaxPage, Math.Max(0, _seq - from + 1)));
            for (var s = from; s <= _seq && result.Count < MaxPage; s++)
            {
                var line = _ring[(int)(s % Capacity)];
                if (line is not null && line.Seq == s) result.Add(line);
            }
            return result;
        }
    }
}
