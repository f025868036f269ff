using System.Globalization;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Historian;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Controllers;

/// <summary>
/// The HMI's replacement for "where's the paper chart?".
///
/// **Saved views** are named bundles of pens in an area, the focus tag, a range and limits, and
/// whether the comparison ghost is on. The HMI opens the one marked as the area's default when
/// the trend appears, so an operator lands on boiler T1's pens rather than an arbitrary tag --
/// on a plant the chart lives on the operator station and everything else is three menus deeper.
/// A view is yours unless you share it; sharing is the unit of knowledge -- "this is how to spot
/// a sensor going bad on this boiler", or Core's week-ago capture cycle.
///
/// <b>Annotations</b> are the marks an operator puts on the timeline at the moment something
/// happened -- "compressor tripped 12:04" -- so the next person to look finds a story, not an
/// unexplained dip. They are time-ranged, tagged, and attributed; they live in their own small
/// table rather than the history, so a long outage's worth of notes never slows a trend query.
///
/// **Export** is CSV of the pens' raw samples over a window, one column per tag: the thing you
/// open in Excel when the regulator wants "the discharge pressure, that morning, in a
/// spreadsheet", without anyone restarting a server to do it.
/// </summary>
[ApiController]
[Route("api/trends")]
[Authorize]
[RuntimeOperation]
public class TrendsController : ControllerBase
{
    // The widest the chart reads. Eight pens is already more per-axis than the eye can follow on
    // one plot, and every pen is a tag read per page load.
    internal const int MaxPens = 8;

    // CSV is for a spreadsheet, not for base_history: a window that would return more rows than a
    // human (or Excel) wants is asking the wrong question. Trim the window and say so.
    internal const int MaxExportRows = 200_000;

    // The comparison intervals the chart offers. Anything else stored in the column was written by
    // someone poking the API -- read it as "off" rather than failing the whole view.
    private static readonly string[] CompareModes = ["off", "prev", "day", "week"];

    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IAuditLogService _audit;
    private readonly HistorianStore _store;
    private readonly TagDirectory _tags;

    public TrendsController(IDbContextFactory<AppDbContext> dbFactory, IAuditLogService audit,
        HistorianStore store, TagDirectory tags)
    {
        _dbFactory = dbFactory;
        _audit = audit;
        _store = store;
        _tags = tags;
    }

