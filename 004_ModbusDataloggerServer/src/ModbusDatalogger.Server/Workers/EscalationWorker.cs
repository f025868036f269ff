using ModbusDatalogger.Licensing;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Services;
using ModbusDatalogger.Server.Services.Escalation;

namespace ModbusDatalogger.Server.Workers;

/// <summary>
/// Runs the escalation engine: hands queued alarm transitions to <see cref="IEscalationService"/>
/// in batches and ticks it every <see cref="TickInterval"/> so due levels and repeats go out.
/// </summary>
public sealed class EscalationWorker : BackgroundService
{
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(20);

    private readonly INotificationQueue _queue;
    private readonly IEscalationService _escalation;
    private readonly IFeatureGate _features;
    private readonly ILogger<EscalationWorker> _logger;

    public EscalationWorker(INotificationQueue queue, IEscalationService escalation,
        IFeatureGate features, ILogger<EscalationWorker> logger)
    {
        _queue = queue;
        _escalation = escalation;
        _features = features;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var reader = _queue.EscalationReader;
        var nextTick = DateTime.UtcNow;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Wake on a transition or when the tick is due.
                var wait = nextTick - DateTime.UtcNow;
                if (wait > TimeSpan.Zero)
                {
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    cts.CancelAfter(wait);
                    try { await reader.WaitToReadAsync(cts.Token); }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
                }

                var batch = new List<AlarmTransition>();
                while (batch.Count < 500 && reader.TryRead(out var t)) batch.Add(t);
                var licensed = await _features.IsEnabledAsync(Feature.Notifications);
                if (batch.Count > 0 && licensed)
                    await _escalation.HandleTransitionsAsync(batch, ct);

                if (DateTime.UtcNow >= nextTick)
                {
                    nextTick = DateTime.UtcNow + TickInterval;
                    if (licensed) await _escalation.TickAsync(ct);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Escalation worker cycle failed");
                await Task.Delay(TimeSpan.FromSeconds(5), ct);
            }
        }
    }
}
