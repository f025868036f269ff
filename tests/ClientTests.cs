/*
 * Client-side services are tested against in-memory fakes: an HttpMessageHandler that plays the
 * server, a navigation manager, and a JS runtime that acts as localStorage. Each test builds its
 * own fakes, so no state carries over between tests. FakeServer records every request as "METHOD
 * path", and the tests check how many calls were made and in what order to prove caching,
 * throttling and call sequences. The remaining tests call static helpers directly: priority
 * ranking, script diagnostics, the script API list and string escaping.
 */
using System.Net;
using Xunit;
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using ModbusDatalogger.Client.Components;
using ModbusDatalogger.Client.Services;
using ModbusDatalogger.Contracts;

namespace ModbusDatalogger.Tests;

/// <summary>The client's own rules the pages rest on, run against a fake server (no network).</summary>
public class ClientTests
{
    /// <summary>Answers each path with a JSON body (or a status) and records the requests.</summary>
    private sealed class FakeServer : HttpMessageHandler
    {
        /// <summary>
        /// Routes are keyed by absolute path alone, so query strings do not affect matching.
        /// </summary>
        public readonly Dictionary<string, Func<HttpRequestMessage, (HttpStatusCode, string)>> Routes = new();
        public readonly List<string> Calls = new();

        public void Json(string path, string json) => Routes[path] = _ => (HttpStatusCode.OK, json);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var path = request.RequestUri!.AbsolutePath;
            Calls.Add(request.Method + " " + path);
            // Any path without a route answers 404 with an empty body. The tests use this to
            // simulate a failing server.
            var (status, body) = Routes.TryGetValue(path, out var r) ? r(request) : (HttpStatusCode.NotFound, "");
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }

    private sealed class TestNav : NavigationManager
    {
        /// <summary>
        /// The base and current URI are the same, and navigating only updates Uri, so tests read
        /// Uri to see where the client went.
        /// </summary>
        public TestNav() => Initialize("http://127.0.0.1:1/", "http://127.0.0.1:1/");
        protected override void NavigateToCore(string uri, bool forceLoad) => Uri = ToAbsoluteUri(uri).ToString();
    }

