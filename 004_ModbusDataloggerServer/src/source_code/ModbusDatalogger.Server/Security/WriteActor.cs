namespace ModbusDatalogger.Server.Security;

/// <summary>Kdo provedl write ModbusDatalogger — login nebo skript/technická akce.</summary>
public sealed record WriteActor(string UserId, string UserName, string? Ip,
                               string? SignReason = null, bool IsScript = false)
{
    public static WriteActor Script(string scriptName)
        => new("SCRIPT", "script:" + scriptName, null, null, IsScript: true);
}
