/*
 * Immutable record holding a tag's identity, unit, owning device, deletion flag and logging
 * settings.
 */
namespace ModbusDatalogger.Server.Historian;

public sealed record TagRef(
    int Id,
    string Name,
    string? Unit,
    int DeviceId,
    string DeviceName,
    bool Deleted,
    ModbusDatalogger.Contracts.LogMode LogMode,
    int LogIntervalMs,
    int LogMaxIntervalSec,
    int Decimals);
