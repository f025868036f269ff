/*
 * Runs as a background loop that pushes live values, status and catalogue notices to SignalR
 * clients of LiveHub. Each pass waits for a registry change or 250 ms. It then sends each
 * subscriber either a full snapshot or a delta from the sequence it last received, and that
 * sequence is kept on the subscriber's LiveSubscriptions entry. Status goes to all clients at most
 * once a second, and only while someone is subscribed. catalogChanged goes to all clients when the
 * catalogue version differs from the last one seen.
 */
using Microsoft.AspNetCore.SignalR;
using ModbusDatalogger.Server.Historian;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Runtime;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Hubs;

/// <summary>
/// Sends over <see cref="LiveHub"/>: "live" to each subscriber (a full snapshot first and after a
/// layout change, then the values changed since its last message), "status" about once a second,
/// and "catalogChanged" when the configuration catalogue's version moves.
/// </summary>
public sealed class LivePushService : BackgroundService
{
    private static readonly TimeSpan Tick = TimeSpan.FromMilliseconds(250);

    private readonly IHubContext<LiveHub> _hub;
    private readonly LiveSubscriptions _subscriptions;
    private readonly TagRegistry _registry;
    private readonly IPollingControlService _control;
    private readonly IHistorianWriter _writer;
    private readonly CatalogState _catalog;
    private readonly ILogger<LivePushService> _logger;

    public LivePushService(IHubContext<LiveHub> hub, LiveSubscriptions subscriptions, TagRegistry registry,
        IPollingControlService control, IHistorianWriter writer, CatalogState catalog, ILogger<LivePushService> logger)
    {
        _hub = hub;
        _subscriptions = subscriptions;
        _registry = registry;
        _control = control;
        _writer = writer;
        _catalog = catalog;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The version is captured at start, so the first pass does not send catalogChanged.
        var catalogVersion = _catalog.Version;
        long statusAt = 0;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The registry wakes one waiter per change; the short timeout covers the others.
                await _registry.WaitForChangeAsync(Tick, stoppingToken);
                await PushValuesAsync(stoppingToken);

                // TickCount64 is a monotonic millisecond counter, so changes to the wall clock do
                // not affect this interval.
                if (Environment.TickCount64 - statusAt >= 1000)
                {
                    statusAt = Environment.TickCount64;
                    if (_subscriptions.Count > 0)
                        await _hub.Clients.All.SendAsync("status", LiveStatusMessage.From(_control, _writer), stoppingToken);
                }

                var version = _catalog.Version;
                if (version != catalogVersion)
                {
                    catalogVersion = version;
                    await _hub.Clients.All.SendAsync("catalogChanged", stoppingToken);
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
            catch (Exception ex)
            {
                // The failure is only logged, and the loop carries on with the next pass.
                _logger.LogWarning(ex, "Live push failed");
            }
        }
    }

    private async Task PushValuesAsync(CancellationToken ct)
    {
        foreach (var (connectionId, sub) in _subscriptions.All)
        {
            var layout = _registry.LayoutVersion;
            // A full snapshot is due when nothing has been sent yet (Seq -1) or the registry
            // layout differs from the one last sent.
            var full = sub.Seq < 0 || sub.Layout != layout;
            // A subscriber that already has the current sequence is skipped without building a
            // message.
            if (!full && _registry.Sequence <= sub.Seq) continue;

            var msg = _registry.BuildMessage(sub.Seq, full, null);
            // Seq and Layout advance even when an empty delta is not sent, so the next delta
            // starts from here.
            sub.Seq = msg.Seq;
            sub.Layout = layout;
            if (full || msg.Values.Count > 0)
                await _hub.Clients.Client(connectionId).SendAsync("live", msg, ct);
        }
    }
}
