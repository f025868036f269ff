/*
 * Serves OEE settings and status over HTTP, handing all work to the injected IOeeService and
 * wrapping each result in ApiResponse. Every route needs an authenticated user and the licensed
 * OEE feature, and saving also requires the Admin or Operator role.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ModbusDatalogger.Licensing;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Controllers;

[ApiController]
[Route("api/oee")]
[Authorize]
[Licensing.RequireFeature(Feature.Oee)]
public class OeeController : ControllerBase
{
    private readonly IOeeService _oee;

    public OeeController(IOeeService oee) => _oee = oee;

    [HttpGet("settings")]
    public async Task<ActionResult<ApiResponse<OeeSettings>>> GetSettings()
        => Ok(ApiResponse<OeeSettings>.Ok(await _oee.GetSettingsAsync()));

    [HttpPut("settings")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse<OeeSettings>>> SaveSettings([FromBody] OeeSettings settings)
    {
        // Missing claims fall back to placeholder names, so the service always gets non-null user
        // strings; ip may still be null.
        var userId = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier) ?? "UNKNOWN";
        var userName = User.Identity?.Name ?? "Unknown";
        var ip = HttpContext.Connection.RemoteIpAddress?.ToString();

        var saved = await _oee.SaveSettingsAsync(settings, userId, userName, ip);
        return Ok(ApiResponse<OeeSettings>.Ok(saved, "OEE settings saved"));
    }

    /// <summary>
    /// With no query value the window is 8 hours; ?hours=24 passes 24 straight to ComputeAsync.
    /// </summary>
    [HttpGet("status")]
    public async Task<ActionResult<ApiResponse<OeeStatusDto>>> GetStatus([FromQuery] int hours = 8)
        => Ok(ApiResponse<OeeStatusDto>.Ok(await _oee.ComputeAsync(hours)));
}
