/*
 * Exposes REST endpoints to list, upload, stream and delete binary assets kept as BLOBs in the
 * database. Upload reads the whole file into memory and hands it to AssetValidator, which supplies
 * the kind, content type and metadata JSON. It then stores the bytes with a SHA-256 hash and
 * writes an audit entry. Get uses that stored hash as the ETag and loads the blob only when the
 * client's cached copy does not match. Each action opens and disposes its own DbContext from the
 * factory. Upload and Delete need the Admin or Operator role.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;
using ModbusDatalogger.Server.Services;
using ModbusDatalogger.Licensing;

namespace ModbusDatalogger.Server.Controllers;

[ApiController]
[Route("api/assets")]
[Authorize]
[RequireAnyFeature(Feature.Hmi, Feature.Scada3d)]
public class AssetsController : ControllerBase
{
    /// <summary>
    /// Contexts come from a factory and are disposed per action with await using, so no tracked
    /// entity outlives a request.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IAuditLogService _audit;

    public AssetsController(IDbContextFactory<AppDbContext> dbFactory, IAuditLogService audit)
    {
        _dbFactory = dbFactory;
        _audit = audit;
    }

    // Metadata only — no BLOB in the payload. `kind` filters (model | image). A DTO projection (not tracked, not
    // the entity) keeps the BLOBs out of memory and out of the wire.
    [HttpGet]
    public async Task<ActionResult<ApiResponse<List<AssetDto>>>> List([FromQuery] string? kind)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var q = db.Assets.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(kind))
            q = q.Where(a => a.Kind == kind.Trim().ToLower());
        // Newest first by Id. The anonymous projection runs in SQL; mapping to AssetDto happens
        // after ToListAsync because ReadMeta is plain C# that parses the Meta JSON.
        var rows = await q.OrderByDescending(a => a.Id)
            .Select(a => new { a.Id, a.Name, a.Kind, a.ContentType, a.Size, a.CreatedAt, a.CreatedBy, a.Meta })
            .ToListAsync();
        return Ok(ApiResponse<List<AssetDto>>.Ok(rows.Select(a => new AssetDto
        {
            Id = a.Id, Name = a.Name, Kind = a.Kind, ContentType = a.ContentType, Size = a.Size,
            CreatedAt = a.CreatedAt, CreatedBy = a.CreatedBy, Meta = ReadMeta(a.Meta)
        }).ToList(), "Success"));
    }

    [HttpPost]
    [Authorize(Roles = "Admin,Operator")]
    [RequestSizeLimit(30_000_000)]   // GLB + multipart/form-data overhead
    [RequestFormLimits(MultipartBodyLengthLimit = 30_000_000)]
    public async Task<ActionResult<ApiResponse<AssetDto>>> Upload(IFormFile? file, [FromForm] string name)
    {
        // Validation failures return 200 with a Fail envelope rather than a 4xx status.
        if (file == null || file.Length == 0)
            return Ok(ApiResponse<AssetDto>.Fail("No file was uploaded (form field 'file')."));
        // 26,214,400 is 25 × 1024 × 1024, below the 30,000,000-byte request limit so the multipart
        // overhead still fits.
        if (file.Length > 26_214_400)
            return Ok(ApiResponse<AssetDto>.Fail("The file is too large (max 25 MB for models, 2 MB for images)."));

        byte[] data;
        await using (var stream = file.OpenReadStream())
        {
            // The buffer is presized to the file length. The int cast cannot overflow because the
            // length was capped just above, and the copy stops if the client aborts.
            using var ms = new MemoryStream((int)file.Length);
            await stream.CopyToAsync(ms, HttpContext.RequestAborted);
            data = ms.ToArray();
        }

        // The validator sees the name and all bytes. On success it fills Kind, ContentType and
        // MetaJson, used below; otherwise it fills Error.
        var check = AssetValidator.Validate(file.FileName, data);
        var userId = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "UNKNOWN";
        var userName = User.Identity?.Name ?? "Unknown";
        var ip = HttpContext.Connection.RemoteIpAddress?.ToString();
        // A nonblank form name wins over the uploaded file name; either is passed through
        // CleanName.
        var cleanName = CleanName(string.IsNullOrWhiteSpace(name) ? file.FileName : name);
        if (!check.Ok)
        {
            // Rejections are audited with no entity id, since nothing was stored.
            await _audit.LogAsync(userId, userName, $"Asset Upload REJECTED: {cleanName}", "Config", "Asset", null, null, null, ip, check.Error);
            return Ok(ApiResponse<AssetDto>.Fail(check.Error!));
        }

        var asset = new Asset
        {
            Name = cleanName,
            Kind = check.Kind!,
            ContentType = check.ContentType!,
            Size = data.Length,
            // Integrity checksum of the asset.
            Sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).ToLowerInvariant(),
            Data = data,
            Meta = check.MetaJson,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = userName.Length > 100 ? userName[..100] : userName
        };
        await using var db = await _dbFactory.CreateDbContextAsync();
        db.Assets.Add(asset);
        await db.SaveChangesAsync();
        // asset.Id is only known here because SaveChangesAsync assigned it.
        await _audit.LogAsync(userId, userName, $"Asset Uploaded: {asset.Name}", "Config", "Asset", asset.Id.ToString(),
            null, null, ip, $"{asset.Kind} {asset.ContentType}, {asset.Size} bytes, SHA-256 {asset.Sha256}");
        return Ok(ApiResponse<AssetDto>.Ok(ToDto(asset), "Asset uploaded"));
    }

    // Streams the blob with the asset's content type. Inert-serving headers: no-sniff so a .glb can never be
    // executed as HTML, and a constant ETag — assets are immutable (no update endpoint; Delete → Upload is the
    // remove-and-replace).
    [HttpGet("{id:int}")]
    public async Task<IActionResult> Get(int id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var meta = await db.Assets.AsNoTracking().Where(a => a.Id == id)
            .Select(a => new { a.ContentType, a.Sha256 })
            .FirstOrDefaultAsync();
        if (meta == null) return NotFound(ApiResponse.Fail("Asset not found"));

        // The ETag is the stored hash wrapped in double quotes, as entity tags require.
        var etag = $"\"{meta.Sha256}\"";
        var h = Response.Headers;
        h.ETag = etag;
        h.CacheControl = "private, max-age=86400";
        h.XContentTypeOptions = "nosniff";
        // Belt-and-braces: even if a .glb ever masqueraded as text/html and was navigated to, its scripts cannot run.
        h.ContentSecurityPolicy = "default-src 'none'; style-src 'unsafe-inline'; img-src data:; sandbox";
        // If-None-Match may hold a comma-separated list, and each tag is matched as the exact tag,
        // its weak W/ form, or *. For example, with etag "ab" the header W/"ab", "cd" yields 304.
        // The headers above are already set, so the 304 carries them too.
        if (Request.Headers.IfNoneMatch.Any(v => v != null &&
                v.Split(',').Any(t => t.Trim() is var tag && (tag == etag || tag == "W/" + etag || tag == "*"))))
            return StatusCode(304);

        // Only the Data column is read, and only after the conditional check, so a 304 never loads
        // the blob.
        var data = await db.Assets.AsNoTracking().Where(a => a.Id == id).Select(a => a.Data).FirstAsync();
        return File(data, meta.ContentType);
    }

    [HttpDelete("{id:int}")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse>> Delete(int id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The entity is loaded tracked, as Remove requires, and it keeps Name, Kind and Sha256
        // available for the audit after deletion.
        var asset = await db.Assets.FirstOrDefaultAsync(a => a.Id == id);
        if (asset == null) return NotFound(ApiResponse.Fail("Asset not found"));
        db.Assets.Remove(asset);
        await db.SaveChangesAsync();
        await _audit.LogAsync(User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "UNKNOWN", User.Identity?.Name ?? "Unknown",
            $"Asset Deleted: {asset.Name}", "Config", "Asset", id.ToString(), null, null, HttpContext.Connection.RemoteIpAddress?.ToString(),
            $"{asset.Kind}, SHA-256 {asset.Sha256}");
        return Ok(ApiResponse.Ok("Asset deleted"));
    }

    /// <summary>
    /// Web defaults give camelCase names with case-insensitive matching when reading Meta.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private static AssetDto ToDto(Asset a) => new()
    {
        Id = a.Id, Name = a.Name, Kind = a.Kind, ContentType = a.ContentType, Size = a.Size,
        CreatedAt = a.CreatedAt, CreatedBy = a.CreatedBy, Meta = ReadMeta(a.Meta)
    };

    /// <summary>
    /// Returns null for blank or malformed JSON, so a bad Meta value cannot fail a listing.
    /// </summary>
    private static AssetMetaDto? ReadMeta(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<AssetMetaDto>(json, Json); }
        catch (JsonException) { return null; }
    }

    private static string CleanName(string raw)
    {
        // Backslashes become slashes so GetFileName strips Windows-style folders on any OS, e.g.
        // "C:\models\pump.glb" gives "pump.glb".
        var n = Path.GetFileName((raw ?? "").Replace('\\', '/')).Trim();
        n = new string(n.Where(c => !char.IsControl(c)).ToArray());
        // Control characters are removed first. A name left empty falls back to "asset", and
        // longer names are cut to 200 characters.
        if (n.Length == 0) n = "asset";
        return n.Length <= 200 ? n : n[..200];
    }
}
