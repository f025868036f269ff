using System.ComponentModel.DataAnnotations;

namespace ModbusDatalogger.Server.Models.Entities;

/// <summary>
/// Recipe versioning — a numbered snapshot of a recipe's parameter list, with who
/// created it, who approved it and why it changed.
/// </summary>
public class RecipeVersion
{
    [Key]
    public int Id { get; set; }

    public int RecipeId { get; set; }        // the RecipeTemplate
    public int Version { get; set; }

    [MaxLength(20)] public string Status { get; set; } = "Draft"; // Draft / Approved

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    [MaxLength(256)] public string CreatedBy { get; set; } = "";

    public DateTime? ApprovedAt { get; set; }

    [MaxLength(256)] public string ApprovedBy { get; set; } = "";

    /// <summary>Free-text reason for the change, left by the person who made it.</summary>
    [MaxLength(500)] public string ChangeNote { get; set; } = "";

    public string ParametersJson { get; set; } = "[]";

    /// <summary>Hash sealing this version's record.</summary>
    [MaxLength(64)] public string Hash { get; set; } = "";
}
