/*
 * Builds and parses Sparkplug B MQTT messages by writing and reading protobuf wire bytes directly.
 * Topic and SanitizeId produce topic strings. EncodePayload turns Metric objects into a payload by
 * building each metric, and each property inside it, in its own ProtoWriter. Each inner message is
 * therefore complete before its length prefix is written into the outer one. IsRebirthRequest and
 * DecodeMetrics read incoming payloads with ProtoReader, which moves one cursor through a buffer;
 * nested messages are read by copying their bytes into a fresh reader.
 */
using System.Text;

namespace ModbusDatalogger.Server.Services;

/// <summary>
/// Minimal Sparkplug B (Eclipse Tahu) support.
/// Hand-encodes a tiny subset of the official Tahu protobuf wire format
/// (<c>sparkplug_b.proto</c>) so publishing requires no extra NuGet dependency:
///   • topic  <c>spBv1.0/{group}/{messageType}/{edgeNodeId}/{deviceId}</c>
///   • message types: NBIRTH / NDEATH / DBIRTH / DDEATH / NDATA / DDATA / NCMD / DCMD / NREBIRTH
///   • payload: <c>Payload { timestamp=1 (uint64), metrics=2 (Metric[]), seq=3 (uint64) }</c>
///   • metric:  <c>Metric { name=1, alias=2, timestamp=3, dataType=4, is_null=7, properties=9, value=10-15 }</c>
/// </summary>
public static class SparkplugB
{
    /// <summary>
    /// First segment of every topic that Topic builds.
    /// </summary>
    public const string Namespace = "spBv1.0";

    // Sparkplug data types
    public const uint TypeInt64  = 4;
    /// <summary>
    /// Type codes stored in metric field 4; EncodeMetric picks the value field from them, and both
    /// 64-bit integer codes share one field.
    /// </summary>
    public const uint TypeUInt64 = 8;
    public const uint TypeDouble = 10;
    public const uint TypeBoolean = 11;
    public const uint TypeString = 12;

    /// <summary>
    /// Arguments are inserted as given, without sanitising; e.g. ("g","NDATA","n") gives
    /// "spBv1.0/g/NDATA/n", and adding device "d" gives "spBv1.0/g/NDATA/n/d".
    /// </summary>
    public static string Topic(string groupId, string messageType, string edgeNodeId, string? deviceId = null)
        => deviceId is null
           ? $"{Namespace}/{groupId}/{messageType}/{edgeNodeId}"
           : $"{Namespace}/{groupId}/{messageType}/{edgeNodeId}/{deviceId}";

    /// <summary>Sanitise an identifier for use as a Sparkplug topic token (no / # +).</summary>
    public static string SanitizeId(string? id)
    {
        // Null counts as empty; each '/', '#' or '+' becomes '_', then outer whitespace is
        // trimmed, e.g. " a/b+ " becomes "a_b_".
        var s = new string((id ?? "").Select(c => c is '/' or '#' or '+' ? '_' : c).ToArray()).Trim();
        // An empty or all-whitespace result falls back to "node", so the token is never empty.
        return string.IsNullOrEmpty(s) ? "node" : s;
    }

