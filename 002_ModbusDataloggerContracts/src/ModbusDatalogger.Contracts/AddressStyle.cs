using System.Text.Json.Serialization;

namespace ModbusDatalogger.Contracts;

/// <summary>How a device's configured addresses relate to the PDU numbers it
/// puts on the Modbus wire.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<AddressStyle>))]
public enum AddressStyle
{
    /// <summary>Modicon 4xxxx/3xxxx/1xxxxx/0xxxxx: the 5-digit addresses
    /// already human-shaped; wire PDU = number minus the block prefix.</summary>
    Modicon,

    /// <summary>0-based addresses are already wire PDUs.</summary>
    ZeroBased,

    /// <summary>1-based per-register-type addresses.</summary>
    OneBased
}
