using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;

namespace ModbusDatalogger.Server.Services;

/// <summary>Verdict on one uploaded asset.</summary>
public sealed record AssetCheck(bool Ok, string? Error, string Kind, string ContentType, string? MetaJson)
{
    public static AssetCheck Fail(string error) => new(false, error, "", "", null);
}

/// <summary>
/// Validates uploaded project assets — 3D models (glTF **binary** `.glb`) and images
/// (PNG/JPEG/WebP/SVG).
///
/// <list type="bullet">
/// <item>Only binary glTF is accepted for 3D models; a JSON `.gltf` is rejected and a
///       `.glb` with external file references is rejected as well.</item>
/// <item>SVG must be a well-formed XML document with no `script` element, no event
///       handler attributes and no `javascript:`/`vbscript:` URLs — a malicious SVG
///       would otherwise be XSS.</item>
/// <item>Image types are identified by their magic bytes, not by the client-supplied
///       content type.</item>
/// <item>Every asset has a hard per-file size cap.</item>
/// </list>
/// </summary>
public static class AssetValidator
{
    public const string KindImage = "image";
    public const string KindModel = "model";

    /// <summary>Hard cap for a 3D model (`.glb`).</summary>
    public const long MaxModelBytes = 25L * 1024 * 1024;
    /// <summary>Hard cap for an image (png / jpeg / webp / svg).</summary>
    public const long MaxImageBytes = 2L * 1024 * 1024;

    /// <summary>Body-size ceiling for any single upload request.</summary>
    public const long MaxRequestBytes = 30_000_000L;

    private const uint GlbMagic = 0x46546C67;    // "glTF" little-endian
    private const uint ChunkJson = 0x4E4F534A;   // "JSON"

    /// <summary>Identifies the file from its bytes and validates it. On success
    /// <see cref="AssetCheck.Kind"/> and <see cref="AssetCheck.ContentType"/> are set.</summary>
    public static AssetCheck Validate(string? fileName, byte[] data)
    {
        if (data == null || data.Length == 0)
            return AssetCheck.Fail("The file is empty.");

        // GLB: by extension or magic bytes, then the binary container checks.
        string ext = Path.GetExtension(fileName ?? "").ToLowerInvariant();
        if (ext == ".glb" || StartsWith(data, "glTF"))
            return ValidateGlb(data);
        if (ext == ".gltf")
            return AssetCheck.Fail("Only binary glTF (.glb) models are accepted. Export the model as .glb with embedded textures.");

        // Raster images: identify by magic bytes.
        string? imageType = DetectImage(data);
        if (imageType != null)
            return data.Length <= MaxImageBytes
                ? new AssetCheck(true, null, KindImage, imageType, null)
                : AssetCheck.Fail($"Images can be at most {MaxImageBytes / 1048576} MB.");

        // SVG: extension hint, then it must actually parse as XML with the root element.
        if (ext == ".svg" || LooksLikeXml(data))
            return ValidateSvg(data);

        return AssetCheck.Fail("Unsupported file type. Upload a .glb model or a PNG, JPEG, WebP or SVG image.");
    }

