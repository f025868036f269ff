using System.Text.Json.Serialization;

namespace ModbusDatalogger.Contracts;

/// <summary>How a device talks.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<DeviceProtocol>))]
public enum DeviceProtocol
{ ModbusTcp, ModbusRtu, OpcUa, Internal, SiemensS7, EtherNetIp, MqttSubscribe }
