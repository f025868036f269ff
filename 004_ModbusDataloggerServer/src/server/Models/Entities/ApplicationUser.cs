#nullable disable
using System;
using Microsoft.AspNetCore.Identity;

namespace ModbusDatalogger.Server.Models.Entities;

/// <summary>Benutzerkonto der Weboberfläche.</summary>
public class ApplicationUser : IdentityUser
{
    public string DisplayName { get; set; } = "";
    public string Role { get; set; } = "Viewer";
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Erzwungene Passwortänderung bei der nächsten Anmeldung.
    /// </summary>
    public bool MustChangePassword { get; set; }

    /// <summary>
    /// Quelle des Kontos (Standard "Local").
    /// </summary>
    public string AuthSource { get; set; } = "Local";

    /// <summary>Zuordnung zu einem externen Konto.</summary>
    public string ExternalId { get; set; }

    /// <summary>Letzte erfolgreiche Anmeldung.</summary>
    public DateTime? LastLoginAt { get; set; }
}
