using System.Collections.Concurrent;
using libplctag;
using Microsoft.Extensions.Logging;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Runtime;

namespace ModbusDatalogger.Server.Drivers.EtherNetIp;

/// <summary>
///   EtherNet/IP client built on libplctag. The "IP Address" field is the
///   controller's gateway and the "Backplane/slot" field the CIP path to it.
///   Tag names are validated before they are sent; an invalid name fails that
///   tag without a request.
///
///   One libplctag.Tag is kept per tag definition for the device's life and is
///   rebuilt only when the tag's name or type, or the device's connection
///   settings, change.
/// </summary>
public sealed class EipDriver : IProtocolDriver
{
    private readonly ILogger<EipDriver> _logger;
    private readonly ConcurrentDictionary<int, DeviceTags> _devices = new();

    public EipDriver(ILogger<EipDriver> logger) { _logger = logger; }

    public DeviceProtocol Protocol => DeviceProtocol.EtherNetIp;

    public async Task<DriverReadResult> ReadAsync(DeviceDefinition device, IReadOnlyList<TagDefinition> tags, CancellationToken ct)
    {
        var result = new DriverReadResult();
        var dev = For(device);
        var reads = new List<(TagDefinition def, Tag tag, Task task)>();
        foreach (var def in tags)
        {
            var problem = LogixTags.Validate(def.NodeId);
            if (problem is not null) { result.Failed[def.Id] = problem; continue; }
            var tag = Handle(dev, device, def);
            reads.Add((def, tag, tag.ReadAsync(ct)));
        }
        if (reads.Count == 0) return result;   // every name invalid

        // Failures are inspected per tag below.
        try { await Task.WhenAll(reads.Select(r => r.task)); }
        catch when (!ct.IsCancellationRequested) { }

        var timedOut = 0;
        foreach (var (def, tag, task) in reads)
        {
            if (task.IsCompletedSuccessfully)
            {
                if (def.DataType == TagDataType.String) result.Texts[def.Id] = ReadString(tag);
                else if (ReadNumber(tag, def.DataType) is { } v) result.Values[def.Id] = v;
                else result.Failed[def.Id] = "value is not a finite number";
            }
            else
            {
                var msg = task.Exception?.GetBaseException().Message ?? "read failed";
                if (msg.Contains("Timeout", StringComparison.OrdinalIgnoreCase)) timedOut++;
                result.Failed[def.Id] = msg;
                if (dev.Tags.TryRemove(def.Id, out var stale)) stale.Item2.Dispose();
            }
        }

        // Every tag timing out means the connection itself is gone. Drop the
        // connection and let the poll loop retry on a fresh one.
        result.Requests = reads.Count;
        if (timedOut == reads.Count)
        {
            Drop(device.Id);
            throw new IOException($"EtherNet/IP {device.Endpoint}: no response (timeout)");
        }
        return result;
    }

    public async Task<WriteOutcome> WriteAsync(DeviceDefinition device, TagDefinition tagDef, double value, CancellationToken ct)
    {
        var problem = LogixTags.Validate(tagDef.NodeId);
        if (problem is not null) return new WriteOutcome { Message = problem };
        if (tagDef.DataType == TagDataType.String)
            return new WriteOutcome { Message = "String tags cannot be written from the HMI." };
        var tag = Handle(For(device), device, tagDef);
        try
        {
            // read-modify-write: a Logix tag packs several members per word,
            // so zero-extending a write would clear its neighbours
            await tag.ReadAsync(ct);
            WriteNumber(tag, tagDef.DataType, value);
            await tag.WriteAsync(ct);
            await tag.ReadAsync(ct);
            var back = ReadNumber(tag, tagDef.DataType);
            return new WriteOutcome { ReadBack = back, Verified = back is { } b && Math.Abs(b - value) < 0.0001, Message = "written" };
        }
        catch (OverflowException) { return new WriteOutcome { Message = $"{value} does not fit a {tagDef.DataType}." }; }
        catch (Exception ex) when (ex is not OperationCanceledException) { return new WriteOutcome { Message = "EtherNet/IP write failed: " + ex.Message }; }
    }

    public Task CloseAsync(DeviceDefinition device) { Drop(device.Id); return Task.CompletedTask; }

    // ---- per-device state -------------------------------------------------------

    private DeviceTags For(DeviceDefinition device)
    {
        var s = (EtherNetIpSettings)device.Settings;
        // Everything the connection is opened with: change any of it and the old
        // tags are disposed and rebuilt against the new endpoint.
        var key = $"{s.Host}|{s.Path}|{s.PlcType}|{s.TimeoutMs}";
        if (_devices.TryGetValue(device.Id, out var dev) && dev.Key == key) return dev;
        Drop(device.Id);
        dev = new DeviceTags { Key = key };
        _devices[device.Id] = dev;
        return dev;
    }

