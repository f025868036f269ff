using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using ModbusDatalogger.Server.Data;

namespace ModbusDatalogger.Server.Services;

/// <summary>
/// The "ApiKey" scheme: an integration sends its key in the X-Api-Key header; the key's
/// SHA-256 is looked up among the enabled keys and the request runs as the key's name and role.
/// </summary>
public sealed class ApiKeyAuthHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder,
    IDbContextFactory<SystemDbContext> dbFactory) : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string HeaderName = "X-Api-Key";

    /// <summary>Lower-case hex SHA-256 of the raw key: all that is stored.</summary>
    public static string Hash(string rawKey) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(rawKey))).ToLowerInvariant();

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (!Request.Headers.TryGetValue(HeaderName, out var values) || string.IsNullOrWhiteSpace(values.ToString()))
            return AuthenticateResult.NoResult();
        var hash = Hash(values.ToString().Trim());
        await using var db = await dbFactory.CreateDbContextAsync();
        var key = await db.ApiKeys.FirstOrDefaultAsync(k => k.KeyHash == hash && k.Enabled);
        if (key == null) return AuthenticateResult.Fail("Invalid API key.");
        key.LastUsedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
        var identity = new ClaimsIdentity(
        [
            new Claim(ClaimTypes.NameIdentifier, "apikey:" + key.Id),
            new Claim(ClaimTypes.Name, key.Name),
            new Claim(ClaimTypes.Role, key.Role),
        ], Scheme.Name);
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name));
    }

    /// <summary>Answers 401 only to a request that sent a key; otherwise the cookie scheme's
    /// challenge (401 for the API, the login page for the browser) stands.</summary>
    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
        => Request.Headers.ContainsKey(HeaderName) ? base.HandleChallengeAsync(properties) : Task.CompletedTask;
}
