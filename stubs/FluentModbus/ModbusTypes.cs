// Stand-in for the FluentModbus package (not served here), written from the project's callers, not the package.
namespace FluentModbus;

public enum ModbusEndianness { LittleEndian, BigEndian }

public enum ModbusFunctionCode : byte
{
    ReadCoils = 0x01,
    ReadDiscreteInputs = 0x02,
    ReadHoldingRegisters = 0x03,
    ReadInputRegisters = 0x04,
    WriteSingleCoil = 0x05,
    WriteSingleRegister = 0x06,
    WriteMultipleCoils = 0x0F,
    WriteMultipleRegisters = 0x10,
}

public enum ModbusExceptionCode : byte
{
    OK = 0x00,
    IllegalFunction = 0x01,
    IllegalDataAddress = 0x02,
    IllegalDataValue = 0x03,
    ServerDeviceFailure = 0x04,
    GatewayTargetDeviceFailedToRespond = 0x0B,
}

/// <summary>The device answered with a Modbus exception response.</summary>
public class ModbusException : Exception
{
    public ModbusException(ModbusExceptionCode code, string message) : base(message) => ExceptionCode = code;
    public ModbusExceptionCode ExceptionCode { get; }
}

public class RegistersChangedEventArgs : EventArgs
{
    public byte UnitIdentifier { get; init; }
    public int[] Registers { get; init; } = [];
}
