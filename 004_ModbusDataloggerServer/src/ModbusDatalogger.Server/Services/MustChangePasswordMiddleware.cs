using Microsoft.AspNetCore.Identity;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services;

/// <summary>
/// A signed-in user who must change the password (the first admin, a new user) can reach only
/// the sign-in endpoints until it is changed.
/// </summary>
public sealed class MustChangePasswordMiddleware(RequestDelegate next)
{
    private static readonly string[] Allowed = ["/api/auth/change-password", "/api/auth/me", "/api/auth/logout"];

    public async Task InvokeAsync(HttpContext context, UserManager<ApplicationUser> users)
    {
        var path = context.Request.Path;
        if (context.User.Identity?.IsAuthenticated == true && path.StartsWithSegments("/api")
            && !Allowed.Any(a => path.StartsWithSegments(a))
            && await users.GetUserAsync(context.User) is { MustChangePassword: true })
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            await context.Response.WriteAsJsonAsync(ApiResponse.Fail("You must change your password before continuing."));
            return;
        }
        await next(context);
    }
}
