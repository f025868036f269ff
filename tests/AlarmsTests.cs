using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;
using ModbusDatalogger.Server.Runtime;
using ModbusDatalogger.Server.Security;
using ModbusDatalogger.Server.Services;
using ModbusDatalogger.Server.Services.Escalation;
using ModbusDatalogger.Server.Services.Projects;

namespace ModbusDatalogger.Tests;

/// <summary>The server in-process on its own data folder with a project open, and a device on the
/// built-in simulator (a free 127.0.0.1 port) whose writable holding registers carry the test tags.</summary>
public sealed class PlantFixture : WebApplicationFactory<Program>, IAsyncLifetime
{
    public string DataDir { get; } = Directory.CreateTempSubdirectory("sentriq-plant-").FullName;
    public static readonly string[] SimTags = ["Al.Level", "Al.Temp", "Rc.Speed", "Rc.Temp"];

    public PlantFixture()
    {
        var projects = new ProjectCatalog(DataDir);
        projects.EnsureInitialized(Path.Combine(DataDir, "datalogger.db"), NullLogger.Instance);
        projects.SetActive(projects.Create("Plant", "", "test", null).Id);
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
        => builder.UseSetting("Database:Path", Path.Combine(DataDir, "datalogger.db"));

    public T Get<T>() where T : notnull => Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    public async Task InitializeAsync()
    {
        var port = ServerFixture.FreePort();
        Assert.True(Get<ISimulatorService>().Start(port, 1).Running);
        await Get<IConfigurationService>().SaveConfigAsync(new DeviceConfigDto
        {
            DeviceName = "Plant sim", IpAddress = "127.0.0.1", Port = port, UnitIdentifier = 1,
            PollingFrequencyValue = 250, PollingUnit = "ms", IsActive = true,
            Registers = SimTags.Select((t, i) => new RegisterDefinitionDto
                { RegisterAddress = 40 + i, TagName = t, Writable = true, WriteMax = t == "Rc.Temp" ? 100d : null }).ToList(),
        }, "u1", "alice", "127.0.0.1");
        await UntilAsync(() => Task.FromResult(SimTags.All(t => Live(t) is not null)));
    }

    public double? Live(string tag) => Get<TagRegistry>().TryGet(tag, out var s) && s.Value is { IsGood: true } v ? v.Value : null;

    public async Task SetAsync(string tag, double value)
    {
        var w = await Get<ITagWriteService>().WriteAsync(tag, value, new WriteActor("u1", "alice", "127.0.0.1"), "test", default);
        Assert.True(w.Success, w.Message);
    }

    public static async Task UntilAsync(Func<Task<bool>> done, int seconds = 30)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !await done(); await Task.Delay(200))
            Assert.True(DateTime.UtcNow < end, "timed out");
    }

    Task IAsyncLifetime.DisposeAsync()
    {
        Dispose();
        try { Directory.Delete(DataDir, true); } catch (IOException) { }
        return Task.CompletedTask;
    }
}

[CollectionDefinition("plant")]
public class PlantCollection : ICollectionFixture<PlantFixture>;

[Collection("plant")]
public class AlarmsTests(PlantFixture f)
{
    static (HttpListener Listener, string Url) Hook()
    {
        var url = $"http://127.0.0.1:{ServerFixture.FreePort()}/";
        var l = new HttpListener();
        l.Prefixes.Add(url);
        l.Start();
        return (l, url + "hook");
    }

