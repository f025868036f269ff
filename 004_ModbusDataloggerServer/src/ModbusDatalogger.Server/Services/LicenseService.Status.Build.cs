/*
 * Turns a licence evaluation and the stored licence state into the status object the browser
 * shows. The shared fields come from the evaluation, its key check and the licence that check
 * carries. A switch on the mode then writes the message and the countdowns that belong to that
 * mode. Last, the entitlement supplies the edition, the limits and the enabled features. The
 * licensable network adapters are listed again on every call.
 */
using ModbusDatalogger.Licensing;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services;

public partial class LicenseService
{
    // What the browser shows: the mode, its message, the date the trial ends,
    // the edition's entitlement, and (for a licence) who it is to and which PC.
    // Built from an already-evaluated state, so GetStatusAsync and
    // ActivateAsync agree on the wording and the deadlines shown.
    private LicenseStatusDto BuildStatus(LicenseState state, LicenseEvaluation eval)
    {
        var now = _utcNow();
        var check = eval.Check;
        var info = eval.License;
        // Whole days left before the grace deadline, rounded up and never negative. With 3.2 days
        // left this gives 4; a passed deadline gives 0, and no deadline (null) also gives 0.
        var payInDays = Math.Max(0, Math.Ceiling((eval.GraceEndsUtc - now)?.TotalDays ?? 0));
        // Only read in the Trial case below.
        var left = eval.TrialEndsUtc - now;

        // LicenseKeyMasked is set only when the check produced a licence. KeyProblem is set only
        // when the key failed with a named problem, so it stays null when there is no key or the
        // key is valid.
        var dto = new LicenseStatusDto
        {
            Mode = eval.Mode.ToString(),
            Licensed = eval.Mode == LicenseMode.Licensed,
            Operational = eval.Operational,
            EngineeringLocked = eval.EngineeringLocked,
            Evaluation = eval.Evaluation,
            TrialDaysTotal = TrialDays,
            TrialMinutesTotal = TrialDays * 24 * 60,
            TrialStartUtc = state.TrialStartUtc,
            TrialEndUtc = eval.TrialEndsUtc,
            GraceEndsUtc = eval.GraceEndsUtc,
            ActivatedAtUtc = state.ActivatedAtUtc,
            LicenseKeyMasked = check?.License != null ? LicenseKey.Mask(state.LicenseKey) : null,
            LicensedTo = info?.Customer,
            LicenseSerial = info?.Serial,
            LicenseMac = info?.Mac,
            ExpiresOn = info?.ExpiresOn?.ToDateTime(TimeOnly.MinValue),
            KeyProblem = check is { IsValid: false, Problem: not LicenseProblem.None } ? check.Message : null,
            WrongMachine = check?.Problem == LicenseProblem.WrongMachine,
            MachineAdapters = MachineIdentity.GetLicensableAdapters().Select(a => new MachineAdapterDto
                { Mac = a.Mac, Name = a.Name, Description = a.Description, Connected = a.IsUp }).ToList(),
        };

        switch (eval.Mode)
        {
            case LicenseMode.Licensed:
                // Licensed mode is only returned with the licence from a valid check, so info is
                // not null here.
                dto.Message = $"Licensed to {info!.Customer}";
                break;
            case LicenseMode.Trial:
                dto.TrialActive = true;
                // Both counts round up, so 90 seconds left shows as 2 minutes and 1 day.
                dto.TrialMinutesRemaining = Math.Ceiling(left.TotalMinutes);
                dto.TrialDaysRemaining = Math.Ceiling(left.TotalDays);
                dto.Message = $"Evaluation: {DaysText(left)} remaining. Every feature is enabled; reports are watermarked.";
                break;
            case LicenseMode.Grace:
                dto.GraceDaysRemaining = payInDays;
                // Uses a generic wording when the check reported no problem. The closing advice
                // depends on whether the key failed because it belongs to a different machine.
                dto.Message = $"{dto.KeyProblem ?? "The licence key is not valid on this PC."} " +
                              $"Everything keeps working for {payInDays:0} more day(s). " +
                              (dto.WrongMachine ? "send a licence-transfer request to Torroria."
                                                : "enter a renewed licence key.");
                break;
            case LicenseMode.Restricted:
                dto.Message = (dto.KeyProblem ?? "The licence is no longer valid.")
                    + " Data acquisition, alarms, screens and reports continue; "
                    + "engineering changes are locked until a valid key is entered.";
                break;
            case LicenseMode.TrialEnded:
                // Flagged as expired even though logging goes on; payInDays counts down to the end
                // of the GraceDays that follow the trial.
                dto.Expired = true;
                dto.GraceDaysRemaining = payInDays;
                dto.Message = $"The 30-day evaluation has ended. Logging continues for {payInDays:0} more day(s) so no data is lost; " +
                              "engineering is locked. Enter a licence key to continue.";
                break;
            default:
                // Reached for Paused and any mode not listed above. A known licence gets the
                // grace-ended wording, a key that failed without a licence gets its own problem
                // text, and otherwise the trial-ended text is shown.
                dto.Expired = true;
                dto.Message = info != null
                    ? $"{dto.KeyProblem} The {GraceDays}-day grace period has ended and logging is paused. Enter a licence key for this PC (send Torroria a licence-transfer request)."
                    : dto.KeyProblem != null
                        ? dto.KeyProblem + " Logging is paused until a valid license key is entered."
                        : "No license key found. The evaluation has ended. Enter a license key to continue logging.";
                break;
        }

        // The entitlement decides the edition, the limits and the feature list shown.
        var entitlement = eval.Entitlement;
        dto.Edition = entitlement.Edition.ToString();
        dto.MaxConnections = entitlement.MaxConnections;
        dto.MaxTags = entitlement.MaxTags;
        // Every Feature value is tested against the entitlement, so the list follows the enum's
        // order and holds only the enabled features.
        dto.Features = Enum.GetValues<Feature>().Where(entitlement.Has).Select(f => f.ToString()).ToList();
        return dto;
    }

    private static string DaysText(TimeSpan left)
    {
        // One day or more shows whole days rounded up, so 2.3 days gives 3. Less than a day shows
        // hours rounded up with a floor of one: 9.6 hours gives 10, and an end already passed
        // gives 1.
        if (left.TotalDays >= 1)
            return $"{Math.Ceiling(left.TotalDays):0} day(s)";
        return $"{Math.Max(1, Math.Ceiling(left.TotalHours)):0} hour(s)";
    }
}
