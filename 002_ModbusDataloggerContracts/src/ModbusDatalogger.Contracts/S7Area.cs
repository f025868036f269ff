namespace ModbusDatalogger.Contracts;

/// <summary>Siemens S7 memory area for an S7 register.</summary>
public enum S7Area { DataBlock, Memory, Input, Output }

/// <summary>S7 element size: Bit, Byte, Word (16), DWord (32).</summary>
public enum S7Size { Bit, Byte, Word, DWord }
