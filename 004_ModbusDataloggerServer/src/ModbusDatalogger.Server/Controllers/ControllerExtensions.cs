/*
 * Helpers that build a UserContext from the current request and turn ServiceResult values into
 * HTTP responses with an ApiResponse body.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Controllers;

public static class ControllerExtensions
{
    /// <summary>
    /// An empty or null signReason is stored as null, so later code only has to test for null.
    /// </summary>
    public static UserContext UserContext(this ControllerBase c, string? signReason = null) =>
        new(c.User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier) ?? "UNKNOWN",
            c.User.Identity?.Name ?? "Unknown",
            c.HttpContext.Connection.RemoteIpAddress?.ToString(),
            string.IsNullOrEmpty(signReason) ? null : signReason);

    /// <summary>
    /// A success is always answered with 200, whatever r.Status holds; a failure uses r.Status as
    /// the HTTP code.
    /// </summary>
    public static ActionResult ToResult(this ControllerBase c, ServiceResult r) =>
        c.StatusCode(r.Success ? 200 : r.Status,
            r.Success ? ApiResponse.Ok(r.Message) : ApiResponse.Fail(r.Message));

    public static ActionResult ToResult<T>(this ControllerBase c, ServiceResult<T> r) =>
        c.StatusCode(r.Success ? 200 : r.Status,
            r.Success ? ApiResponse<T>.Ok(r.Data!, r.Message) : ApiResponse<T>.Fail(r.Message));
}
