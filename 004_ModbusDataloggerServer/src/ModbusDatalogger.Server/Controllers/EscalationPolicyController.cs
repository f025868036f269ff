/*
 * Carries an escalation policy between the API and the stored entity. From copies entity fields
 * out and expands the stored levels into a list through EscalationPlanner.Levels. ApplyTo writes
 * edited values back: it trims text, falls back to "High" for priorities, serializes levels to
 * JSON, clamps the repeat interval and stamps UpdatedAt.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ModbusDatalogger.Server.Helpers;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;
using ModbusDatalogger.Server.Services;
using ModbusDatalogger.Server.Services.Escalation;
using System.Security.Claims;

namespace ModbusDatalogger.Server.Controllers;

public class EscalationPolicyDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public int SortOrder { get; set; }
    public string MinPriority { get; set; } = "High";
    public string Areas { get; set; } = "";
    public List<EscalationLevel> Levels { get; set; } = new();
    public int RepeatMinutes { get; set; }
    public bool StopOnClear { get; set; } = true;
    public bool NotifyOnAck { get; set; } = true;
    public bool NotifyOnClear { get; set; }
    public string QuietStart { get; set; } = "";
    public string QuietEnd { get; set; } = "";
    public string QuietMinPriority { get; set; } = "High";

    /// <summary>
    /// Levels is filled from EscalationPlanner.Levels(p), so clients see a parsed list while the
    /// entity keeps LevelsJson.
    /// </summary>
    public static EscalationPolicyDto From(EscalationPolicy p) => new()
    {
        Id = p.Id,
        Name = p.Name,
        Enabled = p.Enabled,
        SortOrder = p.SortOrder,
        MinPriority = p.MinPriority,
        Areas = p.Areas,
        Levels = EscalationPlanner.Levels(p),
        RepeatMinutes = p.RepeatMinutes,
        StopOnClear = p.StopOnClear,
        NotifyOnAck = p.NotifyOnAck,
        NotifyOnClear = p.NotifyOnClear,
        QuietStart = p.QuietStart,
        QuietEnd = p.QuietEnd,
        QuietMinPriority = p.QuietMinPriority
    };

    /// <summary>
    /// Name, Areas, QuietStart and QuietEnd must be non-null here, because each is trimmed before
    /// it is stored.
    /// </summary>
    public void ApplyTo(EscalationPolicy p)
    {
        p.Name = Name.Trim();
        p.Enabled = Enabled;
        p.SortOrder = SortOrder;
        // A MinPriority that Rank scores 0 or below is replaced with "High" instead of being
        // stored as given.
        p.MinPriority = EscalationPlanner.Rank(MinPriority) > 0 ? MinPriority : "High";
        p.Areas = Areas.Trim();
        p.LevelsJson = EscalationPlanner.LevelsToJson(Levels);
        // Keeps the interval within 0 to 1440 minutes: 2000 is stored as 1440 and -5 as 0.
        p.RepeatMinutes = Math.Clamp(RepeatMinutes, 0, 1440);
        p.StopOnClear = StopOnClear;
        p.NotifyOnAck = NotifyOnAck;
        p.NotifyOnClear = NotifyOnClear;
        p.QuietStart = QuietStart.Trim();
        p.QuietEnd = QuietEnd.Trim();
        p.QuietMinPriority = EscalationPlanner.Rank(QuietMinPriority) > 0 ? QuietMinPriority : "High";
        // Stamped in UTC on every apply, even when no value changed.
        p.UpdatedAt = DateTime.UtcNow;
    }
}
