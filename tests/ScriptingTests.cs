/*
 * Runs scripting, HMI screen, 3D scene, demo and asset tests against their own server in the "wtp"
 * collection, which loads the water-treatment demo on the built-in simulator. WtpDemo starts the
 * simulator and loads the demo at most once per process, then hands back an admin client; its
 * LiveAsync polls /api/live until a named tag shows good quality. Script tests use the REST
 * endpoints and also call ScriptRunService and ScriptSandbox directly, with no server involved.
 */
using System.Net.Http.Json;
using Xunit;
using System.Text.Json;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Scripting;

namespace ModbusDatalogger.Tests;

/// <summary>A server of its own for the scripting and integration tests: the water-treatment demo takes over the
/// simulator and disables the other devices that read it.</summary>
[CollectionDefinition("wtp")]
public class WtpCollection : ICollectionFixture<WebFixture>;

/// <summary>The water-treatment demo on the built-in simulator (started on a free port), loaded once.</summary>
public static class WtpDemo
{
    /// <summary>
    /// The semaphore serialises the first load, and _loaded makes every later caller skip both the
    /// simulator start and the demo post.
    /// </summary>
    private static readonly SemaphoreSlim Once = new(1, 1);
    private static bool _loaded;

    public static async Task<HttpClient> AdminWithDemoAsync(WebFixture web)
    {
        var admin = await web.AdminAsync();
        await Once.WaitAsync();
        try
        {
            if (_loaded) return admin;
            // The simulator start result is not checked; the demo post below is what must succeed.
            await admin.PostAsJsonAsync("/api/simulator/start", new { port = ServerFixture.FreePort(), unitId = 1 });
            var r = await ServerFixture.ReadAsync(await admin.PostAsync("/api/simulator/demo/wtp", null));
            Assert.True(r.GetProperty("success").GetBoolean(), r.ToString());
            _loaded = true;
            return admin;
        }
        finally { Once.Release(); }
    }

    /// <summary>The live value of a tag with good quality, once polling delivers one (null after the wait).</summary>
    public static async Task<double?> LiveAsync(HttpClient c, string tag, Func<double, bool>? until = null, int seconds = 30)
    {
        // Four polls per second for the given number of seconds, returning the first good value
        // that passes until.
        for (var i = 0; i < seconds * 4; i++)
        {
            var d = (await ServerFixture.ReadAsync(await c.GetAsync("/api/live"))).GetProperty("data").GetProperty("delta");
            // When the tag is not yet in the layout, the id is -1 and the loop simply polls again.
            var id = d.GetProperty("tags").EnumerateArray().Where(t => t.GetProperty("name").GetString() == tag)
                .Select(t => t.GetProperty("id").GetInt32()).DefaultIfEmpty(-1).First();
            foreach (var v in d.GetProperty("v").EnumerateArray())
                if (v.GetProperty("i").GetInt32() == id && v.GetProperty("q").GetInt32() == 192
                    && v.GetProperty("v").GetDouble() is var x && (until is null || until(x)))
                    return x;
            await Task.Delay(250);
        }
        return null;
    }
}

[Collection("wtp")]
public class ScriptingTests(WebFixture web)
{
    private static async Task<JsonElement> TestRunAsync(HttpClient c, string code, string mode = "ui") =>
        (await ServerFixture.ReadAsync(await c.PostAsJsonAsync("/api/scripts/test", new { code, mode }))).GetProperty("data");

