using System.ComponentModel.DataAnnotations;

namespace ModbusDatalogger.Server.Models.DTOs;

/// <summary>Wire shape for the storage settings — the storage policy's fields,
/// minus its Id and CreatedAt.</summary>
public class StoragePolicyDto
{
    [Range(1, 36500)]
    public int RetentionDays { get; set; } = 365;

    [Range(10, 102400)]
    public long MaxDatabaseSizeMb { get; set; } = 1024;

    public bool AutoRotateEnabled { get; set; } = true;

    public bool ArchiveBeforePurge { get; set; } = true;

    [MaxLength(300)] public string BackupFolder { get; set; } = "";

    [Range(0, 23)]
    public int BackupHour { get; set; } = 2;

    [Range(1, 365)]
    public int BackupKeepCount { get; set; } = 7;

    public bool BackupEnabled { get; set; }

    /// <summary>Read-only: set by the backup job.</summary>
    public DateTime? LastBackupAt { get; set; }

    /// <summary>Read-only — see <see cref="LastBackupAt"/>.</summary>
    public string LastBackupResult { get; set; } = "";

    /// <summary>Read-only: last time rotation ran (null until the first run).</summary>
    public DateTime? LastRotationAt { get; set; }
}
