using System.Collections.Concurrent;
using System.IO.Ports;
using System.Net;
using FluentModbus;
using ModbusDatalogger.Contracts;
using Microsoft.Extensions.Logging;

namespace ModbusDatalogger.Server.Drivers.Modbus;

/// <summary>
/// The physical link a device talks over. Two devices that share a <see cref="BusKey"/> share a
/// connection: one TCP socket per PLC port, but one <em>serial port</em> for a whole RS-485 drop.
/// </summary>
public sealed record ModbusLink(
    string Kind,
    string Host,
    int Port,
    string SerialPort,
    int BaudRate,
    SerialParity Parity,
    int StopBits,
    int TimeoutMs)
{
    public const string Tcp = "tcp";
    public const string RtuSerial = "rtu";
    public const string RtuOverTcp = "rtutcp";

    /// <summary>Which bus a device lives on.</summary>
    public string BusKey => Kind == RtuSerial ? $"rtu:{SerialPort}" : $"{Kind}:{Host}:{Port}";

    /// <summary>Everything that must match for two devices to safely share one connection.</summary>
    public string Signature => $"{Kind}|{Host}|{Port}|{SerialPort}|{BaudRate}|{Parity}|{StopBits}|{TimeoutMs}";

    public static ModbusLink From(DeviceSettings settings) => settings switch
    {
        ModbusTcpSettings tcp => new(Tcp, tcp.Host, tcp.Port, "", 0, SerialParity.None, 1, tcp.TimeoutMs),
        ModbusRtuSettings { Link: RtuLink.TcpGateway } r => new(RtuOverTcp, r.Host, r.Port, "", 0, SerialParity.None, 1, r.TimeoutMs),
        ModbusRtuSettings r => new(RtuSerial, "", 0, r.SerialPort, r.BaudRate, r.Parity, r.StopBits, r.TimeoutMs),
        _ => throw new ArgumentException($"{settings.Protocol} is not a Modbus protocol."),
    };
}

/// <summary>
/// One <see cref="ModbusClient"/> per bus, shared by every device behind it and used one request
/// at a time (<see cref="ExecuteAsync"/> holds the bus lock across the whole read or write).
///
/// This works because FluentModbus is <b>synchronous</b>: no I/O continuation can ever resume inside
/// the call, so holding our <see cref="Bus.Lock"/> across it cannot deadlock.
/// The <c>Task.Run</c> is deliberate — the call parks a thread for a socket round-trip, and nothing
/// downstream should ever find that answer synchronously.
/// </summary>
public sealed class ModbusConnectionPool : IDisposable
{
    public const int DefaultTimeoutMs = 3000;

    private readonly ILogger<ModbusConnectionPool> _logger;
    private readonly ConcurrentDictionary<string, Bus> _buses = new(StringComparer.OrdinalIgnoreCase);

    public ModbusConnectionPool(ILogger<ModbusConnectionPool> logger) => _logger = logger;

    /// <summary>
    /// Runs one request against the shared connection, connecting (or reconnecting) as needed.
    /// <paramref name="op"/> receives the live client and must not retain it past the call.
    /// </summary>
    public async Task<T> ExecuteAsync<T>(ModbusLink link, Func<ModbusClient, T> op, CancellationToken ct = default)
    {
        var bus = _buses.GetOrAdd(link.BusKey, _ => new Bus());
        if (!await bus.Lock.WaitAsync(LockTimeout, ct))
            throw new TimeoutException($"Bus {link.BusKey} is busy (another request has held it for more than {LockTimeout.TotalSeconds:0} s).");

        try
        {
            return await Task.Run(() =>
            {
                EnsureConnected(bus, link);
                try
                {
                    var result = op(bus.Client!);
                    bus.Failures = 0;
                    bus.LastError = null;
                    return result;
                }
                catch (ModbusException)
                {
                    // The link works and the PLC refused this particular request — an exception
                    // code, a wrong unit id — so the socket stays up and the next tag gets a go.
                    throw;
                }
                catch (Exception ex) when (IsLinkFailure(ex))
                {
                    Drop(bus, ex.Message);
                    throw;
                }
            }, ct);
        }
        finally
        {
            bus.Lock.Release();
        }
    }

    // ── connection lifecycle, all under bus.Lock ──────────────────────────────────────────────

    private void EnsureConnected(Bus bus, ModbusLink link)
    {
        var signature = link.Signature;
        if (bus.Client is { } client && IsConnected(client))
        {
            if (bus.Signature == signature)
                return;

            // Two devices sharing one serial port but configured with different baud/parity are a
            // commissioning mistake, not a runtime one — warn and keep the first settings,
            // because tearing the port down would fail both devices on every poll.
            if (link.Kind == ModbusLink.RtuSerial)
            {
                _logger.LogWarning("Serial settings differ between devices on {Port}; using the first device's settings", link.SerialPort);
                return;
            }
            Drop(bus, "settings changed");
        }

        if (DateTime.UtcNow < bus.NextConnectAttemptUtc)
            throw new IOException($"Reconnect back-off: {bus.LastError ?? "link down"} (retry at {bus.NextConnectAttemptUtc.ToLocalTime():HH:mm:ss}).");

        try
        {
            bus.Client = Connect(link);
            bus.Signature = signature;
        }
        catch (Exception ex)
        {
            bus.Failures++;
            bus.LastError = ex.Message;
            // Exponential back-off, capped: an unattended node against an offline device retries
            // every 30 s instead of hammering a dead socket.
            var wait = TimeSpan.FromSeconds(Math.Min(30, Math.Pow(2, Math.Min(5, bus.Failures - 1))));
            bus.NextConnectAttemptUtc = DateTime.UtcNow + wait;
            throw;
        }
    }

