/*
 * Tests device connections, looks up tags by name, guards and performs writes, and browses OPC UA
 * address spaces, each by handing the work to the driver the registry returns for the device's
 * protocol. TestAsync checks the device and its license, picks the tags to read (the caller's, the
 * saved device's enabled tags, or a probe), reads them through the driver and turns each value,
 * text or failure into a result row. Name-keyed writes go through ResolveAsync, then
 * CheckWriteAllowed, then WriteAsync, which does not check on its own. A database context is
 * created and disposed within each call that needs one.
 */
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Licensing;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Drivers;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Runtime;

namespace ModbusDatalogger.Server.Services;

/// <summary>Connection test, name-keyed lookups and writes, dispatched per protocol.</summary>
public class DeviceIoService : IDeviceIoService
{
    /// <summary>
    /// Limits how many tags one test reads; both the database query and the definition list apply
    /// it.
    /// </summary>
    public const int MaxTestTags = 20;

    private readonly DriverRegistry _drivers;
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IFeatureGate _features;

    public DeviceIoService(DriverRegistry drivers, IDbContextFactory<AppDbContext> dbFactory, IFeatureGate features)
    {
        _drivers = drivers;
        _dbFactory = dbFactory;
        _features = features;
    }

    public async Task<DeviceTestResult> TestAsync(DeviceDto dto, string? protectedSecret, List<TagDto> tags, CancellationToken ct)
    {
        var result = new DeviceTestResult();
        var problems = DeviceRules.Validate(dto);
        if (problems.Count > 0) { result.Message = problems[0]; return result; }
        if (!await ProtocolLicensing.IsLicensedAsync(_features, dto.Protocol))
        { result.Message = ProtocolLicensing.Name(dto.Protocol) + " requires the Plant edition."; return result; }
        // Only unsaved S7 or EtherNet/IP devices with no tags are rejected here; a saved device
        // goes on to load its own tags.
        if (dto.Protocol is DeviceProtocol.SiemensS7 or DeviceProtocol.EtherNetIp && tags.Count == 0 && dto.Id <= 0)
        { result.Message = dto.Protocol == DeviceProtocol.SiemensS7 ? "Add at least one tag (e.g. MW0) to test. S7 has no generic probe address." : "Add at least one controller tag to test."; return result; }

        // A saved device is tested with its own first tags by default;
        // a new device with no tags gets a protocol probe.
        if (tags.Count == 0 && dto.Id > 0)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // Only enabled tags are read, ordered by SortOrder then Id so the same tags are picked
            // on each test.
            tags = (await db.Tags.AsNoTracking().Where(t => t.DeviceId == dto.Id && t.IsEnabled)
                .OrderBy(t => t.SortOrder).ThenBy(t => t.Id).Take(MaxTestTags).ToListAsync()).Select(TagService.ToDto).ToList();
        }
        // An Internal device with no tags succeeds at once, without calling a driver.
        if (dto.Protocol == DeviceProtocol.Internal && tags.Count == 0)
        { result.Success = true; result.Message = "Calculated & memory tags need no connection."; return result; }
        // The probe has Id -1 and reads holding register 0 as Int16.
        if (tags.Count == 0 && dto.Protocol != DeviceProtocol.OpcUa)
            tags.Add(new TagDto { Id = -1, Name = "Probe (HR 0)", RegisterType = RegisterType.HoldingRegister, Address = 0, DataType = TagDataType.Int16 });
        if (tags.Count == 0) // OPC UA with no tags: read the server's state node, proving connectivity
            tags.Add(new TagDto { Id = -1, Name = "Server status", NodeId = "i=2259", DataType = TagDataType.UInt32 });

