using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Runtime;
using ModbusDatalogger.Server.Services;
using MQTTnet;

namespace ModbusDatalogger.Server.Drivers.Mqtt;

/// <summary>
/// MQTT device that SUBSCRIBES, in two flavours per tag:
///
/// - Topic + JsonPath - the latest value of a topic, optionally pulled out of a JSON message by
///   dotted path (`data.temp`, `$.sensors[0].t`) - what tasmota/tele/#, shellies, z2m, and most
///   camera/VMS event streams publish;
/// - Sparkplug B - `spBv1.0/&lt;group&gt;/&lt;type&gt;/&lt;edge-node&gt;[/&lt;device&gt;]` plus the metric name,
///   so that NBIRTH/DBIRTH aliases are resolved and DDATA/NDATA updates the latest value.
///
/// The device talks to its own broker (usually a local Mosquitto the Sparkplug edge nodes already
/// publish to). Birth topics of Sparkplug metric subscriptions are subscribed too, so a value that
/// was only ever said in an NBIRTH is still served.
/// </summary>
public sealed class MqttSubscribeDriver(ISecretProtector secrets, ILogger<MqttSubscribeDriver> logger) : IProtocolDriver
{
    private sealed record Message(byte[] Payload, DateTime ReceivedUtc);

    private sealed class Session
    {
        public required IMqttClient Client;
        public required string Key;
        public readonly ConcurrentDictionary<string, Message> Last =
            new(StringComparer.Ordinal);                                 // topic (filter) -> last message
        public readonly ConcurrentDictionary<string, ConcurrentDictionary<ulong, string>> Aliases = new();       // spb scope -> metric alias -> name
        public readonly ConcurrentDictionary<string, (object? Value, DateTime WhenUtc)> Metrics = new();         // scope|metric -> last value
        public readonly HashSet<string> Subscribed = new(StringComparer.Ordinal);    // active filters
        public readonly SemaphoreSlim Lock = new(1, 1);
    }

    private readonly ConcurrentDictionary<int, Session> _sessions = new();

    public DeviceProtocol Protocol => DeviceProtocol.MqttSubscribe;

    public async Task<DriverReadResult> ReadAsync(DeviceDefinition device, IReadOnlyList<TagDefinition> tags, CancellationToken ct)
    {
        var result = new DriverReadResult();
        var settings = (MqttSubscribeSettings)device.Settings;

        // resolve each tag's subscription; tags that don't are failed now and not worth a session
        var subs = new List<(TagDefinition Tag, MqttSource Src)>();
        foreach (var tag in tags)
        {
            if (MqttSources.TryParse(tag.NodeId, out var src, out var err))
                subs.Add((tag, src));
            else
                result.Failed[tag.Id] = err!;
        }

        Session s = await SessionAsync(device, ct);
        await EnsureSubscribedAsync(s, subs.Select(x => x.Src), ct);
        result.AlwaysResponds = s.Client.IsConnected;

        var now = DateTime.UtcNow;
        foreach (var (tag, src) in subs)
        {
            var (value, whenUtc, err) = Resolve(s, src, tag.DataType);
            if (err != null)
            {
                result.Failed[tag.Id] = err;
            }
            else if (settings.StaleAfterSec > 0 && now - whenUtc > TimeSpan.FromSeconds(settings.StaleAfterSec))
                result.Failed[tag.Id] = $"no message for {(int)(now - whenUtc).TotalSeconds} s";
            else
            {
                // text only for a tag that actually says Text; on a number tag a string value
                // (whatever the source JSON held) has nothing to be and fails like any bad payload
                switch (value)
                {
                    case string str when tag.DataType == TagDataType.String:
                        result.Texts[tag.Id] = str;
                        break;
                    case double d when double.IsFinite(d):
                        result.Values[tag.Id] = tag.DataType == TagDataType.Bool ? (d != 0 ? 1 : 0) : d;
                        break;
                    default:
                        result.Failed[tag.Id] = "payload is not a number";
                        break;
                }
            }
        }
        if (!s.Client.IsConnected) throw new IOException($"MQTT {device.Endpoint}: not connected");
        return result;
    }

    public Task<WriteOutcome> WriteAsync(DeviceDefinition device, TagDefinition tag, double value, CancellationToken ct)
        => Task.FromResult(new WriteOutcome { Message = "MQTT tags are read-only (subscribed values)." });

    public async Task CloseAsync(DeviceDefinition device)
    {
        if (_sessions.TryRemove(device.Id, out var s))
            try { await s.Client.DisconnectAsync(); s.Client.Dispose(); } catch { }
    }

