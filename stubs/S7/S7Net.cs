// Stand-in for the S7.Net (S7netplus) package, not the package: it compiles the S7 driver and fails
// to connect as an unreachable PLC would (there is no S7 stack in this build).
using Stubs;

namespace S7.Net
{
    public enum CpuType { S7200 = 0, S7200Smart = 2, S7300 = 10, S7400 = 20, S71200 = 30, S71500 = 40 }

    public enum DataType { Input = 129, Output = 130, Memory = 131, DataBlock = 132 }

    public enum VarType { Bit, Byte, Word, DWord, Int, DInt, Real, LReal }

    public class PlcException : Exception
    {
        public PlcException(string message, Exception? inner = null) : base(message, inner) { }
    }

    public class Plc
    {
        public Plc(CpuType cpu, string ip, int port, short rack, short slot)
        {
            CPU = cpu; IP = ip; Port = port; Rack = rack; Slot = slot;
        }

        public CpuType CPU { get; }
        public string IP { get; }
        public int Port { get; }
        public short Rack { get; }
        public short Slot { get; }
        public int ReadTimeout { get; set; } = 10_000;
        public int WriteTimeout { get; set; } = 10_000;
        /// <summary>
        /// These values never change, so the stub never reports a connection or a PDU size; the
        /// library learns the PDU size when it connects.
        /// </summary>
        public bool IsConnected => false;
        public int MaxPDUSize => 0;

        /// <summary>
        /// This always throws a PlcException whose message is the reason the TCP probe gives, where
        /// the library would connect and negotiate with the PLC.
        /// </summary>
        public async Task OpenAsync(CancellationToken cancellationToken = default)
            => throw new PlcException("Unable to open connection: " + await Unreachable.ProbeAsync(IP, Port, ReadTimeout, cancellationToken));

        public void Close() { }

        public Task<List<Types.DataItem>> ReadMultipleVarsAsync(List<Types.DataItem> dataItems, CancellationToken cancellationToken = default)
            => Task.FromException<List<Types.DataItem>>(NotConnected());

        public Task WriteBitAsync(DataType dataType, int db, int startByteAdr, int bitAdr, bool value, CancellationToken cancellationToken = default)
            => Task.FromException(NotConnected());

        public Task WriteAsync(DataType dataType, int db, int startByteAdr, object value, CancellationToken cancellationToken = default)
            => Task.FromException(NotConnected());

        private static PlcException NotConnected() => new("The PLC is not connected.", new IOException("not connected"));
    }
}

namespace S7.Net.Types
{
    public class DataItem
    {
        public DataType DataType { get; set; }
        public VarType VarType { get; set; }
        public int DB { get; set; }
        public int StartByteAdr { get; set; }
        public byte BitAdr { get; set; }
        public int Count { get; set; } = 1;
        public object? Value { get; set; }
    }
}
