/*
 * Manages stored report schedules and runs them: saves and deletes schedule rows with an audit
 * entry for each change, decides whether a schedule is due at a given local time, and builds a
 * report and emails it. Each public method opens and disposes its own database context from the
 * factory, so no entity state is shared between calls. A run builds a time-window filter from the
 * schedule, lets a linked preset replace what is reported on, renders the file, sends it, and then
 * writes the outcome and run time back onto the schedule row.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services;

/// <summary>Backs the report schedule CRUD and the scheduled-report runner; it renders a report
/// (Excel/PDF) for the configured window and emails it through the notification service. A schedule bound to a report preset
/// first APPLIES that preset.</summary>
public class ReportSchedulerService : IReportSchedulerService
{
    /// <summary>
    /// Each method creates a short-lived context from this factory, so the service holds no open
    /// context between calls.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IReportService _reports;
    private readonly INotificationService _notifications;
    private readonly IAuditLogService _audit;
    private readonly IDiagnosticsService _diagnostics;

    public ReportSchedulerService(IDbContextFactory<AppDbContext> dbFactory, IReportService reports,
                                  INotificationService notifications, IAuditLogService audit, IDiagnosticsService diagnostics)
    {
        _dbFactory = dbFactory; _reports = reports; _notifications = notifications; _audit = audit; _diagnostics = diagnostics;
    }

    public async Task<List<ReportSchedule>> GetSchedulesAsync()
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        // Rows are read without tracking, so changes to the returned objects are not saved; edits
        // must go back through SaveScheduleAsync.
        return await db.ReportSchedules.AsNoTracking().OrderBy(x => x.Name).ToListAsync();
    }

    public async Task<ReportSchedule> SaveScheduleAsync(ReportSchedule schedule, string userId, string userName, string ip)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        // A positive Id that matches no row is treated like Id 0, so a fresh row is inserted and
        // gets a new database Id.
        var existing = schedule.Id > 0 ? await db.ReportSchedules.FirstOrDefaultAsync(x => x.Id == schedule.Id) : null;
        var isNew = existing == null;
        existing ??= new ReportSchedule { CreatedAt = DateTime.UtcNow };
        existing.Name = schedule.Name;
        existing.Enabled = schedule.Enabled;
        existing.Frequency = schedule.Frequency;
        // Out-of-range input is clamped, not rejected: Hour 25 becomes 23 and WeekDay -1 becomes
        // 0, the range that IsDue compares against DayOfWeek (Sunday = 0).
        existing.Hour = Math.Clamp(schedule.Hour, 0, 23);
        existing.WeekDay = Math.Clamp(schedule.WeekDay, 0, 6);
        existing.Recipients = schedule.Recipients;
        existing.Format = schedule.Format;
        existing.ConnectionId = schedule.ConnectionId;
        existing.Aggregation = schedule.Aggregation;
        existing.AggregateFunction = schedule.AggregateFunction;
        // A window of 0 or fewer hours becomes 1, so RunAsync always asks for a non-empty time
        // range.
        existing.PeriodHours = Math.Max(1, schedule.PeriodHours);
        // A preset Id that no longer exists is stored as null, so the schedule falls back to its
        // own connection and aggregation settings.
        existing.PresetId = schedule.PresetId != null && await db.ReportPresets.AnyAsync(p => p.Id == schedule.PresetId) ? schedule.PresetId : null;
        existing.UpdatedAt = DateTime.UtcNow;
        if (isNew) db.ReportSchedules.Add(existing);
        await db.SaveChangesAsync();
        // The audit entry is written after SaveChangesAsync so that a new row's database-assigned
        // Id is logged.
        await _audit.LogAsync(userId, userName, $"Report Schedule {(isNew ? "Created" : "Updated")}: {existing.Name}",
            "Config", "ReportSchedule", existing.Id.ToString(), details: $"{existing.Frequency} @ {existing.Hour:00}:00, {existing.Format}, last {existing.PeriodHours} h", ip: ip);
        return existing;
    }

    public async Task DeleteScheduleAsync(int id, string userId, string userName, string ip)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        var s = await db.ReportSchedules.FirstOrDefaultAsync(x => x.Id == id);
        // Deleting an unknown Id does nothing and writes no audit entry.
        if (s != null)
        {
            db.ReportSchedules.Remove(s);
            await db.SaveChangesAsync();
            await _audit.LogAsync(userId, userName, $"Report Schedule Deleted: {s.Name}", "Config", "ReportSchedule", id.ToString(), ip: ip);
        }
    }

    /// <summary>Pure evaluation (testable) — Hourly: once an hour has passed since the last run; Daily: at the configured hour, once per day;
    /// Weekly: on the configured weekday at the configured hour, once per week.</summary>
    public bool IsDue(ReportSchedule s, DateTime nowLocal)
    {
        if (!s.Enabled) return false;
        // The last run is stored in UTC and converted to local time, so the once-per-day check
        // compares local calendar dates.
        var last = s.LastRunUtc?.ToLocalTime();
        // Any frequency other than Hourly or Weekly follows the daily rule. Daily at Hour 7: at
        // 07:30 with a last run at 07:02 yesterday, the dates differ, so it is due. After today's
        // run the dates match until midnight. Hourly: with a last run at 10:05 it is not due at
        // 11:04 (59 minutes) but is due at 11:05.
        return s.Frequency switch
        {
            "Hourly" => last == null || (nowLocal - last.Value).TotalMinutes >= 60,
            "Weekly" => (int)nowLocal.DayOfWeek == s.WeekDay && nowLocal.Hour == s.Hour && (last == null || last.Value.Date != nowLocal.Date),
            _ => nowLocal.Hour == s.Hour && (last == null || last.Value.Date != nowLocal.Date),
        };
    }

    /// <summary>Render + email one schedule now; records the outcome on the schedule. A preset-bound schedule applies its preset’s filter
    /// (tags / connection / aggregation) over the usual time window.</summary>
    public async Task<(bool ok, string message)> RunAsync(int scheduleId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        var schedule = await db.ReportSchedules.FirstOrDefaultAsync(x => x.Id == scheduleId);
        if (schedule == null) return (false, "Schedule not found.");
        // Every failure inside this block, including a deleted preset, is recorded on the schedule
        // and returned instead of being thrown to the caller.
        try
        {
            var filter = new ReportFilterDto
            {
                StartDate = DateTime.UtcNow.AddHours(-schedule.PeriodHours), EndDate = DateTime.UtcNow,
                ConnectionId = schedule.ConnectionId, Aggregation = schedule.Aggregation, AggregateFunction = schedule.AggregateFunction,
            };
            // The preset replaces the schedule's connection and aggregation settings and adds a
            // tag list, but the start and end dates computed above stay.
            if (schedule.PresetId is int pid)
            {
                var preset = await db.ReportPresets.AsNoTracking().FirstOrDefaultAsync(p => p.Id == pid)
                             ?? throw new InvalidOperationException("its report preset was deleted; edit the schedule");
                ApplyPreset(filter, preset);
            }

            byte[] bytes;
            string fileName, contentType;
            // Only "Excel", in any letter case, produces a spreadsheet; every other format value
            // produces a PDF.
            if (string.Equals(schedule.Format, "Excel", StringComparison.OrdinalIgnoreCase))
            {
                bytes = await _reports.GenerateExcelAsync(filter);
                // The file name uses local time and the sanitized schedule name, for example
                // Daily_Flow_20240101_0700.xlsx.
                fileName = $"{Sanitize(schedule.Name)}_{DateTime.Now:yyyyMMdd_HHmm}.xlsx";
                contentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
            }
            else
            {
                bytes = await _reports.GeneratePdfAsync(filter);
                fileName = $"{Sanitize(schedule.Name)}_{DateTime.Now:yyyyMMdd_HHmm}.pdf";
                contentType = "application/pdf";
            }

            var body = $"Attached: {schedule.Name}\r\nWindow: last {schedule.PeriodHours} hour(s) ending {DateTime.Now:yyyy-MM-dd HH:mm}.\r\n" +
                       $"Aggregation: {(string.IsNullOrEmpty(filter.Aggregation) ? "raw" : filter.Aggregation)} ({filter.AggregateFunction})." +
                       (filter.TagNames is { Count: > 0 } ? $" Tags: {filter.TagNames.Count}." : "") + "\r\n\r\nSent automatically by Torroria SENTRIQ.";
            // A blank recipient list is passed as null rather than as an empty string.
            await _notifications.SendEmailAsync($"[Torroria SENTRIQ] {schedule.Name}", body,
                string.IsNullOrWhiteSpace(schedule.Recipients) ? null : schedule.Recipients, bytes, fileName, contentType);

            schedule.LastRunUtc = DateTime.UtcNow;
            schedule.LastResult = $"OK: sent {fileName}";
            await db.SaveChangesAsync();
            await _diagnostics.LogAsync("Info", "Reports", "Scheduled report sent", $"{schedule.Name} → {fileName}");
            return (true, schedule.LastResult);
        }
        catch (Exception ex)
        {
            // A failed run still sets LastRunUtc, so IsDue will not retry it within the same hour,
            // day or week.
            schedule.LastRunUtc = DateTime.UtcNow;
            schedule.LastResult = $"FAILED: {ex.Message}";
            await db.SaveChangesAsync();
            await _diagnostics.LogAsync("Warning", "Reports", "Scheduled report failed", $"{schedule.Name}: {ex.Message}");
            return (false, schedule.LastResult);
        }
    }

    /// <summary>Copy a preset’s saved report config (tags / connection / aggregation) onto a window filter
    /// (the preset carries no time range or format — only WHAT to report on).</summary>
    internal static void ApplyPreset(ReportFilterDto filter, ReportPreset preset)
    {
        // A JSON value of null deserializes to null, which is replaced by an empty tag list.
        filter.TagNames = JsonSerializer.Deserialize<List<string>>(preset.TagNamesJson) ?? new List<string>();
        filter.ConnectionId = preset.ConnectionId;
        filter.Aggregation = preset.Aggregation;
        filter.AggregateFunction = preset.AggregateFunction;
    }

    private static string Sanitize(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(name.Select(c => invalid.Contains(c) || c == ' ' ? '_' : c).ToArray());
    }
}
