// Stand-in for the FluentModbus package (not served here), written from the project's callers, not the package.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace FluentModbus;

/// <summary>
/// Modbus TCP slave. Register tables hold wire (big-endian) bytes, so the owner reads and writes them
/// with BinaryPrimitives.*BigEndian. Without AddUnit one table set answers every unit id.
/// Asynchronous: requests are answered on the socket threads; otherwise they wait for <see cref="Update"/>.
/// </summary>
public class ModbusTcpServer : IDisposable
{
    private readonly bool _isAsynchronous;
    private readonly Unit _default = new();
    private readonly ConcurrentDictionary<byte, Unit> _units = new();
    private readonly ConcurrentQueue<(byte Unit, byte[] Pdu, TaskCompletionSource<byte[]> Done)> _pending = new();
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;

    public ModbusTcpServer(bool isAsynchronous = true) => _isAsynchronous = isAsynchronous;

    public bool EnableRaisingEvents { get; set; }
    public Func<byte, ModbusFunctionCode, ushort, ushort, ModbusExceptionCode>? RequestValidator { get; set; }
    public event EventHandler<RegistersChangedEventArgs>? RegistersChanged;

    public void AddUnit(byte unitIdentifier) => _units.TryAdd(unitIdentifier, new Unit());

    public Span<short> GetHoldingRegisters(byte unitIdentifier = 0)
        => MemoryMarshal.Cast<byte, short>((Find(unitIdentifier) ?? throw new KeyNotFoundException($"Unit {unitIdentifier} is not served.")).Holding.AsSpan());

    public void Start(IPEndPoint localEndpoint)
    {
        Stop();
        var listener = new TcpListener(localEndpoint);
        listener.Start();
        _listener = listener;
        _cts = new CancellationTokenSource();
        _ = AcceptAsync(listener, _cts.Token);
    }

    /// <summary>Answers the requests queued since the last call (synchronous mode).</summary>
    public void Update()
    {
        while (_pending.TryDequeue(out var r))
            r.Done.TrySetResult(Process(r.Unit, r.Pdu));
    }

    public void Stop()
    {
        _cts?.Cancel();
        _listener?.Stop();
        _listener = null;
        _cts = null;
        while (_pending.TryDequeue(out var r)) r.Done.TrySetCanceled();
    }

    public void Dispose() => Stop();

    private Unit? Find(byte unit) => _units.IsEmpty ? _default : _units.GetValueOrDefault(unit);

