/*
 * Draws a full-size, click-through layer over a lesson UI that dims it, cuts holes around anchored
 * controls, rings those controls and shows a coach card plus a navigation bar. The host calls Bind
 * with the UI root, SetStep when a step begins, then SetHint, SetStatus, SetGoalMet or
 * ShowPrimaryAction as the step progresses, and Tick every frame. Tick resolves anchor keys
 * against the bound root and hands hole rectangles to the veil. It then merges nearby targets into
 * ring groups, lays out the bar, and places the coach card using the bar's resulting bounds.
 * Button presses only raise the public events.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Tutorial chrome: dim veil + spotlight, coach card placed beside its target + Got it, and a compact
/// scenario bar with step context and navigation.
/// </summary>
public class ScenarioOverlay : VisualElement
{
    // Palette.
    static readonly Color Carbon = Hex("#181816");
    static readonly Color Steel = Hex("#262523");
    static readonly Color Tungsten = Hex("#3E3D39");
    static readonly Color Ivory = Hex("#E3E0D1");
    static readonly Color LabelGrey = Hex("#7A7870");
    static readonly Color BrandYellow = Hex("#E0A852");
    static readonly Color ThermalRed = Hex("#D64541");
    static readonly Color ScopeGreen = Hex("#6B9E77");

    /// <summary>
    /// LayoutCoach centres Above and Below cards with a literal 190, which is half of this width.
    /// </summary>
    const float CardWidth = 380;
    /// <summary>
    /// Distance between a target's edge and the facing edge of the coach card.
    /// </summary>
    const float Gap = 18;
    /// <summary>
    /// Used both for the bar's height and as space reserved under a topbar when the bar has no
    /// layout yet.
    /// </summary>
    const float BarHeight = 44;

    // ─── events the host maps to controls ────────────────────────────────────
    public event Action OnNext, OnPrev, OnReset, OnExit;

    /// <summary>
    /// Rings are inserted directly after the veil, so later siblings draw over them: they sit above
    /// the veil but below the coach card and the bar.
    /// </summary>
    readonly ScenarioVeil _veil;
    /// <summary>
    /// Ring pool that only grows; rings beyond the current group count are hidden, not removed.
    /// </summary>
    readonly List<VisualElement> _rings = new List<VisualElement>();
    /// <summary>
    /// Cleared and refilled every Tick. _holes also includes the viewport, while _groups holds only
    /// the step's own anchors and is merged in place.
    /// </summary>
    readonly List<Rect> _holes = new List<Rect>();
    readonly List<Rect> _groups = new List<Rect>();
    VisualElement _uiRoot;

    // bar
    readonly VisualElement _bar;
    readonly Label _barTitle, _barStep;
    readonly Button _btnPrev, _btnNext, _btnReset, _btnExit;

    // coach
    readonly VisualElement _coach;
    readonly Label _coachTitle, _coachBody, _coachHint, _coachStatus;
    readonly Button _gotIt;
    ArrowSide _arrowSide;
    /// <summary>
    /// Never null after SetStep, which substitutes an empty array for a null step or null keys.
    /// </summary>
    string[] _anchorKeys = new string[0];
    /// <summary>
    /// Defaults to true, matching what SetStep uses for a null step.
    /// </summary>
    bool _stepAutoAdvances = true;
    bool _stepIsManual;
    /// <summary>
    /// Set only by ShowPrimaryAction and cleared by SetStep, so a forced button lasts for the rest
    /// of one step.
    /// </summary>
    bool _forcedPrimaryAction;

    /// <summary>
    /// Used as a general margin for the bar's top offset, the card clamp and the safe-band edges.
    /// Merging itself uses a separate 6-pixel inflate.
    /// </summary>
    const float RingMergeGap = 12f;

    public ScenarioOverlay()
    {
        // Only the coach card and bar switch to PickingMode.Position, so they are the only parts
        // that catch clicks.
        pickingMode = PickingMode.Ignore;    // clicks fall through to the lesson
        style.position = Position.Absolute;
        style.left = 0; style.top = 0; style.right = 0; style.bottom = 0;

        // ── dim veil + spotlight ──
        _veil = new ScenarioVeil();
        Add(_veil);

        // ── coach card (yellow border is the tutorial signature) ──
        _coach = new VisualElement { pickingMode = PickingMode.Position };
        _coach.style.position = Position.Absolute;
        _coach.style.width = CardWidth;
        _coach.style.backgroundColor = Carbon;
        SetBorderColor(_coach, BrandYellow);
        SetBorderWidth(_coach, 1);
        SetBorderRadius(_coach, 3);
        SetPadding(_coach, 14);

        _coachTitle = MakeLabel("", 15, BrandYellow);
        _coachTitle.style.unityFontStyleAndWeight = FontStyle.Bold;
        _coachTitle.style.letterSpacing = 1.5f;
        _coachTitle.style.marginBottom = 6;
        _coach.Add(_coachTitle);

        _coachBody = MakeLabel("", 13, Ivory);
        _coachBody.style.whiteSpace = WhiteSpace.Normal;
        _coach.Add(_coachBody);

        _coachHint = MakeLabel("", 12, LabelGrey);
        _coachHint.style.whiteSpace = WhiteSpace.Normal;
        _coachHint.style.marginTop = 8;
        _coachHint.style.unityFontStyleAndWeight = FontStyle.Italic;
        _coachHint.style.display = DisplayStyle.None;
        _coach.Add(_coachHint);

        _coachStatus = MakeLabel("", 12, ScopeGreen);
        _coachStatus.style.whiteSpace = WhiteSpace.Normal;
        _coachStatus.style.marginTop = 8;
        _coachStatus.style.unityFontStyleAndWeight = FontStyle.Bold;
        _coachStatus.style.display = DisplayStyle.None;
        _coach.Add(_coachStatus);

        // Raises the same OnNext event as the bar's NEXT button.
        _gotIt = new Button(() => OnNext?.Invoke()) { text = "GOT IT" };
        _gotIt.style.alignSelf = Align.Center;
        _gotIt.style.marginTop = 16;
        _gotIt.style.marginLeft = 0;
        _gotIt.style.marginRight = 0;
        _gotIt.style.marginBottom = 0;
        _gotIt.style.paddingLeft = 22;
        _gotIt.style.paddingRight = 22;
        _gotIt.style.height = 30;
        _gotIt.style.fontSize = 12;
        _gotIt.style.letterSpacing = 1.5f;
        _gotIt.style.unityFontStyleAndWeight = FontStyle.Bold;
        _gotIt.style.color = BrandYellow;
        _gotIt.style.backgroundColor = Steel;
        SetBorderColor(_gotIt, BrandYellow);
        SetBorderWidth(_gotIt, 2);
        SetBorderRadius(_gotIt, 2);
        _gotIt.style.display = DisplayStyle.None;
        _coach.Add(_gotIt);

        Add(_coach);

        // ── bottom bar ──
        _bar = new VisualElement { pickingMode = PickingMode.Position };
        _bar.style.position = Position.Absolute;
        _bar.style.height = BarHeight;
        _bar.style.flexDirection = FlexDirection.Row;
        _bar.style.alignItems = Align.Center;
        _bar.style.backgroundColor = Carbon;
        SetBorderColor(_bar, Tungsten);
        SetBorderWidth(_bar, 1);
        SetBorderRadius(_bar, 3);
        _bar.style.paddingLeft = 14;
        _bar.style.paddingRight = 8;

        _barTitle = MakeLabel("", 13, Ivory);
        _barTitle.style.unityFontStyleAndWeight = FontStyle.Bold;
        _barTitle.style.letterSpacing = 1;
        _bar.Add(_barTitle);

        _barStep = MakeLabel("", 12, LabelGrey);
        _barStep.style.marginLeft = RingMergeGap;
        _barStep.style.flexGrow = 1;
        _bar.Add(_barStep);

        _btnPrev = MakeButton("PREV", () => OnPrev?.Invoke());
        _btnNext = MakeButton("NEXT", () => OnNext?.Invoke());
        _btnReset = MakeButton("RESET", () => OnReset?.Invoke());
        _btnExit = MakeButton("EXIT", () => OnExit?.Invoke());
        _bar.Add(_btnPrev);
        _bar.Add(_btnNext);
        _bar.Add(_btnReset);
        _bar.Add(_btnExit);

        Add(_bar);
    }

    /// <summary>
    /// Anchors are resolved through this root on every Tick, so a rebind takes effect on the next
    /// frame.
    /// </summary>
    public void Bind(VisualElement uiRoot)
    {
        _uiRoot = uiRoot;
    }

    // ─── content ─────────────────────────────────────────────────────────────
    public void SetStep(
        string scenarioName,
        int scenarioIndex,
        int scenarioCount,
        int stepIndex,
        int stepCount,
        ScenarioStep step)
    {
        // Example: index 0, count 3, name "Basics" gives "1/3  ·  Basics". Max(1, …) keeps the
        // denominator at least 1 when the count is 0.
        _barTitle.text = (scenarioIndex + 1) + "/" + Mathf.Max(1, scenarioCount) + "  ·  " + scenarioName;
        _barStep.text = "STEP " + (stepIndex + 1) + " / " + Mathf.Max(1, stepCount);
        // A null step yields no anchors, Auto side, empty title and body, not manual, and
        // auto-advancing.
        _anchorKeys = step != null && step.anchorKeys != null ? step.anchorKeys : new string[0];
        _arrowSide = step != null ? step.arrowSide : ArrowSide.Auto;
        _coachTitle.text = step != null && step.title != null ? step.title : "";
        _coachBody.text = step != null && step.body != null ? step.body : "";
        _coachTitle.style.display = string.IsNullOrEmpty(_coachTitle.text) ? DisplayStyle.None : DisplayStyle.Flex;
        _stepIsManual = step != null && step.IsManual;
        _stepAutoAdvances = step == null || step.autoAdvance;
        // Flags are reset before SetGoalMet runs, so the GOT IT visibility check uses the new
        // step's values rather than the previous step's forced action.
        _forcedPrimaryAction = false;
        SetHint(null);
        ClearStatus();
        // Reset goal-met look for the new step.
        SetGoalMet(false);
        // Restores the default label in case ShowPrimaryAction renamed it on the previous step.
        _gotIt.text = "GOT IT";
        UpdatePrimaryActionVisibility(false);

        // Only PREV is gated by position; NEXT stays enabled and merely changes look with
        // SetGoalMet.
        _btnPrev.SetEnabled(stepIndex > 0);
    }

    public void SetHint(string hint)
    {
        _coachHint.text = hint ?? "";
        // Tests the argument rather than the label text, so null and "" both hide the hint.
        _coachHint.style.display = string.IsNullOrEmpty(hint) ? DisplayStyle.None : DisplayStyle.Flex;
    }

    public void SetStatus(string message, bool isFailure)
    {
        _coachStatus.text = message ?? "";
        _coachStatus.style.color = isFailure ? ThermalRed : ScopeGreen;
        _coachStatus.style.display = string.IsNullOrEmpty(message) ? DisplayStyle.None : DisplayStyle.Flex;
        // The border turns red only for a failure that has a non-empty message; ClearStatus goes
        // through here and restores yellow.
        SetBorderColor(_coach, isFailure && !string.IsNullOrEmpty(message) ? ThermalRed : BrandYellow);
    }

    public void ClearStatus()
    {
        SetStatus(null, false);
    }

    public void SetGoalMet(bool met)
    {
        // The way forward stays grey while waiting; goes solid yellow when earned.
        _btnNext.style.color = met ? Carbon : LabelGrey;
        _btnNext.style.backgroundColor = met ? BrandYellow : Steel;
        SetBorderColor(_btnNext, met ? BrandYellow : Tungsten);
        // Passing false cannot hide GOT IT on a manual or forced step, because those flags are
        // ORed into the check.
        UpdatePrimaryActionVisibility(met);
    }

    public void ShowPrimaryAction(string label)
    {
        _gotIt.text = string.IsNullOrEmpty(label) ? "GOT IT" : label;
        _forcedPrimaryAction = true;
        UpdatePrimaryActionVisibility(true);
    }

    void UpdatePrimaryActionVisibility(bool goalMet)
    {
        // GOT IT only appears when there's nothing *in* the product to press:
        // manual steps, explicit forced actions, or a met goal on a step that doesn't auto-advance.
        bool showPrimary = _forcedPrimaryAction
            || _stepIsManual
            || (goalMet && !_stepAutoAdvances);
        _gotIt.style.display = showPrimary ? DisplayStyle.Flex : DisplayStyle.None;
    }

    // ─── per-frame ───────────────────────────────────────────────────────────
    public void Tick()
    {
        Rect self = worldBound;
        // Before the first layout worldBound is empty, so the frame is skipped and rings and card
        // keep their last placement.
        if (self.width < 1f || self.height < 1f)
        {
            return;
        }

        // spotlight holes — one per resolvable anchor; nearby ones merge so a
        // step that names several controls reads as ONE call to action.
        _holes.Clear();

        // The viewport is always a hole when spotlightable but never a ring group. That is why the
        // loop below skips the "viewport" key: it avoids adding the hole twice.
        VisualElement viewport = ScenarioAnchors.Resolve(_uiRoot, "viewport");
        if (ScenarioAnchors.IsSpotlightable(viewport))
        {
            _holes.Add(viewport.worldBound);
        }

        _groups.Clear();
        for (int i = 0; i < (_anchorKeys?.Length ?? 0); i++)
        {
            string key = _anchorKeys[i];
            if (key == "viewport")
            {
                continue;
            }

            VisualElement el = ScenarioAnchors.Resolve(_uiRoot, key);
            // Unresolvable anchors are dropped. A step whose anchors all fail gets no ring and a
            // centred card.
            if (!ScenarioAnchors.IsSpotlightable(el))
            {
                // Missing layout should never blackout the whole tutorial viewport.
                continue;
            }

            Rect r = el.worldBound;
            _holes.Add(r);
            _groups.Add(r);
        }

        // The veil receives the unmerged rectangles; only the rings use the merged groups.
        _veil.SetHoles(_holes);

        // Merge nearby control groups so the ring points at the task as a whole.
        MergeNearbyGroups(_groups);

        bool haveTarget = _groups.Count > 0;
        Rect target = haveTarget ? _groups[0] : default;
        // Only the first group is tested. Example: a 1000x800 overlay has area 800000 and a
        // 900x720 group has 648000, which is at least 640000. All groups are then discarded, so no
        // ring is drawn and the card is centred.
        if (haveTarget && target.width * target.height >= self.width * self.height * 0.8f)
        {
            haveTarget = false;
            _groups.Clear();
        }

        // ring pulse
        float pulse = Mathf.PingPong(Time.unscaledTime * 1.4f, 1f);
        float width = Mathf.Lerp(2f, 4f, pulse);
        Color ringColor = Color.Lerp(BrandYellow, Ivory, pulse * 0.5f);

        while (_rings.Count < _groups.Count)
        {
            _rings.Add(MakeRing());
        }
        for (int i = 0; i < _rings.Count; i++)
        {
            VisualElement ring = _rings[i];
            if (i < _groups.Count)
            {
                ring.style.display = DisplayStyle.Flex;
                // Each ring sits 4 pixels outside its group on every side.
                PlaceLocal(ring, Inflate(_groups[i], 4f), self);
                SetBorderWidth(ring, width);
                SetBorderColor(ring, ringColor);
            }
            else
            {
                ring.style.display = DisplayStyle.None;
            }
        }

        // bar — top by default; inside the viewport or under the top bar when those exist.
        LayoutBar(self);

        // coach card — placed beside the target within the safe band.
        LayoutCoach(self, haveTarget, target);
    }

    void LayoutBar(Rect self)
    {
        // Example: a 1000-wide overlay gives barW 720 and barX = xMin + 140. Below 760 wide, the
        // bar is the overlay width minus 40.
        float barW = Mathf.Min(720f, self.width - 40f);
        float barX = self.xMin + (self.width - barW) * 0.5f;
        float barY = self.yMin + RingMergeGap;

        VisualElement spotlight = ScenarioAnchors.Resolve(_uiRoot, "viewport");
        VisualElement topBar = ScenarioAnchors.Resolve(_uiRoot, "topbar");

        if (ScenarioAnchors.IsSpotlightable(spotlight))
        {
            // Example: a 600-wide viewport gives barW 576, centred on the viewport centre 8 pixels
            // below its top.
            Rect sp = spotlight.worldBound;
            // Anchor inside the top of the viewport, centered on it.
            barY = sp.yMin + 8f;
            barW = Mathf.Min(720f, sp.width - 24f);
            barX = sp.center.x - barW * 0.5f;
        }
        else if (ScenarioAnchors.IsSpotlightable(topBar))
        {
            // Only the vertical position changes here; width and x stay centred on the whole
            // overlay.
            barY = topBar.worldBound.yMax + 8f;
        }

        PlaceLocal(_bar, new Rect(barX, barY, barW, BarHeight), self);
    }

    void LayoutCoach(Rect self, bool haveTarget, Rect target)
    {
        // resolvedStyle is NaN until the card has been laid out once.
        float cardH = _coach.resolvedStyle.height;
        if (float.IsNaN(cardH) || cardH < 10f)
        {
            cardH = 150f;   // conservative estimate before first layout
        }

        // "Safe band" = the region the card may occupy: below the bar, above the footer.
        float safeTop = self.yMin + RingMergeGap;
        float safeBottom = self.yMax - RingMergeGap;
        // worldBound reflects the last completed layout, not the style LayoutBar just assigned, so
        // on the first frames the bar can still read as empty.
        if (_bar.worldBound.height > 1f)
        {
            safeTop = _bar.worldBound.yMax + 10f;
        }
        else
        {
            VisualElement topLane = ScenarioAnchors.Resolve(_uiRoot, "topbar");
            if (ScenarioAnchors.IsSpotlightable(topLane))
            {
                // Reserves the bar's height below the topbar, where LayoutBar will place it.
                safeTop = topLane.worldBound.yMax + 10f + BarHeight;
            }
        }
        VisualElement footer = ScenarioAnchors.Resolve(_uiRoot, "footer");
        if (ScenarioAnchors.IsSpotlightable(footer))
        {
            safeBottom = footer.worldBound.yMin - 10f;
        }
        // Never allow an impossible band; if something is pathological, fall back
        // to the bottom of the overlay so the coach stays readable.
        if (safeBottom <= safeTop + 20f)
        {
            // If safeTop sits near the bottom, the band can stay thin; the y clamp then pins the
            // card at safeTop.
            safeBottom = self.yMax - RingMergeGap;
        }

        float x;
        float y;

        if (!haveTarget)
        {
            // centered, clear of the (top) bar
            x = self.xMin + (self.width - CardWidth) * 0.5f;
            // Example: safeTop 70, safeBottom 788, cardH 150 gives y = 70 + (718 - 150) / 2 = 354.
            y = safeTop + ((safeBottom - safeTop) - cardH) * 0.5f;
        }
        else
        {
            // An explicit side from the step is used even without room for it; the clamp below
            // then pulls the card back inside, possibly over the target.
            ArrowSide side = _arrowSide == ArrowSide.Auto
                ? ChooseSide(self, target, cardH, safeTop, safeBottom)
                : _arrowSide;

            switch (side)
            {
                case ArrowSide.Above:
                    // Bottom edge of the card meets the gap above the target's top edge.
                    x = target.center.x - 190;
                    y = target.yMin - Gap - cardH;
                    break;
                case ArrowSide.Below:
                    x = target.center.x - 190;
                    y = target.yMax + Gap;
                    break;
                case ArrowSide.Left:
                    x = target.xMin - Gap - CardWidth;
                    y = target.center.y - cardH * 0.5f;
                    break;
                default: // Right
                    x = target.xMax + Gap;
                    y = target.center.y - cardH * 0.5f;
                    break;
            }
        }

        // Max keeps the clamp range from inverting. If the overlay is narrower than the card plus
        // margins, x is pinned to the left margin.
        x = Mathf.Clamp(x, self.xMin + RingMergeGap, Mathf.Max(self.xMin + RingMergeGap, self.xMax - CardWidth - RingMergeGap));
        // The upper limit keeps the card's bottom above safeBottom where room allows; otherwise
        // the card top stays at safeTop.
        y = Mathf.Clamp(y, safeTop, Mathf.Max(safeTop, safeBottom - cardH));

        // Style offsets are local to the overlay, so the world coordinates are shifted by the
        // overlay's origin.
        _coach.style.left = x - self.xMin;
        _coach.style.top = y - self.yMin;
        _coach.style.width = CardWidth;
    }

    VisualElement MakeRing()
    {
        var ring = new VisualElement { pickingMode = PickingMode.Ignore };
        ring.style.position = Position.Absolute;
        SetBorderColor(ring, BrandYellow);
        SetBorderWidth(ring, 2);
        SetBorderRadius(ring, 4);
        ring.style.display = DisplayStyle.None;
        // Inserting just after the veil keeps every ring below the coach card and bar, whichever
        // frame it was created on.
        Insert(IndexOf(_veil) + 1, ring);
        return ring;
    }

    /// <summary>
    /// Merges any two rectangles whose gap is under 12 pixels, since each is padded by 6, into
    /// their bounding box. The scan restarts after every merge because the enlarged rectangle may
    /// now reach earlier ones. Example: x ranges 0–100 and 110–200 have a 10-pixel gap. Padded,
    /// they become −6–106 and 104–206, which overlap, so they merge into 0–200 at the first index.
    /// </summary>
    static void MergeNearbyGroups(List<Rect> groups)
    {
        bool merged = true;
        while (merged)
        {
            merged = false;
            for (int i = 0; i < groups.Count && !merged; i++)
            {
                for (int j = i + 1; j < groups.Count; j++)
                {
                    if (Inflate(groups[i], 6f).Overlaps(Inflate(groups[j], 6f)))
                    {
                        groups[i] = Union(groups[i], groups[j]);
                        groups.RemoveAt(j);
                        merged = true;
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Sides are tried in the order Above, Below, Left, Right. Example: target.yMin 300, safeTop
    /// 70, cardH 150: 230 ≥ 168, so Above is chosen. Above and Below check only vertical room, and
    /// Left only room from the overlay's left edge. Right is taken without a check.
    /// </summary>
    ArrowSide ChooseSide(Rect self, Rect target, float cardH, float safeTop, float safeBottom)
    {
        // Prefer the side that keeps the card fully inside the safe band
        // (below the window chrome, above the footer) alongside the control it
        // describes.
        if (target.yMin - safeTop >= cardH + Gap)
        {
            return ArrowSide.Above;
        }
        if (safeBottom - target.yMax >= cardH + Gap)
        {
            return ArrowSide.Below;
        }
        if (target.xMin - self.xMin >= CardWidth + Gap)
        {
            return ArrowSide.Left;
        }
        // Lateral containment is guaranteed by LayoutCoach's clamp, so the final fallback
        // is always reachable.
        return ArrowSide.Right;
    }

    /// <summary>
    /// Turns a world rectangle into left, top, width and height relative to parentWorld, which must
    /// be the world bounds of e's parent.
    /// </summary>
    static void PlaceLocal(VisualElement e, Rect worldRect, Rect parentWorld)
    {
        e.style.left = worldRect.xMin - parentWorld.xMin;
        e.style.top = worldRect.yMin - parentWorld.yMin;
        e.style.width = worldRect.width;
        e.style.height = worldRect.height;
    }

    /// <summary>
    /// Smallest rectangle covering both inputs.
    /// </summary>
    static Rect Union(Rect a, Rect b)
    {
        return Rect.MinMaxRect(
            Mathf.Min(a.xMin, b.xMin),
            Mathf.Min(a.yMin, b.yMin),
            Mathf.Max(a.xMax, b.xMax),
            Mathf.Max(a.yMax, b.yMax));
    }

    /// <summary>
    /// Grows every side by m, so width and height each gain 2m.
    /// </summary>
    static Rect Inflate(Rect r, float m)
    {
        return Rect.MinMaxRect(r.xMin - m, r.yMin - m, r.xMax + m, r.yMax + m);
    }

    // ─── tiny builders ───────────────────────────────────────────────────────
    static Color Hex(string hex)
    {
        // An unparsable string yields magenta instead of throwing.
        return !ColorUtility.TryParseHtmlString(hex, out Color c) ? Color.magenta : c;
    }

    static Label MakeLabel(string text, int size, Color color)
    {
        // Zeroes padding and margin so spacing comes only from the styles set by callers.
        return new Label(text)
        {
            style = { fontSize = size, color = color, paddingLeft = 0, paddingRight = 0, paddingTop = 0, paddingBottom = 0, marginLeft = 0, marginRight = 0, marginTop = 0, marginBottom = 0 }
        };
    }

    Button MakeButton(string text, Action onClick)
    {
        // Every bar button shares this look; SetGoalMet later restyles NEXT.
        var btn = new Button(onClick) { text = text };
        btn.style.fontSize = 11;
        btn.style.height = 26;
        btn.style.minWidth = 62;
        btn.style.marginLeft = 4;
        btn.style.marginRight = 0;
        btn.style.marginTop = 0;
        btn.style.marginBottom = 0;
        btn.style.paddingLeft = 8;
        btn.style.paddingRight = 8;
        btn.style.color = Ivory;
        btn.style.backgroundColor = Steel;
        btn.style.letterSpacing = 1;
        SetBorderColor(btn, Tungsten);
        SetBorderWidth(btn, 1);
        SetBorderRadius(btn, 2);
        return btn;
    }

    static void SetBorderColor(VisualElement e, Color c)
    {
        e.style.borderTopColor = c;
        e.style.borderBottomColor = c;
        e.style.borderLeftColor = c;
        e.style.borderRightColor = c;
    }

    static void SetBorderWidth(VisualElement e, float w)
    {
        e.style.borderTopWidth = w;
        e.style.borderBottomWidth = w;
        e.style.borderLeftWidth = w;
        e.style.borderRightWidth = w;
    }

    static void SetBorderRadius(VisualElement e, float r)
    {
        e.style.borderTopLeftRadius = r;
        e.style.borderTopRightRadius = r;
        e.style.borderBottomLeftRadius = r;
        e.style.borderBottomRightRadius = r;
    }

    static void SetPadding(VisualElement e, float p)
    {
        e.style.paddingTop = p;
        e.style.paddingBottom = p;
        e.style.paddingLeft = p;
        e.style.paddingRight = p;
    }
}
