namespace ModbusDatalogger.Licensing;

/// <summary>
/// A gated capability.
/// </summary>
public enum Feature
{
    /// <summary>Static, threshold-based alarm rules.</summary>
    Alarms = 0,

    /// <summary>Notifications.</summary>
    Notifications = 1,

    /// <summary>The interactive HMI mimic screens and their runtime alarm overlay.</summary>
    Hmi = 2,

    /// <summary>The interactive hardware simulator.</summary>
    Simulator = 3,

    /// <summary>Real-time push to the cloud.</summary>
    RealTimePush = 4,

    /// <summary>Scheduled cloud reports.</summary>
    ScheduledReports = 5,

    /// <summary>Modbus RTU as well as Modbus TCP.</summary>
    ModbusRtu = 6,

    /// <summary>OPC UA as an additional data source.</summary>
    OpcUa = 7,

    /// <summary>MQTT publishing.</summary>
    Mqtt = 8,

    /// <summary>The OEE page.</summary>
    Oee = 9,

    /// <summary>The public API and Premium Cloud.</summary>
    Api = 10,

    /// <summary>Optional 3D visualization for SCADA-generated HMI screens.</summary>
    Scada3d = 11,

    /// <summary>Server scripts and screen/scene logic.</summary>
    Scripting = 12,

    /// <summary>Serving tag values to other systems (Modbus TCP and OPC UA servers).</summary>
    Interop = 13,
}
