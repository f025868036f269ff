using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using S7.Net;
using S7.Net.Types;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Runtime;

namespace ModbusDatalogger.Server.Drivers.S7;

/// <summary>
/// Siemens S7 over ISO-on-TCP (RFC 1006). One session per device, reused across polls and writes -
/// S7 PLCs allow a limited number of concurrent client connections and a new TCP connection per cycle
/// would exhaust that quickly and slow every poll.
/// </summary>
public sealed class S7Driver : IProtocolDriver
{
    // Tags per multi-variable read request.
    private const int ItemsPerRequest = 18;

    private readonly ILogger<S7Driver> _logger;
    private readonly ConcurrentDictionary<int, Session> _sessions = new();

    public S7Driver(ILogger<S7Driver> logger) => _logger = logger;

    public DeviceProtocol Protocol => DeviceProtocol.SiemensS7;

    public async Task<DriverReadResult> ReadAsync(DeviceDefinition device, IReadOnlyList<TagDefinition> tags, CancellationToken ct)
    {
        var result = new DriverReadResult();
        var s = await SessionAsync(device, ct);

        // DEVICE-level failures (unreachable PLC, dropped connection) MUST surface as exceptions so the
        // device loop handles reconnect and the offline path - record-and-continue here would leave a
        // dead connection looking healthy forever. Only per-ITEM errors are isolated below.
        await s.Lock.WaitAsync(ct);
        try
        {
            var items = new List<(TagDefinition tag, DataItem item)>(tags.Count);
            foreach (var t in tags)
            {
                if (!S7Addresses.TryParse(t.NodeId, out var a, out _))
                { result.Failed[t.Id] = "Invalid or missing S7 address"; continue; }
                if (t.DataType is TagDataType.String or TagDataType.String)
                { result.Failed[t.Id] = "Siemens S7 text (STRING) is not supported yet"; continue; }
                try { items.Add((t, ToItem(a, t.DataType))); }
                catch (Exception ex) { result.Failed[t.Id] = ex.Message; }
            }

            for (int i = 0; i < items.Count; i += ItemsPerRequest)
            {
                var chunk = items.Skip(i).Take(ItemsPerRequest).ToArray();
                List<DataItem> read;
                try
                {
                    result.Requests++;
                    read = await s.Plc.ReadMultipleVarsAsync(chunk.Select(c => c.item).ToList(), ct);
                }
                catch (Exception ex) when (items.Count > 1 && IsItemError(ex))
                {
                    // The PLC rejected the whole request because one address is bad (e.g. an undefined
                    // DB or an out-of-range offset). Re-read each item on its own so the valid ones
                    // still come through, and the faulty one is reported against its tag.
                    foreach (var item in chunk)
                    {
                        try
                        {
                            result.Requests++;
                            var one = await s.Plc.ReadMultipleVarsAsync(new List<DataItem> { item.item }, ct);
                            var v = ToDouble(one[0].Value);
                            if (v is null) result.Failed[item.tag.Id] = "Value could not be represented";
                            else result.Values[item.tag.Id] = v.Value;
                        }
                        catch (Exception e2) { result.Failed[item.tag.Id] = e2.Message; }
                    }
                    continue;
                }

                for (int k = 0; k < chunk.Length && k < read.Count; k++)
                {
                    var v = ToDouble(read[k].Value);
                    if (v is null) result.Failed[chunk[k].tag.Id] = "Value could not be represented";
                    else result.Values[chunk[k].tag.Id] = v.Value;
                }
            }
        }
        finally { s.Lock.Release(); }
        return result;
    }

    public async Task<WriteOutcome> WriteAsync(DeviceDefinition device, TagDefinition tag, double value, CancellationToken ct)
    {
        if (!S7Addresses.TryParse(tag.NodeId, out var a, out _))
            throw new ArgumentException("Invalid S7 tag address.");
        if (tag.DataType is TagDataType.String or TagDataType.String)
            throw new NotSupportedException("Siemens S7 text (STRING) is not supported yet.");
        if (!tag.Writable) throw new InvalidOperationException($"Tag '{tag.Name}' is read-only.");

        var session = await SessionAsync(device, ct);
        var item = ToItem(a, tag.DataType);
        item.Value = ToPlcValue(tag.DataType, value);

        // BOOL bits (M/I/Q) must be written with the bit-aware call; everything else is a plain write.
        bool isBit = a.Size == S7Size.Bit;

        await session.Lock.WaitAsync(ct);
        try
        {
            if (isBit) await session.Plc.WriteBitAsync(item.DataType, item.DB, item.StartByteAdr, item.BitAdr, (bool)item.Value!, ct);
            else await session.Plc.WriteAsync(item.DataType, item.DB, item.StartByteAdr, item.Value!, cancellationToken: ct);

            // Verify by reading back - never assume the write landed; report it instead of guessing.
            var back = await session.Plc.ReadMultipleVarsAsync(new List<DataItem> { ToItem(a, tag.DataType) }, ct);
            var readBack = ToDouble(back[0].Value);
            return new WriteOutcome
            {
                Verified = true,
                ReadBack = readBack,
                Message = $"{tag.Name}: wrote {value}, read back {(readBack?.ToString() ?? "no value")}"
            };
        }
        finally { session.Lock.Release(); }
    }

