// Stand-in for the FluentModbus package (not served here), written from the project's callers, not the package.
using System.Buffers.Binary;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace FluentModbus;

/// <summary>Modbus master: builds request PDUs, sends them through the subclass's framing and checks the answer.</summary>
public abstract class ModbusClient
{
    private protected ModbusEndianness Endianness = ModbusEndianness.BigEndian;

    /// <summary>Sends one request PDU (function code + data) and returns the response PDU.</summary>
    private protected abstract byte[] Transceive(byte unit, byte[] pdu);

    /// <summary>
    /// Only function codes 1 to 6 and 16 have methods in this stub, and all of them are
    /// synchronous; FluentModbus's client also offers WriteMultipleCoils (0x0F),
    /// ReadWriteMultipleRegisters (0x17) and Async variants of its calls.
    /// </summary>
    public Span<byte> ReadCoils(int unitIdentifier, int startingAddress, int quantity)
        => ReadBits(unitIdentifier, ModbusFunctionCode.ReadCoils, startingAddress, quantity);

    public Span<byte> ReadDiscreteInputs(int unitIdentifier, int startingAddress, int quantity)
        => ReadBits(unitIdentifier, ModbusFunctionCode.ReadDiscreteInputs, startingAddress, quantity);

    public Span<T> ReadHoldingRegisters<T>(int unitIdentifier, int startingAddress, int count) where T : unmanaged
        => ReadWords<T>(unitIdentifier, ModbusFunctionCode.ReadHoldingRegisters, startingAddress, count);

    public Span<T> ReadInputRegisters<T>(int unitIdentifier, int startingAddress, int count) where T : unmanaged
        => ReadWords<T>(unitIdentifier, ModbusFunctionCode.ReadInputRegisters, startingAddress, count);

    public void WriteSingleCoil(int unitIdentifier, int registerAddress, bool value)
        => Request(unitIdentifier, ModbusFunctionCode.WriteSingleCoil, registerAddress, value ? 0xFF00 : 0x0000);

    public void WriteSingleRegister(int unitIdentifier, int registerAddress, ushort value)
        => Request(unitIdentifier, ModbusFunctionCode.WriteSingleRegister, registerAddress, Order(value));

    public void WriteMultipleRegisters<T>(int unitIdentifier, int startingAddress, T[] dataset) where T : unmanaged
    {
        var data = MemoryMarshal.AsBytes(dataset.AsSpan()).ToArray();
        Order(data, Unsafe.SizeOf<T>());
        var pdu = Pdu(ModbusFunctionCode.WriteMultipleRegisters, startingAddress, data.Length / 2, 1 + data.Length);
        pdu[5] = (byte)data.Length;
        data.CopyTo(pdu, 6);
        Check(pdu[0], Transceive((byte)unitIdentifier, pdu), 5);
    }

    private Span<byte> ReadBits(int unit, ModbusFunctionCode fc, int start, int quantity)
    {
        var response = Request(unit, fc, start, quantity);
        if (response.Length < 2 || response[1] != (quantity + 7) / 8 || response.Length < 2 + response[1])
            throw new IOException("Malformed Modbus response.");
        return response.AsSpan(2, response[1]);
    }

    private Span<T> ReadWords<T>(int unit, ModbusFunctionCode fc, int start, int count) where T : unmanaged
    {
        int bytes = count * Unsafe.SizeOf<T>();
        var response = Request(unit, fc, start, bytes / 2);
        if (response.Length < 2 || response[1] != bytes || response.Length < 2 + bytes)
            throw new IOException("Malformed Modbus response.");
        var data = response.AsSpan(2, bytes).ToArray();
        Order(data, Unsafe.SizeOf<T>());
        return MemoryMarshal.Cast<byte, T>(data.AsSpan());
    }

    private byte[] Request(int unit, ModbusFunctionCode fc, int address, int value)
    {
        var pdu = Pdu(fc, address, value, 0);
        return Check(pdu[0], Transceive((byte)unit, pdu), fc is ModbusFunctionCode.WriteSingleCoil or ModbusFunctionCode.WriteSingleRegister ? 5 : 2);
    }

