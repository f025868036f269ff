/*
 * Works out which licence mode the installation is in and exposes it as a status, an operational
 * flag, an entitlement, an activation result and a transfer request. Evaluate decides the mode
 * from the stored state and a key check. EvaluateAsync wraps it and persists the two pieces of
 * state the decision depends on: the last key that validated and the time a problem began.
 * CheckKey validates keys under a lock and reuses the last result and the MAC list for up to
 * RecheckInterval. Callers evaluate before they read the state, so the state passed to BuildStatus
 * already holds whatever EvaluateAsync saved.
 */
using ModbusDatalogger.Licensing;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services;

public partial class LicenseService
{
    public async Task<LicenseStatusDto> GetStatusAsync()
    {
        // Evaluates first because that call may save ProblemSinceUtc or LastValidKey in its own
        // context; the state read next then already carries those values.
        var eval = await EvaluateAsync();
        await using var db = await _dbFactory.CreateDbContextAsync();
        var state = await GetOrCreateAsync(db);
        return BuildStatus(state, eval);
    }

    /// <summary>True while the instance is allowed to acquire and log data.</summary>
    public async Task<bool> IsOperationalAsync() => (await EvaluateAsync()).Operational;

    public async Task<LicenseEntitlement> GetEntitlementAsync() => (await EvaluateAsync()).Entitlement;

    /// <summary>Evaluates the current licence mode, remembers the key that last
    /// validated in <c>LastValidKey</c> and records when a licence problem began.</summary>
    public async Task<LicenseEvaluation> EvaluateAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var state = await GetOrCreateAsync(db);
        var eval = Evaluate(state, _utcNow());
        var save = false;

        if (eval.Mode == LicenseMode.Licensed)
        {
            // Remembering the key lets Evaluate fall back to this licence's edition if the key
            // later becomes invalid or is removed. Clearing the problem time gives any later
            // problem a full grace period.
            if (state.LastValidKey != state.LicenseKey) { state.LastValidKey = state.LicenseKey; save = true; }
            if (state.ProblemSinceUtc != null) { state.ProblemSinceUtc = null; save = true; }
        }
        else if (eval.Mode is LicenseMode.Grace or LicenseMode.Restricted
                 || (eval.Mode == LicenseMode.Paused && eval.License != null))
        {
            // Only the first detection is recorded, so the grace end that Evaluate computes from
            // ProblemSinceUtc stays fixed across calls instead of moving forward. Paused without a
            // licence is the expired trial, and it is not tracked here.
            if (state.ProblemSinceUtc == null)
            {
                state.ProblemSinceUtc = _utcNow();
                save = true;
                _logger.LogWarning("Licence problem detected ({Problem}); {Days}-day grace period started",
                    eval.Check?.Problem, GraceDays);
            }
        }

