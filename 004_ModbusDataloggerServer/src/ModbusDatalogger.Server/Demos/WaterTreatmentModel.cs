/*
 * Simulates a water treatment plant one time step at a time against an ISimIo tag store. Each Step
 * reads operator tags and runs the intake, coagulation, filter sequencing, chlorination and
 * reservoir/booster-pump stages in a fixed order, writing measured values back as tags. The nested
 * Motor, Valve, Pid and Filter objects each read and write their own tags under their name prefix
 * and keep state between steps. Initialize seeds tags from WaterTreatmentDemo.InitialValues and
 * then overlays saved totals, counters, levels and set points. Snapshot returns the same keys, so
 * its result can be passed back into Initialize.
 */
namespace ModbusDatalogger.Server.Demos;

/// <summary>
/// Server-side water treatment plant model: intake, coagulation, filtration with
/// backwash sequencing, chlorination, clean-water reservoir and booster pumps.
/// </summary>
public sealed class WaterTreatmentModel : ISimProcessModel
{
    /// <summary>
    /// Tank volumes in m³ turn a net flow into a percent level change. IntakePumpM3h is the flow of
    /// one intake pump at full speed. FilterMaxM3h caps the flow per online filter.
    /// </summary>
    const double RawTankM3 = 18, ReservoirM3 = 30, IntakePumpM3h = 210, FilterMaxM3h = 260;

    /// <summary>
    /// The second argument is rated current in amps. Drives built with vfd ramp slowly toward a
    /// speed reference and publish a _SPD tag.
    /// </summary>
    readonly Motor _p101 = new Motor("P101", 68), _p102 = new Motor("P102", 68),
                   _p201 = new Motor("P201", 1.8, vfd: true), _m201 = new Motor("M201", 8.2),
                   _p301 = new Motor("P301", 55), _b301 = new Motor("B301", 34),
                   _p401 = new Motor("P401", 1.0, vfd: true),
                   _p411 = new Motor("P411", 135, vfd: true), _p412 = new Motor("P412", 135, vfd: true);
    readonly Valve _xv101 = new Valve("XV101", 4), _xv203 = new Valve("XV203", 2);
    /// <summary>
    /// The second argument is the starting fouling, which is compared against the backwash
    /// threshold of 1.75.
    /// </summary>
    readonly Filter _f301 = new Filter("F301", 1.2), _f302 = new Filter("F302", 0.35);
    readonly Pid _fic301 = new Pid("FIC301"), _lic401 = new Pid("LIC401"),
                 _aic401 = new Pid("AIC401"), _pic411 = new Pid("PIC411");

    /// <summary>
    /// Drive names that InjectFaults tries in turn. Each name must match a Motor.N, because the
    /// lookup uses First.
    /// </summary>
    static readonly string[] FaultCycle = { "P101", "P411", "M201", "P102", "P201", "P412" };

    /// <summary>
    /// Process states carried between steps as first-order lags: plant flow in m³/h, turbidities,
    /// pH, chlorine at two points, booster pressure and delivered flow.
    /// </summary>
    double _qPlant = 300, _at201 = 1.2, _ph = 7.35, _at301 = 0.12;
    double _cl1 = 1.0, _cl2 = 1.0, _pt = 4, _ft411 = 290;
    double _ft101;
    /// <summary>
    /// Timers in seconds: dead-head time per intake pump, how long the booster output has stayed
    /// high or low, and the desludge cycle clock.
    /// </summary>
    double _dead101, _dead102, _assistHigh, _assistLow, _desludge;
    bool _assist, _dryRun;
    /// <summary>
    /// Running totals in m³ and kWh. Saved values replace these starting numbers in Initialize.
    /// </summary>
    double _fq301 = 4512880, _fq411 = 4498120, _kwh = 1284560;
    /// <summary>
    /// Number of intake pumps wanted (0 to 2), plus which pump leads.
    /// </summary>
    int _intakeWant = 1;
    bool _lead101 = true;
    int _faultIdx;
    Motor? _injected;
    double _injectedAt, _nextFault = 300;