    /// <summary>
    /// glTF 2.0 binary structure checks: the 12-byte header (magic, version, length),
    /// the chunk list (first chunk must be JSON), the JSON chunk must parse, and **every
    /// buffer/image must be self-contained** — a `data:` URI or no URI, never an external
    /// file reference.
    /// </summary>
    public static AssetCheck ValidateGlb(byte[] data)
    {
        if (data.Length > MaxModelBytes)
            return AssetCheck.Fail($"Models can be at most {MaxModelBytes / 1048576} MB.");
        if (data.Length < 20 || BinaryPrimitives.ReadUInt32LittleEndian(data) != GlbMagic)
            return AssetCheck.Fail("Not a binary glTF (.glb) file. The file must start with 'glTF'.");

        uint version = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4));
        if (version != 2)
            return AssetCheck.Fail($"glTF version {version} is not supported. Version 2 is required.");
        uint declaredLength = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(8));
        if (declaredLength != (uint)data.Length)
            return AssetCheck.Fail($"The GLB header declares {declaredLength} bytes but the file has {data.Length}. The file is truncated or corrupt.");

        // Chunks: 4-byte length, 4-byte type, payload. Find the JSON chunk.
        long pos = 12;
        int jsonStart = -1, jsonLength = 0;
        while (pos < data.Length)
        {
            if (pos + 8 > data.Length)
                return AssetCheck.Fail("The GLB file has a truncated chunk header.");
            uint length = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan((int)pos));
            uint type = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan((int)pos + 4));
            if (pos + 8 + length > data.Length)
                return AssetCheck.Fail("A GLB chunk extends past the end of the file.");
            if (jsonStart < 0)
            {
                if (type != ChunkJson)
                    return AssetCheck.Fail("The first GLB chunk must be the JSON chunk.");
                jsonStart = (int)pos + 8;
                jsonLength = (int)length;
            }
            pos += 8 + length;
        }
        if (jsonStart < 0)
            return AssetCheck.Fail("The GLB file has no JSON chunk.");

        var extensions = new List<string>();
        try
        {
            using var doc = JsonDocument.Parse(data.AsMemory(jsonStart, jsonLength), new JsonDocumentOptions { MaxDepth = 64 });
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return AssetCheck.Fail("The GLB JSON chunk is not a glTF object.");

            // No external dependencies — every buffers[].uri / images[].uri must be absent
            // or a self-contained data: URI.
            foreach (string section in new[] { "buffers", "images" })
            {
                if (!root.TryGetProperty(section, out var items) || items.ValueKind != JsonValueKind.Array) continue;
                foreach (var item in items.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object) continue;
                    if (!item.TryGetProperty("uri", out var uri)) continue;   // GLB-internal buffer
                    string u = uri.ValueKind == JsonValueKind.String ? uri.GetString() ?? "" : "";
                    if (!u.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                        return AssetCheck.Fail($"The model references an external file in {section}[] ('{Trunc(u, 80)}'). " +
                                               "Only self-contained .glb files (embedded buffers and textures) are accepted.");
                }
            }

            if (root.TryGetProperty("extensionsUsed", out var ext) && ext.ValueKind == JsonValueKind.Array)
                foreach (var e in ext.EnumerateArray())
                    if (e.ValueKind == JsonValueKind.String && extensions.Count < 100) extensions.Add(e.GetString()!);
        }
        catch (JsonException ex)
        {
            return AssetCheck.Fail("The GLB JSON chunk is not valid JSON: " + ex.Message);
        }
        // The JSON summary is small and fixed-shape.
        string meta = JsonSerializer.Serialize(new { extensionsUsed = extensions, vertices = (long?)null }, MetaJson);
        return new AssetCheck(true, null, KindModel, "model/gltf-binary", meta);
    }

    private static readonly JsonSerializerOptions MetaJson = new(JsonSerializerDefaults.Web);

    // ------------------------------------------------------------------ images

    private static string? DetectImage(byte[] d)
    {
        if (d.Length >= 8 && d[0] == 0x89 && d[1] == 0x50 && d[2] == 0x4E && d[3] == 0x47
                          && d[4] == 0x0D && d[5] == 0x0A && d[6] == 0x1A && d[7] == 0x0A)
            return "image/png";
        if (d.Length >= 3 && d[0] == 0xFF && d[1] == 0xD8 && d[2] == 0xFF)
            return "image/jpeg";
        // WebP: "RIFF" <4-byte size> "WEBP"
        if (d.Length >= 12 && StartsWith(d, "RIFF") && d[8] == 'W' && d[9] == 'E' && d[10] == 'B' && d[11] == 'P')
            return "image/webp";
        return null;
    }

    // ------------------------------------------------------------------ svg

    private static readonly Regex EventAttrInTag =
        new(@"<[^>]*[\s/""']on[a-z]+\s*=", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static AssetCheck ValidateSvg(byte[] data)
    {
        if (data.Length > MaxImageBytes)
            return AssetCheck.Fail($"Images can be at most {MaxImageBytes / 1048576} MB.");

        // Decode as (a BOM-stripped) UTF-8 text for the literal checks below.
        string text;
        using (var sr = new StreamReader(new MemoryStream(data), Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
            text = sr.ReadToEnd();
        string lower = text.ToLowerInvariant();
        string squashed = new(lower.Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c)).ToArray());

        // Literal rejects — the essential, layout-independent XSS defences.
        if (lower.Contains("<script"))
            return AssetCheck.Fail("The SVG contains a <script> element. Scripts are not allowed in images.");
        if (lower.Contains("<foreignobject"))
            return AssetCheck.Fail("The SVG contains a <foreignObject> element. Embedded HTML is not allowed.");
        if (EventAttrInTag.IsMatch(text))
            return AssetCheck.Fail("The SVG contains an event-handler attribute (on…=). Scripts are not allowed in images.");
        if (squashed.Contains("javascript:") || squashed.Contains("vbscript:"))
            return AssetCheck.Fail("The SVG contains a javascript: URL. Scripts are not allowed in images.");

        // Well-formedness + root element, parsed with external access disabled.
        try
        {
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true
            };
            using var ms = new MemoryStream(data);
            using var reader = XmlReader.Create(ms, settings);
            bool first = true;
            while (reader.Read())
            {
                if (reader.NodeType != XmlNodeType.Element)
                    continue;
                if (first)
                {
                    if (reader.LocalName != "svg")
                        return AssetCheck.Fail("Not an SVG image. The root element must be <svg>.");
                    first = false;
                }
                if (reader.LocalName.Equals("script", StringComparison.OrdinalIgnoreCase))
                    return AssetCheck.Fail("The SVG contains a <script> element. Scripts are not allowed in images.");
                if (reader.LocalName.Equals("foreignObject", StringComparison.OrdinalIgnoreCase))
                    return AssetCheck.Fail("The SVG contains a <foreignObject> element. Embedded HTML is not allowed.");
                if (!reader.HasAttributes) continue;

                while (reader.MoveToNextAttribute())
                {
                    if (reader.LocalName.StartsWith("on", StringComparison.OrdinalIgnoreCase))
                        return AssetCheck.Fail($"The SVG contains an event-handler attribute ({reader.LocalName}). Scripts are not allowed in images.");
                    string value = new(reader.Value.Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c)).ToArray());
                    if (value.Contains("javascript:", StringComparison.OrdinalIgnoreCase)
                        || value.Contains("vbscript:", StringComparison.OrdinalIgnoreCase)
                        || value.Contains("data:text/html", StringComparison.OrdinalIgnoreCase))
                        return AssetCheck.Fail("The SVG contains a script URL. Scripts are not allowed in images.");
                }
                reader.MoveToElement();
            }
            if (first)
                return AssetCheck.Fail("Not an SVG image. No <svg> element found.");
        }
        catch (XmlException ex)
        {
            // DTD processing prohibited turns billion-laughs-style payloads into an error here.
            return AssetCheck.Fail(ex.Message.Contains("DTD", StringComparison.OrdinalIgnoreCase)
                ? "SVG files with a DOCTYPE / entity declarations are not allowed."
                : "Not a valid SVG (XML) file: " + ex.Message);
        }
        return new AssetCheck(true, null, KindImage, "image/svg+xml", null);
    }

    // ------------------------------------------------------------------ helpers

    private static bool LooksLikeXml(byte[] d)
    {
        int i = 0;
        if (d.Length >= 3 && d[0] == 0xEF && d[1] == 0xBB && d[2] == 0xBF) i = 3;
        while (i < d.Length && i < 1024 && (d[i] == ' ' || d[i] == '\t' || d[i] == '\r' || d[i] == '\n')) i++;
        return i < d.Length && d[i] == '<';
    }

    private static bool StartsWith(byte[] d, string ascii)
    {
        if (d.Length < ascii.Length) return false;
        for (int i = 0; i < ascii.Length; i++)
            if (d[i] != (byte)ascii[i]) return false;
        return true;
    }

    private static string Trunc(string s, int max) => s.Length <= max ? s : s.Substring(0, max) + "…";
}
