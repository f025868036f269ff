using System.ComponentModel.DataAnnotations;

namespace ModbusDatalogger.Server.Models.Entities;

/// <summary>
/// Single-row database-size/retention settings for the datalogger's own
/// database, plus when retention last ran (<see cref="LastRotationAt"/>).
/// <see cref="RetentionDays"/> / <see cref="AutoRotateEnabled"/> drive the
/// rotation job.
///
/// <para><see cref="BackupEnabled"/> / <see cref="BackupFolder"/> /
/// <see cref="BackupHour"/> / <see cref="BackupKeepCount"/> / <see
/// cref="LastBackupAt"/> / <see cref="LastBackupResult"/> are the local backup
/// schedule. <see cref="BackupFolder"/> should be an absolute path
/// (e.g. <c>C:\Backups\ModbusDatalogger</c>).</para>
/// </summary>
public class StoragePolicy
{
    [Key]
    public int Id { get; set; }

    [Range(1, 36500)]
    public int RetentionDays { get; set; } = 365;

    [Range(10, 102400)]
    public long MaxDatabaseSizeMb { get; set; } = 1024;

    public bool AutoRotateEnabled { get; set; } = true;

    public bool ArchiveBeforePurge { get; set; } = true;

    public DateTime? LastRotationAt { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    public bool BackupEnabled { get; set; }

    [MaxLength(300)] public string BackupFolder { get; set; } = "";

    public int BackupHour { get; set; } = 2;

    public int BackupKeepCount { get; set; } = 7;

    public DateTime? LastBackupAt { get; set; }

    [MaxLength(300)] public string LastBackupResult { get; set; } = "";
}