    private async Task<Session> SessionAsync(DeviceDefinition device, CancellationToken ct)
    {
        var st = (MqttSubscribeSettings)device.Settings;
        string key = $"{st.BrokerHost}:{st.BrokerPort}:{st.UseTls}:{st.Username}:{device.Secret}:{st.ClientId}";
        if (_sessions.TryGetValue(device.Id, out var existing) && existing.Key == key)
        {
            if (!existing.Client.IsConnected) await ConnectAsync(existing, device, st, ct);
            return existing;
        }
        await CloseAsync(device);

        var client = new MqttClientFactory().CreateMqttClient();
        var session = new Session { Client = client, Key = key };
        client.ApplicationMessageReceivedAsync += e =>
        {
            var topic = e.ApplicationMessage.Topic;
            var payload = e.ApplicationMessage.Payload.ToArray();
            session.Last[topic] = new Message(payload, DateTime.UtcNow);
            if (topic.StartsWith("spBv1.0/", StringComparison.Ordinal))
                OnSparkplug(session, topic, payload);
            return Task.CompletedTask;
        };
        _sessions[device.Id] = session;
        await ConnectAsync(session, device, st, ct);
        return session;
    }

    private async Task ConnectAsync(Session s, DeviceDefinition device, MqttSubscribeSettings st, CancellationToken ct)
    {
        await s.Lock.WaitAsync(ct);
        try
        {
            if (!s.Client.IsConnected)
            {
                var o = new MqttClientOptionsBuilder()
                    .WithTcpServer(st.BrokerHost, st.BrokerPort <= 0 ? 1883 : st.BrokerPort)
                    .WithClientId(string.IsNullOrWhiteSpace(st.ClientId)
                        ? $"torroria-sub-{Environment.MachineName.ToLowerInvariant()}-{device.Id}"
                        : st.ClientId)
                    .WithCleanSession()
                    .WithTimeout(TimeSpan.FromSeconds(10));
                if (!string.IsNullOrWhiteSpace(st.Username))
                    o = o.WithCredentials(st.Username, secrets.Unprotect(device.Secret));
                if (st.UseTls)
                    o = o.WithTlsOptions(t => t.UseTls());
                try { await s.Client.ConnectAsync(o.Build(), ct); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { throw new IOException($"MQTT {st.BrokerHost}:{st.BrokerPort}: {ex.Message}", ex); }
                s.Subscribed.Clear();      // a fresh connection drops the old subscriptions
                logger.LogInformation("MQTT subscriber connected to {Host}:{Port}", st.BrokerHost, st.BrokerPort);
            }
        }
        finally { s.Lock.Release(); }
    }

    /// <summary>
    /// Makes sure every filter a tag needs is subscribed - a Sparkplug metric may only ever be
    /// announced in a BIRTH, so the matching BIRTH topic has to be added too. Filters already
    /// subscribed are not touched again.
    /// </summary>
    private static async Task EnsureSubscribedAsync(Session s, IEnumerable<MqttSource> sources, CancellationToken ct)
    {
        var wanted = new HashSet<string>(StringComparer.Ordinal);
        foreach (var src in sources)
        {
            wanted.Add(src.Topic);
            if (src.SparkplugMetric != null)
            {
                var birth = BirthTopic(src.Topic);
                if (birth != null) wanted.Add(birth);
            }
        }
        var missing = wanted.Where(t => !s.Subscribed.Contains(t)).ToList();
        if (missing.Count == 0 || !s.Client.IsConnected) return;

        var o = new MqttClientSubscribeOptionsBuilder();
        foreach (var t in missing)
            o = o.WithTopicFilter(t, MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce);
        await s.Client.SubscribeAsync(o.Build(), ct);
        foreach (var t in missing) s.Subscribed.Add(t);
    }

    /// <summary>The birth topic of a Sparkplug data topic (`spBv1.0/group/DDATA/edge/device` -> `spBv1.0/group/DBIRTH/edge/device`); null for anything else.</summary>
    internal static string? BirthTopic(string topic)
    {
        var p = topic.Split('/');
        if (p.Length < 4 || p[0] != "spBv1.0") return null;
        p[2] = p[2] switch { "DDATA" => "DBIRTH", "NDATA" => "NBIRTH", _ => p[2] };
        return string.Join('/', p);
    }

    /// <summary>
    /// The node a Sparkplug topic talks about - the part before the message type, so a wildcard in
    /// it (a whole group via `spBv1.0/#`, a handful of edge nodes via `+`) is subscribed once and
    /// BIRTH, DATA and DEATH still land in the same scope. Null for anything that is not Sparkplug.
    /// </summary>
    internal static string? SparkplugScope(string topic)
    {
        var p = topic.Split('/');
        if (p.Length < 4 || p[0] != "spBv1.0") return null;
        return p.Length < 5 ? $"{p[1]}/{p[3]}" : $"{p[1]}/{p[3]}/{p[4]}";
    }

    private static void OnSparkplug(Session s, string topic, byte[] payload)
    {
        var scope = SparkplugScope(topic);
        if (scope == null) return;
        List<SparkplugB.ReceivedMetric> metrics;
        try { metrics = SparkplugB.DecodeMetrics(payload); }
        catch { return; }
        var type = topic.Split('/')[2];
        var aliases = s.Aliases.GetOrAdd(scope, _ => new ConcurrentDictionary<ulong, string>());
        foreach (var m in metrics)
        {
            if (type.EndsWith("BIRTH") && m.Name != null && m.Alias != null) aliases[m.Alias.Value] = m.Name;
            var name = m.Name ?? (m.Alias != null && aliases.TryGetValue(m.Alias.Value, out var n) ? n : null);
            if (name != null) s.Metrics[scope + "|" + name] = (m.Value, DateTime.UtcNow);
        }
    }

    /// <summary>Picks the value out of the last message of one subscription, or explains why there is none.</summary>
    private static (object? Value, DateTime WhenUtc, string? Error) Resolve(Session s, MqttSource src, TagDataType type)
    {
        if (src.SparkplugMetric != null)
        {
            var scope = SparkplugScope(src.Topic);
            if (scope == null) return (null, default, "metric: needs a Sparkplug topic (spBv1.0/group/DDATA/edge/device)");
            if (!s.Metrics.TryGetValue(scope + "|" + src.SparkplugMetric, out var m))
                return (null, default, "waiting for the metric (BIRTH or DATA)");
            return (Normalise(m.Value, type), m.WhenUtc, null);
        }
        if (!s.Last.TryGetValue(src.Topic, out var msg))
            return (null, default, "waiting for the first message");
        string text = Encoding.UTF8.GetString(msg.Payload).Trim();
        if (src.JsonPath != null)
        {
            try
            {
                using var doc = JsonDocument.Parse(text);
                // absent -> fail; present-but-not-convertible (null, a string) -> the Normalise
                // fallthrough "payload is not a number"; the two cases stay distinct
                if (JsonPath(doc.RootElement, src.JsonPath!) is not { } el)
                    return (null, msg.ReceivedUtc, $"{src.JsonPath} not in the message");
                object? v = el.ValueKind switch
                {
                    JsonValueKind.Number => el.GetDouble(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.String => el.GetString(),
                    _ => null
                };
                return (Normalise(v, type), msg.ReceivedUtc, null);
            }
            catch (JsonException) { return (null, msg.ReceivedUtc, "message is not JSON"); }
        }
        return (Normalise(text, type), msg.ReceivedUtc, null);
    }

    /// <summary>
    /// A value shaped for the tag: a Text tag wants the text as it came (a number arriving on it is
    /// still a number, as text), a Bool tag a boolean, anything else a double - a string that is not
    /// a number is still tried as one (republished numbers move between brokers as text).
    /// </summary>
    internal static object? Normalise(object? v, TagDataType type)
    {
        if (type == TagDataType.String)
            return v switch { null => null, string str => str, bool b => b ? "true" : "false",
                double d => d.ToString(CultureInfo.InvariantCulture), _ => v.ToString() };
        return v switch
        {
            double d => d,
            bool b => b ? 1.0 : 0.0,
            string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) => d,
            string s when s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("on", StringComparison.OrdinalIgnoreCase) => 1.0,
            string s when s.Equals("false", StringComparison.OrdinalIgnoreCase) || s.Equals("off", StringComparison.OrdinalIgnoreCase) => 0.0,
            _ => null
        };
    }

    /// <summary>A small subset of JSONPath: `$.a.b[0].c`, `$['a'].b` - keys and array indexes, nothing fancier.</summary>
    internal static JsonElement? JsonPath(JsonElement root, string path)
    {
        var el = root;
        string p = path.Trim();
        if (!p.StartsWith('$')) return null;
        int i = 1;
        while (i < p.Length)
        {
            if (p[i] == '.')
            {
                int j = i + 1; while (j < p.Length && p[j] != '.' && p[j] != '[') j++;
                string key = p[(i + 1)..j];
                if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(key, out el)) return null;
                i = j;
            }
            else if (p[i] == '[')
            {
                int j = p.IndexOf(']', i); if (j < 0) return null;
                string idx = p[(i + 1)..j].Trim();
                if (idx.StartsWith('\'') && idx.EndsWith('\''))
                {
                    if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(idx[1..^1], out el)) return null;
                }
                else if (int.TryParse(idx, out var n))
                {
                    if (el.ValueKind != JsonValueKind.Array || n < 0 || n >= el.GetArrayLength()) return null;
                    el = el[n];
                }
                else return null;
                i = j + 1;
            }
            else return null;
        }
        return el;
    }
}