    /// <summary>
    /// Builds a new array on each access. Initialize, Snapshot and InjectFaults all rely on this
    /// order of drives.
    /// </summary>
    Motor[] AllMotors => new[] { _p101, _p102, _p201, _m201, _p301, _b301, _p401, _p411, _p412 };

    public void Initialize(ISimIo io, IReadOnlyDictionary<string, double> saved)
    {
        // Takes a saved value only when it is present and finite; otherwise keeps the fallback.
        double S(string n, double o) => saved.TryGetValue(n, out var v) && double.IsFinite(v) ? v : o;

        // Defaults are written first, and hours, starts and backwash counts are read back from
        // them, so the saved values applied below take precedence.
        foreach (var (k, v) in WaterTreatmentDemo.InitialValues()) io.Set(k, v);
        foreach (var m in AllMotors) { m.Hours = io.Get(m.N + "_HRS"); m.Starts = (int)io.Get(m.N + "_STARTS"); }
        _f301.BwCount = (int)io.Get("F301_BWCNT"); _f302.BwCount = (int)io.Get("F302_BWCNT");
        // The suction valve starts fully open, so running intake pumps are not dead-headed on the
        // first steps.
        _xv101.Pos = 1;

        if (saved != null)
        {
            _fq301 = S("FQ301", _fq301); _fq411 = S("FQ411", _fq411); _kwh = S("PLANT_KWH", _kwh);
            foreach (var m in AllMotors) { m.Hours = S(m.N + "_HRS", m.Hours); m.Starts = (int)S(m.N + "_STARTS", m.Starts); }
            _f301.BwCount = (int)S("F301_BWCNT", _f301.BwCount); _f302.BwCount = (int)S("F302_BWCNT", _f302.BwCount);
            // Both levels are always rewritten here, falling back to 62 % and 58 % when no saved
            // value exists.
            io.Set("LT101", S("LT101", 62));
            io.Set("LT401", S("LT401", 58));
            // Set points are restored only when saved; otherwise the defaults written above stay.
            foreach (var name in new[] { "LT101_START", "LT101_STOP", "P201_DOSE", "LIC401_SP", "AIC401_SP", "PIC411_SP" })
                if (saved.ContainsKey(name)) io.Set(name, saved[name]);
        }
    }

    public Dictionary<string, double> Snapshot(ISimIo io)
    {
        var d = new Dictionary<string, double>
        {
            ["FQ301"] = _fq301, ["FQ411"] = _fq411, ["PLANT_KWH"] = _kwh,
            ["F301_BWCNT"] = _f301.BwCount, ["F302_BWCNT"] = _f302.BwCount,
        };

        foreach (var m in AllMotors) { d[m.N + "_HRS"] = m.Hours; d[m.N + "_STARTS"] = m.Starts; }
        foreach (var n in new[] { "LT101", "LT401", "LT101_START", "LT101_STOP",
                                  "P201_DOSE", "LIC401_SP", "AIC401_SP", "PIC411_SP" })
            d[n] = io.Get(n);
        return d;
    }

