/*
 * Converts tags to and from CSV text. Export writes a header from Columns and then one escaped row
 * per tag, asking the caller for each tag's device name, protocol and address style and for its
 * group path. Import runs in two steps. Parse reads the rows, maps each header through Aliases to
 * a canonical column, and returns one record per non-blank row. Apply then writes a record onto an
 * existing tag, touching a field only when rec.Has reports its column, and collects a message for
 * each unusable cell instead of throwing.
 */
using System.Globalization;
using System.Text;

namespace ModbusDatalogger.Contracts;

/// <summary>
/// Tag import/export as CSV: one tag per row, with the owning device in the Device column. A
/// full export round-trips (export → edit → import → no changes); a hand-written minimal file
/// (Name, Type, Address, Eng Units) imports with the rest defaulted.
/// </summary>
public static class TagCsv
{
    /// <summary>
    /// Canonical header texts; Export, Parse and Apply all refer to columns by these constants.
    /// </summary>
    public const string TagName = "Tag Name", Device = "Device", Group = "Group", Description = "Description",
        Address = "Address", DataType = "Data Type", ByteOrderCol = "Byte Order", Length = "Length",
        ClientAccess = "Client Access", ScanRate = "Scan Rate", ScalingCol = "Scaling", RawLow = "Raw Low",
        RawHigh = "Raw High", ScaledLow = "Scaled Low", ScaledHigh = "Scaled High", Gain = "Gain",
        Offset = "Offset", ClampLow = "Clamp Low", ClampHigh = "Clamp High", EngUnits = "Eng Units",
        Decimals = "Decimals", EngLow = "Eng Low", EngHigh = "Eng High", WriteMin = "Write Min",
        WriteMax = "Write Max", LogModeCol = "Log Mode", LogInterval = "Log Interval", LogDeadband = "Log Deadband",
        DeadbandModeCol = "Deadband Mode", LogHeartbeat = "Log Heartbeat", Dashboard = "Dashboard", Enabled = "Enabled";

    /// <summary>
    /// Header order on export, and the seed for Aliases. The row array in Export is built in this
    /// same order, so the two must change together.
    /// </summary>
    public static readonly string[] Columns =
    {
        TagName, Device, Group, Description, Address, DataType, ByteOrderCol, Length, ClientAccess, ScanRate,
        ScalingCol, RawLow, RawHigh, ScaledLow, ScaledHigh, Gain, Offset, ClampLow, ClampHigh, EngUnits,
        Decimals, EngLow, EngHigh, WriteMin, WriteMax, LogModeCol, LogInterval, LogDeadband, DeadbandModeCol,
        LogHeartbeat, Dashboard, Enabled
    };

    /// <summary>Accepted header spellings (normalized) mapped to the canonical column names.</summary>
    private static readonly Dictionary<string, string> Aliases = BuildAliases();

