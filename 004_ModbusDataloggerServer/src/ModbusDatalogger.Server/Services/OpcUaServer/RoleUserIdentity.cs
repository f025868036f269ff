using Opc.Ua;

namespace ModbusDatalogger.Server.Services.OpcUaServer;

/// <summary>An OPC UA session identity for a SENTRIQ account, carrying its name and role.</summary>
public sealed class RoleUserIdentity(string name, string role) : UserIdentity(name, Array.Empty<byte>())
{
    public string Name { get; } = name;
    public string Role { get; } = role;
}
