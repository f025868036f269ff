using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ModbusDatalogger.Licensing;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;
using ModbusDatalogger.Server.Services;
using ModbusDatalogger.Server.Workers;

namespace ModbusDatalogger.Server.Controllers;

[ApiController]
[Route("api/notifications")]
[Authorize]
[RequireFeature(Feature.Notifications)]
public class NotificationsController : ControllerBase
{
    private readonly INotificationService _notifications;

    public NotificationsController(INotificationService notifications)
    {
        _notifications = notifications;
    }

    // -----------------------------------------------------------------
    // Settings. Viewing them is admin-only, like the rest of this page.
    // -----------------------------------------------------------------

    [HttpGet("settings")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse<NotificationSettings>>> GetSettings()
    {
        var settings = await ((NotificationService)_notifications).GetSettingsForClientAsync();
        return Ok(ApiResponse<NotificationSettings>.Ok(settings));
    }

    [HttpPut("settings")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse<NotificationSettings>>> SaveSettings(
        [FromBody] NotificationSettings settings)
    {
        var userId = User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "UNKNOWN";
        var userName = User.Identity?.Name ?? "Unknown";
        var ip = HttpContext.Connection.RemoteIpAddress?.ToString();

        var saved = await _notifications.SaveSettingsAsync(settings, userId, userName, ip);
        return Ok(ApiResponse<NotificationSettings>.Ok(saved, "Notification settings saved"));
    }

    /// <summary>
    /// Send one test message down the named channel ("email" / "whatsapp").
    /// </summary>
    [HttpPost("test/{channel}")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse>> SendTest(string channel)
    {
        var (ok, message) = await _notifications.SendTestAsync(channel);
        return Ok(ok ? ApiResponse.Ok(message) : ApiResponse.Fail(message));
    }

    /// <summary>
    /// The WhatsApp pairing QR for the page to display. An OK result with a null
    /// code means no code is available yet.
    /// </summary>
    [HttpGet("whatsapp/qr")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse<WhatsAppQrDto>>> GetWhatsAppQr()
    {
        var (ok, code, message) = await _notifications.GetWhatsAppQrAsync();
        if (!ok)
            return Ok(ApiResponse<WhatsAppQrDto>.Fail(message));

        return Ok(ApiResponse<WhatsAppQrDto>.Ok(new WhatsAppQrDto
        {
            QrBase64 = code,
            Message = message
        }));
    }

    /// <summary>
    /// Live WhatsApp status; an empty status is returned when none is available.
    /// </summary>
    [HttpGet("whatsapp/status")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse<WhatsAppStatusResult>>> GetWhatsAppStatus()
    {
        var status = await _notifications.GetWhatsAppStatusAsync();
        return Ok(ApiResponse<WhatsAppStatusResult>.Ok(status ?? new WhatsAppStatusResult()));
    }

    /// <summary>
    /// Unlink this server's WhatsApp account.
    /// </summary>
    [HttpPost("whatsapp/logout")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse>> LogoutWhatsApp()
    {
        var ok = await _notifications.LogoutWhatsAppAsync();
        return Ok(ok
            ? ApiResponse.Ok("WhatsApp unlinked")
            : ApiResponse.Fail("Failed to unlink WhatsApp"));
    }
}
