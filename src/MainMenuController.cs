/*
 * Runs the main menu. On enable it finds four buttons, cylinders and pistons by indexed names in
 * the UI document, wires their hover and click callbacks, puts a MenuBackground behind the menu
 * and binds the volume slider to GameSettings. Each Update ticks the background. Once a geometry
 * callback has found every piston laid out, Update also moves the pistons: idle pistons bob with
 * four RMS bands of the audio spectrum, while hovering a button raises its piston and holds the
 * others in place. Clicks either end or begin a ScenarioSession and load the FreeTune scene, open
 * a scenario picker panel, or quit.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

[RequireComponent(typeof(UIDocument))]
public class MainMenuController : MonoBehaviour
{
    // ─── Cylinder bands (FFT source bins) ──────────────────────────────────────────
    private static readonly int[,] BandBins = {
        { 1,  4  },   // 0: sub-bass bump (~22 Hz)
        { 4,  16 },   // 1: bass hump (~88–350 Hz)
        { 16, 64 },   // 2: mid band (~350 Hz–1.4 kHz), volume sits here
        { 64, 256 },  // 3: harmonics rolloff (~1–5 kHz)
    };

    // ─── Visualizer Tuning ─────────────────────────────────────────────────────────
    [Header("References")]
    [SerializeField] private UIDocument uiDocument;
    [Header("Visualizer Tuning")]
    [Tooltip("Lerp speed while visualizing (unscaled time units)")]
    [SerializeField] private float visualizerSmooth  = 10f;
    [Tooltip("Lerp speed for hover shoot-up animation")]
    [SerializeField] private float hoverTransSpeed   = 14f;
    [Tooltip("FFT amplitude scale factor — increase if pistons barely move")]
    [SerializeField] private float specAmplitude     = 3000f;
    [Tooltip("Piston resting Y position as a fraction of travel (0=top, 1=bottom)")]
    [Range(0f, 1f)]
    [SerializeField] private float pistonRestFrac    = 0.85f;
    [Tooltip("Piston Y on hover as a fraction of travel (0=fully risen)")]
    [Range(0f, 1f)]
    [SerializeField] private float pistonHoverFrac   = 0f;

    // ─── State ─────────────────────────────────────────────────────────────────────
    private static readonly string[] ButtonLabels = { "FREE TUNE", "SCENARIOS", "OPTIONS", "EXIT" };
    /// <summary>
    /// GetSpectrumData fills this every animated frame; its length is a power of two, which that
    /// call requires, and it covers the highest band end of 256.
    /// </summary>
    private readonly float[]       _spectrum  = new float[1024];
    /// <summary>
    /// Per-band level in 0..1, eased each frame toward that frame's log-scaled RMS.
    /// </summary>
    private readonly float[]       _smooth    = new float[4];
    /// <summary>
    /// Current translate Y of each piston in pixels, eased toward a target each frame; larger
    /// values sit lower in the cylinder.
    /// </summary>
    private readonly float[]       _pistonY   = new float[4];
    /// <summary>
    /// Holds -1 when no button is under the mouse, which makes UpdatePistons use the idle
    /// visualizer mode for every piston.
    /// </summary>
    private int                    _hoveredIdx = -1;
    private bool                   _layoutReady;

    private readonly VisualElement[] _cylinders = new VisualElement[4];
    private readonly VisualElement[] _pistons  = new VisualElement[4];
    private readonly Button[]      _buttons   = new Button[4];
    /// <summary>
    /// Kept so OnDisable can unsubscribe the exact delegate instances that OnEnable added to
    /// clicked.
    /// </summary>
    private readonly System.Action[] _clickHandlers = new System.Action[4];
    private Slider                 _volumeSlider;
    private MenuBackground         _background;

    // ─── Lifecycle ────────────────────────────────────────────────────────────────
    private void OnEnable()
    {
        if (uiDocument == null) uiDocument = GetComponent<UIDocument>();

        var root = uiDocument.rootVisualElement;
        // When no element carries the menu-root class, the document root is used, so the
        // background and panels still get a parent.
        var menuRoot = root.Q<VisualElement>(className: "menu-root") ?? root;

        _background = new MenuBackground();
        // Index 0 puts the background first among the children, so it draws beneath the menu
        // content.
        menuRoot.Insert(0, _background);

        for (int i = 0; i < 4; i++)
        {
            _buttons[i]  = root.Q<Button>($"btn-{i}");
            _cylinders[i] = root.Q<VisualElement>($"cylinder-{i}");
            _pistons[i]   = root.Q<VisualElement>($"piston-{i}");

            if (_buttons[i] == null)
            {
                Debug.LogError($"[MainMenu] Could not find 'btn-{i}' in UXML.");
                // A missing button is logged and gets no callbacks, but its cylinder and piston
                // lookups are still kept.
                continue;
            }

            // Copying the loop variable gives each lambda its own index rather than the final
            // value of i.
            int captured = i;
            _buttons[i].RegisterCallback<MouseEnterEvent>(_ => OnHoverEnter(captured));
            _buttons[i].RegisterCallback<MouseLeaveEvent>(_ => OnHoverLeave());
            _clickHandlers[i] = () => OnButtonClick(captured);
            _buttons[i].clicked += _clickHandlers[i];
        }

        // UI Toolkit layout is async — geometry is zero at top-level OnEnable.
        // GeometryChangedEvent fires once per element when layout is computed.
        root.RegisterCallback<GeometryChangedEvent>(_ => SyncPistonSizes());

        if (ScenarioSession.FirstRunPromptPending)
        {
            if (DemoMode.IsActive) ScenarioMenuPanel.ShowDemoWelcome(menuRoot, StartScenario);
            else ScenarioMenuPanel.ShowFirstRunPrompt(menuRoot, StartScenario);
        }

        // Settings are loaded before the slider is read, so MasterVolume holds the stored value.
        GameSettings.Load();
        _volumeSlider = root.Q<Slider>("volume-slider");
        if (_volumeSlider != null)
        {
            // Setting the value without notify keeps the change callback from running, so opening
            // the menu does not save settings.
            _volumeSlider.SetValueWithoutNotify(GameSettings.MasterVolume);
            AudioListener.volume = GameSettings.MasterVolume;
            _volumeSlider.RegisterValueChangedCallback(evt =>
            {
                GameSettings.MasterVolume = evt.newValue;
                AudioListener.volume     = evt.newValue;
                GameSettings.Save();
            });
        }
    }

    private void OnDisable()
    {
        // Resetting these makes the next enable start in idle mode and wait for fresh geometry
        // before animating.
        _hoveredIdx = -1;
        _layoutReady = false;
        _background?.RemoveFromHierarchy();
        _background = null;
        // The click handlers are detached too, as OnEnable attaches them again.
        for (int i = 0; i < 4; i++)
            if (_buttons[i] != null) _buttons[i].clicked -= _clickHandlers[i];
    }

    // ─── AnimationLoop ────────────────────────────────────────────────────────────
    private void Update()
    {
        // The background animates even while the pistons wait for layout; unscaled time keeps both
        // moving when Time.timeScale is zero.
        _background?.Tick(Time.unscaledDeltaTime);
        if (!_layoutReady) return;
        UpdatePistons();
    }

    // ─── Helpers ─────────────────────────────────────────────────────────────────

    /// Waits until UI Toolkit has computed real geometry (width > 1px) for all
    /// four pistons, then commits their style.height and enables the animation.
    private void SyncPistonSizes()
    {
        // A piston that is null, or whose width is still 1px or less, leaves allReady false, so
        // the flag flips only once all four have real widths; a missing piston keeps the animation
        // off.
        bool allReady = true;
        for (int i = 0; i < 4; i++)
        {
            if (_pistons[i] == null) { allReady = false; continue; }
            var w = _pistons[i].resolvedStyle.width;
            if (w > 1f)
                _pistons[i].style.height = w; // square: height == width
            else
                allReady = false;
        }
        if (allReady) _layoutReady = true;
    }

    private void UpdatePistons()
    {
        // Reads channel 0 of the listener output, and ComputeBands then reduces it to the four
        // _smooth levels.
        AudioListener.GetSpectrumData(_spectrum, 0, FFTWindow.BlackmanHarris);
        ComputeBands();

        for (int i = 0; i < 4; i++)
        {
            if (_cylinders[i] == null || _pistons[i] == null) continue;

            float cylH = _cylinders[i].resolvedStyle.height;
            float pisH = _pistons[i].resolvedStyle.height;
            // Clamping to zero keeps a piston that is taller than its cylinder at the top instead
            // of giving it negative travel.
            float maxTravel = Mathf.Max(0f, cylH - pisH);

            float targetY;
            if (_hoveredIdx < 0)
            {
                // Idle: dive to near bottom, bump up with music — scaled by pistonRestFrac
                float baseY     = maxTravel * pistonRestFrac;
                // Example with maxTravel 100 and pistonRestFrac 0.85: silence gives targetY 85,
                // and a band level of 1 lifts it by 15 to 70, so an idle piston never rises above
                // 70.
                float bump      = _smooth[i] * maxTravel * (1f - pistonRestFrac);
                targetY         = baseY - bump;
            }
            else if (_hoveredIdx == i)
            {
                // Hovered: shoot up
                targetY = maxTravel * pistonHoverFrac;
            }
            else
            {
                // Not hovered: hold position
                targetY = _pistonY[i];
            }

            // Mathf.Lerp clamps its factor to 1, so a frame where dt times speed reaches 1 snaps
            // straight to the target.
            float lerpSpeed = _hoveredIdx >= 0 ? hoverTransSpeed : visualizerSmooth;
            _pistonY[i] = Mathf.Lerp(_pistonY[i], targetY, Time.unscaledDeltaTime * lerpSpeed);

            _pistons[i].style.translate = new StyleTranslate(
                new Translate(0, _pistonY[i], 0));
        }
    }

    private void ComputeBands()
    {
        for (int i = 0; i < 4; i++)
        {
            int start = BandBins[i, 0];
            int end   = BandBins[i, 1];

            float sumSq = 0f;
            for (int j = start; j < end; j++)
                sumSq += _spectrum[j] * _spectrum[j];

            // Example with specAmplitude 3000: rms 0 gives 0, rms 0.001 gives
            // log10(4)/log10(3001), about 0.17, and rms 1 gives exactly 1, so the log curve lifts
            // quiet signals.
            float rms      = Mathf.Sqrt(sumSq / (end - start));
            float scaled   = Mathf.Log10(1f + rms * specAmplitude) / Mathf.Log10(1f + specAmplitude);
            _smooth[i]     = Mathf.Lerp(_smooth[i], scaled, Time.unscaledDeltaTime * visualizerSmooth);
        }
    }

    private void OnHoverEnter(int idx)
    {
        _hoveredIdx = idx;
        for (int i = 0; i < 4; i++)
            _buttons[i]?.EnableInClassList("menu-button--hovered", i == idx);
    }

    private void OnHoverLeave()
    {
        _hoveredIdx = -1;
        for (int i = 0; i < 4; i++)
            _buttons[i]?.RemoveFromClassList("menu-button--hovered");
    }

    // ─── Button Actions ───────────────────────────────────────────────────────────
    private void OnButtonClick(int idx)
    {
        switch (idx)
        {
            case 0: OpenFreeTune();     break;
            case 1: OpenScenarioPicker(); break;
            case 2: break;
            case 3: QuitGame();         break;
        }
    }

    private void OpenFreeTune()
    {
        // Ending the session first is the only difference from StartScenario, which loads the same
        // scene after Begin.
        ScenarioSession.End();
        SceneManager.LoadScene("FreeTune");
    }

    private void OpenScenarioPicker()
    {
        var root = uiDocument != null ? uiDocument.rootVisualElement : null;
        if (root == null) return;
        // The picker gets the same parent that OnEnable uses for the background and the first-run
        // prompts.
        var menuRoot = root.Q<VisualElement>(className: "menu-root") ?? root;
        ScenarioMenuPanel.ShowPicker(menuRoot, StartScenario);
    }

    private static void StartScenario(ScenarioDefinition def)
    {
        // A null definition starts no session and loads no scene.
        if (def == null) return;
        ScenarioSession.Begin(def, 0);
        SceneManager.LoadScene("FreeTune");
    }

    private static void QuitGame()
    {
        Application.Quit();
    }
}
