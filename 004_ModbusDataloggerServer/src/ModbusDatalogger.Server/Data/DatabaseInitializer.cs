/*
 * At startup, migrates the system and application databases, ensures the historian schema and
 * moves a legacy JSON sample buffer into the historian. It then initializes licensing, seeds roles
 * and the first administrator, and records schema-upgrade notes in the audit and diagnostics logs.
 * All scoped services come from a single scope created in StartAsync. The administrator password
 * comes from the setup choice first, then Seed:AdminPassword, then a generated one. IsReady turns
 * true only when StartAsync runs to its end without throwing.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Server.Historian;
using ModbusDatalogger.Server.Models.Entities;
using System.Text.Json;
using System.Threading.Channels;
using System.Linq;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Data;

public sealed class DatabaseInitializer : IHostedService
{
    private readonly IServiceProvider _services;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<DatabaseInitializer> _logger;
    private readonly string _systemDbPath;
    private readonly string _dbPath;
    private readonly string _dataDir;
    /// <summary>
    /// Volatile so that a thread reading IsReady sees the write made at the end of StartAsync.
    /// </summary>
    private volatile bool _ready;

    /// <summary>
    /// Holds an empty report until StartAsync replaces it with the application database migration
    /// result.
    /// </summary>
    public MigrationReport LastReport { get; private set; } = new MigrationReport();

    public DatabaseInitializer(
        IServiceProvider services,
        IHostApplicationLifetime lifetime,
        ILogger<DatabaseInitializer> logger,
        string systemDbPath,
        string dbPath,
        string dataDir)
    {
        _systemDbPath = systemDbPath;
        _services = services;
        _lifetime = lifetime;
        _logger = logger;
        _dbPath = dbPath;
        _dataDir = dataDir;
    }

    public bool IsReady => _ready;
    public string DataDir => _dataDir;

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        using var scope = _services.CreateScope();
        // The system database is migrated before the application database, and its report is
        // discarded.
        await SchemaMigrator.MigrateAsync(scope.ServiceProvider.GetRequiredService<SystemDbContext>(), _systemDbPath, _logger);
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

        MigrationReport report = await SchemaMigrator.MigrateAsync(db, _dbPath, _logger);
        LastReport = report;
        // The historian schema must exist before RecoverLegacyBufferAsync hands recovered samples
        // to HistorianWriter.
        HistorianDb.EnsureSchema(_services.GetRequiredService<HistorianOptions>().Path);
        // Runs after migration because recovery maps samples onto the Tags table of the migrated
        // database.
        await RecoverLegacyBufferAsync(db);
        await scope.ServiceProvider.GetRequiredService<ILicenseService>().EnsureInitializedAsync();

        // Seed roles
        var roleManager = scope.ServiceProvider.GetRequiredService<RoleManager<IdentityRole>>();
        // Seeding is idempotent: roles that already exist are skipped.
        foreach (string role in new[] { "Admin", "Operator", "Viewer" })
        {
            if (!await roleManager.RoleExistsAsync(role))
                await roleManager.CreateAsync(new IdentityRole(role));
        }

        // Seed default accounts
        var userManager = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();

        // Read before the user check so both the fresh-install branch and the restore branch can
        // use it; null means setup chose no password.
        string? chosenPassword = BootstrapPassword.TakeChosen(_dataDir, _logger);

        // An administrator is seeded only when there are no users at all; any existing account, of
        // any role, skips seeding.
        if (!userManager.Users.Any())
        {
            ApplicationUser? admin = null;

            if (chosenPassword != null)
            {
                // MustChangePassword stays false because the operator picked this password.
                admin = NewAdminUser(mustChange: false);
                IdentityResult r = await userManager.CreateAsync(admin, chosenPassword);
                if (!r.Succeeded)
                {
                    string why = string.Join(" ", r.Errors.Select(e => e.Description));
                    _logger.LogWarning("The administrator password chosen in setup was not accepted ({Errors}); a random one is used instead", why);
                    // The reason is recorded through BootstrapPassword, and clearing admin sends
                    // control to the fallback block below.
                    BootstrapPassword.Reject(_dataDir, why + " A random password was written to initial-admin-password.txt.", _logger);
                    admin = null;
                }
            }

            if (admin is null)
            {
                // Headless operators can supply the initial admin password through
                // configuration (env/Docker secret), avoiding stdout scraping for service users.
                var config = scope.ServiceProvider.GetRequiredService<IConfiguration>();
                string? configuredPassword = config["Seed:AdminPassword"];
                // An empty configured value is treated the same as a missing one and leads to a
                // generated password.
                string adminPassword = string.IsNullOrEmpty(configuredPassword) ? BootstrapPassword.Generate() : configuredPassword;

                admin = NewAdminUser(mustChange: true);
                IdentityResult createResult = await userManager.CreateAsync(admin, adminPassword);
                if (createResult.Succeeded)
                {
                    // Persist only the generated fallback. An operator-supplied secret remains in
                    // their environment/secret store and must not be duplicated into the data dir.
                    if (string.IsNullOrEmpty(configuredPassword))
                        BootstrapPassword.Write(_dataDir, adminPassword, _logger);
                }
                else
                {
                    // On failure no role is assigned and nothing is written; with no users stored,
                    // the next start tries again.
                    admin = null;
                }
            }

            // The Admin role is added only when one of the creation attempts succeeded.
            if (admin is not null)
                await userManager.AddToRoleAsync(admin, "Admin");
        }
        else if (chosenPassword != null)
        {
            // Restored instance: reset the existing admin with the password given in setup.
            await ResetAdminPasswordAsync(scope.ServiceProvider, userManager, chosenPassword);
        }

        // Surface upgrade adjustments (renames, dropped references) once the DI
        // services and the audit table exist.
        if (LastReport.Notes.Count > 0)
        {
            // At most 200 notes are used, both in this single joined audit entry and in the
            // per-note diagnostics below.
            await scope.ServiceProvider.GetRequiredService<IAuditLogService>().LogAsync(
                "SYSTEM", "System", "Upgrade: device/tag database", "Config",
                newValue: string.Join("\n", LastReport.Notes.Take(200)));
            IDiagnosticsService diag = scope.ServiceProvider.GetRequiredService<IDiagnosticsService>();
            foreach (string note in LastReport.Notes.Take(200))
                await diag.LogAsync(note.Contains("renamed") ? "Warning" : "Info", "Upgrade", "Device/tag database", note);
        }

        _ready = true;
    }

    /// <summary>
    /// Nothing is held between starts, so stopping has no work.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    // Setup lets the operator choose the administrator password when restoring an
    // instance whose accounts are not known. Reset the default account with it; if
    // the account is missing or the password is rejected, nothing is changed.
    private async Task ResetAdminPasswordAsync(IServiceProvider sp, UserManager<ApplicationUser> userManager, string password)
    {
        ApplicationUser? admin = await userManager.FindByNameAsync("admin");
        if (admin is null)
        {
            _logger.LogWarning("Setup asked to reset the administrator password, but there is no user 'admin'");
            BootstrapPassword.Reject(_dataDir, "There is no user named admin on this installation.", _logger);
            return;
        }

        // A reset token is generated and used at once, so the password is replaced without knowing
        // the current one.
        string token = await userManager.GeneratePasswordResetTokenAsync(admin);
        IdentityResult result = await userManager.ResetPasswordAsync(admin, token, password);
        if (!result.Succeeded)
        {
            string why = string.Join(" ", result.Errors.Select(e => e.Description));
            _logger.LogWarning("The administrator password entered in setup was not accepted ({Errors}); the current one is kept", why);
            BootstrapPassword.Reject(_dataDir, why + " The current password is kept.", _logger);
            return;
        }

        // The operator chose this password, keep it. Re-enable the account in case
        // it had been locked out or deactivated, and lift any existing lockout.
        admin.MustChangePassword = false;
        admin.IsActive = true;
        // Flags are saved first; the lockout end and failed-access count are then cleared through
        // the manager.
        await userManager.UpdateAsync(admin);
        await userManager.SetLockoutEndDateAsync(admin, null);
        await userManager.ResetAccessFailedCountAsync(admin);

        // Once the chosen password is in effect, its bootstrap data in the data directory is
        // deleted.
        BootstrapPassword.Delete(_dataDir);

        _logger.LogWarning("The password of user 'admin' was reset by setup");
        await sp.GetRequiredService<IAuditLogService>().LogAsync(
            admin.Id, admin.UserName ?? "admin", "Password reset by setup", "Security",
            "User", admin.Id);
    }

    // v1.x kept unsent samples in a JSON file: promote them into the historian,
    // then remove the file.
    private async Task RecoverLegacyBufferAsync(AppDbContext db)
    {
        // With no legacy file present, recovery is skipped entirely.
        string file = Path.Combine(_dataDir, "store-and-forward.json");
        if (!File.Exists(file))
            return;
        try
        {
            string json = await File.ReadAllTextAsync(file);
            // A JSON null yields an empty list, so zero samples are recovered.
            List<DataLogEntry> entries = JsonSerializer.Deserialize<List<DataLogEntry>>(json) ?? [];
            var tags = await db.Tags.AsNoTracking().Select(t => new { t.Id, t.Name }).ToListAsync();
            // Tag names are matched ignoring case, so "flow" finds a tag named "Flow".
            var byName = tags.ToDictionary(t => t.Name, t => t.Id, StringComparer.OrdinalIgnoreCase);
            var known = tags.Select(t => t.Id).ToHashSet();
            // An entry keeps its RegisterDefinitionId if that tag still exists, otherwise its name
            // is looked up. For example, id 7 existing stays 7; id 99 missing with TagName "Flow"
            // becomes Flow's id, say 3; a name with no match gives 0 and the entry is dropped.
            // Timestamps are marked UTC whatever their stored kind before conversion to
            // milliseconds.
            List<Sample> recovered = entries
                .Select(e => (
                    Id: known.Contains(e.RegisterDefinitionId) ? e.RegisterDefinitionId : byName.GetValueOrDefault(e.TagName),
                    e))
                .Where(x => x.Id > 0)
                .Select(x => new Sample(x.Id, HistorianDb.ToMs(DateTime.SpecifyKind(x.e.Timestamp, DateTimeKind.Utc)), x.e.ScaledValue, 192))
                .ToList();
            // Samples are handed to the writer rather than written here; an empty list is passed
            // too.
            _services.GetRequiredService<HistorianWriter>().AddRecovered(recovered);
            _logger.LogInformation("Recovered {Count} buffered v1.x sample(s) into the historian", recovered.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The v1.x store-and-forward file could not be converted");
        }
        // Deletion is attempted even after a failed conversion; if deleting fails, the file is
        // processed again on the next start.
        try { File.Delete(file); } catch { /* kept next start */ }
    }

    /// <summary>
    /// mustChange is true for configured or generated passwords and false for one chosen in setup.
    /// </summary>
    internal static ApplicationUser NewAdminUser(bool mustChange) => new() { UserName = "admin", DisplayName = "System Administrator", Email = "admin@localhost", Role = "Admin", IsActive = true, MustChangePassword = mustChange, CreatedAt = DateTime.UtcNow };
}
