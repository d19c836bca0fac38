using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Turns a ScenarioStep's declarative goals into a pass/fail stream, and watches
/// the failure condition. Stateful because some goals are about progression over
/// time (a dyno pull completing, RPM staying steady) rather than the sim right now.
///
/// Kept out of the MonoBehaviour: it only reads a ScenarioContext and the clock.
/// </summary>
public class ScenarioGoalEvaluator
{
    // ─── RPM sampling ──────────────────────────────────────────────
    // Sampled at a fixed rate rather than once per Update frame, so one hitch in
    // rendering can't make an engine look unsteady.
    private float _rpmSampleTimer = 0f;
    /// <summary>
    /// Twenty samples a second; IsRpmStable turns a window in seconds into a sample count with
    /// this, so a 3 s window needs 60 samples.
    /// </summary>
    private const float RpmSampleHz = 20f;
    /// <summary>
    /// Oldest sample first; capped at 600 entries (30 s at 20 Hz), so no stability window can
    /// usefully exceed 30 seconds.
    /// </summary>
    private readonly List<float> _rpmWindow = new List<float>();

    /// <summary>Per-goal hold timers, parallel to the current step's goal list.</summary>
    private readonly List<float> _hold = new List<float>();

    /// <summary>
    /// We signal "a pull just finished" by watching this count move. Captured when a
    /// step begins, so a DynoPullComplete goal demands a pull done on THIS step rather
    /// than one left over from the previous step.
    /// </summary>
    private int _pullsAtStepStart = 0;

    /// <summary>Best peak this step — lets one goal ask for power regardless of which
    /// pull attempt it happened on, and lets the overlay show it.</summary>
    private float _bestPeakHpThisStep = 0f;

    /// <summary>"No knock" demonstrated at the moment of THAT pull. A later knocky pull
    /// must not unset it.</summary>
    private bool _sawKnockFreePull = false;

    /// <summary>First pull's peak, for percentage-gain goals. Set once per scenario.</summary>
    private float _baselinePeakHp = 0f;

    /// <summary>The pull state machine. Owned here and exposed so other code can read it.</summary>
    private readonly PullTracker _pull = new PullTracker();
    /// <summary>
    /// The tracker outlives steps: BeginStep only snapshots its CompletedCount, and only ResetAll
    /// resets it.
    /// </summary>
    public PullTracker Pull => _pull;

    public float BestPeakHpThisStep => _bestPeakHpThisStep;
    /// <summary>
    /// Zero until the first completed pull of the scenario; PeakPowerGainPercent stays false until
    /// this exceeds 1 hp.
    /// </summary>
    public float BaselinePeakHp => _baselinePeakHp;

    /// <summary>
    /// Called on every step change; a null step leaves no hold timers and clears the per-step pull
    /// results.
    /// </summary>
    public void BeginStep(ScenarioStep step)
    {
        _hold.Clear();
        // A missing goal list counts as zero goals, so the hold list is empty rather than failing.
        int n = step?.goals?.Count ?? 0;
        for (int i = 0; i < n; i++) _hold.Add(0f);
        _rpmWindow.Clear();
        _rpmSampleTimer = 0f;
        // Snapshot rather than reset, so pulls completed before this step never satisfy its
        // DynoPullComplete goal.
        _pullsAtStepStart = _pull.CompletedCount;
        _bestPeakHpThisStep = 0f;
        _sawKnockFreePull = false;
    }

    /// <summary>
    /// Order matters: the tracker is reset first so BeginStep captures a CompletedCount of zero.
    /// </summary>
    public void ResetAll()
    {
        _pull.Reset();
        _baselinePeakHp = 0f;
        BeginStep(null);
    }

