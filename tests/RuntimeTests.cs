using System.Net;
using Xunit;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging.Abstractions;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Historian;
using ModbusDatalogger.Server.Runtime;

namespace ModbusDatalogger.Tests;

public class RuntimeTests
{
    const long Min = RollupMaintainer.MinuteMs;

    static HistorianOptions NewHistorian()
    {
        var dir = Directory.CreateTempSubdirectory("sentriq-hist").FullName;
        var options = new HistorianOptions { Path = HistorianDb.PathFor(Path.Combine(dir, "config.db")) };
        HistorianDb.EnsureSchema(options.Path);
        return options;
    }

    [Fact]
    public async Task Historian_writes_samples_and_returns_raw_and_bucketed_rows_for_a_range()
    {
        var options = NewHistorian();
        var writer = new HistorianWriter(options, NullLogger<HistorianWriter>.Instance);
        var t0 = (HistorianDb.ToMs(DateTime.UtcNow) / (2 * Min) - 5) * 2 * Min;   // even minute, ~10 min ago
        writer.AddRecovered([new Sample(7, t0, 1, TagQuality.Good)]);          // held until the writer runs
        await writer.StartAsync(CancellationToken.None);
        for (var i = 1; i < 6; i++) writer.Enqueue(new Sample(7, t0 + i * Min / 2, i + 1, TagQuality.Good));
        writer.Enqueue(new Sample(7, t0 + 3 * Min, null, TagQuality.Bad));
        writer.Enqueue(new Sample(7, t0, 99, TagQuality.Good));                 // a repeat of a stored row is kept once
        await writer.StopAsync(CancellationToken.None);                          // flushes and rolls up

        Assert.Equal(7, writer.Stats.TotalRows);
        var store = new HistorianStore(options);
        var raw = await store.ReadRawAsync([7], t0, t0 + 3 * Min, 0, 100, descending: false);
        Assert.Equal(new double?[] { 1, 2, 3, 4, 5, 6, null }, raw.Select(r => r.Value));
        Assert.Equal(TagQuality.Bad, raw[^1].Quality);
        Assert.Equal(6, (await store.ReadRawAsync([7], t0, t0 + 3 * Min, 0, 100, goodOnly: true)).Count);

        // Minute buckets come from the roll-up the writer maintains; the bad row carries no value.
        Assert.True(long.Parse((await store.GetMetaAsync(RollupMaintainer.WatermarkKey))!) >= t0 + 4 * Min);
        var buckets = await store.ReadBucketsAsync([7], t0, t0 + 4 * Min - 1, Min);
        Assert.Equal(new[] { t0, t0 + Min, t0 + 2 * Min }, buckets.Select(b => b.BucketTs));
        Assert.Equal(new[] { 1.5, 3.5, 5.5 }, buckets.Select(b => b.Avg));
        Assert.Equal(new double[] { 2, 4, 6 }, buckets.Select(b => b.Max));
        var two = await store.ReadBucketsAsync([7], t0, t0 + 4 * Min - 1, 2 * Min);
        Assert.Equal(new[] { (1d, 4d, 4L), (5d, 6d, 2L) }, two.Select(b => (b.Min, b.Max, b.Count)));
    }

    [Fact]
    public void Logging_decider_keeps_periodic_buckets_deadbands_heartbeats_and_one_bad_row()
    {
        var d = new LoggingDecider();
        var periodic = new TagDefinition { Id = 1, LogMode = LogMode.Periodic, LogIntervalMs = 1000 };
        Assert.Equal(1000, d.OnValue(periodic, 1500, 1)!.Value.Ts);               // stamped at its bucket
        Assert.Null(d.OnValue(periodic, 1900, 2));                                // same bucket
        Assert.Equal(2000, d.OnValue(periodic, 2100, 3)!.Value.Ts);

        var onChange = new TagDefinition
        {
            Id = 2, LogMode = LogMode.OnChange, LogDeadband = 10, LogDeadbandMode = DeadbandMode.Percent,
            EngLow = 0, EngHigh = 50, LogMaxIntervalSec = 60,
        };
        Assert.NotNull(d.OnValue(onChange, 0, 20));
        Assert.Null(d.OnValue(onChange, 1000, 24.9));                            // 10 % of 0..50 = 5
        Assert.NotNull(d.OnValue(onChange, 2000, 25.1));
        Assert.NotNull(d.OnValue(onChange, 62_000, 25.1));                       // heartbeat
        var bad = d.OnBad(onChange, 63_000);
        Assert.Equal((null, TagQuality.Bad), (bad!.Value.Value, bad.Value.Quality));
        Assert.Null(d.OnBad(onChange, 64_000));
        Assert.NotNull(d.OnValue(onChange, 65_000, 25.1));                       // good again: logged although unchanged

        Assert.Null(d.OnValue(new TagDefinition { Id = 3, LogMode = LogMode.Disabled }, 0, 1));
    }

