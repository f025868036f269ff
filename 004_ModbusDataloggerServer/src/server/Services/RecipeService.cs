/*
 * Stores recipes, which are named lists of tag/value pairs, as versioned rows whose parameters are
 * kept as JSON text, and moves each version through Draft, Approved and Superseded. A draft is
 * saved only after its parameters pass validation against the configured tags. Approval takes two
 * calls: PrepareApprovalAsync hands out a SHA-256 hash of the draft, and CompleteApprovalAsync
 * accepts it only if the draft still hashes the same. Download writes the approved parameters one
 * at a time through the tag write service, stops at the first one not written and stores per-tag
 * results. Each mutating call opens its own context from the factory and writes an audit entry
 * after saving.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;
using ModbusDatalogger.Server.Runtime;

namespace ModbusDatalogger.Server.Services;

/// <summary>
/// Recipes: named sets of tag write values that an operator applies. A recipe has versions; only an
/// Approved version can be downloaded. Downloading is a supervised, verified write of the whole set:
/// it stops at the first parameter that will not take, and reports exactly what was done.
/// </summary>
public sealed class RecipeService
{
    /// <summary>Cap on the number of parameters a recipe may hold.</summary>
    public const int MaxParameters = 200;

    /// <summary>
    /// Web defaults (camelCase names, case-insensitive reading) are shared by every read and write
    /// of ParametersJson and ResultsJson here, so stored rows and the text that Hash covers are in
    /// this format.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A factory rather than one context: every method creates, uses and disposes its own context,
    /// so no tracked state is carried between calls.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IAuditLogService _audit;
    /// <summary>
    /// Live tag values. Only readings flagged IsGood are used, as the "before" or "current" value
    /// of a parameter.
    /// </summary>
    private readonly TagRegistry _registry;
    /// <summary>
    /// Performs the actual device writes in DownloadAsync; its result supplies the written,
    /// verified and read-back fields.
    /// </summary>
    private readonly ITagWriteService _writer;

    public RecipeService(IDbContextFactory<AppDbContext> dbFactory, IAuditLogService audit,
        TagRegistry registry, ITagWriteService writer)
    {
        _dbFactory = dbFactory;
        _audit = audit;
        _registry = registry;
        _writer = writer;
    }

    /// <summary>
    /// Who acts: the id and name go into audit entries, and for downloads into the WriteActor as
    /// well.
    /// </summary>
    public sealed record Actor(string UserId, string UserName, string Ip);

    // ---------- list / read ----------

    public async Task<List<RecipeDto>> ListAsync(bool includeArchived)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // With includeArchived false, archived recipes are filtered out in the query.
        var recipes = await db.Recipes.AsNoTracking()
            .Where(r => includeArchived || !r.Archived)
            .OrderBy(r => r.Name)
            .ToListAsync();

        // Everything needed below, as a few reads: the version list gives a recipe its
        // approved version, its draft flag and its parameter count.
        var versions = await db.RecipeVersions.AsNoTracking()
            .Where(v => v.Status != "Superseded")
            .ToListAsync();
        // Product id to name, used to fill ProductName without a join.
        var products = await db.Products.AsNoTracking().ToDictionaryAsync(p => p.Id, p => p.Name);
        // The last download per recipe is computed in the database: rows are grouped by RecipeId
        // and the latest StartedAt of each group is kept.
        var lastDownloads = await db.RecipeDownloads.AsNoTracking()
            .GroupBy(d => d.RecipeId)
            .Select(g => new { Key = g.Key, At = g.Max(d => d.StartedAt) })
            .ToDictionaryAsync(x => x.Key, x => x.At);

        // The joining is done in memory over the lists read above, one pass per recipe.
        return recipes.Select(r =>
        {
            // The first Approved row for this recipe; null when none has been approved yet.
            var approved = versions.FirstOrDefault(v => v.RecipeId == r.Id && v.Status == "Approved");
            // The count comes from the approved version if there is one, otherwise from the
            // highest non-superseded version, and is 0 when the recipe has no versions. Example:
            // approved v2 with 5 parameters and draft v3 with 7 gives 5.
            var count = (approved ?? versions.Where(v => v.RecipeId == r.Id)
                .OrderByDescending(v => v.Version).FirstOrDefault())?.ParametersJson is { } j
                ? (JsonSerializer.Deserialize<List<RecipeParameterDto>>(j, Json) ?? []).Count : 0;
            // ProductName is empty both when no product is set and when the product id is not
            // found.
            return new RecipeDto
            {
                Id = r.Id,
                Name = r.Name,
                ProductId = r.ProductId,
                ProductName = r.ProductId is { } pid && products.TryGetValue(pid, out var pn) ? pn : "",
                Description = r.Description,
                Archived = r.Archived,
                ApprovedVersion = approved?.Version,
                HasDraft = versions.Any(v => v.RecipeId == r.Id && v.Status == "Draft"),
                ParameterCount = count,
                LastDownloadAt = lastDownloads.TryGetValue(r.Id, out var last) ? Utc(last) : null,
            };
        }).ToList();
    }

    public async Task<RecipeDto?> GetAsync(int id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Null tells the caller the recipe does not exist.
        var r = await db.Recipes.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        if (r is null) return null;

        // Configured tags, used by ToDto to attach each parameter's current unit and description.
        var tags = await TagInfoAsync(db);

        // All versions, superseded ones included, newest first, so versions[0] is the highest
        // version number.
        var versions = await db.RecipeVersions
            .Where(v => v.RecipeId == id)
            .OrderByDescending(v => v.Version)
            .AsNoTracking()
            .ToListAsync();

        // Only queried when the recipe has a product; otherwise ProductName becomes empty.
        string? product =
            r.ProductId is { } pid
                ? await db.Products.AsNoTracking()
                    .Where(p => p.Id == pid).Select(p => p.Name).FirstOrDefaultAsync()
                : null;

        // Unlike ListAsync, ParameterCount here counts versions[0], the highest version whatever
        // its status. The cast to DateTime? in MaxAsync makes an empty download history give null
        // instead of throwing.
        return new RecipeDto
        {
            Id = r.Id,
            Name = r.Name,
            ProductId = r.ProductId,
            ProductName = product ?? "",
            Description = r.Description,
            Archived = r.Archived,
            ApprovedVersion = versions.FirstOrDefault(v => v.Status == "Approved")?.Version,
            HasDraft = versions.Any(v => v.Status == "Draft"),
            ParameterCount = versions.Count == 0 ? 0 : Params(versions[0]).Count,
            Versions = versions.Select(v => ToDto(v, tags)).ToList(),
            LastDownloadAt =
                await db.RecipeDownloads.AsNoTracking().Where(d => d.RecipeId == id)
                    .MaxAsync(d => (DateTime?)d.StartedAt) is { } last
                    ? DateTime.SpecifyKind(last, DateTimeKind.Utc)
                    : null,
        };
    }

    // ---------- authoring ----------

    /// <summary>Creates a recipe with an empty first draft for the operators to fill in.</summary>
    public async Task<(bool Ok, string Message, RecipeDto? Recipe)> CreateAsync(RecipeDto dto, Actor actor)
    {
        // Names are trimmed first, so "  Mix A " is stored as "Mix A"; 1 to 100 characters are
        // accepted after trimming.
        var name = (dto.Name ?? "").Trim();
        if (name.Length is 0 or > 100) return (false, "Give the recipe a name (up to 100 characters).", null);

        await using var db = await _dbFactory.CreateDbContextAsync();

        // Name uniqueness uses the database's own comparison of Name.
        if (await db.Recipes.AnyAsync(r => r.Name == name))
            return (false, "A recipe with that name already exists.", null);
        if (dto.ProductId is { } pid && !await db.Products.AnyAsync(p => p.Id == pid))
            return (false, "Unknown product.", null);

        // The description is trimmed and cut to 500 characters.
        var r = new Recipe
        {
            Name = name,
            ProductId = dto.ProductId,
            Description = Trunc((dto.Description ?? "").Trim(), 500),
        };
        db.Recipes.Add(r);
        // Saved on its own first so that r.Id is assigned before the version row refers to it.
        await db.SaveChangesAsync();

        // Version 1 gets no parameters or status here; those come from the entity's defaults.
        db.RecipeVersions.Add(new RecipeVersion
        {
            RecipeId = r.Id,
            Version = 1,
            CreatedBy = actor.UserName,
            ChangeNote = "Created",
        });
        await db.SaveChangesAsync();

        await _audit.LogAsync(actor.UserId, actor.UserName, "Recipe Created",
            "Config", "Recipe", r.Id.ToString(), null, null, actor.Ip, name);
        // The returned recipe is read again through GetAsync, which opens its own context.
        return (true, "Recipe created. Add its parameters.", await GetAsync(r.Id));
    }

    public async Task<(bool Ok, string Message)> UpdateHeaderAsync(int id, RecipeDto dto, Actor actor)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // FindAsync returns a tracked entity, so the assignments below are saved by
        // SaveChangesAsync.
        var r = await db.Recipes.FindAsync(id);
        if (r is null) return (false, "Recipe not found.");

        var name = (dto.Name ?? "").Trim();
        if (name.Length is 0 or > 100) return (false, "Give the recipe a name (up to 100 characters).");
        // The uniqueness check skips the recipe itself, so saving an unchanged name succeeds.
        if (await db.Recipes.AnyAsync(x => x.Id != id && x.Name == name))
            return (false, "A recipe with that name already exists.");
        if (dto.ProductId is { } pid && !await db.Products.AnyAsync(p => p.Id == pid))
            return (false, "Unknown product.");

        r.Name = name;
        r.ProductId = dto.ProductId;
        r.Description = Trunc((dto.Description ?? "").Trim(), 500);
        // The audit action is "Recipe Archived" whenever the flag is true after saving, even if it
        // already was.
        r.Archived = dto.Archived;
        r.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();

        await _audit.LogAsync(actor.UserId, actor.UserName,
            r.Archived ? "Recipe Archived" : "Recipe Updated",
            "Config", "Recipe", id.ToString(), null, null, actor.Ip, name);
        return (true, "Saved.");
    }

    /// <summary>
    /// Creates a draft, or updates the existing draft in place. The approved version is never
    /// touched. When there is no draft, the new one gets the next version number.
    /// </summary>
    public async Task<(bool Ok, string Message)> SaveDraftAsync(int id, RecipeDraftRequest req, Actor actor)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        var r = await db.Recipes.FindAsync(id);
        if (r is null) return (false, "Recipe not found.");
        // An archived recipe takes no new drafts.
        if (r.Archived) return (false, "This recipe is archived.");

        var parameters = req.Parameters;
        var tags = await TagInfoAsync(db);

        // Validate collects every problem; only the first six are joined into the message.
        var problems = Validate(parameters, tags);
        if (problems.Count > 0) return (false, string.Join(" ", problems.Take(6)));

        // Tracked, so changes to an existing draft are saved in place.
        var versions = await db.RecipeVersions.Where(v => v.RecipeId == id).ToListAsync();
        var draft = versions.FirstOrDefault(v => v.Status == "Draft");

        // Without a draft, the next number is one above the highest existing version, superseded
        // ones included: versions 1 to 3 give a new draft v4.
        if (draft is null)
        {
            draft = new RecipeVersion
            {
                RecipeId = id,
                Version = versions.Count == 0 ? 1 : versions.Max(v => v.Version) + 1,
            };
            db.RecipeVersions.Add(draft);
        }

        // Tags are stored trimmed, which is how Validate looked them up.
        draft.ParametersJson = JsonSerializer.Serialize(parameters.Select(p => new RecipeParameterDto
        {
            Tag = p.Tag.Trim(),
            Value = p.Value,
            Note = Trunc((p.Note ?? "").Trim(), MaxParameters),
        }).ToList(), Json);
        draft.ChangeNote = Trunc((req.ChangeNote ?? "").Trim(), 500);
        draft.CreatedBy = actor.UserName;
        // CreatedAt is reset on every save, so the change report shows the draft at its latest
        // save.
        draft.CreatedAt = DateTime.UtcNow;
        r.UpdatedAt = DateTime.UtcNow;
        // One save covers both the draft row and the recipe's UpdatedAt.
        await db.SaveChangesAsync();

        await _audit.LogAsync(actor.UserId, actor.UserName, "Recipe Draft Saved",
            "Config", "Recipe", id.ToString(), null, null, actor.Ip,
            $"{r.Name} v{draft.Version}: {parameters.Count} parameter(s)" +
                (draft.ChangeNote.Length > 0 ? ": " + draft.ChangeNote : ""));
        return (true, $"Draft v{draft.Version} saved. An Admin approves it before it can be downloaded.");
    }

    /// <summary>A value has to be a number, and one inside its limits: 0/1 for an on-off tag.</summary>
    internal static List<string> Validate(
        List<RecipeParameterDto> parameters, IReadOnlyDictionary<string, Tag> tags)
    {
        // Every check runs and all messages are returned, so the author sees every problem at
        // once.
        var problems = new List<string>();
        if (parameters.Count == 0) problems.Add("A recipe needs at least one parameter.");
        if (parameters.Count > MaxParameters)
            problems.Add($"A recipe has at most {MaxParameters} parameters.");

        // Duplicates ignore case: "Temp1" and "temp1" in one recipe are reported as a repeat.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in parameters)
        {
            var tag = (p.Tag ?? "").Trim();
            // An unknown tag skips the remaining checks for that entry, since they need its
            // configuration.
            if (!tags.TryGetValue(tag, out var info)) { problems.Add($"Unknown tag '{tag}'."); continue; }

            // A repeat is reported, and the later checks still run for that entry.
            if (!seen.Add(tag)) problems.Add($"{tag} appears twice.");

            if (info.Access != TagAccess.ReadWrite)
                problems.Add($"{tag} is read-only. Enable writes on the tag first.");
            if (info.DataType == TagDataType.String)
                problems.Add($"{tag} is a text tag.");
            // NaN and infinities are rejected first. For a Bool tag only 0 and 1 pass. Because &&
            // binds tighter than ||, each limit is checked only when it is set: with WriteMin 10
            // and WriteMax 50, a value of 55 gives "outside the write limits 10 … 50", and a
            // missing limit prints as −∞ or ∞.
            if (!double.IsFinite(p.Value))
                problems.Add($"{tag}: enter a number.");
            else if (info.DataType == TagDataType.Bool && p.Value is not (0 or 1))
                problems.Add($"{tag} is on/off: use 0 or 1.");
            else if (info.WriteMin is { } min && p.Value < min || info.WriteMax is { } max && p.Value > max)
                problems.Add($"{tag}: {p.Value} is outside the write limits {info.WriteMin?.ToString() ?? "−∞"} … {info.WriteMax?.ToString() ?? "∞"}.");
        }

        return problems;
    }

    public async Task<(bool Ok, string Message)> DiscardDraftAsync(int id, Actor actor)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Tracked so it can be removed.
        var draft = await db.RecipeVersions.FirstOrDefaultAsync(v => v.RecipeId == id && v.Status == "Draft");
        if (draft is null) return (false, "There is no draft.");

        // Refused when no non-draft version exists, because removing the draft would leave the
        // recipe with no version at all.
        if (!await db.RecipeVersions.AnyAsync(v => v.RecipeId == id && v.Status != "Draft"))
            return (false, "This is the recipe's only version. Archive the recipe instead.");

        db.RecipeVersions.Remove(draft);
        await db.SaveChangesAsync();
        await _audit.LogAsync(actor.UserId, actor.UserName, "Recipe Draft Discarded",
            "Config", "Recipe", id.ToString(), null, null, actor.Ip, $"v{draft.Version}");
        return (true, "Draft discarded.");
    }

    // ---------- approval ----------

    /// <summary>
    /// What a reviewer is shown and asked to sign: the recipe version as it will be downloaded, with
    /// a hash of it (integrity, not authenticity: it cannot be re-derived without the database).
    /// </summary>
    public async Task<(bool Ok, string Message, string? Hash)> PrepareApprovalAsync(int id, int version)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        var v = await db.RecipeVersions.AsNoTracking()
            .FirstOrDefaultAsync(x => x.RecipeId == id && x.Version == version);
        if (v is null) return (false, "Version not found.", null);
        // Only a draft can be prepared; anything else reports its current status.
        if (v.Status != "Draft")
            return (false, $"v{version} is already {v.Status.ToLowerInvariant()}.", null);

        var parameters = Params(v);
        var tags = await TagInfoAsync(db);

        // Validated again against the tags as they are configured now, which may have changed
        // since the draft was saved.
        var problems = Validate(parameters, tags);
        if (problems.Count > 0) return (false, "Fix the draft first: " + string.Join(" ", problems.Take(4)), null);

        // The hash covers the recipe id, the version number and the stored JSON text exactly as
        // saved.
        return (true, "", Hash(id, v.Version, v.ParametersJson));
    }

    public async Task<(bool Ok, string Message)> CompleteApprovalAsync(int id, int version, string hash, Actor actor)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Tracked: the old approved row and the draft are both changed by the one save below.
        var versions = await db.RecipeVersions.Where(x => x.RecipeId == id).ToListAsync();
        var v = versions.FirstOrDefault(x => x.Version == version);
        // The hash is recomputed from the stored draft. A save that changes ParametersJson, an
        // approval by someone else or a deletion makes this fail, so the signer is asked to review
        // again.
        if (v is null || v.Status != "Draft" || Hash(id, v.Version, v.ParametersJson) != hash)
            return (false, "The draft changed while signing. Review it again.");

        // Any earlier approved version becomes Superseded in the same save, which leaves the new
        // one as the version downloads use.
        foreach (var old in versions.Where(x => x.Status == "Approved"))
            old.Status = "Superseded";

        v.Status = "Approved";
        v.ApprovedBy = actor.UserName;
        v.ApprovedAt = DateTime.UtcNow;
        v.Hash = hash;
        await db.SaveChangesAsync();

        var name = await db.Recipes.Where(r => r.Id == id).Select(r => r.Name).FirstAsync();
        await _audit.LogAsync(actor.UserId, actor.UserName, "Recipe Approved",
            "Config", "Recipe", id.ToString(), null, null, actor.Ip, $"{name} v{version} · {hash[..12]}…");
        return (true, $"v{version} approved. It is now the version operators download.");
    }

    // ---------- download ----------

    /// <summary>
    /// The version's parameters, with the live value each would replace and whether anything
    /// would change. Nothing is written by this.
    /// </summary>
    public async Task<(bool Ok, string Message, List<RecipePreviewRow>? Rows)> PreviewAsync(int id, int version)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        var v = await db.RecipeVersions.AsNoTracking()
            .FirstOrDefaultAsync(x => x.RecipeId == id && x.Version == version);
        if (v is null) return (false, "Version not found.", null);

        var tags = await TagInfoAsync(db);

        // One row per parameter; nothing is written to devices or the database.
        var rows = Params(v).Select(p =>
        {
            tags.TryGetValue(p.Tag, out var info);
            // The current value is null unless the registry has the tag and its reading is good.
            var current = _registry.TryGet(p.Tag, out var slot) && slot.Value is { IsGood: true } tv ? tv.Value : (double?)null;

            // Only the first matching problem is shown, checked in this order; an empty string
            // means none was found.
            string problem =
                info is null ? "tag no longer exists"
                : info.Access != TagAccess.ReadWrite ? "tag is read-only"
                : !info.IsEnabled ? "tag is disabled"
                : current is null ? "no live value (device offline?)"
                : "";

            return new RecipePreviewRow
            {
                Tag = p.Tag,
                Unit = info?.Unit ?? "",
                Current = current,
                Target = p.Value,
                Changes = current is null || Math.Abs(current.Value - p.Value) > 1e-9,
                Problem = problem,
            };
        }).ToList();

        // Non-approved versions still get their rows, with a message saying they cannot be
        // downloaded.
        return (true, v.Status == "Approved"
            ? "" : $"v{version} is {v.Status.ToLowerInvariant()}. Only the approved version can be downloaded.", rows);
    }

    /// <summary>
    /// Downloads an approved version: writes every parameter, verifies each against its target,
    /// and STOPS at the first failure (the rest are not written, so the line is left in a known,
    /// reported state). The result is recorded whether or not it succeeded.
    /// </summary>
    public async Task<(bool Ok, string Message, RecipeDownloadDto? Record)> DownloadAsync(
        int id, int version, Actor actor, string? signReason, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Untracked reads: the download only adds a new record and never changes these rows.
        var r = await db.Recipes.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        var v = await db.RecipeVersions.AsNoTracking()
            .FirstOrDefaultAsync(x => x.RecipeId == id && x.Version == version);
        if (r is null || v is null) return (false, "Recipe version not found.", null);
        if (r.Archived) return (false, "This recipe is archived.", null);
        if (v.Status != "Approved")
            return (false, "Only the approved version can be downloaded.", null);

        // Built before writing, with the sign reason cut to 500 characters; status and results are
        // filled in after the loop.
        var record = new RecipeDownload
        {
            RecipeId = id,
            RecipeName = r.Name,
            Version = version,
            UserName = actor.UserName,
            Reason = Trunc(signReason ?? "", 500),
        };

        var results = new List<RecipeDownloadResult>();
        var writeActor = new WriteActor(actor.UserId, actor.UserName, actor.Ip, signReason, false);

        foreach (var p in Params(v))
        {
            // Before is taken from the registry ahead of the write, so the record keeps the value
            // that was replaced.
            var current = _registry.TryGet(p.Tag, out var slot) && slot.Value is { IsGood: true } tv
                ? tv.Value : (double?)null;

            var res = new RecipeDownloadResult { Tag = p.Tag, Target = p.Value, Before = current };
            // Added before the write, so a parameter that fails is still in the list and is the
            // last entry when the loop breaks.
            results.Add(res);

            try
            {
                var w = await _writer.WriteAsync(p.Tag, p.Value, writeActor,
                    $"recipe {r.Name} v{version}", ct);
                res.Written = w.Success;
                res.Verified = w.Verified;
                res.ReadBack = w.ReadBack;
                res.Message = Trunc(w.Message, 300);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                res.Message = Trunc(ex.Message, 300);
            }

            // Stop at the first miss: partial recipes are dangerous, so the rest are not attempted.
            if (!res.Written) break;
        }

        // With 5 parameters: all written gives Completed, 3 written gives Partial (the loop
        // stopped at the 4th), none gives Failed. An empty parameter list counts as Completed.
        var written = results.Count(x => x.Written);
        var total = Params(v).Count;
        record.Status = written == total ? "Completed"
            : written == 0 ? "Failed"
            : "Partial";
        record.FinishedAt = DateTime.UtcNow;
        // The results stored are only the ones attempted, up to and including the one that stopped
        // the run.
        record.ResultsJson = JsonSerializer.Serialize(results, Json);

        db.RecipeDownloads.Add(record);
        // Saved whether the run completed or not, so partial runs are on record.
        await db.SaveChangesAsync();

        // When the run did not complete, results.Last() is the parameter that stopped it, and its
        // message goes into the audit detail.
        await _audit.LogAsync(actor.UserId, actor.UserName, "Recipe Download " + record.Status,
            "Control", "Recipe", id.ToString(), null, null, actor.Ip,
            $"{r.Name} v{version}: {written}/{total} parameter(s) written" +
                (record.Status == "Completed" ? "" : "; stopped at " + results.Last().Tag + ": " + results.Last().Message) +
                (string.IsNullOrEmpty(signReason) ? "" : "; E-SIGNED, reason: " + signReason));

        // "and verified" is added only when every write was verified.
        var msg = record.Status switch
        {
            "Completed" => $"{r.Name} v{version} downloaded: {total} parameter(s) written{(results.All(x => x.Verified) ? " and verified" : "")}.",
            "Partial" => $"Stopped after {written} of {total}: {results.Last().Tag}: {results.Last().Message}",
            _ => "Nothing written: " + results.Last().Tag + ": " + results.Last().Message,
        };

        // Ok is true only for Completed; Partial and Failed still return the saved record.
        return (record.Status == "Completed", msg, ToDto(record));
    }

    public async Task<List<RecipeDownloadDto>> DownloadsAsync(int? recipeId, int take = 50)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        IQueryable<RecipeDownload> q = db.RecipeDownloads.AsNoTracking();
        if (recipeId is { } rid) q = q.Where(d => d.RecipeId == rid);

        // take is clamped to 1..500: 0 becomes 1 and 1000 becomes 500.
        var rows = await q.OrderByDescending(d => d.StartedAt).Take(Math.Clamp(take, 1, 500)).ToListAsync();
        return rows.Select(ToDto).ToList();
    }

    // ---------- change report ----------

    /// <summary>
    /// Draft, approval and download events in the window, each with what changed against the version
    /// before it, for the configuration change report.
    /// </summary>
    public async Task<List<RecipeChangeEvent>> ChangeReportAsync(DateTime fromUtc, DateTime toUtc)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Names of all recipes; a version without one is shown as "#id".
        var names = await db.Recipes.AsNoTracking().ToDictionaryAsync(r => r.Id, r => r.Name);
        // All versions are loaded, and the date window is applied in memory, because each diff
        // needs the version before it, which may fall outside the window.
        var versions = await db.RecipeVersions.AsNoTracking().ToListAsync();

        var events = new List<RecipeChangeEvent>();
        foreach (var v in versions)
        {
            // The version before is the latest one below it; the diff is taken against it.
            var prev = versions.Where(x => x.RecipeId == v.RecipeId && x.Version < v.Version)
                .OrderByDescending(x => x.Version).FirstOrDefault();
            var changes = Diff(prev is null ? [] : Params(prev), Params(v));
            var recipe = names.GetValueOrDefault(v.RecipeId, $"#{v.RecipeId}");

            // Both ends of the window are inclusive.
            if (v.CreatedAt >= fromUtc && v.CreatedAt <= toUtc)
                events.Add(new RecipeChangeEvent
                {
                    At = Utc(v.CreatedAt), Kind = "Drafted", RecipeName = recipe, Version = v.Version,
                    User = v.CreatedBy, Detail = v.ChangeNote, Changes = changes,
                });

            // Approved rows have Hash set by CompleteApprovalAsync; Math.Min keeps the
            // 12-character prefix in range for a shorter value.
            if (v.ApprovedAt is { } at && at >= fromUtc && at <= toUtc)
                events.Add(new RecipeChangeEvent
                {
                    At = Utc(at), Kind = "Approved", RecipeName = recipe, Version = v.Version,
                    User = v.ApprovedBy, Detail = "hash " + v.Hash![..Math.Min(12, v.Hash.Length)], Changes = changes,
                });
        }

        // Downloads are filtered by StartedAt in the database.
        var downloads = await db.RecipeDownloads.AsNoTracking()
            .Where(d => d.StartedAt >= fromUtc && d.StartedAt <= toUtc).ToListAsync();
        foreach (var d in downloads)
        {
            // Each result becomes a line such as "Speed: 12.5 -> 15 (verified)"; a missing before
            // value prints as "?".
            var results = JsonSerializer.Deserialize<List<RecipeDownloadResult>>(d.ResultsJson, Json) ?? [];
            events.Add(new RecipeChangeEvent
            {
                At = Utc(d.StartedAt), Kind = "Downloaded", RecipeName = d.RecipeName, Version = d.Version,
                User = d.UserName,
                Detail = d.Status + ": " + results.Count(r => r.Written) + " written" +
                    (string.IsNullOrEmpty(d.Reason) ? "" : "; " + d.Reason),
                Changes = results.Select(r => $"{r.Tag}: {Num(r.Before)} -> {r.Target:G6}" +
                    (r.Written ? r.Verified ? " (verified)" : " (written)" : " (NOT written: " + r.Message + ")")).ToList(),
            });
        }

        // All three kinds of event are merged, newest first.
        return events.OrderByDescending(e => e.At).ToList();
    }

    /// <summary>Tag by tag, what is new, removed or different between two parameter sets.</summary>
    internal static List<string> Diff(List<RecipeParameterDto> before, List<RecipeParameterDto> after)
    {
        // Needs tags that are unique ignoring case, which Validate enforces before a draft is
        // saved; ToDictionary throws on a repeat.
        var b = before.ToDictionary(p => p.Tag, StringComparer.OrdinalIgnoreCase);
        var a = after.ToDictionary(p => p.Tag, StringComparer.OrdinalIgnoreCase);
        var changes = new List<string>();

        // Example: before {A=1, B=2} and after {A=1.5, C=3} give "A: 1 -> 1.5", "C: added = 3",
        // then "B: removed (was 2)". Differences of 1e-12 or less are ignored.
        foreach (var p in after)
        {
            if (!b.TryGetValue(p.Tag, out var old)) changes.Add($"{p.Tag}: added = {p.Value:G6}");
            else if (Math.Abs(old.Value - p.Value) > 1e-12) changes.Add($"{p.Tag}: {old.Value:G6} -> {p.Value:G6}");
        }
        foreach (var p in before.Where(p => !a.ContainsKey(p.Tag)))
            changes.Add($"{p.Tag}: removed (was {p.Value:G6})");

        return changes;
    }

    // ---------- helpers ----------

    /// <summary>
    /// Tag type, limits and units, one read for the whole job. A name can be configured twice;
    /// one of them is picked rather than crashing.
    /// </summary>
    private static async Task<Dictionary<string, Tag>> TagInfoAsync(AppDbContext db) =>
        (await db.Tags.AsNoTracking().ToListAsync())
        .GroupBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
        .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// JSON text that reads as null gives an empty list.
    /// </summary>
    internal static List<RecipeParameterDto> Params(RecipeVersion v) =>
        JsonSerializer.Deserialize<List<RecipeParameterDto>>(v.ParametersJson, Json) ?? [];

    internal static string Hash(int recipeId, int version, string parametersJson)
    {
        // Input is "id|version|json", for example "7|3|[...]" for recipe 7 version 3. The result
        // is 64 lowercase hex characters.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes($"{recipeId}|{version}|{parametersJson}"));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// The parameter objects are newly deserialized by Params, so setting Unit and Description on
    /// them changes nothing stored.
    /// </summary>
    private static RecipeVersionDto ToDto(RecipeVersion v, IReadOnlyDictionary<string, Tag> tags) => new()
    {
        Version = v.Version,
        Status = v.Status,
        ChangeNote = v.ChangeNote,
        CreatedBy = v.CreatedBy,
        CreatedAt = Utc(v.CreatedAt),
        ApprovedBy = v.ApprovedBy,
        ApprovedAt = v.ApprovedAt is { } t ? Utc(t) : null,
        Hash = v.Hash,
        // Unit and description come from the tag as it is configured now.
        Parameters = Params(v).Select(p =>
        {
            // A tag that no longer exists gets an empty unit and description.
            tags.TryGetValue(p.Tag, out var info);
            p.Unit = info?.Unit ?? "";
            p.Description = info?.Description ?? "";
            return p;
        }).ToList(),
    };

    private static RecipeDownloadDto ToDto(RecipeDownload d) => new()
    {
        Id = d.Id,
        RecipeId = d.RecipeId,
        RecipeName = d.RecipeName,
        Version = d.Version,
        UserName = d.UserName,
        Reason = d.Reason,
        StartedAt = Utc(d.StartedAt),
        FinishedAt = d.FinishedAt is { } t ? Utc(t) : null,
        Status = d.Status,
        Results = JsonSerializer.Deserialize<List<RecipeDownloadResult>>(d.ResultsJson, Json) ?? [],
    };

    /// <summary>
    /// Marks the value as UTC without converting it; the times passed in are stored from
    /// DateTime.UtcNow.
    /// </summary>
    private static DateTime Utc(DateTime t) => DateTime.SpecifyKind(t, DateTimeKind.Utc);

    /// <summary>
    /// "?" stands for no good live value at the time.
    /// </summary>
    private static string Num(double? v) => v?.ToString("G6") ?? "?";

    /// <summary>
    /// Keeps the first n characters: "abcdef" with n = 4 gives "abcd".
    /// </summary>
    private static string Trunc(string s, int n) => s.Length <= n ? s : s[..n];
}
