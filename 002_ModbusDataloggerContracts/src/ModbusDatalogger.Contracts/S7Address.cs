namespace ModbusDatalogger.Contracts;

/// <summary>
/// S7 memory area a tag reads from / writes to. DB is the classic data block; M/I/Q are the
/// standard work/input/output areas.
/// </summary>
public enum S7Area { Db, Memory, Input, Output }

/// <summary>
/// Width of the value at the address.
/// </summary>
public enum S7Size { Bit, Byte, Word, DWord }

/// <summary>One decoded S7 address.</summary>
public sealed record S7Address(S7Area Area, int Db, int Byte, int Bit, S7Size Size)
{
    // Canonical textual form:
    //   DB<n>.DBX<byte>.<bit>   DB<n>.DB[B|W|D]<byte>   M|I|Q[B|W|D]<byte>   M|I|Q<byte>.<bit>
    public override string ToString()
    {
        if (Area == S7Area.Db)
            return Size == S7Size.Bit ? $"DB{Db}.DBX{Byte}.{Bit}" : $"DB{Db}.DB{Letter}{Byte}";
        return Size == S7Size.Bit ? $"{AreaLetter}{Byte}.{Bit}" : $"{AreaLetter}{Letter}{Byte}";
    }

    string Letter => Size switch { S7Size.Byte => "B", S7Size.Word => "W", _ => "D" };
    string AreaLetter => Area switch { S7Area.Memory => "M", S7Area.Input => "I", _ => "Q" };
}
