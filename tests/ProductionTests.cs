/*
 * Tests of production features against a shared plant fixture: OEE worked out from logged line
 * history and a coded stop, a recipe version drafted, approved and downloaded with read-back, and
 * a logbook page handed over, accepted and signed off. Services are taken from the fixture and
 * called directly, each write passing the actor's id, name and address. Approval and sign-off are
 * two steps: a prepare call returns a hash that the complete call must pass back.
 */
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Historian;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Tests;

/// <summary>
/// The plant collection shares one fixture, and its tests run one after another.
/// </summary>
[Collection("plant")]
public class ProductionTests(PlantFixture f)
{
    [Fact]
    public async Task A_shifts_OEE_comes_from_the_logged_run_signal_counts_and_coded_downtime()
    {
        // Line tags logged on change (held between samples), not polled.
        var device = new Device { Name = "Line 1", IsEnabled = false };
        device.SetSettings(new ModbusTcpSettings { Host = "127.0.0.1", Port = 1502 });
        // Each tag's address is its index in the list: 0, 1 and 2.
        foreach (var (name, i) in new[] { "Line.Run", "Line.Count", "Line.Reject" }.Select((n, i) => (n, i)))
            device.Tags.Add(new Tag { Name = name, Address = i, LogMode = LogMode.OnChange, LogMaxIntervalSec = 0 });
        await using (var db = await f.Get<IDbContextFactory<AppDbContext>>().CreateDbContextAsync())
        {
            db.Devices.Add(device);
            await db.SaveChangesAsync();
        }
        f.Get<CatalogState>().Bump();

        // Yesterday's 08:00-12:00 shift with a 20-minute break; ideal rate 10/min.
        var prod = f.Get<IProductionService>();
        // Yesterday, so the whole shift lies in the past and is covered by the samples below.
        var date = DateOnly.FromDateTime(DateTime.Now.AddDays(-1));
        await prod.SaveShiftAsync(new ShiftDto { Name = "Early", StartTime = "08:00", EndTime = "12:00",
            Breaks = [new ShiftBreakDto { Name = "Lunch", OffsetMinutes = 120, DurationMinutes = 20 }] }, "u1", "alice", "127.0.0.1");
        await f.Get<IOeeService>().SaveSettingsAsync(new OeeSettings { Enabled = true, LineName = "Line 1", RunningTag = "Line.Run",
            CountTag = "Line.Count", RejectTag = "Line.Reject", IdealRatePerMin = 10, MinStopSeconds = 60 }, "u1", "alice", "127.0.0.1");

        // Runs from before the shift, stops 09:00-09:30; 1520 made, 76 rejected.
        var t0 = TimeZoneInfo.ConvertTimeToUtc(date.ToDateTime(new TimeOnly(8, 0)));
        var ids = device.Tags.ToDictionary(t => t.Name, t => t.Id);
        // Minutes from 08:00: the -1 rows set values held from before the shift, Run drops at 60
        // and returns at 90, and minute 239 carries the final counts.
        var samples = new (string Tag, int Min, double V)[]
        {
            ("Line.Run", -1, 1), ("Line.Run", 60, 0), ("Line.Run", 90, 1),
            ("Line.Count", -1, 0), ("Line.Count", 120, 700), ("Line.Count", 239, 1520),
            ("Line.Reject", -1, 0), ("Line.Reject", 239, 76),
        };
        var writer = f.Get<IHistorianWriter>();
        foreach (var s in samples) writer.Enqueue(new Sample(ids[s.Tag], HistorianDb.ToMs(t0.AddMinutes(s.Min)), s.V, 192));
        var store = f.Get<HistorianStore>();
        // The writer stores asynchronously, so the report waits until all eight rows are counted.
        await PlantFixture.UntilAsync(async () => await store.CountRawAsync(ids.Values.ToList(), 0, long.MaxValue) == samples.Length);

        var breakdown = (await prod.GetReasonsAsync()).Single(r => r.Code == "BRK-MECH");
        // Coding the stop that began at minute 60 attaches the reason and the comment shown in the
        // report.
        await prod.CodeStopAsync(new CodeStopRequest { StartUtc = t0.AddMinutes(60), ReasonId = breakdown.Id, Comment = "bearing" }, "u1", "alice", "127.0.0.1");

        var shift = Assert.Single((await prod.GetShiftReportAsync(date)).Shifts);
        var oee = shift.Oee;
        Assert.Equal("Early", shift.ShiftName);
        // The 20 planned minutes are the lunch break and the 30 unplanned are the 60 to 90 stop,
        // well over MinStopSeconds.
        Assert.Equal(20, oee.PlannedStopMinutes);
        Assert.Equal(30, oee.UnplannedStopMinutes);
        Assert.Equal(Math.Round(190 / 220.0, 4), oee.Availability);   // (220 planned - 30 down) / 220
        Assert.Equal(0.8, oee.Performance);                           // 1520 of 1900 ideal over 190 min
        Assert.Equal(0.95, oee.Quality);                              // 1444 good of 1520
        // OEE is the product of the three factors, rounded to four places.
        Assert.Equal(Math.Round(oee.Availability * 0.8 * 0.95, 4), oee.Oee);
        var stop = Assert.Single(oee.Stops);
        Assert.Equal(("BRK-MECH", 30.0, "bearing"), (stop.ReasonCode, stop.Minutes, stop.Comment));
    }

