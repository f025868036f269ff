namespace ModbusDatalogger.Contracts;

/// <summary>
/// Server-side browse for the Tags page/API, with optional device, folder and text filters.
/// </summary>
public class TagQuery
{
    /// <summary>Null = every device.</summary>
    public int? DeviceId { get; set; }
    public int? GroupId { get; set; }

    /// <summary>Free-text filter.</summary>
    public string? Search { get; set; }

    public LogMode? LogMode { get; set; }
    public bool? HasAlarms { get; set; }
    public bool? Enabled { get; set; }

    /// <summary>Sort column.</summary>
    public string? Sort { get; set; }
    public bool Descending { get; set; }

    /// <summary>1-based.</summary>
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 100;
}

public class TagPageDto
{
    public int Total { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
    public List<TagDto> Items { get; set; } = new();
}

/// <summary>
/// A batch of tag creates, updates and deletes. DryRun asks for validation without writing.
/// Update rows carry the <see cref="TagDto.Version"/> they were read at.
/// </summary>
public class TagBulkRequest
{
    public bool DryRun { get; set; }
    public List<TagDto> Create { get; set; } = new();
    public List<TagDto> Update { get; set; } = new();
    public List<int> Delete { get; set; } = new();
}

public class TagRowError
{
    public int Index { get; set; }
    public int? TagId { get; set; }
    public string Operation { get; set; } = "";
    public string Name { get; set; } = "";
    public string Message { get; set; } = "";
}

public class TagBulkResult
{
    public bool Applied { get; set; }
    public int Created { get; set; }
    public int Updated { get; set; }
    public int Deleted { get; set; }
    public int Unchanged { get; set; }
    public List<TagRowError> Errors { get; set; } = new();
    public List<string> Warnings { get; set; } = new();

    /// <summary>Ids assigned to the Create batch.</summary>
    public List<int> CreatedIds { get; set; } = new();
}

/// <summary>
/// One tag in the compact whole-site tag list: id, where it lives, its limits, and the
/// flags needed to build dashboard tiles and charts.
/// </summary>
public class TagCatalogItem
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int DeviceId { get; set; }
    /// <summary>Folder path within the device — "" = sits directly under it.</summary>
    public string Path { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string Description { get; set; } = "";
    public string Unit { get; set; } = "";
    public TagDataType DataType { get; set; }
    public bool Writable { get; set; }
    public double? EngLow { get; set; }
    public double? EngHigh { get; set; }
    public double? WriteMin { get; set; }
    public double? WriteMax { get; set; }
    public bool IsEnabled { get; set; } = true;
    public LogMode LogMode { get; set; }
    public int Decimals { get; set; } = 2;
    /// <summary>Set for system tags.</summary>
    public bool IsSystem { get; set; }
    public bool ShowOnDashboard { get; set; } = true;
    public string TileColor { get; set; } = "";
    public string TileSize { get; set; } = "medium";
    public int TileFontSize { get; set; }
    public int SortOrder { get; set; }
}