    private static Dictionary<string, string> BuildAliases()
    {
        // An ordinal comparer is enough because every key is passed through Normalize first, which
        // already folds case and punctuation.
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        void A(string alias, string col) => d[Normalize(alias)] = col;
        // Canonical names go in first and aliases after. The indexer overwrites instead of
        // throwing, so "TagName", which normalizes to the same "tagname" key as "Tag Name", causes
        // no duplicate-key error.
        foreach (var c in Columns) d[Normalize(c)] = c;
        A("Name", TagName); A("Tag", TagName); A("TagName", TagName);
        A("Unit", EngUnits); A("Units", EngUnits); A("Engineering Units", EngUnits);
        // A header such as "Scan Rate (ms)" normalizes to "scanratems" and is caught by the
        // ScanRateMs alias.
        A("Access", ClientAccess); A("ScanRateMs", ScanRate); A("Folder", Group); A("Tag Group", Group);
        A("Node Id", Address); A("NodeId", Address);
        A("Logging", LogModeCol); A("Heartbeat", LogHeartbeat); A("Deadband", LogDeadband);
        A("Scale Factor", Gain); A("ScaleFactor", Gain);
        return d;
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased, so "Byte-Order " becomes "byteorder". Apply also
    /// uses it on cell values, turning "R/W" into "rw" and "Square Root" into "squareroot".
    /// </summary>
    static string Normalize(string header) => new string(header.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    // ------------------------------------------------------------------ export

    public static string Export(IEnumerable<TagDto> tags, Func<int, (string Name, DeviceProtocol Protocol, AddressStyle Style)> device, Func<int?, string> groupPath)
    {
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(",", Columns.Select(Escape)));
        foreach (var t in tags)
        {
            // The device lookup is called once per tag. A null group path is written as an empty
            // cell.
            var (devName, protocol, style) = device(t.DeviceId);
            // Length is written only for String tags and left blank otherwise. Access is written
            // as "R/W" or "RO", both of which Apply reads back after normalizing.
            var row = new[]
            {
                t.Name, devName, groupPath(t.GroupId) ?? "", t.Description, TagRules.FormatAddress(t, protocol, style),
                t.DataType.ToString(), t.ByteOrder.ToString(), t.DataType == TagDataType.String ? Int(t.Length) : "",
                t.Access == TagAccess.ReadWrite ? "R/W" : "RO", t.ScanRateMs.HasValue ? Int(t.ScanRateMs.Value) : "",
                t.ScalingType switch { ScalingType.Linear => "Linear", ScalingType.SquareRoot => "Square Root", ScalingType.ScaleOffset => "ScaleOffset", _ => "None" },
                Num(t.RawLow), Num(t.RawHigh), Num(t.ScaledLow), Num(t.ScaledHigh), Num(t.Gain), Num(t.Offset),
                Num(t.ClampLow), Num(t.ClampHigh), t.Unit, Int(t.Decimals), Num(t.EngLow), Num(t.EngHigh),
                Num(t.WriteMin), Num(t.WriteMax), t.LogMode.ToString(), Int(t.LogIntervalMs), Num(t.LogDeadband),
                t.LogDeadbandMode.ToString(), Int(t.LogMaxIntervalSec), t.ShowOnDashboard ? "Yes" : "No",
                t.IsEnabled ? "Yes" : "No"
            };
            sb.AppendLine(string.Join(",", row.Select(Escape)));
        }
        return sb.ToString();
    }

    static string Int(int v) => v.ToString(CultureInfo.InvariantCulture);
    static string Num(double v) => TagRules.FormatNumber(v);
    /// <summary>
    /// A null value becomes an empty cell, which NDbl reads back as null.
    /// </summary>
    static string Num(double? v) => v.HasValue ? TagRules.FormatNumber(v.Value) : "";

    static string Escape(string? v)
    {
        v ??= "";
        // Numbers are exempt, so "-12.5" stays as it is while "=SUM(A1)" becomes "'=SUM(A1)".
        // ReadRows strips the apostrophe again on import.
        if (v.Length > 0 && v[0] is '+' or '-' or '=' or '@' && !double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            v = "'" + v; // neutralise CSV-injection in Excel
        // Quotes are added only when needed, and inner quotes are doubled, so a"b is written as
        // "a""b".
        if (v.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0) return v;
        return "\"" + v.Replace("\"", "\"\"") + "\"";
    }

    // ------------------------------------------------------------------ import

    /// <summary>Parse CSV text into records keyed by the canonical column header. Unknown columns are reported.</summary>
    public static List<CsvRecord> Parse(string csv, List<string> warnings)
    {
        // A null input is treated as empty text and yields no records.
        var rows = ReadRows(csv ?? "");
        var result = new List<CsvRecord>();
        if (rows.Count == 0) return result;

        var header = rows[0].Row;
        // Removes a byte-order mark that would otherwise spoil the first header name.
        if (header.Count > 0) header[0] = header[0].TrimStart('\uFEFF');
        var cols = new string[header.Count];
        for (int i = 0; i < header.Count; i++)
        {
            var key = Normalize(header[i]);
            // Blank or punctuation-only headers are skipped without a warning, leaving cols[i]
            // null so that column is dropped.
            if (key.Length == 0) continue;
            // If two headers map to the same column, both are kept, and the later one wins in
            // Cells because it is assigned last.
            if (Aliases.TryGetValue(key, out var canon)) cols[i] = canon;
            else warnings.Add("Column '" + header[i] + "' is not recognised and was ignored.");
        }
        // Without a Tag Name column, no records are returned at all, even if every other column is
        // recognised.
        if (!cols.Contains(TagName))
        {
            warnings.Add("The file has no 'Tag Name' column.");
            return result;
        }

        foreach (var (row, line) in rows.Skip(1))
        {
            // Blank rows are skipped, but the line numbers stored for later rows still match the
            // file.
            if (row.All(string.IsNullOrWhiteSpace)) continue;
            var rec = new CsvRecord { Line = line };
            // Rows shorter than the header store only the cells they have, and cells beyond the
            // header are ignored.
            for (int i = 0; i < cols.Length && i < row.Count; i++)
                if (cols[i] is { } c) rec.Cells[c] = row[i];
            result.Add(rec);
        }
        return result;
    }

    /// <summary>Apply a record onto a tag, returning human-readable problems for cells that were unusable.</summary>
    public static List<string> Apply(CsvRecord rec, TagDto t, DeviceProtocol protocol, AddressStyle style)
    {
        var errors = new List<string>();

        // Unlike most columns there is no empty-cell check here, so a present Tag Name or
        // Description cell is copied as is, blank included.
        if (rec.Has(TagName)) t.Name = rec.Get(TagName);
        if (rec.Has(Description)) t.Description = rec.Get(Description);

        if (rec.Has(DataType) && rec.Get(DataType).Length > 0)
        {
            // For example, "FLOATSWAP" with no Byte Order column gives Float32 with CDAB. If a
            // Byte Order column exists, even empty, CDAB is not set, and a non-empty value is
            // applied just below.
            if (TryParseDataType(rec.Get(DataType), out var type, out var wordSwap))
            {
                t.DataType = type;
                // A "...swap" data type means word-swapped registers unless a byte order is given explicitly.
                if (wordSwap && !rec.Has(ByteOrderCol)) t.ByteOrder = ByteOrder.CDAB;
            }
            else errors.Add("Unknown data type '" + rec.Get(DataType) + "'.");
        }

        if (rec.Has(ByteOrderCol) && rec.Get(ByteOrderCol).Length > 0)
        {
            if (Enum.TryParse<ByteOrder>(rec.Get(ByteOrderCol), true, out var bo)) t.ByteOrder = bo;
            else errors.Add("Byte order must be ABCD, CDAB, BADC or DCBA (got '" + rec.Get(ByteOrderCol) + "').");
        }

        // Length is read whatever the data type is.
        Int(rec, Length, v => t.Length = v, errors);

        if (rec.Has(Address) && rec.Get(Address).Length > 0)
        {
            // Symbolic protocols take the text into NodeId unchecked. Otherwise the tag's current
            // register type is passed to the parser, and on success the register type, address and
            // bit are all replaced.
            if (TagRules.UsesSymbolicAddress(protocol))
            {
                t.NodeId = rec.Get(Address);
            }
            else if (ModbusAddress.TryParse(rec.Get(Address), style, t.RegisterType, out var addr, out var problem))
            {
                t.RegisterType = addr.Type;
                t.Address = addr.Address;
                t.BitIndex = addr.Bit;
                // A bit address or bit table forces Bool over whatever the Data Type column said,
                // which is why Address is handled after DataType.
                if (addr.Bit.HasValue || TagRules.IsBitTable(addr.Type)) t.DataType = TagDataType.Bool;
            }
            else errors.Add(problem!);
        }

        if (rec.Has(ClientAccess) && rec.Get(ClientAccess).Length > 0)
        {
            var a = Normalize(rec.Get(ClientAccess));
            // Because of Normalize, "R/W", "Read/Write" and "rw" all match the same case.
            if (a is "rw" or "readwrite" or "write") t.Access = TagAccess.ReadWrite;
            else if (a is "ro" or "readonly" or "read") t.Access = TagAccess.ReadOnly;
            else errors.Add("Client access must be RO or R/W (got '" + rec.Get(ClientAccess) + "').");
        }

        if (rec.Has(ScanRate))
        {
            // A blank cell clears the scan rate to null, whereas the other whole-number columns
            // keep their value when blank.
            if (rec.Get(ScanRate).Length == 0) t.ScanRateMs = null;
            else Int(rec, ScanRate, v => t.ScanRateMs = v, errors);
        }

        // Scaling - either the enum column, or inferred from the gain/offset columns.
        if (rec.Has(ScalingCol))
        {
            var s = Normalize(rec.Get(ScalingCol));
            // A blank Scaling cell resets to None. An unknown value is reported and the current
            // scaling is kept.
            t.ScalingType = s switch
            {
                "none" or "" => ScalingType.None,
                "linear" => ScalingType.Linear,
                "sqrt" or "squareroot" => ScalingType.SquareRoot,
                "gainoffset" or "scaleoffset" => ScalingType.ScaleOffset,
                _ => Bad(errors, "Scaling must be None, Linear, Square Root or ScaleOffset (got '" + rec.Get(ScalingCol) + "').", t.ScalingType)
            };
        }
        Dbl(rec, RawLow, v => t.RawLow = v, errors);
        Dbl(rec, RawHigh, v => t.RawHigh = v, errors);
        Dbl(rec, ScaledLow, v => t.ScaledLow = v, errors);
        Dbl(rec, ScaledHigh, v => t.ScaledHigh = v, errors);
        Dbl(rec, Gain, v => t.Gain = v, errors);
        Dbl(rec, Offset, v => t.Offset = v, errors);
        // For example, Gain 0.1 with no Scaling column gives ScaleOffset, while Gain 1 and Offset
        // 0 leave the type unchanged. The test uses the tag's values after parsing, so an
        // unparseable gain is judged by its previous value.
        if (!rec.Has(ScalingCol) && (rec.Has(Gain) || rec.Has(Offset)) && (t.Gain != 1 || t.Offset != 0))
            t.ScalingType = ScalingType.ScaleOffset;
        // Nullable columns differ from Dbl: a blank cell clears the value to null instead of
        // keeping it.
        NDbl(rec, ClampLow, v => t.ClampLow = v, errors);
        NDbl(rec, ClampHigh, v => t.ClampHigh = v, errors);

        if (rec.Has(EngUnits)) t.Unit = rec.Get(EngUnits);
        Int(rec, Decimals, v => t.Decimals = v, errors);
        NDbl(rec, EngLow, v => t.EngLow = v, errors);
        NDbl(rec, EngHigh, v => t.EngHigh = v, errors);

        NDbl(rec, WriteMin, v => t.WriteMin = v, errors);
        NDbl(rec, WriteMax, v => t.WriteMax = v, errors);

        if (rec.Has(LogModeCol) && rec.Get(LogModeCol).Length > 0)
        {
            var l = Normalize(rec.Get(LogModeCol));
            // "Yes" maps to OnChange and "No" to Disabled, so a yes/no Logging column also works.
            t.LogMode = l switch
            {
                "disabled" or "none" or "off" or "no" => LogMode.Disabled,
                "periodic" or "cyclic" => LogMode.Periodic,
                "onchange" or "yes" or "change" => LogMode.OnChange,
                _ => Bad(errors, "Log mode must be Disabled, Periodic or OnChange (got '" + rec.Get(LogModeCol) + "').", t.LogMode)
            };
        }
        Int(rec, LogInterval, v => t.LogIntervalMs = v, errors);
        Dbl(rec, LogDeadband, v => t.LogDeadband = v, errors);
        if (rec.Has(DeadbandModeCol) && rec.Get(DeadbandModeCol).Length > 0)
        {
            // "%" is special-cased because Normalize would strip it to an empty string.
            var d = rec.Get(DeadbandModeCol) == "%" ? "percent" : Normalize(rec.Get(DeadbandModeCol));
            t.LogDeadbandMode = d is "percent" or "pct" ? DeadbandMode.Percent
                : d is "absolute" or "abs" ? DeadbandMode.Absolute
                : Bad(errors, "Deadband mode must be Absolute or Percent.", t.LogDeadbandMode);
        }
        Int(rec, LogHeartbeat, v => t.LogMaxIntervalSec = v, errors);

        Bool(rec, Dashboard, v => t.ShowOnDashboard = v, errors);
        Bool(rec, Enabled, v => t.IsEnabled = v, errors);

        return errors;
    }

    /// <summary>Parse a data type cell, including PLC spellings ("REAL", "DWORD", "LONG") and a "...SWAP" suffix.</summary>
    public static bool TryParseDataType(string text, out TagDataType type, out bool wordSwap)
    {
        wordSwap = false;
        var t = Normalize(text);
        // "REALSWAP" becomes "real" with wordSwap set. "swap" alone leaves an empty string, which
        // matches nothing and fails.
        if (t.EndsWith("swap", StringComparison.Ordinal)) { wordSwap = true; t = t[..^4]; }
        TagDataType? parsed = t switch
        {
            "bool" or "boolean" or "bit" => TagDataType.Bool,
            "int16" or "short" => TagDataType.Int16,
            "word" or "uint16" => TagDataType.UInt16,
            "long" or "dint" or "int32" => TagDataType.Int32,
            "dword" or "udint" or "uint32" => TagDataType.UInt32,
            "lint" or "int64" or "llong" => TagDataType.Int64,
            "ulint" or "qword" or "uint64" => TagDataType.UInt64,
            "real" or "float32" or "float" => TagDataType.Float32,
            "float64" or "lreal" or "double" => TagDataType.Float64,
            "string" => TagDataType.String,
            "bcd" or "bcd16" => TagDataType.Bcd16,
            "lbcd" or "bcd32" => TagDataType.Bcd32,
            _ => (TagDataType?)null
        };
        // On failure the type is still set to Int16, so callers must check the return value before
        // using it.
        type = parsed.GetValueOrDefault(TagDataType.Int16);
        return parsed.HasValue;
    }

    /// <summary>
    /// Records the message and returns keep, so inside a switch the field is simply reassigned its
    /// current value.
    /// </summary>
    static T Bad<T>(List<string> errors, string message, T keep) { errors.Add(message); return keep; }

    static void Int(CsvRecord r, string col, Action<int> set, List<string> errors)
    {
        if (!r.Has(col) || r.Get(col).Length == 0) return;
        // Integer style allows a sign and surrounding spaces but no decimal point, so "2.0" is
        // reported as an error.
        if (int.TryParse(r.Get(col), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)) set(v);
        else errors.Add(col + ": '" + r.Get(col) + "' is not a whole number.");
    }

    static void Dbl(CsvRecord r, string col, Action<double> set, List<string> errors)
    {
        if (!r.Has(col) || r.Get(col).Length == 0) return;
        // Parsing is culture-invariant, so "0,5" fails while "1e3" parses as 1000.
        if (double.TryParse(r.Get(col), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) set(v);
        else errors.Add(col + ": '" + r.Get(col) + "' is not a number.");
    }

    static void NDbl(CsvRecord r, string col, Action<double?> set, List<string> errors)
    {
        if (!r.Has(col)) return;
        var raw = r.Get(col);
        if (raw.Length == 0) { set(null); return; }
        if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) set(v);
        else errors.Add(col + ": '" + raw + "' is not a number.");
    }

    static void Bool(CsvRecord r, string col, Action<bool> set, List<string> errors)
    {
        if (!r.Has(col) || r.Get(col).Length == 0) return;
        var v = Normalize(r.Get(col));
        if (v is "yes" or "y" or "true" or "1" or "on") set(true);
        else if (v is "no" or "n" or "false" or "0" or "off") set(false);
        else errors.Add(col + ": '" + r.Get(col) + "' must be Yes or No.");
    }

    // ------------------------------------------------------------------ rows

    /// <summary>RFC 4180 reader. Returns rows tagged with the 1-based line they start on, so errors can say "row 14".</summary>
    static List<(List<string> Row, int Line)> ReadRows(string text)
    {
        var rows = new List<(List<string>, int)>();
        var row = new List<string>();
        var cell = new StringBuilder();
        bool quoted = false;
        // line counts physical lines read so far, and rowLine is the line on which the current row
        // began.
        int line = 1, rowLine = 1;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                if (c == '"')
                {
                    // A doubled quote inside a quoted cell is a literal quote. A single one ends
                    // quoting, and any characters after it join the same cell.
                    if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                    else quoted = false;
                }
                else { if (c == '\n') line++; cell.Append(c); }
                continue;
            }
            switch (c)
            {
                case '"': quoted = true; break;
                case ',': row.Add(cell.ToString()); cell.Clear(); break;
                case '\n': row.Add(cell.ToString()); cell.Clear(); rows.Add((row, rowLine)); row = new(); line++; rowLine = line; break;
                // Outside quotes, carriage returns are dropped, so CRLF and LF both end a row.
                // Inside quotes they are kept.
                case '\r': break;
                default: cell.Append(c); break;
            }
        }
        // Adds a last row that has no trailing newline. A file ending in a newline gets no extra
        // empty row.
        if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add((row, rowLine)); }

        // CSV-injection round-trip: drop the leading apostrophe the exporter added.
        foreach (var (rw, _) in rows)
            for (int i = 0; i < rw.Count; i++)
                if (rw[i].Length > 1 && rw[i][0] == '\'' && rw[i][1] is '+' or '-' or '=' or '@')
                    rw[i] = rw[i][1..];

        return rows;
    }
}
