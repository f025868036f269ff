using System.ComponentModel.DataAnnotations;

namespace ModbusDatalogger.Server.Models.Entities;

/// <summary>An uploaded 3D model or image, stored as a BLOB with its SHA-256.</summary>
public class Asset
{
    [Key]
    public int Id { get; set; }

    [Required, MaxLength(200)] public string Name { get; set; } = "";

    /// <summary><c>model</c> or <c>image</c>.</summary>
    [MaxLength(20)] public string Kind { get; set; } = "";

    [MaxLength(100)] public string ContentType { get; set; } = "";

    public long Size { get; set; }

    [MaxLength(64)] public string Sha256 { get; set; } = "";

    public byte[] Data { get; set; } = [];

    /// <summary>JSON metadata found by the validator (dimensions, mesh counts); null when none.</summary>
    public string? Meta { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    [MaxLength(100)] public string CreatedBy { get; set; } = "";
}
