/*
 * Brings an SQLite database used through an Entity Framework Core context up to the current schema
 * at startup. MigrateAsync creates the database if needed, switches it to WAL journaling, reads
 * the step ids already stored in __SchemaMigrations, and runs the remaining steps in list order.
 * It records each step that succeeds, is skipped, or turns out to be already applied. Steps are
 * raw SQL, code delegates, or both, built once into a static array. The code steps turn the older
 * device-configuration and register tables into devices and tags, rename old tables aside, and
 * create tables from the context's generated create script. A MigrationReport carries back whether
 * an existing database was upgraded, plus notes for the user.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Data;

/// <summary>
/// Versioned schema upgrader.
/// - each step is applied at most once and recorded in <c>__SchemaMigrations</c>; a failed
///   step is logged and retried at the next start;
/// - before pending steps run on an existing database a backup is written beside it
///   (the three newest backups are kept).
/// </summary>
public static class SchemaMigrator
{
    // ---------------- step list ----------------
    // Each step runs at most once, in the order given here, and is recorded in
    // __SchemaMigrations by its Id. A step carries SQL, a Code delegate, or both.
    //
    // A SQL step that alters or indexes a table the database does not have is recorded
    // without running. A "duplicate column" or "already exists" error means the step had
    // already happened, so it is recorded as applied.
    static readonly Step[] Steps = BuildSteps();

    /// <summary>
    /// Captures the target table of an ALTER TABLE or CREATE [UNIQUE] INDEX [IF NOT EXISTS]
    /// statement as group 1. For example, CREATE INDEX IF NOT EXISTS "IX_HmiScreens_IsHome" ON
    /// "HmiScreens" ("IsHome") yields HmiScreens. CREATE TABLE and CREATE TRIGGER statements do not
    /// match, so they are always executed.
    /// </summary>
    private static readonly Regex TargetTableRx = new(
        @"^\s*(?:ALTER\s+TABLE|CREATE\s+(?:UNIQUE\s+)?INDEX\s+(?:IF\s+NOT\s+EXISTS\s+)?""[^""]+""\s+ON)\s+""([^""]+)""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Exposes only the id and SQL of each step, in run order, so tests can check the list without
    /// running the code delegates.
    /// </summary>
    internal static IReadOnlyList<(string Id, string? Sql)> StepsForTests => Steps.Select(s => (s.Id, s.Sql)).ToList();

    internal static Regex TargetTableForTests => TargetTableRx;

    /// <summary>
    /// Runs once per start, before the context is used for normal work. The returned report is
    /// empty when nothing is pending. A step that fails is left unrecorded and the loop moves on to
    /// the next step, so later steps still run in the same start.
    /// </summary>
    public static async Task<MigrationReport> MigrateAsync(AppDbContext db, string dbPath, ILogger logger)
    {
        var report = new MigrationReport();
        // Checked before EnsureCreatedAsync, because that call creates the file. A missing or
        // zero-length file counts as a fresh database, which gets no backup and reports Upgraded
        // as false.
        var existed = File.Exists(dbPath) && new FileInfo(dbPath).Length > 0;
        // For a database with no tables, this creates the whole current model. Steps that then
        // find their column or index already present end in the already-applied path and are only
        // recorded.
        await db.Database.EnsureCreatedAsync();
        try
        {
            // Journal-mode failure is not fatal; the migration carries on in whatever mode the
            // database already uses.
            await db.Database.ExecuteSqlRawAsync("PRAGMA journal_mode=WAL;");
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Could not enable WAL journal mode");
        }

        // The tracking table is created outside the step list so it exists before it is read. Its
        // primary key on Id keeps each step id in it at most once.
        await db.Database.ExecuteSqlRawAsync(
            """CREATE TABLE IF NOT EXISTS "__SchemaMigrations" ("Id" TEXT NOT NULL CONSTRAINT "PK___SchemaMigrations" PRIMARY KEY, "AppliedAt" TEXT NOT NULL)""");
        // The column is aliased to Value because SqlQueryRaw of a scalar type reads a column with
        // that name.
        var ids = await db.Database.SqlQueryRaw<string>("""SELECT "Id" AS "Value" FROM "__SchemaMigrations" """).ToListAsync();
        var applied = ids.ToHashSet(StringComparer.Ordinal);
        // Pending steps keep their order from Steps, not the order of their ids.
        var pending = Steps.Where(s => !applied.Contains(s.Id)).ToList();
        // An up-to-date database returns here without a backup or a log line.
        if (pending.Count == 0) return report;

        report.Upgraded = existed;
        // Backup runs once, before the first pending step, and only for a database that existed
        // before this start.
        if (existed)
            await BackupBeforeUpgradeAsync(db, dbPath, logger, pending.Count);

        foreach (var step in pending)
        {
            try
            {
                if (step.Sql != null)
                {
                    // A step aimed at a table this database does not have is recorded, not run.
                    var target = TargetTableRx.Match(step.Sql);
                    // The table check runs when the step is reached, so a table created or renamed
                    // by an earlier step in the same run is seen correctly.
                    if (target.Success && !await TableExistsAsync(db, target.Groups[1].Value))
                    {
                        await Record(db, step.Id);
                        continue;
                    }
                    // Runs before Code, so a step carrying both has its SQL schema change in place
                    // when the delegate starts.
                    await db.Database.ExecuteSqlRawAsync(step.Sql);
                }
                if (step.Code != null)
                    await step.Code(db, report);
                // Recorded only after both the SQL and the Code parts finished without throwing.
                // Any exception skips this line and leaves the step pending.
                await Record(db, step.Id);
            }
            catch (Exception ex) when (IsAlreadyApplied(ex))
            {
                // Any exception whose message matches, including one thrown from a Code delegate,
                // takes this path. Re-adding an existing column, for instance, fails with a
                // "duplicate column name" message and is recorded here as done.
                await Record(db, step.Id);
            }
            catch (Exception ex)
            {
                // The step stays out of __SchemaMigrations, so the next start finds it pending
                // again and retries it from the beginning.
                logger.LogCritical(ex, "Schema migration {Id} failed; it will be retried at the next start", step.Id);
            }
        }

        // The count is the number of steps pending at the start, so it also includes any that were
        // skipped or failed.
        logger.LogInformation("Schema migrations applied: {Count}", pending.Count);
        return report;
    }

    /// <summary>
    /// Also used by the code steps to guard their work. It looks only at entries of type 'table' in
    /// sqlite_master, so a view or index with the same name does not count.
    /// </summary>
    public static async Task<bool> TableExistsAsync(AppDbContext db, string table)
    {
        var conn = db.Database.GetDbConnection();
        // Opens the context's connection only when it is not already open, and leaves it open
        // afterwards.
        if (conn.State != ConnectionState.Open)
            await db.Database.OpenConnectionAsync();
        await using var cmd = conn.CreateCommand();
        // The name is bound as the parameter $n rather than spliced into the SQL text.
        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$n";
        var parameter = cmd.CreateParameter();
        parameter.ParameterName = "$n";
        parameter.Value = table;
        cmd.Parameters.Add(parameter);
        var count = await cmd.ExecuteScalarAsync();
        // COUNT(*) comes back as a boxed integer, so it is converted before the comparison. A
        // result of 0 means no such table.
        return Convert.ToInt64(count) > 0;
    }

    /// <summary>
    /// Writes a copy of the whole database beside it. Every failure is logged and swallowed, so a
    /// failed backup never blocks the upgrade. The pending count is used only in the log line.
    /// </summary>
    private static async Task BackupBeforeUpgradeAsync(AppDbContext db, string dbPath, ILogger logger, int pending)
    {
        try
        {
            // The name uses local time to the second, for example pre-upgrade-20240102-030405.db.
            // This fixed-width stamp makes name order match time order.
            var file = Path.Combine(Path.GetDirectoryName(dbPath)!, $"pre-upgrade-{DateTime.Now:yyyyMMdd-HHmmss}.db");
            // The path goes into a SQL string literal.
            if (file.Contains('\'')) return;
            // VACUUM INTO writes a consistent copy of the database to a new file and takes the
            // path only as a SQL string literal, not as a bound parameter.
            await db.Database.ExecuteSqlRawAsync("VACUUM INTO '" + file + "'");
            logger.LogWarning("Pre-upgrade backup written to {File} before {Count} schema step(s)", file, pending);
            // Sorting full paths in descending order puts the newest stamps first. Skipping three
            // keeps the three newest, including the file just written. With five backups, the two
            // oldest are deleted.
            foreach (var old in Directory.GetFiles(Path.GetDirectoryName(dbPath)!, "pre-upgrade-*.db").OrderByDescending(f => f).Skip(3))
            {
                // A backup that cannot be deleted is left in place and does not abort the rotation
                // or the upgrade.
                try { File.Delete(old); }
                catch { }
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Pre-upgrade backup failed; continuing with the upgrade");
        }
    }

    /// <summary>
    /// Step order in the returned array is the run order. A code step that reads or renames a table
    /// depends on the SQL steps before it having added the columns and tables it uses.
    /// </summary>
    private static Step[] BuildSteps()
    {
        // Additive changes of the v1.4 releases, recorded as v14-001 onward.
        var v14add = new[]
        {
            "ALTER TABLE \"DeviceConfigs\" ADD COLUMN \"Endianness\" TEXT NOT NULL DEFAULT 'BigEndian'",
            "ALTER TABLE \"DeviceConfigs\" ADD COLUMN \"Transport\" TEXT NOT NULL DEFAULT 'Tcp'",
            "ALTER TABLE \"DeviceConfigs\" ADD COLUMN \"SerialPort\" TEXT NOT NULL DEFAULT ''",
            "ALTER TABLE \"DeviceConfigs\" ADD COLUMN \"BaudRate\" INTEGER NOT NULL DEFAULT 9600",
            "ALTER TABLE \"DeviceConfigs\" ADD COLUMN \"Parity\" TEXT NOT NULL DEFAULT 'None'",
            "ALTER TABLE \"DeviceConfigs\" ADD COLUMN \"StopBits\" INTEGER NOT NULL DEFAULT 1",
            "ALTER TABLE \"RegisterDefinitions\" ADD COLUMN \"Color\" TEXT NOT NULL DEFAULT ''",
            "ALTER TABLE \"RegisterDefinitions\" ADD COLUMN \"FontSize\" INTEGER NOT NULL DEFAULT 0",
            "ALTER TABLE \"RegisterDefinitions\" ADD COLUMN \"TileSize\" TEXT NOT NULL DEFAULT 'medium'",
            "ALTER TABLE \"RegisterDefinitions\" ADD COLUMN \"Decimals\" INTEGER NOT NULL DEFAULT 2",
            """CREATE TABLE IF NOT EXISTS "HmiScreens" ("Id" INTEGER NOT NULL CONSTRAINT "PK_HmiScreens" PRIMARY KEY AUTOINCREMENT, "Name" TEXT NOT NULL, "Width" INTEGER NOT NULL, "Height" INTEGER NOT NULL, "Background" TEXT NOT NULL, "GridSize" INTEGER NOT NULL, "IsHome" INTEGER NOT NULL, "WidgetsJson" TEXT NOT NULL, "CreatedAt" TEXT NOT NULL, "UpdatedAt" TEXT NOT NULL)""",
            """CREATE INDEX IF NOT EXISTS "IX_HmiScreens_IsHome" ON "HmiScreens" ("IsHome")""",
            """CREATE TABLE IF NOT EXISTS "AlarmRules" ("Id" INTEGER NOT NULL CONSTRAINT "PK_AlarmRules" PRIMARY KEY AUTOINCREMENT, "Name" TEXT NOT NULL, "Enabled" INTEGER NOT NULL, "Tag" TEXT NOT NULL, "ConditionType" TEXT NOT NULL, "Limit" REAL NOT NULL, "Deadband" REAL NOT NULL, "OnDelaySec" INTEGER NOT NULL, "OffDelaySec" INTEGER NOT NULL, "Priority" TEXT NOT NULL, "Latching" INTEGER NOT NULL, "AlarmWhenTrue" INTEGER NOT NULL, "NoDataSeconds" INTEGER NOT NULL, "MessageTemplate" TEXT NULL, "CreatedAt" TEXT NOT NULL, "UpdatedAt" TEXT NOT NULL)""",
            """CREATE INDEX IF NOT EXISTS "IX_AlarmRules_Tag" ON "AlarmRules" ("Tag")""",
            """CREATE TABLE IF NOT EXISTS "AlarmEvents" ("Id" INTEGER NOT NULL CONSTRAINT "PK_AlarmEvents" PRIMARY KEY AUTOINCREMENT, "RuleId" INTEGER NOT NULL, "RuleName" TEXT NOT NULL, "Tag" TEXT NOT NULL, "Priority" TEXT NOT NULL, "Transition" TEXT NOT NULL, "Value" REAL NOT NULL, "Timestamp" TEXT NOT NULL, "UserId" TEXT NULL, "UserName" TEXT NULL, "Message" TEXT NULL, "Note" TEXT NULL)""",
            """CREATE INDEX IF NOT EXISTS "IX_AlarmEvents_Timestamp" ON "AlarmEvents" ("Timestamp")""",
            """CREATE TABLE IF NOT EXISTS "ReportSettings" ("Id" INTEGER NOT NULL CONSTRAINT "PK_ReportSettings" PRIMARY KEY AUTOINCREMENT, "Title" TEXT NOT NULL, "CompanyName" TEXT NOT NULL, "HeaderText" TEXT NOT NULL, "FooterText" TEXT NOT NULL, "LogoBase64" TEXT NULL, "LogoMimeType" TEXT NULL, "ShowGeneratedTimestamp" INTEGER NOT NULL, "ShowFilterSummary" INTEGER NOT NULL, "ShowPageNumbers" INTEGER NOT NULL, "UpdatedAt" TEXT NOT NULL)""",
            """CREATE TABLE IF NOT EXISTS "NotificationSettings" ("Id" INTEGER NOT NULL CONSTRAINT "PK_NotificationSettings" PRIMARY KEY AUTOINCREMENT, "SmtpEnabled" INTEGER NOT NULL, "SmtpHost" TEXT NOT NULL, "SmtpPort" INTEGER NOT NULL, "SmtpUseTls" INTEGER NOT NULL, "SmtpUser" TEXT NOT NULL, "SmtpPassword" TEXT NOT NULL, "SmtpFrom" TEXT NOT NULL, "EmailRecipients" TEXT NOT NULL, "WebhookEnabled" INTEGER NOT NULL, "WebhookUrl" TEXT NOT NULL, "TelegramEnabled" INTEGER NOT NULL, "TelegramBotToken" TEXT NOT NULL, "TelegramChatId" TEXT NOT NULL, "MinPriority" TEXT NOT NULL, "NotifyOnCleared" INTEGER NOT NULL, "ThrottleSeconds" INTEGER NOT NULL, "UpdatedAt" TEXT NOT NULL)""",
            """CREATE TABLE IF NOT EXISTS "ReportSchedules" ("Id" INTEGER NOT NULL CONSTRAINT "PK_ReportSchedules" PRIMARY KEY AUTOINCREMENT, "Name" TEXT NOT NULL, "Enabled" INTEGER NOT NULL, "Frequency" TEXT NOT NULL, "Hour" INTEGER NOT NULL, "WeekDay" INTEGER NOT NULL, "Format" TEXT NOT NULL, "ConnectionId" INTEGER NULL, "Aggregation" TEXT NOT NULL, "AggregateFunction" TEXT NOT NULL, "PeriodHours" INTEGER NOT NULL, "Recipients" TEXT NOT NULL, "LastRunUtc" TEXT NULL, "LastResult" TEXT NOT NULL, "CreatedAt" TEXT NOT NULL, "UpdatedAt" TEXT NOT NULL)""",
            """CREATE INDEX IF NOT EXISTS "IX_ReportSchedules_Enabled" ON "ReportSchedules" ("Enabled")""",
            "ALTER TABLE \"DeviceConfigs\" ADD COLUMN \"OpcUaEndpoint\" TEXT NOT NULL DEFAULT ''",
            "ALTER TABLE \"DeviceConfigs\" ADD COLUMN \"OpcUaUsername\" TEXT NOT NULL DEFAULT ''",
            "ALTER TABLE \"DeviceConfigs\" ADD COLUMN \"OpcUaPassword\" TEXT NOT NULL DEFAULT ''",
            "ALTER TABLE \"RegisterDefinitions\" ADD COLUMN \"NodeId\" TEXT NOT NULL DEFAULT ''",
            "ALTER TABLE \"AlarmRules\" ADD COLUMN \"Setpoint\" REAL NOT NULL DEFAULT 0",
            "ALTER TABLE \"AlarmRules\" ADD COLUMN \"ShelvedUntil\" TEXT NULL",
            """CREATE TABLE IF NOT EXISTS "MqttSettings" ("Id" INTEGER NOT NULL CONSTRAINT "PK_MqttSettings" PRIMARY KEY AUTOINCREMENT, "Enabled" INTEGER NOT NULL, "BrokerHost" TEXT NOT NULL, "BrokerPort" INTEGER NOT NULL, "UseTls" INTEGER NOT NULL, "Username" TEXT NOT NULL, "Password" TEXT NOT NULL, "ClientId" TEXT NOT NULL, "BaseTopic" TEXT NOT NULL, "PublishIntervalSec" INTEGER NOT NULL, "OnlyOnChange" INTEGER NOT NULL, "Retain" INTEGER NOT NULL, "UpdatedAt" TEXT NOT NULL)""",
            "ALTER TABLE \"StoragePolicies\" ADD COLUMN \"BackupEnabled\" INTEGER NOT NULL DEFAULT 0",
            "ALTER TABLE \"StoragePolicies\" ADD COLUMN \"BackupFolder\" TEXT NOT NULL DEFAULT ''",
            "ALTER TABLE \"StoragePolicies\" ADD COLUMN \"BackupHour\" INTEGER NOT NULL DEFAULT 2",
            "ALTER TABLE \"StoragePolicies\" ADD COLUMN \"BackupKeepCount\" INTEGER NOT NULL DEFAULT 7",
            "ALTER TABLE \"StoragePolicies\" ADD COLUMN \"LastBackupAt\" TEXT NULL",
            "ALTER TABLE \"StoragePolicies\" ADD COLUMN \"LastBackupResult\" TEXT NOT NULL DEFAULT ''",
            """CREATE TABLE IF NOT EXISTS "OeeSettings" ("Id" INTEGER NOT NULL CONSTRAINT "PK_OeeSettings" PRIMARY KEY AUTOINCREMENT, "Enabled" INTEGER NOT NULL, "LineName" TEXT NOT NULL, "RunningTag" TEXT NOT NULL, "CountTag" TEXT NOT NULL, "RejectTag" TEXT NOT NULL, "IdealRatePerMin" REAL NOT NULL, "MinStopSeconds" INTEGER NOT NULL, "UpdatedAt" TEXT NOT NULL)""",
            """CREATE TABLE IF NOT EXISTS "ApiKeys" ("Id" INTEGER NOT NULL CONSTRAINT "PK_ApiKeys" PRIMARY KEY AUTOINCREMENT, "Name" TEXT NOT NULL, "KeyHash" TEXT NOT NULL, "Prefix" TEXT NOT NULL, "Role" TEXT NOT NULL, "Enabled" INTEGER NOT NULL, "CreatedAt" TEXT NOT NULL, "LastUsedAt" TEXT NULL)""",
            """CREATE UNIQUE INDEX IF NOT EXISTS "IX_ApiKeys_KeyHash" ON "ApiKeys" ("KeyHash")""",
            """CREATE TABLE IF NOT EXISTS "SecuritySettings" ("Id" INTEGER NOT NULL CONSTRAINT "PK_SecuritySettings" PRIMARY KEY AUTOINCREMENT, "RequireESignature" INTEGER NOT NULL, "UpdatedAt" TEXT NOT NULL)""",
            """CREATE TABLE IF NOT EXISTS "Scenes3d" ("Id" INTEGER NOT NULL CONSTRAINT "PK_Scenes3d" PRIMARY KEY AUTOINCREMENT, "Name" TEXT NOT NULL, "Json" TEXT NOT NULL, "CreatedAt" TEXT NOT NULL, "UpdatedAt" TEXT NOT NULL)"""
        };
        // Ids in this group are derived from array positions, so entries may only be appended.
        // Inserting or reordering would give an already-recorded id a different statement.
        var list = new List<Step>();
        // Index i becomes a three-digit id. For example, i = 0 gives v14-001, and i = 10 gives
        // v14-011, which is the HmiScreens CREATE TABLE.
        for (var i = 0; i < v14add.Length; i++)
            list.Add(new Step($"v14-{i + 1:000}", v14add[i]));

        // Register writing
        list.AddRange(
        [
            new Step("v15-001-reg-writable", "ALTER TABLE \"RegisterDefinitions\" ADD COLUMN \"Writable\" INTEGER NOT NULL DEFAULT 0"),
            new Step("v15-002-reg-writemin", "ALTER TABLE \"RegisterDefinitions\" ADD COLUMN \"WriteMin\" REAL NULL"),
            new Step("v15-003-reg-writemax", "ALTER TABLE \"RegisterDefinitions\" ADD COLUMN \"WriteMax\" REAL NULL"),
            new Step("v15-004-writable-from-hmi", null, (db, _) => EnableWritesForHmiControls(db)),
        ]);

        // OEE counting modes
        list.AddRange(
        [
            new Step("v15-005-oee-countermode", "ALTER TABLE \"OeeSettings\" ADD COLUMN \"CounterMode\" TEXT NOT NULL DEFAULT 'Total'"),
            new Step("v15-006-oee-counterbits", "ALTER TABLE \"OeeSettings\" ADD COLUMN \"CounterBits\" INTEGER NOT NULL DEFAULT 0"),
            new Step("v15-007-oee-target", "ALTER TABLE \"OeeSettings\" ADD COLUMN \"TargetOee\" REAL NOT NULL DEFAULT 0.85"),
        ]);

        // Archive before purge
        list.Add(new Step("v15-008-storage-archive", "ALTER TABLE \"StoragePolicies\" ADD COLUMN \"ArchiveBeforePurge\" INTEGER NOT NULL DEFAULT 1"));

        // Tamper-evident audit trail: the triggers keep audit entries from being
        // updated or deleted, even with direct SQLite access.
        list.AddRange(
        [
            new Step("v15-009-audit-prevhash", "ALTER TABLE \"AuditLogEntries\" ADD COLUMN \"PreviousHash\" TEXT NULL"),
            new Step("v15-010-audit-hash", "ALTER TABLE \"AuditLogEntries\" ADD COLUMN \"Hash\" TEXT NULL"),
            new Step("v15-011-audit-no-update",
                """CREATE TRIGGER IF NOT EXISTS "TR_AuditLogEntries_NoUpdate" BEFORE UPDATE ON "AuditLogEntries" BEGIN SELECT RAISE(ABORT, 'Audit trail entries are immutable (21 CFR 11.10(e))'); END"""),
            new Step("v15-012-audit-no-delete",
                """CREATE TRIGGER IF NOT EXISTS "TR_AuditLogEntries_NoDelete" BEFORE DELETE ON "AuditLogEntries" BEGIN SELECT RAISE(ABORT, 'Audit trail entries cannot be deleted (21 CFR 11.10(e))'); END"""),
        ]);

        // MQTT payload format
        list.AddRange(
        [
            new Step("v15-013-mqtt-format", "ALTER TABLE \"MqttSettings\" ADD COLUMN \"PayloadFormat\" TEXT NOT NULL DEFAULT 'Json'"),
            new Step("v15-014-mqtt-group", "ALTER TABLE \"MqttSettings\" ADD COLUMN \"SparkplugGroupId\" TEXT NOT NULL DEFAULT 'Torroria'"),
            new Step("v15-015-mqtt-node", "ALTER TABLE \"MqttSettings\" ADD COLUMN \"SparkplugEdgeNodeId\" TEXT NOT NULL DEFAULT ''"),
        ]);

        // Index for the latest rows of one device
        list.Add(new Step("v15-016-ix-datalog-device-time",
            """CREATE INDEX IF NOT EXISTS "IX_DataLogEntries_DeviceConfigId_Timestamp" ON "DataLogEntries" ("DeviceConfigId", "Timestamp")"""));

        // Web Push
        list.AddRange(
        [
            new Step("v15-020-webpushconfigs",
                """CREATE TABLE IF NOT EXISTS "WebPushConfigs" ("Id" INTEGER NOT NULL CONSTRAINT "PK_WebPushConfigs" PRIMARY KEY AUTOINCREMENT, "PublicKey" TEXT NOT NULL, "PrivateKey" TEXT NOT NULL, "Subject" TEXT NOT NULL, "CreatedAt" TEXT NOT NULL)"""),
            new Step("v15-021-pushsubscriptions",
                """CREATE TABLE IF NOT EXISTS "PushSubscriptions" ("Id" INTEGER NOT NULL CONSTRAINT "PK_PushSubscriptions" PRIMARY KEY AUTOINCREMENT, "UserId" TEXT NOT NULL, "UserName" TEXT NOT NULL, "Endpoint" TEXT NOT NULL, "P256dh" TEXT NOT NULL, "Auth" TEXT NOT NULL, "Device" TEXT NOT NULL, "MinPriority" TEXT NOT NULL, "CreatedAt" TEXT NOT NULL, "LastSuccessAt" TEXT NULL, "FailCount" INTEGER NOT NULL, "LastError" TEXT NOT NULL)"""),
            new Step("v15-022-ix-push-endpoint", """CREATE UNIQUE INDEX IF NOT EXISTS "IX_PushSubscriptions_Endpoint" ON "PushSubscriptions" ("Endpoint")"""),
        ]);

        // Shifts + calendar exceptions
        list.AddRange(
        [
            new Step("v15-030-shifts",
                """CREATE TABLE IF NOT EXISTS "Shifts" ("Id" INTEGER NOT NULL CONSTRAINT "PK_Shifts" PRIMARY KEY AUTOINCREMENT, "Name" TEXT NOT NULL, "CrewName" TEXT NOT NULL, "StartTime" TEXT NOT NULL, "EndTime" TEXT NOT NULL, "DaysMask" INTEGER NOT NULL, "BreaksJson" TEXT NOT NULL, "Enabled" INTEGER NOT NULL, "UpdatedAt" TEXT NOT NULL)"""),
            new Step("v15-031-calendarexceptions",
                """CREATE TABLE IF NOT EXISTS "CalendarExceptions" ("Id" INTEGER NOT NULL CONSTRAINT "PK_CalendarExceptions" PRIMARY KEY AUTOINCREMENT, "StartUtc" TEXT NOT NULL, "EndUtc" TEXT NOT NULL, "Category" TEXT NOT NULL, "Note" TEXT NOT NULL, "CreatedBy" TEXT NOT NULL, "CreatedAt" TEXT NOT NULL)"""),
            new Step("v15-032-ix-calendar", """CREATE INDEX IF NOT EXISTS "IX_CalendarExceptions_StartUtc" ON "CalendarExceptions" ("StartUtc")"""),
        ]);

        // Downtime coding
        list.AddRange(
        [
            new Step("v15-033-downtimereasons",
                """CREATE TABLE IF NOT EXISTS "DowntimeReasons" ("Id" INTEGER NOT NULL CONSTRAINT "PK_DowntimeReasons" PRIMARY KEY AUTOINCREMENT, "Code" TEXT NOT NULL, "Name" TEXT NOT NULL, "Category" TEXT NOT NULL, "IsPlanned" INTEGER NOT NULL, "Color" TEXT NOT NULL, "SortOrder" INTEGER NOT NULL, "Enabled" INTEGER NOT NULL, "UpdatedAt" TEXT NOT NULL)"""),
            new Step("v15-034-ix-reason-code", """CREATE UNIQUE INDEX IF NOT EXISTS "IX_DowntimeReasons_Code" ON "DowntimeReasons" ("Code")"""),
            new Step("v15-035-downtimecodings",
                """CREATE TABLE IF NOT EXISTS "DowntimeCodings" ("Id" INTEGER NOT NULL CONSTRAINT "PK_DowntimeCodings" PRIMARY KEY AUTOINCREMENT, "StartUtc" TEXT NOT NULL, "EndUtc" TEXT NULL, "ReasonId" INTEGER NULL, "ReasonCode" TEXT NOT NULL, "ReasonName" TEXT NOT NULL, "Category" TEXT NOT NULL, "IsPlanned" INTEGER NOT NULL, "Comment" TEXT NOT NULL, "BatchNumber" TEXT NOT NULL, "CodedBy" TEXT NOT NULL, "CodedAtUtc" TEXT NOT NULL)"""),
            new Step("v15-036-ix-coding-start", """CREATE INDEX IF NOT EXISTS "IX_DowntimeCodings_StartUtc" ON "DowntimeCodings" ("StartUtc")"""),
        ]);

        // Batch genealogy — products, critical parameters, batches, materials and
        // electronic signatures.
        list.AddRange(
        [
            new Step("v15-037-products",
                """CREATE TABLE IF NOT EXISTS "Products" ("Id" INTEGER NOT NULL CONSTRAINT "PK_Products" PRIMARY KEY AUTOINCREMENT, "Code" TEXT NOT NULL, "Name" TEXT NOT NULL, "Format" TEXT NOT NULL, "IdealRatePerMin" REAL NOT NULL, "Unit" TEXT NOT NULL, "Enabled" INTEGER NOT NULL, "UpdatedAt" TEXT NOT NULL)"""),
            new Step("v15-038-ix-product-code", """CREATE UNIQUE INDEX IF NOT EXISTS "IX_Products_Code" ON "Products" ("Code")"""),
            new Step("v15-039-criticalparameters",
                """CREATE TABLE IF NOT EXISTS "CriticalParameters" ("Id" INTEGER NOT NULL CONSTRAINT "PK_CriticalParameters" PRIMARY KEY AUTOINCREMENT, "ProductId" INTEGER NULL, "Tag" TEXT NOT NULL, "Label" TEXT NOT NULL, "SpecLow" REAL NULL, "SpecHigh" REAL NULL, "IsCcp" INTEGER NOT NULL, "Decimals" INTEGER NOT NULL, "Enabled" INTEGER NOT NULL)"""),
            new Step("v15-040-batches",
                """CREATE TABLE IF NOT EXISTS "Batches" ("Id" INTEGER NOT NULL CONSTRAINT "PK_Batches" PRIMARY KEY AUTOINCREMENT, "BatchNumber" TEXT NOT NULL, "OrderNumber" TEXT NOT NULL, "ProductId" INTEGER NULL, "ProductCode" TEXT NOT NULL, "ProductName" TEXT NOT NULL, "IdealRatePerMin" REAL NOT NULL, "TargetQuantity" REAL NOT NULL, "LineName" TEXT NOT NULL, "Status" TEXT NOT NULL, "StartUtc" TEXT NOT NULL, "EndUtc" TEXT NULL, "StartedBy" TEXT NOT NULL, "EndedBy" TEXT NOT NULL, "ReviewedBy" TEXT NOT NULL, "ReviewedAtUtc" TEXT NULL, "Notes" TEXT NOT NULL, "EndNotes" TEXT NOT NULL, "TotalCount" INTEGER NOT NULL, "RejectCount" INTEGER NOT NULL, "GoodCount" INTEGER NOT NULL, "RunMinutes" REAL NOT NULL, "DowntimeMinutes" REAL NOT NULL, "Availability" REAL NOT NULL, "Performance" REAL NOT NULL, "Quality" REAL NOT NULL, "Oee" REAL NOT NULL, "ParametersJson" TEXT NOT NULL, "RecordHash" TEXT NOT NULL)"""),
            new Step("v15-041-ix-batch-number", """CREATE UNIQUE INDEX IF NOT EXISTS "IX_Batches_BatchNumber" ON "Batches" ("BatchNumber")"""),
            new Step("v15-042-ix-batch-start", """CREATE INDEX IF NOT EXISTS "IX_Batches_StartUtc" ON "Batches" ("StartUtc")"""),
            new Step("v15-043-ix-batch-status", """CREATE INDEX IF NOT EXISTS "IX_Batches_Status" ON "Batches" ("Status")"""),
            new Step("v15-044-batchmaterials",
                """CREATE TABLE IF NOT EXISTS "BatchMaterials" ("Id" INTEGER NOT NULL CONSTRAINT "PK_BatchMaterials" PRIMARY KEY AUTOINCREMENT, "BatchId" INTEGER NOT NULL, "MaterialCode" TEXT NOT NULL, "Description" TEXT NOT NULL, "SupplierLot" TEXT NOT NULL, "Quantity" REAL NOT NULL, "Unit" TEXT NOT NULL, "CapturedBy" TEXT NOT NULL, "CapturedAtUtc" TEXT NOT NULL)"""),
            new Step("v15-045-ix-material-batch", """CREATE INDEX IF NOT EXISTS "IX_BatchMaterials_BatchId" ON "BatchMaterials" ("BatchId")"""),
            new Step("v15-046-ix-material-lot", """CREATE INDEX IF NOT EXISTS "IX_BatchMaterials_SupplierLot" ON "BatchMaterials" ("SupplierLot")"""),
            new Step("v15-047-signatures",
                """CREATE TABLE IF NOT EXISTS "ElectronicSignatures" ("Id" INTEGER NOT NULL CONSTRAINT "PK_ElectronicSignatures" PRIMARY KEY AUTOINCREMENT, "RecordType" TEXT NOT NULL, "RecordId" TEXT NOT NULL, "Meaning" TEXT NOT NULL, "UserId" TEXT NOT NULL, "UserName" TEXT NOT NULL, "FullName" TEXT NOT NULL, "Reason" TEXT NOT NULL, "RecordHash" TEXT NOT NULL, "SignedAtUtc" TEXT NOT NULL)"""),
            new Step("v15-048-ix-signature-record", """CREATE INDEX IF NOT EXISTS "IX_ElectronicSignatures_RecordType_RecordId" ON "ElectronicSignatures" ("RecordType", "RecordId")"""),
        ]);

        // v1.6 — device/tag model, TagId link, config migration, retirement of the v1.5 tables.
        list.AddRange(
        [
            new Step("v16-001-device-tag-tables", null, (db, _) => EnsureTablesAsync(db, "Devices", "TagGroups", "Tags", "TagTombstones")),
            // Nullable link from alarm rules to tags; the Tag name column stays.
            new Step("v16-002-alarm-tagid", """ALTER TABLE "AlarmRules" ADD COLUMN "TagId" INTEGER NULL"""),
            new Step("v16-003-ix-alarm-tagid", """CREATE INDEX IF NOT EXISTS "IX_AlarmRules_TagId" ON "AlarmRules" ("TagId")"""),
            new Step("v16-010-migrate-config", null, MigrateLegacyConfigAsync),
            new Step("v16-011-retire-legacy-config", null, RetireLegacyConfigAsync),
            // DeviceId on tombstones; 0 for existing rows.
            new Step("v16-012-tombstone-device", """ALTER TABLE "TagTombstones" ADD COLUMN "DeviceId" INTEGER NOT NULL DEFAULT 0"""),
            new Step("v16-020-retire-legacy-historian", null, async (db, report) =>
            {
                // The v1.5 history table is renamed aside, never dropped.
                if (await TableExistsAsync(db, "DataLogEntries") && !await TableExistsAsync(db, "_v15_DataLogEntries"))
                {
                    // Guarded by the two existence checks, so a retry after the rename has already
                    // happened is a no-op rather than an error.
                    await db.Database.ExecuteSqlRawAsync("""ALTER TABLE "DataLogEntries" RENAME TO "_v15_DataLogEntries" """);
                    // The note is added only when the rename actually happened in this run.
                    report.Notes.Add("The v1.x history table was moved aside; it is archived to the data folder's " +
                                     "archive/legacy-history (gzip CSV + SHA-256) in the background. New history is " +
                                     "recorded in historian.db.");
                }
            }),
            // WhatsApp notification channel settings.
            new Step("v16-030-wa-enabled", """ALTER TABLE "NotificationSettings" ADD COLUMN "WhatsAppEnabled" INTEGER NOT NULL DEFAULT 0"""),
            new Step("v16-031-wa-token", """ALTER TABLE "NotificationSettings" ADD COLUMN "WhatsAppApiToken" TEXT NOT NULL DEFAULT ''"""),
            new Step("v16-032-wa-instanceid", """ALTER TABLE "NotificationSettings" ADD COLUMN "WhatsAppInstanceId" TEXT NOT NULL DEFAULT ''"""),
            // Message recipients.
            new Step("v16-033-wa-recipients", """ALTER TABLE "NotificationSettings" ADD COLUMN "WhatsAppRecipients" TEXT NOT NULL DEFAULT ''"""),
            // Green-API server base.
            new Step("v16-034-wa-apiurl", """ALTER TABLE "NotificationSettings" ADD COLUMN "WhatsAppApiUrl" TEXT NOT NULL DEFAULT 'https://api.greenapi.com'"""),
            // QR bridge base, local by default.
            new Step("v16-035-wa-bridgeurl", """ALTER TABLE "NotificationSettings" ADD COLUMN "WhatsAppBridgeUrl" TEXT NOT NULL DEFAULT 'http://127.0.0.1:5180'"""),
        ]);

        // v1.7 — HMI screen kind and configuration, script switch, SCADA tables.
        list.AddRange(
        [
            new Step("v17-001-hmi-kind", """ALTER TABLE "HmiScreens" ADD COLUMN "Kind" TEXT NOT NULL DEFAULT 'screen'"""),
            new Step("v17-002-hmi-config", """ALTER TABLE "HmiScreens" ADD COLUMN "ConfigJson" TEXT NOT NULL DEFAULT ''"""),
            // Script master switch, on by default.
            new Step("v17-003-security-scripts", """ALTER TABLE "SecuritySettings" ADD COLUMN "ScriptsEnabled" INTEGER NOT NULL DEFAULT 1"""),
            // Asset hierarchy, document revisions and the script library.
            new Step("v17-010-scada-tables", null, (db, _) => EnsureTablesAsync(db, "Assets", "DocumentRevisions", "Scripts")),
        ]);

        // v1.8 — license state, identity, on-call notification, SMS, internal tags, templates,
        // interop, trend views, report presets, logbook and recipes.
        list.AddRange(
        [
            new Step("v18-003-licensestate-lastvalid", """ALTER TABLE "LicenseState" ADD COLUMN "LastValidKey" TEXT NULL"""),
            new Step("v18-004-licensestate-problem", """ALTER TABLE "LicenseState" ADD COLUMN "ProblemSinceUtc" TEXT NULL"""),
            new Step("v18-010-identity-settings", null, (db, _) => EnsureTablesAsync(db, "IdentitySettings")),
            new Step("v18-011-users-authsource", """ALTER TABLE "Users" ADD COLUMN "AuthSource" TEXT NOT NULL DEFAULT 'Local'"""),
            new Step("v18-012-users-externalid", """ALTER TABLE "Users" ADD COLUMN "ExternalId" TEXT NULL"""),
            new Step("v18-020-oncall-tables", null, (db, _) => EnsureTablesAsync(db, "NotifyContacts", "OnCallShifts", "EscalationPolicies", "AlarmIncidents", "NotificationLog")),
            new Step("v18-021-notify-twilio-sid", """ALTER TABLE "NotificationSettings" ADD COLUMN "TwilioAccountSid" TEXT NOT NULL DEFAULT ''"""),
            new Step("v18-022-notify-twilio-token", """ALTER TABLE "NotificationSettings" ADD COLUMN "TwilioAuthToken" TEXT NOT NULL DEFAULT ''"""),
            new Step("v18-023-notify-twilio-from", """ALTER TABLE "NotificationSettings" ADD COLUMN "TwilioFromNumber" TEXT NOT NULL DEFAULT ''"""),
            new Step("v18-024-notify-sms-url", """ALTER TABLE "NotificationSettings" ADD COLUMN "SmsGatewayUrl" TEXT NOT NULL DEFAULT ''"""),
            new Step("v18-025-notify-sms-method", """ALTER TABLE "NotificationSettings" ADD COLUMN "SmsGatewayMethod" TEXT NOT NULL DEFAULT 'GET'"""),
            new Step("v18-026-notify-sms-body", """ALTER TABLE "NotificationSettings" ADD COLUMN "SmsGatewayBody" TEXT NOT NULL DEFAULT ''"""),
            new Step("v18-027-notify-sms-headers", """ALTER TABLE "NotificationSettings" ADD COLUMN "SmsGatewayHeaders" TEXT NOT NULL DEFAULT ''"""),
            new Step("v18-028-notify-public-url", """ALTER TABLE "NotificationSettings" ADD COLUMN "PublicBaseUrl" TEXT NOT NULL DEFAULT ''"""),
            new Step("v18-029-notify-tg-ack", """ALTER TABLE "NotificationSettings" ADD COLUMN "TelegramAckEnabled" INTEGER NOT NULL DEFAULT 1"""),
            new Step("v18-030-internal-tag-state", null, (db, _) => EnsureTablesAsync(db, "InternalTagStates")),
            new Step("v18-040-device-templates", null, (db, _) => EnsureTablesAsync(db, "DeviceTemplates")),
            new Step("v18-050-interop", null, (db, _) => EnsureTablesAsync(db, "InteropSettings", "DataForwarders")),
            new Step("v18-060-trend-views", null, (db, _) => EnsureTablesAsync(db, "TrendViews", "TrendAnnotations")),
            new Step("v18-070-report-presets", null, (db, _) => EnsureTablesAsync(db, "ReportPresets")),
            new Step("v18-071-schedule-preset", """ALTER TABLE "ReportSchedules" ADD COLUMN "PresetId" INTEGER NULL"""),
            new Step("v18-080-logbook", null, (db, _) => EnsureTablesAsync(db, "ShiftLogs", "ShiftLogEntries", "LogbookSettings")),
            new Step("v18-090-recipes", null, (db, _) => EnsureTablesAsync(db, "Recipes", "RecipeVersions", "RecipeDownloads")),
            // Upgraded installations with users are told about the sign-in policy.
            new Step("v18-013-identity-upgrade-note", null, async (db, report) =>
            {
                // A fresh database with no users gets no sign-in note.
                if (!await db.Users.AnyAsync()) return;
                report.Notes.Add("Sign-in policy: two-factor authentication (authenticator app) is now required for sign-ins from outside the local network. Requiring it for every administrator is recommended (Users & access → Sign-in policy).");
            }),
        ]);

        // Ordering matters within the v1.6 group. v16-001 and v16-002 create the Tags table and
        // the AlarmRules.TagId column before v16-010 fills them, and v16-010 reads DeviceConfigs
        // and RegisterDefinitions before v16-011 renames them. v18-013 runs last even though its
        // id sorts earlier.
        return list.ToArray();
    }

    /// <summary>Marks as writable every tag that an HMI button or setpoint widget drives, so
    /// upgraded installations keep their operator controls working.</summary>
    private static async Task EnableWritesForHmiControls(AppDbContext db)
    {
        // Depends on v15-001 having added the Writable column. It does nothing once the register
        // table no longer exists, for example after it has been renamed aside.
        if (!await TableExistsAsync(db, "RegisterDefinitions")) return;
        // AsNoTracking keeps the read-only projection out of the change tracker.
        var screens = await db.HmiScreens.AsNoTracking().Select(s => s.WidgetsJson).ToListAsync();
        // A set, so a tag used by several widgets or screens is updated only once. Names are
        // compared exactly.
        var tags = new HashSet<string>(StringComparer.Ordinal);
        foreach (var json in screens)
        {
            try
            {
                // Each screen's WidgetsJson is expected to be a JSON array of widget objects. A
                // non-array root or a non-object element throws and is caught below, along with
                // malformed JSON.
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                foreach (var w in doc.RootElement.EnumerateArray())
                {
                    var type = Prop(w, "type");
                    var tag = Prop(w, "tag");
                    // Only button and setpoint widgets with a non-empty string tag are collected.
                    // Type values are matched exactly, so "Button" would not count.
                    if ((type == "button" || type == "setpoint") && !string.IsNullOrEmpty(tag))
                        tags.Add(tag!);
                }
            }
            catch { } // one corrupt screen must not stop the others
        }

        // The {0} placeholder is sent as a parameter. Only holding registers and coils are marked
        // writable; a tag on another register type is left unchanged.
        foreach (var tag in tags)
            await db.Database.ExecuteSqlRawAsync(
                """UPDATE "RegisterDefinitions" SET "Writable" = 1 WHERE "TagName" = {0} AND "RegisterType" IN ('HoldingRegister', 'Coil')""", tag);
    }

    /// <summary>v1.6: every v1.5 device configuration becomes a device, every register becomes
    /// a tag, and alarm rules are linked by TagId. Skipped when devices or tags already exist.</summary>
    private static async Task MigrateLegacyConfigAsync(AppDbContext db, MigrationReport report)
    {
        // Returns without any change when either source table is missing, for example after the
        // retire step renamed them, and the step is still recorded.
        if (!await TableExistsAsync(db, "DeviceConfigs") || !await TableExistsAsync(db, "RegisterDefinitions"))
            return;
        // Existing devices or tags mean the conversion already ran or the database was built with
        // the new model. Skipping prevents duplicate primary keys from the preserved ids.
        if (await db.Devices.AnyAsync() || await db.Tags.AnyAsync()) return; // already done

        // Legacy rows are read with raw SQL by column position, so the index used in each getter
        // must match its place in the SELECT list. Column 11, the password, goes into the
        // LegacyDevice secret instead of the DTO.
        var devices = await ReadAsync(db,
            """SELECT "Id", "DeviceName", "IpAddress", "Port", "UnitIdentifier", "PollingFrequencyValue", "PollingUnit", "Endianness", "Transport", "OpcUaEndpoint", "OpcUaUsername", "OpcUaPassword", "SerialPort", "BaudRate", "Parity", "StopBits", "IsActive", "CreatedAt", "UpdatedAt" FROM "DeviceConfigs" ORDER BY "Id" """,
            r => new LegacyDevice(new DeviceConfigDto
            {
                Id = r.GetInt32(0),
                DeviceName = Str(r, 1),
                IpAddress = Str(r, 2),
                Port = r.GetInt32(3),
                UnitIdentifier = (byte)Math.Clamp(r.GetInt32(4), 0, 255),
                PollingFrequencyValue = r.GetInt32(5),
                PollingUnit = Str(r, 6),
                Endianness = Str(r, 7),
                Transport = Str(r, 8),
                OpcUaEndpoint = Str(r, 9),
                OpcUaUsername = Str(r, 10),
                SerialPort = Str(r, 12),
                BaudRate = r.GetInt32(13),
                Parity = Str(r, 14),
                StopBits = r.GetInt32(15),
                IsActive = r.GetInt64(16) != 0
            }, Str(r, 11), Date(r, 17), Date(r, 18)));
        // With no legacy devices there is nothing to convert, and no transaction is opened.
        if (devices.Count == 0) return;

        // Each register comes with its owning device id as a tuple. Null WriteMin or WriteMax
        // stays null, while other null text columns become empty strings through Str.
        var regs = await ReadAsync(db,
            """SELECT "Id", "DeviceConfigId", "RegisterAddress", "RegisterType", "DataType", "NodeId", "TagName", "Unit", "ScaleFactor", "Offset", "DisplayOrder", "Color", "FontSize", "TileSize", "Decimals", "Writable", "WriteMin", "WriteMax" FROM "RegisterDefinitions" ORDER BY "Id" """,
            r => (DeviceId: r.GetInt32(1), new RegisterDefinitionDto
            {
                Id = r.GetInt32(0),
                RegisterAddress = r.GetInt32(2),
                RegisterType = Str(r, 3),
                DataType = Str(r, 4),
                NodeId = Str(r, 5),
                TagName = Str(r, 6),
                Unit = Str(r, 7),
                ScaleFactor = r.GetDouble(8),
                Offset = r.GetDouble(9),
                DisplayOrder = r.GetInt32(10),
                Color = Str(r, 11),
                FontSize = r.GetInt32(12),
                TileSize = Str(r, 13),
                Decimals = r.GetInt32(14),
                Writable = r.GetInt64(15) != 0,
                WriteMin = r.IsDBNull(16) ? null : r.GetDouble(16),
                WriteMax = r.IsDBNull(17) ? null : r.GetDouble(17)
            }));

        // Devices, tags and the alarm TagId update commit together. If anything throws before
        // CommitAsync, disposing the transaction rolls it all back, and the step stays pending.
        await using var tx = await db.Database.BeginTransactionAsync();

        // Device names are unique ignoring case, so "Pump" and "pump" collide here.
        var deviceNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var deviceById = new Dictionary<int, (Device, LegacyDevice)>();
        // Devices are taken in Id order, so on a name collision the lower id keeps the name and
        // the later one is renamed.
        foreach (var (cfg, secret, created, updated) in devices)
        {
            // Blank names become "Device <id>", and other names are trimmed before truncation.
            // Trimming alone, for example " Pump " becoming "Pump", also triggers the rename note
            // below.
            var name = LegacyConfigMapper.Trunc(string.IsNullOrWhiteSpace(cfg.DeviceName) ? $"Device {cfg.Id}" : cfg.DeviceName.Trim(), 100);
            if (deviceNames.Contains(name))
                name = LegacyConfigMapper.UniqueName(name, deviceNames.Contains);
            if (name != cfg.DeviceName)
                report.Notes.Add($"Device '{cfg.DeviceName}' (id {cfg.Id}) renamed to '{name}' because device names must be unique.");
            deviceNames.Add(name);
            // The legacy config id is reused as the device Id and sort order, so tag DeviceId
            // values and any stored device ids keep pointing at the same device. The scan rate
            // comes from the old polling value and unit.
            var d = new Device { Id = cfg.Id, Name = name, IsEnabled = cfg.IsActive, DefaultScanRateMs = LegacyConfigMapper.IntervalMs(cfg.PollingFrequencyValue, cfg.PollingUnit), Secret = secret ?? "", SortOrder = cfg.Id, CreatedAt = created, UpdatedAt = updated, Version = 1 };
            d.SetSettings(LegacyConfigMapper.ToSettings(cfg));
            db.Devices.Add(d);
            deviceById[cfg.Id] = (d, new LegacyDevice(cfg, secret, created, updated));
        }

        // Registers whose device id has no device row are dropped. Active devices sort first,
        // because true orders above false in a descending sort, then by device id and register id,
        // which gives them first claim on a tag name.
        var ordered = regs.Where(x => deviceById.ContainsKey(x.DeviceId)).OrderByDescending(x => deviceById[x.DeviceId].Item2.Config.IsActive).ThenBy(x => x.DeviceId).ThenBy(x => x.Item2.Id).ToList();
        var tagNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // For example, if inactive device 1 and active device 2 both have a "Temp" register,
        // device 2 is processed first and keeps "Temp". Device 1's tag is then renamed with its
        // device-name prefix.
        foreach (var (deviceId, rd) in ordered)
        {
            var (device, legacy) = deviceById[deviceId];
            // Tag names are unique across all devices: active devices come first and keep
            // their names; a name already taken is prefixed with the device name.
            var proposed = LegacyConfigMapper.SanitizeTagName(rd.TagName, rd.Id);
            var finalName = proposed;
            if (tagNames.Contains(finalName))
            {
                // The collision check uses the same case-insensitive set, so the prefixed
                // candidate is also checked against names already taken.
                finalName = LegacyConfigMapper.UniqueName(device.Name + "." + proposed, tagNames.Contains);
                report.Notes.Add($"Tag '{rd.TagName}' on device '{device.Name}' renamed to '{finalName}' because tag names are now unique " +
                                 "(alarms, screens and OEE settings that use the name keep pointing at the other device's tag).");
            }
            else if (finalName != rd.TagName)
                report.Notes.Add($"Tag '{rd.TagName}' on device '{device.Name}' renamed to '{finalName}' (invalid characters / reserved prefix).");
            tagNames.Add(finalName);
            // The register id is reused as the tag Id. New tags start enabled, with absolute
            // deadband logging, a 600-second maximum log interval, and the device's timestamps.
            var t = new Tag { Id = rd.Id, Name = finalName, DeviceId = deviceId, IsEnabled = true, LogDeadbandMode = DeadbandMode.Absolute, LogMaxIntervalSec = 600, CreatedAt = device.CreatedAt, UpdatedAt = device.UpdatedAt, Version = 1 };
            // Addressing, scaling and the remaining register fields are copied onto the tag using
            // the device's byte order and scan rate.
            LegacyConfigMapper.ApplyRegister(rd, legacy.Config.Endianness, device.DefaultScanRateMs, t);
            db.Tags.Add(t);
        }

        // Saves inside the open transaction, so the tag rows exist for the name lookup that
        // follows.
        await db.SaveChangesAsync();

        // Alarm rules keep their `Tag` (name) column; the TagId link is filled by name.
        await db.Database.ExecuteSqlRawAsync("""UPDATE "AlarmRules" SET "TagId" = (SELECT "Id" FROM "Tags" WHERE "Tags"."Name" = "AlarmRules"."Tag")""");
        await tx.CommitAsync();
        // Clears the tracked Device and Tag entities so later steps and normal use of the same
        // context do not work against stale tracked copies.
        db.ChangeTracker.Clear();
        // Inserted at position 0 so the summary is listed before the per-device and per-tag rename
        // notes.
        report.Notes.Insert(0, $"Converted {deviceById.Count} connection(s) and {ordered.Count} register(s) into the device/tag database.");
    }

    /// <summary>v1.6: the v1.5 configuration tables are renamed aside, never dropped.</summary>
    private static async Task RetireLegacyConfigAsync(AppDbContext db, MigrationReport report)
    {
        // Each table is renamed only when it exists and its target name is free. On a retry, or
        // when an older copy already holds the _v15_ name, the source table is left where it is.
        if (await TableExistsAsync(db, "RegisterDefinitions") && !await TableExistsAsync(db, "_v15_RegisterDefinitions"))
            await db.Database.ExecuteSqlRawAsync("""ALTER TABLE "RegisterDefinitions" RENAME TO "_v15_RegisterDefinitions" """);
        if (await TableExistsAsync(db, "DeviceConfigs") && !await TableExistsAsync(db, "_v15_DeviceConfigs"))
            await db.Database.ExecuteSqlRawAsync("""ALTER TABLE "DeviceConfigs" RENAME TO "_v15_DeviceConfigs" """);
    }

    /// <summary>Creates the named tables and their indexes from the model's create script,
    /// guarded with IF NOT EXISTS, so no hand-written DDL can drift from the entity mapping.</summary>
    private static async Task EnsureTablesAsync(AppDbContext db, params string[] tables)
    {
        // Table names from callers are matched ignoring case against names in the generated
        // script.
        var wanted = new HashSet<string>(tables, StringComparer.OrdinalIgnoreCase);
        // The script contains the DDL for the whole model, and statements for tables that were not
        // asked for are skipped.
        var script = db.Database.GenerateCreateScript();
        // Splits on a semicolon followed by a line break or the end of the script. A semicolon
        // inside a statement's line does not split it.
        foreach (var stmt in Regex.Split(script, @";\s*(?:\r?\n|$)"))
        {
            var s = stmt.Trim();
            if (s.Length == 0) continue;
            // Only statements that start exactly with CREATE TABLE "name" or CREATE [UNIQUE ]INDEX
            // "name" ON "table" are recognised.
            var table = Regex.Match(s, @"^CREATE TABLE ""([^""]+)""");
            var index = Regex.Match(s, @"^CREATE (UNIQUE )?INDEX ""[^""]+"" ON ""([^""]+)""");
            string? guarded = null;
            // IF NOT EXISTS is spliced in after the keywords. For example, CREATE TABLE "Tags"
            // (...) becomes CREATE TABLE IF NOT EXISTS "Tags" (...).
            if (table.Success && wanted.Contains(table.Groups[1].Value))
                guarded = "CREATE TABLE IF NOT EXISTS " + s["CREATE TABLE ".Length..];
            else if (index.Success && wanted.Contains(index.Groups[2].Value))
            {
                // The same prefix length is cut off and rebuilt. For example, CREATE UNIQUE INDEX
                // "IX_X" ON "Tags" (...) becomes CREATE UNIQUE INDEX IF NOT EXISTS "IX_X" ON
                // "Tags" (...).
                var prefix = index.Groups[1].Success ? "CREATE UNIQUE INDEX " : "CREATE INDEX ";
                guarded = prefix + "IF NOT EXISTS " + s[prefix.Length..];
            }
            // Each matching statement runs on its own, in script order, so every table is created
            // before its indexes.
            if (guarded != null) await db.Database.ExecuteSqlRawAsync(guarded);
        }
    }

    /// <summary>Records a step as applied.</summary>
    private static Task Record(AppDbContext db, string id) =>
        db.Database.ExecuteSqlRawAsync(
            """INSERT OR IGNORE INTO "__SchemaMigrations" ("Id", "AppliedAt") VALUES ({0}, {1})""", id, DateTime.UtcNow.ToString("O"));

    /// <summary>
    /// Decides from the message text alone, ignoring case, whether a failure means the change is
    /// already in the database.
    /// </summary>
    private static bool IsAlreadyApplied(Exception exception)
    {
        var message = exception.Message;
        return message.Contains("duplicate column", StringComparison.OrdinalIgnoreCase)
               || message.Contains("already exists", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the whole result into a list before returning, with map called once per row while the
    /// reader is on that row. It opens the connection only if it is closed, the same way
    /// TableExistsAsync does.
    /// </summary>
    private static async Task<List<T>> ReadAsync<T>(AppDbContext db, string sql, Func<DbDataReader, T> map)
    {
        var conn = db.Database.GetDbConnection();
        if (conn.State != ConnectionState.Open)
            await db.Database.OpenConnectionAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        await using var reader = await cmd.ExecuteReaderAsync();
        var list = new List<T>();
        while (await reader.ReadAsync())
            list.Add(map(reader));
        return list;
    }

    /// <summary>
    /// A null column reads as an empty string, which also meets the NOT NULL text fields of the
    /// converted entities.
    /// </summary>
    private static string Str(DbDataReader r, int i) => r.IsDBNull(i) ? "" : r.GetString(i);

    /// <summary>
    /// Stored text is parsed with the invariant culture and treated as UTC when it has no offset,
    /// so the result is in UTC. A null or unparseable value falls back to the current UTC time.
    /// </summary>
    private static DateTime Date(DbDataReader r, int i) =>
        r.IsDBNull(i) || !DateTime.TryParse(r.GetString(i), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var value)
            ? DateTime.UtcNow
            : value;

    /// <summary>
    /// Returns the first property whose name matches ignoring case, and only when its value is a
    /// JSON string. A number or an object gives null. It throws when e is not an object, which the
    /// caller catches.
    /// </summary>
    private static string? Prop(JsonElement e, string name)
    {
        foreach (var property in e.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                return property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : null;
        }
        return null;
    }

    /// <summary>
    /// A single migration step: a unique id stored in __SchemaMigrations, optional SQL, and an
    /// optional delegate that receives the context and the shared report.
    /// </summary>
    private sealed record Step(string Id, string? Sql, Func<AppDbContext, MigrationReport, Task>? Code = null);

    /// <summary>
    /// Holds one legacy device row along with the values that do not belong in the DTO. Secret
    /// carries the old password column, and the timestamps come from the old row.
    /// </summary>
    private sealed record LegacyDevice(DeviceConfigDto Config, string? Secret, DateTime CreatedAt, DateTime UpdatedAt);
}
