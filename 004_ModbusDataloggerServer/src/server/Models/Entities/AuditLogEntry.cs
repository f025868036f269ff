/*
 * Defines one stored audit record. PreviousHash and Hash hold a hash chain meant to make later
 * changes visible, but this class only stores them, so the code that writes entries must fill them
 * in order.
 */
#nullable disable
using System;
using System.ComponentModel.DataAnnotations;

namespace ModbusDatalogger.Server.Models.Entities;

/// <summary>
/// Audit-Log-Eintrag mit Hash-Kette (PreviousHash/Hash) gegen nachträgliche
/// Änderungen, Kategorie und IP-Adresse.
/// </summary>
public class AuditLogEntry
{
    [Key] public long Id { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Entries that are not tied to a user fall back to "SYSTEM" and "System".
    /// </summary>
    [MaxLength(100)] public string UserId { get; set; } = "SYSTEM";
    [MaxLength(100)] public string UserName { get; set; } = "System";
    [Required, MaxLength(200)] public string Action { get; set; } = "";
    [MaxLength(100)] public string EntityType { get; set; }
    [MaxLength(100)] public string EntityId { get; set; }
    [MaxLength(50)] public string Category { get; set; } = "System";
    /// <summary>
    /// No length limit, unlike the other text columns.
    /// </summary>
    public string OldValue { get; set; }
    public string NewValue { get; set; }
    /// <summary>
    /// 45 characters fit the longest textual IPv6 form, including IPv4-mapped addresses.
    /// </summary>
    [MaxLength(45)] public string IpAddress { get; set; }
    [MaxLength(500)] public string Details { get; set; }
    [MaxLength(64)] public string PreviousHash { get; set; }
    [MaxLength(64)] public string Hash { get; set; }
}
