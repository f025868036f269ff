using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services;

/// <summary>
/// Electronic signatures (21 CFR Part 11 style): a guarded action carries the signer's
/// password in <c>X-ESign-Password</c> and the meaning/reason in <c>X-ESign-Reason</c>.
/// The policy (<see cref="SecuritySettings.RequireESignature"/>) lives in the system database;
/// the signature records live in the project database beside what they sign.
/// </summary>
public sealed class ESignatureService(
    IDbContextFactory<SystemDbContext> system, AppDbContext db,
    UserManager<ApplicationUser> users, IAuditLogService audit) : IESignatureService
{
    public const string PasswordHeader = "X-ESign-Password";
    public const string ReasonHeader = "X-ESign-Reason";

    public async Task<SecuritySettings> GetSettingsAsync()
    {
        await using var sys = await system.CreateDbContextAsync();
        return await sys.SecuritySettings.AsNoTracking().FirstOrDefaultAsync() ?? new SecuritySettings();
    }

    public async Task<SecuritySettings> SaveSettingsAsync(bool requireESignature, string userId, string userName, string ip)
    {
        await using var sys = await system.CreateDbContextAsync();
        var s = await sys.SecuritySettings.FirstOrDefaultAsync();
        if (s == null) sys.SecuritySettings.Add(s = new SecuritySettings());
        var before = s.RequireESignature;
        s.RequireESignature = requireESignature;
        s.UpdatedAt = DateTime.UtcNow;
        await sys.SaveChangesAsync();
        await audit.LogAsync(userId, userName, "E-Signature Policy Changed", "Security", "SecuritySettings", "1",
            $"RequireESignature={before}", $"RequireESignature={requireESignature}", ip);
        return s;
    }

    /// <summary>When the policy requires it, re-checks the signer's password. The second
    /// element is the signer's stated reason ("" when none was needed or given).</summary>
    public async Task<(bool ok, string signerId, string message)> VerifyAsync(HttpContext context)
    {
        if (!(await GetSettingsAsync()).RequireESignature) return (true, "", "");
        var (ok, message) = await VerifySignerAsync(context);
        return ok ? (true, Reason(context), "") : (false, "", message);
    }

    /// <summary>Always re-checks the signed-in user's password, whatever the policy.</summary>
    public async Task<(bool ok, string message)> VerifySignerAsync(HttpContext context)
    {
        var (user, message) = await SignerAsync(context);
        return (user != null, message);
    }

    /// <summary>Applies a signature to a record when the policy requires one, or always when
    /// <paramref name="always"/> is set (the act itself is a signing act).</summary>
    public async Task<(bool ok, ElectronicSignature signRow, string message)> SignAsync(HttpContext context,
        string recordType, string recordId, string meaning, string recordHash, bool always)
    {
        if (!always && !(await GetSettingsAsync()).RequireESignature) return (true, null!, "");
        var (user, message) = await SignerAsync(context);
        if (user == null) return (false, null!, message);
        var row = new ElectronicSignature
        {
            RecordType = recordType, RecordId = recordId, Meaning = meaning,
            UserId = user.Id, UserName = user.UserName ?? "", FullName = user.DisplayName,
            Reason = Reason(context), RecordHash = recordHash, SignedAtUtc = DateTime.UtcNow,
        };
        db.ElectronicSignatures.Add(row);
        await db.SaveChangesAsync();
        await audit.LogAsync(user.Id, row.UserName, $"E-Signed: {meaning}", "Security", recordType, recordId,
            null, recordHash, context.Connection.RemoteIpAddress?.ToString(), row.Reason);
        return (true, row, "");
    }

    private async Task<(ApplicationUser? user, string message)> SignerAsync(HttpContext context)
    {
        var user = await users.GetUserAsync(context.User);
        if (user == null) return (null, "Sign in to sign electronically.");
        var password = context.Request.Headers[PasswordHeader].ToString();
        if (string.IsNullOrEmpty(password))
            return (null, "Electronic signature required: confirm with your password.");
        if (await users.IsLockedOutAsync(user)) return (null, "Account is locked. Try again later.");
        if (!await users.CheckPasswordAsync(user, password))
        {
            await users.AccessFailedAsync(user);
            return (null, "Password incorrect: the signature was not applied.");
        }
        return (user, "");
    }

    private static string Reason(HttpContext context) => context.Request.Headers[ReasonHeader].ToString().Trim();
}
