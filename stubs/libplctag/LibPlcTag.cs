// Stand-in for the libplctag package, not the package: it compiles the EtherNet/IP driver and times out
// as an unreachable controller would (there is no CIP stack in this build).
using System.Buffers.Binary;
using System.Text;
using Stubs;

namespace libplctag;

public enum PlcType { ControlLogix, Plc5, Slc500, LogixPccc, Micro800, MicroLogix, Omron }

public enum Protocol { ab_eip, modbus_tcp }

public class LibPlcTagException : Exception
{
    public LibPlcTagException(string message) : base(message) { }
}

public sealed class Tag : IDisposable
{
    private byte[] _buffer = [];

    public string Name { get; set; } = "";
    public string Gateway { get; set; } = "";
    public string? Path { get; set; }
    public PlcType? PlcType { get; set; }
    public Protocol? Protocol { get; set; }
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(5);
    public int? ElementCount { get; set; }
    public int? ElementSize { get; set; }

    public async Task ReadAsync(CancellationToken token = default)
        => throw new LibPlcTagException("ErrorTimeout: " + await Unreachable.ProbeAsync(Gateway, 44818, (int)Timeout.TotalMilliseconds, token));

    public Task WriteAsync(CancellationToken token = default) => ReadAsync(token);

    private Span<byte> At(int offset, int size)
    {
        // Here an offset past the end grows the buffer with zeros and the getters and setters
        // carry on, whereas the real library reports an out-of-bounds error for such an access.
        if (_buffer.Length < offset + size) Array.Resize(ref _buffer, Math.Max(offset + size, (ElementSize ?? 0) * (ElementCount ?? 1)));
        return _buffer.AsSpan(offset, size);
    }

    public byte GetUInt8(int offset) => At(offset, 1)[0];
    public short GetInt16(int offset) => BinaryPrimitives.ReadInt16LittleEndian(At(offset, 2));
    public ushort GetUInt16(int offset) => BinaryPrimitives.ReadUInt16LittleEndian(At(offset, 2));
    public int GetInt32(int offset) => BinaryPrimitives.ReadInt32LittleEndian(At(offset, 4));
    public uint GetUInt32(int offset) => BinaryPrimitives.ReadUInt32LittleEndian(At(offset, 4));
    public long GetInt64(int offset) => BinaryPrimitives.ReadInt64LittleEndian(At(offset, 8));
    public float GetFloat32(int offset) => BinaryPrimitives.ReadSingleLittleEndian(At(offset, 4));
    public double GetFloat64(int offset) => BinaryPrimitives.ReadDoubleLittleEndian(At(offset, 8));
    public void SetUInt8(int offset, byte value) => At(offset, 1)[0] = value;
    public void SetInt16(int offset, short value) => BinaryPrimitives.WriteInt16LittleEndian(At(offset, 2), value);
    public void SetUInt16(int offset, ushort value) => BinaryPrimitives.WriteUInt16LittleEndian(At(offset, 2), value);
    public void SetInt32(int offset, int value) => BinaryPrimitives.WriteInt32LittleEndian(At(offset, 4), value);
    public void SetUInt32(int offset, uint value) => BinaryPrimitives.WriteUInt32LittleEndian(At(offset, 4), value);
    public void SetInt64(int offset, long value) => BinaryPrimitives.WriteInt64LittleEndian(At(offset, 8), value);
    public void SetFloat32(int offset, float value) => BinaryPrimitives.WriteSingleLittleEndian(At(offset, 4), value);
    public void SetFloat64(int offset, double value) => BinaryPrimitives.WriteDoubleLittleEndian(At(offset, 8), value);

    /// <summary>Logix STRING: a 4-byte length, then the characters.</summary>
    public string GetString(int offset)
    {
        int length = Math.Clamp(GetInt32(offset), 0, Math.Max(0, _buffer.Length - offset - 4));
        return Encoding.ASCII.GetString(At(offset + 4, length));
    }

    public void Dispose() => _buffer = [];
}