    [Fact]
    public void Registry_sends_a_full_snapshot_then_only_what_changed()
    {
        var reg = new TagRegistry();
        reg.SetLayout([new TagDefinition { Id = 1, Name = "Flow", Unit = "m3/h", DeviceId = 4 }], [(-4, "_Comms.Pump", 4)]);
        var now = DateTime.UtcNow;
        Assert.True(reg.Publish(1, 12.5, now));
        Assert.True(reg.Publish(-4, 1, now));
        var full = reg.BuildMessage(0, true, null);
        Assert.Equal(new[] { "Flow", "_Comms.Pump" }, full.Tags!.Select(t => t.Name).Order(StringComparer.Ordinal));
        Assert.Equal(2, full.Values.Count);

        Assert.False(reg.Publish(1, 12.5, now.AddSeconds(1)));                   // unchanged: no new sequence
        Assert.Equal(full.Seq, reg.Sequence);
        Assert.True(reg.SetQuality(1, LiveQuality.Bad));
        var delta = reg.BuildMessage(full.Seq, false, null);
        Assert.Null(delta.Tags);
        Assert.Equal((1, LiveQuality.Bad), (delta.Values.Single().Id, delta.Values.Single().Quality));
        Assert.Equal(new[] { "_Comms.Pump" }, reg.Snapshot(true).Where(p => p.Quality == "Good").Select(p => p.TagName));
        Assert.Equal(new[] { "Flow" }, reg.Snapshot(false).Select(p => p.TagName));

        var layout = reg.LayoutVersion;
        reg.SetLayout([], [(-4, "_Comms.Pump", 4)]);
        Assert.NotEqual(layout, reg.LayoutVersion);
        Assert.False(reg.TryGet("Flow", out _));
    }
}

/// <summary>The polling path through the running server: the built-in simulator on a free 127.0.0.1 port.</summary>
[Collection("web")]
public class RuntimeServerTests(WebFixture web)
{
    static async Task<int> SimulatorAsync(HttpClient c)
    {
        var st = (await ServerFixture.ReadAsync(await c.GetAsync("/api/simulator/status"))).GetProperty("data");
        if (st.GetProperty("running").GetBoolean()) return st.GetProperty("port").GetInt32();
        var port = ServerFixture.FreePort();
        var r = await ServerFixture.ReadAsync(await c.PostAsJsonAsync("/api/simulator/start", new { port, unitId = 1 }));
        Assert.True(r.GetProperty("success").GetBoolean(), r.ToString());
        return port;
    }

    static async Task AddDeviceAsync(HttpClient c, string name, int port, object register)
    {
        var r = await ServerFixture.ReadAsync(await c.PutAsJsonAsync("/api/config", new
        {
            deviceName = name, ipAddress = "127.0.0.1", port, unitIdentifier = 1,
            pollingFrequencyValue = 500, pollingUnit = "ms", isActive = true, registers = new[] { register },
        }));
        Assert.True(r.GetProperty("success").GetBoolean(), r.ToString());
    }

    /// <summary>Tag name to (value, quality) from a full GET /api/live.</summary>
    static async Task<Dictionary<string, (double V, int Q)>> LiveAsync(HttpClient c)
    {
        var d = (await ServerFixture.ReadAsync(await c.GetAsync("/api/live?since=0"))).GetProperty("data").GetProperty("delta");
        var names = d.GetProperty("tags").EnumerateArray()
            .ToDictionary(t => t.GetProperty("id").GetInt32(), t => t.GetProperty("name").GetString()!);
        return d.GetProperty("v").EnumerateArray().ToDictionary(v => names[v.GetProperty("i").GetInt32()],
            v => (v.GetProperty("v").GetDouble(), v.GetProperty("q").GetInt32()));
    }