    /// <summary>Single simulation step of dt seconds (t = accumulated simulation seconds).</summary>
    public void Step(ISimIo io, double dt, double t)
    {
        // Every on/off tag in this model is read with a 0.5 threshold.
        var run = io.Get("PLANT_RUN") >= 0.5;
        // Inputs are read first so that Auto, Faulted and any operator reset apply to this whole
        // step.
        foreach (var m in AllMotors) m.ReadInputs(io);
        InjectFaults(io, dt);  // periodic equipment faults that clear themselves

        // ── Intake: raw water tank level controls raw water pumps ────────
        var atRaw = Out(io, "AT101", Math.Max(0.5,
            12 + 5 * Math.Sin(2 * Math.PI * t / 1300) + 45 * Storm(t) + Noise(0.35)));   // turbid storms
        // Raw turbidity above is 12 NTU ±5 over a 1300 s period, plus up to 45 NTU from Storm,
        // with a floor of 0.5.
        Out(io, "TT101", 14.5 + 1.5 * Math.Sin(2 * Math.PI * t / 2400) + Noise(0.04));

        var lt101   = io.Get("LT101");
        var lt101St = io.Get("LT101_START");
        var lt101Sp = io.Get("LT101_STOP");
        // Level hysteresis: every pump stops at the stop level, and two pumps run at 20 points
        // below the start level. One pump starts at the start level only from standstill;
        // otherwise the previous count holds. Example with start 50 and stop 80: a level of 28
        // gives 2 pumps, and that stays 2 until the level reaches 80.
        var want = _intakeWant;
        if (!run || lt101 >= lt101Sp)  want = 0;
        else if (lt101 <= lt101St - 20) want = 2;
        else if (lt101 <= lt101St && want == 0) want = 1;
        // The lead alternates only on a start from zero, and only when both pumps are available.
        if (_intakeWant == 0 && want > 0 && _p101.Available && _p102.Available) _lead101 = !_lead101;
        _intakeWant = want;

        var order = _lead101 ? new[] { _p101, _p102 } : new[] { _p102, _p101 };
        // IndexOf gives -1 for an unavailable pump, hence the >= 0 check. Available pumps run in
        // lead order while their index is below the wanted count.
        var avail = order.Where(m => m.Available).ToList();

        _xv101.Update(io, dt, run || _p101.Run || _p102.Run);   // suction valve open while the plant or a pump runs
        foreach (var pu in order)
            pu.Update(io, dt, autoDemand: avail.IndexOf(pu) < _intakeWant && avail.IndexOf(pu) >= 0,
                      permissive: true, 100d, load: 1.0);

        // Dead-head protection: a pump running against a closed suction valve trips after 10 s.
        _dead101 = _p101.Run && _xv101.Pos < 0.1 ? _dead101 + dt : 0;
        _dead102 = _p102.Run && _xv101.Pos < 0.1 ? _dead102 + dt : 0;
        // The timer is reset on a trip, so a later manual restart gets a fresh 10 s.
        if (_dead101 > 10) { _p101.Trip(io); _dead101 = 0; }
        if (_dead102 > 10) { _p102.Trip(io); _dead102 = 0; }

        // Both pumps at 100 % with the valve fully open give 420 m³/h.
        var pumpFlow = (_p101.Speed + _p102.Speed) / 100 * IntakePumpM3h * _xv101.Pos;
        // The lag has a 3 s time constant. Math.Min stops the step from overshooting when dt
        // exceeds 3.
        _ft101 += (pumpFlow - _ft101) * Math.Min(1, dt / 3);                   // valve/pump travel lag
        Out(io, "FT101", Math.Max(0, _ft101 * (1 + Noise(0.006))));

        // ── Plant flow: reservoir level controller sets the plant flow set point (LIC401 → FIC301) ──
        var lt401 = io.Get("LT401");
        // LIC401 output (0 to 400) becomes the FIC301 set point while the plant runs, and 0
        // otherwise.
        var lic = _lic401.Update(io, dt, lt401, outHi: 400);
        // This count uses the filter states from the previous step; it is recomputed after
        // sequencing.
        var fics = (_f301.Online ? 1 : 0) + (_f302.Online ? 1 : 0);
        var target = _fic301.Update(io, dt, _qPlant * (1 + Noise(0.003)), run ? lic : 0);
        var source = Math.Clamp(lt101 / 8.0, 0, 1);
        // FIC output ×4.3 is capped at 260 m³/h per online filter and then scaled by raw level
        // below 8 %. Example: output 70 gives 301, and a level of 4 % halves that to 150.5.
        var make = Math.Min(target * 4.3, FilterMaxM3h * fics) * source;        // low raw tank throttles the plant
        _qPlant += (make - _qPlant) * Math.Min(1, dt / 4);
        if (_qPlant < 0.05) _qPlant = 0;
        // Level change in percent equals net m³/h × dt/3600 ÷ 18 m³ × 100. A surplus of 36 m³/h
        // for 1 s adds about 0.056 %.
        lt101 = Math.Clamp(lt101 + (_ft101 - _qPlant) * dt / 3600 / RawTankM3 * 100, 0, 100);
        Out(io, "LT101", lt101);

        // ── Coagulation: dose follows plant flow; removal depends on dose vs. raw turbidity ──
        var dosing = run && _qPlant > 20;
        // The speed reference is proportional to dose times flow. A dose of 40 at 300 m³/h gives
        // 50 %.
        var p201Spd = io.Get("P201_DOSE") * _qPlant / 24_000 * 100;
        _p201.Update(io, dt, dosing, true, p201Spd, Math.Clamp(p201Spd / 100, 0, 1));
        _m201.Update(io, dt, dosing, true);

        // This inverts the speed formula above (24000 = 60 × 400), so at flows of 30 m³/h or more
        // the steady dose equals P201_DOSE.
        var dose = _qPlant > 5 ? _p201.Speed / 100 * 60 * 400 / Math.Max(_qPlant, ReservoirM3) : 0;
        var optimum = 8 + 1.1 * atRaw;
        var ratio = dose / optimum;
        // Removal rises as ratio^0.6 up to 0.94 at the optimum and drops 0.04 per unit of ratio
        // beyond 1.6. At 12 NTU raw, the optimum dose is 21.2.
        var removal = ratio < 1 ? 0.94 * Math.Pow(Math.Max(ratio, 0), 0.6) : 0.94 - 0.04 * Math.Max(0, ratio - 1.6);
        if (_m201.Speed < 50) removal *= 0.6;                      // poor flocculation without the mixer
        // Settled turbidity approaches raw × (1 − removal) + 0.3 NTU with a 45 s time constant;
        // removal is capped at 0.97.
        _at201 += ((atRaw * (1 - Math.Clamp(removal, 0, 0.97)) + 0.3) - _at201) * dt / 45;
        var at201 = Out(io, "AT201", Math.Max(0.05, _at201 * (1 + Noise(0.01))));

        _ph += ((7.65 - 0.011 * dose + 0.04 * Math.Sin(2 * Math.PI * t / 700)) - _ph) * dt / 20;
        Out(io, "AT202", _ph + Noise(0.008));

        // The clock advances only while dosing. The valve opens for the first 20 s of each 180 s.
        _desludge = dosing ? _desludge + dt : _desludge;         // settler desludge every ~3 min
        _xv203.Update(io, dt, dosing && (_desludge % 180) < 20);

        // ── Filters: sequencing + slow head-loss buildup; backwash on high fouling or request ──
        _f301.Sequence(io, dt, _f302.Online, run, _b301.Run, _p301.Run);
        _f302.Sequence(io, dt, _f301.Online, run, _b301.Run, _p301.Run);
        // The blower serves step 2 and the backwash pump serves step 3. Sequence sees these Run
        // values one step late.
        _b301.Update(io, dt, _f301.Step == 2 || _f302.Step == 2, true);
        _p301.Update(io, dt, _f301.Step == 3 || _f302.Step == 3, true);
        fics = (_f301.Online ? 1 : 0) + (_f302.Online ? 1 : 0);
        var qEach = fics > 0 ? _qPlant / fics : 0;
        var filtTurb = 0.0;
        foreach (var f in new[] { _f301, _f302 })
        {
            f.Process(io, dt, f.Online ? qEach : 0,
                      inletNtu: at201, bwPumpRun: _p301.Run);
            // Breakthrough is averaged over the online filters.
            if (f.Online) filtTurb += f.Breakthrough / Math.Max(1, fics);
        }
        // Filtered turbidity approaches 5.5 % of settled turbidity + 0.04 + breakthrough, with a
        // 12 s time constant.
        _at301 += (at201 * 0.055 + 0.04 + filtTurb - _at301) * dt / 12;
        var at301 = Out(io, "AT301", Math.Max(0.01, _at301 + Noise(0.004)));

        _fq301 += _qPlant * dt / 3600;
        io.Set("FQ301", _fq301);

        // ── Chlorination: AIC401 trims the dosing pump; filtered turbidity consumes chlorine ──
        var clOut = _aic401.Update(io, dt, _cl2 * (1 + Noise(0.004)));
        _p401.Update(io, dt, dosing, true, clOut, clOut / 100);
        if (_qPlant > 5)
        {
            var clDose = _p401.Speed / 100 * 4 * 300 / Math.Max(_qPlant, 60);
            // Free chlorine is the dose minus a demand of 0.55 plus 0.6 per NTU of filtered
            // turbidity.
            var free = Math.Max(0, clDose - (0.55 + 0.6 * at301));
            _cl1 += (free - _cl1) * dt / 15;
        }
        else _cl1 -= _cl1 * dt / 900;
        // A second 15 s lag models transport from the first point to the second.
        _cl2 += (_cl1 - _cl2) * dt / 15;

        // ── Clean-water reservoir + demand via pressure-controlled booster pumps ─────
        var q = Math.Clamp(
            285 + 105 * Math.Sin(2 * Math.PI * t / 900 - Math.PI / 2)
                + ReservoirM3 * Math.Sin(2 * Math.PI * t / 211) + Noise(6),
            60, 460);
        // Latched between 8 % and 15 % so the pumps do not chatter at the threshold.
        if (lt401 < 8) _dryRun = true;                           // dry-run protection
        else if (lt401 > 15) _dryRun = false;

        // P411 serves as lagPump unless it is unavailable and P412 is available; the other pump
        // becomes the assist.
        var lagPump = _p411.Available || !_p412.Available ? _p411 : _p412;
        var assistPump = ReferenceEquals(lagPump, _p411) ? _p412 : _p411;
        // Assist turns on after output has stayed above 97 % for 20 s with the lag pump running.
        // It turns off after output has stayed below 55 % for 30 s, with ReservoirM3 serving as
        // that delay.
        _assistHigh = _pic411.Output > 97 && lagPump.Run ? _assistHigh + dt : 0;
        _assistLow  = _pic411.Output < 55 ? _assistLow + dt : 0;
        if (_assistHigh > 20)         _assist = true;
        if (_assistLow > ReservoirM3) _assist = false;

        // The PID runs before the pumps so they use this step's reference. While both pumps are
        // stopped, output is held at 60 for a smooth restart.
        var pumpRef = _pic411.Update(io, dt, _pt * (1 + Noise(0.003)),
                                     track: !_p411.Run && !_p412.Run, trackOut: 60);  // avoid windup while stopped
        lagPump.Update(io, dt, autoDemand: true, permissive: !_dryRun, pumpRef);
        assistPump.Update(io, dt, autoDemand: _assist || !lagPump.Available, permissive: !_dryRun, pumpRef);

        // Only pumps above 5 % speed count toward head and flow sharing.
        var viaRunning = new[] { _p411, _p412 }.Where(p => p.Speed > 5).ToList();
        double Cube(double speed) => Math.Pow(speed / 100.0, 3);             // shaft power ∝ N³
        double pSys = 0.4;
        if (viaRunning.Count > 0)
        {
            var avgSpdFrac = viaRunning.Average(p => p.Speed) / 100.0;
            // Pump curve: head rises with speed², falls with flow per running pump
            pSys = Math.Max(0.4, 7.2 * avgSpdFrac * avgSpdFrac - 0.000013 * Math.Pow(q / viaRunning.Count, 2));
        }
        _pt += (pSys - _pt) * Math.Min(1, dt / 2);

        // Below 2.5 bar, delivered flow drops in proportion to pressure, down to 15 % of demand.
        // At 1 bar, 40 % is delivered.
        _ft411 = q * Math.Clamp(_pt / 2.5, 0.15, 1);
        Out(io, "FT411", _ft411 * (1 + Noise(0.004)));
        _fq411 += _ft411 * dt / 3600;
        io.Set("FQ411", _fq411);

        // Reservoir balance uses the same percent conversion as the raw tank, over 30 m³.
        lt401 = Math.Clamp(lt401 + (_qPlant - _ft411) * dt / 3600 / ReservoirM3 * 100, 0, 100);
        Out(io, "LT401", lt401);

        // ── Power ("PLANT_KW"): base load plus each drive's share ──
        var kw = 12 + 37 * (_p101.Speed + _p102.Speed) / 100      // intake pumps
               + 0.75 * _p201.Speed / 100 + 4 * _m201.Speed / 100 // coagulant pump and mixer
               + ReservoirM3 * _p301.Speed / 100                   // backwash pump
               + RawTankM3 * _b301.Speed / 100                     // air scour blower
               + 0.37 * _p401.Speed / 100 + 75 * (Cube(_p411.Speed) + Cube(_p412.Speed)) + Noise(0.3);
        Out(io, "PLANT_KW", kw);
        _kwh += kw * dt / 3600;
        io.Set("PLANT_KWH", _kwh);

        // Codes in priority order: 3 for any drive faulted, 0 for stopped and drained, 2 for a
        // filter out of service, and 1 for normal.
        io.Set("PLANT_STATE", AllMotors.Any(m => m.Faulted) ? 3 : !run && _qPlant < 5 ? 0 : !_f301.Online || !_f302.Online ? 2 : 1);
    }

