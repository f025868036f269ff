/*
 * Wakes once a minute and, while scheduled reports are licensed, resolves the report scheduler in
 * a fresh scope. It runs every schedule that the scheduler reports as due at the current local
 * time and logs each result. A failed tick is logged and the next tick tries again, while
 * cancellation ends the loop.
 */
using Microsoft.Extensions.Hosting;
using ModbusDatalogger.Licensing;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Workers;

/// <summary>Ticks once a minute and runs any report schedule that is due.</summary>
public class ReportSchedulerWorker : BackgroundService
{
    private readonly IServiceProvider _services;
    private readonly IFeatureGate _features;
    private readonly ILogger<ReportSchedulerWorker> _logger;

    public ReportSchedulerWorker(IServiceProvider services, IFeatureGate features, ILogger<ReportSchedulerWorker> logger)
    {
        _services = services;
        _features = features;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Report scheduler started");
        // The first check happens one minute after start, not at startup. If a tick runs long, the
        // missed ticks fold into a single immediate one.
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));

        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                try
                {
                    // Scheduled reports are a licensed feature — leave the scheduler idle
                    // (rather than failing every tick) when it's unlicensed.
                    if (!await _features.IsEnabledAsync(Feature.ScheduledReports))
                        continue;

                    using var scope = _services.CreateScope();
                    var scheduler = scope.ServiceProvider.GetRequiredService<IReportSchedulerService>();

                    var schedules = await scheduler.GetSchedulesAsync();
                    // Taken once per tick, so every schedule is judged against the same instant.
                    var now = DateTime.Now;
                    foreach (var s in schedules.Where(x => scheduler.IsDue(x, now)))
                    {
                        // Schedules run one after another. An exception from one skips the rest
                        // that are due in this tick, and those run on a later tick only if IsDue
                        // still holds then.
                        var (_, result) = await scheduler.RunAsync(s.Id);
                        _logger.LogInformation("Schedule '{Name}': {Result}", s.Name, result);
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Report scheduler tick failed");
                }
            }
        }
        catch (OperationCanceledException)
        {
        }

        _logger.LogInformation("Report scheduler stopped");
    }
}
