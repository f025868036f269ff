/*
 * Carries the bare name of the backup file to stage for restore.
 */
using ModbusDatalogger.Server.Models.DTOs;

namespace ModbusDatalogger.Server.Services;

public class RestoreRequest
{
    public string FileName { get; set; } = "";
}