    /// <summary>
    /// Milliseconds since the Unix epoch in UTC, cast to ulong.
    /// </summary>
    public static ulong Now() => (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>Encode a Sparkplug Payload (proto2 top-level message).</summary>
    public static byte[] EncodePayload(ulong timestamp, ulong? seq, params IEnumerable<Metric> metrics)
    {
        var w = new ProtoWriter();
        // The timestamp is written unconditionally, even when it is zero.
        w.WriteVarintField(1, timestamp);
        // Each metric becomes its own length-delimited field-2 entry, in input order; an empty
        // sequence yields only the timestamp and the optional seq.
        foreach (var m in metrics) w.WriteBytesField(2, EncodeMetric(m));
        // Seq is left out entirely when null.
        if (seq.HasValue) w.WriteVarintField(3, seq.Value);
        return w.ToArray();
    }

    private static byte[] EncodeMetric(Metric m)
    {
        var w = new ProtoWriter();
        if (m.Name is not null) w.WriteStringField(1, m.Name);
        if (m.Alias.HasValue) w.WriteVarintField(2, m.Alias.Value);
        if (m.Timestamp.HasValue) w.WriteVarintField(3, m.Timestamp.Value);
        // DataType is always written and defaults to TypeDouble when the caller did not set it.
        w.WriteVarintField(4, m.DataType);
        // When is_null is set, the value switch below is skipped, so no value field is written.
        if (m.IsNull) w.WriteVarintField(7, 1); // is_null
        // Properties — { "engUnit": "<unit>" } — emitted on metric field 9 whenever a unit is set.
        if (!string.IsNullOrEmpty(m.EngUnit))
        {
            // Inner value { type=1: String(12), string_value=8 }
            var pv = new ProtoWriter();
            // The 12 matches TypeString, because the unit is sent as a string-typed property
            // value.
            pv.WriteVarintField(1, 12); // String
            pv.WriteStringField(8, m.EngUnit);
            // Property { name=1, value=2 }
            var prop = new ProtoWriter();
            prop.WriteStringField(1, "engUnit");
            prop.WriteBytesField(2, pv.ToArray());
            // metric properties = 9
            w.WriteBytesField(9, prop.ToArray());
        }
        // Only the value property that matches DataType is written. If that property is null, or
        // DataType is not one of the four handled codes, the metric has no value field; e.g.
        // TypeDouble with only LongValue set sends no value.
        if (!m.IsNull)
        {
            switch (m.DataType)
            {
                case TypeDouble:  if (m.DoubleValue.HasValue)  w.WriteDoubleField(13, m.DoubleValue.Value); break;
                // The ulong is written as a plain varint in field 11 for both signed and unsigned
                // 64-bit types.
                case TypeInt64: case TypeUInt64: if (m.LongValue.HasValue) w.WriteVarintField(11, m.LongValue.Value); break;
                // A boolean is stored as varint 1 or 0.
                case TypeBoolean: if (m.BoolValue.HasValue) w.WriteVarintField(14, m.BoolValue.Value ? 1UL : 0UL); break;
                case TypeString:  if (m.StringValue is not null) w.WriteStringField(15, m.StringValue); break;
            }
        }
        return w.ToArray();
    }

    /// <summary>True when an MQTT message payload is a Sparkplug NCMD carrying a <c>Node Control/Rebirth</c> = true.</summary>
    public static bool IsRebirthRequest(byte[] payload)
    {
        // Any exception from a truncated or malformed buffer is caught, and the method returns
        // false.
        try
        {
            var top = new ProtoReader(payload);
            while (top.TryReadTag(out var f, out var wt))
            {
                // Only length-delimited field 2, the metrics, is inspected; all other fields are
                // skipped by wire type.
                if (f != 2 || wt != 2) { top.Skip(wt); continue; }
                var mr = new ProtoReader(top.ReadBytes());
                string? name = null; bool? b = null;
                while (mr.TryReadTag(out var mf, out var mwt))
                {
                    // Name and boolean are collected over the whole metric, so field order does
                    // not matter; a later duplicate overwrites an earlier one.
                    if (mf == 1 && mwt == 2) name = Encoding.UTF8.GetString(mr.ReadBytes());
                    else if (mf == 14 && mwt == 0) b = mr.ReadVarint() != 0;
                    else mr.Skip(mwt);
                }
                // Both must come from the same metric; a false or missing value does not count,
                // and the first match returns without reading further.
                if (name == "Node Control/Rebirth" && b == true) return true;
            }
        }
        catch { /* malformed → not a rebirth */ }
        return false;
    }

    /// <summary>A received metric: name/alias + scalar value (double / bool / string / null).</summary>
    public sealed record ReceivedMetric(string? Name, ulong? Alias, object? Value);

    /// <summary>Decode the <c>metrics</c> (field 2) of a Sparkplug Payload received from a device.</summary>
    public static List<ReceivedMetric> DecodeMetrics(byte[] payload)
    {
        // There is no try/catch here, so a malformed payload throws FormatException to the caller.
        var list = new List<ReceivedMetric>();
        var top = new ProtoReader(payload);
        while (top.TryReadTag(out var field, out var wt))
        {
            if (field != 2 || wt != 2) { top.Skip(wt); continue; }
            var mr = new ProtoReader(top.ReadBytes());
            // Value keeps the last recognised value field seen; isNull overrides it when the entry
            // is added.
            string? name = null; ulong? alias = null; object? value = null; bool isNull = false;
            while (mr.TryReadTag(out var mf, out var mwt))
            {
                switch (mf)
                {
                    case 1 when mwt == 2: name = Encoding.UTF8.GetString(mr.ReadBytes()); break;
                    case 2 when mwt == 0: alias = mr.ReadVarint(); break;
                    case 7 when mwt == 0: isNull = mr.ReadVarint() != 0; break;
                    // Only the low 32 bits are kept and read as signed, e.g. varint 4294967295
                    // becomes -1.0; every numeric type ends up as double.
                    case 10 when mwt == 0: value = (double)(int)(uint)mr.ReadVarint(); break;   // Int32
                    // The full 64 bits are read as signed, e.g. 18446744073709551615 becomes -1.0;
                    // magnitudes above 2^53 lose precision in the double.
                    case 11 when mwt == 0: value = (double)(long)mr.ReadVarint(); break;   // Int64
                    case 12 when mwt == 5: value = (double)mr.ReadFloat(); break;         // Float
                    case 13 when mwt == 1: value = mr.ReadDouble(); break;                 // Double
                    case 14 when mwt == 0: value = mr.ReadVarint() != 0; break;            // Boolean
                    case 15 when mwt == 2: value = Encoding.UTF8.GetString(mr.ReadBytes()); break; // String
                    default: mr.Skip(mwt); break;
                }
            }
            // One entry is added per metric, even without a name or alias; the value is null when
            // is_null is set or no recognised value field appeared.
            list.Add(new ReceivedMetric(name, alias, isNull ? null : value));
        }
        return list;
    }

    /// <summary>
    /// Init-only settings read by EncodeMetric, which uses only the value property that matches
    /// DataType.
    /// </summary>
    public sealed class Metric
    {
        public string? Name { get; init; }
        public ulong? Alias { get; init; }
        public ulong? Timestamp { get; init; }
        public uint DataType { get; init; } = TypeDouble;
        public double? DoubleValue { get; init; }
        public ulong? LongValue { get; init; }
        public bool? BoolValue { get; init; }
        public string? StringValue { get; init; }
        public bool IsNull { get; init; }
        /// <summary>Optional engineering unit (e.g. "A", "°C", "RPM"). When populated, sent as a
        /// Sparkplug B property on metric field 9.</summary>
        public string? EngUnit { get; init; }
    }

    // ----- tiny protobuf wire-format helpers (varint / 64-bit / length-delimited) -----
    internal sealed class ProtoWriter
    {
        /// <summary>
        /// Collects the encoded bytes; ToArray returns a copy of them.
        /// </summary>
        private readonly MemoryStream _ms = new();

        void Varint(ulong v)
        {
            // Writes 7 bits per byte, lowest first, with the high bit marking continuation; e.g.
            // 300 becomes 0xAC 0x02.
            while (v >= 0x80) { _ms.WriteByte((byte)(v | 0x80)); v >>= 7; }
            _ms.WriteByte((byte)v);
        }
        /// <summary>
        /// Tag is field shifted left 3 OR wire type, e.g. field 2 with wire type 2 gives 18 (0x12).
        /// </summary>
        void Tag(int field, int wire) => Varint((ulong)(field << 3 | wire));

        public void WriteVarintField(int field, ulong v) { Tag(field, 0); Varint(v); }
        public void WriteDoubleField(int field, double v) { Tag(field, 1); _ms.Write(BitConverter.GetBytes(v)); }
        /// <summary>
        /// Writes the length prefix before the data so a reader can skip or extract the nested
        /// message.
        /// </summary>
        public void WriteBytesField(int field, byte[] data) { Tag(field, 2); Varint((ulong)data.Length); _ms.Write(data); }
        public void WriteStringField(int field, string s) => WriteBytesField(field, Encoding.UTF8.GetBytes(s));
        public byte[] ToArray() => _ms.ToArray();
    }

    /// <summary>Minimal protobuf reader for Sparkplug payloads sent by field devices.</summary>
    internal sealed class ProtoReader
    {
        private readonly byte[] _buf;
        /// <summary>
        /// The cursor advances with every read and never moves back.
        /// </summary>
        private int _pos;
        public ProtoReader(byte[] buf) => _buf = buf;

        public bool TryReadTag(out int field, out int wire)
        {
            field = wire = 0;
            // Reaching the end of the buffer returns false, which ends the callers' loops
            // normally.
            if (_pos >= _buf.Length) return false;
            var tag = ReadVarint();
            // Splits the tag into the field number and the low 3 bits, e.g. 0x12 gives field 2 and
            // wire type 2.
            field = (int)(tag >> 3);
            wire = (int)(tag & 7);
            return true;
        }

        public ulong ReadVarint()
        {
            ulong result = 0;
            int shift = 0;
            while (true)
            {
                if (_pos >= _buf.Length) throw new FormatException("truncated varint");
                var b = _buf[_pos++];
                result |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) break;
                shift += 7;
                // Accepts up to ten bytes; a tenth byte with its continuation bit set pushes shift
                // to 70 and throws.
                if (shift > 63) throw new FormatException("varint too long");
            }
            return result;
        }

        public byte[] ReadBytes()
        {
            var len = ReadLength();
            // Copies the bytes so a nested reader has its own buffer, starting at position zero.
            var data = _buf.AsSpan(_pos, len).ToArray();
            _pos += len;
            return data;
        }

        /// <summary>
        /// Require runs first, so a short buffer throws FormatException and not an index error.
        /// </summary>
        public double ReadDouble() { Require(8); var v = BitConverter.ToDouble(_buf, _pos); _pos += 8; return v; }
        public float ReadFloat() { Require(4); var v = BitConverter.ToSingle(_buf, _pos); _pos += 4; return v; }

        private int ReadLength()
        {
            var len = ReadVarint();
            // The length is checked against the remaining bytes before the cast, so an oversized
            // value cannot wrap the int or read past the end.
            if (len > (ulong)(_buf.Length - _pos)) throw new FormatException("length exceeds buffer");
            return (int)len;
        }

        private void Require(int count)
        {
            if (_buf.Length - _pos < count) throw new FormatException("truncated field");
        }

        /// <summary>
        /// Advances past one field's payload by wire type; group wire types 3 and 4, and any
        /// unknown type, throw.
        /// </summary>
        public void Skip(int wire)
        {
            switch (wire)
            {
                case 0: ReadVarint(); break;
                case 1: Require(8); _pos += 8; break;
                case 2: _pos += ReadLength(); break;
                case 5: Require(4); _pos += 4; break;
                default: throw new FormatException($"unsupported wire type {wire}");
            }
        }
    }
}
