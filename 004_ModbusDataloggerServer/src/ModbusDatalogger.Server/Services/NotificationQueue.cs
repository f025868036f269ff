/*
 * Fans alarm transitions out to two bounded in-memory queues with separate readers: Raised and
 * Cleared go to both, Acknowledged goes only to the escalation queue, and any other type goes to
 * neither.
 */
using System.Threading.Channels;

namespace ModbusDatalogger.Server.Services;

public class NotificationQueue : INotificationQueue
{
    /// <summary>
    /// Once 500 items are waiting, each new write discards the oldest unread one, so writes never
    /// block or fail.
    /// </summary>
    private readonly Channel<AlarmTransition> _queue = Channel.CreateBounded<AlarmTransition>(new BoundedChannelOptions(500)
    {
        FullMode = BoundedChannelFullMode.DropOldest
    });

    private readonly Channel<AlarmTransition> _escalation = Channel.CreateBounded<AlarmTransition>(new BoundedChannelOptions(2000)
    {
        FullMode = BoundedChannelFullMode.DropOldest
    });

    public ChannelReader<AlarmTransition> Reader => _queue.Reader;

    public ChannelReader<AlarmTransition> EscalationReader => _escalation.Reader;

    public void QueueAlarmTransitions(IReadOnlyList<AlarmTransition> transitions)
    {
        foreach (var transition in transitions)
        {
            if (transition.Type is "Raised" or "Cleared" or "Acknowledged")
                _escalation.Writer.TryWrite(transition);
            if (transition.Type is "Raised" or "Cleared")
                _queue.Writer.TryWrite(transition);
        }
    }
}