        // Tags are cloned so the caller's list isn't changed. Unsaved tags (Id 0) get distinct
        // negative ids, -(index + 2), so index 0 becomes -2 and index 3 becomes -5, never clashing
        // with the probe's -1, because the read results are keyed by id.
        var defs = tags.Take(MaxTestTags).Select((t, i) => { var c = t.Clone(); if (c.Id == 0) c.Id = -(i + 2); return TagDefinition.From(c); }).ToList();
        var device = DeviceDefinition.From(new DeviceDto { Id = dto.Protocol == DeviceProtocol.OpcUa ? 0 : dto.Id, Name = dto.Name, Protocol = dto.Protocol, Settings = dto.Settings, DefaultScanRateMs = dto.DefaultScanRateMs }, protectedSecret);

        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var read = await _drivers.Get(dto.Protocol).ReadAsync(device, defs, ct);
            sw.Stop();
            result.ElapsedMs = Math.Round(sw.Elapsed.TotalMilliseconds, 1);
            result.Requests = read.Requests;
            foreach (var def in defs)
            {
                var v = new TagTestValue { TagId = def.Id > 0 ? def.Id : null, Name = def.Name, Address = def.AddressText(dto.Protocol) };
                // A numeric value wins over text, and text over a reported failure; a tag found in
                // none of them gets "No value".
                if (read.Values.TryGetValue(def.Id, out var raw)) { v.Raw = raw; v.Value = Scaling.ToEngineering(def, raw); }
                else if (read.Texts.TryGetValue(def.Id, out var txt)) v.Text = txt;
                else v.Error = read.Failed.TryGetValue(def.Id, out var e) ? e : "No value";
                result.Values.Add(v);
            }
            var ok = result.Values.Count(v => v.Error == null);
            // Success needs at least one value. For example, 3 of 5 read gives the partial
            // message, and 0 read gives the no-value message with Success false.
            result.Success = ok > 0;
            result.Message = ok == result.Values.Count
                ? $"Connected: {ok} value(s) read in {result.ElapsedMs:0} ms ({read.Requests} request(s))"
                : ok > 0 ? $"Connected: {ok} of {result.Values.Count} value(s) read; check the failing addresses"
                         : "Connected, but no value could be read. Check unit id, addresses and register types";
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested) // an aborted request isn't a connection failure
        {
            // Only a cancellation the caller asked for escapes. Any other exception, including an
            // OperationCanceledException while the token is not cancelled, becomes a failure
            // message with Success still false.
            sw.Stop();
            result.ElapsedMs = Math.Round(sw.Elapsed.TotalMilliseconds, 1);
            result.Message = "Connection failed: " + e.Message;
        }
        return result;
    }

    /// <summary>Connection settings plus one tag definition for a name-keyed call.</summary>
    public async Task<(DeviceDefinition Device, TagDefinition Tag)?> ResolveAsync(string tagName)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Takes the first tag with this name in no set order. Null is returned when no tag matches
        // or it has no device.
        var tag = await db.Tags.AsNoTracking().Include(t => t.Device).FirstOrDefaultAsync(t => t.Name == tagName);
        return tag?.Device == null ? null : (DeviceDefinition.From(tag.Device), TagDefinition.From(tag));
    }

    /// <summary>Server-side write range + permission guard, shared by every caller.</summary>
    public string? CheckWriteAllowed(TagDefinition tag, double value)
    {
        // Checks run in order: access first, then bounds. A null WriteMin or WriteMax leaves that
        // side open, and a value equal to a bound is allowed. Null means the write may go ahead.
        if (!tag.Writable) return $"Tag '{tag.Name}' is read-only. An administrator must set its access to Read/Write in the Tag Database.";
        if (tag.WriteMin is { } min && value < min) return $"{value} is below the minimum {tag.WriteMin} allowed for '{tag.Name}'.";
        if (tag.WriteMax is { } max && value > max) return $"{value} is above the maximum {tag.WriteMax} allowed for '{tag.Name}'.";
        return null;
    }

    /// <summary>
    /// Runs no access or range check; callers call CheckWriteAllowed first.
    /// </summary>
    public Task<WriteOutcome> WriteAsync(DeviceDefinition device, TagDefinition tag, double engineeringValue, CancellationToken ct)
        => _drivers.Get(device.Protocol).WriteAsync(device, tag, engineeringValue, ct);

    /// <summary>Browse an OPC UA server's address space.</summary>
    public async Task<List<BrowseNodeDto>> BrowseAsync(DeviceDto dto, string? protectedSecret, string? nodeId, CancellationToken ct)
    {
        // The OPC UA feature is checked for any protocol; a driver that isn't an IBrowsableDriver
        // then raises NotSupportedException.
        if (!await _features.IsEnabledAsync(Feature.OpcUa))
            throw new InvalidOperationException("OPC UA requires the Plant edition.");
        var driver = _drivers.Get(dto.Protocol) as IBrowsableDriver
            ?? throw new NotSupportedException($"{dto.Protocol} devices have no browsable address space.");
        // The definition is built with Id 0, as TestAsync does for OPC UA.
        var device = DeviceDefinition.From(new DeviceDto { Id = 0, Name = dto.Name, Protocol = dto.Protocol, Settings = dto.Settings, DefaultScanRateMs = dto.DefaultScanRateMs }, protectedSecret);
        return await driver.BrowseAsync(device, nodeId, ct);
    }
}
