using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ModbusDatalogger.Licensing;

/// <summary>
/// Signed license keys: a dash-separated token carrying an explicit, signed
/// entitlement — edition, named features, connection and tag limits, issue
/// and expiry dates, and a MAC binding the installer cannot forge.
///
/// Layout (27-byte header + UTF-8 customer tail + 64-byte ES256 signature,
/// all binary-only so altering any byte breaks the signature):
/// <code>
///   0      1  version
///   1      1  edition
///   2      4  feature bitfield (Feature.Id as bit index)
///   6      2  max connections
///   8      4  max tags (0 = unlimited)
///   12     2  issued (days since 2024-01-01)
///   14     2  expires (0 = perpetual)
///   16     6  mac
///   22     4  serial
///   26     1  customer byte length
///   27+    n  customer (UTF-8)
///   end    64 ECDSA P-256 signature over everything before it
/// </code>
/// </summary>
public static class LicenseKey
{
    public const string Prefix = "PDL";

    /// <summary>Byte budget for the customer name — the key grows with it.</summary>
    public const int MaxCustomerBytes = 40;

    private const byte FormatVersion = 1;
    private const int HeaderLength = 27;
    private const int SignatureLength = 64;
    private static readonly DateOnly Epoch = new(2024, 1, 1);
    private static readonly Regex LegacyPattern = new(
        @"^[A-Z0-9]{5}(-[A-Z0-9]{5}){3}$", RegexOptions.IgnoreCase);

    /// <summary>Crockford Base32 — no I, L, O or U, so codes read aloud survive.</summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>Sign and format. Used by the vendor keygen — the signing key never ships in the app.</summary>
    public static string Create(LicenseInfo license, ECDsa signingKey)
    {
        var payload = Serialize(license);
        var signature = signingKey.SignData(payload, HashAlgorithmName.SHA256);
        if (signature.Length != SignatureLength)
            throw new CryptographicException("The signing key must be an ECDSA P-256 key.");
        return Format([.. payload, .. signature]);
    }

    public static LicenseKeyFormat TryRead(string? text, ECDsa verifyKey, out LicenseInfo? license)
    {
        license = null;
        if (string.IsNullOrWhiteSpace(text)) return LicenseKeyFormat.Empty;
        if (LegacyPattern.IsMatch(text.Trim())) return LicenseKeyFormat.Legacy;

        var cleaned = new string((text.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray()))
            .ToUpperInvariant();
        if (!cleaned.StartsWith(Prefix, StringComparison.Ordinal))
            return LicenseKeyFormat.Malformed;

        var data = FromBase32(cleaned[Prefix.Length..]);
        if (data is null || data.Length < HeaderLength + SignatureLength)
            return LicenseKeyFormat.Malformed;

        var payloadLength = HeaderLength + data[26];
        if (data.Length != payloadLength + SignatureLength || data[0] != FormatVersion)
            return LicenseKeyFormat.Malformed;

        var payload = data.AsSpan(0, payloadLength);
        if (!verifyKey.VerifyData(payload, data.AsSpan(payloadLength), HashAlgorithmName.SHA256))
            return LicenseKeyFormat.BadSignature;

        license = Deserialize(payload);
        return license is null ? LicenseKeyFormat.Malformed : LicenseKeyFormat.Valid;
    }

    /// <summary>Show a key with all but its last five characters hidden.</summary>
    public static string Mask(string key)
    {
        var cleaned = new string((key.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray()))
            .ToUpperInvariant();
        if (cleaned.Length <= 8) return "•••••";
        return Prefix + "-…-" + cleaned[^5..];
    }