    private string UserId => User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier) ?? "";
    private string UserName => User.Identity?.Name ?? "Unknown";
    private bool IsAdmin => User.IsInRole("Admin");

    // Operators and up build the screens everyone watches; a Viewer arranges their own and shares
    // read-only, which is exactly the station they're sitting at.
    private bool CanShare => User.IsInRole("Admin") || User.IsInRole("Operator");

    #region Saved views

    /// <summary>
    /// Everything this user can open: their own, plus everyone's that are shared, ordered by
    /// area and then by name.
    /// </summary>
    [HttpGet("views")]
    public async Task<ActionResult<ApiResponse<List<TrendViewDto>>>> Views()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var me = UserId;
        var list = await db.TrendViews.AsNoTracking()
            .Where(v => v.OwnerUserId == me || v.Shared)
            .OrderBy(v => v.Area)
            .ThenBy(v => v.Name)
            .ToListAsync();
        return Ok(ApiResponse<List<TrendViewDto>>.Ok(list.Select(ToDto).ToList(), "Success"));
    }

    [HttpPost("views")]
    public Task<ActionResult<ApiResponse<TrendViewDto>>> CreateView([FromBody] TrendViewDto dto)
        => SaveView(null, dto);

    [HttpPut("views/{id:int}")]
    public Task<ActionResult<ApiResponse<TrendViewDto>>> UpdateView(int id, [FromBody] TrendViewDto dto)
        => SaveView(id, dto);

    private async Task<ActionResult<ApiResponse<TrendViewDto>>> SaveView(int? id, TrendViewDto dto)
    {
        var problem = ValidateView(dto);
        if (problem != null) return Ok(ApiResponse<TrendViewDto>.Fail(problem));

        if (dto.Shared && !CanShare)
            return Ok(ApiResponse<TrendViewDto>.Fail("Only Operators and Admins can share a view."));

        await using var db = await _dbFactory.CreateDbContextAsync();

        TrendView v;
        if (id.HasValue)
        {
            v = await db.TrendViews.FindAsync(id.Value);
            if (v == null) return NotFound(ApiResponse<TrendViewDto>.Fail("View not found."));
            // Mine, or — for a shared one — an Admin's. An Operator's shared trend is theirs.
            if (!CanEdit(v)) return StatusCode(403, ApiResponse<TrendViewDto>.Fail("Only the owner or an Admin can change this view."));
        }
        else
        {
            v = new TrendView { OwnerUserId = UserId, OwnerName = UserName };
            db.TrendViews.Add(v);
        }

        var name = dto.Name.Trim();
        var owner = v.OwnerUserId;
        if (await db.TrendViews.AnyAsync(x => x.Id != v.Id && x.OwnerUserId == owner && x.Name == name))
            // Rewriting your own "Core" because the operator wants "Core " back would be a quiet
            // overwrite of something they may have forgotten existed.
            return Ok(ApiResponse<TrendViewDto>.Fail("You already have a view with that name."));

        v.Name = name;
        v.Area = dto.Area.Trim();
        v.Shared = dto.Shared;
        // Distinct, case-insensitive: a pen is named once however it was typed on the save.
        v.PensJson = JsonSerializer.Serialize(
            dto.Pens.Select(p => p.Trim()).Where(p => p.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).Take(MaxPens).ToList());
        v.FocusTag = dto.FocusTag.Trim();
        v.RangeMinutes = Math.Clamp(dto.RangeMinutes, 1, 576_000);
        v.LowLimit = dto.LowLimit;
        v.HighLimit = dto.HighLimit;
        // Only an interval the chart offers survives a save: anything else would ask for a window
        // that can't be lined up, and a ghost all over nothing is indistinguishable from "off".
        v.Compare = CompareModes.Contains(dto.Compare) ? dto.Compare : "off";
        v.UpdatedAt = DateTime.UtcNow;

        if (v.OwnerUserId == UserId)
        {
            // The area's entry point, which is why demoting the others sits next to setting this:
            // an area with two defaults is an area with none, decided by whichever ran second.
            v.IsDefault = dto.IsDefault;
            if (dto.IsDefault)
                foreach (var other in await db.TrendViews.Where(x => x.OwnerUserId == owner && x.Id != v.Id && x.IsDefault).ToListAsync())
                    other.IsDefault = false;
        }

        await db.SaveChangesAsync();

        // Only publishing something is a recordable change. Editing your own private layout is
        // not audit-worthy, and auditing keystrokes would bury the entries that are.
        if (v.Shared)
            await _audit.LogAsync(UserId, UserName,
                id.HasValue ? "Trend View Updated" : "Trend View Shared", "Config", "TrendView", v.Id.ToString(),
                details: $"{v.Area}/{v.Name}: {string.Join(", ", dto.Pens)}", ip: HttpContext.Connection.RemoteIpAddress?.ToString());

        return Ok(ApiResponse<TrendViewDto>.Ok(ToDto(v), "View saved."));
    }

    // The rules the HMI's "Save view" has to satisfy, without a controller, a database or an
    // HTTP pipeline to stand one up.
    internal static string? ValidateView(TrendViewDto dto)
    {
        if (string.IsNullOrWhiteSpace(dto.Name)) return "Give the view a name.";
        if (dto.Name.Trim().Length > 100 || dto.Area.Trim().Length > 100) return "Names and areas are up to 100 characters.";
        if (dto.Pens.Count(p => !string.IsNullOrWhiteSpace(p)) == 0) return "A view needs at least one pen.";
        if (dto.Pens.Count > MaxPens) return $"A view has at most {MaxPens} pens.";
        if (dto.LowLimit.HasValue && dto.HighLimit.HasValue && dto.LowLimit.Value >= dto.HighLimit.Value)
            return "The low limit must be below the high limit.";
        return null;
    }

    [HttpDelete("views/{id:int}")]
    public async Task<ActionResult<ApiResponse>> DeleteView(int id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var v = await db.TrendViews.FindAsync(id);
        if (v == null) return NotFound(ApiResponse.Fail("View not found."));
        if (!CanEdit(v)) return StatusCode(403, ApiResponse.Fail("Only the owner or an Admin can delete this view."));

        db.TrendViews.Remove(v);
        await db.SaveChangesAsync();
        if (v.Shared)
            await _audit.LogAsync(UserId, UserName, "Trend View Deleted", "Config", "TrendView", id.ToString(),
                details: v.Area + "/" + v.Name, ip: HttpContext.Connection.RemoteIpAddress?.ToString());

        return Ok(ApiResponse.Ok("View deleted."));
    }

    /// <summary>Whose edit a stored view allows.</summary>
    private bool CanEdit(TrendView v)
        => v.OwnerUserId == UserId || (v.Shared && IsAdmin);

    private TrendViewDto ToDto(TrendView v) => new()
    {
        Id = v.Id,
        Name = v.Name,
        Area = v.Area,
        Shared = v.Shared,
        // Only meaningful for your own: one default per user *per area*, and comparing owner ids
        // welds the flag to the row rather than trusting what was sent back.
        IsDefault = v.IsDefault && v.OwnerUserId == UserId,
        Pens = JsonSerializer.Deserialize<List<string>>(v.PensJson) ?? new(),
        FocusTag = v.FocusTag,
        RangeMinutes = v.RangeMinutes,
        LowLimit = v.LowLimit,
        HighLimit = v.HighLimit,
        Compare = v.Compare,
        OwnerName = v.OwnerName,
        Mine = v.OwnerUserId == UserId,
        CanEdit = CanEdit(v)
    };

    #endregion

    #region Annotations

    /// <summary>
    /// One window's notes. The HMI draws them as a second strip between the timeline and the plot,
    /// because a mark that competes with the traces is a mark that stops being read; the tag, when
    /// there is one, is how a pen says "this is about me".
    /// </summary>
    [HttpGet("annotations")]
    public async Task<ActionResult<ApiResponse<List<TrendAnnotationDto>>>> Annotations(
        [FromQuery] DateTime from, [FromQuery] DateTime to, [FromQuery] string tags)
    {
        var f = from.ToUniversalTime();
        var t = to.ToUniversalTime();
        var wanted = (tags ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        await using var db = await _dbFactory.CreateDbContextAsync();
        var rows = await db.TrendAnnotations.AsNoTracking()
            .Where(a => a.AtUtc >= f && a.AtUtc <= t)
            .OrderBy(a => a.AtUtc)
            .Take(500) // A chart with five hundred flags is five hundred flags nobody reads.
            .ToListAsync();

        // Notes on the tags that are shown, plus those on the plant as a whole (no tag).
        return Ok(ApiResponse<List<TrendAnnotationDto>>.Ok(rows
            .Where(a => a.Tag.Length == 0 || wanted.Contains(a.Tag, StringComparer.OrdinalIgnoreCase))
            .Select(a => new TrendAnnotationDto
            {
                Id = a.Id,
                AtUtc = DateTime.SpecifyKind(a.AtUtc, DateTimeKind.Utc),
                Tag = a.Tag,
                Text = a.Text,
                UserName = a.UserName,
                CreatedAt = DateTime.SpecifyKind(a.CreatedAt, DateTimeKind.Utc),
                // Either you wrote it, or you're allowed to correct the record.
                CanDelete = a.UserId == UserId || IsAdmin
            })
            .ToList(), "Success"));
    }

    [HttpPost("annotations")]
    public async Task<ActionResult<ApiResponse<TrendAnnotationDto>>> Annotate([FromBody] TrendAnnotationDto dto)
    {
        var text = (dto.Text ?? "").Trim();
        if (text.Length == 0) return Ok(ApiResponse<TrendAnnotationDto>.Fail("Write the note."));
        if (text.Length > 500) return Ok(ApiResponse<TrendAnnotationDto>.Fail("Notes are up to 500 characters."));

        var at = dto.AtUtc.ToUniversalTime();
        if (at > DateTime.UtcNow.AddMinutes(5)) return Ok(ApiResponse<TrendAnnotationDto>.Fail("Notes can't be placed in the future."));

        // A note on a tag that doesn't exist points at nothing -- and a stray typo would look like
        // a real marker. A note with no tag is a plant-wide one.
        var tag = (dto.Tag ?? "").Trim();
        if (tag.Length > 0 && await _tags.CurrentAsync(tag) == null)
            return Ok(ApiResponse<TrendAnnotationDto>.Fail($"Unknown tag '{tag}'."));

        await using var db = await _dbFactory.CreateDbContextAsync();
        var a = new TrendAnnotation { AtUtc = at, Tag = tag, Text = text, UserId = UserId, UserName = UserName };
        db.TrendAnnotations.Add(a);
        await db.SaveChangesAsync();

        // Who marked the plot, when, and about what, is the record of how the day was understood
        // while the plant was running.
        await _audit.LogAsync(UserId, UserName, "Trend Note Added", "Operation", "TrendAnnotation", a.Id.ToString(),
            details: $"{at.ToLocalTime():yyyy-MM-dd HH:mm:ss}{(tag.Length > 0 ? $" [{tag}]" : "")}: {text}",
            ip: HttpContext.Connection.RemoteIpAddress?.ToString());

        return Ok(ApiResponse<TrendAnnotationDto>.Ok(new TrendAnnotationDto
        {
            Id = a.Id,
            AtUtc = at,
            Tag = tag,
            Text = text,
            UserName = a.UserName,
            CreatedAt = a.CreatedAt,
            CanDelete = true
        }, "Note added."));
    }

    [HttpDelete("annotations/{id:long}")]
    public async Task<ActionResult<ApiResponse>> DeleteAnnotation(long id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var a = await db.TrendAnnotations.FindAsync(id);
        if (a == null) return NotFound(ApiResponse.Fail("Note not found."));
        if (a.UserId != UserId && !IsAdmin) return StatusCode(403, ApiResponse.Fail("Only the author or an Admin can delete this note."));

        db.TrendAnnotations.Remove(a);
        await db.SaveChangesAsync();
        await _audit.LogAsync(UserId, UserName, "Trend Note Deleted", "Operation", "TrendAnnotation", id.ToString(),
            details: "by " + a.UserName + ": " + a.Text, ip: HttpContext.Connection.RemoteIpAddress?.ToString());
        return Ok(ApiResponse.Ok("Note deleted."));
    }

    #endregion

    #region Export

    /// <summary>
    /// The pens over a window as CSV, one column per tag.
    /// Raw samples rather than buckets: "send me that morning in a spreadsheet" is a question
    /// about what the instrument said, not what an average of it did.
    /// </summary>
    [HttpGet("export")]
    public async Task<IActionResult> Export([FromQuery] string tags, [FromQuery] DateTime from, [FromQuery] DateTime to,
        CancellationToken ct)
    {
        var wanted = (tags ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(MaxPens).ToList();
        if (wanted.Count == 0) return BadRequest("At least one tag is required.");

        var a = new DateTimeOffset(from.ToUniversalTime()).ToUnixTimeMilliseconds();
        var b = new DateTimeOffset(to.ToUniversalTime()).ToUnixTimeMilliseconds();
        if (b <= a) return BadRequest("The window is empty.");

        // Each tag name can be several tags' name: a replaced instrument keeps its row under a
        // new id, and a spreadsheet column per id is "why are there two Discharge P columns".
        // Rows are then the union of the timestamps the named tags have.
        var columns = new List<(string Name, string Unit, HashSet<int> Ids)>();
        foreach (var name in wanted)
        {
            var refs = await _tags.FindAsync(name);
            if (refs.Count == 0) continue;
            columns.Add((refs.FirstOrDefault(r => !r.Deleted)?.Name ?? refs[0].Name,
                         refs.FirstOrDefault(r => !r.Deleted)?.Unit ?? "",
                         refs.Select(r => r.Id).ToHashSet()));
        }

        // One row per timestamp, one column per tag.
        var rows = await _store.ReadRawAsync(
            columns.SelectMany(c => c.Ids).ToList(), a, b, offset: 0,
            limit: MaxExportRows * Math.Max(1, columns.Count) + 1, ct: ct);

        var csv = BuildCsv(columns, rows, TimeZoneInfo.Local, out var truncated);

        // Data that left the building: who pulled which pens, over what window.
        await _audit.LogAsync(UserId, UserName, "Trend Data Exported", "Report", details:
            $"{string.Join(", ", columns.Select(c => c.Name))}: {from:yyyy-MM-dd HH:mm} to {to:yyyy-MM-dd HH:mm}"
            + (truncated ? " (truncated)" : ""),
            ip: HttpContext.Connection.RemoteIpAddress?.ToString());

        // A BOM, so Excel opens it as UTF-8 rather than guessing the code page of a tag description.
        return File(Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(csv)).ToArray(), "text/csv",
            $"trend_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
    }

    /// <summary>
    /// The export's body. One column per named tag (all of its ids share it), one row per
    /// timestamp that any of them reported.
    /// </summary>
    internal static string BuildCsv(IReadOnlyList<(string Name, string Unit, HashSet<int> Ids)> columns,
        IEnumerable<HistoryRow> rows, TimeZoneInfo zone, out bool truncated)
    {
        var ids = new Dictionary<int, int>();
        for (int c = 0; c < columns.Count; c++) foreach (var id in columns[c].Ids) ids[id] = c;

        var utcOffset = zone.GetUtcOffset(DateTime.UtcNow);
        var csv = new StringBuilder($"Time (UTC{(utcOffset < TimeSpan.Zero ? "-" : "+")}{utcOffset:hh\\:mm})");
        foreach (var c in columns)
            csv.Append(',').Append(Csv(string.IsNullOrEmpty(c.Unit) ? c.Name : $"{c.Name} [{c.Unit}]"));
        csv.Append("\r\n");

        truncated = false;
        int written = 0;
        foreach (var byTime in rows.GroupBy(r => r.Ts).OrderBy(g => g.Key))
        {
            if (++written > MaxExportRows) { truncated = true; break; }

            var cells = new string[columns.Count];
            foreach (var r in byTime)
            {
                if (ids.TryGetValue(r.TagId, out int col) && r.Value.HasValue && r.Quality >= 192)
                    cells[col] = r.Value.Value.ToString("G10", CultureInfo.InvariantCulture);
            }

            var when = TimeZoneInfo.ConvertTimeFromUtc(
                DateTimeOffset.FromUnixTimeMilliseconds(byTime.Key).UtcDateTime, zone);
            csv.Append(when.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
            foreach (var cell in cells) csv.Append(',').Append(cell);
            csv.Append("\r\n");
        }

        if (truncated) csv.Append($"# Truncated at {MaxExportRows:N0} rows. Export a shorter window for the rest.\r\n");
        return csv.ToString();
    }

    private static string Csv(string s)
        => s.IndexOfAny([',', '"', '\n']) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";

    #endregion
}
