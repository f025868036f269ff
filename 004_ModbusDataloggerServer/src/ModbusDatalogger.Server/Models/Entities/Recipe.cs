using System.ComponentModel.DataAnnotations;

namespace ModbusDatalogger.Server.Models.Entities;

/// <summary>A named recipe; its parameter values live in <see cref="RecipeVersion"/> rows.</summary>
public class Recipe
{
    [Key]
    public int Id { get; set; }

    [Required, MaxLength(100)] public string Name { get; set; } = "";

    /// <summary>The product this recipe makes; null = not tied to a product.</summary>
    public int? ProductId { get; set; }

    [MaxLength(500)] public string Description { get; set; } = "";

    public bool Archived { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