    /// <summary>
    /// Advance timers and return whether EVERY goal on the step currently holds.
    /// Call once per frame while the step is active.
    /// </summary>
    public bool Evaluate(ScenarioStep step, ScenarioContext ctx, float dt)
    {
        // The tracker and RPM sampler advance even when the step has no goals, so pull results and
        // the RPM window keep building.
        _pull.Update(ctx, dt);
        SampleRpm(ctx, dt);

        // Bank pull results as they land, so a goal can still see this one even
        // though the pull state machine has already moved on.
        if (_pull.ConsumedNewCompletion())
        {
            if (_pull.LastPeakHP > _bestPeakHpThisStep) _bestPeakHpThisStep = _pull.LastPeakHP;
            if (_pull.LastPullKnockFree) _sawKnockFreePull = true;
            // Only the first completion after ResetAll sets the baseline; later pulls never move
            // it, even weaker ones.
            if (_baselinePeakHp <= 0f) _baselinePeakHp = _pull.LastPeakHP;
        }

        // A step with no goals never passes here; only NEXT or other code can move past it.
        if (step == null || step.goals == null || step.goals.Count == 0) return false;
        // The goal list may have grown since BeginStep.
        while (_hold.Count < step.goals.Count) _hold.Add(0f);

        bool allMet = true;
        for (int i = 0; i < step.goals.Count; i++)
        {
            ScenarioGoal g = step.goals[i];
            bool met = EvaluateInstant(g, ctx);

            // Hold timers apply to goals you could trip over accidentally. RpmStable
            // already has a window built in, so stacking a hold timer on it would make
            // a 1500±50 goal take twice as long for no extra confidence.
            if (g.holdSeconds > 0.01f && NeedsHoldTimer(g.kind))
            {
                // Any frame where the goal drops resets its timer to zero, so the hold must be
                // continuous.
                _hold[i] = met ? _hold[i] + dt : 0f;
                if (_hold[i] < g.holdSeconds) allMet = false;
            }
            else if (!met)
            {
                allMet = false;
            }
        }
        return allMet;
    }

    private static bool NeedsHoldTimer(GoalKind kind)
    {
        // RpmStable reuses holdSeconds as its window length instead, so it is excluded from the
        // hold timer.
        return kind != GoalKind.RpmStable;
    }

    private bool EvaluateInstant(ScenarioGoal g, ScenarioContext ctx)
    {
        EnginePhysics p = ctx.Physics;
        switch (g.kind)
        {
            case GoalKind.Manual:
                // Never true, so such a step only advances through HandleNext.
                return false; // only NEXT moves off it

            case GoalKind.IgnitionOn:
                return ctx.engine != null && ctx.engine.ignitionOn;

            case GoalKind.EngineRunning:
                return p != null && p.EngineCaught;

            case GoalKind.RpmStable:
                return IsRpmStable(g.a, g.holdSeconds);

            case GoalKind.RpmInBand:
                return p != null && p.rpm >= g.a && p.rpm <= g.b;

            case GoalKind.ClutchDepressed:
                // Above 80% pedal travel counts as depressed; between 10% and 80% the clutch is
                // neither depressed nor engaged.
                return ctx.engine != null && ctx.engine.clutchPosition > 0.8f;

            case GoalKind.ClutchEngaged:
                return IsClutchEngaged(ctx);

            case GoalKind.GearIs:
                // The goal's float is rounded, so an authored 2.4 asks for gear 2.
                return ctx.engine != null && ctx.engine.currentGear == Mathf.RoundToInt(g.a);

            case GoalKind.ThrottleAtLeast:
                // driverDemand is 0..1; the goal is authored in percent.
                return ctx.engine != null && (ctx.engine.driverDemand * 100f) >= g.a;

            case GoalKind.DynoPullComplete:
                // Strictly greater: at least one pull must finish after BeginStep captured the
                // count.
                return _pull.CompletedCount > _pullsAtStepStart;

            case GoalKind.PeakPowerAtLeast:
                return _bestPeakHpThisStep >= g.a;

            case GoalKind.KnockFreePull:
                return _sawKnockFreePull;

            case GoalKind.LambdaWithin:
                // b is the tolerance, floored at 0.001 so a zero or negative b still allows an
                // exact match. Example: a=1.0, b=0.02 accepts 0.98 to 1.02.
                return p != null && Mathf.Abs(p.sensorLambda - g.a) <= Mathf.Max(0.001f, g.b);

            case GoalKind.MisfireBelow:
                return p != null && p.MisfireRate < g.a;

            case GoalKind.PageOpen:
                // Exact, case-sensitive comparison with the goal key.
                return ctx.ui != null && ctx.ui.CurrentPageName == g.key;

            case GoalKind.NoPageOpen:
                return ctx.ui != null && string.IsNullOrEmpty(ctx.ui.CurrentPageName);

            case GoalKind.CoolantAtLeast:
                return ctx.Thermal != null && ctx.Thermal.GetECT_C() >= g.a;

            case GoalKind.ComponentHealthAbove:
                return ctx.Damage != null && ctx.Damage.GetHealth(g.key) >= g.a;

            case GoalKind.ComponentEquipped:
                return IsEquipped(ctx, g.slot, g.key);

            case GoalKind.PeakPowerGainPercent:
            {
                // Needs a baseline (set on the first pull of the scenario) and a peak
                // at least the requested percentage above it.
                if (_baselinePeakHp <= 1f) return false;
                // Example: baseline 200 hp and a = 10 need a best peak this step of at least 220
                // hp.
                return _bestPeakHpThisStep >= _baselinePeakHp * (1f + g.a * 0.01f);
            }

            default:
                return false;
        }
    }

