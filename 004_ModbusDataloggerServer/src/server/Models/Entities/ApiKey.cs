using System;

namespace ModbusDatalogger.Server.Models.Entities;

/// <summary>
/// API-Schlüssel für maschinelle Abfragen. Nur der Hash wird gespeichert.
/// </summary>
public class ApiKey
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string KeyHash { get; set; } = "";
    /// <summary>Anzeigbarer Anfang des Schlüssels.</summary>
    public string Prefix { get; set; } = "";
    public string Role { get; set; } = "Viewer";
    public bool Enabled { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? LastUsedAt { get; set; }
}
