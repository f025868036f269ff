namespace ModbusDatalogger.Server.Services;

/// <summary>Where the installation stands with its licence.</summary>
public enum LicenseMode
{
    /// <summary>A valid key for this machine.</summary>
    Licensed,
    /// <summary>The first 30 days, with every feature.</summary>
    Trial,
    /// <summary>The trial is over; the engineering side is locked for a grace period.</summary>
    TrialEnded,
    /// <summary>A key that stopped checking out, within its grace period.</summary>
    Grace,
    /// <summary>A key whose evidence is invalid, past its grace.</summary>
    Restricted,
    /// <summary>Nothing usable: services stop.</summary>
    Paused,
    /// <summary>The licence ran out.</summary>
    Expired,
}
