/*
 * Reads and writes Modbus tags for a device, running each operation on a pooled client looked up
 * by the device's link settings. A read first has ModbusScanPlanner group the tags into blocks,
 * then sends one request per block with the configured delay between requests. When a block raises
 * a ModbusException, its tags are retried one at a time. Results go into the Values, Texts or
 * Failed maps, keyed by tag id. A write converts the engineering value to raw and uses a coil
 * write, a single-bit read-modify-write or a whole-register write, then reads the address back and
 * compares it with the expected raw value.
 */
using FluentModbus;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Runtime;

namespace ModbusDatalogger.Server.Drivers.Modbus;

// Modbus implementation of the protocol-driver boundary.
public sealed class ModbusDriver : IProtocolDriver
{
    private readonly ModbusConnectionPool _pool;

    public ModbusDriver(ModbusConnectionPool pool) => _pool = pool;

    public DeviceProtocol Protocol => DeviceProtocol.ModbusTcp;

    /// <summary>
    /// A device whose Settings is not a ModbusSettingsBase raises ArgumentException, so reads and
    /// writes fail before any pooled connection is used.
    /// </summary>
    private static ModbusSettingsBase SettingsOf(DeviceDefinition d)
        => (d.Settings as ModbusSettingsBase)
           ?? throw new ArgumentException($"Device '{d.Name}' is not a Modbus device.");

    public Task<DriverReadResult> ReadAsync(DeviceDefinition device, IReadOnlyList<TagDefinition> tags, CancellationToken ct)
    {
        var s = SettingsOf(device);
        var blocks = ModbusScanPlanner.Plan(tags, s);
        // All blocks of one scan run inside a single pooled execution, so they share one client.
        return _pool.ExecuteAsync(ModbusLink.From(s), client => ReadBlocks(client, s, blocks, ct), ct);
    }

