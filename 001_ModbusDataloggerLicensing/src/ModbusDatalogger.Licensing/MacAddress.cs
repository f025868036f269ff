namespace ModbusDatalogger.Licensing;

/// <summary>
/// One canonical shape for MAC addresses everywhere: twelve uppercase hex digits,
/// groups separated by "-" — <c>00-1A-2B-3C-4D-5E</c>.
/// </summary>
public static class MacAddress
{
    /// <summary>Normalises user input ("00-1A-2B-3C-4D-5E", "00:1a:2b:3c:4d:5e",
    /// "001A2B3C4D5E") to the canonical form. Returns false for anything that is
    /// not six bytes of hex, so a mistyped address is rejected at entry time.</summary>
    public static bool TryNormalize(string? text, out string normalized)
    {
        normalized = "";
        if (string.IsNullOrWhiteSpace(text)) return false;

        var hex = new System.Text.StringBuilder(12);
        foreach (var ch in text.Trim())
        {
            if (char.IsAsciiHexDigit(ch))
            {
                hex.Append(char.ToUpperInvariant(ch));
            }
            else if (ch is '-' or ':' or ' ' or '.')
            {
                // Separators are allowed and ignored.
            }
            else
            {
                return false;
            }
        }

        // A MAC is exactly six bytes.
        if (hex.Length != 12) return false;

        // All zeros and all ones are never a real adapter address; accepting
        // them would let a typo through as though it were a licensable MAC.
        var value = hex.ToString();
        if (value is "000000000000" or "FFFFFFFFFFFF") return false;

        normalized = string.Join("-", Enumerable.Range(0, 6).Select(i => value.Substring(i * 2, 2)));
        return true;
    }

    /// <summary>Formats six raw bytes as a canonical MAC.</summary>
    public static string Format(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length != 6) throw new ArgumentException("A MAC address is 6 bytes.", nameof(bytes));
        var hex = Convert.ToHexString(bytes);
        return string.Join("-", Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2)));
    }

    public static byte[] ToBytes(string normalized) =>
        Convert.FromHexString(normalized.Replace("-", ""));
}
