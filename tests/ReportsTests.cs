/*
 * Report tests on an in-process server with its own temporary database, seeded through the
 * historian writer. PDFs are checked through their extracted text and Excel files through
 * ClosedXML; a scheduled report is emailed to a small SMTP listener in the test and its PDF
 * attachment decoded from base64. A schedule that cannot send records its failure, and rotation
 * purges the old rows into a compressed CSV archive. The tests share one fixture; the report
 * window excludes the old rows, so rotation purging them does not change the recent data the other
 * tests read.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Helpers;
using ModbusDatalogger.Server.Historian;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;
using ModbusDatalogger.Server.Services;
using Xunit;
using Pig = UglyToad.PdfPig.PdfDocument;

namespace ModbusDatalogger.Tests;

/// <summary>The server in-process on an empty data folder (so in its trial), with two tags whose values
/// were logged through the historian writer: 30 recent samples each and 5 from 100 days ago.</summary>
public sealed class ReportsFixture : WebApplicationFactory<Program>, IAsyncLifetime
{
    /// <summary>
    /// A fresh temporary folder per fixture, deleted in DisposeAsync.
    /// </summary>
    public string DataDir { get; } = Directory.CreateTempSubdirectory("sentriq-reports-").FullName;
    /// <summary>
    /// Truncated to whole seconds so timestamps formatted to seconds match exactly, e.g.
    /// 12:34:56.789 becomes 12:34:56 and then 11:54:56; the 30 per-minute samples end ten minutes
    /// before now.
    /// </summary>
    public DateTime First { get; } = new DateTime(DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond, DateTimeKind.Utc).AddMinutes(-40);
    public const int Recent = 30, Old = 5;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
        => builder.UseSetting("Database:Path", Path.Combine(DataDir, "datalogger.db"));

    /// <summary>
    /// A new scope per call, which is not disposed.
    /// </summary>
    public T Get<T>() where T : notnull => Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    public async Task InitializeAsync()
    {
        await using (var db = await Get<IDbContextFactory<AppDbContext>>().CreateDbContextAsync())
        {
            var device = new Device { Name = "Tank farm", IsEnabled = false };
            device.SetSettings(new ModbusTcpSettings { Host = "127.0.0.1", Port = 1502 });
            device.Tags.Add(new Tag { Name = "Tank.Level", Unit = "m" });
            device.Tags.Add(new Tag { Name = "Pump.Flow", Unit = "m3/h", Address = 2 });
            db.Devices.Add(device);
            await db.SaveChangesAsync();
            Get<CatalogState>().Bump();
            var writer = Get<IHistorianWriter>();
            var ids = device.Tags.Select(t => t.Id).ToArray();
            // Tank.Level takes 1 + 0.5i, from 1 to 15.5, and Pump.Flow takes 100 + i, from 100 to
            // 129.
            for (var i = 0; i < Recent; i++)
                for (var t = 0; t < 2; t++)
                    writer.Enqueue(new Sample(ids[t], HistorianDb.ToMs(First.AddMinutes(i)), t == 0 ? 1 + i * 0.5 : 100 + i, 192));
            for (var i = 0; i < Old; i++)
                foreach (var id in ids) writer.Enqueue(new Sample(id, HistorianDb.ToMs(First.AddDays(-100).AddMinutes(i)), i, 192));
            var store = Get<HistorianStore>();
            // Up to 100 checks 100 ms apart until all 70 rows are stored.
            for (var n = 0; n < 100 && await store.CountRawAsync(ids, 0, long.MaxValue) < 2 * (Recent + Old); n++) await Task.Delay(100);
        }
    }

    Task IAsyncLifetime.DisposeAsync()
    {
        Dispose();
        // An IOException while deleting is ignored so teardown does not fail on a locked file.
        try { Directory.Delete(DataDir, true); } catch (IOException) { }
        return Task.CompletedTask;
    }
}

public class ReportsTests(ReportsFixture f) : IClassFixture<ReportsFixture>
{
    /// <summary>
    /// Starts a minute before First to include the first sample; the rows 100 days back fall
    /// outside.
    /// </summary>
    ReportFilterDto Window() => new() { StartDate = f.First.AddMinutes(-1), EndDate = DateTime.UtcNow, TagNames = ["Tank.Level", "Pump.Flow"] };

    static string Text(byte[] pdf)
    {
        using var doc = Pig.Open(pdf);
        // Page texts are joined with nothing between them.
        return string.Concat(doc.GetPages().Select(p => p.Text));
    }

    [Fact]
    public async Task Pdf_and_Excel_reports_of_logged_values_hold_the_rows_asked_for()
    {
        var reports = f.Get<IReportService>();
        var text = Text(await reports.GeneratePdfAsync(Window()));
        // One row per timestamp, with both tags in the same row.
        Assert.Contains("Total Rows: 30", text);
        Assert.Contains("Tank.Level", text);
        for (var i = 0; i < ReportsFixture.Recent; i++)
            Assert.Contains(f.First.AddMinutes(i).ToString("yyyy-MM-dd HH:mm:ss") + (1 + i * 0.5).ToString("F2") + (100 + i).ToString("F2"), text);

        using var wb = new XLWorkbook(new MemoryStream(await reports.GenerateExcelAsync(Window())));
        var ws = wb.Worksheet("Data Report");
        // The header row is located by its cell text instead of a fixed position.
        var header = ws.CellsUsed(c => c.GetString() == "Tank.Level (m)").Single();
        var rows = ws.Rows(header.Address.RowNumber + 1, ws.LastRowUsed()!.RowNumber()).ToList();
        Assert.Equal(ReportsFixture.Recent, rows.Count);
        // Rows run newest first: the first is minute 29 with level 1 + 29 * 0.5 = 15.5, the last
        // is minute 0 with flow 100 in column 3.
        Assert.Equal(f.First.AddMinutes(29).ToString("yyyy-MM-dd HH:mm:ss"), rows[0].Cell(1).GetString());
        Assert.Equal(15.5, rows[0].Cell(header.Address.ColumnNumber).GetDouble());
        Assert.Equal(100, rows[^1].Cell(3).GetDouble());
    }

    [Fact]
    public async Task Reports_made_during_the_trial_carry_the_branding_and_the_evaluation_watermark()
    {
        var settings = f.Get<IReportSettingsService>();
        var saved = await settings.SaveAsync(new ReportSettingsDto { Title = "Tank report", CompanyName = "Acme Water", FooterText = "Plant 7" }, "u1", "alice", "127.0.0.1");
        // The server runs without a license, so the saved settings come back with the evaluation
        // watermark.
        Assert.Equal(ReportWatermark.EvaluationText, saved.Watermark);
        Assert.Equal("Acme Water", (await settings.GetAsync()).CompanyName);
        await using (var db = await f.Get<IDbContextFactory<AppDbContext>>().CreateDbContextAsync())
            Assert.True(await db.AuditLogEntries.AnyAsync(a => a.Action == "Report Settings Updated" && a.UserName == "alice"));

        var text = Text(await f.Get<IReportService>().GeneratePdfAsync(Window()));
        Assert.Contains("Tank report", text);
        Assert.Contains("Acme Water", text);
        Assert.Contains("Plant 7", text);
        Assert.Contains(ReportWatermark.EvaluationText, text);
        using var wb = new XLWorkbook(new MemoryStream(await f.Get<IReportService>().GenerateExcelAsync(Window())));
        // Excel carries the watermark on a separate EVALUATION sheet.
        Assert.Equal(ReportWatermark.EvaluationText, wb.Worksheet("EVALUATION").Cell(1, 1).GetString());
    }

    /// <summary>A minimal SMTP listener on 127.0.0.1: accepts one message and returns what it was sent.</summary>
    internal static async Task<string> ReceiveMailAsync(TcpListener listener)
    {
        using var client = await listener.AcceptTcpClientAsync();
        var stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.ASCII);
        var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
        await writer.WriteLineAsync("220 localhost");
        var mail = new StringBuilder();
        var data = false;
        // Reads until the client closes the connection or sends QUIT, recording every line,
        // commands included.
        while (await reader.ReadLineAsync() is { } line)
        {
            mail.Append(line).Append("\r\n");
            // In data mode lines are collected until a lone dot, which is answered 250.
            if (data) { if (line == ".") { data = false; await writer.WriteLineAsync("250 OK"); } continue; }
            var verb = line.Split(' ')[0].ToUpperInvariant();
            // DATA gets 354, QUIT gets 221 and every other command, greetings included, gets 250.
            await writer.WriteLineAsync(verb == "DATA" ? "354 go on" : verb == "QUIT" ? "221 bye" : "250 OK");
            data = verb == "DATA";
            if (verb == "QUIT") break;
        }
        return mail.ToString();
    }

    [Fact]
    public async Task A_scheduled_report_is_rendered_and_emailed_to_its_recipients()
    {
        // Port 0 lets the system pick a port, read back from LocalEndpoint below.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Started without awaiting so the listener is already accepting when the report is sent.
        var received = ReceiveMailAsync(listener);
        await f.Get<INotificationService>().SaveSettingsAsync(new NotificationSettings
        {
            SmtpEnabled = true, SmtpHost = "127.0.0.1", SmtpPort = ((IPEndPoint)listener.LocalEndpoint).Port, SmtpUseTls = false,
            SmtpFrom = "sentriq@plant.test", EmailRecipients = "nobody@plant.test",
        }, "u1", "alice", "127.0.0.1");
        var scheduler = f.Get<IReportSchedulerService>();
        // The schedule's own recipient differs from the notification default, and the RCPT check
        // shows which one is used.
        var schedule = await scheduler.SaveScheduleAsync(new ReportSchedule
        {
            Name = "Tank shift", Enabled = true, Frequency = "Daily", Hour = 6, Format = "Pdf", Recipients = "ops@plant.test", PeriodHours = 2, Aggregation = "raw",
        }, "u1", "alice", "127.0.0.1");

        var (ok, message) = await scheduler.RunAsync(schedule.Id);
        Assert.True(ok, message);
        // WaitAsync caps the wait at 30 seconds.
        var mail = await received.WaitAsync(TimeSpan.FromSeconds(30));
        listener.Stop();
        Assert.Contains("RCPT TO:<ops@plant.test>", mail);
        Assert.Contains("Tank_shift_", mail);
        // The attachment body starts after the first blank line following the PDF content type,
        // and its base64 lines run until a blank line or a boundary.
        var part = mail[mail.IndexOf("Content-Type: application/pdf")..];
        var base64 = string.Concat(part[(part.IndexOf("\r\n\r\n") + 4)..].Split("\r\n").TakeWhile(l => l.Length > 0 && !l.StartsWith("--")));
        // The attached PDF covers the last two hours, so it holds the newest sample's timestamp.
        Assert.Contains(f.First.AddMinutes(29).ToString("yyyy-MM-dd HH:mm:ss"), Text(Convert.FromBase64String(base64)));

        var stored = (await scheduler.GetSchedulesAsync()).Single(s => s.Id == schedule.Id);
        Assert.StartsWith("OK: sent Tank_shift_", stored.LastResult);
        // After a run the daily 06:00 schedule is not due again today but is due tomorrow.
        Assert.False(scheduler.IsDue(stored, DateTime.Now.Date.AddHours(6)));
        Assert.True(scheduler.IsDue(stored, DateTime.Now.Date.AddDays(1).AddHours(6)));
    }

    [Fact]
    public async Task A_schedule_that_cannot_be_sent_records_the_failure()
    {
        var scheduler = f.Get<IReportSchedulerService>();
        // SMTP is disabled after the schedule is saved, so the run fails and its message starts
        // with the reason.
        var schedule = await scheduler.SaveScheduleAsync(new ReportSchedule { Name = "No recipients", Format = "Excel", Recipients = "", PeriodHours = 1 }, "u1", "alice", "127.0.0.1");
        await f.Get<INotificationService>().SaveSettingsAsync(new NotificationSettings { SmtpEnabled = false }, "u1", "alice", "127.0.0.1");
        var (ok, message) = await scheduler.RunAsync(schedule.Id);
        Assert.False(ok);
        Assert.StartsWith("FAILED: SMTP is not enabled", message);
    }

    [Fact]
    public async Task Rotation_archives_and_purges_the_rows_past_their_age()
    {
        var store = f.Get<HistorianStore>();
        var ids = (await store.GetTagStatsAsync()).Select(s => s.TagId).ToList();
        // Writes a 30-day retention with archiving, adding the policy row if none exists yet.
        async Task SetPolicyAsync(bool auto)
        {
            await using var db = await f.Get<IDbContextFactory<AppDbContext>>().CreateDbContextAsync();
            var p = await db.StoragePolicies.FirstOrDefaultAsync() ?? db.StoragePolicies.Add(new StoragePolicy()).Entity;
            p.RetentionDays = 30; p.AutoRotateEnabled = auto; p.ArchiveBeforePurge = true;
            await db.SaveChangesAsync();
        }
        var rotation = f.Get<IDataRotationService>();

        await SetPolicyAsync(false);
        // With automatic rotation off nothing is removed; with it on, the ten rows 100 days old
        // go.
        Assert.Equal(0, await rotation.RotateDataAsync());
        await SetPolicyAsync(true);
        Assert.Equal(2 * ReportsFixture.Old, await rotation.RotateDataAsync());

        // The 60 recent rows stay.
        Assert.Equal(2 * ReportsFixture.Recent, await store.CountRawAsync(ids, 0, long.MaxValue));
        // The archive sits in an archive folder beside the historian file; Single also asserts
        // there is only one.
        var archive = Directory.GetFiles(Path.Combine(Path.GetDirectoryName(store.Path)!, "archive"), "historian_retention_*.csv.gz").Single();
        using var lines = new StreamReader(new GZipStream(File.OpenRead(archive), CompressionMode.Decompress));
        var csv = (await lines.ReadToEndAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // A header line plus the ten purged rows.
        Assert.Equal(1 + 2 * ReportsFixture.Old, csv.Length);
        Assert.Contains(csv, l => l.Contains(",Tank.Level,Tank farm,"));
        // A .sha256 file is written next to the archive.
        Assert.True(File.Exists(archive + ".sha256"));
    }
}
