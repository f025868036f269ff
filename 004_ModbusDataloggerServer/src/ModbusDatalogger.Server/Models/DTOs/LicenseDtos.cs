using System.ComponentModel.DataAnnotations;

namespace ModbusDatalogger.Server.Models.DTOs;

/// <summary>
/// Current licensing state. Surfaces the trial countdown and the activation-grace
/// countdown too - both are "free time" the operator should see before it runs out.
/// </summary>
public class LicenseStatusDto
{
    /// <summary>True when a licence activated AND its embedded expiry date is still in the future.</summary>
    public bool Licensed { get; set; }
    /// <summary>True only while the free trial has not expired (and there is no licence yet).</summary>
    public bool TrialActive { get; set; }
    public bool Expired { get; set; }
    /// <summary>True when the engineering tier is greyed out.</summary>
    public bool EngineeringLocked { get; set; }
    public bool Operational { get; set; } = true;
    /// <summary>"Licensed" | "Trial" | "Expired".</summary>
    public string Mode { get; set; } = "Trial";
    public string Message { get; set; } = "";
    /// <summary>Edition the current licence is valid for - e.g. "Plant". Client branches UI off this.</summary>
    public string Edition { get; set; } = "Plant";
    /// <summary>Client-visible labels, so the front end can show a clean list without knowing feature enum values.</summary>
    public List<string> Features { get; set; } = new();
    /// <summary>Connection-count cap on the current edition.</summary>
    public int MaxConnections { get; set; } = 32;

    /// <summary>Null = no limit.</summary>
    public int? MaxTags { get; set; }

    public int TrialDaysTotal { get; set; }
    /// <summary>Fractional days (e.g. 12.4).</summary>
    public double TrialDaysRemaining { get; set; }

    /// <summary>When the activation grace ends (UTC).</summary>
    public DateTime? GraceEndsUtc { get; set; }
    public double GraceDaysRemaining { get; set; }
    public int TrialMinutesTotal { get; set; }
    public double TrialMinutesRemaining { get; set; }
    /// <summary>The evaluation's wall-clock start and its expiry end (UTC).</summary>
    public DateTime? TrialStartUtc { get; set; }
    public DateTime? TrialEndUtc { get; set; }

    /// <summary>Detail fields, populated only when a licence has activated cleanly.</summary>
    public DateTime? ActivatedAtUtc { get; set; }
    public string? LicenseKeyMasked { get; set; }
    public string? LicensedTo { get; set; }
    public uint? LicenseSerial { get; set; }
    public string? LicenseMac { get; set; }
    public DateTime? ExpiresOn { get; set; }
    /// <summary>Human-readable reason a stored licence key currently fails validation, if any.</summary>
    public string? KeyProblem { get; set; }
    /// <summary>A valid licence whose machine identity no longer matches this host.</summary>
    public bool WrongMachine { get; set; }
    /// <summary>True for an evaluation licence.</summary>
    public bool Evaluation { get; set; }
    /// <summary>The adapter names the licence is bound to and what each resolves to on this host.</summary>
    public List<MachineAdapterDto> MachineAdapters { get; set; } = new();
}

/// <summary>
/// Everything an operator needs to get their locked copy to activate: the
/// machine's name plus its adapters, written out as a small text file they can
/// send to support. Nothing is sent by the server.
/// </summary>
public class LicenseTransferRequestDto
{
    public string Kind { get; set; } = "torroria-licence-transfer";
    public int FormatVersion { get; set; } = 1;
    public DateTime RequestedAtUtc { get; set; }
    public string RequestedBy { get; set; } = "";
    public string Reason { get; set; } = "";
    public string MachineName { get; set; } = "";
    public List<MachineAdapterDto> MachineAdapters { get; set; } = new();
    public string? CurrentKey { get; set; }
    public uint? LicenseSerial { get; set; }
    public string? LicensedTo { get; set; }
    public string? Edition { get; set; }
    public string? OldMac { get; set; }
    public string? NewMac { get; set; }
}

public class LicenseTransferRequest
{
    [MaxLength(300)] public string? Reason { get; set; }
}

public class ActivateLicenseRequest
{
    [Required] public string LicenseKey { get; set; } = "";
}