    [Fact]
    public async Task A_recipe_version_approved_and_downloaded_to_the_simulator_reads_back()
    {
        var recipes = f.Get<RecipeService>();
        var actor = new RecipeService.Actor("u1", "alice", "127.0.0.1");
        var (created, msg, recipe) = await recipes.CreateAsync(new RecipeDto { Name = "Mix A" }, actor);
        Assert.True(created, msg);

        // Values beyond a tag's write limit are refused; an unapproved draft cannot be downloaded.
        var (ok, problem) = await recipes.SaveDraftAsync(recipe!.Id, new RecipeDraftRequest { Parameters = [new() { Tag = "Rc.Temp", Value = 150 }] }, actor);
        Assert.False(ok);
        Assert.Contains("outside the write limits", problem);
        (ok, msg) = await recipes.SaveDraftAsync(recipe.Id, new RecipeDraftRequest
            { Parameters = [new() { Tag = "Rc.Speed", Value = 1200 }, new() { Tag = "Rc.Temp", Value = 65 }], ChangeNote = "first" }, actor);
        Assert.True(ok, msg);
        // Version 1 exists but is not approved, so the download fails.
        Assert.False((await recipes.DownloadAsync(recipe.Id, 1, actor, null, default)).Ok);

        // The hash from staging must be passed to CompleteApprovalAsync to finish the approval.
        var (staged, _, hash) = await recipes.PrepareApprovalAsync(recipe.Id, 1);
        Assert.True(staged);
        Assert.True((await recipes.CompleteApprovalAsync(recipe.Id, 1, hash!, actor)).Ok);

        var (done, text, record) = await recipes.DownloadAsync(recipe.Id, 1, actor, "batch 42", default);
        Assert.True(done, text);
        Assert.Equal("Completed", record!.Status);
        // Each parameter is verified by reading it back and comparing with its target.
        Assert.All(record.Results, r => Assert.True(r.Verified && r.ReadBack == r.Target, r.Message));
        // The simulator's live values must also reach the targets, polled because they update
        // asynchronously.
        await PlantFixture.UntilAsync(() => Task.FromResult(f.Live("Rc.Speed") == 1200 && f.Live("Rc.Temp") == 65));
        Assert.Equal(1, (await recipes.GetAsync(recipe.Id))!.ApprovedVersion);
    }

    [Fact]
    public async Task A_logbook_shift_is_handed_over_accepted_and_signed_off()
    {
        var logbook = f.Get<LogbookService>();
        LogbookService.Actor alice = new("u1", "alice", "127.0.0.1"), bob = new("u2", "bob", "127.0.0.1"), carol = new("u3", "carol", "127.0.0.1");
        var page = (await logbook.GetCurrentAsync())!;
        Assert.True((await logbook.AddEntryAsync(page.Id, new NewLogEntryRequest { Category = "Event", Text = "Pump 2 tripped, reset" }, alice)).Ok);

        // Every checklist item of the page is marked Done.
        var checklist = page.Checklist.Select(c => new ChecklistItemDto { Item = c.Item, State = "Done" }).ToList();
        // Leaving out the first item makes the handover fail; the full list passes.
        Assert.False((await logbook.HandOverAsync(page.Id, new HandoverRequest { Summary = "Quiet", Checklist = checklist.Skip(1).ToList() }, alice)).Ok);
        Assert.True((await logbook.HandOverAsync(page.Id, new HandoverRequest { Summary = "Quiet", Checklist = checklist }, alice)).Ok);
        Assert.False((await logbook.AcceptAsync(page.Id, new AcceptHandoverRequest(), alice)).Ok);   // not by the one handing over
        Assert.True((await logbook.AcceptAsync(page.Id, new AcceptHandoverRequest { Note = "ok" }, bob)).Ok);

        var (ready, _, hash) = await logbook.PrepareSignOffAsync(page.Id);
        Assert.True(ready);
        // A hash other than the one from PrepareSignOffAsync is refused.
        Assert.False((await logbook.CompleteSignOffAsync(page.Id, "0000", "?", carol)).Ok);
        Assert.True((await logbook.CompleteSignOffAsync(page.Id, hash, "reviewed", carol)).Ok);

        var signed = (await logbook.GetAsync(page.Id))!;
        // The record names the three different actors of handover, acceptance and sign-off, and
        // keeps the prepared hash.
        Assert.Equal(("SignedOff", "alice", "bob", "carol", hash), (signed.Status, signed.HandedOverBy, signed.AcceptedBy, signed.SignedOffBy, signed.RecordHash));
        Assert.Equal("Pump 2 tripped, reset", Assert.Single(signed.Entries).Text);
        // A signed-off page takes no more entries, and a new page becomes current.
        Assert.False((await logbook.AddEntryAsync(page.Id, new NewLogEntryRequest { Text = "late" }, bob)).Ok);
        Assert.NotEqual(page.Id, (await logbook.GetCurrentAsync())!.Id);
    }
}