    private static byte[] Serialize(LicenseInfo l)
    {
        if (!Enum.IsDefined(l.Edition)) throw new ArgumentException("Unknown edition.");
        if (!MacAddress.TryNormalize(l.Mac, out var mac)) throw new ArgumentException("Invalid MAC address.");
        if (l.MaxConnections is < 1 or > ushort.MaxValue)
            throw new ArgumentException("Max connections must be 1-65535.");
        if (l.MaxTags is < 1) throw new ArgumentException("Max tags must be at least 1 (or unlimited).");
        if (l.ExpiresOn is { } notBefore && notBefore < l.IssuedOn)
            throw new ArgumentException("Expiry is before the issue date.");

        var customer = TruncateUtf8(l.Customer.Trim(), MaxCustomerBytes);
        var payload = new byte[HeaderLength + customer.Length];
        var span = payload.AsSpan();
        span[0] = FormatVersion;
        span[1] = (byte)l.Edition;
        uint bits = 0;
        foreach (var f in l.Features) bits |= 1u << (int)f;
        BinaryPrimitives.WriteUInt32LittleEndian(span[2..], bits);
        BinaryPrimitives.WriteUInt16LittleEndian(span[6..], (ushort)l.MaxConnections);
        BinaryPrimitives.WriteUInt32LittleEndian(span[8..], (uint)(l.MaxTags ?? 0));
        BinaryPrimitives.WriteUInt16LittleEndian(span[12..], ToDays(l.IssuedOn));
        BinaryPrimitives.WriteUInt16LittleEndian(span[14..], l.ExpiresOn is { } x ? ToDays(x) : (ushort)0);
        MacAddress.ToBytes(mac).CopyTo(span[16..]);
        BinaryPrimitives.WriteUInt32LittleEndian(span[22..], l.Serial);
        payload[26] = (byte)customer.Length;
        customer.CopyTo(payload, HeaderLength);
        return payload;
    }

    private static LicenseInfo? Deserialize(ReadOnlySpan<byte> s)
    {
        var edition = (ProductEdition)s[1];
        if (!Enum.IsDefined(edition)) return null;
        var bits = BinaryPrimitives.ReadUInt32LittleEndian(s[2..]);
        var tags = BinaryPrimitives.ReadUInt32LittleEndian(s[8..]);
        var expires = BinaryPrimitives.ReadUInt16LittleEndian(s[14..]);
        return new LicenseInfo
        {
            Edition = edition,
            Features = Enum.GetValues<Feature>().Where(f => (bits & (1u << (int)f)) != 0).ToHashSet(),
            MaxConnections = BinaryPrimitives.ReadUInt16LittleEndian(s[6..]),
            MaxTags = tags == 0 ? null : (int)Math.Min(tags, int.MaxValue),
            IssuedOn = Epoch.AddDays(BinaryPrimitives.ReadUInt16LittleEndian(s[12..])),
            ExpiresOn = expires == 0 ? null : Epoch.AddDays(expires),
            Mac = MacAddress.Format(s.Slice(16, 6)),
            Serial = BinaryPrimitives.ReadUInt32LittleEndian(s[22..]),
            Customer = Encoding.UTF8.GetString(s[HeaderLength..]),
        };
    }

    private static ushort ToDays(DateOnly date)
    {
        var days = date.DayNumber - Epoch.DayNumber;
        if (days is < 1 or > ushort.MaxValue)
            throw new ArgumentException($"Date {date} is out of range.");
        return (ushort)days;
    }

    /// <summary>Cut a UTF-8 string to a byte budget without splitting a character.</summary>
    private static byte[] TruncateUtf8(string text, int maxBytes)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        if (bytes.Length <= maxBytes) return bytes;
        var i = maxBytes;
        // Back off continuation bytes (0b10xxxxxx) to the start of a sequence.
        while (i > 0 && (bytes[i] & 0b1100_0000) == 0b1000_0000) i--;
        return bytes[..i];
    }

    private static string Format(byte[] data)
    {
        var body = ToBase32(data);
        var groups = Enumerable.Range(0, (body.Length + 4) / 5)
            .Select(i => body.Substring(i * 5, Math.Min(5, body.Length - i * 5)));
        return Prefix + "-" + string.Join("-", groups);
    }

    private static string ToBase32(byte[] data)
    {
        var sb = new StringBuilder((data.Length * 8 + 4) / 5);
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                sb.Append(Alphabet[(buffer >> (bits - 5)) & 0b11111]);
                bits -= 5;
            }
            buffer &= (1 << bits) - 1;
        }
        if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 0b11111]);
        return sb.ToString();
    }

    private static byte[]? FromBase32(string text)
    {
        var bytes = new List<byte>(text.Length * 5 / 8);
        int buffer = 0, bits = 0;
        foreach (var raw in text)
        {
            // Crockford forgives the confusable characters.
            var c = raw is 'I' or 'L' ? '1' : raw is 'O' ? '0' : raw;
            var value = Alphabet.IndexOf(c);
            if (value < 0) return null;
            buffer = (buffer << 5) | value;
            bits += 5;
            if (bits >= 8)
            {
                bytes.Add((byte)(buffer >> (bits - 8)));
                bits -= 8;
                buffer &= (1 << bits) - 1;
            }
        }
        return [.. bytes];
    }
}
