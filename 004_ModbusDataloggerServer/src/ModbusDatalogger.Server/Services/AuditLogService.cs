/*
 * Records who did what to which entity in a SHA-256 hash chain in the database, and reads those
 * records back. LogAsync takes the newest row's Hash as the new row's PreviousHash and stamps the
 * row with ComputeHash. It holds a process-wide semaphore so two concurrent writers cannot both
 * link to the same tip. VerifyChainAsync walks the rows in Id order, recomputing each hash and
 * checking each link against the hashed row before it. GetLogsAsync and GetLogByIdAsync are
 * filtered reads whose results never include the hash columns.
 */
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;
using System.Security.Cryptography;
using System.Text;

namespace ModbusDatalogger.Server.Services;

public class AuditLogService : IAuditLogService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly ILogger<AuditLogService> _logger;

    public AuditLogService(IDbContextFactory<AppDbContext> dbFactory, ILogger<AuditLogService> logger)
    {
        _dbFactory = dbFactory;
        _logger = logger;
    }

    /// <summary>
    /// Appends a chained, tamper-evident entry. The new entry's PreviousHash is the
    /// current chain tip and its Hash covers all content fields plus PreviousHash,
    /// so editing/deleting any earlier row breaks every hash from that point on.
    /// Best-effort: an auditing failure must never break the action being audited.
    /// </summary>
    public async Task LogAsync(
        string userId, string userName, string action, string category,
        string? entityType = null, string? entityId = null,
        string? oldValue = null, string? newValue = null,
        string? ip = null, string? details = null)
    {
        // The lock is held across reading the tip and inserting the row; without it two callers
        // could read the same prevHash and fork the chain. It is static, so it is shared by every
        // instance in this process.
        await ChainLock.WaitAsync();
        try
        {
            // Each call uses its own short-lived context from the factory, so the service keeps no
            // context between calls.
            await using var db = await _dbFactory.CreateDbContextAsync();
            // The tip is the row with the highest Id, not the latest Timestamp. On an empty table
            // this is null, so the first entry gets an empty PreviousHash.
            var prevHash = await db.AuditLogEntries.AsNoTracking()
                .OrderByDescending(x => x.Id).Select(x => x.Hash).FirstOrDefaultAsync();

            // Values are truncated here, before hashing, so the stored text is exactly what the
            // hash covers. OldValue and NewValue are stored at full length.
            var entry = new AuditLogEntry
            {
                Timestamp = DateTime.UtcNow,
                UserId = Trunc(userId, 100) ?? "SYSTEM",
                UserName = Trunc(userName, 100) ?? "System",
                Action = Trunc(action, 200) ?? "",
                Category = Trunc(category, 50) ?? "System",
                EntityType = Trunc(entityType, 100),
                EntityId = Trunc(entityId, 100),
                OldValue = oldValue,
                NewValue = newValue,
                IpAddress = Trunc(ip, 45),
                Details = Trunc(details, 500),
                PreviousHash = prevHash ?? "",
            };
            // The Id is not part of the hash, because the database assigns it only after this
            // point.
            entry.Hash = ComputeHash(entry);

            db.AuditLogEntries.Add(entry);
            await db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            // The exception is logged and swallowed, so the caller never sees the failure and the
            // entry is simply missing.
            _logger.LogCritical(ex, "AUDIT TRAIL WRITE FAILED: {Action} by {User}", action, userName);
        }
        finally
        {
            ChainLock.Release();
        }
    }

    /// <summary>
    /// Example: Trunc("abcdef", 4) gives "abcd". A null input stays null, so the caller's ??
    /// default applies.
    /// </summary>
    private static string? Trunc(string? s, int max) => s == null ? null : (s.Length > max ? s[..max] : s);

    public static string ComputeHash(AuditLogEntry e)
    {
        // Fields are joined with the unit separator character and nulls become empty strings, so a
        // null field and an empty field hash alike. The timestamp enters as invariant-culture
        // ticks, so the text never depends on the server's locale.
        var canonical = string.Join('\u001f',
            e.PreviousHash ?? "",
            e.Timestamp.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture),
            e.UserId, e.UserName, e.Action, e.Category,
            e.EntityType ?? "", e.EntityId ?? "",
            e.OldValue ?? "", e.NewValue ?? "",
            e.IpAddress ?? "", e.Details ?? "");
        // The result is 64 upper-case hex characters, and VerifyChainAsync compares against this
        // exact casing.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
    }

    public async Task<AuditVerifyResultDto> VerifyChainAsync()
    {
        // Stream in id-ordered pages so big logs don't load into memory at once.
        await using var db = await _dbFactory.CreateDbContextAsync();
        var result = new AuditVerifyResultDto();
        string? expectedPrev = null;
        bool started = false;
        long lastId = 0;

        List<AuditLogEntry> page;
        do
        {
            // Keyset paging on Id: each page starts after the last Id seen, so rows are neither
            // skipped nor repeated as pages advance.
            page = await db.AuditLogEntries.AsNoTracking()
                .Where(x => x.Id > lastId)
                .OrderBy(x => x.Id).Take(5000).ToListAsync();
            if (page.Count == 0) break;

            foreach (var e in page)
            {
                lastId = e.Id;
                result.Checked++;
                // Rows without a Hash do not move expectedPrev, so the next hashed row is still
                // compared with the last hashed row before it.
                if (string.IsNullOrEmpty(e.Hash)) { result.Unchained++; continue; } // legacy pre-chain entries

                // The first hashed row has no predecessor to check. Because expectedPrev is the
                // stored Hash, a row edited in place is reported once as modified and not also as
                // a gap at the next row. A single row can still add both problems.
                if (started && e.PreviousHash != expectedPrev)
                    result.Broken.Add(new AuditBreakDto { Id = e.Id, Timestamp = e.Timestamp, Problem = "Chain gap: a previous entry was deleted or altered" });

                if (ComputeHash(e) != e.Hash)
                    result.Broken.Add(new AuditBreakDto { Id = e.Id, Timestamp = e.Timestamp, Problem = "Content does not match its hash: entry was modified" });

                expectedPrev = e.Hash;
                started = true;
                // At 100 problems the inner break and the loop condition together end the scan, so
                // Checked may be lower than the table's row count.
                if (result.Broken.Count >= 100) break;
            }
        } while (result.Broken.Count < 100);

        // Unchained rows do not count against Intact.
        result.Intact = result.Broken.Count == 0;
        return result;
    }

    public async Task<AuditLogPageDto> GetLogsAsync(AuditLogFilterDto filter)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Filters are optional and combine with AND. The date bounds are inclusive and are
        // converted to UTC to match the UtcNow timestamps written by LogAsync.
        var query = db.AuditLogEntries.AsNoTracking().AsQueryable();

        // Apply filters
        if (filter.StartDate.HasValue)
            query = query.Where(x => x.Timestamp >= filter.StartDate.Value.ToUniversalTime());
        
        if (filter.EndDate.HasValue)
            query = query.Where(x => x.Timestamp <= filter.EndDate.Value.ToUniversalTime());
        
        if (!string.IsNullOrEmpty(filter.UserId))
            query = query.Where(x => x.UserId == filter.UserId);
        
        if (!string.IsNullOrEmpty(filter.Category))
            query = query.Where(x => x.Category == filter.Category);
        
        // Action is matched as a substring, while UserId and Category must match exactly.
        if (!string.IsNullOrEmpty(filter.Action))
            query = query.Where(x => x.Action.Contains(filter.Action));

        // The count is taken after filtering but before paging, so TotalCount covers every
        // matching row.
        var totalCount = await query.CountAsync();

        // Page is 1-based and results are newest first: Page 3 with PageSize 50 skips 100 rows and
        // returns rows 101 to 150.
        var items = await query
            .OrderByDescending(x => x.Timestamp)
            .Skip((filter.Page - 1) * filter.PageSize)
            .Take(filter.PageSize)
            .Select(x => new AuditLogItemDto
            {
                Id = x.Id,
                Timestamp = x.Timestamp,
                UserId = x.UserId,
                UserName = x.UserName,
                Action = x.Action,
                Category = x.Category,
                EntityType = x.EntityType,
                EntityId = x.EntityId,
                OldValue = x.OldValue,
                NewValue = x.NewValue,
                IpAddress = x.IpAddress,
                Details = x.Details
            })
            .ToListAsync();

        return new AuditLogPageDto
        {
            Items = items,
            TotalCount = totalCount,
            Page = filter.Page,
            PageSize = filter.PageSize
        };
    }

    public async Task<AuditLogItemDto?> GetLogByIdAsync(long id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Returns null when no row has this Id.
        return await db.AuditLogEntries.AsNoTracking()
            .Where(x => x.Id == id)
            .Select(x => new AuditLogItemDto
            {
                Id = x.Id,
                Timestamp = x.Timestamp,
                UserId = x.UserId,
                UserName = x.UserName,
                Action = x.Action,
                Category = x.Category,
                EntityType = x.EntityType,
                EntityId = x.EntityId,
                OldValue = x.OldValue,
                NewValue = x.NewValue,
                IpAddress = x.IpAddress,
                Details = x.Details
            })
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// An initial and maximum count of 1 makes this an await-friendly mutex.
    /// </summary>
    private static readonly SemaphoreSlim ChainLock = new SemaphoreSlim(1, 1);
}
