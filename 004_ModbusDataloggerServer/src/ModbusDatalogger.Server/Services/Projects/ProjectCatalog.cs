using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Historian;

namespace ModbusDatalogger.Server.Services.Projects;

/// <summary>
/// Manages named project databases. Each project is a plain folder under &lt;DataDir&gt;/projects
/// holding datalogger.db plus its history; switching projects means connecting to another file.
/// The catalog itself (projects.json) deliberately lives outside any project folder so that a project
/// can be archived, copied, or deleted without losing track of the rest.
/// </summary>
public sealed class ProjectCatalog
{
    /// <summary>The database file name is fixed; the folder identifies the project.</summary>
    public const string DbFileName = "datalogger.db";

    /// <summary>The idle database lives in its own folder so it is never listed as a project.</summary>
    private const string IdleFolder = ".idle";

    private const string CatalogFile = "projects.json";
    private const string DeletedFolder = "_deleted";
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private static readonly Regex NonSlug = new("[^a-z0-9]+", RegexOptions.Compiled);

    private readonly object _lock = new();

    public ProjectCatalog(string dataDir)
    {
        DataDir = dataDir;
        Root = Path.Combine(dataDir, "projects");
    }

    public string DataDir { get; }
    public string Root { get; }

    /// <summary>The empty database the service holds while no project is open.</summary>
    public string IdleDbPath => Path.Combine(Root, IdleFolder, DbFileName);

    public string FolderFor(string id) => Path.Combine(Root, id);
    public string DbPathFor(string id) => Path.Combine(FolderFor(id), DbFileName);
    private string CatalogPath => Path.Combine(Root, CatalogFile);

    public Entry? Active {
        get {
            var doc = Load();
            return doc.Projects.FirstOrDefault(p => p.Id == doc.ActiveProjectId);
        }
    }

    /// <summary>The project the running service is connected to; null while idle.</summary>
    public Entry? Running { get; set; }

    public IReadOnlyList<Entry> All => Load().Projects;

    public Entry? Find(string id) => Load().Projects.FirstOrDefault(p => p.Id == id);

    /// <summary>
    /// First-run migration: a service upgraded from a version without projects carries its whole
    /// configuration and history beside the system database. Rather than asking the operator to redeploy it,
    /// that data becomes the project that was already running. Without a pre-existing database the
    /// service starts idle.
    /// </summary>
    public void EnsureInitialized(string systemDbPath, ILogger logger)
    {
        Directory.CreateDirectory(Root);
        if (File.Exists(CatalogPath)) return;

        var doc = new Document();
        if (File.Exists(systemDbPath) && new FileInfo(systemDbPath).Length > 0 && HasProjectData(systemDbPath))
        {
            var folder = FolderFor("default");
            Directory.CreateDirectory(folder);
            var dbTarget = DbPathFor("default");
            if (!File.Exists(dbTarget))
                CopyDatabase(systemDbPath, dbTarget);

            // Move the companion files only. Copying and deleting the main database loses the
            // history, because the active writer holds it open.
            var baseDir = Path.GetDirectoryName(systemDbPath)!;
            foreach (var f in new[] { "historian.db", "historian.db-wal", "historian.db-shm", "simulator-state.json" })
                MoveIfPresent(Path.Combine(baseDir, f), Path.Combine(folder, f));
            foreach (var dir in new[] { "archive", "backups" })
            {
                var src = Path.Combine(baseDir, dir);
                var dst = Path.Combine(folder, dir);
                if (Directory.Exists(src) && !Directory.Exists(dst))
                    Directory.Move(src, dst);
            }

            doc.Projects.Add(new Entry
            {
                Id = "default",
                Name = "Default project",
                Description = "Configuration and history from before projects were introduced.",
                CreatedUtc = DateTime.UtcNow,
                CreatedBy = "System",
                LastOpenedUtc = DateTime.UtcNow,
            });
            doc.ActiveProjectId = "default";
            logger.LogInformation("Moved the existing configuration and historian into project '{Id}' ({Folder})",
                "default", folder);
        }
        Save(doc);
    }

