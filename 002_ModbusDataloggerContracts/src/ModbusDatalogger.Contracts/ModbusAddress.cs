/*
 * Converts Modbus address text into a register table, a zero-based offset and an optional bit, and
 * formats such values back for display. TryParse removes spaces and colons and splits off a ".bit"
 * suffix. It then takes the table from a letter prefix, from the leading digit of a five- or
 * six-digit Modicon number, or from the caller's default. Problems are reported through the error
 * string, not exceptions. Format reverses the offset conversion for the chosen style.
 */
using System.Globalization;

namespace ModbusDatalogger.Contracts;

/// <summary>A decoded address: register table, zero-based offset, optional bit 0..15.</summary>
public readonly record struct ParsedAddress(RegisterType Type, int Address, int? Bit);

/// <summary>
/// Parser/formatter for the address text:
/// "40001", "HR40001", "HR1.5" or "IR 3". For numbered
/// styles a bare number is interpreted with the style's base (Modicon/one-based/zero-based)
/// and completed with the default register type.
/// </summary>
public static class ModbusAddress
{
    public static bool TryParse(string? text, AddressStyle style, RegisterType defaultType, out ParsedAddress result, out string error)
    {
        result = default; error = "";
        // Removing spaces and colons lets "IR 3" and "4:0001" parse the same as "IR3" and "40001".
        var t = (text ?? "").Trim().Replace(" ", "").Replace(":", "");
        if (t.Length == 0) { error = "Address is required."; return false; }

        int? bit = null;
        int dot = t.IndexOf('.');
        if (dot >= 0)
        {
            // NumberStyles.None rejects signs and whitespace, and an empty suffix such as "HR1."
            // also fails, so only plain digits 0 to 15 pass.
            if (!int.TryParse(t[(dot + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var b) || b is < 0 or > 15)
            { error = "Bit must be .0 to .15"; return false; }
            bit = b;
            t = t[..dot];
        }

        string prefix = new string(t.TakeWhile(char.IsLetter).ToArray()).ToUpperInvariant();
        string digits = t[prefix.Length..];
        // Allowing at most six digits keeps the int.Parse below from overflowing.
        if (digits.Length == 0 || !digits.All(char.IsDigit) || digits.Length > 6)
        { error = $"'{text}' is not a valid address."; return false; }
        int number = int.Parse(digits, CultureInfo.InvariantCulture);

        RegisterType? type;
        int offset;
        if (prefix.Length > 0)
        {
            var pre = prefix switch
            {
                "HR" or "4X" or "H" => (RegisterType?)RegisterType.HoldingRegister,
                "IR" or "3X" or "I" => RegisterType.InputRegister,
                "CO" or "0X" or "COIL" or "C" => RegisterType.Coil,
                "DI" or "1X" or "D" => RegisterType.DiscreteInput,
                _ => null,
            };
            if (pre is null) { error = $"Unknown address prefix '{prefix}' (use HR, IR, C or DI)."; return false; }
            type = pre.Value;
            // A prefixed address ignores the Modicon rule, so "HR1" in Modicon style gives offset
            // 1, while OneBased style gives offset 0.
            offset = style == AddressStyle.OneBased ? number - 1 : number;
        }
        else if (style == AddressStyle.Modicon && digits.Length is 5 or 6)
        {
            type = digits[0] switch
            {
                '4' => RegisterType.HoldingRegister, '3' => RegisterType.InputRegister,
                '1' => RegisterType.DiscreteInput, '0' => RegisterType.Coil,
                _ => (RegisterType?)null };
            if (type is null) { error = $"'{text}': Modicon addresses start with 0, 1, 3 or 4."; return false; }
            // The first digit picks the table and the remaining digits are one-based: "40001"
            // gives HoldingRegister offset 0, and "300010" gives InputRegister offset 9.
            offset = int.Parse(digits[1..], CultureInfo.InvariantCulture) - 1;
        }
        else
        {
            type = defaultType;
            // Bare numbers in Modicon style that are not five or six digits long, such as "12",
            // are read as one-based, giving offset 11 in the default table.
            offset = style is AddressStyle.OneBased or AddressStyle.Modicon ? number - 1 : number;
        }

        // "40000" in Modicon style gives offset -1 and fails here.
        if (offset is < 0 or > 65535) { error = $"'{text}' is outside the Modbus address range."; return false; }
        // A bit on a coil or discrete input is refused, because those tables hold single bits
        // already.
        if (bit is not null && type is not (RegisterType.HoldingRegister or RegisterType.InputRegister))
        { error = "Bit addressing applies to holding/input registers only."; return false; }

        result = new ParsedAddress(type.Value, offset, bit);
        return true;
    }

    /// <summary>Formats offset+bit for display in the chosen style.</summary>
    public static string Format(RegisterType type, int address, int? bit, AddressStyle style)
    {
        string addr = style switch
        {
            AddressStyle.Modicon => type switch
            {
                RegisterType.HoldingRegister => $"4{address + 1:D4}",
                RegisterType.InputRegister => $"3{address + 1:D4}",
                RegisterType.DiscreteInput => $"1{address + 1:D4}",
                _ => $"0{address + 1:D4}"
            },
            _ => type switch
            {
                RegisterType.HoldingRegister => "HR",
                RegisterType.InputRegister => "IR",
                RegisterType.DiscreteInput => "DI",
                _ => "C"
            } + " " + (style == AddressStyle.OneBased ? address + 1 : address)
        };
        // The bit is appended as a suffix, for example "HR 0.5".
        return bit is null ? addr : $"{addr}.{bit}";
    }

    public static string TableName(RegisterType type) => type switch
    {
        RegisterType.HoldingRegister => "Holding register",
        RegisterType.InputRegister => "Input register",
        RegisterType.DiscreteInput => "Discrete input",
        _ => "Coil"
    };
}
