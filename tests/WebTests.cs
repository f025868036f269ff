/*
 * Runs integration tests that drive the data-logger server over HTTP, and separately calls the
 * license command-line entry point in-process. Every test in the "web" collection shares one
 * WebFixture, so one server instance and one admin sign-in serve them all. AdminAsync does the
 * first-use work once, behind a semaphore: it reads the generated admin password from the data
 * folder, logs in, and records whether a change was demanded and how a protected route answered.
 * It then changes the password, creates and opens a project, waits for the server to be ready
 * again and logs in anew. Later callers get the cached client, so each test calls AdminAsync
 * before relying on that state.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ModbusDatalogger.Server.Licensing;

namespace ModbusDatalogger.Tests;

/// <summary>Shared state of the web tests: the first admin's sign-in and the first project, done once.</summary>
public sealed class WebFixture : IAsyncLifetime
{
    /// <summary>
    /// Started and stopped through this fixture's InitializeAsync and DisposeAsync; the admin setup
    /// itself is deferred until AdminAsync.
    /// </summary>
    public ServerFixture Server { get; } = new();
    /// <summary>
    /// Count of one makes concurrent first callers wait, because the sequence can only succeed
    /// once: the generated password file is gone after the change.
    /// </summary>
    private readonly SemaphoreSlim _once = new(1, 1);
    /// <summary>
    /// Null until AdminAsync has finished; assigned inside the semaphore, so the check at the top
    /// of AdminAsync returns it to every later caller.
    /// </summary>
    private HttpClient? _admin;
    /// <summary>
    /// Used for the password change and again for the login after the restart.
    /// </summary>
    public const string NewPassword = "Sentriq!Test2026";
    /// <summary>
    /// Captured during AdminAsync so tests can assert on the first-login behaviour without
    /// repeating it; these keep their defaults until AdminAsync has run.
    /// </summary>
    public HttpStatusCode BlockedBeforeChange { get; private set; }
    public bool MustChangeAtFirstLogin { get; private set; }
    public string? ProjectId { get; private set; }

    public Task InitializeAsync() => Server.InitializeAsync();
    public Task DisposeAsync() => Server.DisposeAsync();

    /// <summary>
    /// Tests keep using the same client for authenticated requests after this call.
    /// </summary>
    public static async Task<JsonElement> LoginAsync(HttpClient c, string user, string password)
    {
        var r = await c.PostAsJsonAsync("/api/auth/login", new { userName = user, password });
        return await ServerFixture.ReadAsync(r);
    }

    /// <summary>The first admin signs in with the generated password, must change it, then opens a first project.</summary>
    public async Task<HttpClient> AdminAsync()
    {
        await _once.WaitAsync();
        try
        {
            if (_admin != null) return _admin;
            var file = Path.Combine(Server.DataDir, "initial-admin-password.txt");
            // Takes the last non-blank line, trimmed, so earlier text lines or trailing blank
            // lines don't matter; for lines "note", " abc ", "" it yields "abc". It throws if
            // every line is blank.
            var generated = File.ReadAllLines(file).Select(l => l.Trim()).Last(l => l.Length > 0);
            var c = Server.NewClient();
            var login = await LoginAsync(c, "admin", generated);
            Assert.True(login.GetProperty("success").GetBoolean(), login.ToString());
            MustChangeAtFirstLogin = login.GetProperty("data").GetProperty("mustChangePassword").GetBoolean();
            // Requested before the password change; a test later expects Forbidden here.
            BlockedBeforeChange = (await c.GetAsync("/api/auth/users")).StatusCode;
            var change = await ServerFixture.ReadAsync(await c.PostAsJsonAsync("/api/auth/change-password",
                new { currentPassword = generated, newPassword = NewPassword }));
            Assert.True(change.GetProperty("success").GetBoolean(), change.ToString());
            // A successful change deletes the password file.
            Assert.False(File.Exists(file));

            var created = await ServerFixture.ReadAsync(await c.PostAsJsonAsync("/api/projects",
                new { name = "Plant A", description = "first", open = true }));
            Assert.True(created.GetProperty("success").GetBoolean(), created.ToString());
            ProjectId = created.GetProperty("data").GetProperty("projectId").GetString();
            // The wait comes before the readiness check, and a fresh client is made afterwards.
            await Task.Delay(1500);            // the server restarts in-process to open the project
            await Server.WaitReadyAsync();
            c = Server.NewClient();
            // Logging in with the new password on the restarted server also shows that the change
            // was kept.
            Assert.True((await LoginAsync(c, "admin", NewPassword)).GetProperty("success").GetBoolean());
            return _admin = c;
        }
        finally { _once.Release(); }
    }
}

/// <summary>
/// The collection name binds WebTests to one shared WebFixture; xunit runs the tests of one
/// collection one after another.
/// </summary>
[CollectionDefinition("web")]
public class WebCollection : ICollectionFixture<WebFixture>;

[Collection("web")]
public class WebTests(WebFixture web)
{
    [Fact]
    public async Task Starts_on_an_empty_folder_in_its_trial()
    {
        // An anonymous client reaches /healthz but is refused /api/health.
        using var anon = web.Server.NewClient();
        Assert.Equal(HttpStatusCode.OK, (await anon.GetAsync("/healthz")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anon.GetAsync("/api/health")).StatusCode);
        var admin = await web.AdminAsync();
        var health = await ServerFixture.ReadAsync(await admin.GetAsync("/api/health"));
        Assert.True(health.GetProperty("data").GetProperty("databaseOk").GetBoolean());
        var status = await ServerFixture.ReadAsync(await admin.GetAsync("/api/license/status"));
        Assert.Equal("Trial", status.GetProperty("data").GetProperty("mode").GetString());
        Assert.True(File.Exists(Path.Combine(web.Server.DataDir, "datalogger.db")));
    }

    [Fact]
    public async Task The_first_admin_must_change_the_password_then_creates_and_opens_a_project()
    {
        var admin = await web.AdminAsync();
        // These values were captured by whichever test first ran AdminAsync.
        Assert.True(web.MustChangeAtFirstLogin);
        Assert.Equal(HttpStatusCode.Forbidden, web.BlockedBeforeChange);
        var active = await ServerFixture.ReadAsync(await admin.GetAsync("/api/projects/active"));
        Assert.Equal(web.ProjectId, active.GetProperty("data").GetProperty("id").GetString());
        Assert.Equal("Plant A", active.GetProperty("data").GetProperty("name").GetString());
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/devices")).StatusCode);
    }

    [Fact]
    public async Task A_user_without_the_admin_role_is_refused_admin_routes()
    {
        var admin = await web.AdminAsync();
        var created = await ServerFixture.ReadAsync(await admin.PostAsJsonAsync("/api/auth/users",
            new { userName = "viewer1", displayName = "Viewer", role = "Viewer", password = "Viewer!Pass2026" }));
        Assert.True(created.GetProperty("success").GetBoolean(), created.ToString());
        using var viewer = web.Server.NewClient();
        Assert.True((await WebFixture.LoginAsync(viewer, "viewer1", "Viewer!Pass2026")).GetProperty("success").GetBoolean());
        // The result isn't asserted; this mirrors the admin's first-login change, before which
        // /api/auth/users answered Forbidden for the admin.
        await viewer.PostAsJsonAsync("/api/auth/change-password", new { currentPassword = "Viewer!Pass2026", newPassword = "Viewer!Pass2027" });
        // Refused for a Viewer, while /api/auth/me stays available.
        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.GetAsync("/api/auth/users")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await viewer.GetAsync("/api/auth/me")).StatusCode);
    }

    [Fact]
    public async Task An_api_key_authenticates_and_a_wrong_one_is_refused()
    {
        var admin = await web.AdminAsync();
        // The issued key string comes back in data.key and carries the Viewer role.
        var key = await ServerFixture.ReadAsync(await admin.PostAsJsonAsync("/api/apikeys", new { name = "mes", role = "Viewer" }));
        Assert.True(key.GetProperty("success").GetBoolean(), key.ToString());
        using var integration = web.Server.NewClient();
        integration.DefaultRequestHeaders.Add("X-Api-Key", key.GetProperty("data").GetProperty("key").GetString());
        Assert.Equal(HttpStatusCode.OK, (await integration.GetAsync("/api/devices")).StatusCode);
        using var wrong = web.Server.NewClient();
        // A value the server never issued, so the request is refused as Unauthorized.
        wrong.DefaultRequestHeaders.Add("X-Api-Key", "pxk_0000000000000000000000000000000000000000");
        Assert.Equal(HttpStatusCode.Unauthorized, (await wrong.GetAsync("/api/devices")).StatusCode);
    }

    [Fact]
    public async Task An_activation_with_a_malformed_key_is_refused_with_its_message()
    {
        var admin = await web.AdminAsync();
        // A malformed key is refused with a message, and the license mode stays Trial.
        var r = await ServerFixture.ReadAsync(await admin.PostAsJsonAsync("/api/license/activate", new { licenseKey = "PDL-NOT-A-KEY" }));
        Assert.False(r.GetProperty("success").GetBoolean());
        Assert.Contains("not a valid", r.GetProperty("message").GetString());
        var status = await ServerFixture.ReadAsync(await admin.GetAsync("/api/license/status"));
        Assert.Equal("Trial", status.GetProperty("data").GetProperty("mode").GetString());
    }
}

public class LicenseCliTests
{
    [Fact]
    public void Lists_adapters_and_refuses_to_issue_with_a_key_pair_that_is_not_the_products()
    {
        // The writers are shared across all the Run calls, so the Contains check on error searches
        // every message written so far.
        var output = new StringWriter();
        var error = new StringWriter();
        // IsCommand tells license invocations apart from ordinary server arguments such as --urls.
        Assert.True(LicenseCli.IsCommand(["license", "adapters"]));
        Assert.False(LicenseCli.IsCommand(["--urls", "http://127.0.0.1:5000"]));
        Assert.Equal(0, LicenseCli.Run(["license", "adapters"], output, error));
        Assert.NotEmpty(output.ToString());

        var dir = Directory.CreateTempSubdirectory("sentriq-cli-").FullName;
        var priv = Path.Combine(dir, "private.pem");
        // Generates a fresh key pair; issuing with it is refused with exit code 1, since it is not
        // the product's signing key.
        Assert.Equal(0, LicenseCli.Run(["license", "new-signing-key", priv, Path.Combine(dir, "public.pem")], output, error));
        Assert.Equal(1, LicenseCli.Run(["license", "issue", "--signing-key", priv, "--customer", "Acme", "--mac", "AA-BB-CC-DD-EE-01"], output, error));
        Assert.Contains("not Torroria SENTRIQ's", error.ToString());
        // Returns exit code 2 when no signing key is given, as against 1 for a key that is
        // refused.
        Assert.Equal(2, LicenseCli.Run(["license", "issue", "--customer", "Acme"], output, error));
        // Checking a malformed key exits with 1.
        Assert.Equal(1, LicenseCli.Run(["license", "check", "PDL-NOT-A-KEY"], output, error));
    }
}