    // Turbidity storm: sin² pulse between 600 and 900 s of every 1500 s cycle
    static double Storm(double t)
    {
        // At t = 750, m is 750 and sin²(π/2) = 1, the storm peak. For m outside 600–900, the
        // result is 0.
        var m = t % 1500;
        return m is >= 600 and <= 900 ? Math.Pow(Math.Sin(Math.PI * (m - 600) / 300), 2) : 0;
    }

    // First fault after 300 s, then every 1200 s; an injected fault clears itself after 360 s.
    void InjectFaults(ISimIo io, double dt)
    {
        _nextFault -= dt;
        // The 360 s clock runs only while the injected drive is still faulted. If an operator
        // reset clears it first, the reference stays until the next injection replaces it.
        if (_injected is { Faulted: true } && (_injectedAt += dt) > 360) { _injected.ClearFault(io); _injected = null; }
        if (_nextFault > 0) return;
        _nextFault = 1200;
        // The index advances on every attempt, so stopped or already-faulted drives are skipped.
        // If none are running, no fault is injected until 1200 s later.
        for (var attempt = 0; attempt < FaultCycle.Length; attempt++)
        {
            var target = AllMotors.First(x => x.N == FaultCycle[_faultIdx]);
            _faultIdx = (_faultIdx + 1) % FaultCycle.Length;   // round-robin to next drive
            if (target.Run && !target.Faulted) { target.Trip(io); _injected = target; _injectedAt = 0; break; }
        }
    }

