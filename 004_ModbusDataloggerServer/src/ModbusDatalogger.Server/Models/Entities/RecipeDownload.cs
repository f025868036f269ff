using System.ComponentModel.DataAnnotations;

namespace ModbusDatalogger.Server.Models.Entities;

/// <summary>
/// <para>Each download of a recipe — what was requested, by whom and why, and
/// what each target ended up with.</para>
/// <para><c>FinishedAt</c> stays null while a run is still sending.</para>
/// </summary>
public class RecipeDownload
{
    [Key]
    public long Id { get; set; }

    public int RecipeId { get; set; }

    [MaxLength(100)] public string RecipeName { get; set; } = "";

    public int Version { get; set; }

    [MaxLength(256)] public string UserName { get; set; } = "";

    [MaxLength(500)] public string Reason { get; set; } = "";

    public DateTime StartedAt { get; set; } = DateTime.UtcNow;

    public DateTime? FinishedAt { get; set; }

    [MaxLength(20)] public string Status { get; set; } = "Completed";

    /// <summary>The per-target results, as JSON.</summary>
    public string ResultsJson { get; set; } = "[]";
}
