/*
 * Serves license endpoints under api/license. Any authenticated user can read the status, while
 * Admin-role users can activate a key or request a transfer. Activation passes the key to the
 * license service and counts as a success only when both the key check and the resulting status
 * agree. On success it writes audit and diagnostic entries, invalidates the feature gate and asks
 * polling to restart. A transfer request is audited and returned to the caller as a downloadable
 * JSON file.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Services;
using System.Security.Claims;

namespace ModbusDatalogger.Server.Controllers;

[ApiController]
[Route("api/license")]
[Authorize]
[RuntimeOperation]
public class LicenseController : ControllerBase
{
    private readonly ILicenseService _license;
    private readonly IPollingControlService _polling;
    private readonly IAuditLogService _audit;
    private readonly IDiagnosticsService _diagnostics;
    /// <summary>
    /// Activate invalidates the gate and then asks _polling for a restart, and does so only after a
    /// successful activation.
    /// </summary>
    private readonly IFeatureGate _gate;

    public LicenseController(ILicenseService license, IPollingControlService polling,
        IAuditLogService audit, IDiagnosticsService diagnostics, IFeatureGate gate)
    {
        _license = license;
        _polling = polling;
        _audit = audit;
        _diagnostics = diagnostics;
        _gate = gate;
    }

    /// <summary>Current license status (any authenticated user — surfaced in the UI).</summary>
    [HttpGet("status")]
    public async Task<ActionResult<ApiResponse<LicenseStatusDto>>> GetStatus()
    {
        var status = await _license.GetStatusAsync();
        return Ok(ApiResponse<LicenseStatusDto>.Ok(status));
    }

    /// <summary>
    /// Activate a license key. On success the write gate is re-armed and
    /// acquisition is restarted.
    /// </summary>
    [HttpPost("activate")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse<LicenseStatusDto>>> Activate([FromBody] ActivateLicenseRequest request)
    {
        // Missing claims fall back to placeholder strings, so the audit entry always has a user id
        // and a name. The IP may still be null.
        var userId = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "UNKNOWN";
        var userName = User.Identity?.Name ?? "Unknown";
        var ip = HttpContext.Connection.RemoteIpAddress?.ToString();

        // Check the submitted key itself.
        var check = _license.CheckKey(request.LicenseKey);

        // ActivateAsync runs whatever CheckKey returned. Success needs check.IsValid and
        // status.Licensed together, so if either one is false the request takes the failure path,
        // which returns 200 with Success false and the status message.
        var status = await _license.ActivateAsync(request.LicenseKey, userId, userName, ip);

        if (check.IsValid && status.Licensed)
        {
            await _audit.LogAsync(userId, userName, "License Activated", "Config", null, null, null, null, ip,
                $"License key {status.LicenseKeyMasked} activated");
            await _diagnostics.LogAsync("Info", "System", "License activated",
                $"{userName} activated a license key", null);

            // Re-arm the write gate and let acquisition restart immediately.
            _gate.Invalidate();
            _polling.RequestRestart();

            return Ok(ApiResponse<LicenseStatusDto>.Ok(status, "License activated. Logging resumed."));
        }

        // The entered key could not be activated.
        return Ok(new ApiResponse<LicenseStatusDto> { Success = false, Message = status.Message, Data = status });
    }

    /// <summary>
    /// Record that an administrator needs their activation key reissued for this PC
    /// and download the resulting request token as a JSON file.
    /// </summary>
    [HttpPost("transfer-request")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> TransferRequest([FromBody] LicenseTransferRequest request)
    {
        var userName = User.Identity?.Name ?? "Unknown";
        // The returned token's serial and MAC fields can be null, which is why the audit detail
        // substitutes "-" for each missing value.
        var dto = await _license.CreateTransferRequestAsync(userName, request.Reason);

        await _audit.LogAsync(
            User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "UNKNOWN", userName,
            "License Transfer Requested", "Config", null, null, null, null,
            HttpContext.Connection.RemoteIpAddress?.ToString(),
            $"Serial {dto.LicenseSerial?.ToString() ?? "-"}, {dto.OldMac ?? "-"} -> {dto.NewMac ?? "-"} on {dto.MachineName}");

        // Web defaults give camelCase property names, and indentation keeps the downloaded file
        // readable. The raw bytes are returned as a file rather than wrapped in ApiResponse.
        var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(dto,
            new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web) { WriteIndented = true });
        // A null serial gives a name such as licence-transfer-unlicensed-yyyyMMdd.json, where the
        // date part is today's UTC date.
        var fileName = $"licence-transfer-{dto.LicenseSerial?.ToString() ?? "unlicensed"}-{DateTime.UtcNow:yyyyMMdd}.json";
        return File(bytes, "application/json", fileName);
    }
}
