using System.Collections.Concurrent;
using ModbusDatalogger.Server.Models.DTOs;

namespace ModbusDatalogger.Server.Services;

public class PollingControlService : IPollingControlService
{
    public ConcurrentDictionary<int, ConnectionStatusDto> Connections { get; } = new();
    public bool IsPolling { get; set; }
    public string StatusMessage { get; set; } = "Idle";

    public bool IsConnected => Connections.Values.Any(c => c.IsConnected);

    public DateTime? LastPollTime => Connections.Values.Select(c => c.LastPollTime).Where(p => p != null).Max();

    // Live-restart token; cancelling it ends the running poll loop.
    private readonly object _lock = new();
    private CancellationTokenSource _restartCts = new();

    /// Cancel the current token and mint a fresh one for the next iteration.
    public void RequestRestart()
    {
        CancellationTokenSource old;
        lock (_lock) { old = _restartCts; _restartCts = new CancellationTokenSource(); }
        try { old.Cancel(); } catch { }
        old.Dispose();
    }

    /// Stop polling and do NOT restart.
    public void RequestStop()
    {
        lock (_lock) { try { _restartCts.Cancel(); } catch { } }
    }

    /// Flag a device for restart and restart the poll loop.
    public void RequestDeviceRestart(int deviceId)
    {
        _deviceRestarts[deviceId] = true;
        RequestRestart();
    }

    /// True if this device was requested specifically (consumes the flag).
    public bool TakeDeviceRestart(int deviceId) => _deviceRestarts.TryRemove(deviceId, out _);

    public System.Threading.CancellationToken GetRestartToken()
    {
        lock (_lock) return _restartCts.Token;
    }

    // Per-device restart requests, consumed by the poll loop.
    private readonly ConcurrentDictionary<int, bool> _deviceRestarts = new();
}
