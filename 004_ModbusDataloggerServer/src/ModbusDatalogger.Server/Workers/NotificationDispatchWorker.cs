/*
 * Reads queued alarm events one at a time and sends each one as a browser push first. Then, unless
 * notifications are unlicensed or the rule has an escalation policy, it passes the event to the
 * notification service after filtering it on the saved settings. Services and settings are
 * resolved in a fresh scope for each event. The per-rule send times in _lastSent carry throttling
 * state from one event to the next. A failure on one event is logged and the loop moves on to the
 * next, while cancellation ends the loop.
 */
using Microsoft.Extensions.Hosting;
using ModbusDatalogger.Licensing;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Models.Entities;
using ModbusDatalogger.Server.Services;
using ModbusDatalogger.Server.Services.Escalation;

namespace ModbusDatalogger.Server.Workers;

public class NotificationDispatchWorker : BackgroundService
{
    private readonly INotificationQueue _queue;
    private readonly IServiceProvider _services;
    private readonly IFeatureGate _features;
    private readonly ILogger<NotificationDispatchWorker> _logger;
    /// <summary>
    /// Null when no escalation service is registered, in which case every rule takes the flat
    /// delivery path below.
    /// </summary>
    private readonly IEscalationService? _escalation;

    // Per-rule last-send time for fixed throttling.
    private readonly Dictionary<int, DateTime> _lastSent = new();

    public NotificationDispatchWorker(
        INotificationQueue queue,
        IServiceProvider services,
        IFeatureGate features,
        ILogger<NotificationDispatchWorker> logger,
        IEscalationService? escalation = null)
    {
        _queue = queue;
        _services = services;
        _features = features;
        _logger = logger;
        _escalation = escalation;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Notification dispatch worker started");

        try
        {
            await foreach (var t in _queue.Reader.ReadAllAsync(stoppingToken))
            {
                try
                {
                    // Browser push: each subscribed device filters on its own minimum priority.
                    try
                    {
                        // Push runs before the licence and escalation checks, so it is attempted
                        // for every event. Its own try keeps a push failure from stopping delivery
                        // on the other channels.
                        using var pushScope = _services.CreateScope();
                        var push = pushScope.ServiceProvider.GetRequiredService<IWebPushService>();
                        if (await push.HasSubscriptionsAsync())
                            await push.SendAsync($"{t.Rule.Priority} alarm {t.Type}: {t.Rule.Name}", t.Message, t.Rule.Priority, "/alarms", t.Rule.Tag);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        _logger.LogWarning(ex, "Web push failed for rule {Rule}", t.Rule.Name);
                    }

                    if (!await _features.IsEnabledAsync(Feature.Notifications))
                        continue;

                    // Rules on an escalation policy are delivered by the
                    // escalation engine (channels, on-call contacts,
                    // acknowledgement) — not the flat broadcast below.
                    if (_escalation is not null
                        && await _escalation.PolicyForAsync(t.Rule) is not null)
                        continue;

                    // A new scope per event means the settings are read fresh, so changes to them
                    // apply from the next event on.
                    using var scope = _services.CreateScope();
                    var svc = scope.ServiceProvider.GetRequiredService<INotificationService>();
                    var settings = await svc.GetSettingsAsync();

                    if (!settings.SmtpEnabled && !settings.WebhookEnabled
                        && !settings.TelegramEnabled && !settings.WhatsAppEnabled)
                        continue;

                    // Priority filter.
                    if (Rank(t.Rule.Priority) < Rank(settings.MinPriority))
                        continue;

                    // Cleared events are optional.
                    if (t.Type == "Cleared" && !settings.NotifyOnCleared)
                        continue;

                    // Throttle repeats of the same rule's state changes.
                    if (settings.ThrottleSeconds > 0
                        && _lastSent.TryGetValue(t.Rule.Id, out var last)
                        && (DateTime.UtcNow - last).TotalSeconds < settings.ThrottleSeconds)
                        continue;

                    // Throttle example: with ThrottleSeconds at 60 and a rule last sent at 0 s,
                    // another event for the same rule at 30 s is dropped and one at 65 s is
                    // delivered. The key is the rule id, so every event type of that rule shares
                    // one window.
                    await svc.DeliverAsync(t, settings);
                    // Recorded only after DeliverAsync returns, so an event whose delivery throws
                    // does not start a throttle window.
                    _lastSent[t.Rule.Id] = DateTime.UtcNow;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Notification dispatch failed for rule {Rule}", t.Rule.Name);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }

        _logger.LogInformation("Notification dispatch worker stopped");
    }

    /// <summary>
    /// Unknown or null priorities rank 0, so they fail the filter whenever MinPriority is a known
    /// level. For example, MinPriority "High" (3) lets Critical (4) through and drops Medium (2).
    /// </summary>
    private static int Rank(string? p) => p switch
    {
        "Critical" => 4,
        "High" => 3,
        "Medium" => 2,
        "Low" => 1,
        _ => 0
    };
}
