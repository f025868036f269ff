using Microsoft.Extensions.Hosting;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Workers;

/// <summary>Runs the historian retention (age limit and size cap) a minute after start and then every hour.
/// The rotation service itself skips when automatic rotation is off in the storage policy.</summary>
public class DataRotationWorker : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromHours(1);
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<DataRotationWorker> _logger;

    public DataRotationWorker(IServiceScopeFactory scopes, ILogger<DataRotationWorker> logger)
    {
        _scopes = scopes;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
            using var timer = new PeriodicTimer(Interval);
            do
            {
                try
                {
                    using var scope = _scopes.CreateScope();
                    await scope.ServiceProvider.GetRequiredService<IDataRotationService>().RotateDataAsync();
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Data rotation run failed");
                }
            }
            while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException)
        {
        }
    }
}
