using ModbusDatalogger.Contracts;
using ModbusDatalogger.Licensing;

namespace ModbusDatalogger.Server.Licensing;

/// <summary>
/// Which licence feature a device protocol needs (as the protocol list shows it): OPC UA, S7 and
/// EtherNet/IP ride on the OPC UA client feature, MQTT subscribe on MQTT; Modbus and the internal
/// driver need none.
/// </summary>
public static class ProtocolLicensing
{
    public static Feature? RequiredFeature(DeviceProtocol protocol) => protocol switch
    {
        DeviceProtocol.OpcUa or DeviceProtocol.SiemensS7 or DeviceProtocol.EtherNetIp => Feature.OpcUa,
        DeviceProtocol.MqttSubscribe => Feature.Mqtt,
        _ => null,
    };

    public static string Name(DeviceProtocol protocol) => protocol switch
    {
        DeviceProtocol.ModbusTcp => "Modbus TCP",
        DeviceProtocol.ModbusRtu => "Modbus RTU",
        DeviceProtocol.OpcUa => "OPC UA",
        DeviceProtocol.SiemensS7 => "Siemens S7",
        DeviceProtocol.EtherNetIp => "EtherNet/IP",
        DeviceProtocol.MqttSubscribe => "MQTT",
        _ => "Calculated & memory",
    };

    public static async Task<bool> IsLicensedAsync(IFeatureGate features, DeviceProtocol protocol) =>
        RequiredFeature(protocol) is not { } feature || await features.IsEnabledAsync(feature);
}