    /// <summary>
    /// Returns whatever the tag store holds after the write, and later stages compute from that
    /// value.
    /// </summary>
    static double Out(ISimIo io, string name, double v) { io.Set(name, v); return io.Get(name); }
    /// <summary>
    /// Uniform in [−amplitude, amplitude).
    /// </summary>
    static double Noise(double amplitude) => (Random.Shared.NextDouble() - 0.5) * 2 * amplitude; // sensor noise

    private sealed class Motor
    {
        public readonly string N;
        readonly double _ratedA;
        readonly bool _vfd;
        /// <summary>
        /// Run from the previous update, so starts are counted on the rising edge only.
        /// </summary>
        bool _was;
        /// <summary>
        /// Keeps a reset request active for 4 reads before clearing its tag.
        /// </summary>
        int _rstTicks;

        public bool Auto { get; private set; }
        public bool Faulted { get; private set; }
        public bool Available => Auto && !Faulted;
        public bool Run { get; private set; }
        public double Hours, Speed;
        public int Starts;

        public Motor(string n, double ratedA, bool vfd = false) { N = n; _ratedA = ratedA; _vfd = vfd; }

        public void ReadInputs(ISimIo io)
        {
            Auto = io.Get(N + "_AUTO") >= 0.5;
            Faulted = io.Get(N + "_FLT") >= 0.5;
            if (io.Get(N + "_RST") >= 0.5)
            {
                // The fault is read back after clearing rather than assumed cleared.
                if (Faulted) { io.Set(N + "_FLT", 0); Faulted = io.Get(N + "_FLT") >= 0.5; }
                if (++_rstTicks >= 4) { io.Set(N + "_RST", 0); _rstTicks = 0; }
            }
            else _rstTicks = 0;
        }