    private Tag Handle(DeviceTags dev, DeviceDefinition device, TagDefinition t)
    {
        var sig = $"{t.NodeId}|{t.DataType}";
        if (dev.Tags.TryGetValue(t.Id, out var have) && have.Item1 == sig) return have.Item2;
        if (have.Item2 is not null) have.Item2.Dispose();

        var s = (EtherNetIpSettings)device.Settings;
        var tag = new Tag
        {
            Name = t.NodeId.Trim(),
            Gateway = s.Host,
            Path = string.IsNullOrWhiteSpace(s.Path) ? null : s.Path.Trim(),
            PlcType = PlcTypeOf(s.PlcType),
            Protocol = libplctag.Protocol.ab_eip,
            Timeout = TimeSpan.FromMilliseconds(Math.Clamp(s.TimeoutMs, 500, 60000)),
            ElementCount = 1
        };
        // String tags leave the element size to the reply.
        if (ElementSize(t.DataType) is int size) tag.ElementSize = size;
        dev.Tags[t.Id] = (sig, tag);
        return tag;
    }

    private void Drop(int deviceId)
    {
        if (!_devices.TryRemove(deviceId, out var dev)) return;
        foreach (var (_, tag) in dev.Tags.Values)
            try { tag.Dispose(); } catch { }
    }

    // ---- libplctag glue ---------------------------------------------------------

    /// <summary>Maps the configured controller family to libplctag's PLC type;
    ///   anything unrecognised is treated as ControlLogix.</summary>
    internal static PlcType PlcTypeOf(string name) => (name ?? "").Trim().ToLowerInvariant() switch
    {
        "micro800" => PlcType.Micro800,
        "micrologix" => PlcType.MicroLogix,
        "slc500" or "slc" => PlcType.Slc500,
        "plc5" or "plc-5" => PlcType.Plc5,
        "omron" => PlcType.Omron,
        _ => PlcType.ControlLogix
    };

    /// <summary>Size in bytes of a one-element read/write for the tag's own
    ///   type; null for strings, whose size is taken from the reply.</summary>
    internal static int? ElementSize(TagDataType t) => t switch
    {
        TagDataType.Bool => 1,
        TagDataType.Int16 or TagDataType.UInt16 => 2,
        TagDataType.Int32 or TagDataType.UInt32 or TagDataType.Float32 => 4,
        TagDataType.Int64 or TagDataType.UInt64 or TagDataType.Float64 => 8,
        _ => null
    };

    private static double? ReadNumber(Tag tag, TagDataType type)
    {
        double v = type switch
        {
            TagDataType.Bool => tag.GetUInt8(0) != 0 ? 1 : 0,
            TagDataType.Int16 => tag.GetInt16(0),
            TagDataType.UInt16 => tag.GetUInt16(0),
            TagDataType.Int32 => tag.GetInt32(0),
            TagDataType.UInt32 => tag.GetUInt32(0),
            TagDataType.Int64 => tag.GetInt64(0),
            TagDataType.Float64 => tag.GetFloat64(0),
            _ => tag.GetFloat32(0)
        };
        return double.IsFinite(v) ? v : null;
    }

    private static void WriteNumber(Tag tag, TagDataType type, double v)
    {
        // Checked casts throw OverflowException for NaN/out-of-range; fractions round.
        switch (type)
        {
            case TagDataType.Bool: tag.SetUInt8(0, (byte)(v == 0 ? 0 : 1)); break;
            case TagDataType.Int16: tag.SetInt16(0, checked((short)Math.Round(v))); break;
            case TagDataType.UInt16: tag.SetUInt16(0, checked((ushort)Math.Round(v))); break;
            case TagDataType.Int32: tag.SetInt32(0, checked((int)Math.Round(v))); break;
            case TagDataType.UInt32: tag.SetUInt32(0, checked((uint)Math.Round(v))); break;
            case TagDataType.Int64: tag.SetInt64(0, checked((long)Math.Round(v))); break;
            case TagDataType.Float64: tag.SetFloat64(0, v); break;
            default: tag.SetFloat32(0, (float)v); break;
        }
    }

    private static string ReadString(Tag tag)
    {
        try { return tag.GetString(0); }
        catch (Exception) { return ""; }
    }

    private sealed class DeviceTags
    {
        public required string Key;
        /// <summary>tag id -> the name and type it was opened with, and the open tag.</summary>
        public readonly ConcurrentDictionary<int, (string, Tag)> Tags = new();
    }
}
