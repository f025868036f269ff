/*
 * Tests device, tag, folder, tag CSV and template services against a scratch project database.
 * InitializeAsync builds and migrates that database for each test instance, with one async scope
 * that Devices and Tags resolve from. The container holds what these services use: licensing and
 * the feature gate, polling control, a data protector whose keys live only in memory, audit
 * logging, the historian store, and the Modbus driver stack for device reads and tag writes.
 * SeedAsync and the small helpers create rows through the public service calls and assert each
 * step, so every test starts from known rows. DisposeAsync releases the scope and the provider,
 * clears pooled SQLite connections and deletes the folder.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Licensing;
using System.Net;
using FluentModbus;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Drivers;
using ModbusDatalogger.Server.Drivers.Modbus;
using ModbusDatalogger.Server.Historian;
using ModbusDatalogger.Server.Runtime;
using ModbusDatalogger.Server.Security;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Services;
using Xunit;

namespace ModbusDatalogger.Tests;

/// <summary>Devices, tags, folders, tag CSV and templates through the services, on a scratch project database.</summary>
public sealed class DevicesTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder and database.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("devices-tests").FullName;
    private ServiceProvider _sp = null!;
    private AsyncServiceScope _scope;
    /// <summary>
    /// Passed as the acting user to every create, edit and delete, so the audit entries have a
    /// user.
    /// </summary>
    private static readonly UserContext User = new("u1", "tester", "127.0.0.1");

    /// <summary>
    /// Both properties resolve from the one scope made in InitializeAsync, so scoped services live
    /// for a whole test.
    /// </summary>
    private IDeviceService Devices => _scope.ServiceProvider.GetRequiredService<IDeviceService>();
    private ITagService Tags => _scope.ServiceProvider.GetRequiredService<ITagService>();

    public async Task InitializeAsync()
    {
        var dbPath = Path.Combine(_dir, "project.db");
        var s = new ServiceCollection().AddLogging();
        // The factory is registered as a singleton so the singleton license service below can take
        // it.
        s.AddDbContextFactory<AppDbContext>(o => o.UseSqlite($"Data Source={dbPath}"), ServiceLifetime.Singleton);
        s.AddSingleton<ILicenseService>(sp => new LicenseService(sp.GetRequiredService<IDbContextFactory<AppDbContext>>(),
            NullLogger<LicenseService>.Instance, _dir, LicenseSigningKey.CreateVerifier(), MachineIdentity.GetAllMacs));
        s.AddSingleton<IFeatureGate, FeatureGate>();
        s.AddSingleton<IPollingControlService, PollingControlService>();
        // The ephemeral provider keeps its keys in memory, so any protected secrets cannot be read
        // outside this container.
        s.AddSingleton<ISecretProtector>(new SecretProtector(new EphemeralDataProtectionProvider()));
        s.AddSingleton<CatalogState>();
        s.AddScoped<IAuditLogService, AuditLogService>();
        s.AddScoped<ITagService, TagService>();
        s.AddScoped<IDeviceService, DeviceService>();
        // Templates are applied without alarms here, so the alarm service is never reached.
        s.AddScoped<IDeviceTemplateService>(sp => new DeviceTemplateService(sp.GetRequiredService<IDbContextFactory<AppDbContext>>(),
            sp.GetRequiredService<ITagService>(), null!, sp.GetRequiredService<IAuditLogService>()));
        // The on-demand read/write path: device I/O through the driver, and the audited tag write.
        s.AddSingleton(new HistorianOptions { Path = Path.Combine(_dir, "historian.db") });
        s.AddSingleton<HistorianStore>();
        s.AddSingleton<TagDirectory>();
        s.AddSingleton<TagRegistry>();
        s.AddScoped<IDataRotationService, DataRotationService>();
        s.AddScoped<IDiagnosticsService, DiagnosticsService>();
        s.AddSingleton<ModbusConnectionPool>();
        s.AddSingleton<IProtocolDriver, ModbusDriver>();
        s.AddSingleton<DriverRegistry>();
        s.AddScoped<IDeviceIoService, DeviceIoService>();
        s.AddScoped<ITagWriteService, TagWriteService>();
        // The schema is migrated before the scope is created, so no service sees a file without
        // tables.
        _sp = s.BuildServiceProvider();
        await using (var db = await _sp.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContextAsync())
            await SchemaMigrator.MigrateAsync(db, dbPath, NullLogger.Instance);
        _scope = _sp.CreateAsyncScope();
    }

    /// <summary>
    /// The order matters: the scope and provider go first, then pools are cleared, so no open
    /// connection holds the file when the folder is deleted.
    /// </summary>
    public async Task DisposeAsync()
    {
        await _scope.DisposeAsync();
        await _sp.DisposeAsync();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Port 5020 is only a default; tests that talk to the device pass the port of a real listener.
    /// </summary>
    private async Task<int> DeviceAsync(string name, bool enabled = true, int port = 5020)
    {
        var r = await Devices.CreateAsync(new DeviceDto
        {
            Name = name, Protocol = DeviceProtocol.ModbusTcp, IsEnabled = enabled,
            Settings = new ModbusTcpSettings { Host = "127.0.0.1", Port = port, UnitId = 1 },
        }, User);
        Assert.True(r.Success, r.Message);
        // The helper asserts success first, so a failed create stops the test with the service's
        // own message.
        return r.Data!.Id;
    }

    /// <summary>
    /// With a parent id the folder is nested under it; without one it sits at the device root.
    /// </summary>
    private async Task<int> FolderAsync(int deviceId, string name, int? parent = null)
    {
        var r = await Tags.SaveGroupAsync(new TagGroupDto { DeviceId = deviceId, ParentId = parent, Name = name }, User);
        Assert.True(r.Success, r.Message);
        return r.Data!.Id;
    }

    /// <summary>
    /// The description holds a comma and quotes, so the CSV round trip must escape it. The write
    /// limits of 0 to 100 are the ones the tag write test relies on.
    /// </summary>
    private static TagDto Tag(int deviceId, string name, int address, int? groupId = null) => new()
    {
        DeviceId = deviceId, GroupId = groupId, Name = name, RegisterType = RegisterType.HoldingRegister,
        Address = address, DataType = TagDataType.Float32, ByteOrder = ByteOrder.CDAB, Unit = "m3/h",
        ScalingType = ScalingType.ScaleOffset, Gain = 0.1, Offset = -5, LogMode = LogMode.Periodic, LogIntervalMs = 5000,
        Access = TagAccess.ReadWrite, WriteMin = 0, WriteMax = 100, Description = "flow, \"main\"",
    };

    /// <summary>PLC1 with a nested folder Area/Pumps holding Flow, and Level at the device root.</summary>
    private async Task<(int Device, List<int> TagIds)> SeedAsync(string name = "PLC1")
    {
        var dev = await DeviceAsync(name);
        // The inner call creates Area first, and Pumps is then made inside it, giving the path
        // Area/Pumps.
        var pumps = await FolderAsync(dev, "Pumps", await FolderAsync(dev, "Area"));
        // Flow is created at address 10 in Pumps, and Level at address 20 at the device root.
        var r = await Tags.BulkAsync(new TagBulkRequest { Create = { Tag(dev, name + "_Flow", 10, pumps), Tag(dev, name + "_Level", 20) } }, User);
        Assert.True(r.Applied, string.Join("; ", r.Errors.Select(e => e.Message)));
        return (dev, r.CreatedIds);
    }

    [Fact]
    public async Task Device_with_tags_is_created_queried_cloned_and_deleted()
    {
        var (dev, _) = await SeedAsync();

        // The lowercase "_flow" still finds PLC1_Flow, so the search ignores case.
        var page = await Tags.QueryAsync(new TagQuery { DeviceId = dev, Search = "_flow" });
        var flow = Assert.Single(page.Items);
        Assert.Equal(("PLC1", "Area/Pumps", 10), (flow.DeviceName, flow.GroupPath, flow.Address));

        // The template {Device}.{Tag} turns PLC1_Flow into PLC2.PLC1_Flow, and the folder tree is
        // copied along with the tags.
        var clone = await Devices.CloneAsync(dev, new CloneDeviceRequest { Name = "PLC2", TagNameTemplate = "{Device}.{Tag}" }, User);
        Assert.True(clone.Success, clone.Message);
        var copies = (await Tags.QueryAsync(new TagQuery { DeviceId = clone.Data!.Id })).Items;
        Assert.Equal(new[] { "PLC2.PLC1_Flow", "PLC2.PLC1_Level" }, copies.Select(t => t.Name).Order());
        Assert.Equal("Area/Pumps", copies.Single(t => t.Name.EndsWith("Flow")).GroupPath);

        // Deleting the source removes its tags, while the clone keeps its own two.
        Assert.True((await Devices.DeleteAsync(dev, User)).Success);
        Assert.Null(await Devices.GetAsync(dev));
        Assert.Equal(0, (await Tags.QueryAsync(new TagQuery { DeviceId = dev })).Total);
        Assert.Equal(2, (await Tags.QueryAsync(new TagQuery { DeviceId = clone.Data.Id })).Total);
    }

    [Fact]
    public async Task Device_list_shows_a_licensed_device_waiting_for_its_first_poll_as_starting()
    {
        await DeviceAsync("Live");
        await DeviceAsync("Off", enabled: false);
        var list = (await Devices.ListAsync()).Devices.ToDictionary(d => d.Name, d => d.State);
        // An enabled device with no poll yet shows as Starting, and a disabled one shows as
        // Disabled.
        Assert.Equal(DeviceRuntimeState.Starting, list["Live"]);
        Assert.Equal(DeviceRuntimeState.Disabled, list["Off"]);
    }

    [Fact]
    public async Task Tag_csv_exported_and_imported_back_gives_the_same_tags()
    {
        var (dev, ids) = await SeedAsync();
        var csv = await Tags.ExportCsvAsync(dev);

        // Remove the tags and their folders, so the import must recreate both.
        Assert.True((await Tags.BulkAsync(new TagBulkRequest { Delete = ids }, User)).Applied);
        foreach (var g in await Tags.GetGroupsAsync(dev)) await Tags.DeleteGroupAsync(g.Id, User);

        // A dry run counts two creations but writes nothing, as the query that follows confirms.
        var dry = await Tags.ImportCsvAsync(new CsvImportRequest { Csv = csv, DryRun = true }, User);
        Assert.Empty(dry.Errors);
        Assert.Equal((2, false), (dry.Created, dry.Applied));
        Assert.Equal(0, (await Tags.QueryAsync(new TagQuery { DeviceId = dev })).Total);

        var done = await Tags.ImportCsvAsync(new CsvImportRequest { Csv = csv, DryRun = false }, User);
        Assert.True(done.Applied, string.Join("; ", done.Errors.Select(e => e.Message)));
        // Exporting again gives the same text, so names, folders and all fields survive a full
        // round trip.
        Assert.Equal(csv, await Tags.ExportCsvAsync(dev));

        var again = await Tags.ImportCsvAsync(new CsvImportRequest { Csv = csv, DryRun = true }, User);
        // Importing the same file again counts both rows as unchanged, not updated.
        Assert.Equal((0, 0, 2), (again.Created, again.Updated, again.Unchanged));
    }

    [Fact]
    public async Task Csv_import_reports_an_unknown_device_by_line_and_writes_nothing()
    {
        var (dev, _) = await SeedAsync();
        // Only the device column of the Level row is changed, to a device that does not exist.
        var csv = (await Tags.ExportCsvAsync(dev)).Replace("PLC1_Level,PLC1,", "PLC1_Level,Nowhere,");
        var r = await Tags.ImportCsvAsync(new CsvImportRequest { Csv = csv, DryRun = false }, User);
        var e = Assert.Single(r.Errors);
        // The error names the bad row by its Index, 3 here, and Applied stays false, so one bad
        // row stops the whole import.
        Assert.Equal((3, "Device 'Nowhere' not found."), (e.Index, e.Message));
        Assert.False(r.Applied);
    }

    [Fact]
    public async Task Bulk_edit_applies_and_validation_rejects_a_bad_address_or_a_stale_version()
    {
        var (dev, _) = await SeedAsync();
        var rows = (await Tags.QueryAsync(new TagQuery { DeviceId = dev })).Items;
        foreach (var t in rows) t.Unit = "bar";
        // Both rows carry their current versions, so both updates apply.
        var ok = await Tags.BulkAsync(new TagBulkRequest { Update = rows }, User);
        Assert.Equal((true, 2), (ok.Applied, ok.Updated));

        var fresh = (await Tags.QueryAsync(new TagQuery { DeviceId = dev })).Items;
        Assert.All(fresh, t => Assert.Equal("bar", t.Unit));
        // 70000 is outside 0-65535, so validation rejects the whole batch.
        fresh[0].Address = 70000;
        var bad = await Tags.BulkAsync(new TagBulkRequest { Update = { fresh[0] } }, User);
        Assert.False(bad.Applied);
        Assert.Contains(bad.Errors, e => e.Message == "Address must be 0-65535.");

        // rows[1] was read before the first bulk edit, so its version no longer matches the stored
        // row.
        rows[1].Unit = "psi";   // read before the first edit: its version is stale
        var stale = await Tags.BulkAsync(new TagBulkRequest { Update = { rows[1] } }, User);
        Assert.Contains("changed by someone else", Assert.Single(stale.Errors).Message);
        // Neither rejected batch changed anything: every unit is still "bar" and no address went
        // past 65535.
        Assert.All((await Tags.QueryAsync(new TagQuery { DeviceId = dev })).Items, t => Assert.Equal(("bar", true), (t.Unit, t.Address < 65536)));
    }

    [Fact]
    public async Task Template_made_from_a_device_applies_to_another()
    {
        var (dev, _) = await SeedAsync();
        var other = await DeviceAsync("PLC9");
        var templates = _scope.ServiceProvider.GetRequiredService<IDeviceTemplateService>();

        // The template's tag names drop the device's "PLC1_" prefix and keep the addresses, types
        // and scaling.
        var template = await templates.FromDeviceAsync(dev, "site-flow", "Acme", "FM-1");
        Assert.Equal(new[] { "Flow", "Level" }, template!.Tags.Select(t => t.Name).Order());
        await templates.ImportAsync(template, User);

        // The prefix PLC9_ is prepended to each template tag, so Flow becomes PLC9_Flow on the
        // other device.
        var applied = await templates.ApplyAsync("site-flow", new ApplyTemplateRequest { DeviceId = other, Prefix = "PLC9_" }, User);
        Assert.Equal(2, applied.TagsCreated);
        var flow = await Tags.GetByNameAsync("PLC9_Flow");
        Assert.Equal((other, 10, TagDataType.Float32, 0.1, "m3/h"), (flow!.DeviceId, flow.Address, flow.DataType, flow.Gain, flow.Unit));
    }

    [Fact]
    public async Task Tag_catalog_lists_the_tags_with_their_folder_paths()
    {
        var (dev, _) = await SeedAsync();
        var catalog = (await Tags.GetCatalogAsync()).Tags.ToDictionary(t => t.Name);
        // A tag's path is its device name followed by its folder path; a tag at the root has just
        // the device name.
        Assert.Equal("PLC1/Area/Pumps", catalog["PLC1_Flow"].Path);
        Assert.Equal("PLC1", catalog["PLC1_Level"].Path);
        // Each device also has a system tag named _Comms plus the device name.
        Assert.True(catalog["_Comms.PLC1"].IsSystem);
        // TagCount counts only tags placed directly in the folder, which gives Pumps its single
        // Flow tag.
        Assert.Equal(1, (await Tags.GetGroupsAsync(dev)).Single(g => g.Name == "Pumps").TagCount);
    }

    [Fact]
    public async Task A_tag_write_goes_to_the_device_is_read_back_and_audited_and_limits_are_kept()
    {
        // An in-process Modbus TCP server on a free loopback port stands in for the PLC.
        var port = ServerFixture.FreePort();
        using var plc = new ModbusTcpServer();
        plc.Start(new IPEndPoint(IPAddress.Loopback, port));
        var dev = await DeviceAsync("Plc", port: port);
        var tag = Tag(dev, "Setpoint", 5);
        (tag.DataType, tag.ScalingType) = (TagDataType.Int16, ScalingType.None);
        Assert.True((await Tags.BulkAsync(new TagBulkRequest { Create = { tag } }, User)).Applied);

        var writes = _scope.ServiceProvider.GetRequiredService<ITagWriteService>();
        var actor = new WriteActor("u1", "tester", "127.0.0.1", "batch start");
        // 42 lies within the tag's limits of 0 to 100; the write is read back from the device and
        // marked verified.
        var ok = await writes.WriteAsync("Setpoint", 42, actor, "test", CancellationToken.None);
        Assert.True(ok.Success && ok.Verified, ok.Message);
        Assert.Equal(42, ok.ReadBack);

        // 500 is above WriteMax 100, so the write is refused before it reaches the device.
        var refused = await writes.WriteAsync("Setpoint", 500, actor, "test", CancellationToken.None);
        Assert.False(refused.Success);
        Assert.Contains("above the maximum", refused.Message);
        // A direct device read still returns 42, which shows the refused write never reached the
        // register.
        var read = await _scope.ServiceProvider.GetRequiredService<IDeviceIoService>()
            .TestAsync((await Devices.GetAsync(dev))!, null, new(), CancellationToken.None);
        Assert.Equal(42, Assert.Single(read.Values).Value);

        await using var db = await _sp.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContextAsync();
        // Accepted and refused writes are both audited, and the reason from the WriteActor appears
        // as an e-signature in the details.
        var audit = await db.AuditLogEntries.Where(a => a.Action.StartsWith("HMI Write")).Select(a => a.Action + " | " + a.Details).ToListAsync();
        Assert.Contains(audit, a => a.StartsWith("HMI Write: Setpoint = 42") && a.Contains("E-SIGNED, reason: batch start"));
        Assert.Contains(audit, a => a.StartsWith("HMI Write REFUSED: Setpoint = 500"));
    }
}
