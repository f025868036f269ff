using ModbusDatalogger.Contracts;

namespace ModbusDatalogger.Server.Drivers.Modbus;

/// <summary>
/// Pure, allocation-light conversions between Modbus register words and the values the rest of the
/// system works with (<see cref="double"/>), honoring each tag's <see cref="TagDataType"/> and
/// <see cref="ByteOrder"/>. No I/O here — the driver reads words, the web UI parses words, and this
/// is the single point that agrees about what they mean.
/// </summary>
public static class ModbusCodec
{
    // ── byte / word order ─────────────────────────────────────────────────────────────────────

    /// <summary>Does this order put the little-endian byte first (BADC, DCBA)?</summary>
    public static bool SwapsBytes(ByteOrder o) => o is ByteOrder.BADC or ByteOrder.DCBA;

    /// <summary>Are the register <b>words</b> sent low-word-first (DCBA, CDAB)?</summary>
    public static bool SwapsWords(ByteOrder o) => o is ByteOrder.DCBA or ByteOrder.CDAB;

    private static ushort Swap(ushort w) => (ushort)((w << 8) | (w >> 8));

    /// <summary>
    /// Restores Modbus register byte order: for little-endian orders each on-wire word holds
    /// [lo][hi], so the bytes swap on the way in. After this every word is logical big-endian and
    /// the <c>Read/WriteTag</c> surface is honest about byte order. No-op for ABCD/CDAB.
    /// </summary>
    public static ushort NormalizeWord(ushort w, ByteOrder o) => SwapsBytes(o) ? Swap(w) : w;

    // ── decode (wire words → database value) ─────────────────────────────────────────────────

    /// <summary>
    /// Converts the registers at one tag's address into its value. Raw integer encodings become
    /// the tag's numeric value (that is what gets stored and scaled); <paramref name="bit"/>
    /// extracts a single bit. <see cref="TagDataType.String"/> is rejected here — text goes through
    /// <see cref="DecodeString"/>, which takes the number of characters.
    /// </summary>
    public static double Decode(TagDataType type, ByteOrder order, ReadOnlySpan<ushort> words, int? bit = null)
    {
        if (type == TagDataType.String)
            throw new ArgumentException("Use DecodeString for String tags.");
        int needed = TagRules.WordCount(type);
        if (words.Length < needed)
            throw new ArgumentException($"{type} needs {needed} register(s), got {words.Length}.");

        if (needed == 1)
        {
            var w = NormalizeWord(words[0], order);
            return type switch
            {
                TagDataType.Bool => (bit is { } b ? (w >> b) & 1 : w) != 0 ? 1 : 0,
                TagDataType.Int16 => unchecked((short)w),
                TagDataType.UInt16 => w,
                TagDataType.Bcd16 => DecodeBcd(w, 4),
                _ => unchecked((short)w),
            };
        }

        ulong bits = Assemble(words[..needed], order);
        return type switch
        {
            TagDataType.Int32 => unchecked((int)(uint)bits),
            TagDataType.UInt32 => (uint)bits,
            TagDataType.Float32 => BitConverter.Int32BitsToSingle(unchecked((int)(uint)bits)),
            TagDataType.Bcd32 => DecodeBcd(bits, 8),
            TagDataType.Int64 => (long)bits,
            TagDataType.UInt64 => bits,
            TagDataType.Float64 => BitConverter.Int64BitsToDouble((long)bits),
            _ => throw new ArgumentException($"Unsupported data type {type}."),
        };
    }

    /// <summary>
    /// Reads an ASCII string from a tag's registers: two bytes per word, <em>high byte first</em>
    /// (the order text is written in), regardless of the scaling byte order — <see cref="ByteOrder"/>
    /// still picks which word comes first off the wire. A NUL byte ends the string (and, like S7, the
    /// bytes after it are noise, not more characters); the result is right-trimmed because the rest of
    /// the register block usually is — fixed-width tags are often written without padding.
    ///
    /// Bytes outside printable ASCII are replaced with '?' so the stored value is always text the UI
    /// can show; reporting them makes a wrong-byte-order or wrong-encoding device diagnosable rather
    /// than a blank column.
    /// </summary>
    public static string DecodeString(ByteOrder order, ReadOnlySpan<ushort> words, int length)
    {
        var sb = new System.Text.StringBuilder(length);
        foreach (var raw in words)
        {
            var w = NormalizeWord(raw, order);
            var bytes = new[] { (byte)(w >> 8), (byte)w }; // high byte first
            foreach (var b in bytes)
            {
                if (b == 0 || sb.Length >= length)
                    return sb.ToString().TrimEnd();
                sb.Append(b is >= 32 and < 127 ? (char)b : '?');
            }
        }
        return sb.ToString().TrimEnd();
    }

    // ── encode (database value → wire words) ─────────────────────────────────────────────────