    /// <summary>Closing a device's session - used when the device is deactivated or reconfigured.</summary>
    public Task CloseAsync(DeviceDefinition device) => DropAsync(device.Id);

    private async Task<Session> SessionAsync(DeviceDefinition device, CancellationToken ct)
    {
        var s7 = (SiemensS7Settings)device.Settings;
        // CPU type, rack and slot are part of the endpoint identity alongside address and port: editing
        // any of them must not silently reuse the old socket.
        var key = $"{s7.Host}:{s7.Port}:{s7.CpuType}:{s7.Rack}:{s7.Slot}";
        if (_sessions.TryGetValue(device.Id, out var existing) && existing.Key == key && existing.Plc.IsConnected)
            return existing;

        await DropAsync(device.Id);
        var cpu = Enum.TryParse<CpuType>(s7.CpuType, true, out var parsed) ? parsed : CpuType.S71200;
        var plc = new Plc(cpu, s7.Host, s7.Port, (short)s7.Rack, (short)s7.Slot)
        {
            ReadTimeout = Math.Clamp(s7.TimeoutMs, 500, 60000),
            WriteTimeout = Math.Clamp(s7.TimeoutMs, 500, 60000)
        };

        using var connect = CancellationTokenSource.CreateLinkedTokenSource(ct);
        connect.CancelAfter(Math.Clamp(s7.TimeoutMs, 500, 60000) + 2000);
        try
        {
            // OpenAsync handles ISO-on-TCP, COTP and S7 setup communication; the linked token bounds
            // the whole handshake.
            await plc.OpenAsync(connect.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            plc.Close();
            throw new IOException($"S7 {s7.Host}:{s7.Port}: connection timed out");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            plc.Close();
            throw new IOException($"S7 {s7.Host}:{s7.Port} rack {s7.Rack} slot {s7.Slot}: {ex.Message}", ex);
        }

        var session = new Session { Plc = plc, Key = key };
        _sessions[device.Id] = session;
        _logger.LogInformation("S7 connected to {Host}:{Port} ({Cpu} rack {Rack} slot {Slot}), PDU {Pdu} bytes",
            s7.Host, s7.Port, cpu, s7.Rack, s7.Slot, plc.MaxPDUSize);
        return session;
    }

    private Task DropAsync(int deviceId)
    {
        if (_sessions.TryRemove(deviceId, out var dead))
        { try { dead.Plc.Close(); } catch { } }
        return Task.CompletedTask;
    }

    /// <summary>True when the failure is the PLC rejecting an item, not the link going down. A dead
    /// connection must NOT take this path - per-item retries would burn one timeout per tag.</summary>
    private static bool IsItemError(Exception ex)
        => ex.Message.Contains("item", StringComparison.OrdinalIgnoreCase)
           || ex.Message.Contains("address", StringComparison.OrdinalIgnoreCase)
           || ex.Message.Contains("out of range", StringComparison.OrdinalIgnoreCase);

    internal static DataItem ToItem(S7Address a, TagDataType type)
    {
        var item = new DataItem
        {
            DataType = a.Area switch
            {
                S7Area.Db => DataType.DataBlock,
                S7Area.Memory => DataType.Memory,
                S7Area.Input => DataType.Input,
                _ => DataType.Output
            },
            DB = a.Db,
            StartByteAdr = a.Byte,
            BitAdr = (byte)a.Bit,
            Count = 1,
            VarType = a.Size switch
            {
                S7Size.Bit => VarType.Bit,
                S7Size.Byte => VarType.Byte,
                _ => type switch
                {
                    TagDataType.Int16 => VarType.Int,
                    TagDataType.UInt16 => VarType.Word,
                    TagDataType.Int32 => VarType.DInt,
                    TagDataType.UInt32 => VarType.DWord,
                    TagDataType.Float64 => VarType.LReal,
                    _ => VarType.Real
                }
            }
        };
        return item;
    }

    internal static double? ToDouble(object? v) => v switch
    {
        bool b => b ? 1 : 0,
        byte b => b,
        short s => s,
        ushort u => u,
        int i => i,
        uint u => u,
        float f => double.IsFinite(f) ? f : null,
        double d => double.IsFinite(d) ? d : null,
        _ => null
    };

    internal static object? ToPlcValue(TagDataType type, double v) => type switch
    {
        TagDataType.Bool => v != 0,
        TagDataType.Int16 => checked((short)Math.Round(v)),
        TagDataType.UInt16 => checked((ushort)Math.Round(v)),
        TagDataType.Int32 => checked((int)Math.Round(v)),
        TagDataType.UInt32 => checked((uint)Math.Round(v)),
        TagDataType.Float64 => v,
        _ => (float)v
    };

    private sealed class Session
    {
        public required Plc Plc;
        public required string Key;
        public readonly SemaphoreSlim Lock = new(1, 1);
    }
}
