using System.Threading.RateLimiting;
using Microsoft.AspNetCore.RateLimiting;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Licensing;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Services;

/// <summary>
/// Result of a license evaluation: the current mode, the entitlement, the check result,
/// the license and the trial and grace deadlines.
/// </summary>
public sealed record LicenseEvaluation(
    LicenseMode Mode,
    LicenseEntitlement Entitlement,
    LicenseCheck Check,
    LicenseInfo License,
    DateTime TrialEndsUtc,
    DateTime? GraceEndsUtc)
{
    /// <summary>True when services should actually run. Driven by <see cref="LicenseMode.Paused"/>.</summary>
    public bool Operational => Mode != LicenseMode.Paused;

    /// <summary>True when accesses, polls, alarms must be suspended (TrialEnded, Paused or Expired).</summary>
    public bool EngineeringLocked => Mode is LicenseMode.TrialEnded or LicenseMode.Paused or LicenseMode.Expired;

    /// <summary>True when the instance is in a demo window (Trial or TrialEnded).</summary>
    public bool Evaluation => Mode is LicenseMode.Trial or LicenseMode.TrialEnded;
}
