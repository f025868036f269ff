using ModbusDatalogger.Contracts;

namespace ModbusDatalogger.Server.Services.OpcUaServer;

/// <summary>One application tag as the OPC UA server exposes it (taken from the tag catalog).</summary>
public sealed class UaTag
{
    public string Name { get; init; } = "";
    public string Device { get; init; } = "";
    public string Description { get; init; } = "";
    public TagDataType DataType { get; init; }
    public bool Writable { get; init; }
}
