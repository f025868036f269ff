/*
 * Admin-only endpoints list, create and delete the server's API keys, held in the system database.
 * Each action opens its own short-lived context from the factory and disposes of it before
 * returning. Create and delete save their change first, then write an audit entry with the
 * caller's identity and remote IP. Creation generates a random secret and stores only its hash and
 * a short prefix. The listing returns metadata that has no hash field.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Licensing;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;
using ModbusDatalogger.Server.Services;
using System.Security.Cryptography;
using System.Security.Claims;

namespace ModbusDatalogger.Server.Controllers;

/// <summary>
/// Manages the server's own API keys: scoped, revocable credentials for external systems to call
/// the existing REST API. Admin-only. The raw key is returned exactly once at creation and never stored.
/// </summary>
[ApiController]
[Route("api/apikeys")]
[Authorize(Roles = "Admin")]
[RequireFeature(Feature.Api)]
public class ApiKeysController : ControllerBase
{
    /// <summary>
    /// The factory gives each action a fresh context, so no tracked entities carry over between
    /// requests.
    /// </summary>
    private readonly IDbContextFactory<SystemDbContext> _dbFactory;
    private readonly IAuditLogService _audit;

    public ApiKeysController(IDbContextFactory<SystemDbContext> dbFactory, IAuditLogService audit)
    {
        _dbFactory = dbFactory;
        _audit = audit;
    }

    /// <summary>One key's metadata. The raw key itself is never available after creation.</summary>
    public record ApiKeyInfo(int Id, string Name, string Prefix, string Role, bool Enabled,
        DateTime CreatedAt, DateTime? LastUsedAt);

    public record CreateKeyRequest(string Name, string Role);
    public record CreatedKey(int Id, string Name, string Key, string Role);

    [HttpGet]
    public async Task<ActionResult<ApiResponse<List<ApiKeyInfo>>>> GetAll()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The query selects straight into ApiKeyInfo, so KeyHash is never loaded or sent.
        // AsNoTracking fits because nothing is modified.
        var keys = await db.ApiKeys.AsNoTracking().OrderBy(k => k.Name)
            .Select(k => new ApiKeyInfo(k.Id, k.Name, k.Prefix, k.Role, k.Enabled, k.CreatedAt, k.LastUsedAt))
            .ToListAsync();
        return Ok(ApiResponse<List<ApiKeyInfo>>.Ok(keys, "Success"));
    }

    [HttpPost]
    public async Task<ActionResult<ApiResponse<CreatedKey>>> Create([FromBody] CreateKeyRequest request)
    {
        // Validation failures come back as HTTP 200 with a Fail payload, so clients must check the
        // body rather than the status code. A null name is rejected here too.
        if (string.IsNullOrWhiteSpace(request.Name))
            return Ok(ApiResponse<CreatedKey>.Fail("Name is required."));

        // Admin and Operator are kept as requested; an unrecognised or absent role falls back
        // to Viewer (the least privileged).
        var role = request.Role is "Admin" or "Operator" ? request.Role : "Viewer";

        // 160-bit random secret, lower-case hex.
        var raw = "pxk_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();

        await using var db = await _dbFactory.CreateDbContextAsync();
        // The 20 random bytes become 40 hex characters, giving a 44-character key. Prefix is
        // "pxk_" plus the first four hex characters, for example "pxk_3fa9". This lets a key be
        // recognised in listings without exposing the secret.
        var key = new ApiKey
        {
            Name = request.Name.Trim(),
            KeyHash = ApiKeyAuthHandler.Hash(raw),
            Prefix = raw[..8],
            Role = role,
            Enabled = true
        };
        db.ApiKeys.Add(key);
        // Saving before the audit call gives key.Id its stored value, which the audit entry
        // records.
        await db.SaveChangesAsync();

        // Fallback values keep the audit call working when the name-identifier or name claim is
        // absent.
        var performerId = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "UNKNOWN";
        var performerName = User.Identity?.Name ?? "Unknown";
        await _audit.LogAsync(performerId, performerName, $"API Key Created: {key.Name}", "Config",
            "ApiKey", key.Id.ToString(), null, null, HttpContext.Connection.RemoteIpAddress?.ToString(),
            $"role {role}, prefix {key.Prefix}");

        // The raw key is returned only here.
        return Ok(ApiResponse<CreatedKey>.Ok(new CreatedKey(key.Id, key.Name, raw, role),
            "Key created. Copy it now; it will not be shown again."));
    }

    [HttpDelete("{id:int}")]
    public async Task<ActionResult<ApiResponse>> Delete(int id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var key = await db.ApiKeys.FirstOrDefaultAsync(k => k.Id == id);
        if (key is null) return Ok(ApiResponse.Fail("Key not found."));

        // Revocation deletes the row outright instead of clearing Enabled. The loaded entity still
        // supplies the name for the audit message afterwards.
        db.ApiKeys.Remove(key);
        await db.SaveChangesAsync();

        var performerId = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "UNKNOWN";
        var performerName = User.Identity?.Name ?? "Unknown";
        await _audit.LogAsync(performerId, performerName, $"API Key Revoked: {key.Name}", "Config",
            "ApiKey", id.ToString(), null, null, HttpContext.Connection.RemoteIpAddress?.ToString(), null);

        return Ok(ApiResponse.Ok("Key revoked."));
    }
}
