using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Drivers.Modbus;
using ModbusDatalogger.Server.Runtime;

namespace ModbusDatalogger.Server.Drivers;

/// <summary>Outcome of a driver read. Individually invalid addresses are reported here rather than
/// failing the whole poll, so the remaining tags are still recorded.</summary>
public sealed class DriverReadResult
{
    /// <summary>Tags that produced a value this cycle.</summary>
    public Dictionary<int, double> Values { get; } = new();
    /// <summary>Per-tag error message for tags that could not be read. Never reports ok - use
    /// <see cref="Values"/> for that.</summary>
    public Dictionary<int, string> Failed { get; } = new();
    /// <summary>Text values for tags the driver handled as text.</summary>
    public Dictionary<int, string> Texts { get; } = new();
    /// <summary>Requests actually sent, for network statistics. Requests that failed and never produced a
    /// tag result still count - they are requests actually sent.</summary>
    public int Requests { get; set; }
    /// <summary>True when the driver has heard the device even if every tag errored - OPC UA: the session
    /// answered, so the connection is good and per-tag faults must not quarantine it. Modbus and S7 tags
    /// error precisely when the transport is down, so they leave this false and fall back to the
    /// all-failed test.</summary>
    public bool AlwaysResponds { get; set; }
    /// <summary>True when the device answered this cycle: any value or text came back, or the driver has
    /// heard the device regardless.</summary>
    public bool DeviceResponded => AlwaysResponds || Values.Count + Texts.Count > 0;
}

/// <summary>Outcome of a driver write. Unverified covers OPC UA Historical Access, which stores the
/// value without touching the source - treating that as success would be a silent false positive.</summary>
public sealed class WriteOutcome
{
    public bool Verified { get; set; }
    public double? ReadBack { get; set; }
    public string Message { get; set; } = "";
}

/// <summary>Maps a device's protocol to its driver. Keyed by protocol, so it is independent of the
/// order in which drivers are constructed.</summary>
public sealed class DriverRegistry
{
    private readonly Dictionary<DeviceProtocol, IProtocolDriver> _drivers;

    public DriverRegistry(IEnumerable<IProtocolDriver> drivers)
    {
        _drivers = new Dictionary<DeviceProtocol, IProtocolDriver>();
        foreach (var d in drivers)
        {
            // The Modbus driver serves both Modbus transports.
            if (d is ModbusDriver)
            {
                _drivers[DeviceProtocol.ModbusTcp] = d;
                _drivers[DeviceProtocol.ModbusRtu] = d;
            }
            else _drivers[d.Protocol] = d;
        }
    }

    public IProtocolDriver Get(DeviceProtocol protocol)
        => _drivers.TryGetValue(protocol, out var d) ? d : throw new NotSupportedException($"No driver for {protocol}.");
}
