using System.Threading.Channels;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Runtime;

/// <summary>
/// Immutable snapshot of a device's configuration. Built from the
/// entity at apply time, never mutated; the poller and writer never hold the EF entity.
/// </summary>
public sealed class DeviceDefinition
{
  public string BusKey
  {
    get
    {
      return Settings switch
      {
        ModbusTcpSettings tcp => $"tcp:{tcp.Host}:{tcp.Port}",
        // RTU framing carried over TCP is keyed by its network endpoint.
        ModbusRtuSettings { Link: RtuLink.TcpGateway } r => $"rtutcp:{r.Host}:{r.Port}",
        ModbusRtuSettings r => "rtu:" + r.SerialPort,
        OpcUaSettings u => "opcua:" + u.EndpointUrl,
        SiemensS7Settings s => $"s7:{s.Host}:{s.Port}",
        EtherNetIpSettings eip => "eip:" + eip.Host,
        // MQTT connections are keyed per device.
        MqttSubscribeSettings m => $"mqtt:{m.BrokerHost}:{m.BrokerPort}:{Id}",
        _ => $"device:{Id}",
      };
    }
  }
  public int Id { get; init; }
  public string Name { get; init; } = "";
  public DeviceProtocol Protocol { get; init; }
  public DeviceSettings Settings { get; init; } = new ModbusTcpSettings();
  /// <summary>Device secret (e.g. password).</summary>
  public string Secret { get; init; } = "";
  public bool IsEnabled { get; init; }
  public int DefaultScanRateMs { get; init; } = 1000;
  public long Version { get; init; }
  public DateTime UpdatedAt { get; init; }

  /// <summary>Display endpoint described by the settings.</summary>
  public string Endpoint => Settings.Describe();

  public static DeviceDefinition From(Device d) => new()
  {
    Id = d.Id,
    Name = d.Name,
    Protocol = d.Protocol,
    Settings = d.GetSettings(),
    Secret = d.Secret,
    IsEnabled = d.IsEnabled,
    DefaultScanRateMs = Math.Clamp(d.DefaultScanRateMs, 100, 86_400_000),
    Version = d.Version,
    UpdatedAt = d.UpdatedAt,
  };

  /// <summary>Snapshot from a DTO, always enabled and stamped with the current time.</summary>
  public static DeviceDefinition From(DeviceDto d, string secret) => new()
  {
    Id = d.Id,
    Name = d.Name,
    Protocol = d.Protocol,
    Settings = d.Settings,
    Secret = secret,
    IsEnabled = true,
    DefaultScanRateMs = Math.Clamp(d.DefaultScanRateMs, 100, 86_400_000),
    Version = d.Version,
    UpdatedAt = DateTime.UtcNow,
  };
}