    /// <summary>
    /// The registers a tag's value occupies, in wire order. <see cref="TagDataType.Bool"/> on a
    /// whole register is read-modify-write — that belongs in the driver, which has the current
    /// word; this always touches the whole register.
    /// </summary>
    public static ushort[] Encode(TagDataType type, ByteOrder order, double raw)
    {
        if (double.IsNaN(raw) || double.IsInfinity(raw))
            throw new ArgumentOutOfRangeException(nameof(raw), "Value must be a finite number.");

        switch (type)
        {
            case TagDataType.Int16: return One(unchecked((ushort)(short)CheckedInteger(raw, short.MinValue, short.MaxValue, type)), order);
            case TagDataType.UInt16: return One((ushort)CheckedInteger(raw, 0, ushort.MaxValue, type), order);
            case TagDataType.Bool: return One(raw != 0 ? (ushort)1 : (ushort)0, order);
            case TagDataType.Bcd16: return One((ushort)EncodeBcd((ulong)CheckedInteger(raw, 0, 9999, type), 4), order);
            case TagDataType.String: throw new NotSupportedException("Writing String tags is not supported.");
            default: break;
        }

        ulong bits;
        switch (type)
        {
            case TagDataType.Int32: bits = unchecked((uint)unchecked((int)CheckedInteger(raw, int.MinValue, int.MaxValue, type))); break;
            case TagDataType.UInt32: bits = (uint)CheckedInteger(raw, 0, uint.MaxValue, type); break;
            case TagDataType.Bcd32: bits = EncodeBcd((ulong)CheckedInteger(raw, 0, 99999999, type), 8); break;
            case TagDataType.Float32:
                if (Math.Abs(raw) > float.MaxValue) throw new ArgumentOutOfRangeException(nameof(raw), $"{raw} exceeds the Float32 range.");
                bits = unchecked((uint)BitConverter.SingleToInt32Bits((float)raw));
                break;
            case TagDataType.Int64:
                if (raw < long.MinValue || raw > long.MaxValue) throw new ArgumentOutOfRangeException(nameof(raw), $"{raw} exceeds the Int64 range.");
                bits = unchecked((ulong)(long)Math.Round(raw));
                break;
            case TagDataType.UInt64:
                if (raw < 0 || raw > ulong.MaxValue) throw new ArgumentOutOfRangeException(nameof(raw), $"{raw} exceeds the UInt64 range.");
                bits = (ulong)Math.Round(raw);
                break;
            case TagDataType.Float64: bits = unchecked((ulong)BitConverter.DoubleToInt64Bits(raw)); break;
            default: throw new ArgumentException($"Unsupported data type {type}.");
        }
        return Disassemble(bits, TagRules.WordCount(type), order);
    }

    /// <summary>
    /// Splices one bit into a register word and returns the word to write — the read-modify-write
    /// <see cref="ModbusCodec"/> exists to make testable. The other 15 bits are the PLC's; the write
    /// command replaces the whole word, so a naive write would zero them.
    /// </summary>
    public static ushort WithBit(ushort wireWord, ByteOrder order, int bit, bool value)
    {
        var w = NormalizeWord(wireWord, order);
        w = value ? (ushort)(w | (1 << bit)) : (ushort)(w & ~(1 << bit));
        return NormalizeWord(w, order); // back to register order
    }

    // ── the word-order machinery ──────────────────────────────────────────────────────────────

    private static ushort[] One(ushort logical, ByteOrder order) => [NormalizeWord(logical, order)];

    /// <summary>
    /// Registers → one integer, most significant first. <see cref="ByteOrder.DCBA"/>/
    /// <see cref="ByteOrder.CDAB"/> arrive low-word-first, so the words are walked in reverse.
    /// Per-word byte order first — the two are independent settings.
    /// </summary>
    private static ulong Assemble(ReadOnlySpan<ushort> words, ByteOrder order)
    {
        int n = words.Length;
        ulong v = 0;
        for (int i = 0; i < n; i++)
        {
            var w = SwapsWords(order) ? words[n - 1 - i] : words[i];
            v = (v << 16) | NormalizeWord(w, order);
        }
        return v;
    }

    private static ushort[] Disassemble(ulong bits, int n, ByteOrder order)
    {
        var words = new ushort[n];
        for (int i = 0; i < n; i++)
        {
            var w = NormalizeWord((ushort)(bits >> (16 * (n - 1 - i))), order);
            words[SwapsWords(order) ? n - 1 - i : i] = w; // low word first on the wire
        }
        return words;
    }

    /// <summary>Packed BCD → integer: <c>0x4567</c> with 4 digits is 4567.</summary>
    private static double DecodeBcd(ulong value, int digits)
    {
        ulong result = 0;
        for (int d = digits - 1; d >= 0; d--)
        {
            ulong digit = (value >> (4 * d)) & 0xF;
            if (digit > 9)
                throw new FormatException($"0x{value:X} is not valid BCD (digit {digit}).");
            result = result * 10 + digit;
        }
        return result;
    }

    private static ulong EncodeBcd(ulong value, int digits)
    {
        ulong result = 0;
        for (int d = 0; d < digits; d++)
        {
            result |= (value % 10) << (4 * d);
            value /= 10;
        }
        return result;
    }

    /// <summary>Rounds to the nearest integer and checks that it fits the tag's range.</summary>
    private static double CheckedInteger(double raw, double min, double max, TagDataType type)
    {
        var r = Math.Round(raw);
        if (r < min || r > max) throw new ArgumentOutOfRangeException(nameof(raw), $"{raw} is outside the {type} range ({min}…{max}).");
        return r;
    }
}
