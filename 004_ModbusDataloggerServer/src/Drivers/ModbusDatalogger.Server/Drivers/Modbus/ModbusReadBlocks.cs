using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Runtime;

namespace ModbusDatalogger.Server.Drivers.Modbus;

/// <summary>A contiguous run of registers for one table, holding the tags that live in it.</summary>
public sealed class ReadBlock
{
    public required RegisterType Table { get; init; }
    public required int Start { get; init; }
    public int Count { get; set; }

    public List<TagDefinition> Tags { get; } = [];
}