        if (save)
            await db.SaveChangesAsync();
        return eval;
    }

    public async Task<LicenseStatusDto> ActivateAsync(string licenseKey, string? userId, string? userName, string? ipAddress)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var state = await GetOrCreateAsync(db);

        var check = CheckKey(licenseKey);
        if (!check.IsValid)
        {
            // An invalid key is not stored. The status reflects the existing state, and only its
            // message is replaced with the reason the key was rejected.
            var rejected = BuildStatus(state, Evaluate(state, _utcNow()));
            rejected.Message = check.Message;
            return rejected;
        }

        Store(state, licenseKey, userName);
        await db.SaveChangesAsync();
        _logger.LogInformation("License {Serial} for {Customer} activated by {User}",
            check.License!.Serial, check.License.Customer, userName);
        // Evaluates again after saving so the returned status shows the new mode.
        return BuildStatus(state, Evaluate(state, _utcNow()));
    }

    /// <summary>Validates a key. The result for the same key and the machine's
    /// MAC addresses are reused for at most <see cref="RecheckInterval"/>.</summary>
    public LicenseCheck CheckKey(string? licenseKey)
    {
        lock (_checkLock)
        {
            var now = _utcNow();
            // A cache hit needs the same key, an age under five minutes and a clock that has not
            // gone back. A key checked at 10:00 is reused at 10:04 and checked again at 10:05.
            // Only one key is held, so checking a different key replaces the entry.
            if (_checked != null && licenseKey == _checkedKey && now - _checkedAt < RecheckInterval && now >= _checkedAt)
                return _checked;

            // The MAC set keeps its own timestamp and is re-read under the same rules, so a change
            // of network adapter is picked up within the interval.
            if (_machineMacs == null || now - _machineMacsAt >= RecheckInterval || now < _machineMacsAt)
            {
                _machineMacs = _readMachineMacs();
                _machineMacsAt = now;
            }

            _checked = LicenseValidator.Check(licenseKey, _verifier, _machineMacs, now);
            _checkedKey = licenseKey;
            _checkedAt = now;
            return _checked;
        }
    }

    // Cache of the last key check and of the machine's MAC addresses.
    private readonly object _checkLock = new();
    /// <summary>
    /// These timestamps and cached values are read and written only inside CheckKey, under
    /// _checkLock.
    /// </summary>
    private IReadOnlySet<string>? _machineMacs;
    private DateTime _machineMacsAt;
    private string? _checkedKey;
    private LicenseCheck? _checked;
    private DateTime _checkedAt;

    /// <summary>The licence mode the installation is in at a given moment.</summary>
    internal LicenseEvaluation Evaluate(LicenseState state, DateTime now)
    {
        // Modes are tried in this order: Licensed; then Grace, Paused or Restricted for a known
        // licence; then Trial, TrialEnded and Paused when there is none. With TrialDays 30 and
        // GraceDays 14, a trial started on day 0 is Trial until day 30, TrialEnded until day 44
        // and Paused after that.
        var trialEnds = state.TrialStartUtc.AddDays(TrialDays);
        var check = string.IsNullOrEmpty(state.LicenseKey) ? null : CheckKey(state.LicenseKey);
        if (check != null && check.IsValid)
            return new LicenseEvaluation(LicenseMode.Licensed, LicenseEntitlement.ForLicense(check.License!), check, check.License!, trialEnds, null);

        // What remains from the problem onwards is the key that was entered,
        // whatever its state: expired and transferred keys still describe the edition.
        var remembered = check?.License;
        var rememberedEvidenceInvalid = check?.Problem == LicenseProblem.Signature;
        // The last valid key is consulted only when the current key is empty or its check carries
        // no licence. This call also replaces CheckKey's single cached entry.
        if (remembered == null && !string.IsNullOrEmpty(state.LastValidKey))
        {
            var last = CheckKey(state.LastValidKey);
            remembered = last.License;
            rememberedEvidenceInvalid = last.IsValid || last.Problem == LicenseProblem.Signature;
        }

        if (remembered != null)
        {
            // Until EvaluateAsync records a problem time, now stands in for it, so the first
            // evaluation of a problem is always Grace with GraceDays still ahead.
            var graceEnds = (state.ProblemSinceUtc ?? now).AddDays(GraceDays);
            var entitlement = LicenseEntitlement.ForLicense(remembered);
            if (now < graceEnds)
                return new LicenseEvaluation(LicenseMode.Grace, entitlement, check, remembered, trialEnds, graceEnds);
            // A recognised licence whose key has become unusable but whose
            // document is intact falls back to the Standard edition.
            // A tampered active document never gets this fallback.
            if (!rememberedEvidenceInvalid)
                return new LicenseEvaluation(LicenseMode.Paused, LicenseEntitlement.ForEdition(ProductEdition.Logger),
                    check, remembered, trialEnds, graceEnds);
            return new LicenseEvaluation(LicenseMode.Restricted, entitlement, check, remembered, trialEnds, graceEnds);
        }

        // No licence is known, so the trial runs on the Plant edition.
        if (now < trialEnds)
            return new LicenseEvaluation(LicenseMode.Trial, LicenseEntitlement.ForEdition(ProductEdition.Plant), check, null, trialEnds, null);

        var endsAt = trialEnds.AddDays(GraceDays);
        if (now < endsAt)
            return new LicenseEvaluation(LicenseMode.TrialEnded, LicenseEntitlement.ForEdition(ProductEdition.Plant),
                check, null, trialEnds, endsAt);

        // Past both the trial and its extra days, only the Logger edition is left.
        return new LicenseEvaluation(LicenseMode.Paused, LicenseEntitlement.ForEdition(ProductEdition.Logger), check, null, trialEnds, endsAt);
    }

    /// <summary>Builds a licence-transfer request describing this PC and the
    /// current or last known licence.</summary>
    public async Task<LicenseTransferRequestDto> CreateTransferRequestAsync(string? requestedBy, string reason)
    {
        var eval = await EvaluateAsync();
        await using var db = await _dbFactory.CreateDbContextAsync();
        var state = await GetOrCreateAsync(db);
        // A licensed installation reports its current key. Otherwise the request carries the last
        // key that validated, or the current key if none ever did.
        var storedKey = eval.License != null ? state.LicenseKey : (state.LastValidKey ?? state.LicenseKey);
        var adapters = MachineIdentity.GetLicensableAdapters();

        return new LicenseTransferRequestDto
        {
            RequestedAtUtc = _utcNow(),
            RequestedBy = requestedBy,
            Reason = reason ?? "",
            MachineName = Environment.MachineName,
            CurrentKey = storedKey,
            LicenseSerial = eval.License?.Serial,
            LicensedTo = eval.License?.Customer,
            Edition = eval.License?.Edition.ToString(),
            OldMac = eval.License?.Mac,
            NewMac = adapters.FirstOrDefault()?.Mac,
            MachineAdapters = adapters.Select(a => new MachineAdapterDto
                { Mac = a.Mac, Name = a.Name, Description = a.Description, Connected = a.IsUp }).ToList(),
        };
    }
}
