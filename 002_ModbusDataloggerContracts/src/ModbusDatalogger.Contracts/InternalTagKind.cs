namespace ModbusDatalogger.Contracts;

/// <summary>Kinds of internal (virtual) tag.</summary>
public enum InternalTagKind { Expression, Totaliser, RunHours, Counter, Memory }
