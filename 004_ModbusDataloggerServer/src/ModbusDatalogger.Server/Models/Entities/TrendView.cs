using System.ComponentModel.DataAnnotations;

namespace ModbusDatalogger.Server.Models.Entities;

/// <summary>
/// <para>A saved Trends view — its pens, time range and comparison mode.
/// <see cref="Area"/> groups views by the plant area they cover; the view's own
/// <see cref="LowLimit"/>/<see cref="HighLimit"/> apply to <see cref="FocusTag"/>.</para>
///
/// <para><see cref="OwnerUserId"/>/<see cref="OwnerName"/> record who saved the view;
/// <see cref="Shared"/> makes it visible to the whole team.</para>
/// </summary>
public class TrendView
{
    [Key]
    public int Id { get; set; }

    [Required, MaxLength(100)]
    public string Name { get; set; } = "";

    /// <summary>Which user this saved view belongs to (empty = an old, ownerless view).
    /// Not a foreign key.</summary>
    [MaxLength(450)]
    public string OwnerUserId { get; set; } = "";

    /// <summary>Denormalised so the shared-view list can show <i>"by &lt;name&gt;"</i>
    /// without a user lookup per row.</summary>
    [MaxLength(256)]
    public string OwnerName { get; set; } = "";

    /// <summary>The plant area this view covers (e.g. "Filling"). Empty = ungrouped.</summary>
    [MaxLength(100)]
    public string Area { get; set; } = "";

    /// <summary>Whether the whole team should see this view. False by default.</summary>
    public bool Shared { get; set; }

    public bool IsDefault { get; set; }

    /// <summary>JSON array of pens — [{kind:"live"|"saved"|"file", tagName?, connectionId?,
    /// runId?, historyFile?, color, role:"left"|"right", alarmBanding, label?}].</summary>
    public string PensJson { get; set; } = "[]";

    /// <summary>The tag the view's own limits apply to.</summary>
    [MaxLength(100)]
    public string FocusTag { get; set; } = "";

    public int RangeMinutes { get; set; } = 60;
    [MaxLength(20)]
    public string Compare { get; set; } = "off";

    /// <summary>The view's own bounds for <see cref="FocusTag"/>. Only meaningful when
    /// <see cref="FocusTag"/> is set.</summary>
    public double? LowLimit { get; set; }
    public double? HighLimit { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>A timestamped note on the trend chart, attached to a specific moment
/// (and optional tag), visible to the whole team.</summary>
public class TrendAnnotation
{
    [Key]
    public long Id { get; set; }

    public DateTime AtUtc { get; set; }

    [MaxLength(100)]
    public string Tag { get; set; } = "";

    [Required, MaxLength(500)]
    public string Text { get; set; } = "";

    [MaxLength(450)]
    public string UserId { get; set; } = "";

    [MaxLength(256)]
    public string UserName { get; set; } = "";

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
