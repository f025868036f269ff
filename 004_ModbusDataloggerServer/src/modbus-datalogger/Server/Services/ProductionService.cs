/*
 * Manages production master data (downtime reasons, shifts, calendar exceptions, products and
 * critical parameters), assigns reason codes to machine stops, and runs the batch
 * electronic-record lifecycle. Every public method opens its own short-lived AppDbContext from the
 * factory, and most writes save first and then send an audit entry with old and new text. OEE
 * figures come from IOeeService, and parameter statistics come from the historian (TagDirectory
 * finds the tags, HistorianStore reads their samples). A batch moves from Running to Completed or
 * Aborted to Released or Rejected. At the end step its figures are frozen and a SHA-256 hash over
 * a canonical JSON text is stored, which GetBatchRecordAsync can recompute for checking.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Historian;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services;

/// <summary>
/// Service contract used by callers. The userId, userName and ip arguments on write methods are
/// passed to the audit log; userName is also stored on records as CodedBy, StartedBy, CreatedBy and
/// similar fields.
/// </summary>
public interface IProductionService
{
    Task<List<DowntimeReasonDto>> GetReasonsAsync();
    Task<DowntimeReasonDto> SaveReasonAsync(DowntimeReasonDto dto, string userId, string userName, string ip);
    Task DeleteReasonAsync(int id, string userId, string userName, string ip);

    Task<List<ShiftDto>> GetShiftsAsync();
    Task<ShiftDto> SaveShiftAsync(ShiftDto dto, string userId, string userName, string ip);
    Task DeleteShiftAsync(int id, string userId, string userName, string ip);
    Task<List<CalendarExceptionDto>> GetExceptionsAsync(DateTime fromUtc, DateTime toUtc);
    Task<CalendarExceptionDto> SaveExceptionAsync(CalendarExceptionDto dto, string userId, string userName, string ip);
    Task DeleteExceptionAsync(int id, string userId, string userName, string ip);

    Task<List<ProductDto>> GetProductsAsync();
    Task<ProductDto> SaveProductAsync(ProductDto dto, string userId, string userName, string ip);
    Task DeleteProductAsync(int id, string userId, string userName, string ip);

    Task<List<CriticalParameterDto>> GetParametersAsync();
    Task<CriticalParameterDto> SaveParameterAsync(CriticalParameterDto dto, string userId, string userName, string ip);
    Task DeleteParameterAsync(int id, string userId, string userName, string ip);

    Task CodeStopAsync(CodeStopRequest req, string userId, string userName, string ip);
    Task<ParetoDto> GetParetoAsync(DateTime fromUtc, DateTime toUtc);
    Task<ShiftReportDto> GetShiftReportAsync(DateOnly localDate);

    Task<List<BatchDto>> GetBatchesAsync(string? search, string? status, int take);
    Task<BatchDto?> GetBatchAsync(long id, bool includeLive);
    Task<BatchDto?> GetRunningBatchAsync();
    Task<BatchDto> StartBatchAsync(BatchStartRequest req, string userId, string userName, string ip);
    Task<BatchDto> EndBatchAsync(long id, BatchEndRequest req, string userId, string userName, string ip);
    Task<BatchDto> ReviewBatchAsync(long id, BatchReviewRequest req, string userId, string userName, string ip);
    Task<BatchMaterialDto> AddMaterialAsync(long batchId, BatchMaterialDto dto, string userName);
    Task<TraceResultDto> TraceAsync(string lot);
    /// <summary>Canonical record text + its SHA-256 (for display/verification).</summary>
    Task<(string Canonical, string Hash)> GetBatchRecordAsync(long id);
    Task AddSignatureAsync(ElectronicSignature sig);

    Task<(int Created, int Updated)> ImportMasterDataAsync(
        List<DowntimeReasonDto> reasons, List<ShiftDto> shifts, List<ProductDto> products,
        bool overwrite, string userId, string userName, string ip);
}

/// <summary>
/// Production-management CRUD + the reason-coder action (assigning a reason code to an
/// OEE stop). Master data (reasons/shifts/products/parameters) is edited here.
/// </summary>
public class ProductionService : IProductionService
{
    /// <summary>
    /// Factory rather than a single context, so each call gets its own context, and nested calls
    /// such as TraceAsync calling GetBatchAsync do not share tracked state.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    /// <summary>
    /// Receives one entry per save or delete, written after the database change has committed.
    /// </summary>
    private readonly IAuditLogService _audit;
    /// <summary>
    /// Source of OEE ranges and line settings (line name, default ideal rate) used by Pareto, shift
    /// reports and batches.
    /// </summary>
    private readonly IOeeService _oee;
    /// <summary>
    /// Historian sample reader, used only by ComputeParametersAsync.
    /// </summary>
    private readonly HistorianStore _store;
    /// <summary>
    /// Resolves a critical parameter's tag name to historian tag references.
    /// </summary>
    private readonly TagDirectory _tags;

    // ---- batch canonical record pieces ---------------------------------------
    // A batch end is written as one canonical text (the fields an operator or reviewer
    // relies on); that text + its SHA-256 form the electronic-record evidence. Verifying
    // the hash against the text proves the stored batch figures haven't been altered.

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    // Standard downtime reason catalogue seeded on first use (coarse losses tied
    // directly to metrics — plus the CIP/PM/break excused losses).
    private static readonly (string Code, string Name, string Category, bool IsPlanned, string Color)[] DefaultReasons =
    {
        ("BRK-MECH", "Mechanical breakdown", "Breakdown", false, "#ef4444"),
        ("BRK-ELEC", "Electrical / control fault", "Breakdown", false, "#dc2626"),
        ("CHG-OVER", "Product changeover", "Changeover", false, "#f59e0b"),
        ("MAT-SHORT", "Material shortage / starved", "Material", false, "#8b5cf6"),
        ("BLOCKED", "Downstream blocked", "Blocked", false, "#a855f7"),
        ("QLT-HOLD", "Quality hold / adjustment", "Quality", false, "#ec4899"),
        ("OPR-ABS", "No operator available", "Operator", false, "#64748b"),
        ("UTL-FAIL", "Utility failure (air, power, water)", "Utility", false, "#0ea5e9"),
        ("CIP", "Cleaning / CIP", "Cleaning", true, "#14b8a6"),
        ("PM", "Planned maintenance", "PlannedMaintenance", true, "#22c55e"),
        ("BREAK", "Scheduled break", "Break", true, "#84cc16"),
        ("NO-ORDER", "No orders / not scheduled", "NoOrders", true, "#94a3b8"),
    };

    /// <summary>
    /// All dependencies are injected; the service keeps no mutable state of its own between calls.
    /// </summary>
    public ProductionService(IDbContextFactory<AppDbContext> dbFactory, IAuditLogService audit,
        IOeeService oee, HistorianStore store, TagDirectory tags)
    {
        _dbFactory = dbFactory;
        _audit = audit;
        _oee = oee;
        _store = store;
        _tags = tags;
    }

    // ---- reasons -------------------------------------------------------------

    public async Task<List<DowntimeReasonDto>> GetReasonsAsync()
    {
        // Opens a fresh context; the catalogue seeding below and the read share it.
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Seed the standard catalogue once, so a fresh install is coding-ready.
        if (!await db.DowntimeReasons.AnyAsync())
        {
            // SortOrder follows array position (0, 1, 2…), so the seeded list keeps the order
            // written above.
            var order = 0;
            foreach (var r in DefaultReasons)
                db.DowntimeReasons.Add(new DowntimeReason
                {
                    Code = r.Code, Name = r.Name, Category = r.Category,
                    IsPlanned = r.IsPlanned, Color = r.Color, SortOrder = order++
                });
            // Seeding runs only when the table holds no rows at all. Once an operator deletes
            // every reason, the next read seeds the defaults again.
            await db.SaveChangesAsync();
        }

        // Sorted by SortOrder, with Code breaking ties. Disabled reasons are returned too, with
        // their Enabled flag.
        return await db.DowntimeReasons.AsNoTracking()
            .OrderBy(r => r.SortOrder).ThenBy(r => r.Code)
            .Select(r => new DowntimeReasonDto
            {
                Id = r.Id, Code = r.Code, Name = r.Name, Category = r.Category,
                IsPlanned = r.IsPlanned, Color = r.Color, SortOrder = r.SortOrder,
                Enabled = r.Enabled
            }).ToListAsync();
    }

    /// <summary>
    /// Insert-or-update keyed on dto.Id. A positive Id that matches no row falls through to an
    /// insert, and the returned dto carries the new Id.
    /// </summary>
    public async Task<DowntimeReasonDto> SaveReasonAsync(DowntimeReasonDto dto, string userId, string userName, string ip)
    {
        // Codes are stored trimmed and upper-cased, so " brk-mech" and "BRK-MECH" count as the
        // same code in the uniqueness check.
        dto.Code = (dto.Code ?? "").Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(dto.Code)) throw new ArgumentException("Reason code is required.");

        await using var db = await _dbFactory.CreateDbContextAsync();
        // The duplicate check excludes the record's own Id, so re-saving an unchanged code is
        // allowed, while reusing another row's code throws.
        if (await db.DowntimeReasons.AnyAsync(r => r.Code == dto.Code && r.Id != dto.Id))
            throw new ArgumentException($"Reason code '{dto.Code}' already exists.");

        // Id 0 or negative means a new reason, so no lookup is done.
        var e = dto.Id > 0 ? await db.DowntimeReasons.FirstOrDefaultAsync(r => r.Id == dto.Id) : null;
        // Snapshot of the previous values taken before the fields are overwritten; it stays null
        // for inserts, and the audit shows no old value.
        var old = e == null ? null : $"{e.Code} '{e.Name}' {e.Category} planned={e.IsPlanned} enabled={e.Enabled}";
        // Add returns the tracked entry, so the field assignments below apply to the pending
        // insert.
        if (e == null) e = db.DowntimeReasons.Add(new DowntimeReason()).Entity;
        e.Code = dto.Code; e.Name = dto.Name.Trim(); e.Category = dto.Category;
        e.IsPlanned = dto.IsPlanned; e.Color = dto.Color; e.SortOrder = dto.SortOrder;
        // UpdatedAt is set on every save, whether or not any field changed.
        e.Enabled = dto.Enabled; e.UpdatedAt = DateTime.UtcNow;
        // Saving before auditing means e.Id holds the generated key for inserts when it is logged
        // and returned.
        await db.SaveChangesAsync();

        await _audit.LogAsync(userId, userName, "Downtime Reason Saved", "Config", "DowntimeReason",
            e.Id.ToString(), old,
            $"{e.Code} '{e.Name}' {e.Category} planned={e.IsPlanned} enabled={e.Enabled}", ip);
        // The caller's dto is returned with the normalized code and the persisted Id.
        dto.Id = e.Id;
        return dto;
    }

    /// <summary>
    /// Deleting an Id that does not exist returns silently, with no audit entry.
    /// </summary>
    public async Task DeleteReasonAsync(int id, string userId, string userName, string ip)
    {
        // Fresh context, used for the lookup, the removal and the save.
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The entity is loaded first so its code and name can go into the audit "old" text after
        // removal.
        var e = await db.DowntimeReasons.FirstOrDefaultAsync(r => r.Id == id);
        // Missing Id: nothing to delete and nothing to audit.
        if (e == null) return;
        // Removal is staged here and committed by the next line.
        db.DowntimeReasons.Remove(e);
        // Commits the removal before the audit call, so a failed delete leaves no audit entry.
        await db.SaveChangesAsync();
        // The audit records the removed reason's code and name as the old value and null as the
        // new one.
        await _audit.LogAsync(userId, userName, "Downtime Reason Deleted", "Config", "DowntimeReason", id.ToString(), $"{e.Code} '{e.Name}'", null, ip);
    }

    // ---- shifts --------------------------------------------------------------

    private static ShiftDto Map(Shift s) => new()
    {
        Id = s.Id, Name = s.Name, CrewName = s.CrewName, StartTime = s.StartTime,
        EndTime = s.EndTime, DaysMask = s.DaysMask, Breaks = ProductionCalendar.ParseBreaks(s.BreaksJson), Enabled = s.Enabled
    };

    /// <summary>
    /// Shifts are returned with their break lists parsed from BreaksJson by Map.
    /// </summary>
    public async Task<List<ShiftDto>> GetShiftsAsync()
    {
        // Fresh read-only context for the listing.
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Rows are materialized first, then mapped in memory, because Map calls
        // ProductionCalendar.ParseBreaks, which cannot be translated to SQL.
        var rows = await db.Shifts.AsNoTracking().OrderBy(s => s.StartTime).ToListAsync();
        // Each row becomes a ShiftDto with its parsed breaks.
        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// Validates both times with ProductionCalendar.TryParseTime before touching the database, so a
    /// bad time never creates a row.
    /// </summary>
    public async Task<ShiftDto> SaveShiftAsync(ShiftDto dto, string userId, string userName, string ip)
    {
        // The parsed values are discarded; only the raw strings are stored.
        if (!ProductionCalendar.TryParseTime(dto.StartTime, out _) || !ProductionCalendar.TryParseTime(dto.EndTime, out _))
            throw new ArgumentException("Shift start/end must be HH:mm.");
        // A name is required, but unlike reason codes, shift names are not checked for duplicates
        // here.
        if (string.IsNullOrWhiteSpace(dto.Name)) throw new ArgumentException("Shift name is required.");

        // Fresh context for this save.
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Id 0 or negative, or an unknown Id, leads to a new Shift below.
        var e = dto.Id > 0 ? await db.Shifts.FirstOrDefaultAsync(s => s.Id == dto.Id) : null;
        // The old value is the mapped DTO as camelCase JSON, captured before any field changes.
        var old = e == null ? null : JsonSerializer.Serialize(Map(e), Json);
        // Tracked insert when no existing row was found.
        if (e == null) e = db.Shifts.Add(new Shift()).Entity;
        // CrewName may be null in the DTO and is stored as an empty string.
        e.Name = dto.Name.Trim(); e.CrewName = dto.CrewName?.Trim() ?? "";
        // Times are stored as given; they were validated above.
        e.StartTime = dto.StartTime; e.EndTime = dto.EndTime;
        // Only the low seven bits of DaysMask are kept; higher bits are dropped.
        e.DaysMask = dto.DaysMask & 0x7F;
        // Disabled shifts are still stored and returned.
        e.Enabled = dto.Enabled;
        // Stamped on every save.
        e.UpdatedAt = DateTime.UtcNow;
        // Lunch breaks travel with the shift — keep those that start inside its duration and drop empties.
        var dur = ProductionCalendar.DurationMinutes(e);
        // Example: with a duration of 480 minutes, a break at offset 240 lasting 30 minutes is
        // kept, while one at offset 480 or with a duration of 0 is dropped.
        e.BreaksJson = ProductionCalendar.SerializeBreaks(dto.Breaks
            .Where(b => b.DurationMinutes > 0 && b.OffsetMinutes >= 0 && b.OffsetMinutes < dur));
        // Commits the shift and its filtered breaks together.
        await db.SaveChangesAsync();

        // The new value is re-mapped from the saved entity, so the audit shows the filtered
        // breaks, not the submitted ones.
        await _audit.LogAsync(userId, userName, "Shift Saved", "Config", "Shift", e.Id.ToString(), old, JsonSerializer.Serialize(Map(e), Json), ip);
        // Returns the stored state (trimmed name, masked days, filtered breaks) rather than the
        // input dto.
        return Map(e);
    }

    /// <summary>
    /// Same silent no-op as the other deletes when the Id is unknown.
    /// </summary>
    public async Task DeleteShiftAsync(int id, string userId, string userName, string ip)
    {
        // Fresh context for the delete.
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Loaded so its name can go into the audit entry.
        var e = await db.Shifts.FirstOrDefaultAsync(s => s.Id == id);
        // Unknown Id: no change and no audit.
        if (e == null) return;
        // The removal is staged here and committed on the next line.
        db.Shifts.Remove(e);
        // Committed before auditing.
        await db.SaveChangesAsync();
        // The audit stores only the shift name as the old value.
        await _audit.LogAsync(userId, userName, "Shift Deleted", "Config", "Shift", id.ToString(), e.Name, null, ip);
    }

    // ---- calendar exceptions -------------------------------------------------

    public async Task<List<CalendarExceptionDto>> GetExceptionsAsync(DateTime fromUtc, DateTime toUtc)
    {
        // Overlap query: an exception is returned if any part of it lies inside [fromUtc, toUtc).
        // One ending exactly at fromUtc, or starting exactly at toUtc, is excluded.
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Ordered by start time, read-only.
        return await db.CalendarExceptions.AsNoTracking()
            .Where(e => e.EndUtc > fromUtc && e.StartUtc < toUtc)
            .OrderBy(e => e.StartUtc)
            .Select(e => new CalendarExceptionDto
            {
                Id = e.Id, StartUtc = e.StartUtc, EndUtc = e.EndUtc,
                Category = e.Category, Note = e.Note, CreatedBy = e.CreatedBy
            }).ToListAsync();
    }

    /// <summary>
    /// A zero-length or reversed interval is refused before any database work.
    /// </summary>
    public async Task<CalendarExceptionDto> SaveExceptionAsync(CalendarExceptionDto dto, string userId, string userName, string ip)
    {
        // Rejects End == Start as well.
        if (dto.EndUtc <= dto.StartUtc) throw new ArgumentException("End must be after start.");

        // Fresh context for the save.
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Id 0 or negative, or an unknown Id, leads to an insert.
        var e = dto.Id > 0 ? await db.CalendarExceptions.FirstOrDefaultAsync(x => x.Id == dto.Id) : null;
        // CreatedBy is set only when the row is created; later edits by other users keep the
        // original creator.
        if (e == null) e = db.CalendarExceptions.Add(new CalendarException { CreatedBy = userName }).Entity;
        // SpecifyKind relabels the value as UTC without shifting it, so the caller must already
        // send UTC clock values.
        e.StartUtc = DateTime.SpecifyKind(dto.StartUtc, DateTimeKind.Utc);
        // Same relabelling for the end time.
        e.EndUtc = DateTime.SpecifyKind(dto.EndUtc, DateTimeKind.Utc);
        // A null note is stored as an empty string.
        e.Category = dto.Category; e.Note = dto.Note ?? "";
        // Committed before auditing so e.Id is populated.
        await db.SaveChangesAsync();

        // The old value is always null here, even for an update of an existing exception.
        await _audit.LogAsync(userId, userName, "Calendar Exception Saved", "Config", "CalendarException",
            e.Id.ToString(), null, $"{e.Category} {e.StartUtc:u} → {e.EndUtc:u} {e.Note}", ip);
        // CreatedBy is copied back so an edit returns the original creator, not the caller.
        dto.Id = e.Id; dto.CreatedBy = e.CreatedBy;
        // Returns the caller's dto with the Id and creator filled in.
        return dto;
    }

    /// <summary>
    /// Unknown Id returns without error or audit.
    /// </summary>
    public async Task DeleteExceptionAsync(int id, string userId, string userName, string ip)
    {
        // Fresh context for the delete.
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Loaded so its category and times can be audited.
        var e = await db.CalendarExceptions.FirstOrDefaultAsync(x => x.Id == id);
        // Nothing to remove.
        if (e == null) return;
        // The removal is staged here and committed below.
        db.CalendarExceptions.Remove(e);
        // Committed before the audit call.
        await db.SaveChangesAsync();
        // The old value shows the category and the UTC range in the "u" sortable format.
        await _audit.LogAsync(userId, userName, "Calendar Exception Deleted", "Config", "CalendarException",
            id.ToString(), $"{e.Category} {e.StartUtc:u} → {e.EndUtc:u}", null, ip);
    }

    // ---- products ------------------------------------------------------------

    public async Task<List<ProductDto>> GetProductsAsync()
    {
        // Fresh read-only context for the product list.
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Ordered by code; disabled products are included.
        return await db.Products.AsNoTracking().OrderBy(p => p.Code)
            .Select(p => new ProductDto
            {
                Id = p.Id, Code = p.Code, Name = p.Name, Format = p.Format,
                IdealRatePerMin = p.IdealRatePerMin, Unit = p.Unit, Enabled = p.Enabled
            }).ToListAsync();
    }

    /// <summary>
    /// Codes are trimmed but not upper-cased, so product uniqueness is case-sensitive as far as
    /// this code goes (the database collation may still differ).
    /// </summary>
    public async Task<ProductDto> SaveProductAsync(ProductDto dto, string userId, string userName, string ip)
    {
        // A null code becomes an empty string and is rejected on the next line.
        dto.Code = (dto.Code ?? "").Trim();
        // The code is required.
        if (string.IsNullOrEmpty(dto.Code)) throw new ArgumentException("Product code (SKU) is required.");
        // Zero or negative rates are refused, because the rate is used as the ideal production
        // rate for batches started on this product.
        if (dto.IdealRatePerMin <= 0) throw new ArgumentException("Ideal rate must be greater than zero.");

        // Fresh context for the save.
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Same self-excluding duplicate check as for reasons.
        if (await db.Products.AnyAsync(p => p.Code == dto.Code && p.Id != dto.Id))
            throw new ArgumentException($"Product '{dto.Code}' already exists.");

        // Insert-or-update keyed on a positive Id.
        var e = dto.Id > 0 ? await db.Products.FirstOrDefaultAsync(p => p.Id == dto.Id) : null;
        // Captured before mutation for the audit.
        var old = e == null ? null : $"{e.Code} '{e.Name}' ideal={e.IdealRatePerMin}/min";
        // Tracked insert when the product is new.
        if (e == null) e = db.Products.Add(new Product()).Entity;
        // Name.Trim() is called without a null fallback, unlike Format.
        e.Code = dto.Code; e.Name = dto.Name.Trim(); e.Format = dto.Format?.Trim() ?? "";
        // Copied as given; it was validated as positive above.
        e.IdealRatePerMin = dto.IdealRatePerMin;
        // A blank unit defaults to "pcs".
        e.Unit = string.IsNullOrWhiteSpace(dto.Unit) ? "pcs" : dto.Unit.Trim();
        // Stamped on every save.
        e.Enabled = dto.Enabled; e.UpdatedAt = DateTime.UtcNow;
        // Committed before auditing so the Id exists.
        await db.SaveChangesAsync();

        // Old and new values use the same text format, so the audit shows a readable diff.
        await _audit.LogAsync(userId, userName, "Product Saved", "Config", "Product", e.Id.ToString(), old,
            $"{e.Code} '{e.Name}' ideal={e.IdealRatePerMin}/min", ip);
        // The generated or existing Id is written back.
        dto.Id = e.Id;
        // Returns the caller's dto with the trimmed code.
        return dto;
    }

    /// <summary>
    /// Unknown Id returns silently.
    /// </summary>
    public async Task DeleteProductAsync(int id, string userId, string userName, string ip)
    {
        // Fresh context for the delete.
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Loaded so its code can be audited.
        var e = await db.Products.FirstOrDefaultAsync(p => p.Id == id);
        // Nothing to remove.
        if (e == null) return;
        // The removal is staged here and committed below.
        db.Products.Remove(e);
        // Committed before auditing.
        await db.SaveChangesAsync();
        // Only the product code is kept as the old value.
        await _audit.LogAsync(userId, userName, "Product Deleted", "Config", "Product", id.ToString(), e.Code, null, ip);
    }

    // ---- critical parameters -------------------------------------------------

    public async Task<List<CriticalParameterDto>> GetParametersAsync()
    {
        // Fresh read-only context.
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Ordered by tag. A null ProductId means the parameter applies to every product; see
        // ComputeParametersAsync.
        return await db.CriticalParameters.AsNoTracking().OrderBy(p => p.Tag)
            .Select(p => new CriticalParameterDto
            {
                Id = p.Id, ProductId = p.ProductId, Tag = p.Tag, Label = p.Label,
                SpecLow = p.SpecLow, SpecHigh = p.SpecHigh, IsCcp = p.IsCcp,
                Decimals = p.Decimals, Enabled = p.Enabled
            }).ToListAsync();
    }

    /// <summary>
    /// Either spec limit may be null (one-sided spec); only when both are present must low ≤ high,
    /// so [5..5] is allowed.
    /// </summary>
    public async Task<CriticalParameterDto> SaveParameterAsync(CriticalParameterDto dto, string userId, string userName, string ip)
    {
        // The tag is required; it is later resolved through TagDirectory.
        if (string.IsNullOrWhiteSpace(dto.Tag)) throw new ArgumentException("Tag is required.");
        // Checked only when both limits are set.
        if (dto.SpecLow.HasValue && dto.SpecHigh.HasValue && dto.SpecLow.Value > dto.SpecHigh.Value)
            throw new ArgumentException("Spec low must not exceed spec high.");

        // Fresh context for the save.
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Insert-or-update by positive Id; tags are not checked for duplicates.
        var e = dto.Id > 0 ? await db.CriticalParameters.FirstOrDefaultAsync(p => p.Id == dto.Id) : null;
        // Old text is captured before the fields change.
        var old = e == null ? null : $"{e.Tag} [{e.SpecLow}..{e.SpecHigh}] ccp={e.IsCcp}";
        // Tracked insert when the parameter is new.
        if (e == null) e = db.CriticalParameters.Add(new CriticalParameter()).Entity;
        // A blank label falls back to the trimmed tag.
        e.ProductId = dto.ProductId; e.Tag = dto.Tag.Trim(); e.Label = string.IsNullOrWhiteSpace(dto.Label) ? dto.Tag.Trim() : dto.Label.Trim();
        // Limits are stored as given, nulls included.
        e.SpecLow = dto.SpecLow; e.SpecHigh = dto.SpecHigh; e.IsCcp = dto.IsCcp;
        // Decimals is clamped into 0..6; for example, 9 becomes 6 and -1 becomes 0.
        e.Decimals = Math.Clamp(dto.Decimals, 0, 6); e.Enabled = dto.Enabled;
        // Committed before auditing.
        await db.SaveChangesAsync();

        // Audit text shows the spec range and the CCP flag before and after.
        await _audit.LogAsync(userId, userName, "Critical Parameter Saved", "Config", "CriticalParameter", e.Id.ToString(), old,
            $"{e.Tag} [{e.SpecLow}..{e.SpecHigh}] ccp={e.IsCcp}", ip);
        // The Id is written back to the dto.
        dto.Id = e.Id;
        // Returns the caller's dto, not a re-read row.
        return dto;
    }

    /// <summary>
    /// Unknown Id returns silently.
    /// </summary>
    public async Task DeleteParameterAsync(int id, string userId, string userName, string ip)
    {
        // Fresh context for the delete.
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Loaded so its tag can be audited.
        var e = await db.CriticalParameters.FirstOrDefaultAsync(p => p.Id == id);
        // Nothing to remove.
        if (e == null) return;
        // The removal is staged here and committed below.
        db.CriticalParameters.Remove(e);
        // Committed before auditing.
        await db.SaveChangesAsync();
        // Only the tag is kept as the old value.
        await _audit.LogAsync(userId, userName, "Critical Parameter Deleted", "Config", "CriticalParameter", id.ToString(), e.Tag, null, ip);
    }

    // ---- reason coder --------------------------------------------------------

    public async Task CodeStopAsync(CodeStopRequest req, string userId, string userName, string ip)
    {
        // Stops are identified by their start time; SpecifyKind marks the incoming value as UTC
        // without converting it.
        var startUtc = DateTime.SpecifyKind(req.StartUtc, DateTimeKind.Utc);

        // Deletion and insertion share this context so they commit in one SaveChanges.
        await using var db = await _dbFactory.CreateDbContextAsync();
        // A ±3 s window tolerates small differences between the stop start computed now and the
        // one stored when it was last coded.
        var lo = startUtc.AddSeconds(-3);
        // Upper edge of the window; both edges are inclusive.
        var hi = startUtc.AddSeconds(3);
        // Every coding in the window is loaded, because all of them are replaced below, not just
        // one.
        var existing = await db.DowntimeCodings.Where(c => c.StartUtc >= lo && c.StartUtc <= hi).ToListAsync();
        // When several codings fall in the window, the most recently coded one is the one shown as
        // the audit's old value.
        var prior = existing.OrderByDescending(c => c.CodedAtUtc).FirstOrDefault();
        // Old text is code plus comment, trimmed; it is null when the stop was uncoded.
        var old = prior == null ? null : $"{prior.ReasonCode} {prior.Comment}".Trim();
        // Existing codings are removed before any new one is added, so a stop keeps at most one
        // coding after this call, and a null ReasonId simply clears it.
        db.DowntimeCodings.RemoveRange(existing);

        // Stays null when the request clears the coding.
        string? newText = null;
        // A non-null ReasonId means code the stop; null means clear it.
        if (req.ReasonId != null)
        {
            // An unknown reason throws before SaveChanges, so the removals above are not committed
            // either.
            var reason = await db.DowntimeReasons.AsNoTracking().FirstOrDefaultAsync(r => r.Id == req.ReasonId)
                ?? throw new ArgumentException("Unknown downtime reason.");
            // Batch number: whichever production batch the stop starts in (if any).
            var batchNumber = await db.Batches.AsNoTracking()
                .Where(b => b.StartUtc <= startUtc && (b.EndUtc == null || b.EndUtc > startUtc))
                .Select(b => b.BatchNumber).FirstOrDefaultAsync();
            // Reason code, name, category and planned flag are copied into the coding, so later
            // edits to the reason do not change stops already coded.
            db.DowntimeCodings.Add(new DowntimeCoding
            {
                StartUtc = startUtc,
                EndUtc = req.EndUtc == null ? null : DateTime.SpecifyKind(req.EndUtc.Value, DateTimeKind.Utc),
                ReasonId = reason.Id, ReasonCode = reason.Code, ReasonName = reason.Name,
                Category = reason.Category, IsPlanned = reason.IsPlanned,
                Comment = (req.Comment ?? "").Trim(), BatchNumber = batchNumber ?? "",
                CodedBy = userName, CodedAtUtc = DateTime.UtcNow
            });
            // New audit text; a null comment leaves just the code after Trim.
            newText = $"{reason.Code} {req.Comment}".Trim();
        }
        // One commit covers both the removals and the optional new coding.
        await db.SaveChangesAsync();

        // The audit record id is the stop start in round-trip "O" format; the extra note shows it
        // in server local time.
        await _audit.LogAsync(userId, userName, req.ReasonId == null ? "Downtime Coding Cleared" : "Downtime Coded",
            "Production", "DowntimeEvent", startUtc.ToString("O"), old, newText, ip,
            $"stop starting {startUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}");
    }

    // ---- Pareto --------------------------------------------------------------

    public async Task<ParetoDto> GetParetoAsync(DateTime fromUtc, DateTime toUtc)
    {
        // OEE for the range supplies the stops, each with its reason fields or a NoData flag.
        var oee = await _oee.ComputeRangeAsync(fromUtc, toUtc);
        // Going through GetReasonsAsync means the catalogue is seeded if empty, and the result is
        // keyed by code for colour lookup.
        var reasons = (await GetReasonsAsync()).ToDictionary(r => r.Code);
        // Grouping and sorting happen in BuildPareto, which the shift report reuses.
        return BuildPareto(oee, reasons);
    }

    /// <summary>
    /// One Pareto bar is built per reason code, plus one for uncoded stops and one for data gaps.
    /// </summary>
    private static ParetoDto BuildPareto(OeeStatusDto oee, Dictionary<string, DowntimeReasonDto> reasons)
    {
        // The period is taken from the OEE result rather than the request.
        var pareto = new ParetoDto { FromUtc = oee.FromUtc, ToUtc = oee.ToUtc };
        // Group key: the reason code if present; otherwise "__NODATA" for comms gaps or "" for
        // uncoded stops. A stop whose ReasonCode is an empty string also lands in the uncoded
        // group.
        foreach (var g in oee.Stops.GroupBy(s => s.ReasonCode ?? (s.NoData ? "__NODATA" : "")))
        {
            // Example: stops of 2.34 and 1.22 minutes sum to 3.56 and are shown as 3.6.
            var minutes = Math.Round(g.Sum(s => s.Minutes), 1);
            // Uncoded group.
            if (g.Key == "")
            {
                // Uncoded totals are also exposed separately so the UI can show how much is still
                // uncoded.
                pareto.UncodedMinutes = minutes;
                pareto.UncodedCount = g.Count();
                // Fixed name, category and colour for the uncoded bar.
                pareto.Items.Add(new ParetoItemDto { Code = "", Name = "Uncoded", Category = "Uncoded",
                    Color = "#475569", Minutes = minutes, Count = g.Count() });
                // Skips the reason lookup below.
                continue;
            }
            // Comms-gap group.
            if (g.Key == "__NODATA")
            {
                // Shown under code "NO-DATA" with a fixed colour, and not counted in
                // UncodedMinutes.
                pareto.Items.Add(new ParetoItemDto { Code = "NO-DATA", Name = "No data (comms gap)",
                    Category = "NoData", Color = "#334155", Minutes = minutes, Count = g.Count() });
                // Skips the reason lookup below.
                continue;
            }
            // The lookup may fail if the reason was deleted after coding; r is then null.
            reasons.TryGetValue(g.Key, out var r);
            // Name and category are taken from the first stop in the group, which holds the values
            // copied at coding time.
            var first = g.First();
            // Name falls back from the coded name to the catalogue name to the code; colour comes
            // only from the catalogue.
            pareto.Items.Add(new ParetoItemDto
            {
                Code = g.Key, Name = first.ReasonName ?? r?.Name ?? g.Key,
                Category = first.Category ?? r?.Category ?? "",
                IsPlanned = first.IsPlanned, Color = r?.Color ?? "",
                Minutes = minutes, Count = g.Count()
            });
        }
        // Sorted longest first, as a Pareto chart needs.
        pareto.Items = pareto.Items.OrderByDescending(i => i.Minutes).ToList();
        // The total is the sum of the already rounded bar minutes, so it can differ slightly from
        // the unrounded stop total.
        pareto.TotalMinutes = Math.Round(pareto.Items.Sum(i => i.Minutes), 1);
        // Returns the sorted Pareto with its total.
        return pareto;
    }

    // ---- per-shift OEE report (on-demand) ------------------------------------

    public async Task<ShiftReportDto> GetShiftReportAsync(DateOnly localDate)
    {
        // Fresh read-only context.
        await using var db = await _dbFactory.CreateDbContextAsync();
        // All shifts, disabled ones included, are handed to ProductionCalendar.Instances, which
        // turns them into dated instances for the day.
        var shifts = await db.Shifts.AsNoTracking().ToListAsync();
        // Settings supply the line name for the report header.
        var settings = await _oee.GetSettingsAsync();

        // The date is formatted as yyyy-MM-dd.
        var report = new ShiftReportDto
        {
            Date = localDate.ToString("yyyy-MM-dd"),
            LineName = settings.LineName
        };

        // A single "now" is used for every comparison below, so the in-progress flag and the
        // filters agree.
        var now = DateTime.UtcNow;
        // Instances for the single local date, with start and end in UTC.
        var instances = ProductionCalendar.Instances(shifts, localDate, localDate);
        // Shifts that have not started yet are left out; a shift that has started but not ended is
        // included and marked InProgress.
        foreach (var inst in instances.Where(i => i.StartUtc < now))
        {
            // OEE is computed per shift over its full window, even when it is still in progress.
            report.Shifts.Add(new ShiftOeeDto
            {
                ShiftName = inst.Shift.Name,
                CrewName = inst.Shift.CrewName,
                StartUtc = inst.StartUtc,
                EndUtc = inst.EndUtc,
                InProgress = inst.EndUtc > now,
                Oee = await _oee.ComputeRangeAsync(inst.StartUtc, inst.EndUtc)
            });
        }

        // Whole-day roll-up starting at the first shift instance (or local midnight).
        var dayStart = instances.Count > 0
            ? instances[0].StartUtc
            : TimeZoneInfo.ConvertTimeToUtc(
                DateTime.SpecifyKind(localDate.ToDateTime(TimeOnly.MinValue), DateTimeKind.Unspecified),
                ProductionCalendar.PlantZone);
        // A day that has not begun yet (a future date) returns the shift list with no Day and no
        // Pareto.
        if (dayStart < now)
        {
            // The roll-up window is 24 hours from dayStart, so a day whose first shift starts at
            // 06:00 runs to 06:00 the next day.
            report.Day = await _oee.ComputeRangeAsync(dayStart, dayStart.AddDays(1));
            // Reasons are loaded (seeding if empty) for the Pareto colours.
            var reasons = (await GetReasonsAsync()).ToDictionary(r => r.Code);
            // Pareto for the whole day, built from the day's OEE stops.
            report.Pareto = BuildPareto(report.Day, reasons);
        }

        // Returns the report with the shifts, plus the Day roll-up and Pareto when the day has
        // begun.
        return report;
    }

    // ---- batches / electronic records ----------------------------------------

    private static BatchDto Map(Batch b) => new()
    {
        Id = b.Id, BatchNumber = b.BatchNumber, OrderNumber = b.OrderNumber,
        ProductId = b.ProductId, ProductCode = b.ProductCode, ProductName = b.ProductName,
        IdealRatePerMin = b.IdealRatePerMin, TargetQuantity = b.TargetQuantity, LineName = b.LineName,
        Status = b.Status, StartUtc = b.StartUtc, EndUtc = b.EndUtc,
        StartedBy = b.StartedBy, EndedBy = b.EndedBy, ReviewedBy = b.ReviewedBy, ReviewedAtUtc = b.ReviewedAtUtc,
        Notes = b.Notes, EndNotes = b.EndNotes,
        TotalCount = b.TotalCount, RejectCount = b.RejectCount, GoodCount = b.GoodCount,
        RunMinutes = b.RunMinutes, DowntimeMinutes = b.DowntimeMinutes,
        Availability = b.Availability, Performance = b.Performance, Quality = b.Quality, Oee = b.Oee,
        Parameters = string.IsNullOrWhiteSpace(b.ParametersJson)
            ? new() : JsonSerializer.Deserialize<List<ParameterResultDto>>(b.ParametersJson, Json) ?? new(),
        RecordHash = b.RecordHash
    };

    /// <summary>
    /// Searches batches newest first.
    /// </summary>
    public async Task<List<BatchDto>> GetBatchesAsync(string? search, string? status, int take)
    {
        // Fresh read-only context.
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The query is built step by step; filters are added only when given.
        var q = db.Batches.AsNoTracking().AsQueryable();
        // A blank search adds no filter.
        if (!string.IsNullOrWhiteSpace(search))
        {
            // Trimmed search text.
            var s = search.Trim();
            // Substring match across batch number, order number and product code.
            q = q.Where(b => b.BatchNumber.Contains(s) || b.OrderNumber.Contains(s) || b.ProductCode.Contains(s));
        }
        // Status is an exact match, for example "Running" or "Released".
        if (!string.IsNullOrWhiteSpace(status)) q = q.Where(b => b.Status == status);
        // take is clamped into 1..500, so 0 returns one row and 10000 returns 500.
        var rows = await q.OrderByDescending(b => b.StartUtc).Take(Math.Clamp(take, 1, 500)).ToListAsync();
        // Mapped in memory because Map deserializes ParametersJson.
        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// Full batch detail: header, materials, signatures and, for a running batch when asked, live
    /// OEE and parameters.
    /// </summary>
    public async Task<BatchDto?> GetBatchAsync(long id, bool includeLive)
    {
        // Fresh read-only context; GetBatchAsync is also called per batch by TraceAsync.
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Unknown Id returns null rather than throwing.
        var b = await db.Batches.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        // Missing batch.
        if (b == null) return null;
        // Header mapped first; the stored parameters come from ParametersJson.
        var dto = Map(b);
        // Materials are listed in capture-time order.
        dto.Materials = await db.BatchMaterials.AsNoTracking()
            .Where(m => m.BatchId == id).OrderBy(m => m.CapturedAtUtc)
            .Select(m => new BatchMaterialDto
            {
                Id = m.Id, MaterialCode = m.MaterialCode, Description = m.Description,
                SupplierLot = m.SupplierLot, Quantity = m.Quantity, Unit = m.Unit,
                CapturedBy = m.CapturedBy, CapturedAtUtc = m.CapturedAtUtc
            }).ToListAsync();
        // Signatures store their record id as text, so the numeric id is converted before the
        // query.
        var idText = id.ToString();
        // Only signatures whose record type is "Batch" belong to this batch; ordered by signing
        // time.
        dto.Signatures = await db.ElectronicSignatures.AsNoTracking()
            .Where(s => s.RecordType == "Batch" && s.RecordId == idText)
            .OrderBy(s => s.SignedAtUtc)
            .Select(s => new SignatureDto
            {
                Meaning = s.Meaning, UserName = s.UserName, FullName = s.FullName,
                Reason = s.Reason, SignedAtUtc = s.SignedAtUtc, RecordHash = s.RecordHash
            }).ToListAsync();

        // Only running batches get live figures; ended batches show their frozen values.
        if (includeLive && b.Status == "Running")
        {
            // Live OEE from start to now. An ideal rate of 0 or less is passed as null instead of
            // the stored rate.
            dto.Live = await _oee.ComputeRangeAsync(b.StartUtc, DateTime.UtcNow,
                b.IdealRatePerMin > 0 ? b.IdealRatePerMin : null);
            // For a running batch, live parameters replace the stored ones from ParametersJson.
            dto.Parameters = await ComputeParametersAsync(db, b.ProductId, b.StartUtc, DateTime.UtcNow);
        }
        // Returns the assembled detail.
        return dto;
    }

    /// <summary>
    /// The newest running batch; StartBatchAsync checks that at most one is running.
    /// </summary>
    public async Task<BatchDto?> GetRunningBatchAsync()
    {
        // Fresh context for the lookup; GetBatchAsync opens its own.
        await using var db = await _dbFactory.CreateDbContextAsync();
        // A nullable projection lets "no running batch" come back as null instead of 0.
        var id = await db.Batches.AsNoTracking().Where(b => b.Status == "Running")
            .OrderByDescending(b => b.StartUtc).Select(b => (long?)b.Id).FirstOrDefaultAsync();
        // Loaded with live figures.
        return id == null ? null : await GetBatchAsync(id.Value, includeLive: true);
    }

    /// <summary>
    /// Opens a new running batch.
    /// </summary>
    public async Task<BatchDto> StartBatchAsync(BatchStartRequest req, string userId, string userName, string ip)
    {
        // The batch number is trimmed; null counts as empty.
        var number = (req.BatchNumber ?? "").Trim();
        // Rejected when empty.
        if (string.IsNullOrEmpty(number)) throw new ArgumentException("Batch / lot number is required.");

        // Fresh context for the checks and the insert.
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Batch numbers must be unique across all statuses, so a rejected lot number cannot be
        // reused.
        if (await db.Batches.AnyAsync(b => b.BatchNumber == number))
            throw new ArgumentException($"Batch '{number}' already exists. Lot numbers must be unique.");
        // A second batch cannot start while another is Running.
        var running = await db.Batches.FirstOrDefaultAsync(b => b.Status == "Running");
        // The message names the batch still running.
        if (running != null)
            throw new ArgumentException($"Batch '{running.BatchNumber}' is still running. End it before starting a new one.");

        // Settings give the fallback ideal rate and the line name.
        var settings = await _oee.GetSettingsAsync();
        // A missing or unknown ProductId leaves product null; the batch still starts, with empty
        // product fields.
        Product? product = req.ProductId is int pid
            ? await db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == pid)
            : null;

        // The product's code, name and rate are copied into the batch, so later product edits do
        // not change this batch's record.
        var b = new Batch
        {
            BatchNumber = number,
            OrderNumber = (req.OrderNumber ?? "").Trim(),
            ProductId = product?.Id,
            ProductCode = product?.Code ?? "",
            ProductName = product?.Name ?? "",
            IdealRatePerMin = product?.IdealRatePerMin ?? settings.IdealRatePerMin,
            TargetQuantity = Math.Max(0, req.TargetQuantity),
            LineName = settings.LineName,
            Status = "Running",
            StartUtc = DateTime.UtcNow,
            StartedBy = userName,
            Notes = (req.Notes ?? "").Trim()
        };
        // The batch is staged for insert.
        db.Batches.Add(b);
        // Saved before auditing so b.Id is assigned.
        await db.SaveChangesAsync();

        // The audit has no old value; the new value summarizes lot, order, product and target.
        await _audit.LogAsync(userId, userName, "Batch Started", "Production", "Batch", b.Id.ToString(), null,
            $"lot {b.BatchNumber}, order {b.OrderNumber}, product {b.ProductCode}, target {b.TargetQuantity}", ip);
        // Returns the mapped batch.
        return Map(b);
    }

    /// <summary>
    /// Ends a running batch and freezes its figures and hash.
    /// </summary>
    public async Task<BatchDto> EndBatchAsync(long id, BatchEndRequest req, string userId, string userName, string ip)
    {
        // Tracked load, because the batch is updated twice below.
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Unknown Id throws.
        var b = await db.Batches.FirstOrDefaultAsync(x => x.Id == id)
            ?? throw new ArgumentException("Batch not found.");
        // Only a Running batch can be ended, so an ended batch cannot be ended twice.
        if (b.Status != "Running") throw new ArgumentException($"Batch '{b.BatchNumber}' is not running ({b.Status}).");

        // End time is the server clock at this call.
        b.EndUtc = DateTime.UtcNow;
        // The caller is recorded as the user who ended the batch.
        b.EndedBy = userName;
        // Null end notes become an empty string.
        b.EndNotes = (req.Notes ?? "").Trim();
        // Abort selects Aborted, otherwise Completed; both can later be reviewed.
        b.Status = req.Abort ? "Aborted" : "Completed";

        // Freeze the calculated figures into the record — so the batch report is immutable
        // even though the underlying ProcessCount channel keeps growing afterwards.
        var oee = await _oee.ComputeRangeAsync(b.StartUtc, b.EndUtc.Value, b.IdealRatePerMin > 0 ? b.IdealRatePerMin : null);
        // Counts copied from the OEE result.
        b.TotalCount = oee.TotalCount; b.RejectCount = oee.RejectCount; b.GoodCount = oee.GoodCount;
        // RunMinutes takes operating minutes; DowntimeMinutes takes only unplanned stop minutes.
        b.RunMinutes = oee.OperatingMinutes; b.DowntimeMinutes = oee.UnplannedStopMinutes;
        // Ratios copied as computed.
        b.Availability = oee.Availability; b.Performance = oee.Performance; b.Quality = oee.Quality; b.Oee = oee.Oee;

        // Parameters are computed over the same start-to-end window.
        var parameters = await ComputeParametersAsync(db, b.ProductId, b.StartUtc, b.EndUtc.Value);
        // Stored as camelCase JSON; this string goes into the canonical record as is.
        b.ParametersJson = JsonSerializer.Serialize(parameters, Json);
        // First save: status, figures and parameters.
        await db.SaveChangesAsync();

        // Evidence hash over the canonical record (figures + params + materials).
        var materials = await MaterialsOf(db, b.Id);
        // The hash is built from the entity's current in-memory values, so it covers the figures
        // set above.
        b.RecordHash = Hash(CanonicalRecord(b, materials));
        // Second save stores only the hash.
        await db.SaveChangesAsync();

        // The audit note shows the first 16 hex characters of the 64-character hash.
        await _audit.LogAsync(userId, userName, req.Abort ? "Batch Aborted" : "Batch Completed", "Production",
            "Batch", b.Id.ToString(), "Running", b.Status, ip,
            $"lot {b.BatchNumber}: total {b.TotalCount}, good {b.GoodCount}, rejects {b.RejectCount}, OEE {b.Oee:P1}; record SHA-256 {b.RecordHash[..16]}…");
        // Returns the mapped batch with frozen figures and hash.
        return Map(b);
    }

    /// <summary>
    /// Review moves an ended batch to Released (approve) or Rejected.
    /// </summary>
    public async Task<BatchDto> ReviewBatchAsync(long id, BatchReviewRequest req, string userId, string userName, string ip)
    {
        // Fresh tracked context.
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Unknown Id throws.
        var b = await db.Batches.FirstOrDefaultAsync(x => x.Id == id)
            ?? throw new ArgumentException("Batch not found.");
        // Running batches and already reviewed ones are refused, so a batch is reviewed once.
        if (b.Status is not ("Completed" or "Aborted"))
            throw new ArgumentException($"Only completed or aborted batches can be reviewed (status: {b.Status}).");

        // The previous status is kept for the audit's old value.
        var old = b.Status;
        // Approve gives Released; otherwise Rejected.
        b.Status = req.Approve ? "Released" : "Rejected";
        // The reviewer is the calling user.
        b.ReviewedBy = userName;
        // Review time is the server clock.
        b.ReviewedAtUtc = DateTime.UtcNow;
        // Status and reviewer are not part of the canonical record, so the stored hash still
        // matches.
        await db.SaveChangesAsync();

        // The reviewer's comment appears only in the audit note.
        await _audit.LogAsync(userId, userName, req.Approve ? "Batch Released" : "Batch Rejected",
            "Production", "Batch", b.Id.ToString(), old, b.Status, ip, "lot " + b.BatchNumber + ": " + req.Comment);
        // Returns the mapped batch.
        return Map(b);
    }

    /// <summary>
    /// Records a material lot used by a batch.
    /// </summary>
    public async Task<BatchMaterialDto> AddMaterialAsync(long batchId, BatchMaterialDto dto, string userName)
    {
        // Both material code and supplier lot are required, because TraceAsync searches by
        // supplier lot.
        if (string.IsNullOrWhiteSpace(dto.MaterialCode) || string.IsNullOrWhiteSpace(dto.SupplierLot))
            throw new ArgumentException("Material code and supplier lot are required.");

        // Fresh context.
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Only the status is needed; an unknown batch throws.
        var status = (await db.Batches.AsNoTracking().FirstOrDefaultAsync(x => x.Id == batchId))?.Status
            ?? throw new ArgumentException("Batch not found.");
        // Materials are refused once the batch is Released or Rejected; Running, Completed and
        // Aborted batches still accept them.
        if (status is "Released" or "Rejected")
            throw new ArgumentException("The batch record is closed (reviewed).");

        // Text fields are trimmed; null description and unit become empty strings.
        var m = new BatchMaterial
        {
            BatchId = batchId, MaterialCode = dto.MaterialCode.Trim(),
            Description = dto.Description?.Trim() ?? "", SupplierLot = dto.SupplierLot.Trim(),
            Quantity = dto.Quantity, Unit = dto.Unit?.Trim() ?? "",
            CapturedBy = userName, CapturedAtUtc = DateTime.UtcNow
        };
        // The material is staged for insert.
        db.BatchMaterials.Add(m);
        // Saved so m.Id is assigned before auditing.
        await db.SaveChangesAsync();
        // Materials are part of the frozen record hash — adding one after close is refused above.
        await _audit.LogAsync("", userName, "Batch Material Recorded", "Production", "Batch", batchId.ToString(), null,
            $"{m.MaterialCode} lot {m.SupplierLot} qty {m.Quantity} {m.Unit}");
        // The dto is returned with the server-side Id, user and capture time.
        dto.Id = m.Id; dto.CapturedBy = userName; dto.CapturedAtUtc = m.CapturedAtUtc;
        // Returns the filled dto.
        return dto;
    }

    /// <summary>Material traceability by batch number or supplier lot.</summary>
    public async Task<TraceResultDto> TraceAsync(string lot)
    {
        // Null or whitespace input gives an empty result without a query.
        lot = (lot ?? "").Trim();
        // The result echoes the trimmed query.
        var res = new TraceResultDto { Query = lot };
        // Empty query returns no batches.
        if (lot.Length == 0) return res;

        // Fresh context for the id search.
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The lot matches either a batch number or a captured material lot.
        var ids = await db.Batches.AsNoTracking().Where(b => b.BatchNumber == lot).Select(b => b.Id)
            .Union(db.BatchMaterials.AsNoTracking().Where(m => m.SupplierLot == lot).Select(m => m.BatchId))
            .Distinct().Take(200).ToListAsync();
        // Each batch is loaded through GetBatchAsync, which opens its own context, without live
        // figures.
        foreach (var id in ids)
        {
            // A batch removed since the id query comes back null and is skipped.
            var b = await GetBatchAsync(id, includeLive: false);
            // Found batches are added to the result.
            if (b != null) res.Batches.Add(b);
        }
        // Newest first.
        res.Batches = res.Batches.OrderByDescending(b => b.StartUtc).ToList();
        // Returns the trace result.
        return res;
    }

    /// <summary>The canonical record text + its SHA-256 (shown on the report so the
    /// figures are independently verifiable by anyone holding the batch data).</summary>
    public async Task<(string Canonical, string Hash)> GetBatchRecordAsync(long id)
    {
        // Recomputed from the data as stored now; comparing the result with the batch's RecordHash
        // shows whether the frozen fields or materials changed.
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Unknown Id throws.
        var b = await db.Batches.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id)
            ?? throw new ArgumentException("Batch not found.");
        // Materials come from the same helper used when the hash was first taken, so ordering
        // matches.
        var canonical = CanonicalRecord(b, await MaterialsOf(db, id));
        // The hash is recomputed here, not read from the batch.
        return (canonical, Hash(canonical));
    }

    /// <summary>
    /// Stores the signature exactly as given; RecordType and RecordId must match the "Batch"/id
    /// form that GetBatchAsync queries for it to be listed.
    /// </summary>
    public async Task AddSignatureAsync(ElectronicSignature sig)
    {
        // Fresh context.
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Staged for insert.
        db.ElectronicSignatures.Add(sig);
        // No audit entry is written here.
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Ordered by Id; changing this order would change the canonical text and so the hash.
    /// </summary>
    private static Task<List<BatchMaterial>> MaterialsOf(AppDbContext db, long batchId) =>
        db.BatchMaterials.AsNoTracking().Where(m => m.BatchId == batchId).OrderBy(m => m.Id).ToListAsync();

    /// <summary>The exact text the record hash is computed over — stable so verification
    /// can recompute it later. Includes every material lot, in capture order.</summary>
    private static string CanonicalRecord(Batch b, List<BatchMaterial> materials) =>
        JsonSerializer.Serialize(new
        {
            b.Id, b.BatchNumber, b.OrderNumber, b.ProductCode, b.ProductName,
            b.IdealRatePerMin, b.TargetQuantity, b.LineName,
            Start = b.StartUtc.ToString("O"), End = b.EndUtc?.ToString("O"),
            b.StartedBy, b.EndedBy, b.Notes, b.EndNotes,
            b.TotalCount, b.GoodCount, b.RejectCount, b.RunMinutes, b.DowntimeMinutes,
            b.Availability, b.Performance, b.Quality, b.Oee,
            b.ParametersJson,
            Materials = materials.Select(m => new { m.MaterialCode, m.SupplierLot, m.Quantity, m.Unit, m.CapturedBy, CapturedAt = m.CapturedAtUtc.ToString("O") })
        });

    /// <summary>
    /// Output is 64 upper-case hex characters from the SHA-256 of the UTF-8 text.
    /// </summary>
    private static string Hash(string s) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(s)));

    /// <summary>Min/max/TWA and spec compliance of each critical parameter over a batch's
    /// window. Time-weighted average is what a CoA-style report uses: the analog is
    /// held as a step function between historian samples.</summary>
    private async Task<List<ParameterResultDto>> ComputeParametersAsync(AppDbContext db, int? productId, DateTime fromUtc, DateTime toUtc)
    {
        // Enabled parameters that apply to every product (ProductId null) plus those for this
        // product; a batch with no product gets only the general ones.
        var crits = await db.CriticalParameters.AsNoTracking()
            .Where(p => p.Enabled && (p.ProductId == null || p.ProductId == productId))
            .OrderBy(p => p.Tag).ToListAsync();

        // One result per matching parameter, in tag order.
        var results = new List<ParameterResultDto>();
        // Each parameter is processed on its own.
        foreach (var c in crits)
        {
            // A tag name may resolve to several references, for example deleted and current ones;
            // their samples are read together.
            var refs = await _tags.FindAsync(c.Tag);
            // An unknown tag gives no rows, so Samples is 0 and Pass is false.
            var rows = refs.Count == 0 ? new List<HistoryRow>()
                : await _store.ReadSeriesAsync(refs.Select(t => t.Id).ToList(),
                    HistorianDb.ToMs(fromUtc), HistorianDb.ToMs(toUtc));
            // A sample is held at most for the tag's gap threshold (never less than 5 minutes).
            var gap = Math.Max(300, OeeService.GapSecondsFor(refs.FirstOrDefault(t => !t.Deleted) ?? refs.FirstOrDefault()));
            // Samples that hold a null value are kept; they still end the duration of the sample
            // before them.
            var samples = rows.Select(x => new { Timestamp = HistorianDb.FromMs(x.Ts), Value = x.Value }).ToList();
            // Only non-null values count toward Samples, Min and Max.
            var numeric = samples.Where(x => x.Value.HasValue).Select(x => new { x.Timestamp, Value = x.Value!.Value }).ToList();

            // Limits and formatting are copied from the parameter.
            var r = new ParameterResultDto
            {
                Tag = c.Tag, Label = c.Label, IsCcp = c.IsCcp,
                SpecLow = c.SpecLow, SpecHigh = c.SpecHigh, Decimals = c.Decimals,
                Samples = numeric.Count
            };
            // With no numeric samples, the statistics keep their defaults.
            if (numeric.Count > 0)
            {
                // Raw extremes, not time-weighted.
                r.Min = numeric.Min(x => x.Value);
                // Maximum of the numeric values.
                r.Max = numeric.Max(x => x.Value);

                // Running sums for the time-weighted average.
                double weighted = 0, weight = 0;
                // Tracks whether the previous numeric sample was out of spec, so a run of
                // out-of-spec samples counts as one excursion.
                bool prevOut = false;
                // Walks all samples, including null ones.
                for (int i = 0; i < samples.Count; i++)
                {
                    // Null samples add no time and leave prevOut unchanged.
                    if (samples[i].Value == null) continue;
                    // The sample's value.
                    var v = samples[i].Value!.Value;
                    // The last sample is held until the end of the window.
                    var next = i + 1 < samples.Count ? samples[i + 1].Timestamp : toUtc;
                    // The hold is clamped into [0, gap]; a sample 2 hours before the next one with
                    // a 300 s gap counts for 300 s.
                    var dur = Math.Min(Math.Max(0, (next - samples[i].Timestamp).TotalSeconds), gap);
                    // Example: 10 held for 60 s and 20 held for 60 s give 1800 / 120 = 15.
                    weighted += v * dur; weight += dur;

                    // A null limit imposes no bound on its side; values equal to a limit are in
                    // spec.
                    var outOfSpec = (c.SpecLow != null && v < c.SpecLow) || (c.SpecHigh != null && v > c.SpecHigh);
                    // Out-of-spec time accumulates here.
                    if (outOfSpec)
                    {
                        // Counts seconds out of spec.
                        r.SecondsOutOfSpec += dur;
                        // A new excursion is counted only when entering out-of-spec from in-spec
                        // or from the start.
                        if (!prevOut) r.Excursions++;
                    }
                    else r.SecondsInSpec += dur;
                    // Remembered for the next numeric sample.
                    prevOut = outOfSpec;
                }
                // If every hold was zero seconds, the plain mean is used instead.
                r.TimeWeightedAvg = weight > 0 ? weighted / weight : numeric.Average(x => x.Value);
                // Rounded to whole seconds.
                r.SecondsInSpec = Math.Round(r.SecondsInSpec);
                // Same rounding.
                r.SecondsOutOfSpec = Math.Round(r.SecondsOutOfSpec);
            }
            // Pass needs at least one sample and no excursions.
            r.Pass = r.Samples > 0 && r.Excursions == 0;
            // Added in tag order.
            results.Add(r);
        }
        // Returns one result per parameter.
        return results;
    }

    // ---- master-data import --------------------------------------------------

    public async Task<(int Created, int Updated)> ImportMasterDataAsync(
        List<DowntimeReasonDto> reasons, List<ShiftDto> shifts, List<ProductDto> products,
        bool overwrite, string userId, string userName, string ip)
    {
        // Counters returned to the caller.
        int created = 0, updated = 0;
        // One context and one SaveChanges at the end, so the whole import commits or fails
        // together.
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Entries with blank codes are skipped without being counted.
        foreach (var r in reasons.Where(r => !string.IsNullOrWhiteSpace(r.Code)))
        {
            // Matched on the trimmed, upper-cased code, as SaveReasonAsync stores codes.
            var code = r.Code.Trim().ToUpperInvariant();
            // The database is queried, not pending inserts, so a code repeated within the same
            // import is not matched against an earlier entry.
            var e = await db.DowntimeReasons.FirstOrDefaultAsync(x => x.Code == code);
            // Without overwrite, existing rows are left untouched and not counted.
            if (e != null && !overwrite) continue;
            // A new row gets the normalized code.
            if (e == null) { e = db.DowntimeReasons.Add(new DowntimeReason { Code = code }).Entity; created++; }
            else updated++;
            // Fields are copied without trimming or validation.
            e.Name = r.Name; e.Category = r.Category; e.IsPlanned = r.IsPlanned;
            // Display fields copied.
            e.Color = r.Color; e.SortOrder = r.SortOrder; e.Enabled = r.Enabled;
            // Stamped.
            e.UpdatedAt = DateTime.UtcNow;
        }

        // Shifts are matched by exact name, untrimmed.
        foreach (var s in shifts.Where(s => !string.IsNullOrWhiteSpace(s.Name)))
        {
            // Exact name lookup.
            var e = await db.Shifts.FirstOrDefaultAsync(x => x.Name == s.Name);
            // Existing shift kept when overwrite is false.
            if (e != null && !overwrite) continue;
            // New shift created under the imported name.
            if (e == null) { e = db.Shifts.Add(new Shift { Name = s.Name }).Entity; created++; }
            else updated++;
            // CrewName and times are copied without TryParseTime validation.
            e.CrewName = s.CrewName;
            // Times copied as given.
            e.StartTime = s.StartTime; e.EndTime = s.EndTime;
            // Same seven-bit mask as SaveShiftAsync.
            e.DaysMask = s.DaysMask & 0x7F;
            // Breaks are stored without the offset and duration filter SaveShiftAsync applies.
            e.BreaksJson = ProductionCalendar.SerializeBreaks(s.Breaks);
            // Flag copied.
            e.Enabled = s.Enabled;
            // Stamped.
            e.UpdatedAt = DateTime.UtcNow;
        }

        // Products are matched by exact, untrimmed code.
        foreach (var p in products.Where(p => !string.IsNullOrWhiteSpace(p.Code)))
        {
            // Exact code lookup.
            var e = await db.Products.FirstOrDefaultAsync(x => x.Code == p.Code);
            // Existing product kept when overwrite is false.
            if (e != null && !overwrite) continue;
            // New product created with the imported code.
            if (e == null) { e = db.Products.Add(new Product { Code = p.Code }).Entity; created++; }
            else updated++;
            e.Name = p.Name; e.Format = p.Format;
            // An ideal rate of 0 or less becomes 60 instead of being rejected.
            e.IdealRatePerMin = p.IdealRatePerMin > 0 ? p.IdealRatePerMin : 60;
            // Unit is copied without the "pcs" default used by SaveProductAsync.
            e.Unit = p.Unit; e.Enabled = p.Enabled;
            // Stamped.
            e.UpdatedAt = DateTime.UtcNow;
        }

        // Commits every insert and update together.
        await db.SaveChangesAsync();
        // Created and updated counts; skipped entries are in neither.
        return (created, updated);
    }
}
