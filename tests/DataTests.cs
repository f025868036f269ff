/*
 * Runs the data layer against real SQLite files in a fresh temporary folder. The tests cover
 * schema migration from nothing and from an older layout, the project catalog and its per-project
 * database paths, backup, staged restore and the scheduled backup worker, and detection of edited
 * audit rows. Most tests build a small container with Services, which points both the context
 * factory and the Database:Path setting at one file. They then call MigratedAsync so the schema
 * exists before any service touches it. SqliteConnection.ClearAllPools is called before a file is
 * copied, replaced or reopened, so pooled connections left by earlier contexts are dropped first.
 */
using System.Net.Http.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Models.Entities;
using ModbusDatalogger.Server.Services;
using ModbusDatalogger.Server.Services.Projects;
using ModbusDatalogger.Server.Workers;

namespace ModbusDatalogger.Tests;

/// <summary>Databases, projects, backup/restore and the audit chain, through the real classes on a temporary folder.</summary>
public class DataTests
{
    /// <summary>
    /// Each call creates a new uniquely named folder, so no two tests share a database file;
    /// nothing here deletes these folders afterwards.
    /// </summary>
    private static string TempDir() => Directory.CreateTempSubdirectory("sentriq-data-").FullName;

    /// <summary>The services the data classes need, on one project database, as Program registers them.</summary>
    private static ServiceProvider Services(string dbPath, ProjectCatalog? catalog = null)
    {
        var s = new ServiceCollection();
        s.AddLogging();
        // The context factory and the configuration below name the same file, so configured
        // Database:Path always matches the database the contexts open.
        s.AddDbContextFactory<AppDbContext>(o => o.UseSqlite($"Data Source={dbPath}"));
        s.AddSingleton<IConfiguration>(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Database:Path"] = dbPath }).Build());
        s.AddScoped<IBackupService, BackupService>();
        s.AddScoped<IAuditLogService, AuditLogService>();
        // The catalog is registered only when a test passes one, as the backup worker test does;
        // the other tests get a container without it.
        if (catalog != null) s.AddSingleton(catalog);
        return s.BuildServiceProvider();
    }

    /// <summary>
    /// Returns an open context on a migrated database, and the caller owns its disposal. Tests call
    /// it before any service uses the file, so every table and the seeded storage policy row
    /// already exist.
    /// </summary>
    private static async Task<AppDbContext> MigratedAsync(ServiceProvider sp, string dbPath)
    {
        var db = await sp.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContextAsync();
        await SchemaMigrator.MigrateAsync(db, dbPath, NullLogger.Instance);
        return db;
    }

    [Fact]
    public async Task Both_databases_are_created_from_nothing_and_a_second_start_has_nothing_to_do()
    {
        var dir = TempDir();
        var sysPath = Path.Combine(dir, "datalogger.db");
        var appPath = Path.Combine(dir, "projects", "p", "datalogger.db");
        Directory.CreateDirectory(Path.GetDirectoryName(appPath)!);
        // The system context sits in the same (AppDbContext, string) array as the project context
        // below, which compiles only because SystemDbContext converts to AppDbContext, so one
        // migrator serves both files.
        await using var sys = new SystemDbContext(new DbContextOptionsBuilder<SystemDbContext>().UseSqlite($"Data Source={sysPath}").Options);
        await using var app = new AppDbContext(new DbContextOptionsBuilder<AppDbContext>().UseSqlite($"Data Source={appPath}").Options);

        foreach (var (db, path) in new (AppDbContext, string)[] { (sys, sysPath), (app, appPath) })
        {
            // Creating a schema on an empty file is not reported as an upgrade, so Upgraded stays
            // false even on this first run.
            var first = await SchemaMigrator.MigrateAsync(db, path, NullLogger.Instance);
            Assert.False(first.Upgraded);
            foreach (var table in db.Model.GetEntityTypes().Select(e => e.GetTableName()!).Distinct())
                Assert.True(await SchemaMigrator.TableExistsAsync(db, table), table);
            // One row per migration step is expected in the bookkeeping table, so a fresh database
            // records every step as already applied.
            var recorded = await db.Database.SqlQueryRaw<int>("""SELECT COUNT(*) AS "Value" FROM "__SchemaMigrations" """).SingleAsync();
            Assert.Equal(SchemaMigrator.StepsForTests.Count, recorded);
            // Migration seeds exactly one storage policy row; the backup tests later read and edit
            // that single row.
            Assert.Equal(1, await db.StoragePolicies.CountAsync());

            // Running again finds nothing to do, and no pre-upgrade snapshot appears, because a
            // snapshot is only written when an upgrade happens.
            var second = await SchemaMigrator.MigrateAsync(db, path, NullLogger.Instance);
            Assert.False(second.Upgraded);
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path)!, "pre-upgrade-*.db"));
        }
    }

    [Fact]
    public async Task A_v15_database_is_upgraded_its_connections_become_devices_and_tags()
    {
        var dir = TempDir();
        var dbPath = Path.Combine(dir, "datalogger.db");
        await using (var old = new AppDbContext(new DbContextOptionsBuilder<AppDbContext>().UseSqlite($"Data Source={dbPath}").Options))
        {
            // Today's schema, taken back to v1.5: no device/tag or recipe tables, no script switch, the v1.0 connection tables.
            await old.Database.EnsureCreatedAsync();
            // The old tables are filled with one connection and two registers; both registers
            // carry the tag name Temp, so the conversion must resolve a duplicate.
            foreach (var sql in new[]
            {
                """DROP TABLE "Tags" """, """DROP TABLE "TagGroups" """, """DROP TABLE "TagTombstones" """, """DROP TABLE "Devices" """,
                """DROP TABLE "RecipeDownloads" """, """DROP TABLE "RecipeVersions" """, """DROP TABLE "Recipes" """,
                """ALTER TABLE "SecuritySettings" DROP COLUMN "ScriptsEnabled" """,
                """CREATE TABLE "DeviceConfigs" ("Id" INTEGER PRIMARY KEY, "DeviceName" TEXT NOT NULL, "IpAddress" TEXT NOT NULL, "Port" INTEGER NOT NULL, "UnitIdentifier" INTEGER NOT NULL, "PollingFrequencyValue" INTEGER NOT NULL, "PollingUnit" TEXT NOT NULL, "IsActive" INTEGER NOT NULL, "CreatedAt" TEXT NOT NULL, "UpdatedAt" TEXT NOT NULL)""",
                """CREATE TABLE "RegisterDefinitions" ("Id" INTEGER PRIMARY KEY, "DeviceConfigId" INTEGER NOT NULL, "RegisterAddress" INTEGER NOT NULL, "RegisterType" TEXT NOT NULL, "DataType" TEXT NOT NULL, "TagName" TEXT NOT NULL, "Unit" TEXT NOT NULL, "ScaleFactor" REAL NOT NULL, "Offset" REAL NOT NULL, "DisplayOrder" INTEGER NOT NULL)""",
                """INSERT INTO "DeviceConfigs" VALUES (1, 'Boiler', '127.0.0.1', 502, 1, 5, 'sec', 1, '2023-01-01 00:00:00', '2023-01-01 00:00:00')""",
                """INSERT INTO "RegisterDefinitions" VALUES (7, 1, 100, 'HoldingRegister', 'Int16', 'Temp', 'C', 0.1, 0, 1), (8, 1, 102, 'InputRegister', 'Float32Swap', 'Temp', 'C', 1, 0, 2)""",
            })
                await old.Database.ExecuteSqlRawAsync(sql);
        }
        // Drops the pooled connections of the context above, so the migrator's context starts on a
        // fresh connection to the rewritten file.
        SqliteConnection.ClearAllPools();

        using var sp = Services(dbPath);
        await using var db = await sp.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContextAsync();
        var report = await SchemaMigrator.MigrateAsync(db, dbPath, NullLogger.Instance);

        // A real upgrade leaves exactly one pre-upgrade copy of the file beside the database.
        Assert.True(report.Upgraded);
        Assert.Single(Directory.GetFiles(dir, "pre-upgrade-*.db"));
        // Counts follow the seeded rows: one DeviceConfigs row and two RegisterDefinitions rows.
        Assert.StartsWith("Converted 1 connection(s) and 2 register(s)", report.Notes[0]);
        var device = await db.Devices.SingleAsync();
        // The polling rate of 5 with unit 'sec' becomes a scan rate of 5 × 1000 = 5000 ms.
        Assert.Equal(("Boiler", 5000), (device.Name, device.DefaultScanRateMs));
        var tags = await db.Tags.OrderBy(t => t.Id).ToListAsync();
        // The first register keeps the name Temp; the second would clash, so it is prefixed with
        // its device name as Boiler.Temp.
        Assert.Equal(["Temp", "Boiler.Temp"], tags.Select(t => t.Name));
        // Gain 0.1 with offset 0 is converted to the ScaleOffset scaling type.
        Assert.Equal(ScalingType.ScaleOffset, tags[0].ScalingType);
        // The old 'Float32Swap' type splits into data type Float32 and byte order BADC.
        Assert.Equal((TagDataType.Float32, ByteOrder.BADC), (tags[1].DataType, tags[1].ByteOrder));
        // The old connection table is kept under a _v15_ prefix, while the register table is gone
        // after conversion.
        Assert.True(await SchemaMigrator.TableExistsAsync(db, "_v15_DeviceConfigs"));
        Assert.False(await SchemaMigrator.TableExistsAsync(db, "RegisterDefinitions"));
        Assert.Empty(await db.Recipes.ToListAsync());
        // A row saved after the upgrade reads back ScriptsEnabled as true, which shows the dropped
        // column exists again.
        db.SecuritySettings.Add(new SecuritySettings());
        await db.SaveChangesAsync();
        Assert.True((await db.SecuritySettings.SingleAsync()).ScriptsEnabled);
    }

    [Fact]
    public async Task A_created_project_is_the_one_the_catalog_opens_at_the_next_start_and_a_copy_takes_its_database()
    {
        var dir = TempDir();
        var systemDb = Path.Combine(dir, "datalogger.db");
        // A catalog on an empty folder starts with no projects and no active one.
        var catalog = new ProjectCatalog(dir);
        catalog.EnsureInitialized(systemDb, NullLogger.Instance);
        Assert.Null(catalog.Active);
        Assert.Empty(catalog.All);

        // The last argument is null here, so the project starts empty; the call near the end
        // passes an id to copy that project's database.
        var entry = catalog.Create("Plant A", "first", "admin", null);
        catalog.SetActive(entry.Id);
        // Names clash regardless of case, so "plant a" is refused once "Plant A" exists.
        Assert.Throws<InvalidOperationException>(() => catalog.Create("plant a", "", "admin", null));
        // The active project cannot be deleted.
        Assert.Throws<InvalidOperationException>(() => catalog.Delete(entry.Id));

        // A second catalog on the same folder reads back the active choice, so the selection
        // survives a restart.
        var restarted = new ProjectCatalog(dir);
        restarted.EnsureInitialized(systemDb, NullLogger.Instance);
        Assert.Equal(entry.Id, restarted.Active!.Id);
        // The id comes from the name: "Plant A" becomes plant-a, and its database lives at
        // projects/plant-a/datalogger.db.
        Assert.Equal(Path.Combine(dir, "projects", "plant-a", "datalogger.db"), restarted.DbPathFor(restarted.Active.Id));

        using (var sp = Services(restarted.DbPathFor(entry.Id)))
        await using (var db = await MigratedAsync(sp, restarted.DbPathFor(entry.Id)))
        {
            db.Devices.Add(new Device { Name = "Boiler" });
            await db.SaveChangesAsync();
        }
        // Clears pools so the copy below reads a database file that no pooled connection still
        // holds.
        SqliteConnection.ClearAllPools();
        var copy = restarted.Create("Plant B", "", "admin", entry.Id);
        // The copy reports the one device written into the source project, and it does not become
        // active.
        Assert.Equal(1, restarted.Summarize(copy, restarted.Active.Id).Devices);
        Assert.False(restarted.Summarize(copy, restarted.Active.Id).IsActive);
    }

    [Fact]
    public void A_system_database_from_before_projects_becomes_the_default_project()
    {
        var dir = TempDir();
        var systemDb = Path.Combine(dir, "datalogger.db");
        // Pooling=False closes the file when this block ends, before the catalog inspects or moves
        // it.
        using (var c = new SqliteConnection($"Data Source={systemDb};Pooling=False"))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = """CREATE TABLE "Devices" ("Id" INTEGER PRIMARY KEY, "Name" TEXT); INSERT INTO "Devices" VALUES (1, 'Boiler');""";
            cmd.ExecuteNonQuery();
        }
        var catalog = new ProjectCatalog(dir);
        catalog.EnsureInitialized(systemDb, NullLogger.Instance);
        Assert.Equal("default", catalog.Active!.Id);
        Assert.True(File.Exists(catalog.DbPathFor("default")));
    }

    [Fact]
    public async Task A_backup_is_made_staged_and_applied_by_ApplyPendingRestore_at_the_next_start()
    {
        var dir = TempDir();
        var dbPath = Path.Combine(dir, "datalogger.db");
        using (var sp = Services(dbPath))
        {
            await using (var db = await MigratedAsync(sp, dbPath))
            {
                // This row exists at backup time, so it must survive the restore.
                db.HmiScreens.Add(new HmiScreen { Name = "Before" });
                await db.SaveChangesAsync();
            }
            using var scope = sp.CreateScope();
            var backup = scope.ServiceProvider.GetRequiredService<IBackupService>();
            // BackupNowAsync returns a success flag, a message and the backup's file name.
            var (ok, message, name) = await backup.BackupNowAsync();
            Assert.True(ok, message);
            // A .sha256 checksum file is written next to each backup in the backups folder beside
            // the database.
            Assert.True(File.Exists(Path.Combine(dir, "backups", name + ".sha256")));
            var listed = Assert.Single(await backup.ListAsync());
            Assert.Equal(name, listed.FileName);
            Assert.True(listed.ChecksumOk);

            await using (var db = await sp.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContextAsync())
            {
                // A backup records its time and its result message on the single storage policy
                // row.
                var policy = await db.StoragePolicies.SingleAsync();
                Assert.NotNull(policy.LastBackupAt);
                Assert.Equal(message, policy.LastBackupResult);
                // This row is added after the backup, so the restore must remove it.
                db.HmiScreens.Add(new HmiScreen { Name = "After" });
                await db.SaveChangesAsync();
            }
            // Staging only prepares the restore; the live database is not replaced while it may be
            // open.
            var (staged, stagedMessage) = await backup.StageRestoreAsync(name);
            Assert.True(staged, stagedMessage);
        }

        // Next start: Program applies the staged restore before anything opens the database.
        SqliteConnection.ClearAllPools();
        // The restore is applied from the file path alone, with no context, by the static method
        // at the next start.
        BackupService.ApplyPendingRestore(dbPath, NullLogger.Instance);
        // The staged file is consumed, and the database it replaced is kept as a pre-restore copy.
        Assert.False(File.Exists(BackupService.StagedPathFor(dbPath)));
        Assert.Single(Directory.GetFiles(dir, "pre-restore-*.db"));
        using var next = Services(dbPath);
        await using var restored = await MigratedAsync(next, dbPath);
        Assert.Equal(["Before"], await restored.HmiScreens.Select(s => s.Name).ToListAsync());
    }

    [Fact]
    public async Task A_backup_that_fails_its_checksum_or_a_path_outside_the_folder_is_not_staged()
    {
        var dir = TempDir();
        var dbPath = Path.Combine(dir, "datalogger.db");
        using var sp = Services(dbPath);
        // The context is migrated and disposed at once, only so the file has a schema to back up.
        await (await MigratedAsync(sp, dbPath)).DisposeAsync();
        using var scope = sp.CreateScope();
        var backup = scope.ServiceProvider.GetRequiredService<IBackupService>();
        var (_, _, name) = await backup.BackupNowAsync();
        // Appending one character changes the backup's hash, so it no longer matches its .sha256
        // file.
        await File.AppendAllTextAsync(Path.Combine(dir, "backups", name), "x");

        Assert.False((await backup.ListAsync()).Single().ChecksumOk);
        Assert.False((await backup.StageRestoreAsync(name)).ok);
        // A name that climbs out of the backups folder is refused as well.
        Assert.False((await backup.StageRestoreAsync("../datalogger.db")).ok);
        Assert.False(File.Exists(BackupService.StagedPathFor(dbPath)));
        // A relative folder yields an error message, while an absolute path yields null.
        Assert.NotNull(BackupService.ValidateBackupFolder("relative/folder"));
        Assert.Null(BackupService.ValidateBackupFolder(Path.Combine(dir, "elsewhere")));
    }

    [Fact]
    public async Task The_backup_worker_backs_up_once_at_the_policy_hour_and_only_when_enabled_and_a_project_runs()
    {
        var dir = TempDir();
        var catalog = new ProjectCatalog(dir);
        catalog.EnsureInitialized(Path.Combine(dir, "datalogger.db"), NullLogger.Instance);
        var entry = catalog.Create("Plant", "", "admin", null);
        var dbPath = catalog.DbPathFor(entry.Id);
        using var sp = Services(dbPath, catalog);
        // The time is captured once and passed to each tick, so the hour check depends on this
        // value rather than the clock.
        var now = DateTime.Now;
        await using (var db = await MigratedAsync(sp, dbPath))
        {
            var p = await db.StoragePolicies.SingleAsync();
            // Schedules the backup for the current hour, so the first enabled tick falls inside
            // its window.
            p.BackupHour = now.Hour;
            await db.SaveChangesAsync();
        }
        // The worker is built directly and driven through TickAsync, so each tick's decision is
        // checked on its own.
        var worker = new BackupWorker(sp, catalog, NullLogger<BackupWorker>.Instance);

        // Each call returns whether a backup was made. This first tick has a running project but
        // backups still disabled.
        catalog.Running = entry;
        Assert.False(await worker.TickAsync(now));                // scheduled backups are off
        await using (var db = await sp.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContextAsync())
        {
            (await db.StoragePolicies.SingleAsync()).BackupEnabled = true;
            await db.SaveChangesAsync();
        }
        catalog.Running = null;
        // Backups are now enabled, but with no running project the tick does nothing.
        Assert.False(await worker.TickAsync(now));                // idle: no project open
        catalog.Running = entry;
        // Enabled, with a running project and inside the policy hour, so this tick makes the
        // backup.
        Assert.True(await worker.TickAsync(now));
        Assert.False(await worker.TickAsync(now.AddMinutes(1)));  // already done this hour
        // Exactly one backup file exists, in the backups folder of the project's own folder.
        Assert.Single(Directory.GetFiles(Path.Combine(catalog.FolderFor(entry.Id), "backups"), "*.db"));
    }

    [Fact]
    public async Task The_audit_chain_verifies_and_a_row_changed_behind_its_back_is_reported_as_a_break()
    {
        var dir = TempDir();
        var dbPath = Path.Combine(dir, "datalogger.db");
        using var sp = Services(dbPath);
        await using var db = await MigratedAsync(sp, dbPath);
        using var scope = sp.CreateScope();
        var audit = scope.ServiceProvider.GetRequiredService<IAuditLogService>();
        // Three entries are written; the second passes its old and new values positionally, as "1"
        // and "2".
        await audit.LogAsync("u1", "alice", "Device Saved", "Config", "Device", "1", ip: "10.0.0.5", details: "first");
        await audit.LogAsync("u1", "alice", "Tag Saved", "Config", "Tag", "2", "1", "2");
        await audit.LogAsync("u2", "bob", "Alarm Acknowledged", "Operation");

        var intact = await audit.VerifyChainAsync();
        Assert.True(intact.Intact);
        Assert.Equal(3, intact.Checked);
        // Filtering on Config keeps two of the three entries, because the last entry is in
        // Operation.
        var page = await audit.GetLogsAsync(new() { Category = "Config", Page = 1, PageSize = 10 });
        Assert.Equal(2, page.TotalCount);
        var first = page.Items.Single(i => i.Action == "Device Saved");
        Assert.Equal(("10.0.0.5", "first"), (first.IpAddress, first.Details));

        // The triggers refuse an edit through SQL; someone with the file drops them and edits anyway.
        await Assert.ThrowsAsync<SqliteException>(() => db.Database.ExecuteSqlRawAsync("""UPDATE "AuditLogEntries" SET "NewValue" = '5' WHERE "Action" = 'Tag Saved'"""));
        // Dropping the update trigger lets the same UPDATE through, so the row changes without a
        // new audit entry.
        await db.Database.ExecuteSqlRawAsync("""DROP TRIGGER "TR_AuditLogEntries_NoUpdate" """);
        await db.Database.ExecuteSqlRawAsync("""UPDATE "AuditLogEntries" SET "NewValue" = '5' WHERE "Action" = 'Tag Saved'""");

        // Verification recomputes the chain and reports exactly the edited row, with a problem
        // text that contains "modified".
        var broken = await audit.VerifyChainAsync();
        Assert.False(broken.Intact);
        var b = Assert.Single(broken.Broken);
        Assert.Equal(page.Items.Single(i => i.Action == "Tag Saved").Id, b.Id);
        Assert.Contains("modified", b.Problem);
    }
}