    /// <summary>
    /// True when the file holds real project data. An empty database file is not proof that the
    /// service had been configured.
    /// </summary>
    private static bool HasProjectData(string dbPath)
    {
        try
        {
            using var c = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbPath};Mode=ReadOnly;Pooling=False");
            c.Open();
            foreach (var table in new[] { "Devices", "Tags", "HmiScreens", "AlarmRules", "_v15_DeviceConfigs" })
            {
                using var cmd = c.CreateCommand();
                cmd.CommandText = $"SELECT EXISTS(SELECT 1 FROM sqlite_master WHERE type='table' AND name='{table}') AND EXISTS(SELECT 1 FROM \"{table}\" LIMIT 1)";
                try { if (Convert.ToInt64(cmd.ExecuteScalar()) == 1) return true; }
                catch (SqliteException) { /* table missing in an older schema */ }
            }
        }
        catch (Exception) { return true; }
        // Readable but empty of configuration: only keep it if history exists to preserve.
        return File.Exists(Path.Combine(Path.GetDirectoryName(dbPath)!, "historian.db"));
    }

    public Entry Create(string name, string description, string createdBy, string? copyFromId)
    {
        name = name.Trim();
        if (name.Length is > 80 or 0) throw new InvalidOperationException("Project name must be 1-80 characters.");

        lock (_lock)
        {
            var doc = Load();
            if (doc.Projects.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException($"A project named '{name}' already exists.");

            Entry? source = null;
            if (!string.IsNullOrEmpty(copyFromId))
                source = doc.Projects.FirstOrDefault(p => p.Id == copyFromId)
                    ?? throw new InvalidOperationException("The project to copy no longer exists.");

            var id = UniqueId(name, doc);
            Directory.CreateDirectory(FolderFor(id));
            if (source is not null && File.Exists(DbPathFor(source.Id)))
                CopyDatabase(DbPathFor(source.Id), DbPathFor(id));

            var entry = new Entry
            {
                Id = id,
                Name = name,
                Description = description.Trim(),
                CreatedUtc = DateTime.UtcNow,
                CreatedBy = createdBy,
            };
            doc.Projects.Add(entry);
            Save(doc);
            return entry;
        }
    }

    public Entry Update(string id, string name, string description)
    {
        name = name.Trim();
        if (name.Length is > 80 or 0) throw new InvalidOperationException("Project name must be 1-80 characters.");

        lock (_lock)
        {
            var doc = Load();
            var entry = doc.Projects.FirstOrDefault(p => p.Id == id) ?? throw new InvalidOperationException("Project not found.");
            if (doc.Projects.Any(p => p.Id != id && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException($"A project named '{name}' already exists.");

            entry.Name = name;
            entry.Description = description.Trim();
            Save(doc);
            return entry;
        }
    }

    public void Delete(string id)
    {
        lock (_lock)
        {
            var doc = Load();
            var entry = doc.Projects.FirstOrDefault(p => p.Id == id)
                ?? throw new InvalidOperationException("Project not found.");
            if (doc.ActiveProjectId == id)
                throw new InvalidOperationException("The running project cannot be deleted. Open another project first.");

            var folder = FolderFor(id);
            if (Directory.Exists(folder))
            {
                // Move instead of deleting: projects hold the only copy of this history, and a wrongly
                // clicked delete should be recoverable from disk.
                var trash = Path.Combine(Root, DeletedFolder);
                Directory.CreateDirectory(trash);
                Directory.Move(folder, Path.Combine(trash, $"{id}-{DateTime.Now:yyyyMMdd-HHmmss}"));
            }
            doc.Projects.Remove(entry);
            Save(doc);
        }
    }

    public void SetActive(string id)
    {
        lock (_lock)
        {
            var doc = Load();
            var entry = doc.Projects.FirstOrDefault(p => p.Id == id)
                ?? throw new InvalidOperationException("Project not found.");
            doc.ActiveProjectId = id;
            entry.LastOpenedUtc = DateTime.UtcNow;
            Save(doc);
        }
    }

    public ProjectSummaryDto Summarize(Entry e, string? activeId)
    {
        var dto = new ProjectSummaryDto
        {
            Id = e.Id,
            Name = e.Name,
            Description = e.Description,
            CreatedUtc = e.CreatedUtc,
            CreatedBy = e.CreatedBy,
            LastOpenedUtc = e.LastOpenedUtc,
            IsActive = e.Id == activeId,
        };

        var configPath = DbPathFor(e.Id);
        FileInfo[] files = { new(configPath), new(configPath + "-wal"),
            new(HistorianDb.PathFor(configPath)), new(HistorianDb.PathFor(configPath) + "-wal") };
        foreach (var f in files) if (f.Exists) dto.SizeBytes += f.Length;

        if (!File.Exists(configPath)) return dto;
        try
        {
            using var c = new SqliteConnection($"Data Source={configPath};Mode=ReadOnly;Pooling=False");
            c.Open();
            dto.Devices = Count(c, "Devices");
            dto.Tags = Count(c, "Tags");
            dto.Screens = Count(c, "HmiScreens");
            dto.AlarmRules = Count(c, "AlarmRules");
        }
        catch (SqliteException) { /* old schema missing a table; show zeros rather than failing the list */ }
        return dto;
    }

    private static int Count(SqliteConnection c, string table)
    {
        try
        {
            using var cmd = c.CreateCommand();
            // Table names cannot be parameterized; these are fixed constants, not user input.
            cmd.CommandText = $"SELECT COUNT(*) FROM \"{table}\"";
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
        catch (SqliteException) { return 0; }
    }

    private static string UniqueId(string name, Document doc)
    {
        var slug = NonSlug.Replace(name.ToLowerInvariant(), "-").Trim('-');
        if (slug.Length > 40) slug = slug[..40].Trim('-');
        if (slug.Length == 0) slug = "project";
        var id = slug;
        for (var n = 2; doc.Projects.Any(p => p.Id == id) || id is IdleFolder or DeletedFolder; n++)
            id = $"{slug}-{n}";
        return id;
    }

    private static void CopyDatabase(string source, string target)
    {
        // VACUUM INTO folds the WAL in and leaves a single self-contained file, so the copy opens
        // cleanly and stays small instead of inheriting page free space from a long-running historian.
        using var c = new SqliteConnection($"Data Source={source};Pooling=False");
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "VACUUM INTO $target";
        cmd.Parameters.AddWithValue("$target", target);
        cmd.ExecuteNonQuery();
    }

    private static void MoveIfPresent(string src, string dst)
    {
        if (File.Exists(src) && !File.Exists(dst)) File.Move(src, dst);
    }

    private Document Load()
    {
        lock (_lock)
        {
            if (!File.Exists(CatalogPath)) return new();
            return JsonSerializer.Deserialize<Document>(File.ReadAllText(CatalogPath), Json) ?? new();
        }
    }

    private void Save(Document doc)
    {
        lock (_lock)
        {
            Directory.CreateDirectory(Root);
            // Write-then-rename: a crash mid-save must never truncate the catalog, which would orphan
            // every project folder on disk.
            var tmp = CatalogPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(doc, Json));
            File.Move(tmp, CatalogPath, overwrite: true);
        }
    }

    public sealed class Entry
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public DateTime CreatedUtc { get; set; }
        public string CreatedBy { get; set; } = "";
        public DateTime? LastOpenedUtc { get; set; }
    }

    private sealed class Document
    {
        public string? ActiveProjectId { get; set; }
        public List<Entry> Projects { get; set; } = new();
    }
}