    private static byte[] Pdu(ModbusFunctionCode fc, int address, int value, int extra)
    {
        var pdu = new byte[5 + extra];
        pdu[0] = (byte)fc;
        BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(1), checked((ushort)address));
        BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(3), checked((ushort)value));
        return pdu;
    }

    private static byte[] Check(byte fc, byte[] response, int minLength)
    {
        if (response.Length >= 2 && response[0] == (fc | 0x80))
        {
            var code = (ModbusExceptionCode)response[1];
            throw new ModbusException(code, $"The device returned Modbus exception {response[1]:X2} ({code}) for function {fc}.");
        }
        if (response.Length < minLength || response[0] != fc)
            throw new IOException("Malformed Modbus response.");
        return response;
    }

    // Register words travel big-endian; with BigEndian the caller sees host-order values.
    private bool Swap => (Endianness == ModbusEndianness.BigEndian) == BitConverter.IsLittleEndian;
    private int Order(ushort v) => Swap ? v : BinaryPrimitives.ReverseEndianness(v);
    private void Order(byte[] data, int size)
    {
        if (Swap) for (int i = 0; i + size <= data.Length; i += size) Array.Reverse(data, i, size);
    }

    private protected static void SetTimeouts(Socket s, int read, int write) { s.ReceiveTimeout = read; s.SendTimeout = write; s.NoDelay = true; }

    private protected static TcpClient ConnectTcp(IPEndPoint endpoint, int timeoutMs)
    {
        var tcp = new TcpClient(endpoint.AddressFamily);
        try
        {
            using var cts = new CancellationTokenSource(timeoutMs > 0 ? timeoutMs : 1000);
            tcp.ConnectAsync(endpoint, cts.Token).AsTask().GetAwaiter().GetResult();
            return tcp;
        }
        catch (OperationCanceledException)
        {
            tcp.Dispose();
            throw new TimeoutException($"Connecting to {endpoint} timed out.");
        }
        catch
        {
            tcp.Dispose();
            throw;
        }
    }

    /// <summary>RTU framing: unit, PDU, CRC-16 (low byte first); the answer's length follows from its function code.</summary>
    private protected static byte[] RtuTransceive(Stream stream, byte unit, byte[] pdu)
    {
        var frame = new byte[pdu.Length + 3];
        frame[0] = unit;
        pdu.CopyTo(frame, 1);
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(frame.Length - 2), Crc(frame.AsSpan(0, frame.Length - 2)));
        stream.Write(frame);
        stream.Flush();

        var head = new byte[3];
        stream.ReadExactly(head);
        int rest = (head[1] & 0x80) != 0 ? 0
            : head[1] is <= 4 ? head[2]
            : 3;
        var answer = new byte[3 + rest + 2];
        head.CopyTo(answer, 0);
        stream.ReadExactly(answer.AsSpan(3));
        if (BinaryPrimitives.ReadUInt16LittleEndian(answer.AsSpan(answer.Length - 2)) != Crc(answer.AsSpan(0, answer.Length - 2)))
            throw new IOException("Modbus RTU response failed its CRC check.");
        if (answer[0] != unit)
            throw new IOException($"Modbus RTU response came from unit {answer[0]}, expected {unit}.");
        return answer[1..^2];
    }

    private static ushort Crc(ReadOnlySpan<byte> data)
    {
        ushort crc = 0xFFFF;
        foreach (var b in data)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++)
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
        }
        return crc;
    }
}

/// <summary>A master on a TCP socket: connection, timeouts and the stream its frames go over.</summary>
public abstract class ModbusSocketClient : ModbusClient, IDisposable
{
    private TcpClient? _tcp;

    public int ConnectTimeout { get; set; } = 1000;
    public int ReadTimeout { get; set; } = 1000;
    public int WriteTimeout { get; set; } = 1000;
    public bool IsConnected => _tcp?.Connected == true;

    public void Connect(IPEndPoint remoteEndpoint, ModbusEndianness endianness)
    {
        Disconnect();
        Endianness = endianness;
        _tcp = ConnectTcp(remoteEndpoint, ConnectTimeout);
        SetTimeouts(_tcp.Client, ReadTimeout, WriteTimeout);
    }

    public void Disconnect()
    {
        _tcp?.Dispose();
        _tcp = null;
    }

    public void Dispose() => Disconnect();

    private protected Stream Stream(string name)
        => (_tcp ?? throw new InvalidOperationException($"The {name} client is not connected.")).GetStream();
}

/// <summary>Modbus TCP master: MBAP header (transaction id, protocol 0, length, unit) before each PDU.</summary>
public class ModbusTcpClient : ModbusSocketClient
{
    private ushort _transaction;

    private protected override byte[] Transceive(byte unit, byte[] pdu)
    {
        var stream = Stream("Modbus TCP");
        var id = ++_transaction;
        var frame = new byte[7 + pdu.Length];
        BinaryPrimitives.WriteUInt16BigEndian(frame, id);
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4), (ushort)(pdu.Length + 1));
        frame[6] = unit;
        pdu.CopyTo(frame, 7);
        stream.Write(frame);

        var head = new byte[7];
        while (true)
        {
            stream.ReadExactly(head);
            int length = BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(4));
            if (length < 2 || BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(2)) != 0)
                throw new IOException("Malformed Modbus TCP frame.");
            var answer = new byte[length - 1];
            stream.ReadExactly(answer);
            if (BinaryPrimitives.ReadUInt16BigEndian(head) == id)
                return answer;
            // an answer to an earlier, timed-out request: skip it
        }
    }
}

/// <summary>Modbus RTU frames carried over a TCP socket (serial gateway).</summary>
public class ModbusRtuOverTcpClient : ModbusSocketClient
{
    private protected override byte[] Transceive(byte unit, byte[] pdu)
        => RtuTransceive(Stream("Modbus RTU-over-TCP"), unit, pdu);
}

/// <summary>Modbus RTU master on a serial port.</summary>
public class ModbusRtuClient : ModbusClient, IDisposable
{
    private SerialPort? _port;

    public int BaudRate { get; set; } = 9600;
    public Parity Parity { get; set; } = Parity.Even;
    public StopBits StopBits { get; set; } = StopBits.One;
    public int ReadTimeout { get; set; } = 1000;
    public int WriteTimeout { get; set; } = 1000;
    public bool IsConnected => _port?.IsOpen == true;

    public void Connect(string port, ModbusEndianness endianness)
    {
        Close();
        Endianness = endianness;
        var serial = new SerialPort(port, BaudRate, Parity, 8, StopBits) { ReadTimeout = ReadTimeout, WriteTimeout = WriteTimeout };
        try { serial.Open(); }
        catch { serial.Dispose(); throw; }
        _port = serial;
    }

    public void Close()
    {
        _port?.Dispose();
        _port = null;
    }

    public void Dispose() => Close();

    private protected override byte[] Transceive(byte unit, byte[] pdu)
    {
        var port = _port ?? throw new InvalidOperationException("The Modbus RTU client is not connected.");
        port.DiscardInBuffer();
        return RtuTransceive(port.BaseStream, unit, pdu);
    }
}
