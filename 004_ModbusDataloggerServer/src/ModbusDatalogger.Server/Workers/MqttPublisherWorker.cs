/*
 * Runs a background loop that, once a second, loads the MQTT settings from the database (cached
 * for 30 seconds) and keeps one broker connection matching them. It publishes tag values from the
 * TagRegistry, either as one JSON message per tag or as Sparkplug B NBIRTH/NDATA payloads keyed by
 * numeric aliases. The tick loop and TestPublishAsync share _client and _active and take
 * _clientLock around all use of them. ConnectAsync sets the last will and then sends a birth or an
 * online status, and DisconnectAsync sends the matching offline message. A rebirth request that
 * arrives through the client's message handler only raises a flag, and the next tick answers it
 * under the lock.
 */
using System.Buffers;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using MQTTnet;
using MQTTnet.Protocol;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Models.Entities;
using ModbusDatalogger.Server.Runtime;
using ModbusDatalogger.Server.Services;
using ModbusDatalogger.Licensing;
using ModbusDatalogger.Server.Licensing;
using static ModbusDatalogger.Server.Services.SparkplugB;

namespace ModbusDatalogger.Server.Workers;

public class MqttPublisherWorker : BackgroundService
{
    private readonly IServiceProvider _services;
    private readonly TagRegistry _registry;
    private readonly IFeatureGate _features;
    private readonly ILogger<MqttPublisherWorker> _logger;
    private readonly ISecretProtector _secrets;

    /// <summary>
    /// LoadSettingsAsync serves its cached copy for this long, and SettingsChanged cuts the wait
    /// short by resetting the load time.
    /// </summary>
    private static readonly TimeSpan SettingsTtl = TimeSpan.FromSeconds(30);

    // Sparkplug B metric data types
    private const uint DT_UInt64 = 8, DT_Double = 10, DT_String = 12;

    // Sparkplug B session state
    private ulong _bdSeq;             // 0..255, rolls on reconnect (edge node session)
    /// <summary>
    /// NextSeq hands this out, and PublishBirthAsync resets it, so an NBIRTH carries 0 and the
    /// following NDATA messages carry 1, 2, … up to 255 and then 0 again.
    /// </summary>
    private ulong _seq;               // 0..255, per-message rolling
    /// <summary>
    /// Holds the tag name to alias map used by NDATA, compared case-insensitively. It is rebuilt on
    /// every birth, and a changed tag that is missing here forces a rebirth.
    /// </summary>
    private readonly Dictionary<string, ulong> _aliases = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// This is written from the MQTT client's message-received handler and read and cleared by the
    /// tick loop, so it is volatile to keep the write visible across them.
    /// </summary>
    private volatile bool _rebirthRequested;

    public bool IsConnected => _client?.IsConnected ?? false;
    public DateTime? LastPublishUtc { get; private set; }
    public long PublishedCount { get; private set; }
    public string? LastError { get; private set; }

    private IMqttClient? _client;
    private MqttSettings? _active;
    /// <summary>
    /// Starting at MinValue makes the first connected tick publish at once.
    /// </summary>
    private DateTime _lastPublish = DateTime.MinValue;
    /// <summary>
    /// This is the registry sequence as of the last publish, passed to Changed when OnlyOnChange is
    /// set. ConnectAsync resets it to 0, the same argument used when OnlyOnChange is off.
    /// </summary>
    private long _lastSeq;
    private MqttSettings? _settings;
    private DateTime _settingsLoadedAt = DateTime.MinValue;
    /// <summary>
    /// Lets only one caller at a time create, use or dispose the client: either the tick loop or
    /// TestPublishAsync.
    /// </summary>
    private readonly SemaphoreSlim _clientLock = new(1, 1);

    public MqttPublisherWorker(IServiceProvider services, TagRegistry registry, IFeatureGate features,
        ILogger<MqttPublisherWorker> logger, ISecretProtector secrets)
    {
        _services = services; _registry = registry; _features = features; _logger = logger; _secrets = secrets;
    }

