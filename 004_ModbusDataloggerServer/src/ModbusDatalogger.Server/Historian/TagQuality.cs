namespace ModbusDatalogger.Server.Historian;

/// <summary>Quality byte of a historian row (OPC semantics, as <see cref="ModbusDatalogger.Contracts.LiveQuality"/>).</summary>
public static class TagQuality
{
    public const byte Good = 0xC0;
    public const byte Stale = 0x40;
    public const byte Bad = 0x00;
}
