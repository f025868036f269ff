using System.ComponentModel.DataAnnotations;

namespace ModbusDatalogger.Server.Models.Entities;

/// <summary>
/// A stored script that either runs server-side (<see cref="Kind"/> = "server") or
/// in the browser (<see cref="Kind"/> = "browser").
/// </summary>
public class Script
{
    [Key]
    public int Id { get; set; }

    [Required, MaxLength(100)] public string Name { get; set; } = "";
    [MaxLength(500)] public string Description { get; set; } = "";
    [Required, MaxLength(20)] public string Kind { get; set; } = "server"; // "server" | "browser"

    public bool Enabled { get; set; }

    /// <summary>For a server script: "manual" (a one-off Run) or "interval" (runs every
    /// <see cref="IntervalMs"/>).</summary>
    [Required, MaxLength(20)] public string Trigger { get; set; } = "manual";

    /// <summary>For an interval server script only.</summary>
    public int IntervalMs { get; set; } = 1000;

    /// <summary>Comma-separated tag names this script reads or writes.</summary>
    [MaxLength(4000)] public string Tags { get; set; } = "";

    /// <summary>The script source, stored as-is.</summary>
    public string Code { get; set; } = "";

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    [MaxLength(100)] public string UpdatedBy { get; set; } = "";
}