    static async Task<JsonElement> ReceiveHookAsync(HttpListener l)
    {
        var ctx = await l.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(30));
        var body = await JsonSerializer.DeserializeAsync<JsonElement>(ctx.Request.InputStream);
        ctx.Response.Close();
        return body;
    }

    static TcpListener Smtp()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return l;
    }

    static NotificationSettings Settings(TcpListener smtp, string hook, bool webhook) => new()
    {
        SmtpEnabled = true, SmtpHost = "127.0.0.1", SmtpPort = ((IPEndPoint)smtp.LocalEndpoint).Port, SmtpUseTls = false,
        SmtpFrom = "sentriq@plant.test", EmailRecipients = "ops@plant.test", WebhookEnabled = webhook, WebhookUrl = hook,
        MinPriority = "Low", PublicBaseUrl = "http://localhost", TwilioAuthToken = "twilio-token",
    };

    [Fact]
    public async Task A_polled_value_raises_and_clears_its_rule_is_acknowledged_and_reaches_webhook_and_smtp()
    {
        var (hook, url) = Hook();
        var smtp = Smtp();
        var mail = ReportsTests.ReceiveMailAsync(smtp);
        await f.Get<INotificationService>().SaveSettingsAsync(Settings(smtp, url, true), "u1", "alice", "127.0.0.1");
        var alarms = f.Get<IAlarmService>();
        var rule = await alarms.SaveRuleAsync(new AlarmRuleDto { Name = "Tank high", Tag = "Al.Level", ConditionType = "High", Limit = 50, Priority = "Medium" },
            "u1", "alice", "127.0.0.1");

        await f.SetAsync("Al.Level", 80);
        var posted = await ReceiveHookAsync(hook);
        Assert.Equal("Raised", posted.GetProperty("transition").GetString());
        Assert.Equal("Tank high", posted.GetProperty("rule").GetString());
        Assert.Equal(80, posted.GetProperty("value").GetDouble());
        var received = await mail.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Contains("RCPT TO:<ops@plant.test>", received);
        Assert.Contains("Medium alarm Raised: Tank high", received);

        var state = f.Get<IAlarmStateService>();
        Assert.Equal("Unacked", state.GetActive().Single(a => a.RuleId == rule.Id).State);
        Assert.True(await alarms.AckAsync(rule.Id, "u1", "alice", "seen", "127.0.0.1"));
        Assert.Equal("Acked", state.GetActive().Single(a => a.RuleId == rule.Id).State);
        Assert.False(await alarms.AckAsync(rule.Id, "u1", "alice", "again", "127.0.0.1"));

        await f.SetAsync("Al.Level", 10);
        await PlantFixture.UntilAsync(() => Task.FromResult(state.GetActive().All(a => a.RuleId != rule.Id)));
        var history = await alarms.GetHistoryAsync(new AlarmFilterDto { Tag = "Al.Level", Page = 1, PageSize = 10 });
        Assert.Equal("Cleared,Acknowledged,Raised", string.Join(",", history.Items.Select(e => e.Transition)));
        hook.Stop();
        smtp.Stop();
    }

    [Fact]
    public async Task The_whatsapp_bridge_is_reported_not_running_until_it_answers_and_is_unlinked_through_it()
    {
        var (bridge, _) = Hook();
        var url = bridge.Prefixes.Single().TrimEnd('/');
        var notify = f.Get<INotificationService>();
        await notify.SaveSettingsAsync(new NotificationSettings { WhatsAppBridgeUrl = $"http://127.0.0.1:{ServerFixture.FreePort()}" }, "u1", "alice", "127.0.0.1");
        Assert.Equal("not running", (await notify.GetWhatsAppStatusAsync())!.Status);

        await notify.SaveSettingsAsync(new NotificationSettings { WhatsAppBridgeUrl = url }, "u1", "alice", "127.0.0.1");
        var answered = Task.Run(async () =>
        {
            var paths = new List<string>();
            for (var i = 0; i < 3; i++)
            {
                var ctx = await bridge.GetContextAsync();
                paths.Add(ctx.Request.HttpMethod + " " + ctx.Request.Url!.AbsolutePath);
                await ctx.Response.OutputStream.WriteAsync("{\"status\":\"open\",\"connected\":true,\"user\":\"15550000001\",\"name\":\"Plant\"}"u8.ToArray());
                ctx.Response.Close();
            }
            return paths;
        });
        var (ok, qr, message) = await notify.GetWhatsAppQrAsync();
        Assert.True(ok);
        Assert.Null(qr);
        Assert.Equal("Connected to WhatsApp as +15550000001 (Plant)", message);
        Assert.True(await notify.LogoutWhatsAppAsync());
        Assert.Equal(["GET /status", "GET /status", "POST /logout"], await answered.WaitAsync(TimeSpan.FromSeconds(30)));
        bridge.Stop();
    }

    static string TwilioSignature(string url, IEnumerable<(string Key, string Value)> form, string token)
    {
        var data = url + string.Concat(form.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + p.Value));
        return Convert.ToBase64String(HMACSHA1.HashData(Encoding.UTF8.GetBytes(token), Encoding.UTF8.GetBytes(data)));
    }

    [Fact]
    public async Task Escalation_follows_the_policy_and_rota_escalates_on_time_and_stops_when_acknowledged_by_sms()
    {
        var (hook, url) = Hook();
        var smtp = Smtp();
        await f.Get<INotificationService>().SaveSettingsAsync(Settings(smtp, url, false), "u1", "alice", "127.0.0.1");
        var dbf = f.Get<IDbContextFactory<AppDbContext>>();
        var now = DateTime.Now;
        await using (var db = await dbf.CreateDbContextAsync())
        {
            var ann = new NotifyContact { Name = "Ann", Phone = "+15550000001", Email = "ann@plant.test" };
            var bob = new NotifyContact { Name = "Bob", Phone = "+15550000002", Email = "bob@plant.test" };
            db.NotifyContacts.AddRange(ann, bob);
            await db.SaveChangesAsync();
            db.OnCallShifts.Add(new OnCallShift { Name = "Now", StartTime = now.AddHours(-1).ToString("HH:mm"), EndTime = now.AddHours(1).ToString("HH:mm"), ContactIds = bob.Id.ToString() });
            db.EscalationPolicies.Add(new EscalationPolicy
            {
                Name = "Plant critical", MinPriority = "Critical", NotifyOnAck = false,
                LevelsJson = EscalationPlanner.LevelsToJson([
                    new() { DelayMinutes = 0, Target = "contacts", ContactIds = [ann.Id], Channels = ["webhook", "email"] },
                    new() { DelayMinutes = 5, Target = "oncall", Channels = ["email"] }]),
            });
            await db.SaveChangesAsync();
        }
        var escalation = f.Get<IEscalationService>();
        escalation.Invalidate();
        var rule = await f.Get<IAlarmService>().SaveRuleAsync(new AlarmRuleDto { Name = "Boiler hot", Tag = "Al.Temp", ConditionType = "High", Limit = 90, Priority = "Critical" },
            "u1", "alice", "127.0.0.1");

        // Level 1 at once: the webhook, and an email to the named contact.
        var mail = ReportsTests.ReceiveMailAsync(smtp);
        await f.SetAsync("Al.Temp", 120);
        var first = await ReceiveHookAsync(hook);
        Assert.Equal("Raised", first.GetProperty("kind").GetString());
        Assert.Equal(1, first.GetProperty("level").GetInt32());
        var incident = first.GetProperty("incidentId").GetInt64();
        Assert.Contains("RCPT TO:<ann@plant.test>", await mail.WaitAsync(TimeSpan.FromSeconds(30)));

        // Five minutes on, level 2 goes to whoever is on duty.
        async Task<int> ShiftClockAsync(int minutes)
        {
            await using var db = await dbf.CreateDbContextAsync();
            var inc = await db.AlarmIncidents.SingleAsync(i => i.Id == incident);
            inc.ClockStartUtc = inc.ClockStartUtc.AddMinutes(-minutes);
            await db.SaveChangesAsync();
            await escalation.TickAsync();
            return await db.NotificationLog.CountAsync(l => l.IncidentId == incident);
        }
        mail = ReportsTests.ReceiveMailAsync(smtp);
        Assert.Equal(3, await ShiftClockAsync(6));
        var received = await mail.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Contains("RCPT TO:<bob@plant.test>", received);
        var body = received[(received.IndexOf("\r\n\r\n") + 4)..received.IndexOf("\r\n.\r\n")];
        Assert.Contains("CRITICAL ALARM (escalation level 2): Boiler hot", Encoding.UTF8.GetString(Convert.FromBase64String(body.Replace("\r\n", ""))));

        // A Twilio reply acknowledges; a forged one is refused.
        var client = f.CreateClient();
        var form = new[] { ("From", "+15550000001"), ("Body", $"ACK {incident}") };
        async Task<HttpResponseMessage> SmsAsync(string signature)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, "/api/notify/twilio/sms")
            { Content = new FormUrlEncodedContent(form.Select(p => KeyValuePair.Create(p.Item1, p.Item2))) };
            req.Headers.Add("X-Twilio-Signature", signature);
            return await client.SendAsync(req);
        }
        Assert.Equal(HttpStatusCode.Forbidden, (await SmsAsync(TwilioSignature("http://localhost/api/notify/twilio/sms", form, "wrong"))).StatusCode);
        var reply = await SmsAsync(TwilioSignature("http://localhost/api/notify/twilio/sms", form, "twilio-token"));
        Assert.Contains("Boiler hot acknowledged by Ann", await reply.Content.ReadAsStringAsync());

        await PlantFixture.UntilAsync(async () =>
        {
            await using var db = await dbf.CreateDbContextAsync();
            return await db.AlarmIncidents.AnyAsync(i => i.Id == incident && i.AckedVia == "SMS" && i.AckedBy == "Ann" && i.ClosedAtUtc != null);
        });
        Assert.Equal("Acked", f.Get<IAlarmStateService>().GetActive().Single(a => a.RuleId == rule.Id).State);
        Assert.Equal(4, await ShiftClockAsync(60));   // the SMS ack is logged; nothing more is sent
        hook.Stop();
        smtp.Stop();
    }
}