    // ─── Predicates ────────────────────────────────────────────────

    /// <summary>
    /// Clutch "engaged" means the pedal is nearly released and, where a drivetrain
    /// clutch exists, it is not reporting itself disengaged.
    /// </summary>
    private static bool IsClutchEngaged(ScenarioContext ctx)
    {
        if (ctx.engine == null || ctx.engine.clutchPosition > 0.1f) return false;
        DrivetrainPhysics dt = ctx.Drive;
        // With no drivetrain clutch modelled, pedal position alone decides.
        if (dt == null || dt.clutch == null) return true;
        return dt.clutch.currentState != ClutchSimulation.ClutchState.Open;
    }

    /// <summary>
    /// "Is the X fitted" goals key on a fragment of the component name, matched
    /// case-insensitively, rather than on an ID.
    /// </summary>
    private static bool IsEquipped(ScenarioContext ctx, ComponentSlot slot, string nameFragment)
    {
        if (ctx.engineManager == null || string.IsNullOrEmpty(nameFragment)) return false;
        EngineComponent c = ctx.engineManager.GetSlot(slot);
        if (c == null || string.IsNullOrEmpty(c.componentName)) return false;
        // A substring match, so a short fragment can match several component names.
        return c.componentName.IndexOf(nameFragment, System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private void SampleRpm(ScenarioContext ctx, float dt)
    {
        EnginePhysics p = ctx.Physics;
        // Clearing on a missing physics reference means stability must be rebuilt over a full
        // window once it returns.
        if (p == null) { _rpmWindow.Clear(); return; }

        _rpmSampleTimer += dt;
        float interval = 1f / RpmSampleHz;
        int guard = 0;
        // At most 8 samples per call, so a long frame cannot flood the window; any leftover time
        // carries into later frames.
        while (_rpmSampleTimer >= interval && guard++ < 8)
        {
            _rpmSampleTimer -= interval;
            _rpmWindow.Add(p.rpm);
            if (_rpmWindow.Count > 600) _rpmWindow.RemoveAt(0);
        }
    }

    /// <summary>
    /// True if RPM has stayed within a spread of 2×band across the last window.
    /// Judged on the window's spread, not its absolute level, so idle and a dyno hold
    /// can both use it.
    /// </summary>
    private bool IsRpmStable(float band, float windowSeconds)
    {
        // A window under 0.1 s falls back to 3 s, which is 60 samples at 20 Hz.
        if (windowSeconds < 0.1f) windowSeconds = 3f;
        int samples = Mathf.CeilToInt(windowSeconds * RpmSampleHz);
        if (samples < 2) samples = 2;
        // Not stable until a whole window has been collected, so a freshly started step waits at
        // least the window length.
        if (_rpmWindow.Count < samples) return false;

        float min = float.MaxValue, max = float.MinValue;
        for (int i = _rpmWindow.Count - samples; i < _rpmWindow.Count; i++)
        {
            float r = _rpmWindow[i];
            if (r < min) min = r;
            if (r > max) max = r;
        }

        // A dead engine holds a perfectly steady 0 rpm, which would satisfy any goal
        // vacuously and end the scenario before the player did anything.
        if (max < 200f) return false;

        // band is the half-width: band 50 allows a spread of 100 rpm, for example 1450 to 1550.
        return (max - min) <= band * 2f;
    }

    // ─── Failure ───────────────────────────────────────────────────

    public bool CheckFailure(ScenarioStep step, ScenarioContext ctx, float timeOnStep)
    {
        if (step == null || step.failure == null) return false;
        switch (step.failure.kind)
        {
            case FailureKind.None: return false;
            case FailureKind.Stalled: return ctx.Stalled;
            case FailureKind.Seized: return ctx.Seized;
            // The time limit is never shorter than 5 seconds, whatever the step authors.
            case FailureKind.TimeExceeded: return timeOnStep >= Mathf.Max(5f, step.failure.seconds);
            case FailureKind.ComponentFailed:
                return ctx.Damage != null
                    && !string.IsNullOrEmpty(step.failure.key)
                    && ctx.Damage.GetHealth(step.failure.key) <= 0.001f;
            default: return false;
        }
    }

    // ═══════════════════════════════════════════════════════════════
    // THE PULL RECORDER
    //
    // Hold throttle with the engine running and it records the peak power of the
    // run until RPM reaches the limiter, then waits for RPM to fall before arming
    // again.
    // ═══════════════════════════════════════════════════════════════
    public class PullTracker
    {
        private enum State { Idle, Recording, Cooldown }
        private State _state = State.Idle;

        /// <summary>
        /// driverDemand is 0..1, so 0.5 means half pedal.
        /// </summary>
        private const float ThrottleThreshold = 0.5f;   // 50% pedal to arm
        private const float EntryRPM = 500f;            // and the engine must be up
        /// <summary>
        /// Example: a 7000 rpm limiter completes the pull at 6790 rpm.
        /// </summary>
        private const float RevLimitFactor = 0.97f;     // 97% of limiter = pull complete

        private float _peakHP;
        private float _peakRPM;
        private int _knockAtStart;

        /// <summary>Completed pulls — this is what scenario goals poll.</summary>
        public int CompletedCount { get; private set; }

        public float LastPeakHP { get; private set; }
        public float LastPeakRPM { get; private set; }

        /// <summary>True if no new knock was added during the last completed pull.</summary>
        public bool LastPullKnockFree { get; private set; }

        public bool IsRecording => _state == State.Recording;
        private bool _newCompletion;

        public void Reset()
        {
            _state = State.Idle;
            _peakHP = _peakRPM = 0f;
            _knockAtStart = 0;
            _newCompletion = false;
            CompletedCount = 0;
            LastPeakHP = LastPeakRPM = 0f;
            LastPullKnockFree = false;
        }

        /// <summary>
        /// Consume the "a pull just finished" edge. Returns true once per completion.
        /// </summary>
        public bool ConsumedNewCompletion()
        {
            if (!_newCompletion) return false;
            _newCompletion = false;
            return true;
        }

        /// <summary>
        /// Advance the recorder one frame. It keys off observable sim state rather
        /// than intercepting driver input.
        /// </summary>
        public void Update(ScenarioContext ctx, float dt)
        {
            EnginePhysics p = ctx.Physics;
            // Missing references drop any pull in progress without counting it.
            if (p == null || ctx.engine == null)
            {
                _state = State.Idle;
                return;
            }

            float rpm = p.rpm;
            float demand = ctx.engine.driverDemand;
            bool running = p.EngineCaught;

            // Floored at 1000 rpm so a missing or zero rev limit can't complete a pull at once.
            float limit = Mathf.Max(1000f, ctx.RevLimitRPM);

            // Without a petrol model the count stays 0, so every pull reads as knock-free.
            int knockNow = ctx.Petrol != null ? ctx.Petrol.KnockCount : 0;

            switch (_state)
            {
                case State.Idle:
                    if (running && demand >= ThrottleThreshold && rpm > EntryRPM)
                    {
                        _state = State.Recording;
                        _peakHP = 0f;
                        _peakRPM = rpm;
                        // Knock is judged as the change in the cumulative count during the pull,
                        // not as its absolute value.
                        _knockAtStart = knockNow;
                    }
                    break;

                case State.Recording:
                    if (p.P_engine_gross_HP > _peakHP)
                    {
                        _peakHP = p.P_engine_gross_HP;
                        _peakRPM = rpm;
                    }

                    if (!running)
                    {
                        // Stalled — abandon the attempt.
                        _state = State.Idle;
                    }
                    else if (rpm >= limit * RevLimitFactor)
                    {
                        _state = State.Cooldown;
                        CompletedCount++;
                        LastPeakHP = _peakHP;
                        LastPeakRPM = _peakRPM;
                        LastPullKnockFree = (knockNow == _knockAtStart);
                        // Latched until ConsumedNewCompletion reads it, so the evaluator banks
                        // each pull exactly once.
                        _newCompletion = true;
                    }
                    break;

                case State.Cooldown:
                    // RPM must fall well back before the recorder arms again, so
                    // sitting at the limiter doesn't count as a string of pulls.
                    if (rpm < Mathf.Min(2500f, limit * 0.75f))
                        _state = State.Idle;
                    break;
            }
        }
    }
}
