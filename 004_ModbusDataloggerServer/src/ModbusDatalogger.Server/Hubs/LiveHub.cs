using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using ModbusDatalogger.Contracts;

namespace ModbusDatalogger.Server.Hubs;

/// <summary>
/// Live push at /hubs/live. On connect the client is told the live protocol version; after
/// <see cref="Subscribe"/> it receives "live" deltas, "status" snapshots, "catalogChanged" and
/// "alarmsChanged" (see <see cref="LivePushService"/>).
/// </summary>
[Authorize]
public sealed class LiveHub : Hub
{
    private readonly LiveSubscriptions _subscriptions;

    public LiveHub(LiveSubscriptions subscriptions) => _subscriptions = subscriptions;

    public override async Task OnConnectedAsync()
    {
        await Clients.Caller.SendAsync("hello", new { Protocol = LiveProtocol.Version });
        await base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        _subscriptions.Remove(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }

    /// <summary>Starts push for this connection (a full snapshot first); true = the client may stop polling.</summary>
    public bool Subscribe()
    {
        _subscriptions.Add(Context.ConnectionId);
        return true;
    }
}
