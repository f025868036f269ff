namespace ModbusDatalogger.Server.Models.DTOs;

/// <summary>A network adapter whose MAC a licence can be bound to.</summary>
public class MachineAdapterDto
{
    public string Mac { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public bool Connected { get; set; }
}

/// <summary>One value a recipe writes to a tag.</summary>
public class RecipeParameterDto
{
    public string Tag { get; set; } = "";
    public double Value { get; set; }
    public string? Note { get; set; }
    /// <summary>Filled when shown: the tag's unit and description as configured now.</summary>
    public string Unit { get; set; } = "";
    public string Description { get; set; } = "";
}

/// <summary>A handover checklist item; State is Done, NA or Issue once answered.</summary>
public class ChecklistItemDto
{
    public string Item { get; set; } = "";
    public string State { get; set; } = "";
    public string Comment { get; set; } = "";
}

/// <summary>An alarm raised during a shift, as the logbook page lists it.</summary>
public class ShiftAlarmDto
{
    public long Id { get; set; }
    public DateTime Timestamp { get; set; }
    public string RuleName { get; set; } = "";
    public string Tag { get; set; } = "";
    public string Priority { get; set; } = "";
    public string Message { get; set; } = "";
}

/// <summary>An uploaded asset's metadata (never its bytes).</summary>
public class AssetDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public string ContentType { get; set; } = "";
    public long Size { get; set; }
    public DateTime CreatedAt { get; set; }
    public string CreatedBy { get; set; } = "";
    public AssetMetaDto? Meta { get; set; }
}

/// <summary>A note placed on the trend timeline.</summary>
public class TrendAnnotationDto
{
    public long Id { get; set; }
    public DateTime AtUtc { get; set; }
    public string Tag { get; set; } = "";
    public string Text { get; set; } = "";
    public string UserName { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public bool CanDelete { get; set; }
}
