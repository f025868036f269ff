namespace ModbusDatalogger.Client.Services;

/// <summary>The two surfaces of the app: where operators run the plant and where the project is built.</summary>
public enum Workspace { Runtime, Engineering }
