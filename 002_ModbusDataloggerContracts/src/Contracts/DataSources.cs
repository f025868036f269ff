/*
 * Checks the address or topic text typed for three data sources: S7 absolute addresses, Logix tag
 * names and MQTT topics. Each check trims its input and reports problems as a readable message
 * rather than throwing. S7 text is matched first as a data-block address and then as an area
 * address, giving an S7Address that CheckType can then compare with a tag's data type. Each source
 * class also lists the tag data types it supports.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ModbusDatalogger.Contracts;

// ===== Plain S7 (S7COMM) addressing =================================
// Area+offset addressing in Siemens "classic" order: DB<n>.DBB<x>
// (byte), DB<n>.DBX<b>.<i> (bit), DB<n>.DBW<w> / DB<n>.DBD<d>;
// MW / MB / MD memory words and bytes; I<b>.<i> / E<b>.<i> and
// Q<b>.<i> inputs and outputs.
public static class S7Addresses
{
    private static readonly Regex Db = new(
        @"^DB(\d{1,5})\.DB([XBWD])(\d{1,5})(?:\.([0-7]))?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Area = new(
        @"^([MIEQA])([BWD])?(\d{1,5})(?:\.([0-7]))?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Bool in DBX / X / I / Q bits; Int16 / UInt16 in bytes and
    // words; Int32 / UInt32 / Float32 / Float64 in double words
    // (Float64 is 8 bytes from the byte).
    public static bool TryParse(string text, out S7Address address, out string error)
    {
        address = null;
        error = null;
        // Every plain space is removed, not just the ends, so "DB1 . DBD4" parses the same as
        // "DB1.DBD4".
        var t = (text ?? "").Trim().Replace(" ", "");
        if (t.Length == 0)
        {
            error = "Enter an S7 address, e.g. DB1.DBD4, MW20, I0.0 or Q4.1.";
            return false;
        }

        // Data-block addresses are tried first because the area pattern has no DB prefix and would
        // not match them anyway.
        var m = Db.Match(t);
        if (m.Success)
        {
            var dbNumber = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            var size = Size(m.Groups[2].Value);
            var offset = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
            // -1 marks a missing bit so the next two checks can tell "no bit" apart from bit 0.
            var bit = m.Groups[4].Success
                ? int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture)
                : -1;
            if (dbNumber is < 1 or > 65535) { error = "Data block numbers are 1-65535."; return false; }
            if (size == S7Size.Bit && bit < 0) { error = "A bit address needs the bit: DB1.DBX0.0."; return false; }
            if (size != S7Size.Bit && bit >= 0) { error = "Only DBX addresses take a bit number."; return false; }
            // A missing bit is stored as 0. For example, "DB1.DBX0.3" gives Db, block 1, offset 0,
            // bit 3, Bit, and "DB5.DBW10" gives Db, block 5, offset 10, bit 0, Word.
            address = new S7Address(S7Area.Db, dbNumber, offset, Math.Max(0, bit), size);
            return true;
        }

        m = Area.Match(t);
        if (m.Success)
        {
            var area = char.ToUpperInvariant(m.Groups[1].Value[0]) switch
            {
                'I' or 'E' => S7Area.Input,
                'M' => S7Area.Memory,
                _ => S7Area.Output,
            };
            var letter = m.Groups[2].Success ? m.Groups[2].Value : "";
            var offset = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
            var hasBit = m.Groups[4].Success;
            // The area pattern has no X letter, so a bit address is written with no width letter,
            // as in I0.0. At least one of width or bit is needed, and the next check rules out
            // having both.
            if (letter.Length == 0 && !hasBit)
            {
                error = $"Give a bit ({m.Groups[1].Value}{offset}.0) or a width ({m.Groups[1].Value}W{offset}).";
                return false;
            }
            if (letter.Length > 0 && hasBit)
            {
                error = "Byte / word / double-word addresses take no bit number.";
                return false;
            }
            // Block number 0 is used for area addresses. "MW20" gives Memory, offset 20, Word, and
            // "Q4.1" gives Output, offset 4, bit 1, Bit.
            address = new S7Address(area, 0, offset,
                hasBit ? int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture) : 0,
                hasBit ? S7Size.Bit : Size(letter));
            return true;
        }

        error = "Not an S7 address. Examples: DB1.DBD4, DB1.DBX0.0, MW20, I0.0, Q4.1.";
        return false;
    }

    /// <summary>
    /// Only called with a non-empty letter: the regex groups guarantee one, and the area path
    /// reaches here only when no bit was given, which the checks above require to mean a letter is
    /// present.
    /// </summary>
    private static S7Size Size(string letter) => char.ToUpperInvariant(letter[0]) switch
    {
        'X' => S7Size.Bit,
        'B' => S7Size.Byte,
        'W' => S7Size.Word,
        _ => S7Size.DWord,
    };

    // What data type an address implies (bits are bools; words are
    // two bytes). Null when the type fits.
    public static string CheckType(S7Address a, TagDataType t) => a.Size switch
    {
        S7Size.Bit => t == TagDataType.Bool ? null : "Bit addresses (X / I0.0 / Q0.0 / M0.0) are Bool tags.",
        S7Size.Byte or S7Size.Word =>
            t is TagDataType.Int16 or TagDataType.UInt16 ? null : "Byte and word addresses are Int16 or UInt16 (INT / WORD).",
        S7Size.DWord =>
            t is TagDataType.Int32 or TagDataType.UInt32 or TagDataType.Float32 or TagDataType.Float64 ? null : "Double-word addresses are Int32 (DINT), UInt32 (DWORD), Float32 (REAL), or Float64 (LREAL) from their first byte.",
        _ => "Double-word addresses are Int32 (DINT), UInt32 (DWORD), Float32 (REAL), or Float64 (LREAL) from their first byte.",
    };

    /// <summary>
    /// Every type listed here passes CheckType for at least one address size.
    /// </summary>
    public static readonly TagDataType[] DataTypes =
    {
        TagDataType.Float32, TagDataType.Int16, TagDataType.UInt16,
        TagDataType.Int32, TagDataType.UInt32, TagDataType.Bool, TagDataType.Float64,
    };
}

// ===== Logix tag names ==============================================
// Controller-scoped tags, program tags (Program:<name>.<tag>), and
// dotted members / arrays (Pump1.Speed, Line[3].Temp, A.1).
public static class LogixTags
{
    /// <summary>
    /// Matches an optional case-sensitive "Program:name." prefix, then a name with an optional
    /// index of up to three dimensions, then any number of dotted members, each of which may also
    /// be indexed. The tag may end in a one- or two-digit bit number, as in Alarms.5 or
    /// Line[3].Temp.
    /// </summary>
    private static readonly Regex Name = new(
        @"^(Program:[A-Za-z_][A-Za-z0-9_]*\.)?[A-Za-z_][A-Za-z0-9_]*(\[\d+(,\d+){0,2}\])?(\.[A-Za-z_][A-Za-z0-9_]*(\[\d+(,\d+){0,2}\])?)*(\.\d{1,2})?$",
        RegexOptions.Compiled);

    // Null when usable, otherwise an explanation.
    public static string Validate(string tag)
    {
        var t = (tag ?? "").Trim();
        if (t.Length == 0) return "Enter the controller tag name, e.g. Tank_Level or Program:MainProgram.Pump1.Running.";
        // The length limit is checked before the regex, so very long text never reaches the
        // pattern.
        if (t.Length > 200) return "Tag names are at most 200 characters.";
        return !Name.IsMatch(t) ? "Not a Logix tag name. Examples: Tank_Level, Line[3].Speed, Program:MainProgram.Pump1.Running, Alarms.5 (bit 5 of a DINT)." : null;
    }

    public static readonly TagDataType[] DataTypes =
    {
        TagDataType.Float32, TagDataType.Int32, TagDataType.Int16,
        TagDataType.Bool, TagDataType.Float64, TagDataType.Int64,
        TagDataType.UInt16, TagDataType.UInt32, TagDataType.String,
    };
}

// ===== MQTT source ==================================================
// A subscribed topic carries the value: plain text / number, a field
// of JSON ($.a.b[0]), or a Sparkplug B metric (metric:Speed).
// Wildcards are not allowed here -- one topic is one value; a
// wildcard subscription would mix several.
public sealed record MqttSource(string Topic, string JsonPath, string SparkplugMetric);

public static class MqttSources
{
    public static bool TryParse(string text, out MqttSource source, out string error)
    {
        source = null;
        error = null;
        var t = (text ?? "").Trim();
        if (t.Length == 0)
        {
            error = "Enter the topic, e.g. plant/line1/temperature or plant/line1/state | $.temperature.";
            return false;
        }

        var topic = t;
        var extra = "";
        // Only the first '|' splits the text. For "plant/line1/state | $.temperature" the topic is
        // "plant/line1/state" and the extra part is "$.temperature".
        var bar = t.IndexOf('|');
        if (bar >= 0)
        {
            topic = t[..bar].Trim();
            extra = t[(bar + 1)..].Trim();
        }
        if (topic.Length == 0 || topic.Length > 250)
        {
            error = "Topics are 1-250 characters.";
            return false;
        }
        if (topic.Contains('+') || topic.Contains('#'))
        {
            error = "Use an exact topic. Wildcards (+ #) would mix several values into one tag.";
            return false;
        }
        if (extra.Length == 0)
        {
            source = new MqttSource(topic, null, null);
            return true;
        }
        // Seven characters are skipped, which is the length of "metric:". The prefix matches in
        // any case, and the metric name is kept as typed.
        if (extra.StartsWith("metric:", StringComparison.OrdinalIgnoreCase))
        {
            var metric = extra[7..].Trim();
            if (metric.Length == 0) { error = "Name the Sparkplug metric: metric:Speed."; return false; }
            source = new MqttSource(topic, null, metric);
            return true;
        }
        // A JSON path is only checked for its leading '$'; the rest is stored unparsed.
        if (!extra.StartsWith("$"))
        {
            error = "After | give a JSON path ($.field.sub[0]) or metric:Name for Sparkplug B.";
            return false;
        }
        source = new MqttSource(topic, extra, null);
        return true;
    }

    public static readonly TagDataType[] DataTypes =
    {
        TagDataType.Float64, TagDataType.Float32, TagDataType.Int32,
        TagDataType.Int64, TagDataType.Bool, TagDataType.String,
    };
}