    /// <summary>localStorage, as the shell reads and writes it.</summary>
    private sealed class FakeJs : IJSRuntime
    {
        public readonly Dictionary<string, string> Storage = new();

        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) =>
            InvokeAsync<TValue>(identifier, CancellationToken.None, args);

        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken ct, object?[]? args)
        {
            // Only setItem and getItem are acted on. getItem for a missing key, and any other
            // call, returns null cast to TValue.
            if (identifier == "localStorage.setItem") Storage[(string)args![0]!] = (string)args[1]!;
            object? result = identifier == "localStorage.getItem" && Storage.TryGetValue((string)args![0]!, out var v) ? v : null;
            return new ValueTask<TValue>((TValue)result!);
        }
    }

    /// <summary>
    /// Each ApiClient gets its own HttpClient, but they share the handler, so every call lands in
    /// the same Calls list.
    /// </summary>
    private static ApiClient Api(FakeServer server) => new(new HttpClient(server) { BaseAddress = new Uri("http://127.0.0.1:1/") });

    private static (ShellState Shell, LiveDataService Live, FakeServer Server, FakeJs Js, TestNav Nav) NewShell()
    {
        var server = new FakeServer();
        var api = Api(server);
        var nav = new TestNav();
        var live = new LiveDataService(api, nav);
        // The shell's live-data service and auth provider use the same ApiClient and navigation
        // manager as the shell, so all their requests reach the one fake server.
        var auth = new CustomAuthStateProvider(api, new SessionMonitor(), nav);
        var js = new FakeJs();
        return (new ShellState(api, live, auth, nav, js), live, server, js, nav);
    }

    /// <summary>
    /// The catalog has two tags, and only Tank1.Level has a unit.
    /// </summary>
    private const string Catalog = """{"success":true,"data":{"version":"1","tags":[{"id":1,"name":"Tank1.Level","unit":"%"},{"id":2,"name":"Pump1.Run"}]}}""";

    [Fact]
    public async Task TagCatalog_is_fetched_once_and_again_after_invalidate_or_refresh()
    {
        var server = new FakeServer();
        server.Json("/api/tags/catalog", Catalog);
        var catalog = new TagCatalogService(Api(server), new LiveDataService(Api(server), new TestNav()));

        Assert.Equal(2, (await catalog.GetAsync()).Count);
        // The lookup ignores case and is answered from the catalog already loaded, so still only
        // one request is made.
        Assert.Equal("%", (await catalog.FindAsync("tank1.level"))!.Unit);
        Assert.Single(server.Calls);

        catalog.Invalidate();
        await catalog.GetAsync();
        await catalog.GetAsync(refresh: true);
        // Invalidate forces one new fetch, and refresh: true forces another, giving 1 + 1 + 1
        // calls.
        Assert.Equal(3, server.Calls.Count);
    }

    [Fact]
    public async Task TagCatalog_does_not_keep_a_failed_load()
    {
        var server = new FakeServer();
        var catalog = new TagCatalogService(Api(server), new LiveDataService(Api(server), new TestNav()));

        // The 404 gives an empty list that is not cached, so the next call fetches again and finds
        // both tags.
        Assert.Empty(await catalog.GetAsync());   // 404: nothing cached
        server.Json("/api/tags/catalog", Catalog);
        Assert.Equal(2, (await catalog.GetAsync()).Count);
    }

    [Fact]
    public async Task Shell_start_reads_licence_project_health_alarms_and_usage()
    {
        var (shell, live, server, _, _) = NewShell();
        server.Json("/api/license/status", """{"success":true,"data":{"edition":"Plant","licensed":false,"features":["Alarms"]}}""");
        server.Json("/api/projects/active", """{"success":true,"data":{"id":null,"name":null}}""");
        server.Json("/api/health", """{"success":true,"data":{"devicesTotal":2,"devicesOnline":1}}""");
        server.Json("/api/alarms/summary", """{"success":true,"data":{"active":2,"unacked":1}}""");
        server.Json("/api/alarms/active", """{"success":true,"data":[{"ruleId":1,"priority":"Low","state":"Unacked","raisedAt":"2026-01-01T10:00:00Z"}, {"ruleId":2,"priority":"Critical","state":"Acked","raisedAt":"2026-01-01T10:05:00Z"}, {"ruleId":3,"priority":"High","state":"Unacked","raisedAt":"2026-01-01T09:00:00Z"}]}""");
        server.Json("/api/devices/usage", """{"success":true,"data":{"enabledDevices":2,"maxDevices":32}}""");
        var changed = 0;
        shell.Changed += () => changed++;
        try
        {
            // Before the licence has been read, every feature counts as available.
            Assert.True(shell.HasFeature("Hmi"));   // nothing known yet: nothing hidden
            await shell.StartAsync();
            // The second call reuses the first start, as the single licence request below shows.
            await shell.StartAsync();               // a second layout awaits the same start

            // An active project whose id is null means no project is open.
            Assert.True(shell.NoProject);
            Assert.False(shell.ServerUnreachable);
            Assert.True(shell.HasFeature("Alarms"));
            Assert.False(shell.HasFeature("Hmi"));
            Assert.Equal(1, shell.Alarms!.Unacked);
            Assert.Equal(32, shell.Usage!.MaxDevices);
            // Rules 1 and 3 are unacknowledged, and High outranks Low, so rule 3 wins. Critical
            // rule 2 is acknowledged, so it ranks after both.
            Assert.Equal(3, shell.TopAlarm!.RuleId); // unacknowledged before acknowledged, then the most severe
            Assert.True(changed > 0);
            Assert.Single(server.Calls, c => c == "GET /api/license/status");
        }
        finally { shell.Dispose(); await live.DisposeAsync(); }
    }

    [Fact]
    public async Task Shell_marks_the_server_unreachable_when_health_fails_and_throttles_usage()
    {
        var (shell, live, server, _, _) = NewShell();
        server.Json("/api/devices/usage", """{"success":true,"data":{"maxDevices":8}}""");
        try
        {
            await shell.StartAsync();               // every other call answers 404
            // Only /api/health failing is what marks the server unreachable.
            Assert.True(shell.ServerUnreachable);
            // A 404 on the project call leaves NoProject false.
            Assert.False(shell.NoProject);          // the project is unknown, not absent

            // Usage was read during StartAsync, so a call without force inside the throttle window
            // sends no request.
            await shell.RefreshUsageAsync(false);   // read moments ago: not asked again
            Assert.Single(server.Calls, c => c == "GET /api/devices/usage");
            await shell.RefreshUsageAsync(true);
            Assert.Equal(2, server.Calls.Count(c => c == "GET /api/devices/usage"));
        }
        finally { shell.Dispose(); await live.DisposeAsync(); }
    }

    [Fact]
    public async Task Shell_ack_posts_then_rereads_the_alarms()
    {
        var (shell, _, server, _, _) = NewShell();
        server.Json("/api/alarms/7/ack", """{"success":true}""");
        await shell.AckAsync(7);
        // The ack is posted first, then the summary and active lists are read again, in that
        // order. Their 404s do not stop the sequence.
        Assert.Equal(new[] { "POST /api/alarms/7/ack", "GET /api/alarms/summary", "GET /api/alarms/active" }, server.Calls);
    }

    [Fact]
    public async Task Shell_remembers_the_last_page_of_each_workspace()
    {
        var (shell, _, _, js, _) = NewShell();
        // With nothing stored, the defaults are /engineering for Engineering and / for Runtime.
        Assert.Equal("/engineering", await shell.LastPathAsync(Workspace.Engineering));
        Assert.Equal("/", await shell.LastPathAsync(Workspace.Runtime));

        // /tags belongs to Engineering, and the whole path including its query is stored under
        // that workspace's single key.
        await shell.RememberPathAsync(ShellState.WorkspaceOf("/tags"), "/tags?device=3");
        Assert.Equal("/tags?device=3", await shell.LastPathAsync(Workspace.Engineering));
        Assert.Equal(Workspace.Runtime, ShellState.WorkspaceOf("/alarms"));
        Assert.Single(js.Storage);
    }

    [Fact]
    public async Task Shell_logout_signs_out_on_the_server_and_goes_to_the_login()
    {
        var (shell, _, server, _, nav) = NewShell();
        server.Json("/api/auth/logout", """{"success":true}""");
        await shell.LogoutAsync();
        Assert.Contains("POST /api/auth/logout", server.Calls);
        // Logout posts to the server and then navigates to /login, resolved against the base URI.
        Assert.Equal("http://127.0.0.1:1/login", nav.Uri);
    }

    [Fact]
    public void Priority_rank_orders_critical_first_and_unknown_last()
    {
        // An empty or unknown priority ranks after Low.
        var ranked = new[] { "Low", "", "High", "Critical", "Medium" }.OrderBy(ShellState.PriorityRank);
        Assert.Equal(new[] { "Critical", "High", "Medium", "Low", "" }, ranked);
    }

    [Fact]
    public async Task A_401_expires_the_session_once_but_not_on_sign_in_calls()
    {
        var server = new FakeServer();
        server.Routes["/api/config"] = _ => (HttpStatusCode.Unauthorized, "");
        server.Routes["/api/auth/login"] = _ => (HttpStatusCode.Unauthorized, "");
        var session = new SessionMonitor();
        var expired = 0;
        session.Expired += () => expired++;
        var http = new HttpClient(new SessionExpiryHandler(session, server)) { BaseAddress = new Uri("http://127.0.0.1:1/") };

        // No session has been signed in yet, so a 401 fires nothing.
        await http.GetAsync("api/config");            // not signed in: nothing to expire
        session.SignedIn();
        // A 401 from the login call is treated as a failed credential, not a lost session.
        await http.PostAsync("api/auth/login", null); // a credential answer, not a lost session
        Assert.Equal(0, expired);
        await http.GetAsync("api/config");
        // The second 401 does not fire Expired again, so the count stays at 1.
        await http.GetAsync("api/config");
        Assert.Equal(1, expired);
    }

    [Theory]
    [InlineData("Line 3, column 5: Unexpected token", 3, 5, "Unexpected token")]
    [InlineData("TypeError: x is undefined (script:4:2)", 4, 2, "TypeError: x is undefined (script:4:2)")]
    public void Script_errors_point_at_their_line(string message, int line, int column, string text)
    {
        // "Line N, column M:" gives the position and is removed from the message. The
        // "(script:L:C)" form keeps the whole message as its text.
        var d = Assert.Single(CodeEditor.ParseDiagnostics(message, "error"));
        Assert.Equal((line, column, text, "error"), (d.Line, d.Column, d.Message, d.Severity));
        // A message with no position in either form gives no diagnostic at all.
        Assert.Empty(CodeEditor.ParseDiagnostics("Script exceeded the time limit (100 ms).", "error"));
    }

    [Fact]
    public void Script_api_reference_differs_by_mode()
    {
        Assert.Contains(CodeEditor.ApiFor("ui"), s => s.Label == "ui.navigate");
        // The server mode has no ui.* entries but does offer state, while the ui mode offers
        // ui.navigate.
        Assert.DoesNotContain(CodeEditor.ApiFor("server"), s => s.Label.StartsWith("ui."));
        Assert.Contains(CodeEditor.ApiFor("server"), s => s.Label == "state");
    }

    [Fact]
    public void Escaped_text_reads_back_unchanged_in_an_expression()
    {
        const string text = "it's a \\ \"quoted\" tag";
        // The text holds an apostrophe, a backslash and double quotes. EscapeString lets it sit
        // inside a single-quoted literal, and Eval returns it unchanged.
        Assert.Equal(text, Expr.Eval("'" + Expr.EscapeString(text) + "'", new HmiScope(new HmiLiveData(), null)));
    }
}