    [Fact]
    public async Task A_timer_script_reads_a_tag_writes_another_and_logs_to_the_console()
    {
        var admin = await WtpDemo.AdminWithDemoAsync(web);
        Assert.NotNull(await WtpDemo.LiveAsync(admin, "LT101"));
        // Takes the highest console sequence already present, so only lines logged after this
        // point are read.
        var after = (await ServerFixture.ReadAsync(await admin.GetAsync("/api/scripts/console?after=0")))
            .GetProperty("data").EnumerateArray().Select(l => l.GetProperty("seq").GetInt64()).DefaultIfEmpty(0).Max();
        // The script logs before it writes, so the first run shows the old start value and a later
        // run shows "start 42".
        var saved = await ServerFixture.ReadAsync(await admin.PutAsJsonAsync("/api/scripts", new ScriptDto
        {
            Name = "Start level", Kind = "server", Trigger = "timer", IntervalMs = 1000, Enabled = true,
            Code = "const level = tags.read('LT101');\nconsole.log('level', level, 'start', tags.read('LT101_START'));\ntags.write('LT101_START', 42);"
        }));
        Assert.True(saved.GetProperty("success").GetBoolean(), saved.ToString());

        var lines = new List<string>();
        // Up to 80 polls at 250 ms, about 20 s, stopping once a line ends in "start 42".
        for (var i = 0; i < 80 && !lines.Any(l => l.EndsWith("start 42")); i++)
        {
            await Task.Delay(250);
            lines = (await ServerFixture.ReadAsync(await admin.GetAsync($"/api/scripts/console?after={after}"))).GetProperty("data")
                .EnumerateArray().Where(l => l.GetProperty("script").GetString() == "Start level")
                .Select(l => l.GetProperty("message").GetString()!).ToList();
        }
        Assert.Contains(lines, l => l.StartsWith("level ") && l.EndsWith("start 42"));
        // Every logged level must be a real value, so tags.read must never have returned null.
        Assert.DoesNotContain(lines, l => l.StartsWith("level null"));
        var status = (await ServerFixture.ReadAsync(await admin.GetAsync("/api/scripts/status"))).GetProperty("data")
            .EnumerateArray().Single(s => s.GetProperty("name").GetString() == "Start level");
        Assert.Equal(0, status.GetProperty("errors").GetInt64());
        // The script is disabled so it stops writing LT101_START for the rest of the shared
        // server's tests.
        await admin.PostAsync($"/api/scripts/{saved.GetProperty("data").GetProperty("id").GetInt32()}/enable?enabled=false", null);
    }

    [Fact]
    public async Task A_syntax_error_is_refused_at_save_and_an_endless_loop_is_stopped_by_the_limits()
    {
        var admin = await web.AdminAsync();
        var bad = await ServerFixture.ReadAsync(await admin.PutAsJsonAsync("/api/scripts", new ScriptDto
        { Name = "Broken", Kind = "server", Trigger = "timer", IntervalMs = 1000, Code = "let x = ;" }));
        Assert.False(bad.GetProperty("success").GetBoolean());
        // Saving compiles the code; column 9 is the ";" in "let x = ;", counted from 1.
        Assert.StartsWith("Line 1, column 9:", bad.GetProperty("message").GetString());

        // The test endpoint runs the code once; the endless loop is cut off and reported with
        // "limit" in the error.
        var loop = await TestRunAsync(admin, "while (true) {}");
        Assert.False(loop.GetProperty("ok").GetBoolean());
        Assert.Contains("limit", loop.GetProperty("error").GetString());
    }

    [Fact]
    public void A_runtime_error_is_placed_in_the_users_code_not_in_the_bootstrap()
    {
        var r = ScriptRunService.DryRun("const a = 1;\n  tags.write('', a);", "{}", [], null, null, null, CancellationToken.None);
        Assert.False(r.Ok);
        Assert.Equal("Line 2, column 3: TypeError: A tag name (non-empty string) is required.", r.Error);

        // Column 6 is the "x" in "null.x", where the property read fails.
        var first = ScriptRunService.DryRun("null.x", "{}", [], null, null, null, CancellationToken.None);
        Assert.StartsWith("Line 1, column 6: TypeError", first.Error);
    }

    [Fact]
    public void A_dry_run_only_logs_its_writes_and_a_library_with_a_syntax_error_is_named()
    {
        // In a dry run a write is only logged with a "[dry-run]" prefix, followed by the script's
        // own log line.
        var r = ScriptRunService.DryRun("tags.write('FT101', 3); log.info('done');", "{}", [], null, null, null, CancellationToken.None);
        Assert.True(r.Ok, r.Error);
        Assert.Equal(["[dry-run] would write FT101 = 3", "done"], r.Logs.Select(l => l.Message));
        // A library with a syntax error reports the position in its own text: column 12 is the
        // "}".
        Assert.Equal("Line 1, column 12: Unexpected token '}'", ScriptSandbox.CompileLibrary("Lib", "function f(}").Error);
    }