        public void ClearFault(ISimIo io) { io.Set(N + "_FLT", 0); Faulted = io.Get(N + "_FLT") >= 0.5; }
        public void Trip(ISimIo io) { io.Set(N + "_FLT", 1); Faulted = io.Get(N + "_FLT") >= 0.5; }
        public void Update(ISimIo io, double dt, bool autoDemand, bool permissive, double speedRef = 100, double load = 1)
        {
            // In auto, the demand drives _CMD. In manual, _CMD stays as the operator wrote it.
            // Either way, a fault or missing permissive stops the drive.
            if (Auto) io.Set(N + "_CMD", autoDemand ? 1 : 0);
            var cmd = io.Get(N + "_CMD") >= 0.5;
            Run = cmd && !Faulted && permissive;
            if (Run && !_was) Starts++;
            _was = Run;
            if (Run) Hours += dt / 3600;

            // Direct-on-line drives ignore the speed reference and go to 100 % whenever running.
            var target = Run ? (_vfd ? Math.Clamp(speedRef, 0, 100) : 100) : 0;
            // A direct-on-line drive reaches full speed in 2 s; a VFD drive takes about 8.3 s.
            var step = (_vfd ? 12d : 50d) * dt;                       // VFD ramp vs DOL jump
            Speed = Math.Clamp(Speed + Math.Clamp(target - Speed, -step, step), 0, 100);
            io.Set(N + "_RUN", Run ? 1 : 0);
            if (_vfd) io.Set(N + "_SPD", Speed);

            // Current is rated × (0.3 + 0.7 × load × speed³ for VFD, or × 1 otherwise). P411 at 80
            // % and load 1 draws about 135 × 0.658 ≈ 89 A.
            var a = Speed < 1 ? 0 : _ratedA * (0.3 + 0.7 * Math.Clamp(load, 0, 1) * (_vfd ? Math.Pow(Speed / 100, 3) : 1)) *
                          (1 + Noise(0.01));
            io.Set(N + "_AMP", a);
            io.Set(N + "_HRS", Hours);
            io.Set(N + "_STARTS", Starts);
        }
    }

