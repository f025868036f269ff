/*
 * Exposes devices and their tags as legacy device-configuration DTOs and stores one storage-policy
 * row. Each public method opens its own short-lived context from the factory, and reads load
 * entities without tracking before handing them to C.ToLegacy together with the secret protector's
 * masking function. SaveConfigAsync first takes a snapshot of the stored device and tags, then
 * creates or updates the device through the device service. After that it builds a single
 * create/update/delete tag request and applies it through the tag service. If that request is
 * rejected and the device was just created, the device is deleted again. The storage-policy
 * methods read the first policy row or insert one, then write an audit entry holding the before
 * and after JSON.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;
using C = ModbusDatalogger.Server.Data.LegacyConfigMapper;

namespace ModbusDatalogger.Server.Services;

/// <summary>
/// View layer over the unified model: the legacy DeviceConfigDto APIs keep existing API
/// clients working on top of devices/tags. Writes synthesize a TagBulkRequest, which gives
/// the legacy path bulk validation for free.
/// </summary>
public class ConfigurationService : IConfigurationService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IAuditLogService _audit;
    private readonly ISecretProtector _secrets;
    private readonly IDeviceService _devices;
    private readonly ITagService _tags;

    public ConfigurationService(IDbContextFactory<AppDbContext> dbFactory, IAuditLogService audit,
        ISecretProtector secrets, IDeviceService devices, ITagService tags)
    {
        _dbFactory = dbFactory;
        _audit = audit;
        _secrets = secrets;
        _devices = devices;
        _tags = tags;
    }

    public async Task<DeviceConfigDto?> GetActiveConfigAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Returns the enabled device with the lowest Id, so enabled devices 7 and 3 give 3. The
        // result is null when no device is enabled.
        var d = await db.Devices.AsNoTracking().Where(x => x.IsEnabled).OrderBy(x => x.Id)
            .FirstOrDefaultAsync();
        if (d == null) return null;
        return await ToLegacyAsync(db, d);
    }

    public async Task<List<DeviceConfigDto>> GetConfigsAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var devices = await db.Devices.AsNoTracking()
            .OrderByDescending(x => x.IsEnabled).ThenByDescending(x => x.UpdatedAt).ToListAsync();
        // All tags are loaded in one query and grouped by DeviceId. A device with no tags gets an
        // empty sequence from the lookup, not an exception.
        var tags = (await db.Tags.AsNoTracking().ToListAsync()).ToLookup(t => t.DeviceId);
        return devices.Select(d => C.ToLegacy(d, tags[d.Id], _secrets.MaskOf)).ToList();
    }

    public async Task<DeviceConfigDto?> GetConfigByIdAsync(int id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var d = await db.Devices.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        return d == null ? null : await ToLegacyAsync(db, d);
    }

    /// <summary>
    /// Builds the view for a single device. GetActiveConfigAsync and GetConfigByIdAsync both use
    /// it; GetConfigsAsync uses the grouped lookup instead.
    /// </summary>
    private async Task<DeviceConfigDto> ToLegacyAsync(AppDbContext db, Device d)
    {
        var tags = await db.Tags.AsNoTracking().Where(t => t.DeviceId == d.Id).ToListAsync();
        return C.ToLegacy(d, tags, _secrets.MaskOf);
    }

    public async Task<DeviceConfigDto> SaveConfigAsync(DeviceConfigDto dto, string userId, string userName,
        string ipAddress)
    {
        var user = new UserContext(userId, userName, ipAddress);

        await using var db = await _dbFactory.CreateDbContextAsync();
        // An Id of zero or less means a new device. A positive Id that matches no row also leaves
        // existing null, so it falls through to creation with Id 0.
        var existing = dto.Id > 0
            ? await db.Devices.AsNoTracking().FirstOrDefaultAsync(x => x.Id == dto.Id)
            : null;
        var existingTags = existing == null
            ? new List<Tag>()
            : await db.Tags.AsNoTracking().Where(t => t.DeviceId == existing.Id).ToListAsync();
        // The view is captured before any write. It supplies the stored endianness and the
        // per-register values that incoming registers are compared against.
        var oldView = existing == null ? null : C.ToLegacy(existing, existingTags, _secrets.MaskOf);

        var protocol = C.ProtocolOf(dto.Transport);
        var settings = C.ToSettings(dto);
        // Settings are merged only when the protocol is unchanged. Switching protocol replaces the
        // stored settings entirely with those built from the DTO.
        if (existing != null && existing.Protocol == protocol)
            settings = MergeSettings(existing.GetSettings(), settings);

        // Description, SortOrder and Version are copied from the stored device so an update does
        // not reset them to defaults.
        var deviceDto = new ModbusDatalogger.Contracts.DeviceDto
        {
            Id = existing?.Id ?? 0,
            Name = dto.DeviceName.Trim(),
            Description = existing?.Description ?? "",
            Protocol = protocol,
            Settings = settings,
            Password = dto.OpcUaPassword,
            IsEnabled = dto.IsActive,
            DefaultScanRateMs = C.IntervalMs(dto.PollingFrequencyValue, dto.PollingUnit),
            SortOrder = existing?.SortOrder ?? 0,
            Version = existing?.Version ?? 0
        };

        var saved = existing == null
            ? await _devices.CreateAsync(deviceDto, user)
            : await _devices.UpdateAsync(deviceDto, user);
        // No tag has been touched yet, so a failed create or update leaves the tags unchanged.
        if (!saved.Success) throw new InvalidOperationException(saved.Message);
        var deviceId = saved.Data!.Id;
        var interval = deviceDto.DefaultScanRateMs;

        // --- Registers: matched by id; everything else is diff-applied. -----------
        var endiannessChanged = oldView != null && oldView.Endianness != dto.Endianness;
        // Only tags of this device are keys here, so a register carrying another device's tag Id
        // takes the create branch.
        var byId = existingTags.ToDictionary(t => t.Id);
        var edit = new TagBulkRequest();
        var seen = new HashSet<int>();

        foreach (var reg in dto.Registers)
        {
            if (reg.Id > 0 && byId.TryGetValue(reg.Id, out var tag))
            {
                seen.Add(reg.Id);
                // The before view is built with the stored endianness, so it matches what the
                // screen originally showed. oldView is non-null here because byId has entries only
                // when existing is non-null.
                var before = C.ToLegacyRegister(tag, oldView!.Endianness == "LittleEndian");
                var tagDto = TagService.ToDto(tag);
                // Only tags with at least one changed field go into Update.
                if (MergeRegister(reg, before, tagDto, dto.Endianness, interval, endiannessChanged))
                    edit.Update.Add(tagDto);
            }
            else
            {
                var newTag = new Tag();
                C.ApplyRegister(reg, dto.Endianness, interval, newTag);
                var tagDto = TagService.ToDto(newTag);
                // Id is reset so the bulk request inserts a new tag. New tags are always enabled
                // and logged periodically.
                tagDto.Id = 0;
                tagDto.Name = reg.TagName.Trim();
                tagDto.DeviceId = deviceId;
                tagDto.IsEnabled = true;
                tagDto.LogMode = LogMode.Periodic;
                edit.Create.Add(tagDto);
            }
        }
        // Registers the screen dropped are deleted.
        edit.Delete.AddRange(existingTags.Where(t => !seen.Contains(t.Id)).Select(t => t.Id));

        // The bulk call is skipped when nothing changed, for example when only device fields were
        // edited.
        if (edit.Create.Count + edit.Update.Count + edit.Delete.Count > 0)
        {
            var applied = await _tags.BulkAsync(edit, user);
            if (!applied.Applied)
            {
                // A new device must not survive a configuration that was rejected.
                if (existing == null) await _devices.DeleteAsync(deviceId, user);
                // Surface the field error the UI binds on, not the generic string.
                var first = applied.Errors.First();
                // The message is "Name: Message" when the error names a field and just the message
                // otherwise.
                throw new InvalidOperationException(
                    string.IsNullOrEmpty(first.Name) ? first.Message : $"{first.Name}: {first.Message}");
            }
        }

        // The result is re-read from the database so callers get the stored state, with secrets
        // passed through the masking function.
        return (await GetConfigByIdAsync(deviceId))!;
    }

    /// <summary>
    /// Merge the UI payload over stored settings: only fields the UI knows about move;
    /// everything else survives untouched.
    /// </summary>
    private static DeviceSettings MergeSettings(DeviceSettings stored, DeviceSettings incoming)
    {
        // The stored object is cloned so it is left unmodified. When stored and incoming settings
        // are different types, the default branch returns incoming whole.
        var merged = stored.Clone();
        switch (merged)
        {
            case ModbusTcpSettings m when incoming is ModbusTcpSettings t:
                m.Host = t.Host; m.Port = t.Port; m.UnitId = t.UnitId;
                break;
            case ModbusRtuSettings m when incoming is ModbusRtuSettings t:
                m.Link = t.Link; m.UnitId = t.UnitId;
                m.Host = t.Host; m.Port = t.Port;
                // Serial parameters move only while the link is serial. Otherwise the stored
                // serial values survive, while Host and Port are always copied.
                if (m.Link == RtuLink.Serial)
                {
                    m.SerialPort = t.SerialPort; m.BaudRate = t.BaudRate; m.Parity = t.Parity; m.StopBits = t.StopBits;
                }
                break;
            // Only the endpoint and user name move. The password travels separately through
            // DeviceDto.Password.
            case OpcUaSettings m when incoming is OpcUaSettings t:
                m.EndpointUrl = t.EndpointUrl; m.Username = t.Username;
                break;
            default:
                return incoming;
        }
        return merged;
    }

    /// <summary>
    /// Applies only the register fields that differ from the stored view onto the tag;
    /// returns whether anything changed.
    /// </summary>
    private static bool MergeRegister(RegisterDefinitionDto reg, RegisterDefinitionDto before, TagDto t,
        string endianness, int interval, bool endiannessChanged)
    {
        var changed = false;

        // Set uses the default equality comparer and records any difference in the captured
        // changed flag.
        void Set<T>(T incoming, T old, Action apply)
        {
            if (!EqualityComparer<T>.Default.Equals(incoming, old))
            {
                apply();
                changed = true;
            }
        }

        // The name is trimmed before comparing, so a change that only adds surrounding whitespace
        // is not an update.
        Set(reg.TagName.Trim(), before.TagName, () => t.Name = reg.TagName.Trim());
        Set(reg.RegisterAddress, before.RegisterAddress, () => t.Address = reg.RegisterAddress);
        Set(reg.RegisterType, before.RegisterType, () => t.RegisterType = C.MapRegisterType(reg.RegisterType));

        // The data type is remapped when data type, register type or endianness change, because
        // MapDataType takes all three. BitIndex is cleared only when the mapped result actually
        // differs.
        if (reg.DataType != before.DataType || endiannessChanged || reg.RegisterType != before.RegisterType)
        {
            var (dataType, byteOrder) = C.MapDataType(reg.DataType, endianness, reg.RegisterType);
            if (dataType != t.DataType || byteOrder != t.ByteOrder)
            {
                t.DataType = dataType;
                t.ByteOrder = byteOrder;
                t.BitIndex = null;
                changed = true;
            }
        }

        // Null NodeId, Unit and Color are compared and stored as empty strings, and a null
        // TileSize as "medium".
        Set(reg.NodeId ?? "", before.NodeId, () => t.NodeId = reg.NodeId ?? "");
        Set(reg.Unit ?? "", before.Unit, () => t.Unit = reg.Unit ?? "");

        if (reg.ScaleFactor != before.ScaleFactor || reg.Offset != before.Offset)
        {
            // ScaleFactor 1 with Offset 0 gives ScalingType.None. ScaleFactor 2 with Offset 0
            // gives ScaleOffset. Gain and Offset are stored in both cases.
            t.ScalingType = reg.ScaleFactor != 1d || reg.Offset != 0d ? ScalingType.ScaleOffset : ScalingType.None;
            t.Gain = reg.ScaleFactor;
            t.Offset = reg.Offset;
            changed = true;
        }

        Set(reg.DisplayOrder, before.DisplayOrder, () => t.SortOrder = reg.DisplayOrder);
        Set(reg.Color ?? "", before.Color, () => t.TileColor = reg.Color ?? "");
        Set(reg.FontSize, before.FontSize, () => t.TileFontSize = reg.FontSize);
        Set(reg.TileSize ?? "medium", before.TileSize, () => t.TileSize = reg.TileSize ?? "medium");
        Set(reg.Decimals, before.Decimals, () => t.Decimals = reg.Decimals);
        // Access becomes ReadWrite only if the register is writable and TagRules accepts
        // t.RegisterType. That value may already have been updated by the register-type Set above,
        // so the order of these calls matters.
        Set(reg.Writable, before.Writable, () => t.Access =
            reg.Writable && TagRules.IsWritableTable(t.RegisterType) ? TagAccess.ReadWrite : TagAccess.ReadOnly);
        Set(reg.WriteMin, before.WriteMin, () => t.WriteMin = reg.WriteMin);
        Set(reg.WriteMax, before.WriteMax, () => t.WriteMax = reg.WriteMax);

        // The periodic log interval is re-synced to the device interval only when endianness
        // changed. This step does not set the changed flag.
        if (t.LogMode == LogMode.Periodic && t.LogIntervalMs != interval && endiannessChanged)
            t.LogIntervalMs = interval;

        return changed;
    }

    // === Storage policy.
    public async Task<StoragePolicyDto> GetStoragePolicyAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // When no row exists, defaults from a new entity are returned without being saved.
        var p = await db.StoragePolicies.FirstOrDefaultAsync() ?? new Models.Entities.StoragePolicy();
        return MapPolicy(p);
    }

    public async Task<StoragePolicyDto> UpdateStoragePolicyAsync(StoragePolicyDto dto, string userId, string userName,
        string ipAddress)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The policy is treated as a single row: the first row is updated, otherwise one is
        // inserted.
        var p = await db.StoragePolicies.FirstOrDefaultAsync();
        string? oldJson = null;

        if (p != null)
        {
            // The old JSON is taken from the stored values before they are overwritten.
            oldJson = JsonSerializer.Serialize(MapPolicy(p));
            p.RetentionDays = dto.RetentionDays;
            p.MaxDatabaseSizeMb = dto.MaxDatabaseSizeMb;
            p.AutoRotateEnabled = dto.AutoRotateEnabled;
            p.ArchiveBeforePurge = dto.ArchiveBeforePurge;
            p.BackupEnabled = dto.BackupEnabled;
            p.BackupFolder = dto.BackupFolder ?? "";
            // Clamping maps BackupHour 25 to 23 and -1 to 0, and BackupKeepCount 0 to 1 and 400 to
            // 365. RetentionDays and MaxDatabaseSizeMb are stored as given.
            p.BackupHour = Math.Clamp(dto.BackupHour, 0, 23);
            p.BackupKeepCount = Math.Clamp(dto.BackupKeepCount, 1, 365);
            p.UpdatedAt = DateTime.UtcNow;
        }
        else
        {
            p = new Models.Entities.StoragePolicy
            {
                RetentionDays = dto.RetentionDays,
                MaxDatabaseSizeMb = dto.MaxDatabaseSizeMb,
                AutoRotateEnabled = dto.AutoRotateEnabled,
                ArchiveBeforePurge = dto.ArchiveBeforePurge,
                BackupEnabled = dto.BackupEnabled,
                BackupFolder = dto.BackupFolder ?? "",
                BackupHour = Math.Clamp(dto.BackupHour, 0, 23),
                BackupKeepCount = Math.Clamp(dto.BackupKeepCount, 1, 365)
            };
            db.StoragePolicies.Add(p);
        }
        // Saving happens before the audit entry so a newly inserted row has its Id assigned.
        await db.SaveChangesAsync();

        // The request DTO is serialized as received, before clamping. A BackupHour of 30 therefore
        // appears in the audit although 23 is stored.
        var newJson = JsonSerializer.Serialize(dto);
        await _audit.LogAsync(userId, userName, "Storage Policy Updated", "Config", "StoragePolicy",
            p.Id.ToString(), oldJson, newJson, ipAddress);
        return MapPolicy(p);
    }

    /// <summary>
    /// LastRotationAt, LastBackupAt and LastBackupResult are read here but never written by
    /// UpdateStoragePolicyAsync.
    /// </summary>
    private static StoragePolicyDto MapPolicy(Models.Entities.StoragePolicy p) => new()
    {
        RetentionDays = p.RetentionDays,
        MaxDatabaseSizeMb = p.MaxDatabaseSizeMb,
        AutoRotateEnabled = p.AutoRotateEnabled,
        ArchiveBeforePurge = p.ArchiveBeforePurge,
        LastRotationAt = p.LastRotationAt,
        BackupEnabled = p.BackupEnabled,
        BackupFolder = p.BackupFolder,
        BackupHour = p.BackupHour,
        BackupKeepCount = p.BackupKeepCount,
        LastBackupAt = p.LastBackupAt,
        LastBackupResult = p.LastBackupResult
    };
}
