/*
 * Makes, lists and restores copies of the SQLite database file. BackupNowAsync writes a
 * timestamped copy with VACUUM INTO, records its SHA-256 in a sidecar .sha256 file, prunes the
 * oldest copies and saves the outcome on the StoragePolicy row. StageRestoreAsync checks a chosen
 * copy against its sidecar hash and copies it to the staging path. The static ApplyPendingRestore
 * later moves the staged copy over the database file. The backup folder comes from the policy's
 * BackupFolder, or defaults to a backups folder next to the database.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services;

/// <summary>
/// One row of the backup listing. ChecksumOk is true only when the sidecar hash matches the file as
/// it is now.
/// </summary>
public class BackupFileDto
{
    public string FileName { get; set; } = "";
    public double SizeMb { get; set; }
    public DateTime CreatedUtc { get; set; }
    public string Sha256 { get; set; } = "";
    public bool ChecksumOk { get; set; }
}

/// <summary>
/// Backups of the running project's database: a consistent online copy (VACUUM INTO) with a
/// .sha256 file beside it, pruned to the policy's keep count. A restore is staged beside the
/// database and swapped in by <see cref="ApplyPendingRestore"/> before the next start opens it.
/// </summary>
public class BackupService : IBackupService
{
    /// <summary>
    /// The prefix names new copies and also serves as the glob that finds them for listing and
    /// pruning.
    /// </summary>
    private const string Prefix = "datalogger-";
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly string _dbPath;
    private readonly ILogger<BackupService> _logger;

    public BackupService(IDbContextFactory<AppDbContext> dbFactory, IConfiguration config, ILogger<BackupService> logger)
    {
        _dbFactory = dbFactory;
        // The null-forgiving operator means a missing Database:Path setting is not caught here.
        _dbPath = config["Database:Path"]!;
        _logger = logger;
    }

    /// <summary>The file a staged restore waits in until the next start.</summary>
    public static string StagedPathFor(string dbPath) => dbPath + ".restore";

    /// <summary>
    /// A whitespace-only BackupFolder counts as unset, and a set value is trimmed.
    /// </summary>
    private string FolderFor(StoragePolicy? policy) =>
        string.IsNullOrWhiteSpace(policy?.BackupFolder) ? Path.Combine(Path.GetDirectoryName(_dbPath)!, "backups") : policy!.BackupFolder.Trim();

    public async Task<(bool ok, string message, string fileName)> BackupNowAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var policy = await db.StoragePolicies.FirstOrDefaultAsync();
        // The name uses local time in yyyyMMdd-HHmmss form, so names sort chronologically as plain
        // strings; pruning and listing rely on that order.
        var name = $"{Prefix}{DateTime.Now:yyyyMMdd-HHmmss}.db";
        (bool ok, string message, string fileName) result;
        try
        {
            var folder = FolderFor(policy);
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, name);
            // VACUUM INTO writes a consistent copy through the live connection. The path is passed
            // as a parameter rather than spliced into the SQL text.
            await db.Database.ExecuteSqlRawAsync("VACUUM INTO {0}", file);
            // The sidecar uses the sha256sum layout: hex digest, two spaces, then the file name.
            // RecordedHashAsync reads back the part before the first space.
            await File.WriteAllTextAsync(file + ".sha256", $"{await HashAsync(file)}  {name}\n");
            // Files are sorted newest first and the keep count is skipped: with 9 copies and a
            // keep count of 7, the 2 oldest are deleted. A keep count of 0 or less is treated as
            // 1, and no policy row means 7. The new copy is always among those kept.
            foreach (var old in Directory.GetFiles(folder, Prefix + "*.db").OrderByDescending(f => f).Skip(Math.Max(1, policy?.BackupKeepCount ?? 7)))
            {
                File.Delete(old);
                File.Delete(old + ".sha256");
            }
            result = (true, $"Backup {name} written ({new FileInfo(file).Length / 1048576.0:0.##} MB)", name);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Database backup failed");
            result = (false, "Backup failed: " + ex.Message, "");
        }
        // The outcome, success or failure, is saved only when a policy row exists. The row is
        // tracked, so SaveChanges writes these two fields.
        if (policy != null)
        {
            policy.LastBackupAt = DateTime.UtcNow;
            // The stored message is capped at 300 characters.
            policy.LastBackupResult = result.message.Length > 300 ? result.message[..300] : result.message;
            await db.SaveChangesAsync();
        }
        return result;
    }

    public async Task<List<BackupFileDto>> ListAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var folder = FolderFor(await db.StoragePolicies.AsNoTracking().FirstOrDefaultAsync());
        var list = new List<BackupFileDto>();
        if (!Directory.Exists(folder)) return list;
        // Each file is read in full to hash it, so listing cost grows with total backup size.
        foreach (var file in Directory.GetFiles(folder, Prefix + "*.db").OrderByDescending(f => f))
        {
            var info = new FileInfo(file);
            var sha = await HashAsync(file);
            // A missing sidecar gives null, which never equals a hash, so that copy shows
            // ChecksumOk as false.
            list.Add(new BackupFileDto
            {
                FileName = info.Name,
                SizeMb = Math.Round(info.Length / 1048576.0, 2),
                CreatedUtc = info.LastWriteTimeUtc,
                Sha256 = sha,
                ChecksumOk = await RecordedHashAsync(file) == sha,
            });
        }
        return list;
    }

    public async Task<(bool ok, string message)> StageRestoreAsync(string fileName)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var folder = FolderFor(await db.StoragePolicies.AsNoTracking().FirstOrDefaultAsync());
        // Only a bare file name is accepted: for "..\\x.db", GetFileName returns "x.db", which
        // differs from the input, so any name with a directory part is rejected.
        if (string.IsNullOrWhiteSpace(fileName) || Path.GetFileName(fileName) != fileName)
            return (false, "Invalid backup file name.");
        var file = Path.Combine(folder, fileName);
        if (!File.Exists(file)) return (false, $"Backup {fileName} not found.");
        // A copy with no sidecar also fails this check, because its recorded hash is null.
        if (await RecordedHashAsync(file) != await HashAsync(file))
            return (false, $"Backup {fileName} failed its SHA-256 check; it is damaged or was changed. Nothing was staged.");
        // This overwrites any earlier staged file, so only the last staged restore is applied.
        File.Copy(file, StagedPathFor(_dbPath), overwrite: true);
        _logger.LogWarning("Restore of {File} staged; it is applied at the next start", fileName);
        return (true, $"Restore of {fileName} staged. It is applied when the service restarts.");
    }

    /// <summary>Swaps a staged restore in before anything opens the database; the current file is kept as pre-restore-*.db.</summary>
    public static void ApplyPendingRestore(string dbPath, ILogger logger)
    {
        var staged = StagedPathFor(dbPath);
        if (!File.Exists(staged)) return;
        try
        {
            var keep = Path.Combine(Path.GetDirectoryName(dbPath)!, $"pre-restore-{DateTime.Now:yyyyMMdd-HHmmss}.db");
            // The -wal and -shm files move along with the main file so they are not left beside
            // the restored database. Each keeps its suffix under the pre-restore name.
            foreach (var suffix in new[] { "", "-wal", "-shm" })
                if (File.Exists(dbPath + suffix)) File.Move(dbPath + suffix, keep + suffix);
            // The staged file is moved last, so it stays in place if any earlier move throws.
            File.Move(staged, dbPath);
            logger.LogWarning("Staged backup restored into {Db}; the previous database is kept as {Keep}", dbPath, keep);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "The staged restore could not be applied; it stays staged for the next start");
        }
    }

    /// <summary>Null when the folder can hold backups (empty = the default folder), else why not.</summary>
    public static string? ValidateBackupFolder(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return null;
        // Only a fully qualified path is accepted, since a relative path would depend on the
        // working directory.
        if (!Path.IsPathFullyQualified(folder.Trim())) return "The backup folder must be a full path (e.g. D:\\Backups\\Datalogger).";
        try
        {
            // Validating creates the folder as a side effect, then proves it writable by writing
            // and deleting an empty probe file.
            Directory.CreateDirectory(folder.Trim());
            var probe = Path.Combine(folder.Trim(), ".write-test");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return null;
        }
        catch (Exception ex)
        {
            return $"The backup folder cannot be written: {ex.Message}";
        }
    }

    private static async Task<string> HashAsync(string file)
    {
        await using var s = File.OpenRead(file);
        // Lower-case hex, matching what BackupNowAsync writes to the sidecar.
        return Convert.ToHexString(await SHA256.HashDataAsync(s)).ToLowerInvariant();
    }

    /// <summary>
    /// Returns null when there is no sidecar; otherwise the text before the first space, trimmed.
    /// </summary>
    private static async Task<string?> RecordedHashAsync(string file) =>
        File.Exists(file + ".sha256") ? (await File.ReadAllTextAsync(file + ".sha256")).Split(' ', 2)[0].Trim() : null;
}
