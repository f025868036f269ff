/*
 * Holds production master data and signature records: downtime reasons for coding stops, products
 * with their ideal rate, and electronic signatures that tie a signer, a meaning and a reason to a
 * record through its hash.
 */
namespace ModbusDatalogger.Server.Models.Entities;

/// <summary>A downtime reason of the coding catalogue.</summary>
public class DowntimeReason
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public bool IsPlanned { get; set; }
    public string Color { get; set; } = "";
    public int SortOrder { get; set; }
    public bool Enabled { get; set; } = true;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>A product (SKU) with its ideal rate for OEE performance.</summary>
public class Product
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Format { get; set; } = "";
    /// <summary>
    /// Ideal output per minute, default 60; at that rate a 10-minute run should make 600 units, the
    /// reference that actual output is measured against for performance.
    /// </summary>
    public double IdealRatePerMin { get; set; } = 60;
    public string Unit { get; set; } = "pcs";
    public bool Enabled { get; set; } = true;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>An electronic signature (21 CFR Part 11) bound to a record by its hash.</summary>
public class ElectronicSignature
{
    public int Id { get; set; }
    public string RecordType { get; set; } = "";
    public string RecordId { get; set; } = "";
    public string Meaning { get; set; } = "";
    public string UserId { get; set; } = "";
    public string UserName { get; set; } = "";
    public string FullName { get; set; } = "";
    /// <summary>
    /// The signing service fills this from the trimmed X-ESign-Reason header, or leaves it empty
    /// when no reason was sent.
    /// </summary>
    public string Reason { get; set; } = "";
    /// <summary>
    /// Holds the hash the caller supplied at signing time, so the record's content as it stood then
    /// can be compared later.
    /// </summary>
    public string RecordHash { get; set; } = "";
    public DateTime SignedAtUtc { get; set; } = DateTime.UtcNow;
}