/// <summary>
/// Shares the running server and its state through the web collection's WebFixture.
/// </summary>
[Collection("web")]
public class DataWebTests(WebFixture web)
{
    [Fact]
    public async Task Backup_list_and_the_audit_trail_answer_through_the_running_server()
    {
        var admin = await web.AdminAsync();
        // Makes a manual backup through the API first, so the list and the audit trail below have
        // something to show.
        var backup = await ServerFixture.ReadAsync(await admin.PostAsync("/api/storage/backup", null));
        Assert.True(backup.GetProperty("success").GetBoolean(), backup.ToString());
        var list = await ServerFixture.ReadAsync(await admin.GetAsync("/api/storage/backups"));
        Assert.Contains(list.GetProperty("data").EnumerateArray(), f => f.GetProperty("checksumOk").GetBoolean());

        // A manual backup is audited as "Manual Database Backup" in the Config category.
        var logs = await ServerFixture.ReadAsync(await admin.GetAsync("/api/audit-logs?category=Config&page=1&pageSize=50"));
        var actions = logs.GetProperty("data").GetProperty("items").EnumerateArray().Select(i => i.GetProperty("action").GetString()).ToList();
        Assert.Contains("Manual Database Backup", actions);
        // The id of the first listed entry is fetched on its own, to check the single-entry route
        // returns the same row.
        var id = logs.GetProperty("data").GetProperty("items")[0].GetProperty("id").GetInt64();
        var one = await ServerFixture.ReadAsync(await admin.GetAsync($"/api/audit-logs/{id}"));
        Assert.Equal(id, one.GetProperty("data").GetProperty("id").GetInt64());
        var verify = await ServerFixture.ReadAsync(await admin.GetAsync("/api/audit-logs/verify"));
        Assert.True(verify.GetProperty("data").GetProperty("intact").GetBoolean(), verify.ToString());
    }
}