    static async Task<T> UntilAsync<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        T last = default!;
        for (var i = 0; i < 120; i++)
        {
            last = await read();
            if (done(last)) return last;
            await Task.Delay(250);
        }
        Assert.Fail("Timed out; last read: " + JsonSerializer.Serialize(last));
        return last;
    }

    [Fact]
    public async Task Polls_a_simulator_device_into_live_values_and_the_historian_and_marks_it_bad_when_it_goes()
    {
        var c = await web.AdminAsync();
        var port = await SimulatorAsync(c);
        await AddDeviceAsync(c, "RT Sim A", port,
            new { registerAddress = 0, dataType = "Int16", tagName = "RtTempA", unit = "C", scaleFactor = 0.1 });

        var live = await UntilAsync(() => LiveAsync(c), l => l.TryGetValue("RtTempA", out var t) && t.Q == 192
            && l.TryGetValue("_Comms.RT Sim A", out var comms) && comms.V == 1);
        Assert.InRange(live["RtTempA"].V, 20, 30);                               // the simulator's 200..300 raw, x0.1

        var series = await UntilAsync(async () => (await ServerFixture.ReadAsync(
                await c.GetAsync("/api/history/trend?tags=RtTempA&minutes=5"))).GetProperty("data")[0],
            s => s.GetProperty("points").GetArrayLength() > 0);
        Assert.Equal("C", series.GetProperty("unit").GetString());
        Assert.InRange(series.GetProperty("points")[0].GetProperty("avg").GetDouble(), 20, 30);

        await c.PostAsync("/api/simulator/stop", null);
        await UntilAsync(() => LiveAsync(c), l => l["RtTempA"].Q == 0 && l["_Comms.RT Sim A"].V == 0);
    }

    static async Task<string?> AlarmStateAsync(HttpClient c, string rule) =>
        (await ServerFixture.ReadAsync(await c.GetAsync("/api/alarms/active"))).GetProperty("data").EnumerateArray()
            .Where(a => a.GetProperty("name").GetString() == rule).Select(a => a.GetProperty("state").GetString()).FirstOrDefault();

    [Fact]
    public async Task A_tag_write_goes_out_over_modbus_tcp_reads_back_and_the_polled_value_drives_an_alarm()
    {
        var c = await web.AdminAsync();
        var port = await SimulatorAsync(c);
        await AddDeviceAsync(c, "RT Sim B", port,
            new { registerAddress = 20, dataType = "Int16", tagName = "RtSetB", writable = true });
        await UntilAsync(() => LiveAsync(c), l => l.TryGetValue("RtSetB", out var t) && t.Q == 192);
        var rule = await ServerFixture.ReadAsync(await c.PutAsJsonAsync("/api/alarms/rules",
            new { name = "RtSetB high", tag = "RtSetB", conditionType = "High", limit = 40, priority = "High", enabled = true }));
        Assert.True(rule.GetProperty("success").GetBoolean(), rule.ToString());

        var w = await ServerFixture.ReadAsync(await c.PostAsJsonAsync("/api/hmi/write", new { tag = "RtSetB", value = 42 }));
        Assert.True(w.GetProperty("success").GetBoolean(), w.ToString());
        Assert.True(w.GetProperty("data").GetProperty("verified").GetBoolean());
        Assert.Equal(42, w.GetProperty("data").GetProperty("readBack").GetDouble());
        await UntilAsync(() => LiveAsync(c), l => l["RtSetB"].V == 42);           // and the poller reads it back

        Assert.Equal("Unacked", await UntilAsync(() => AlarmStateAsync(c, "RtSetB high"), s => s != null));
        await c.PostAsJsonAsync("/api/hmi/write", new { tag = "RtSetB", value = 10 });
        await UntilAsync(() => AlarmStateAsync(c, "RtSetB high"), s => s == "RtnUnacked");   // cleared, not yet acknowledged
    }

    [Fact]
    public async Task The_live_hub_greets_then_pushes_a_snapshot_and_status_to_a_subscriber()
    {
        await web.AdminAsync();
        var url = web.Server.BaseUrl + "/hubs/live";
        await Assert.ThrowsAnyAsync<Exception>(() => new HubConnectionBuilder().WithUrl(url).Build().StartAsync());

        var cookies = new CookieContainer();
        using var c = new HttpClient(new HttpClientHandler { CookieContainer = cookies }) { BaseAddress = new Uri(web.Server.BaseUrl) };
        Assert.True((await WebFixture.LoginAsync(c, "admin", WebFixture.NewPassword)).GetProperty("success").GetBoolean());
        var hello = new TaskCompletionSource<int>();
        var full = new TaskCompletionSource<LiveDeltaDto>();
        var status = new TaskCompletionSource<JsonElement>();
        await using var hub = new HubConnectionBuilder().WithUrl(url, o => o.Cookies = cookies).Build();
        hub.On<JsonElement>("hello", h => hello.TrySetResult(h.GetProperty("protocol").GetInt32()));
        hub.On<LiveDeltaDto>("live", d => { if (d.Full) full.TrySetResult(d); });
        hub.On<JsonElement>("status", s => status.TrySetResult(s));
        await hub.StartAsync();

        Assert.Equal(LiveProtocol.Version, await hello.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.True(await hub.InvokeAsync<bool>("Subscribe"));
        Assert.NotNull((await full.Task.WaitAsync(TimeSpan.FromSeconds(10))).Tags);
        Assert.True((await status.Task.WaitAsync(TimeSpan.FromSeconds(10))).GetProperty("isPolling").GetBoolean());
    }
}