    private static bool IsSparkplug(MqttSettings s) => s.PayloadFormat == "SparkplugB";
    /// <summary>
    /// A blank group id falls back to a fixed default and a blank edge node id falls back to the
    /// machine name, and both values are passed through SanitizeId.
    /// </summary>
    private static string Group(MqttSettings s) => SparkplugB.SanitizeId(string.IsNullOrWhiteSpace(s.SparkplugGroupId) ? "Torroria" : s.SparkplugGroupId);
    private static string Node(MqttSettings s) => SparkplugB.SanitizeId(string.IsNullOrWhiteSpace(s.SparkplugEdgeNodeId) ? Environment.MachineName : s.SparkplugEdgeNodeId);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("MQTT publisher started");
        // The loop wakes every second, but data is only published once PublishIntervalSec has
        // elapsed.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                try
                {
                    // A disabled MQTT feature yields null settings, which leads to a disconnect
                    // below. The settings are loaded before the lock is taken.
                    var settings = await _features.IsEnabledAsync(Feature.Mqtt) ? await LoadSettingsAsync(stoppingToken) : null;
                    await _clientLock.WaitAsync(stoppingToken);
                    try
                    {
                        // Missing settings, Enabled off or a blank host disconnects (a no-op when
                        // there is no client) and skips the tick. `continue` still runs the
                        // finally, so the lock is released.
                        if (settings is null || !settings.Enabled || string.IsNullOrWhiteSpace(settings.BrokerHost))
                        {
                            await DisconnectAsync();
                            continue;
                        }

                        // A change in UpdatedAt means the saved settings were edited, so
                        // ConnectAsync tears down the old client and connects with the new
                        // options.
                        if (_client is null || _active is null || _active.UpdatedAt != settings.UpdatedAt)
                            await ConnectAsync(settings, stoppingToken);

                        // This covers a dropped link. If ConnectAsync throws, _client stays null,
                        // the catch below records the error and the next tick retries.
                        if (_client is null || !_client.IsConnected)
                            await ConnectAsync(settings, stoppingToken);

                        // Sparkplug B: answer any NCMD Node Control/Rebirth with a fresh NBIRTH.
                        if (_client is not null && _client.IsConnected && IsSparkplug(settings) && _rebirthRequested)
                        {
                            // The flag is cleared before the birth is sent, so a request that
                            // arrives while publishing sets it again and is answered on the next
                            // tick.
                            _rebirthRequested = false;
                            await PublishBirthAsync(settings, stoppingToken);
                        }

                        // Intervals of 0 or less are treated as 1 second. With 5, the first tick
                        // at least 5 seconds after the last publish sends data.
                        if (_client is not null && _client.IsConnected &&
                            (DateTime.UtcNow - _lastPublish).TotalSeconds >= Math.Max(1, settings.PublishIntervalSec))
                        {
                            if (IsSparkplug(settings)) await PublishSparkplugDataAsync(settings, stoppingToken);
                            else await PublishTagsAsync(settings, stoppingToken);
                            // This is updated only after a successful publish, so a publish that
                            // throws is retried on the next tick.
                            _lastPublish = DateTime.UtcNow;
                        }
                    }
                    finally { _clientLock.Release(); }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // The tick failure is kept for status display and the loop carries on.
                    // Cancellation is rethrown above so that it ends the loop.
                    LastError = ex.Message;
                    _logger.LogWarning(ex, "MQTT tick failed");
                }
            }
        }
        catch (OperationCanceledException) { }
        // Runs after the loop ends, so a graceful stop still sends the offline status or NDEATH.
        await DisconnectAsync();
        _logger.LogInformation("MQTT publisher stopped");
    }

    public void SettingsChanged() => _settingsLoadedAt = DateTime.MinValue;

    private async Task<MqttSettings?> LoadSettingsAsync(CancellationToken ct)
    {
        // A null result is never cached, so while the table has no row every call queries the
        // database again.
        if (_settings is not null && DateTime.UtcNow - _settingsLoadedAt < SettingsTtl) return _settings;
        using var scope = _services.CreateScope();
        // A fresh context comes from the factory in a new scope and is disposed in the finally,
        // even when the query fails.
        var db = await scope.ServiceProvider.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContextAsync(ct);
        try
        {
            // Only the first row is read, without change tracking.
            _settings = await db.MqttSettings.AsNoTracking().FirstOrDefaultAsync(ct);
            _settingsLoadedAt = DateTime.UtcNow;
            return _settings;
        }
        finally { await db.DisposeAsync(); }
    }

    private async Task ConnectAsync(MqttSettings s, CancellationToken ct)
    {
        await DisconnectAsync();
        var clientId = string.IsNullOrWhiteSpace(s.ClientId) ? "torroria-" + Environment.MachineName.ToLowerInvariant() : s.ClientId;

        // A port of 0 or less falls back to 1883.
        var builder = new MqttClientOptionsBuilder()
            .WithTcpServer(s.BrokerHost, s.BrokerPort <= 0 ? 1883 : s.BrokerPort)
            .WithClientId(clientId)
            .WithCleanSession(true);

        if (IsSparkplug(s))
        {
            // MQTT Last Will = the NDEATH. Broker publishes it on our behalf if the link
            // drops, and SCADA hosts flip all our metrics to "stale". bdSeq lets them
            // correlate this DEATH with the NBIRTH we send on this connect.
            _bdSeq = (_bdSeq + 1) % 256;
            builder = builder
                .WithWillTopic(SparkplugB.Topic(Group(s), "NDEATH", Node(s)))
                .WithWillPayload(SparkplugB.EncodePayload(SparkplugB.Now(), null,
                    new Metric { Name = "bdSeq", DataType = DT_UInt64, LongValue = _bdSeq }))
                .WithWillQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
                .WithWillRetain(false);
        }
        else
        {
            // The will is a retained offline status, so subscribers see offline after a drop until
            // the retained online status sent after connect replaces it.
            builder = builder
                .WithWillTopic(s.BaseTopic + "/status")
                .WithWillPayload(JsonSerializer.Serialize(new { online = false, node = Environment.MachineName }))
                .WithWillRetain(true);
        }

        if (!string.IsNullOrWhiteSpace(s.Username))
            builder = builder.WithCredentials(s.Username, _secrets.Unprotect(s.Password));
        if (s.UseTls)
            builder = builder.WithTlsOptions(o => o.UseTls(true));

        var client = new MqttClientFactory().CreateMqttClient();

        // Sparkplug B: listen for NCMD on our node so a host can request a rebirth
        // (that is how SCADA tells us to start publishing again after it restarts).
        if (IsSparkplug(s))
        {
            // The handler is attached before connecting. It only sets the flag, and the tick loop
            // does the rebirth while holding the lock.
            client.ApplicationMessageReceivedAsync += e =>
            {
                // Copies the payload bytes into an array for IsRebirthRequest.
                var bytes = e.ApplicationMessage.Payload.ToArray();
                if (SparkplugB.IsRebirthRequest(bytes)) _rebirthRequested = true;
                return Task.CompletedTask;
            };
        }

        // If this throws, _client and _active are still null from DisconnectAsync, so the
        // half-built client is never stored.
        await client.ConnectAsync(builder.Build(), ct);

        // Only mark as active once the connect actually succeeded.
        _client = client;
        _active = s;
        _lastSeq = 0;
        LastError = null;

        if (IsSparkplug(s))
        {
            // The NCMD subscription is made before the birth, so a rebirth command sent in reply
            // to it is not missed.
            await client.SubscribeAsync(SparkplugB.Topic(Group(s), "NCMD", Node(s)), MqttQualityOfServiceLevel.AtLeastOnce, ct);
            await PublishBirthAsync(s, ct);
            _logger.LogInformation("Sparkplug B edge node {Group}/{Node} online (bdSeq {BdSeq})", Group(s), Node(s), _bdSeq);
        }
        else
        {
            await client.PublishAsync(new MqttApplicationMessageBuilder()
                .WithTopic(s.BaseTopic + "/status")
                .WithPayload(JsonSerializer.Serialize(new { online = true, node = Environment.MachineName, app = "Torroria SENTRIQ", startedAt = DateTime.UtcNow }))
                .WithRetainFlag(true)
                .Build(), ct);
            _logger.LogInformation("MQTT connected to {Host}:{Port} as {ClientId}", s.BrokerHost, s.BrokerPort, clientId);
        }
    }

    private async Task PublishTagsAsync(MqttSettings s, CancellationToken ct)
    {
        // The sequence is captured before reading changes and stored only after every message is
        // sent. If a publish throws, _lastSeq is unchanged and the same changes are queried again.
        var seq = _registry.Sequence;
        foreach (var (slot, val) in _registry.Changed(s.OnlyOnChange ? _lastSeq : 0).OrderBy(x => x.Item1.Name, StringComparer.OrdinalIgnoreCase))
        {
            // The value is sent as text when the tag has text, otherwise as the numeric value.
            var payload = JsonSerializer.Serialize(new { v = val.Text ?? (object)val.Value, unit = slot.Unit, quality = val.QualityText, ts = val.Timestamp });
            var topic = s.BaseTopic + "/tags/" + Sanitize(slot.Name);
            var msg = new MqttApplicationMessageBuilder()
                .WithTopic(topic)
                .WithPayload(payload)
                .WithRetainFlag(s.Retain)
                .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
                .Build();
            await _client!.PublishAsync(msg, ct);
            PublishedCount++;
        }
        _lastSeq = seq;
        LastPublishUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Returns the current number and then advances it modulo 256, so 255 is returned once before
    /// 0.
    /// </summary>
    private ulong NextSeq() { var s = _seq; _seq = (_seq + 1) % 256; return s; }

    /// <summary>
    /// NBIRTH — full birth certificate: one alias-label metric per numeric tag we publish.
    /// After this, SCADA hosts build their model and we only need small NDATA updates
    /// keyed by alias.
    /// </summary>
    private async Task PublishBirthAsync(MqttSettings s, CancellationToken ct)
    {
        _seq = 0;                      // seq restarts at 0 in every birth
        _aliases.Clear();
        var seq = _registry.Sequence;
        const uint DT_Boolean = 11;

        var metrics = new List<Metric>
        {
            // Standard Sparkplug node-control metrics (required best practice)
            new() { Name = "bdSeq", DataType = DT_UInt64, LongValue = _bdSeq },
            new() { Name = "Node Control/Rebirth", DataType = DT_Boolean, BoolValue = false },
            new() { Name = "Properties/Product", DataType = DT_String, StringValue = "Torroria SENTRIQ" }
        };
        // Because of the pre-increment, aliases start at 101: the first tag gets 101 and the next
        // 102.
        const ulong FirstAlias = 100;
        ulong alias = FirstAlias;
        // Only tags whose Text is null are included, so text tags appear in neither births nor
        // NDATA.
        foreach (var (slot, val) in _registry.Changed(0)
                     .Where(p => p.Item2.Text == null)      // numeric tags only
                     .OrderBy(p => p.Item1.Name, StringComparer.OrdinalIgnoreCase))
        {
            _aliases[slot.Name] = ++alias;
            metrics.Add(new Metric
            {
                Name = slot.Name,
                Alias = alias,
                Timestamp = ToMs(val.Timestamp),
                DataType = DT_Double,
                DoubleValue = val.IsGood ? val.Value : null,
                IsNull = !val.IsGood,
                EngUnit = slot.Unit
            });
        }

        // Later NDATA with OnlyOnChange then sends only changes made after this birth.
        _lastSeq = seq;
        await _client!.PublishAsync(new MqttApplicationMessageBuilder()
            .WithTopic(SparkplugB.Topic(Group(s), "NBIRTH", Node(s)))
            .WithPayload(SparkplugB.EncodePayload(SparkplugB.Now(), NextSeq(), metrics))
            .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtMostOnce)
            .Build(), ct);
        // The count includes the three node-control metrics as well as the tag metrics.
        PublishedCount += metrics.Count;
        LastPublishUtc = DateTime.UtcNow;
    }

    private async Task PublishSparkplugDataAsync(MqttSettings s, CancellationToken ct)
    {
        var seq = _registry.Sequence;
        var changed = _registry.Changed(s.OnlyOnChange ? _lastSeq : 0).Where(p => p.Item2.Text == null).ToList();

        // A newly-created or dynamically-loaded tag has no alias yet — re-birth so
        // consumers get the full label set instead of silently missing the row.
        if (changed.Any(p => !_aliases.ContainsKey(p.Item1.Name)) ||
            (!s.OnlyOnChange && changed.Count != _aliases.Count))
        {
            await PublishBirthAsync(s, ct);
            return;
        }

        var metrics = changed.Select(p => new Metric
        {
            Alias = _aliases[p.Item1.Name],
            Timestamp = ToMs(p.Item2.Timestamp),
            DataType = DT_Double,
            DoubleValue = p.Item2.IsGood ? p.Item2.Value : null,
            IsNull = !p.Item2.IsGood
        }).ToList();

        // The sequence advances even when nothing changed.
        _lastSeq = seq;
        // Sending nothing also leaves _seq untouched, so the NDATA numbers stay contiguous.
        if (metrics.Count == 0) return;

        await _client!.PublishAsync(new MqttApplicationMessageBuilder()
            .WithTopic(SparkplugB.Topic(Group(s), "NDATA", Node(s)))
            .WithPayload(SparkplugB.EncodePayload(SparkplugB.Now(), NextSeq(), metrics))
            .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtMostOnce)
            .Build(), ct);
        PublishedCount += metrics.Count;
        LastPublishUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// SpecifyKind relabels the value as UTC without converting it, so the input must already be
    /// UTC.
    /// </summary>
    private static ulong ToMs(DateTime utc) =>
        (ulong)new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

    /// <summary>Connects (using saved settings) and publishes one QoS-1 message — used by "Send test".</summary>
    public async Task<(bool ok, string message)> TestPublishAsync()
    {
        // Waits for the tick loop to finish its turn. The cached settings are used, and only a
        // blank host is rejected.
        await _clientLock.WaitAsync();
        try
        {
            var s = await LoadSettingsAsync(CancellationToken.None);
            if (s is null || string.IsNullOrWhiteSpace(s.BrokerHost)) return (false, "Broker host is not configured.");
            // A connected client is reused with its current options. Otherwise this connects,
            // which also sends the birth or online status.
            if (_client is null || !_client.IsConnected)
            {
                await ConnectAsync(s, CancellationToken.None);
            }
            await _client!.PublishAsync(new MqttApplicationMessageBuilder()
                .WithTopic(s.BaseTopic + "/test")
                .WithPayload(JsonSerializer.Serialize(new { ok = true, from = Environment.MachineName, at = DateTime.UtcNow }))
                .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
                .Build(), CancellationToken.None);
            return (true, $"Published to {s.BaseTopic}/test on {s.BrokerHost}:{s.BrokerPort} (QoS 1 acknowledged).");
        }
        catch (Exception ex) { LastError = ex.Message; return (false, "Publish failed: " + ex.Message); }
        finally { _clientLock.Release(); }
    }

    private async Task DisconnectAsync()
    {
        if (_client is null) return;
        try
        {
            // The offline message is sent only over a live link whose settings are known. After a
            // drop, the broker's will covers it.
            if (_client.IsConnected && _active is not null)
            {
                if (IsSparkplug(_active))
                {
                    // NDEATH on graceful shutdown (the will covers ungraceful drops).
                    await _client.PublishAsync(new MqttApplicationMessageBuilder()
                        .WithTopic(SparkplugB.Topic(Group(_active), "NDEATH", Node(_active)))
                        .WithPayload(SparkplugB.EncodePayload(SparkplugB.Now(), null,
                            new Metric { Name = "bdSeq", DataType = DT_UInt64, LongValue = _bdSeq }))
                        .Build());
                }
                else
                {
                    await _client.PublishAsync(new MqttApplicationMessageBuilder()
                        .WithTopic(_active.BaseTopic + "/status")
                        .WithPayload(JsonSerializer.Serialize(new { online = false, node = Environment.MachineName }))
                        .WithRetainFlag(true)
                        .Build());
                }
                await _client.DisconnectAsync();
            }
        }
        catch { }
        finally { try { _client.Dispose(); } catch { } _client = null; _active = null; }
    }

    /// <summary>
    /// Replaces the topic level separator, the MQTT wildcards and spaces with underscores, so each
    /// tag name forms one topic level.
    /// </summary>
    private static string Sanitize(string tag) => tag.Replace('/', '_').Replace('+', '_').Replace('#', '_').Replace(' ', '_');
}