public class EscalationPlannerTests
{
    static EscalationPolicy Policy(int id, int order, string min, string areas = "", string levels = "[{\"delayMinutes\":0},{\"delayMinutes\":10}]") =>
        new() { Id = id, Name = "P" + id, SortOrder = order, MinPriority = min, Areas = areas, LevelsJson = levels };

    [Fact]
    public void The_first_policy_matching_priority_and_area_owns_the_alarm()
    {
        var policies = new List<EscalationPolicy>
        {
            Policy(1, 2, "High"),
            Policy(2, 1, "Critical", "Intake, P10"),
            new() { Id = 3, SortOrder = 0, MinPriority = "Low", Enabled = false },
        };
        Assert.Equal(2, EscalationPlanner.PolicyFor(policies, "Critical", "FT101", "Intake/Pumps")!.Id);
        Assert.Equal(1, EscalationPlanner.PolicyFor(policies, "Critical", "FT201", "Outfall")!.Id);
        Assert.Equal(1, EscalationPlanner.PolicyFor(policies, "High", "FT101", "Intake")!.Id);
        Assert.Null(EscalationPlanner.PolicyFor(policies, "Medium", "FT101", "Intake"));
    }

    [Fact]
    public void On_duty_follows_the_rota_with_monday_as_bit0_and_overnight_shifts()
    {
        var shifts = new List<OnCallShift>
        {
            new() { DaysMask = 0b0011111, StartTime = "08:00", EndTime = "20:00", ContactIds = "1" },  // Mon-Fri days
            new() { DaysMask = 0b0000001, StartTime = "20:00", EndTime = "06:00", ContactIds = "2,3" }, // Monday night
            new() { DaysMask = 0b1100000, StartTime = "08:00", EndTime = "20:00", ContactIds = "4" },  // weekend
            new() { DaysMask = 127, StartTime = "00:00", EndTime = "23:00", ContactIds = "5", Enabled = false },
        };
        var monday = new DateTime(2026, 6, 1); // a Monday
        Assert.Equal(new[] { 1 }, EscalationPlanner.OnDuty(shifts, monday.AddHours(10)));
        Assert.Equal(new[] { 2, 3 }, EscalationPlanner.OnDuty(shifts, monday.AddHours(21)));
        Assert.Equal(new[] { 2, 3 }, EscalationPlanner.OnDuty(shifts, monday.AddDays(1).AddHours(3)));
        Assert.Empty(EscalationPlanner.OnDuty(shifts, monday.AddHours(3)));   // Sunday night is not on the rota
        Assert.Equal(new[] { 4 }, EscalationPlanner.OnDuty(shifts, monday.AddDays(5).AddHours(9)));
    }