    private static DriverReadResult ReadBlocks(ModbusClient client, ModbusSettingsBase s, List<ReadBlock> blocks, CancellationToken ct)
    {
        var result = new DriverReadResult();
        // Pace receives this flag by reference across both block requests and per-tag retries, so
        // only the very first request of a scan skips the delay.
        bool first = true;

        foreach (var block in blocks)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                Pace(s, ref first);
                // Every attempted request is counted, including failed ones, so a failing 3-tag
                // block costs 4 requests: the block plus three retries.
                result.Requests++;
                Decode(client, s.UnitId, block, result);
            }
            catch (ModbusException blockEx)
            {
                // Failure isolation: retry the block's tags individually so that one
                // unmapped address (exception 0x02) or device-specific quirk does not
                // invalidate every value that shared its request.
                if (block.Tags.Count == 1)
                {
                    // A one-tag block has nothing to split, so its error is recorded rather than
                    // repeating the same request.
                    result.Failed[block.Tags[0].Id] = blockEx.Message;
                    continue;
                }

                foreach (var tag in block.Tags)
                {
                    ct.ThrowIfCancellationRequested();
                    // The retry covers only the tag's own span, so addresses the planner bridged
                    // between tags are not requested again.
                    var single = new ReadBlock { Table = block.Table, Start = tag.Address, Count = tag.Width };
                    single.Tags.Add(tag);
                    try
                    {
                        Pace(s, ref first);
                        result.Requests++;
                        Decode(client, s.UnitId, single, result);
                    }
                    catch (ModbusException ex)
                    {
                        result.Failed[tag.Id] = ex.Message;
                    }
                }
            }
        }

        return result;
    }

    private static void Pace(ModbusSettingsBase s, ref bool first)
    {
        // Thread.Sleep blocks the thread running the pooled callback, and cancellation is checked
        // only between requests, not during the delay.
        if (!first && s.InterRequestDelayMs > 0) Thread.Sleep(s.InterRequestDelayMs);
        first = false;
    }

    private static void Decode(ModbusClient client, int unit, ReadBlock block, DriverReadResult result)
    {
        if (block.Table is RegisterType.Coil or RegisterType.DiscreteInput)
        {
            var bytes = (block.Table == RegisterType.Coil
                ? client.ReadCoils(unit, block.Start, block.Count)
                : client.ReadDiscreteInputs(unit, block.Start, block.Count)).ToArray();

            foreach (var t in block.Tags)
            {
                int bit = t.Address - block.Start;
                // Bits arrive packed eight per byte, lowest bit first; with block Start 100 and
                // tag Address 110, bit is 10, so the value comes from byte 1 shifted by 2.
                result.Values[t.Id] = ((bytes[bit / 8] >> (bit % 8)) & 1) == 1 ? 1 : 0;
            }
            return;
        }

        var words = (block.Table == RegisterType.InputRegister
            ? client.ReadInputRegisters<ushort>(unit, block.Start, block.Count)
            : client.ReadHoldingRegisters<ushort>(unit, block.Start, block.Count)).ToArray();

        foreach (var t in block.Tags)
        {
            // The offset is relative to the block start; a two-register tag at address 12 in a
            // block starting at 10 uses words 2 and 3.
            var span = words.AsSpan(t.Address - block.Start, t.Width);
            try
            {
                if (t.IsString)
                    result.Texts[t.Id] = ModbusCodec.DecodeString(t.ByteOrder, span, t.Length);
                else
                    result.Values[t.Id] = ModbusCodec.Decode(t.DataType, t.ByteOrder, span, t.BitIndex);
            }
            catch (Exception ex)
            {
                // Decode errors are caught per tag so the other tags in the block keep their
                // values; they do not trigger the block retry, which only catches ModbusException.
                result.Failed[t.Id] = ex.Message;
            }
        }
    }

    public async Task<WriteOutcome> WriteAsync(DeviceDefinition device, TagDefinition tag, double engineeringValue, CancellationToken ct)
    {
        var s = SettingsOf(device);
        // Both checks run before any connection is taken from the pool.
        if (!TagRules.IsWritableTable(tag.RegisterType))
            throw new InvalidOperationException($"{ModbusAddress.TableName(tag.RegisterType)}s are read-only and cannot be written.");
        if (tag.IsString)
            throw new NotSupportedException("Writing String tags is not supported.");

        // For coils and single bits, any nonzero raw value means on.
        double raw = Scaling.ToRaw(tag, engineeringValue);
        int unit = s.UnitId;

        if (tag.RegisterType == RegisterType.Coil)
        {
            return await _pool.ExecuteAsync(ModbusLink.From(s), client =>
            {
                client.WriteSingleCoil(unit, tag.Address, raw != 0);
                var back = client.ReadCoils(unit, tag.Address, 1).ToArray();
                // Only one coil is read back, so only bit 0 of the first byte matters.
                return Verify(tag, raw != 0 ? 1 : 0, ((back[0] & 1) == 1) ? 1 : 0);
            }, ct);
        }

        // Writing a single bit inside a register would silently write the whole word
        // and destroy the neighbouring bits. Read-modify-write instead: read the current
        // word, change only the requested bit, write it back and verify the result.
        if (tag.DataType == TagDataType.UInt16 && tag.BitIndex is int bitIdx)
        {
            return await _pool.ExecuteAsync(ModbusLink.From(s), client =>
            {
                // The word is read fresh so that WithBit changes only bitIdx and keeps the other
                // bits as the device currently holds them.
                var current = client.ReadHoldingRegisters<ushort>(unit, tag.Address, 1).ToArray();
                var word = ModbusCodec.WithBit(current[0], tag.ByteOrder, bitIdx, raw != 0);

                client.WriteSingleRegister(unit, tag.Address, word);

                var backWords = client.ReadHoldingRegisters<ushort>(unit, tag.Address, 1).ToArray();
                // Decoding with the same bit index compares only the requested bit, not the whole
                // word.
                var backBit = ModbusCodec.Decode(TagDataType.UInt16, tag.ByteOrder, backWords, bitIdx);
                return Verify(tag, raw != 0 ? 1 : 0, backBit);
            }, ct);
        }

        var words = ModbusCodec.Encode(tag.DataType, tag.ByteOrder, raw);
        // The expected value is the round trip of the encoded words rather than raw itself, so
        // precision lost in encoding is not reported as a mismatch.
        double expected = ModbusCodec.Decode(tag.DataType, tag.ByteOrder, words, tag.BitIndex);
        int count = words.Length;

        return await _pool.ExecuteAsync(ModbusLink.From(s), client =>
        {
            var data = words.ToArray();
            // A one-word value uses the single-register function only when the device setting asks
            // for it; otherwise even one word goes through the multiple-register write.
            if (data.Length == 1 && s.UseSingleRegisterWrite)
                client.WriteSingleRegister(unit, tag.Address, data[0]);
            else
                client.WriteMultipleRegisters(unit, tag.Address, data);

            var back = client.ReadHoldingRegisters<ushort>(unit, tag.Address, count).ToArray();
            return Verify(tag, expected, ModbusCodec.Decode(tag.DataType, tag.ByteOrder, back, tag.BitIndex));
        }, ct);
    }

    private static WriteOutcome Verify(TagDefinition tag, double expectedRaw, double readBackRaw)
    {
        // Tolerance absorbs float round-trip error in Float32/Scale32 encodings.
        bool ok = Math.Abs(readBackRaw - expectedRaw) <= Math.Max(1e-6, Math.Abs(expectedRaw) * 1e-6);
        // ReadBack reports what the device actually returned, in engineering units, even when
        // verification fails.
        var eng = Scaling.ToEngineering(tag, readBackRaw);
        return new WriteOutcome
        {
            Verified = ok,
            ReadBack = eng,
            Message = ok
                ? $"Verified: device now reads {eng:0.###}"
                : $"Written, but read-back is {eng:0.###} (raw {readBackRaw:R} vs expected {expectedRaw:R}; the device may clamp or reject the value)"
        };
    }

    public Task CloseAsync(DeviceDefinition device)
    {
        // Non-Modbus devices are treated as a no-op here, unlike SettingsOf, which throws.
        return device.Settings is ModbusSettingsBase s
            ? _pool.CloseAsync(ModbusLink.From(s))
            : Task.CompletedTask;
    }
}
