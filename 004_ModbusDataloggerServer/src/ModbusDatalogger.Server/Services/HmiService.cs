/*
 * Stores and loads HMI screen definitions, packing each screen's widgets and its organisation
 * metadata into two JSON columns. Reads turn rows into DTOs through MapToDto, which parses both
 * columns leniently and normalises the kind. SaveScreenAsync checks the name and kind, keeps names
 * unique and allows one home screen, snapshots the previous state as a revision when anything
 * changed, then assigns every field and saves. Each public method opens and disposes its own
 * database context, so no tracked state carries over between calls.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services;

public class HmiService : IHmiService
{
    public const string KindScreen = "screen";
    public const string KindPopup = "popup";
    public const string KindSymbol = "symbol";
    /// <summary>
    /// NormalizeKind accepts only the lowercase values listed here.
    /// </summary>
    public static readonly string[] Kinds = { KindScreen, KindPopup, KindSymbol };

    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    /// <summary>
    /// The same options are used to write and to read both JSON columns, and differently cased
    /// property names still bind.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public HmiService(IDbContextFactory<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<List<HmiScreenSummaryDto>> GetScreensAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Descending on IsHome puts the home screen first, then the rest are sorted by name;
        // WidgetsJson is not loaded for the list.
        var rows = await db.HmiScreens.AsNoTracking()
            .OrderByDescending(x => x.IsHome).ThenBy(x => x.Name)
            .Select(x => new { x.Id, x.Name, x.IsHome, x.Kind, x.ConfigJson })
            .ToListAsync();
        return rows.Select(x =>
        {
            var config = ReadConfig(x.ConfigJson);
            return new HmiScreenSummaryDto
            {
                Id = x.Id,
                Name = x.Name,
                IsHome = x.IsHome,
                Kind = NormalizeKind(x.Kind) ?? KindScreen,
                Folder = config.Folder,
                ShowInNav = config.ShowInNav
            };
        }).ToList();
    }

    public async Task<HmiScreenDto?> GetScreenAsync(int id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var s = await db.HmiScreens.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        return s == null ? null : MapToDto(s);
    }

    public async Task<HmiScreenDto?> GetHomeScreenAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Fallback order is the flagged home, then the lowest-Id row of kind "screen", then the
        // lowest-Id row of any kind.
        var s = await db.HmiScreens.AsNoTracking().FirstOrDefaultAsync(x => x.IsHome)
                ?? await db.HmiScreens.AsNoTracking()
                    .Where(x => x.Kind == KindScreen).OrderBy(x => x.Id).FirstOrDefaultAsync()
                // Legacy rows predating the Kind column all read back as a screen.
                ?? await db.HmiScreens.AsNoTracking().OrderBy(x => x.Id).FirstOrDefaultAsync();
        return s == null ? null : MapToDto(s);
    }

    public async Task<ServiceResult<HmiScreenDto>> SaveScreenAsync(HmiScreenDto dto, string savedBy = "System")
    {
        // The name is trimmed before the length checks, so "  Main  " is stored as "Main".
        var name = (dto.Name ?? "").Trim();
        if (name.Length == 0) return ServiceResult<HmiScreenDto>.Fail(400, "A screen name is required.");
        if (name.Length > 100) return ServiceResult<HmiScreenDto>.Fail(400, "A screen name can be at most 100 characters.");

        var kind = NormalizeKind(dto.Kind);
        if (kind == null) return ServiceResult<HmiScreenDto>.Fail(400, $"Unknown screen kind '{dto.Kind}'. Use screen, popup or symbol.");
        // A blank kind has already normalised to "screen", so it may be home.
        if (dto.IsHome && kind != KindScreen) return ServiceResult<HmiScreenDto>.Fail(400, $"Only a screen of kind 'screen' can be the home screen ('{name}' is a {kind}).");
        // A negative timer is clamped to 0 rather than rejected.
        if (dto.TimerMs < 0) dto.TimerMs = 0;

        await using var db = await _dbFactory.CreateDbContextAsync();
        // An Id of 0 or less, or one that matches no row, leads to a new row being created below.
        var screen = dto.Id > 0 ? await db.HmiScreens.FirstOrDefaultAsync(x => x.Id == dto.Id) : null;
        var selfId = screen?.Id ?? 0;

        // Screen names are unique across the HMI.
        var taken = await db.HmiScreens.AsNoTracking()
            .Where(x => x.Id != selfId).Select(x => x.Name).ToListAsync();
        // Stored names are trimmed and compared ignoring case, so an existing "main " blocks
        // "Main".
        if (taken.Any(n => string.Equals(n.Trim(), name, StringComparison.OrdinalIgnoreCase)))
            return ServiceResult<HmiScreenDto>.Fail(409, $"A screen named '{name}' already exists. Screen names must be unique.");

        if (dto.IsHome)
        {
            // Only one home screen at a time - demote whichever one currently holds it.
            await db.HmiScreens.Where(x => x.IsHome && x.Id != dto.Id).ForEachAsync(x => x.IsHome = false);
        }

        // Null widgets are stored as an empty JSON array.
        var widgetsJson = JsonSerializer.Serialize(dto.Widgets ?? new List<HmiWidgetDto>(), JsonOpts);
        var configJson = JsonSerializer.Serialize(new HmiScreenConfig
        {
            Folder = (dto.Folder ?? "").Trim().Trim('/'),
            Description = dto.Description ?? "",
            Params = dto.Params ?? new List<HmiParamDto>(),
            Events = dto.Events,
            TimerMs = dto.TimerMs,
            ShowInNav = dto.ShowInNav,
            Extra = dto.Extra
        }, JsonOpts);
        if (screen == null)
        {
            screen = new HmiScreen { CreatedAt = DateTime.UtcNow };
            db.HmiScreens.Add(screen);
        }
        else if (screen.Name != name || screen.Width != dto.Width || screen.Height != dto.Height
                 || screen.Background != dto.Background || screen.GridSize != dto.GridSize
                 || screen.IsHome != dto.IsHome || screen.WidgetsJson != widgetsJson
                 || screen.Kind != kind || screen.ConfigJson != configJson)
        {
            // Keep the previously saved state so the history feed can restore it later.
            await RevisionStore.AddAsync(db, KindScreen, screen.Id, screen.Name,
                JsonSerializer.Serialize(MapToDto(screen), RevisionStore.Json), savedBy);
        }

        screen.Name = name;
        screen.Width = dto.Width;
        screen.Height = dto.Height;
        screen.Background = dto.Background;
        screen.GridSize = dto.GridSize;
        screen.IsHome = dto.IsHome;
        screen.WidgetsJson = widgetsJson;
        screen.Kind = kind;
        screen.ConfigJson = configJson;
        screen.UpdatedAt = DateTime.UtcNow;

        // The demotions and this screen's updates are committed in this one call.
        await db.SaveChangesAsync();
        // The DTO is built from the entity after saving, so it carries the stored, normalised
        // values.
        return ServiceResult<HmiScreenDto>.Ok(MapToDto(screen), "Screen saved");
    }

    public async Task DeleteScreenAsync(int id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // An unknown id is ignored without error.
        var screen = await db.HmiScreens.FirstOrDefaultAsync(x => x.Id == id);
        if (screen != null)
        {
            db.HmiScreens.Remove(screen);
            await db.SaveChangesAsync();
        }
    }

    public static string? NormalizeKind(string? kind)
    {
        // Blank means "screen"; "  Popup " yields "popup"; a value outside Kinds yields null,
        // which callers treat as invalid or as a screen.
        if (string.IsNullOrWhiteSpace(kind)) return KindScreen;
        var k = kind.Trim().ToLowerInvariant();
        return Array.IndexOf(Kinds, k) >= 0 ? k : null;
    }

    /// <summary>Reads the organisation JSON; a blank or unreadable value means no metadata.</summary>
    public static HmiScreenConfig ReadConfig(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new HmiScreenConfig();
        // A JSON literal null deserialises to null and is replaced by an empty config.
        try { return JsonSerializer.Deserialize<HmiScreenConfig>(json, JsonOpts) ?? new HmiScreenConfig(); }
        catch (JsonException) { return new HmiScreenConfig(); }
    }

    public static List<HmiWidgetDto> ReadWidgets(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new List<HmiWidgetDto>();
        // Same lenient rule as ReadConfig: blank, null or malformed JSON yields an empty widget
        // list.
        try { return JsonSerializer.Deserialize<List<HmiWidgetDto>>(json, JsonOpts) ?? new List<HmiWidgetDto>(); }
        catch (JsonException) { return new List<HmiWidgetDto>(); }
    }

    public static HmiScreenDto MapToDto(HmiScreen s)
    {
        // Used both for API responses and for the revision snapshot in SaveScreenAsync.
        var config = ReadConfig(s.ConfigJson);
        return new HmiScreenDto
        {
            Id = s.Id,
            Name = s.Name,
            Width = s.Width,
            Height = s.Height,
            Background = s.Background,
            GridSize = s.GridSize,
            IsHome = s.IsHome,
            Widgets = ReadWidgets(s.WidgetsJson),
            Kind = NormalizeKind(s.Kind) ?? KindScreen,
            Folder = config.Folder,
            Description = config.Description,
            Params = config.Params ?? new List<HmiParamDto>(),
            Events = config.Events,
            TimerMs = config.TimerMs,
            ShowInNav = config.ShowInNav,
            Extra = config.Extra
        };
    }
}
