/*
 * Exposes authenticated HTTP endpoints for storage housekeeping: reporting usage, purging by
 * retention, compacting, taking and listing backups, staging a restore, and restarting the host.
 * Handlers that need the stored policy or record counts create their own short-lived database
 * context from the injected factory. The real work is handed to the rotation, backup, historian
 * and e-signature services. Every mutating endpoint is limited to the Admin role and writes an
 * audit entry naming the caller. Purge and restore first require a verified e-signature and return
 * a failed response without acting when it is missing.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Historian;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Controllers;

[ApiController]
[Route("api/storage")]
[Authorize]
public class StorageController : ControllerBase
{
    /// <summary>
    /// The rotation service handles both purging and VACUUM, so the purge and vacuum endpoints both
    /// report the file size it returns.
    /// </summary>
    private readonly IDataRotationService _rotation;
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IAuditLogService _audit;
    private readonly IDiagnosticsService _diagnostics;

    public StorageController(
        IDataRotationService rotation,
        IDbContextFactory<AppDbContext> dbFactory,
        IAuditLogService audit,
        IDiagnosticsService diagnostics)
    {
        _rotation = rotation;
        _dbFactory = dbFactory;
        _audit = audit;
        _diagnostics = diagnostics;
    }

    /// <summary>Current database size vs. the configured maximum.</summary>
    [HttpGet("stats")]
    public async Task<ActionResult<ApiResponse<StorageStatsDto>>> GetStats([FromServices] HistorianStore historian)
    {
        // A fresh context per request, disposed when the method ends; the policy is read without
        // tracking because it is only displayed here.
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The first row is treated as the single policy; with no row, the figures below fall back
        // to 0 days, a 0 MB limit and auto-rotate off.
        var policy = await db.StoragePolicies.AsNoTracking().FirstOrDefaultAsync();

        // Measured data now lives in the compressed historian files, not in the database,
        // so the governed storage figures come from the historian store.
        var summary = await historian.GetSummaryAsync();
        // Bytes to MB, rounded to two places; for example, 5,242,880 bytes gives 5.0.
        var historianMb = Math.Round(summary.UsedBytes / (1024.0 * 1024.0), 2);
        var maxMb = policy?.MaxDatabaseSizeMb ?? 0;

        // With a limit of 0 (unset or no policy), the percentage is reported as 0 instead of
        // dividing by zero; for example, 250 MB of a 1000 MB limit gives 25.0.
        var dto = new StorageStatsDto
        {
            DatabaseSizeMb = historianMb,
            MaxDatabaseSizeMb = maxMb,
            UsedPercent = maxMb > 0 ? Math.Round(historianMb / maxMb * 100.0, 1) : 0,
            TotalDataRecords = summary.TotalRows,
            TotalAuditRecords = await db.AuditLogEntries.LongCountAsync(),
            TotalDiagnosticRecords = await db.DiagnosticLogEntries.LongCountAsync(),
            OldestRecord = summary.Oldest,
            NewestRecord = summary.Newest,
            RetentionDays = policy?.RetentionDays ?? 0,
            AutoRotateEnabled = policy?.AutoRotateEnabled ?? false,
            LastRotationAt = policy?.LastRotationAt,
        };

        // Reads a static progress snapshot of the legacy archive job. An error takes precedence
        // over running, and running over completed; if none applies, the status stays null.
        var legacy = LegacyHistorianArchiveJob.Progress;
        dto.LegacyArchiveStatus = legacy.Error is not null ? $"v1.x history archive: {legacy.Error}"
            : legacy.Running ? $"Archiving v1.x history: {legacy.Done:N0} of {legacy.Total:N0} rows"
            : legacy.Completed ? $"v1.x history: {legacy.Done:N0} rows archived to archive/legacy-history (gzip CSV + SHA-256)"
            : null;

        return Ok(ApiResponse<StorageStatsDto>.Ok(dto));
    }

    /// <summary>Manually purge data older than the configured retention window.</summary>
    [HttpPost("purge")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse<PurgeResultDto>>> PurgeNow(
        [FromServices] IESignatureService esign)
    {
        // Verification reads the request context; the optional reason is kept only so it can be
        // appended to the audit text.
        var (signed, signReason, eSignError) = await esign.VerifyAsync(HttpContext);
        if (!signed) return Ok(ApiResponse<PurgeResultDto>.Fail(eSignError!));

        await using var db = await _dbFactory.CreateDbContextAsync();
        var policy = await db.StoragePolicies.AsNoTracking().FirstOrDefaultAsync();
        // Without a policy row the purge uses a 365-day window, whereas GetStats reports 0 days in
        // the same situation.
        var retentionDays = policy?.RetentionDays ?? 365;

        // Purging runs before VACUUM so that the size reported afterwards reflects the space freed
        // by the deletion.
        var deleted = await _rotation.PurgeOlderThanAsync(retentionDays);
        var sizeAfter = await _rotation.VacuumAsync();

        // Missing claims become placeholder strings, so the audit call always receives a user id
        // and name.
        var userId = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier) ?? "UNKNOWN";
        var userName = User.Identity?.Name ?? "Unknown";
        var ip = HttpContext.Connection.RemoteIpAddress?.ToString();
        await _audit.LogAsync(userId, userName, "Manual Storage Purge", "Config",
            ip: ip, details: $"Deleted {deleted} records older than {retentionDays} days" + (signReason is not null ? $"; E-SIGNED, reason: {signReason}" : ""));
        await _diagnostics.LogAsync("Info", "Rotation", "Manual purge executed",
            $"{userName} purged {deleted} record(s) older than {retentionDays} days");

        var result = new PurgeResultDto
        {
            DeletedRecords = deleted,
            DatabaseSizeMbAfter = Math.Round(sizeAfter / (1024.0 * 1024.0), 2),
            Message = $"Purged {deleted} record(s) older than {retentionDays} days.",
        };
        return Ok(ApiResponse<PurgeResultDto>.Ok(result, result.Message));
    }

    /// <summary>Take a database backup immediately.</summary>
    [HttpPost("backup")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse>> BackupNow([FromServices] IBackupService backup)
    {
        // The third tuple item is discarded; the service's message is audited whether the backup
        // succeeded or failed.
        var (ok, message, _) = await backup.BackupNowAsync();
        var userId = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier) ?? "UNKNOWN";
        var userName = User.Identity?.Name ?? "Unknown";
        await _audit.LogAsync(userId, userName, "Manual Database Backup", "Config", ip: HttpContext.Connection.RemoteIpAddress?.ToString(), details: message);
        return Ok(ok ? ApiResponse.Ok(message) : ApiResponse.Fail(message));
    }

    /// <summary>List available database backup files.</summary>
    [HttpGet("backups")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse<List<BackupFileDto>>>> Backups([FromServices] IBackupService backup)
    {
        var mapped = await backup.ListAsync();
        return Ok(ApiResponse<List<BackupFileDto>>.Ok(mapped));
    }

    /// <summary>Stage a database backup for restore. The swap is applied on next startup.</summary>
    [HttpPost("restore")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse>> StageRestore(
        [FromBody] RestoreRequest req,
        [FromServices] IBackupService backup,
        [FromServices] Services.IESignatureService esign)
    {
        // Uses the signer-verification variant; when verification fails, the second tuple item is
        // passed on as the failure text.
        var (signed, signerId) = await esign.VerifySignerAsync(HttpContext);
        if (!signed) return Ok(ApiResponse.Fail(signerId!));

        // Only stages the file; RestartService can then trigger the startup that applies it. The
        // audit action differs for accepted and rejected staging, and the reason comes from the
        // X-ESign-Reason header.
        var (ok, message) = await backup.StageRestoreAsync(req.FileName);
        var userId = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier) ?? "UNKNOWN";
        var userName = User.Identity?.Name ?? "Unknown";
        await _audit.LogAsync(userId, userName, ok ? "Database Restore Staged" : "Database Restore Rejected", "Config",
            entityType: "Backup", entityId: req.FileName, ip: HttpContext.Connection.RemoteIpAddress?.ToString(), details: $"{message}; reason: {Request.Headers["X-ESign-Reason"]}");
        return Ok(ok ? ApiResponse.Ok(message) : ApiResponse.Fail(message));
    }

    /// <summary>
    /// Restart the datalogger service so a staged restore is applied.
    /// The response is sent first, then the host stops; the Windows Service
    /// recovery action (restart on exit code 1) brings it back automatically.
    /// </summary>
    [HttpPost("restart-service")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse>> RestartService(
        [FromServices] Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime)
    {
        var userId = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier) ?? "UNKNOWN";
        var userName = User.Identity?.Name ?? "Unknown";
        // Audited before shutdown is scheduled, so the request is recorded even though the process
        // is about to exit.
        await _audit.LogAsync(userId, userName, "Service Restart Requested", "System", ip: HttpContext.Connection.RemoteIpAddress?.ToString());

        // Fire-and-forget, so the handler returns at once and the OK response can reach the client
        // before the host stops.
        _ = Task.Run(async () =>
        {
            await Task.Delay(1500); // let the HTTP response flush before shutting down
            Environment.ExitCode = 1; // non-zero = failure, triggers Windows Service recovery restart
            lifetime.StopApplication();
        });

        return Ok(ApiResponse.Ok("Service is restarting. Reconnect in about 30 seconds."));
    }

    /// <summary>Reclaim free space in the SQLite file (VACUUM).</summary>
    [HttpPost("vacuum")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse<PurgeResultDto>>> Vacuum()
    {
        // Compaction only; no rows are deleted, which is why DeletedRecords is fixed at 0.
        var sizeAfter = await _rotation.VacuumAsync();
        var userId = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier) ?? "UNKNOWN";
        var userName = User.Identity?.Name ?? "Unknown";
        await _audit.LogAsync(userId, userName, "Database Vacuum", "Config", details: "Reclaimed free space (VACUUM)");

        var dto = new PurgeResultDto
        {
            DeletedRecords = 0,
            DatabaseSizeMbAfter = Math.Round(sizeAfter / (1024.0 * 1024.0), 2),
            Message = "Database compacted.",
        };
        return Ok(ApiResponse<PurgeResultDto>.Ok(dto, dto.Message));
    }
}
