/*
 * Handles web-push notification subscriptions for the alarms feature, behind sign-in, the Alarms
 * feature gate and the runtime-operation attribute. A client fetches the server's push public key
 * and registers a device under the caller's id and name along with the browser user agent. A
 * device is unsubscribed by its endpoint, scoped to the caller's id. A test message goes to the
 * caller's own devices, and admins can list every subscription. All storage and delivery is
 * delegated to IWebPushService.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ModbusDatalogger.Licensing;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Services;
using System.Security.Claims;

namespace ModbusDatalogger.Server.Controllers;

[ApiController]
[Route("api/push")]
[Authorize]
[RequireFeature(Feature.Alarms)]
[RuntimeOperation]
public class PushController : ControllerBase
{
    private readonly IWebPushService _push;
    private readonly IAuditLogService _audit;

    public PushController(IWebPushService push, IAuditLogService audit)
    {
        _push = push;
        _audit = audit;
    }

    private string UserId => User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "UNKNOWN";
    private string UserName => User.Identity?.Name ?? "Unknown";

    /// <summary>
    /// Any signed-in user may read the public key, since a device needs it before it can be
    /// registered with Subscribe.
    /// </summary>
    [HttpGet("public-key")]
    public async Task<ActionResult<ApiResponse<string>>> PublicKey()
    {
        var key = await _push.GetPublicKeyAsync();
        return Ok(ApiResponse<string>.Ok(key));
    }

    /// <summary>Register the calling user's device / browser for notifications.</summary>
    [HttpPost("subscribe")]
    public async Task<ActionResult<ApiResponse>> Subscribe([FromBody] PushSubscribeRequest req)
    {
        try
        {
            // The user agent is stored with the subscription, and the calling user comes from the
            // claims, never from the request body.
            await _push.SubscribeAsync(req, UserId, UserName, Request.Headers.UserAgent.ToString());

            // The audit entry is written only after SubscribeAsync returns without throwing, and
            // it records the requested minimum priority.
            await _audit.LogAsync(UserId, UserName, "Push Notifications Enabled", "Config", "PushSubscription",
                null, null, null, HttpContext.Connection.RemoteIpAddress?.ToString(), $"min priority {req.MinPriority}");

            return Ok(ApiResponse.Ok("Push notifications enabled on this device"));
        }
        catch (ArgumentException ex)
        {
            return Ok(ApiResponse.Fail(ex.Message)); // invalid endpoint is user-fixable, not a server fault
        }
    }

    /// <summary>Stop notifications on this device. Unsubscribing one's own device only.</summary>
    [HttpPost("unsubscribe")]
    public async Task<ActionResult<ApiResponse>> Unsubscribe([FromBody] PushSubscribeRequest req)
    {
        // Passing the caller's id limits removal to that user's own subscription. This action
        // writes no audit entry and catches no exceptions.
        await _push.UnsubscribeAsync(req.Endpoint, UserId);
        return Ok(ApiResponse.Ok("Push notifications disabled on this device"));
    }

    /// <summary>Send a test notification to the calling user's own subscribed devices.</summary>
    [HttpPost("test")]
    public async Task<ActionResult<ApiResponse>> Test()
    {
        // Sends at "Critical" priority with "/alarms" as its target, and returns the count of
        // devices reached and the count that failed.
        var (sent, failed) = await _push.SendAsync(
            "Torroria SENTRIQ", "Test notification from " + Environment.MachineName,
            "Critical", "/alarms", "test", UserId);

        // With 2 sent and 1 failed the message is "Test push sent to 2 device(s), 1 failed". With
        // 0 sent it is a failure, worded by whether any delivery failed (0 failed means no
        // subscribed devices).
        return Ok(sent > 0
            ? ApiResponse.Ok($"Test push sent to {sent} device(s){(failed > 0 ? $", {failed} failed" : "")}")
            : ApiResponse.Fail(failed > 0 ? "Push delivery failed. See Diagnostics." : "No subscribed devices for your account."));
    }

    /// <summary>Admin: all subscribed devices across users.</summary>
    [HttpGet("subscriptions")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse<List<PushSubscriptionInfoDto>>>> Subscriptions()
    {
        // No user filter is passed here, and the class-level checks still apply on top of the
        // Admin role.
        var list = await _push.GetSubscriptionsAsync();
        return Ok(ApiResponse<List<PushSubscriptionInfoDto>>.Ok(list));
    }
}
