using Microsoft.Extensions.Logging;

namespace ModbusDatalogger.Server.Services;

/// <summary>
/// Fan-out point for alarm state transitions. Each subscriber is invoked separately so
/// that one failing subscriber does not stop the others.
/// </summary>
public sealed class AlarmTransitionFeed
{
    private readonly Microsoft.Extensions.Logging.ILogger<AlarmTransitionFeed> _logger;

    public AlarmTransitionFeed(Microsoft.Extensions.Logging.ILogger<AlarmTransitionFeed> logger)
    {
        _logger = logger;
    }

    public event Action<IReadOnlyList<AlarmTransition>>? Published;

    public void Publish(IReadOnlyList<AlarmTransition> transitions)
    {
        var subscribers = Published;
        if (subscribers is null || transitions.Count == 0) return;

        foreach (var subscriber in subscribers.GetInvocationList().Cast<Action<IReadOnlyList<AlarmTransition>>>())
        {
            try
            {
                subscriber(transitions);
            }
            catch (Exception ex)
            {
                // A failing consumer must not be able to take the alarm raise with it.
                _logger.LogWarning(ex, "Alarm transition subscriber failed");
            }
        }
    }
}