    [Fact]
    public void Levels_go_out_on_time_and_the_current_level_repeats_until_the_next()
    {
        var p = Policy(1, 0, "High");
        p.RepeatMinutes = 4;
        var levels = EscalationPlanner.Levels(p);
        var t0 = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
        var inc = new AlarmIncident { Priority = "High", ClockStartUtc = t0, RaisedAtUtc = t0 };
        string At(int min) => string.Join(",", EscalationPlanner.Due(inc, p, levels, t0.AddMinutes(min), t0.AddMinutes(min))
            .Select(d => $"{d.Kind}{d.Level}"));

        Assert.Equal("Raised1", At(0));
        Assert.Equal("", At(3));
        Assert.Equal("Repeat1", At(4));
        Assert.Equal("Escalated2", At(10));
        Assert.Equal("", At(13));
        Assert.Equal("Repeat2", At(14));
        Assert.Equal(2, inc.NextLevel);
        Assert.Equal(t0.AddMinutes(14), inc.LastNotifiedAtUtc);
    }

    [Fact]
    public void Quiet_hours_hold_lower_priorities_and_let_higher_ones_through()
    {
        var p = Policy(1, 0, "Low");
        (p.QuietStart, p.QuietEnd, p.QuietMinPriority) = ("22:00", "06:00", "High");
        var levels = EscalationPlanner.Levels(p);
        var night = new DateTime(2026, 6, 1, 23, 0, 0);
        var low = new AlarmIncident { Priority = "Medium", ClockStartUtc = night };
        var high = new AlarmIncident { Priority = "High", ClockStartUtc = night };

        var six = night.AddHours(7);
        Assert.Empty(EscalationPlanner.Due(low, p, levels, six.AddSeconds(-1), six.AddSeconds(-1)));
        Assert.Single(EscalationPlanner.Due(high, p, levels, night, night));
        // At 06:00 level 1 goes out (the last quiet tick held the clock), and level 2 keeps its full 10 minutes from then.
        Assert.Equal(1, Assert.Single(EscalationPlanner.Due(low, p, levels, six, six)).Level);
        Assert.Empty(EscalationPlanner.Due(low, p, levels, six.AddMinutes(9), six.AddMinutes(9)));
        Assert.Equal(2, Assert.Single(EscalationPlanner.Due(low, p, levels, six.AddMinutes(10), six.AddMinutes(10))).Level);
    }
}
