using System.Collections.Concurrent;

namespace ModbusDatalogger.Server.Hubs;

/// <summary>Connections subscribed to live push, each with the sequence and layout it last received.</summary>
public sealed class LiveSubscriptions
{
    public sealed class Subscriber
    {
        /// <summary>Registry sequence of the last message sent; -1 = nothing sent yet (a full snapshot is due).</summary>
        public long Seq = -1;
        public long Layout = -1;
    }

    private readonly ConcurrentDictionary<string, Subscriber> _byConnection = new();

    public int Count => _byConnection.Count;
    public IEnumerable<KeyValuePair<string, Subscriber>> All => _byConnection;

    public void Add(string connectionId) => _byConnection[connectionId] = new Subscriber();
    public void Remove(string connectionId) => _byConnection.TryRemove(connectionId, out _);
}
