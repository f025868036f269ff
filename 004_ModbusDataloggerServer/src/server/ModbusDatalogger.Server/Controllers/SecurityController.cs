using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Controllers;

/// <summary>
/// Global security settings: read the current e-signature setting and toggle it on/off.
/// Any authenticated user can read the setting (Monitor pages need to know whether signing
/// is required); only Admin can write it.
/// </summary>
[ApiController]
[Route("api/security")]
[Authorize]
public class SecurityController : ControllerBase
{
    private readonly IESignatureService _esign;

    public SecurityController(IESignatureService esign)
    {
        _esign = esign;
    }

    /// <summary>Current security settings (RequireESignature flag).</summary>
    [HttpGet("settings")]
    public async Task<ActionResult<ApiResponse<SecuritySettings>>> GetSettings()
    {
        SecuritySettings s = await _esign.GetSettingsAsync();
        return Ok(ApiResponse<SecuritySettings>.Ok(s, "Success"));
    }

    /// <summary>Toggle e-signature enforcement on/off (Admin only).</summary>
    [HttpPut("settings")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse<SecuritySettings>>> SaveSettings(
        [FromBody] SecuritySettings settings)
    {
        string userId = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier) ?? "UNKNOWN";
        string username = User.Identity?.Name ?? "Unknown";
        string? ip = HttpContext.Connection.RemoteIpAddress?.ToString();
        SecuritySettings saved = await _esign.SaveSettingsAsync(settings.RequireESignature, userId, username, ip);
        string label = saved.RequireESignature
            ? "E-signature is now required for control actions."
            : "E-signature requirement disabled.";
        return Ok(ApiResponse<SecuritySettings>.Ok(saved, label));
    }
}
