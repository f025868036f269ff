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