    private sealed class Valve
    {
        readonly string _n;
        readonly double _travelS;
        public double Pos;
        public Valve(string n, double travelS) { _n = n; _travelS = travelS; }
        public void Update(ISimIo io, double dt, bool autoOpen)
        {
            if (io.Get(_n + "_AUTO") >= 0.5) io.Set(_n + "_CMD", autoOpen ? 1 : 0);
            var cmd = io.Get(_n + "_CMD") >= 0.5;
            // Position moves 1/travel per second in either direction; XV101 strokes fully in 4 s.
            Pos = Math.Clamp(Pos + (cmd ? 1 : -1) * dt / _travelS, 0, 1);
            io.Set(_n + "_OPN", Pos > 0.98 ? 1 : 0);
        }
    }

    private sealed class Pid
    {
        readonly string _n;
        double _ePrev;
        bool _init;
        public double Output { get; private set; }
        public Pid(string n) => _n = n;

        // track: hold output (bump-less), used while the loop's pump is stopped
        public double Update(ISimIo io, double dt, double pv, double? spOverride = null,
                             bool track = false, double trackOut = 0, double outLo = 0, double outHi = 100)
        {
            // Incremental form: each update adds to the current _OUT tag, so an operator's manual
            // output becomes the starting point on return to auto.
            var auto = io.Get(_n + "_AUTO") >= 0.5;
            pv = Out(io, _n + "_PV", pv);
            if (spOverride != null) io.Set(_n + "_SP", spOverride.Value);
            var sp = io.Get(_n + "_SP");
            var output = io.Get(_n + "_OUT");
            var kp = io.Get(_n + "_KP");
            var ti = Math.Max(0.1, io.Get(_n + "_TI"));
            var e = sp - pv;
            // On the first call the previous error is seeded, avoiding a proportional jump.
            if (!_init) { _ePrev = e; _init = true; }
            if (track && auto) output = trackOut;
            else if (auto) output += kp * (e - _ePrev) + kp * dt / ti * e;
            _ePrev = e;
            // The clamped value is written back as the base for the next increment, which limits
            // windup.
            Output = Out(io, _n + "_OUT", Math.Clamp(output, outLo, outHi));
            return Output;
        }
    }