    private static ModbusClient Connect(ModbusLink link)
    {
        int timeout = link.TimeoutMs > 0 ? link.TimeoutMs : DefaultTimeoutMs;
        switch (link.Kind)
        {
            case ModbusLink.RtuSerial:
            {
                var client = new ModbusRtuClient { BaudRate = link.BaudRate > 0 ? link.BaudRate : 9600 }; // 0 — unset — is not a baud rate
                client.Parity = link.Parity switch
                {
                    SerialParity.Even => Parity.Even,
                    SerialParity.Odd => Parity.Odd,
                    _ => Parity.None,
                };
                client.StopBits = link.StopBits == 2 ? StopBits.Two : StopBits.One;
                client.ReadTimeout = timeout;
                client.WriteTimeout = timeout;
                client.Connect(link.SerialPort, ModbusEndianness.BigEndian);
                return client;
            }
            case ModbusLink.RtuOverTcp:
            {
                var client = new ModbusRtuOverTcpClient { ConnectTimeout = timeout, ReadTimeout = timeout, WriteTimeout = timeout };
                client.Connect(Resolve(link.Host, link.Port), ModbusEndianness.BigEndian);
                return client;
            }
            default:
            {
                var client = new ModbusTcpClient { ConnectTimeout = timeout, ReadTimeout = timeout, WriteTimeout = timeout };
                client.Connect(Resolve(link.Host, link.Port), ModbusEndianness.BigEndian);
                return client;
            }
        }
    }

    private static IPEndPoint Resolve(string host, int port)
    {
        if (IPAddress.TryParse(host, out var literal))
            return new IPEndPoint(literal, port);

        // PLCs are addressed by IP in practice, but a DHCP-named gateway or a "plc.local" host is a
        // legitimate configuration, so names are resolved here.
        var addresses = Dns.GetHostAddresses(host);
        return new IPEndPoint(addresses.FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                              ?? addresses.FirstOrDefault()
                              ?? throw new IOException($"Host '{host}' could not be resolved."), port);
    }

    private static bool IsConnected(ModbusClient client) => client switch
    {
        ModbusTcpClient tcp => tcp.IsConnected,
        ModbusRtuOverTcpClient rtuTcp => rtuTcp.IsConnected,
        ModbusRtuClient rtu => rtu.IsConnected,
        _ => false,
    };

    /// <summary>True if the socket/port itself is gone — so the client must be thrown away — as
    /// opposed to the device having refused one request over a healthy link.</summary>
    private static bool IsLinkFailure(Exception ex) =>
        ex is IOException or System.Net.Sockets.SocketException or TimeoutException or ObjectDisposedException or InvalidOperationException
        || ex.InnerException is IOException or System.Net.Sockets.SocketException or TimeoutException;

    private void Drop(Bus bus, string reason)
    {
        var client = bus.Client;
        bus.Client = null;
        bus.LastError = reason;
        if (client is null)
            return;
        try
        {
            switch (client)
            {
                case ModbusTcpClient tcp: tcp.Disconnect(); break;
                case ModbusRtuOverTcpClient rtuTcp: rtuTcp.Disconnect(); break;
                case ModbusRtuClient rtu: rtu.Close(); break;
            }
        }
        catch { /* already broken — that is why it is being dropped */ }
        try { (client as IDisposable)?.Dispose(); } catch { }
    }

    /// <summary>Closes one bus and forgets any back-off — for "disconnect", so a manual reconnect is
    /// immediate rather than honouring the capped exponential wait it may have accrued while the PLC
    /// was down and nobody was polling it.</summary>
    public async Task CloseAsync(ModbusLink link)
    {
        if (!_buses.TryGetValue(link.BusKey, out var bus))
            return;
        await bus.Lock.WaitAsync();
        try
        {
            Drop(bus, "closed");
            bus.Failures = 0;
            bus.NextConnectAttemptUtc = DateTime.MinValue;
        }
        finally { bus.Lock.Release(); }
    }

    public void Dispose()
    {
        foreach (var bus in _buses.Values)
            Drop(bus, "shutdown");
    }

    private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(15);

    private sealed class Bus
    {
        public readonly SemaphoreSlim Lock = new(1, 1);
        public ModbusClient? Client;
        public string Signature = "";
        public int Failures;
        public string? LastError;
        public DateTime NextConnectAttemptUtc = DateTime.MinValue;
    }
}
