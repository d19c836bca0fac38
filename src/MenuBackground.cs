/*
 * Draws an animated backdrop as a VisualElement with two absolutely positioned children. The grid
 * layer is painted to its size and afterwards only shifted through style.translate; the curve
 * layer is repainted while a sweep runs. Tick, which the owner calls each frame with a time step,
 * advances the grid drift and a two-state cycle: it counts down an idle delay, then runs a sweep
 * until the trailing end of the trace passes the right edge. The static constructor samples the
 * torque function once, so TorqueAt and PowerAt can be scaled to fixed peak heights. DrawTrace
 * turns both functions into fading polylines with a glowing head.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Animated blueprint-paper backdrop for the main menu: faint drifting grid plus a
/// looping torque / power curve sweeping left→right. Generated procedurally via
/// painter2D on two layered containers (grid + curve layer).
/// </summary>
public class MenuBackground : VisualElement
{
    // ─── Grid (drifts up-left; transform offset must be a whole multiple of Period) ─────
    const float CELL        = 46f;
    const int   MAJOR_EVERY = 5;
    const float DRIFT_X     = -6f;
    const float DRIFT_Y     = -2.2f;

    /// <summary>
    /// 46 times 5 gives 230 px, one full repeat of the major lines, so shifting the grid by this
    /// much leaves the image unchanged.
    /// </summary>
    static float Period => CELL * MAJOR_EVERY;

    static readonly Color GRID_MINOR = new(1f, 1f, 1f, 0.026f);
    static readonly Color GRID_MAJOR = new(1f, 1f, 1f, 0.052f);

    // ─── Curve sweep ─────────────────────────────────────────────────────────────
    const float SWEEP_TIME  = 6f;       // seconds to cross
    const float IDLE_TIME   = 2.5f;     // avg gap between passes
    const float IDLE_JITTER = 1.2f;     // ± randomness on the gap

    // Normalized plot band (as fractions of element height)
    const float PLOT_BOTTOM   = 0.95f;
    const float PLOT_HEIGHT   = 0.60f;
    const float TORQUE_PEAK_H = 0.72f;
    const float HP_PEAK_H     = 0.90f;

    // Trace geometry
    const int   TAIL_SEGMENTS = 34;
    const float TAIL_LEN_X    = 0.34f;   // chart-widths behind the head
    const float X_START       = -0.04f;
    const float X_END         = 1.04f;

    const float HEAD_ALPHA  = 0.55f;
    const float TAIL_ALPHA  = 0.34f;
    const float HEAD_WIDTH  = 2.4f;
    const float TAIL_WIDTH  = 0.5f;

    // Pure-math torque: smooth rise, then Gaussian fall-off past FALL_START
    const float RISE_TAU  = 0.18f;
    const float RISE_POW  = 1.6f;
    const float FALL_START = 0.4f;
    const float FALL_SIGMA = 0.6f;

    /// <summary>
    /// These hold the largest sampled values of TorqueRaw(x) and TorqueRaw(x)*x for x in 0..1;
    /// TorqueAt and PowerAt divide by them.
    /// </summary>
    static readonly float TorqueMax;
    static readonly float PowerMax;

    readonly VisualElement _grid;
    readonly VisualElement _curves;

    float _driftX;
    float _driftY;
    float _runTime;
    float _nextRunDelay;
    bool  _running;
    bool  _wasRunning;

    // Scratch buffer for tail polyline (reused per trace)
    readonly Vector2[] _pts = new Vector2[TAIL_SEGMENTS + 1];

    static MenuBackground()
    {
        float maxT = 0f, maxP = 0f;
        // Takes 257 samples at steps of 1/256, from 0 to 1 inclusive.
        for (int n = 0; n <= 256; n++)
        {
            float x = n / 256f;
            float t = TorqueRaw(x);
            if (t > maxT) maxT = t;
            float p = t * x;
            if (p > maxP) maxP = p;
        }
        TorqueMax = maxT;
        PowerMax  = maxP;
    }

    public MenuBackground()
    {
        pickingMode = PickingMode.Ignore;
        style.position = Position.Absolute;
        style.left = style.top = style.right = style.bottom = 0;
        style.overflow = Overflow.Hidden;

        float period = Period;

        _grid = new VisualElement { pickingMode = PickingMode.Ignore, name = "menu-bg-grid" };
        _grid.style.position = Position.Absolute;
        // Extending the grid one Period past every edge means a translate anywhere in 0..Period
        // never exposes its border.
        _grid.style.left   = -period;
        _grid.style.top    = -period;
        _grid.style.right  = -period;
        _grid.style.bottom = -period;
        _grid.generateVisualContent += DrawGrid;
        // The grid is repainted only when its size changes; the drift after that is applied
        // through translate.
        _grid.RegisterCallback<GeometryChangedEvent>(_ => _grid.MarkDirtyRepaint());
        Add(_grid);

        _curves = new VisualElement { pickingMode = PickingMode.Ignore, name = "menu-bg-curves" };
        _curves.style.position = Position.Absolute;
        _curves.style.left = _curves.style.top = _curves.style.right = _curves.style.bottom = 0;
        _curves.generateVisualContent += DrawCurves;
        Add(_curves);

        // Delay before the first sweep, in the same units as dt.
        _nextRunDelay = 1.5f;
    }

    /// Called each frame by MainMenuController.Update().
    public void Tick(float dt)
    {
        // Zero or negative steps leave all state untouched.
        if (dt <= 0f) return;

        // Drift grid (wraps on period boundary so seam is invisible)
        _driftX = Wrap(_driftX + DRIFT_X * dt, Period);
        // Example: starting at 0 with dt 0.016, _driftX becomes -0.096 and wraps to 229.904; that
        // jump is one full Period, so the grid looks continuous.
        _driftY = Wrap(_driftY + DRIFT_Y * dt, Period);
        _grid.style.translate = new StyleTranslate(
            new Translate(_driftX, _driftY, 0));

        // Sweep cycle
        if (_running)
        {
            _runTime += dt;
            // HeadX advances 1.08/6 = 0.18 per second from -0.04, so the tail end clears 1.04 when
            // the head reaches 1.38, about 7.9 seconds into the run.
            if (HeadX(_runTime) - TAIL_LEN_X > X_END)
            {
                _running = false;
                // The next gap falls between 1.3 and 3.7.
                _nextRunDelay = IDLE_TIME + UnityEngine.Random.Range(-IDLE_JITTER, IDLE_JITTER);
            }
        }
        else
        {
            _nextRunDelay -= dt;
            if (_nextRunDelay <= 0f)
            {
                _running = true;
                _runTime = 0f;
            }
        }

        // Repaint when streak is visible or transitioning visible state
        if (_running || _wasRunning) _curves.MarkDirtyRepaint();
        // One more repaint after a run ends lets DrawCurves return early and leave the layer
        // empty, instead of showing a frozen trace.
        _wasRunning = _running;
    }

    static float Wrap(float v, float period)
    {
        v %= period;
        // The C# remainder keeps the sign of the dividend, so negative drift is shifted back into
        // 0..period.
        return v < 0f ? v + period : v;
    }

    static float HeadX(float t) => X_START + ((X_END - X_START) / SWEEP_TIME) * t;

    // ─── Curve math ──────────────────────────────────────────────────────────────

    static float TorqueRaw(float x)
    {
        // Points left of the chart origin lie on the baseline.
        if (x <= 0f) return 0f;
        // The rise approaches 1 as x grows, and the attenuation stays 1 until x passes FALL_START;
        // after that, a Gaussian with FALL_SIGMA pulls the value down.
        float rise = Mathf.Pow(1f - Mathf.Exp(-x / RISE_TAU), RISE_POW);
        float fall = Mathf.Max(0f, x - FALL_START);
        float attenuate = Mathf.Exp(-(fall * fall) / (2f * FALL_SIGMA * FALL_SIGMA));
        return rise * attenuate;
    }

    static float TorqueAt(float x) => TORQUE_PEAK_H * TorqueRaw(x) / TorqueMax;
    /// <summary>
    /// Power is the torque value times x, with negative x clamped, so the power trace also rests at
    /// zero there.
    /// </summary>
    static float PowerAt(float x)  => HP_PEAK_H * (TorqueRaw(x) * Mathf.Max(0f, x)) / PowerMax;

    // ─── Drawing ─────────────────────────────────────────────────────────────────

    void DrawGrid(MeshGenerationContext ctx)
    {
        Rect rect = ctx.visualElement.contentRect;
        if (rect.width <= 1f || rect.height <= 1f) return;

        var p = ctx.painter2D;
        p.lineCap = LineCap.Butt;

        // Lines sit at multiples of CELL from the layer's own origin, and every fifth index,
        // counting from 0, is a major line.
        int cols = Mathf.CeilToInt(rect.width  / CELL);
        int rows = Mathf.CeilToInt(rect.height / CELL);

        // Two passes: minor lines first, majors on top
        for (int pass = 0; pass < 2; pass++)
        {
            bool major = pass == 1;
            p.strokeColor = major ? GRID_MAJOR : GRID_MINOR;
            p.lineWidth   = major ? 1.4f : 1.0f;

            for (int x = 0; x <= cols; x++)
            {
                // Each pass draws only its own kind of line, so the brighter majors are stroked
                // after the minors and lie above them.
                if ((x % MAJOR_EVERY == 0) != major) continue;
                float px = x * CELL;
                p.BeginPath();
                p.MoveTo(new Vector2(px, 0));
                p.LineTo(new Vector2(px, rect.height));
                p.Stroke();
            }
            for (int y = 0; y <= rows; y++)
            {
                if ((y % MAJOR_EVERY == 0) != major) continue;
                float py = y * CELL;
                p.BeginPath();
                p.MoveTo(new Vector2(0,        py));
                p.LineTo(new Vector2(rect.width, py));
                p.Stroke();
            }
        }
    }

    void DrawCurves(MeshGenerationContext ctx)
    {
        if (!_running) return;
        Rect rect = ctx.visualElement.contentRect;
        if (rect.width <= 1f || rect.height <= 1f) return;

        var p = ctx.painter2D;
        p.lineCap  = LineCap.Round;
        p.lineJoin = LineJoin.Round;

        float headX = HeadX(_runTime);
        // Torque is drawn first, so the power trace lies on top where the two cross.
        DrawTrace(p, rect, headX, false);
        DrawTrace(p, rect, headX, true);
    }

    void DrawTrace(Painter2D p, Rect r, float headX, bool isPower)
    {
        float baseY  = r.height * PLOT_BOTTOM;
        float chartH = r.height * PLOT_HEIGHT;

        for (int i = 0; i <= TAIL_SEGMENTS; i++)
        {
            float f   = (float)i / TAIL_SEGMENTS;
            // Index 0 is the tail end, TAIL_LEN_X behind the head, and the last index is the head.
            // x is measured in chart widths and becomes pixels when multiplied by the rect width,
            // while y rises from baseY.
            float x   = headX - TAIL_LEN_X * (1f - f);
            float val = isPower ? PowerAt(x) : TorqueAt(x);
            _pts[i] = new Vector2(x * r.width, baseY - val * chartH);
        }

        // Fading segments along the tail
        for (int i = 0; i < TAIL_SEGMENTS; i++)
        {
            float t = (i + 0.5f) / TAIL_SEGMENTS;
            // Squaring the midpoint fraction keeps most of the tail faint: the first segment gets
            // a fade of about 0.0002 and the last about 0.97, giving an alpha near 0.33 and a
            // width near 2.34.
            float fade = t * t;
            p.BeginPath();
            p.MoveTo(_pts[i]);
            p.LineTo(_pts[i + 1]);
            p.strokeColor = new Color(1f, 1f, 1f, TAIL_ALPHA * fade);
            p.lineWidth   = Mathf.Lerp(TAIL_WIDTH, HEAD_WIDTH, fade);
            p.Stroke();
        }

        Vector2 h = _pts[TAIL_SEGMENTS];
        // The glow is skipped while the head is more than 12 px outside the rect horizontally.
        if (h.x < -12f || h.x > r.width + 12f) return;

        // The largest and faintest circle is filled first, so the small bright core is filled last
        // and sits on top.
        Halo(p, h, 9f, 0.055f * 0.70f);
        Halo(p, h, 5f, 0.088f);
        Halo(p, h, 2.6f, HEAD_ALPHA);
    }

    static void Halo(Painter2D p, Vector2 c, float radius, float alpha)
    {
        // Each call fills one full circle around c.
        p.fillColor = new Color(1f, 1f, 1f, alpha);
        p.BeginPath();
        p.Arc(c, radius, Angle.Degrees(0f), Angle.Degrees(360f));
        p.Fill();
    }
}
