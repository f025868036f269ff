/*
 * Holds a single compile-time integer constant; code compiled against it embeds the value
 * directly.
 */
namespace ModbusDatalogger.Contracts;

public static class LiveProtocol
{
    public const int Version = 2;
}