    private async Task AcceptAsync(TcpListener listener, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
                _ = ServeAsync(await listener.AcceptTcpClientAsync(ct), ct);
        }
        catch (Exception) { /* listener stopped */ }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken ct)
    {
        using var _ = client;
        using var stop = ct.Register(client.Dispose);
        try
        {
            var stream = client.GetStream();
            var head = new byte[7];
            while (!ct.IsCancellationRequested)
            {
                await stream.ReadExactlyAsync(head, ct);
                int length = BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(4));
                if (length < 2 || BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(2)) != 0) return;
                var pdu = new byte[length - 1];
                await stream.ReadExactlyAsync(pdu, ct);

                byte[] answer;
                if (_isAsynchronous)
                    answer = Process(head[6], pdu);
                else
                {
                    var done = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
                    _pending.Enqueue((head[6], pdu, done));
                    answer = await done.Task.WaitAsync(ct);
                }

                var frame = new byte[7 + answer.Length];
                head.AsSpan(0, 4).CopyTo(frame);
                BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4), (ushort)(answer.Length + 1));
                frame[6] = head[6];
                answer.CopyTo(frame, 7);
                await stream.WriteAsync(frame, ct);
            }
        }
        catch (Exception) { /* peer gone, malformed frame or server stopped: drop the connection */ }
    }

    private byte[] Process(byte unitId, byte[] pdu)
    {
        var fc = (ModbusFunctionCode)pdu[0];
        var unit = Find(unitId);
        if (unit is null) return Error(fc, ModbusExceptionCode.GatewayTargetDeviceFailedToRespond);
        if (pdu.Length < 5) return Error(fc, ModbusExceptionCode.IllegalDataValue);
        ushort address = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(1));
        ushort value = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(3));
        bool single = fc is ModbusFunctionCode.WriteSingleCoil or ModbusFunctionCode.WriteSingleRegister;
        ushort quantity = single ? (ushort)1 : value;

        int max = fc switch
        {
            ModbusFunctionCode.ReadCoils or ModbusFunctionCode.ReadDiscreteInputs => 2000,
            ModbusFunctionCode.ReadHoldingRegisters or ModbusFunctionCode.ReadInputRegisters => 125,
            ModbusFunctionCode.WriteMultipleCoils => 1968,
            ModbusFunctionCode.WriteMultipleRegisters => 123,
            ModbusFunctionCode.WriteSingleCoil or ModbusFunctionCode.WriteSingleRegister => 1,
            _ => 0,
        };
        // Any function code not in the switch above gets IllegalFunction here, including 0x17
        // (read/write multiple registers), which FluentModbus's server answers.
        if (max == 0) return Error(fc, ModbusExceptionCode.IllegalFunction);
        if (quantity < 1 || quantity > max) return Error(fc, ModbusExceptionCode.IllegalDataValue);
        if (address + quantity > 65536) return Error(fc, ModbusExceptionCode.IllegalDataAddress);
        if (RequestValidator?.Invoke(unitId, fc, address, quantity) is { } code && code != ModbusExceptionCode.OK)
            return Error(fc, code);

        switch (fc)
        {
            case ModbusFunctionCode.ReadCoils:
            case ModbusFunctionCode.ReadDiscreteInputs:
            {
                var bits = fc == ModbusFunctionCode.ReadCoils ? unit.Coils : unit.DiscreteInputs;
                var answer = new byte[2 + (quantity + 7) / 8];
                answer[0] = (byte)fc;
                answer[1] = (byte)(answer.Length - 2);
                for (int i = 0; i < quantity; i++)
                    if (bits[address + i] != 0) answer[2 + i / 8] |= (byte)(1 << (i % 8));
                return answer;
            }
            case ModbusFunctionCode.ReadHoldingRegisters:
            case ModbusFunctionCode.ReadInputRegisters:
            {
                var table = fc == ModbusFunctionCode.ReadHoldingRegisters ? unit.Holding : unit.Input;
                var answer = new byte[2 + quantity * 2];
                answer[0] = (byte)fc;
                answer[1] = (byte)(quantity * 2);
                table.AsSpan(address * 2, quantity * 2).CopyTo(answer.AsSpan(2));
                return answer;
            }
            case ModbusFunctionCode.WriteSingleCoil:
                if (value is not (0xFF00 or 0x0000)) return Error(fc, ModbusExceptionCode.IllegalDataValue);
                unit.Coils[address] = (byte)(value == 0xFF00 ? 1 : 0);
                return pdu[..5];
            case ModbusFunctionCode.WriteSingleRegister:
                pdu.AsSpan(3, 2).CopyTo(unit.Holding.AsSpan(address * 2));
                Changed(unitId, address, 1);
                return pdu[..5];
            case ModbusFunctionCode.WriteMultipleCoils:
                if (pdu.Length < 6 || pdu[5] != (quantity + 7) / 8 || pdu.Length < 6 + pdu[5]) return Error(fc, ModbusExceptionCode.IllegalDataValue);
                for (int i = 0; i < quantity; i++)
                    unit.Coils[address + i] = (byte)((pdu[6 + i / 8] >> (i % 8)) & 1);
                return pdu[..5];
            default: // WriteMultipleRegisters
                if (pdu.Length < 6 || pdu[5] != quantity * 2 || pdu.Length < 6 + pdu[5]) return Error(fc, ModbusExceptionCode.IllegalDataValue);
                pdu.AsSpan(6, quantity * 2).CopyTo(unit.Holding.AsSpan(address * 2));
                Changed(unitId, address, quantity);
                return pdu[..5];
        }
    }

    private void Changed(byte unit, int address, int count)
    {
        if (EnableRaisingEvents)
            RegistersChanged?.Invoke(this, new RegistersChangedEventArgs { UnitIdentifier = unit, Registers = Enumerable.Range(address, count).ToArray() });
    }

    private static byte[] Error(ModbusFunctionCode fc, ModbusExceptionCode code) => [(byte)((byte)fc | 0x80), (byte)code];

    private sealed class Unit
    {
        public readonly byte[] Holding = new byte[65536 * 2];
        public readonly byte[] Input = new byte[65536 * 2];
        public readonly byte[] Coils = new byte[65536];
        public readonly byte[] DiscreteInputs = new byte[65536];
    }
}
