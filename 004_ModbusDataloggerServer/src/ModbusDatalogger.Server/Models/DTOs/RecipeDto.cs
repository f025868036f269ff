/*
 * Carries recipe data between server and client. A recipe holds its version history, and each
 * version holds its parameters and approval fields. A draft request submits new parameters with a
 * change note. Preview rows compare targets with current values before a download. Download
 * records keep per-tag write and read-back results, next to the change events.
 */
namespace ModbusDatalogger.Server.Models.DTOs;

public class RecipeVersionDto
{
    public int Version { get; set; }
    /// <summary>Approved | Draft.</summary>
    public string Status { get; set; } = "Draft";
    public List<RecipeParameterDto> Parameters { get; set; } = new();
    public string ChangeNote { get; set; } = "";
    public string CreatedBy { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public string ApprovedBy { get; set; } = "";
    /// <summary>
    /// Status defaults to Draft, ApprovedBy to empty and ApprovedAt to null, so a newly constructed
    /// version reads as unapproved.
    /// </summary>
    public DateTime? ApprovedAt { get; set; }
    /// <summary>Hash chain link - an approved version cannot be altered unnoticed.</summary>
    public string Hash { get; set; } = "";
}
public class RecipeDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public int? ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public bool Archived { get; set; }
    /// <summary>
    /// Nullable, so a recipe can have no approved version; HasDraft is reported separately.
    /// </summary>
    public int? ApprovedVersion { get; set; }
    public bool HasDraft { get; set; }
    public int ParameterCount { get; set; }
    public DateTime? LastDownloadAt { get; set; }
    /// <summary>Full history with the per-version parameters (list arrives without).</summary>
    public List<RecipeVersionDto> Versions { get; set; } = new();
}
public class RecipeDraftRequest
{
    public List<RecipeParameterDto> Parameters { get; set; } = new();
    public string ChangeNote { get; set; } = "";
}
/// <summary>One row of a preview before download.</summary>
public class RecipePreviewRow
{
    public string Tag { get; set; } = "";
    public string Unit { get; set; } = "";
    public double Target { get; set; }
    /// <summary>
    /// Nullable, so a row can carry a target with no current value; Changes and Problem are filled
    /// independently of it.
    /// </summary>
    public double? Current { get; set; }
    public bool Changes { get; set; }
    public string Problem { get; set; } = "";
}
public class RecipeDownloadResult
{
    public string Tag { get; set; } = "";
    public double Target { get; set; }
    /// <summary>
    /// Before, Written, Verified and ReadBack record each step of one tag's write separately, so a
    /// row can show a value written but not verified.
    /// </summary>
    public double? Before { get; set; }
    public bool Written { get; set; }
    public bool Verified { get; set; }
    public double? ReadBack { get; set; }
    public string Message { get; set; } = "";
}
public class RecipeDownloadDto
{
    public long Id { get; set; }
    public int RecipeId { get; set; }
    public string RecipeName { get; set; } = "";
    public int Version { get; set; }
    public string UserName { get; set; } = "";
    public string Reason { get; set; } = "";
    public DateTime StartedAt { get; set; }
    /// <summary>
    /// Null while a download has no finish time.
    /// </summary>
    public DateTime? FinishedAt { get; set; }
    /// <summary>Running | Completed | Failed.</summary>
    public string Status { get; set; } = "";
    public List<RecipeDownloadResult> Results { get; set; } = new();
}
public class RecipeChangeEvent
{
    public DateTime At { get; set; }
    /// <summary>Created | Approved | Downloaded.</summary>
    public string Kind { get; set; } = "";
    public string RecipeName { get; set; } = "";
    public int Version { get; set; }
    public string User { get; set; } = "";
    public string Detail { get; set; } = "";
    public List<string> Changes { get; set; } = new();
}