    private sealed class Filter
    {
        readonly string _n;
        int _seqTicks;
        /// <summary>
        /// Indexed by Step; a full backwash takes at least 90 s.
        /// </summary>
        static readonly double[] Durations = { 0, 15, 20, 40, 15 };   // idle, drain, air scour, water backwash, rinse (s)
        public double Fouling, StepLeft, Ripen;
        public int Step, BwCount;
        public bool Online => Step == 0;
        /// <summary>
        /// Fouling above 1.6 adds 0.8 NTU per unit, and a freshly washed bed adds up to 0.18.
        /// </summary>
        public double Breakthrough => Math.Max(0, Fouling - 1.6) * 0.8 + Ripen * 0.18;

        public Filter(string n, double fouling) { _n = n; Fouling = fouling; }
        public void Sequence(ISimIo io, double dt, bool otherOnline, bool plantRun, bool blowerRun, bool bwPumpRun)
        {
            var auto = io.Get(_n + "_AUTO") >= 0.5;
            var seq  = io.Get(_n + "_SEQ") >= 0.5;
            // A request starts backwash only on its first tick, and the tag is cleared after 4
            // ticks.
            if (seq) { if (++_seqTicks >= 4) { io.Set(_n + "_SEQ", 0); _seqTicks = 0; } }
            else _seqTicks = 0;

            if (Step == 0)
            {
                // An automatic start needs auto mode, the plant running and fouling of at least
                // 1.75. Every start needs the other filter online.
                if (otherOnline && (seq && _seqTicks == 1 || (auto && plantRun && Fouling >= 1.75)))
                { Step = 1; StepLeft = Durations[1]; }
            }
            else
            {
                if (!(Step == 2 && !blowerRun) && !(Step == 3 && !bwPumpRun)) StepLeft -= dt;   // wait for startup permissives
                if (StepLeft <= 0)
                {
                    Step = Step == 4 ? 0 : Step + 1;
                    StepLeft = Durations[Step];
                    // Returning to service counts the wash, starts ripening and resets fouling to
                    // 0.05.
                    if (Step == 0) { BwCount++; Ripen = 1; Fouling = 0.05; }
                }
            }
            io.Set(_n + "_STEP", Step);
            io.Set(_n + "_TIME", Math.Ceiling(Math.Max(0, StepLeft)));
            io.Set(_n + "_BWCNT", BwCount);
        }

        public void Process(ISimIo io, double dt, double flow, double inletNtu, bool bwPumpRun)
        {
            double dp, f;
            if (Online)
            {
                var q = Math.Pow(flow / 150, 2);
                // At 150 m³/h and 1.5 NTU, fouling grows 0.0022 per second, taking about 770 s to
                // go from 0.05 to 1.75.
                Fouling += 0.0011 * q * (0.5 + inletNtu) * dt;
                Ripen = Math.Max(0, Ripen - dt / 90);                  // post-backwash ripening decays
                dp = 0.25 * q + Fouling;
                f = flow;
            }
            else
            {
                // Over the 40 s water backwash, fouling drops by up to 2.4, with a floor of 0.05.
                if (Step == 3 && bwPumpRun) Fouling = Math.Max(0.05, Fouling - 0.06 * dt);  // backwash cleans the bed
                dp = Step switch { 1 => Math.Max(0, Fouling * 0.3), 3 => bwPumpRun ? 0.35 : 0.05, _ => 0.08 };
                // The 320 m³/h here is the backwash pump flow through the bed; it is 0 in every
                // other step.
                f = Step == 3 && bwPumpRun ? 320 : 0;
            }
            io.Set(_n + "_DP",   Math.Max(0, dp + Noise(0.004)));
            io.Set(_n + "_FLOW", f * (1 + Noise(0.004)));
        }
    }
}
