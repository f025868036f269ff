using System.ComponentModel.DataAnnotations;

namespace ModbusDatalogger.Server.Models.Entities;

/// <summary>
/// <para>Version history for a saved document (such as a Script or Trend View),
/// so editing a document keeps a record of what it was.</para>
///
/// <para>Stored as the entity's own serialized JSON (<see cref="Json"/>) rather
/// than a typed column-per-field copy, so one table serves every document type.</para>
/// </summary>
public class DocumentRevision
{
    [Key]
    public int Id { get; set; }

    /// <summary><c>"Script"</c> or <c>"TrendView"</c> — a plain string rather than an
    /// enum.</summary>
    [Required, MaxLength(20)] public string DocType { get; set; } = "";

    /// <summary>The document's own key. Not a foreign key.</summary>
    public int DocId { get; set; }

    /// <summary>A copy of the doc's <c>Name</c> at the time of this save, so the
    /// revision list reads on its own without loading the <see cref="Json"/> blob.</summary>
    [MaxLength(200)] public string Name { get; set; } = "";

    /// <summary>The whole entity, as JSON.</summary>
    public string Json { get; set; } = "{}";

    [MaxLength(100)] public string SavedBy { get; set; } = "";

    public DateTime SavedAt { get; set; } = DateTime.UtcNow;
}
