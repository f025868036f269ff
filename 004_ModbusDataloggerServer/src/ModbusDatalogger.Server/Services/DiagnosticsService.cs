/*
 * Records diagnostic events in the database and reads them back, either as filtered pages or as
 * one system status summary. LogAsync opens a short-lived context per call and catches any write
 * failure, so logging never throws to its caller. GetLogsAsync builds a query from optional
 * filters, counts the matches, then returns one page newest-first. GetSystemInfoAsync combines
 * database lookups, the polling service's live state, historian counters and process data into a
 * single DTO.
 */
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Historian;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services;

public class DiagnosticsService : IDiagnosticsService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IPollingControlService _polling;
    private readonly IDataRotationService _rotation;
    private readonly ILogger<DiagnosticsService> _logger;
    private readonly IServiceProvider _services;

    public DiagnosticsService(
        IDbContextFactory<AppDbContext> dbFactory,
        IPollingControlService polling,
        IDataRotationService rotation,
        ILogger<DiagnosticsService> logger,
        IServiceProvider services)
    {
        _dbFactory = dbFactory;
        _polling = polling;
        _rotation = rotation;
        _logger = logger;
        _services = services;
    }

    public async Task LogAsync(string level, string source, string evt, string? message = null, string? detail = null)
    {
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // Event is cut to its first 200 characters before saving; message and detail are
            // stored as given.
            db.DiagnosticLogEntries.Add(new DiagnosticLogEntry
            {
                Timestamp = DateTime.UtcNow,
                Level = level,
                Source = source,
                Event = evt.Length > 200 ? evt[..200] : evt,
                Message = message,
                Detail = detail
            });
            await db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            // The failure goes only to the application logger, so a broken database cannot make
            // diagnostic logging fail.
            _logger.LogError(ex, "Failed to write diagnostic entry: {Event}", evt);
        }
    }

    public async Task<DiagnosticLogPageDto> GetLogsAsync(DiagnosticFilterDto filter)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var query = db.DiagnosticLogEntries.AsNoTracking().AsQueryable();

        if (filter.StartDate.HasValue)
            query = query.Where(x => x.Timestamp >= filter.StartDate.Value.ToUniversalTime());
        if (filter.EndDate.HasValue)
            query = query.Where(x => x.Timestamp <= filter.EndDate.Value.ToUniversalTime());
        if (!string.IsNullOrEmpty(filter.Level))
            query = query.Where(x => x.Level == filter.Level);
        if (!string.IsNullOrEmpty(filter.Source))
            query = query.Where(x => x.Source == filter.Source);

        // The count runs before Skip and Take, so TotalCount covers every matching row rather than
        // just this page.
        var totalCount = await query.CountAsync();

        // Pages are 1-based: Page 3 with PageSize 50 skips 100 rows and returns rows 101 to 150 in
        // newest-first order.
        var items = await query
            .OrderByDescending(x => x.Timestamp)
            .Skip((filter.Page - 1) * filter.PageSize)
            .Take(filter.PageSize)
            .Select(x => new DiagnosticLogItemDto
            {
                Id = x.Id,
                Timestamp = x.Timestamp,
                Level = x.Level,
                Source = x.Source,
                Event = x.Event,
                Message = x.Message,
                Detail = x.Detail
            })
            .ToListAsync();

        return new DiagnosticLogPageDto { Items = items, TotalCount = totalCount, Page = filter.Page, PageSize = filter.PageSize };
    }

    public async Task<SystemInfoDto> GetSystemInfoAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Active device settings
        var activeDevice = await db.Devices.AsNoTracking().OrderBy(x => x.Id).FirstOrDefaultAsync(x => x.IsEnabled);
        // The active device is the enabled device with the lowest Id; host and port are filled
        // only when its settings are ModbusTcpSettings, and otherwise stay null.
        var tcpSettings = activeDevice?.GetSettings() as ModbusTcpSettings;

        // A tag counts only when both the tag and its device are enabled.
        var activeRegisterCount = await db.Tags.CountAsync(t => t.IsEnabled && t.Device.IsEnabled);

        var policy = await db.StoragePolicies.AsNoTracking().FirstOrDefaultAsync();

        // The historian writer is resolved from the service provider on each call; its in-memory
        // stats supply the row totals.
        var historian = _services.GetRequiredService<IHistorianWriter>();
        var totalRowsLogged = historian.Stats.TotalRows;
        var recordsLastHour = historian.Stats.WrittenLastHour;

        // Only entries whose level is exactly "Error" in the last 24 hours are counted.
        var oneDayAgo = DateTime.UtcNow.AddHours(-24);
        var errorsLast24h = await db.DiagnosticLogEntries
            .CountAsync(x => x.Level == "Error" && x.Timestamp >= oneDayAgo);

        // Only message, event and timestamp of the newest error are read; the DTO shows the
        // message, falling back to the event when the message is null.
        var lastError = await db.DiagnosticLogEntries
            .AsNoTracking()
            .Where(x => x.Level == "Error")
            .OrderByDescending(x => x.Timestamp)
            .Select(x => new { x.Message, x.Event, x.Timestamp })
            .FirstOrDefaultAsync();

        long dbSizeBytes = 0;
        // A failed size lookup leaves the size at 0, so the summary is still returned.
        try { dbSizeBytes = await _rotation.GetDatabaseSizeBytesAsync(); } catch { }

        // Uptime is measured from the process start time, converted to UTC to match
        // DateTime.UtcNow.
        var processStart = Process.GetCurrentProcess().StartTime.ToUniversalTime();
        var uptime = (DateTime.UtcNow - processStart).TotalSeconds;

        // Bytes become megabytes by dividing by 1,048,576, so 5,242,880 bytes shows as 5.00.
        // Without a storage policy, the limit and retention fields read 0.
        return new SystemInfoDto
        {
            AppVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0",
            ProcessStartTimeUtc = processStart,
            UptimeSeconds = uptime,
            IsPolling = _polling.IsPolling,
            IsConnected = _polling.IsConnected,
            StatusMessage = _polling.StatusMessage,
            LastPollTime = _polling.LastPollTime,
            DeviceName = activeDevice?.Name,
            IpAddress = tcpSettings?.Host,
            Port = tcpSettings?.Port,
            PollIntervalMs = activeDevice?.DefaultScanRateMs,
            ActiveRegisterCount = activeRegisterCount,
            TotalRecordsLogged = totalRowsLogged,
            RecordsLastHour = recordsLastHour,
            DatabaseSizeMb = Math.Round(dbSizeBytes / 1_048_576.0, 2),
            MaxDatabaseSizeMb = policy?.MaxDatabaseSizeMb ?? 0,
            RetentionDays = policy?.RetentionDays ?? 0,
            LastRotationAt = policy?.LastRotationAt,
            ErrorsLast24h = errorsLast24h,
            LastError = lastError?.Message ?? lastError?.Event,
            LastErrorAt = lastError?.Timestamp,
            MachineName = Environment.MachineName,
            OsVersion = Environment.OSVersion.ToString()
        };
    }
}
