/*
 * Serves the REST endpoints that configure the built-in Modbus and OPC UA servers and the data
 * forwarders. Each request opens its own database context from the factory. Interop settings live
 * in a single row whose Modbus map is stored as JSON. Writes are validated first, saved, audited
 * through AuditAsync and then read back into a DTO enriched from the tag catalog. The injected
 * workers supply live server status and run a forwarder on demand, and forwarder secrets pass
 * through the secret protector both when they are stored and when they are returned.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Licensing;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;
using ModbusDatalogger.Server.Services;
using ModbusDatalogger.Server.Services.Forwarding;
using ModbusDatalogger.Server.Services.OpcUaServer;
using ModbusDatalogger.Server.Workers;

namespace ModbusDatalogger.Server.Controllers;

/// <summary>
/// The integration surface: the configurable Modbus and OPC UA servers
/// that expose the configured tag set to SCADA and MES systems, plus the
/// forwarders that push history to time-series databases and SQL.
/// </summary>
[ApiController]
[Route("api/integrations")]
[Authorize]
[RequireFeature(Feature.Interop)]
public class InteropController : ControllerBase
{
    /// <summary>The layouts the Modbus map offers, since the server speaks 16-bit registers only.</summary>
    private static readonly string[] MapTypes =
        ["Float32", "Int16", "UInt16", "Int32", "UInt32"];

    /// <summary>The destination kinds.</summary>
    private static readonly string[] Kinds = ["InfluxDb", "PostgreSql", "SqlServer"];

    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IAuditLogService _audit;
    private readonly ISecretProtector _secrets;
    private readonly ITagService _tags;
    private readonly ModbusServerWorker _modbus;
    private readonly OpcUaServerWorker _opcua;
    private readonly DataForwardingWorker _forwarding;

    public InteropController(
        IDbContextFactory<AppDbContext> dbFactory,
        IAuditLogService audit,
        ISecretProtector secrets,
        ITagService tags,
        ModbusServerWorker modbus,
        OpcUaServerWorker opcua,
        DataForwardingWorker forwarding)
    {
        _dbFactory = dbFactory;
        _audit = audit;
        _secrets = secrets;
        _tags = tags;
        _modbus = modbus;
        _opcua = opcua;
        _forwarding = forwarding;
    }

    /// <summary>
    /// When no settings row exists yet, the defaults of a fresh InteropSettings are returned; with
    /// AsNoTracking nothing is added or saved, so the row is only created by the first SaveInterop.
    /// </summary>
    [HttpGet("interop")]
    public async Task<ActionResult<ApiResponse<InteropConfig>>> GetInterop()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var s = await db.InteropSettings.AsNoTracking().FirstOrDefaultAsync()
                ?? new InteropSettings();
        return Ok(ApiResponse<InteropConfig>.Ok(await ToDtoAsync(s)));
    }

    [HttpPut("interop")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse<InteropConfig>>> SaveInterop([FromBody] InteropConfig dto)
    {
        // The catalog is keyed case-insensitively so a map row typed as "pump1" matches the tag
        // "Pump1"; it is also what turns each row into its canonical tag name further down.
        var catalog = (await _tags.GetCatalogAsync()).Tags
            .ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);

        var errors = ValidateMap(dto.ModbusMap, catalog);
        // Both ports are range-checked even when their server is disabled, so a stored
        // out-of-range port cannot be saved with the server switched off.
        if (dto.ModbusServerPort is < 1 or > 65535 || dto.OpcUaServerPort is < 1 or > 65535)
            errors.Add("Ports are 1-65535.");
        // A clash only matters when both servers would listen at once; equal ports with one server
        // off are accepted.
        if (dto.ModbusServerEnabled && dto.OpcUaServerEnabled && dto.ModbusServerPort == dto.OpcUaServerPort)
            errors.Add("The two servers need different ports.");
        if (dto.ModbusServerUnitId is < 0 or > 247) errors.Add("The Modbus unit id is 0-247.");
        // Only the first five problems are joined into the message, so a large broken map still
        // gives a short reply; nothing is written when any check fails.
        if (errors.Count > 0)
            return Ok(ApiResponse<InteropConfig>.Fail(string.Join(" ", errors.Take(5))));

        await using var db = await _dbFactory.CreateDbContextAsync();

        // The settings are a single row: the first one found is updated, otherwise a new one is
        // added to the context and saved below.
        var s = await db.InteropSettings.FirstOrDefaultAsync()
                ?? db.InteropSettings.Add(new InteropSettings()).Entity;

        s.ModbusServerEnabled = dto.ModbusServerEnabled;
        s.ModbusServerPort = dto.ModbusServerPort;
        s.ModbusServerUnitId = dto.ModbusServerUnitId;
        s.ModbusServerAllowWrites = dto.ModbusServerAllowWrites;
        // Canonical tag name, and in address order so the saved document
        // reads as a register table.
        s.ModbusMapJson = JsonSerializer.Serialize(
            dto.ModbusMap
                .Select(m => new ModbusServerMapEntry
                {
                    Tag = catalog[m.Tag.Trim()].Name,
                    Address = m.Address,
                    Type = m.Type
                })
                .OrderBy(m => m.Address)
                .ToList(),
            new JsonSerializerOptions(JsonSerializerDefaults.Web));
        s.OpcUaServerEnabled = dto.OpcUaServerEnabled;
        s.OpcUaServerPort = dto.OpcUaServerPort;
        s.OpcUaServerAllowAnonymous = dto.OpcUaServerAllowAnonymous;
        s.OpcUaServerAllowWrites = dto.OpcUaServerAllowWrites;
        s.UpdatedAt = DateTime.UtcNow;

        await db.SaveChangesAsync();
        // The entity id is the fixed text "1" because there is only one settings row; the summary
        // lists the port, unit id, tag count and write or anonymous flags of each enabled server.
        await AuditAsync("Interop Servers Updated", nameof(InteropSettings), "1",
            $"Modbus server {(s.ModbusServerEnabled ? $"on :{s.ModbusServerPort} unit {s.ModbusServerUnitId}, {dto.ModbusMap.Count} tag(s)" + (s.ModbusServerAllowWrites ? ", writes" : "") : "off")}; " +
            $"OPC UA server {(s.OpcUaServerEnabled ? $"on :{s.OpcUaServerPort}" + (s.OpcUaServerAllowAnonymous ? ", anonymous" : "") + (s.OpcUaServerAllowWrites ? ", writes" : "") : "off")}");

        return Ok(ApiResponse<InteropConfig>.Ok(await ToDtoAsync(s),
            "Saved. The servers restart within a few seconds."));
    }

    /// <summary>
    /// Packs every enabled, server-publishable tag into registers after
    /// the ones already mapped, so a new tag never renumbers a client's
    /// existing map. The caller sends in its unsaved rows, so adding a
    /// device makes the tags appear before anything is saved.
    /// </summary>
    [HttpPost("interop/modbus-automap")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse<List<ModbusMapItem>>>> AutoMap(
        [FromBody] List<ModbusMapItem> current)
    {
        // The map is rebuilt only from the rows the caller sends and is returned without being
        // saved; SaveInterop stores it later.
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Tags on disabled devices are left out, as are system tags, disabled tags and text tags,
        // which cannot be held in registers.
        var liveDevices = (await db.Devices.AsNoTracking().Where(d => d.IsEnabled).Select(d => d.Id).ToListAsync()).ToHashSet();
        var candidates = (await _tags.GetCatalogAsync()).Tags
            .Where(t => !t.IsSystem && t.IsEnabled && t.DataType != TagDataType.String
                        && liveDevices.Contains(t.DeviceId))
            .ToList();

        // Rows whose tag is no longer a candidate are dropped, and the next free register is one
        // past the highest end. Example: a row at 0 spanning 2 registers and a row at 10 spanning
        // 1 give next = max(2, 11) = 11; the gap from 2 to 9 is not reused.
        var map = (current ?? []).Where(m => candidates.Any(t => t.Name.Equals(m.Tag, StringComparison.OrdinalIgnoreCase))).ToList();
        var next = map.Count == 0 ? 0 : map.Max(m => m.Address + ModbusServerWorker.Words(m.Type));

        // New tags are ordered by device name and then tag name, so the same set of devices always
        // produces the same layout.
        foreach (var t in candidates
                     .Where(t => !map.Any(m => m.Tag.Equals(t.Name, StringComparison.OrdinalIgnoreCase)))
                     .OrderBy(t => t.DeviceName).ThenBy(t => t.Name))
        {
            var type = DefaultType(t.DataType);
            map.Add(new ModbusMapItem { Tag = t.Name, Address = next, Type = type });
            next += ModbusServerWorker.Words(type);
        }

        Describe(map, candidates.ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase));
        // With an empty map next stays 0 and Math.Max keeps the message at "registers 0 to 0"
        // rather than showing -1.
        return Ok(ApiResponse<List<ModbusMapItem>>.Ok(map,
            $"{map.Count} tag(s) mapped, registers 0 to {Math.Max(0, next - 1)}."));
    }

    /// <summary>The easiest layout for each data type, which automap uses.</summary>
    internal static string DefaultType(TagDataType t) => t switch
    {
        TagDataType.Bool or TagDataType.Int16 => "Int16",
        TagDataType.UInt16 => "UInt16",
        TagDataType.Int32 => "Int32",
        TagDataType.UInt32 => "UInt32",
        _ => "Float32"
    };

    /// <summary>
    /// Every entry must name a known tag that can be written to a register
    /// (text cannot), use one of the layouts the server offers, and sit in
    /// the 16-bit address space without overlapping another tag.
    /// </summary>
    internal static List<string> ValidateMap(
        List<ModbusMapItem> map, IReadOnlyDictionary<string, TagCatalogItem> catalog)
    {
        // claimed maps each register to the first tag that took it, so overlaps are reported
        // against the earlier row in list order.
        var errors = new List<string>();
        var claimed = new Dictionary<int, string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var m in map)
        {
            // A null tag becomes an empty name, which fails the catalog lookup and is reported as
            // unknown rather than throwing.
            var name = (m.Tag ?? "").Trim();
            if (!catalog.TryGetValue(name, out var tag))
            {
                errors.Add("Unknown tag '" + name + "'."); continue;
            }

            if (tag.DataType == TagDataType.String) errors.Add(name + ": text tags cannot be mapped to registers.");

            // A duplicate is reported but still goes on to claim registers, so a second row at the
            // same address also produces an overlap error.
            if (!seen.Add(name)) errors.Add(name + " is mapped twice.");

            if (!MapTypes.Contains(m.Type))
                errors.Add(name + ": type must be one of " + string.Join(", ", MapTypes) + ".");

            var words = ModbusServerWorker.Words(m.Type);
            // The entry must end at or before register 65535. Example: with 2 words an address of
            // 65534 fits, but 65535 gives 65537 > 65536 and is rejected. The continue skips the
            // overlap loop for that entry.
            if (m.Address is < 0 || m.Address + words > 65536)
            {
                errors.Add($"{name}: address must be 0 to {65536 - words}."); continue;
            }

            // The loop stops at the first clash, so one entry yields at most one overlap error;
            // registers walked before the clash stay claimed by this entry.
            for (var r = m.Address; r < m.Address + words; r++)
            {
                if (claimed.TryGetValue(r, out var other))
                {
                    errors.Add($"{name} overlaps {other} at register {r}."); break;
                }

                claimed[r] = name;
            }
        }

        return errors;
    }

    private async Task<InteropConfig> ToDtoAsync(InteropSettings s)
    {
        // The stored JSON is turned back into DTO rows, and Describe then fills in unit,
        // description and writability from the current catalog.
        var map = ModbusServerWorker.Parse(s.ModbusMapJson)
            .Select(m => new ModbusMapItem { Tag = m.Tag, Address = m.Address, Type = m.Type })
            .ToList();
        Describe(map, (await _tags.GetCatalogAsync()).Tags.ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase));

        // The live server status and the OPC UA endpoint come from the running workers, not from
        // the saved row, so they can differ from the enabled flags just saved.
        return new InteropConfig
        {
            ModbusServerEnabled = s.ModbusServerEnabled,
            ModbusServerPort = s.ModbusServerPort,
            ModbusServerUnitId = s.ModbusServerUnitId,
            ModbusServerAllowWrites = s.ModbusServerAllowWrites,
            ModbusMap = map,
            OpcUaServerEnabled = s.OpcUaServerEnabled,
            OpcUaServerPort = s.OpcUaServerPort,
            OpcUaServerAllowAnonymous = s.OpcUaServerAllowAnonymous,
            OpcUaServerAllowWrites = s.OpcUaServerAllowWrites,
            ModbusServerStatus = _modbus.Status,
            OpcUaServerStatus = _opcua.Status,
            OpcUaEndpointUrl = _opcua.EndpointUrl
        };
    }

    /// <summary>
    /// Rows are changed in place. A row whose tag is not in the catalog, for example after that tag
    /// was deleted, keeps whatever unit, description and writability it already had.
    /// </summary>
    private static void Describe(List<ModbusMapItem> map, IReadOnlyDictionary<string, TagCatalogItem> catalog)
    {
        foreach (var m in map)
            if (catalog.TryGetValue(m.Tag, out var t))
            {
                m.Unit = t.Unit; m.Description = t.Description; m.Writable = t.Writable;
            }
    }

    [HttpGet("forwarders")]
    public async Task<ActionResult<ApiResponse<List<DataForwarderDto>>>> ListForwarders()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var list = await db.DataForwarders.AsNoTracking()
            .OrderBy(f => f.Name).ToListAsync();
        return Ok(ApiResponse<List<DataForwarderDto>>.Ok(list.Select(ToDto).ToList()));
    }

    /// <summary>
    /// A null id makes SaveForwarder add a new row; PUT passes the route id so an existing row is
    /// updated.
    /// </summary>
    [HttpPost("forwarders")]
    [Authorize(Roles = "Admin")]
    public Task<ActionResult<ApiResponse<DataForwarderDto>>> CreateForwarder(
        [FromBody] DataForwarderDto dto)
        => SaveForwarder(null, dto);

    [HttpPut("forwarders/{id:int}")]
    [Authorize(Roles = "Admin")]
    public Task<ActionResult<ApiResponse<DataForwarderDto>>> UpdateForwarder(
        int id, [FromBody] DataForwarderDto dto)
        => SaveForwarder(id, dto);

    private async Task<ActionResult<ApiResponse<DataForwarderDto>>> SaveForwarder(
        int? id, DataForwarderDto dto)
    {
        // Validation runs before any database work, so a bad request never opens a context.
        var error = ValidateForwarder(dto);
        if (error != null) return Ok(ApiResponse<DataForwarderDto>.Fail(error));

        await using var db = await _dbFactory.CreateDbContextAsync();
        DataForwarder f;
        // An update needs the row to exist and gives 404 otherwise, while a create adds a new
        // tracked entity to the context straight away.
        if (id is int fid)
        {
            var found = await db.DataForwarders.FindAsync(fid);
            if (found == null) return NotFound(ApiResponse<DataForwarderDto>.Fail("Forwarder not found."));
            f = found;
        }
        else f = db.DataForwarders.Add(new DataForwarder()).Entity;

        // The name must be unique among the other rows. When the check fails the method returns
        // before SaveChangesAsync, so a newly added entity is dropped together with the context.
        if (await db.DataForwarders.AnyAsync(x => x.Name == dto.Name.Trim() && x.Id != f.Id))
            return Ok(ApiResponse<DataForwarderDto>.Fail("A forwarder with that name already exists."));

        f.Name = dto.Name.Trim();
        // The watermark is a timestamp inside what the destination holds,
        // so pointing it at a different bucket or table would either skip
        // that destination's history or keep it all out behind a stale
        // watermark. Redirecting starts from the top.
        if (f.Kind != dto.Kind || f.Target != dto.Target.Trim()) f.WatermarkMs = 0;
        f.Kind = dto.Kind;
        f.Enabled = dto.Enabled;
        // ToDto can hand the client a masked secret, so the submitted value and the stored one
        // both go to Merge instead of being written directly.
        f.Endpoint = _secrets.Merge(dto.Endpoint.Trim(), f.Endpoint);
        f.Org = dto.Org.Trim();
        f.Target = dto.Target.Trim();
        f.Token = _secrets.Merge(dto.Token, f.Token);
        f.TagFilter = dto.TagFilter.Trim();
        // Out-of-range values are clamped rather than rejected. Example: an interval of 2 s
        // becomes 5 and a batch of 100000 becomes 50000.
        f.IntervalSec = Math.Clamp(dto.IntervalSec, 5, 3600);
        f.BatchSize = Math.Clamp(dto.BatchSize, 100, 50000);
        // The last error is cleared so a failure recorded under the old settings is not shown
        // against the new ones.
        f.LastError = "";
        f.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();

        // The audit id is taken after SaveChangesAsync so a new forwarder logs its assigned id.
        await AuditAsync(id is null ? "Forwarder Created" : "Forwarder Updated",
            nameof(DataForwarder), f.Id.ToString(),
            $"{f.Name}: {f.Kind} → {f.Target}{(f.Enabled ? "" : " (disabled)")}");
        return Ok(ApiResponse<DataForwarderDto>.Ok(ToDto(f), "Saved."));
    }

    /// <summary>
    /// Only the first failing check is reported, in this order. The InfluxDB URL must be an
    /// absolute http or https address; other kinds need a table name that passes IsSafeTable.
    /// </summary>
    internal static string? ValidateForwarder(DataForwarderDto dto)
    {
        if (string.IsNullOrWhiteSpace(dto.Name)) return "Give the forwarder a name.";
        if (!Kinds.Contains(dto.Kind)) return "Choose InfluxDB, PostgreSQL or SQL Server.";
        if (string.IsNullOrWhiteSpace(dto.Target))
            return dto.Kind == "InfluxDb" ? "Enter the bucket." : "Enter the table name.";
        if (dto.Kind != "InfluxDb" && !SqlSink.IsSafeTable(dto.Target))
            return "Table names are letters, digits and underscores (optionally schema.table).";
        if (dto.Kind == "InfluxDb"
            && (!Uri.TryCreate(dto.Endpoint.Trim(), UriKind.Absolute, out var influxUrl)
                || (influxUrl.Scheme != "http" && influxUrl.Scheme != "https")))
            return "Enter the InfluxDB URL, e.g. http://influx.local:8086.";
        if (dto.Kind == "InfluxDb" && string.IsNullOrWhiteSpace(dto.Org))
            return "Enter the InfluxDB organisation.";
        // For InfluxDB the endpoint has already been parsed as a URL, so in practice this check
        // catches an empty connection string for the SQL kinds.
        if (string.IsNullOrWhiteSpace(dto.Endpoint)) return "Enter the connection string.";
        return null;
    }

    [HttpDelete("forwarders/{id:int}")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ApiResponse>> DeleteForwarder(int id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Deleting a missing id gives 404; the name is read before removal so the audit entry can
        // carry it.
        var f = await db.DataForwarders.FindAsync(id);
        if (f == null) return NotFound(ApiResponse.Fail("Forwarder not found."));
        db.DataForwarders.Remove(f);
        await db.SaveChangesAsync();
        await AuditAsync("Forwarder Deleted", nameof(DataForwarder), id.ToString(), f.Name);
        return Ok(ApiResponse.Ok("Deleted."));
    }

    /// <summary>Runs one forwarder on demand, outside its schedule.</summary>
    [HttpPost("forwarders/{id:int}/run")]
    [Authorize(Roles = "Admin,Operator")]
    public async Task<ActionResult<ApiResponse<DataForwarderDto>>> RunForwarder(int id, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // The forwarder is loaded as a tracked entity in the same context that is passed to
        // RunAsync, so whatever the run changes on it shows in the DTO returned below.
        var f = await db.DataForwarders.FindAsync([id], ct);
        if (f == null) return NotFound(ApiResponse<DataForwarderDto>.Fail("Forwarder not found."));

        var (ok, message) = await _forwarding.RunAsync(db, f, ct);
        // A failed run still returns the forwarder's data with Success false, so the client can
        // show the updated state next to the message.
        return Ok(ok
            ? ApiResponse<DataForwarderDto>.Ok(ToDto(f), $"{f.Name}: {message}.")
            : new ApiResponse<DataForwarderDto> { Success = false, Data = ToDto(f), Message = $"{f.Name}: {message}" });
    }

    /// <summary>
    /// An InfluxDB endpoint is a URL and is returned unprotected, while a SQL connection string and
    /// every token are returned only as masks. A watermark of zero or less means nothing has been
    /// forwarded yet and is sent as null.
    /// </summary>
    private DataForwarderDto ToDto(DataForwarder f) => new()
    {
        Id = f.Id,
        Name = f.Name,
        Kind = f.Kind,
        Enabled = f.Enabled,
        Endpoint = f.Kind == "InfluxDb"
            ? _secrets.Unprotect(f.Endpoint)
            : _secrets.MaskOf(f.Endpoint),
        Org = f.Org,
        Target = f.Target,
        Token = _secrets.MaskOf(f.Token),
        TagFilter = f.TagFilter,
        IntervalSec = f.IntervalSec,
        BatchSize = f.BatchSize,
        ForwardedUpToUtc = f.WatermarkMs <= 0
            ? null
            : DateTimeOffset.FromUnixTimeMilliseconds(f.WatermarkMs).UtcDateTime,
        LastSentUtc = f.LastSentUtc,
        SentCount = f.SentCount,
        LastError = f.LastError
    };

    /// <summary>
    /// Missing identity claims fall back to "UNKNOWN" and "Unknown" so the entry is still written;
    /// old and new values are left null and the change is described only in details.
    /// </summary>
    private Task AuditAsync(string action, string entity, string id, string details)
        => _audit.LogAsync(
            User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "UNKNOWN",
            User.Identity?.Name ?? "Unknown",
            action, "Config", entity, id,
            oldValue: null, newValue: null,
            ip: HttpContext.Connection.RemoteIpAddress?.ToString(),
            details: details);
}