    [Fact]
    public async Task A_screen_is_saved_listed_and_loaded_back_and_its_write_goes_through_the_tag_write_path()
    {
        var admin = await WtpDemo.AdminWithDemoAsync(web);
        var screen = new HmiScreenDto
        {
            Name = "Test screen", Width = 800, Height = 600,
            Widgets = [new HmiWidgetDto { Id = "w1", Type = "value", Tag = "LT101_STOP", X = 10, Y = 20 }]
        };
        var saved = await ServerFixture.ReadAsync(await admin.PutAsJsonAsync("/api/hmi/screens", screen));
        Assert.True(saved.GetProperty("success").GetBoolean(), saved.ToString());
        var id = saved.GetProperty("data").GetProperty("id").GetInt32();
        var list = (await ServerFixture.ReadAsync(await admin.GetAsync("/api/hmi/screens"))).GetProperty("data");
        Assert.Contains(list.EnumerateArray(), s => s.GetProperty("id").GetInt32() == id);
        var loaded = (await ServerFixture.ReadAsync(await admin.GetAsync($"/api/hmi/screens/{id}"))).GetProperty("data");
        var widget = loaded.GetProperty("widgets").EnumerateArray().Single();
        Assert.Equal("LT101_STOP", widget.GetProperty("tag").GetString());
        // The widget's coordinates survive the round trip through storage.
        Assert.Equal(20, widget.GetProperty("y").GetDouble());

        Assert.NotNull(await WtpDemo.LiveAsync(admin, "LT101_STOP"));
        var write = await ServerFixture.ReadAsync(await admin.PostAsJsonAsync("/api/hmi/write", new { tag = "LT101_STOP", value = 91 }));
        Assert.True(write.GetProperty("success").GetBoolean(), write.ToString());
        Assert.Equal(91, await WtpDemo.LiveAsync(admin, "LT101_STOP", v => v == 91));
        // The same tag refuses a write of 20, where 91 was accepted.
        var refused = await ServerFixture.ReadAsync(await admin.PostAsJsonAsync("/api/hmi/write", new { tag = "LT101_STOP", value = 20 }));
        Assert.False(refused.GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task An_operator_may_move_widgets_but_not_add_a_script_to_a_screen()
    {
        var admin = await web.AdminAsync();
        // Creates an Operator account, whose role limits what it may save.
        await admin.PostAsJsonAsync("/api/auth/users",
            new { userName = "operator1", displayName = "Operator", role = "Operator", password = "Operator!Pass2026" });
        using var op = web.Server.NewClient();
        Assert.True((await WebFixture.LoginAsync(op, "operator1", "Operator!Pass2026")).GetProperty("success").GetBoolean());
        // The password is changed before anything else; the result is not checked.
        await op.PostAsJsonAsync("/api/auth/change-password", new { currentPassword = "Operator!Pass2026", newPassword = "Operator!Pass2027" });

        // A screen with no script actions is accepted from an operator.
        var plain = await ServerFixture.ReadAsync(await op.PutAsJsonAsync("/api/hmi/screens", new HmiScreenDto { Name = "Operator screen" }));
        Assert.True(plain.GetProperty("success").GetBoolean(), plain.ToString());
        var scripted = new HmiScreenDto
        {
            Id = plain.GetProperty("data").GetProperty("id").GetInt32(), Name = "Operator screen",
            Events = new() { ["open"] = [new HmiActionDto { Type = "script", Script = "ui.notify('hi')" }] }
        };
        // Adding a script action to the screen's open event is refused with a message that starts
        // "Only administrators".
        var refused = await ServerFixture.ReadAsync(await op.PutAsJsonAsync("/api/hmi/screens", scripted));
        Assert.False(refused.GetProperty("success").GetBoolean());
        Assert.StartsWith("Only administrators", refused.GetProperty("message").GetString());
    }

    [Fact]
    public async Task The_water_treatment_demo_provisions_its_device_screens_and_alarms_and_polls_the_simulator()
    {
        var admin = await WtpDemo.AdminWithDemoAsync(web);
        Assert.NotNull(await WtpDemo.LiveAsync(admin, "FT411"));
        var screens = (await ServerFixture.ReadAsync(await admin.GetAsync("/api/hmi/screens"))).GetProperty("data");
        Assert.Contains(screens.EnumerateArray(), s => s.GetProperty("name").GetString() == "WTP Overview");
        var rules = (await ServerFixture.ReadAsync(await admin.GetAsync("/api/alarms/rules"))).GetProperty("data");
        Assert.Contains(rules.EnumerateArray(), r => r.GetProperty("tag").GetString()!.StartsWith("LT101"));
        // Posting the demo a second time still succeeds and must not add a second demo device.
        var again = await ServerFixture.ReadAsync(await admin.PostAsync("/api/simulator/demo/wtp", null));
        Assert.True(again.GetProperty("success").GetBoolean(), again.ToString());
        var devices = (await ServerFixture.ReadAsync(await admin.GetAsync("/api/devices"))).GetRawText();
        // Parentheses are escaped in the pattern, so it matches the literal device name exactly
        // once.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(devices, "WTP PLC \\(demo\\)"));
    }

    [Fact]
    public async Task A_scene_script_runs_on_its_ui_event_from_the_stored_document_and_an_old_version_is_kept()
    {
        var admin = await WtpDemo.AdminWithDemoAsync(web);
        // The scene stores a click script on the "tank" object. The server runs it from the stored
        // document when asked by element, trigger and action index.
        const string json = """{"objects":[{"id":"tank","events":{"click":[{"type":"script","script":"scene.flyTo('tank'); ui.notify('LT101 ' + (tags.read('LT101') > 0))"}]}}]}""";
        var saved = await ServerFixture.ReadAsync(await admin.PutAsJsonAsync("/api/scada3d/scenes", new { name = "Plant 3D", json }));
        Assert.True(saved.GetProperty("success").GetBoolean(), saved.ToString());
        var id = saved.GetProperty("data").GetProperty("id").GetInt32();
        // Waits for LT101 to have a good live value before the script reads it; the result is not
        // checked.
        await WtpDemo.LiveAsync(admin, "LT101");

        // The run returns UI actions for the client to perform, each given as type, target and
        // value.
        var run = (await ServerFixture.ReadAsync(await admin.PostAsJsonAsync("/api/scripts/ui/run",
            new { docType = "scene", docId = id, elementId = "tank", trigger = "click", actionIndex = 0 }))).GetProperty("data");
        Assert.True(run.GetProperty("ok").GetBoolean(), run.ToString());
        Assert.Equal(["scene:flyTo:tank", "notify:info:LT101 true"], run.GetProperty("actions").EnumerateArray()
            .Select(a => $"{a.GetProperty("type")}:{a.GetProperty("target")}:{a.GetProperty("value")}"));

        // Saving the scene again under a new name keeps the previous version as a revision.
        await admin.PutAsJsonAsync("/api/scada3d/scenes", new { id, name = "Plant 3D v2", json });
        var revisions = (await ServerFixture.ReadAsync(await admin.GetAsync($"/api/revisions/scene/{id}"))).GetProperty("data");
        Assert.Equal("Plant 3D", revisions.EnumerateArray().Single().GetProperty("name").GetString());
    }

    [Fact]
    public async Task An_svg_asset_is_stored_and_served_inert_and_one_with_a_script_is_refused()
    {
        var admin = await web.AdminAsync();
        // Uploads the text as a multipart form, with a name field and the file part named
        // icon.svg.
        async Task<JsonElement> UploadAsync(string svg)
        {
            using var form = new MultipartFormDataContent { { new StringContent("icon"), "name" } };
            form.Add(new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(svg)), "file", "icon.svg");
            return await ServerFixture.ReadAsync(await admin.PostAsync("/api/assets", form));
        }
        var ok = await UploadAsync("<svg xmlns=\"http://www.w3.org/2000/svg\"><rect width=\"4\" height=\"4\"/></svg>");
        Assert.True(ok.GetProperty("success").GetBoolean(), ok.ToString());
        // The stored SVG is served with its image type and nosniff, so browsers don't guess
        // another content type.
        var served = await admin.GetAsync($"/api/assets/{ok.GetProperty("data").GetProperty("id").GetInt32()}");
        Assert.Equal("image/svg+xml", served.Content.Headers.ContentType!.MediaType);
        Assert.Equal("nosniff", served.Headers.GetValues("X-Content-Type-Options").Single());

        // An SVG with an onclick attribute is rejected, and the message names event handlers.
        var bad = await UploadAsync("<svg xmlns=\"http://www.w3.org/2000/svg\"><rect onclick=\"alert(1)\"/></svg>");
        Assert.False(bad.GetProperty("success").GetBoolean());
        Assert.Contains("event-handler", bad.GetProperty("message").GetString());
    }
}
