/*
 * Wires the engine UI's buttons and 3D viewport to overlay pages, engine controls and scene
 * actions, all from one pass of SetupEventHandlers over the UI Toolkit tree under root. Most
 * buttons come from fields or name lookups and get a handler only when they exist, so a layout
 * without an element simply loses that control. Pages open through ShowPage with a page name and
 * close through HidePages, and IsPageOpen reads the overlay's "hidden" class to keep camera
 * orbiting from running behind an open page. Press-and-hold controls keep their pressed state in
 * locals captured by their callbacks. In demo mode a cover is laid over the engine log and listed
 * sections and buttons are disabled.
 */
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.SceneManagement;

public partial class EngineUIController : MonoBehaviour {

    // ──────────────────────────────────────────────
    //  Event Handlers Setup
    // ──────────────────────────────────────────────

    private void SetupEventHandlers()
    {
        // ── Bottom-bar setup buttons (bottom-left) ──
        if (setupButton != null)
            setupButton.clicked += () => ShowPage("setup-page");

        if (fuelButton != null)
            fuelButton.clicked += () => ShowPage("fuel-page");

        if (ignitionTableButton != null)
            ignitionTableButton.clicked += () => ShowPage("ignition-table-page");

        if (lambdaTableButton != null)
            lambdaTableButton.clicked += () => ShowPage("lambda-table-page");

        if (optionsButton != null)
            optionsButton.clicked += () => ShowPage("options-page");

        // ── Close buttons ──
        Button closeSetup = root.Q<Button>("close-setup-button");
        // Every close button below shares the same HidePages handler, so each one goes through the
        // same closing path whichever page is showing.
        if (closeSetup != null)
            closeSetup.clicked += HidePages;

        Button closeFuel = root.Q<Button>("close-fuel-button");
        if (closeFuel != null)
            closeFuel.clicked += HidePages;

        Button closeIgn = root.Q<Button>("close-ign-button");
        if (closeIgn != null)
            closeIgn.clicked += HidePages;

        // ── Wiki help button ──
        var wikiHelp = root.Q<Button>("wiki-help-button");
        // Application.OpenURL hands WikiURL to the platform, which normally opens it in the system
        // browser outside the application.
        if (wikiHelp != null)
            wikiHelp.clicked += () => Application.OpenURL(WikiURL);

        // The demo cover is installed after the wiki handler above is attached, and it then brings
        // that same wiki button in front of itself. ApplyDemoLocks runs before the boost trim
        // handlers below are attached; the disabled buttons still get those handlers but receive
        // no clicks while disabled.
        InstallDemoLogCover();
        ApplyDemoLocks();

        // ── Boost page (open + close) ──
        var boostPageButton = root.Q<Button>("boost-page-button");
        if (boostPageButton != null)
            boostPageButton.clicked += () => ShowPage("boost-page");

        var closeBoostBtn = root.Q<Button>("close-boost-button");
        if (closeBoostBtn != null)
            closeBoostBtn.clicked += HidePages;

        // The field-referenced trim buttons and the boost page's own pair below call
        // AdjustBoostTrim with the same steps, so both pairs move the same trim value by one step
        // either way.
        if (boostTrimMinusBtn != null)
            boostTrimMinusBtn.clicked += () => AdjustBoostTrim(-1);
        if (boostTrimPlusBtn != null)
            boostTrimPlusBtn.clicked += () => AdjustBoostTrim(1);

        // Boost page trim +/-
        var boostPageTrimMinusBtn = root.Q<Button>("boost-page-trim-minus");
        if (boostPageTrimMinusBtn != null)
            boostPageTrimMinusBtn.clicked += () => AdjustBoostTrim(-1);
        var boostPageTrimPlusBtn = root.Q<Button>("boost-page-trim-plus");
        if (boostPageTrimPlusBtn != null)
            boostPageTrimPlusBtn.clicked += () => AdjustBoostTrim(1);

        var boostTrimResetBtn = root.Q<Button>("boost-trim-reset");
        if (boostTrimResetBtn != null)
            boostTrimResetBtn.clicked += () =>
            {
                // With a missing engineController or ecu the chain yields null, the trim is left
                // alone, and the labels are still refreshed.
                var cfg = engineController?.ecu?.GetConfig();
                if (cfg != null)
                {
                    // Zero is written directly into the config rather than stepped back through
                    // AdjustBoostTrim.
                    cfg.boostTrim_kPa = 0f;
                }
                RefreshBoostTrimLabels();
            };

        // ── Overboost margin ──
        var overboostMarginMinusBtn = root.Q<Button>("overboost-margin-minus");
        // Overboost margin changes by one step per click in either direction.
        if (overboostMarginMinusBtn != null)
            overboostMarginMinusBtn.clicked += () => AdjustOverboostMargin(-1);

        var overboostMarginPlusBtn = root.Q<Button>("overboost-margin-plus");
        if (overboostMarginPlusBtn != null)
            overboostMarginPlusBtn.clicked += () => AdjustOverboostMargin(1);

        // ── Other page close buttons ──
        Button closeLambda = root.Q<Button>("close-lambda-button");
        if (closeLambda != null)
            closeLambda.clicked += HidePages;

        Button closeOptions = root.Q<Button>("close-options-button");
        if (closeOptions != null)
            closeOptions.clicked += HidePages;

        Button closeExit = root.Q<Button>("close-exit-button");
        if (closeExit != null)
            closeExit.clicked += HidePages;

        // ── Exit page buttons ──
        Button exitToMenu = root.Q<Button>("exit-to-menu-button");
        // Loads the scene at build index 0, the first entry in the build list, which this button
        // treats as the menu.
        if (exitToMenu != null)
            exitToMenu.clicked += () => SceneManager.LoadScene(0);

        Button exitToDesktop = root.Q<Button>("exit-to-desktop-button");
        // Application.Quit has no effect when running inside the Unity Editor.
        if (exitToDesktop != null)
            exitToDesktop.clicked += () => Application.Quit();

        // ── Save State (utility-button-2) ──
        Button saveStateBtn = root.Q<Button>("utility-button-2");
        // This button is one of the ids ApplyDemoLocks disables, so in demo mode the save page
        // cannot be opened from here.
        if (saveStateBtn != null)
            saveStateBtn.clicked += () =>
            {
                ShowPage("save-page");
            };

        var closeSaveBtn = root.Q<Button>("close-save-button");
        if (closeSaveBtn != null) closeSaveBtn.clicked += HidePages;

        // ── Load State (utility-button-3) ──
        Button loadStateBtn = root.Q<Button>("utility-button-3");
        // Disabled in demo mode by ApplyDemoLocks in the same way as the save button.
        if (loadStateBtn != null)
            loadStateBtn.clicked += () =>
            {
                ShowPage("load-page");
            };

        var closeLoadBtn = root.Q<Button>("close-load-button");
        if (closeLoadBtn != null) closeLoadBtn.clicked += HidePages;

        // ── Reset page ──
        Button openReset = root.Q<Button>("utility-button-reset");
        if (openReset != null)
            openReset.clicked += () => ShowPage("reset-page");

        Button closeReset = root.Q<Button>("close-reset-button");
        if (closeReset != null) closeReset.clicked += HidePages;

        Button resetDamage = root.Q<Button>("reset-damage-button");
        if (resetDamage != null)
            resetDamage.clicked += () =>
            {
                // Damage is reset only when both the controller and its damage object exist, Reset
                // running before Initialize; the page closes either way.
                if (engineController != null && engineController.damage != null)
                {
                    engineController.damage.Reset();
                    engineController.damage.Initialize();
                }
                HidePages();
            };

        Button resetTemps = root.Q<Button>("reset-temps-button");
        if (resetTemps != null)
            resetTemps.clicked += () =>
            {
                // Each null-conditional chain skips its call if any link is null, so the thermal
                // reset and the dyno brake reset happen independently of each other.
                engineController?.thermalManager?.ResetToAmbient();
                engineController?.drivetrain?.dyno?.ResetBrakeTemperature();
                HidePages();
            };

        Button resetScene = root.Q<Button>("reset-scene-button");
        if (resetScene != null)
            resetScene.clicked += () =>
            {
                // Reloading the active scene by its own build index rebuilds the whole scene
                // state, this controller included.
                SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
            };

        // ── Utility button 4 → exit page ──
        Button exitBtn = root.Q<Button>("utility-button-4");
        if (exitBtn != null)
            exitBtn.clicked += () => ShowPage("exit-page");

        // ── Bottom bar: Ignition ──
        if (ignitionButton != null)
        {
            ignitionButton.clicked += () =>
            {
                // One click toggles the ignition; the button keeps no state of its own.
                if (engineController != null)
                    engineController.ToggleIgnition();
            };
        }

        // ── Bottom bar: Start / Crank ──
        if (crankButton != null)
        {
            // isCranking is a local captured by the three callbacks below, so each crank button
            // has its own flag shared by its down, up and leave handlers.
            bool isCranking = false;

            // Only the left button (0) starts cranking. The handler is registered for the
            // trickle-down phase, so it runs while the event travels down the tree, before target
            // and bubble-up handling.
            crankButton.RegisterCallback<MouseDownEvent>((evt) =>
            {
                if (evt.button == 0)
                {
                    isCranking = true;
                    engineController?.SetCranking(true);
                    crankButton.AddToClassList("active");
                }
            }, TrickleDown.TrickleDown);

            crankButton.RegisterCallback<MouseUpEvent>((evt) =>
            {
                // Only a crank started by this button's own press is ended here, which keeps a
                // stray release from calling SetCranking(false) again.
                if (evt.button == 0 && isCranking)
                {
                    isCranking = false;
                    engineController?.SetCranking(false);
                    crankButton.RemoveFromClassList("active");
                }
            }, TrickleDown.NoTrickleDown);

            crankButton.RegisterCallback<MouseLeaveEvent>((evt) =>
            {
                // Leaving the button while held also ends the crank, so cranking lasts only while
                // the pointer is pressed over the button.
                if (isCranking)
                {
                    isCranking = false;
                    engineController?.SetCranking(false);
                    crankButton.RemoveFromClassList("active");
                }
            }, TrickleDown.NoTrickleDown);
        }

        // ── Bottom bar: Clutch (latching toggle) ──
        if (clutchButton != null)
        {
            clutchButton.RegisterCallback<MouseDownEvent>((evt) =>
            {
                // Each left press flips the latch: the current UiClutchLatched value is read and
                // its opposite is passed to SetClutch, so the clutch stays put between presses.
                if (evt.button == 0 && engineController != null)
                {
                    engineController.SetClutch(!engineController.UiClutchLatched);
                    // Runs after SetClutch so the button's class reflects the new latch state.
                    SyncClutchButtonLatchClass();
                }
            }, TrickleDown.TrickleDown);

            // The enter, leave and out callbacks only maintain clutchButtonHovered; MouseOutEvent
            // also fires when the pointer moves onto a child element.
            clutchButton.RegisterCallback<MouseLeaveEvent>((evt) =>
            {
                clutchButtonHovered = false;
            }, TrickleDown.NoTrickleDown);

            clutchButton.RegisterCallback<MouseEnterEvent>((evt) =>
            {
                clutchButtonHovered = true;
            }, TrickleDown.NoTrickleDown);

            clutchButton.RegisterCallback<MouseOutEvent>((evt) =>
            {
                clutchButtonHovered = false;
            }, TrickleDown.NoTrickleDown);
        }

        // ── Bottom bar: Gear Up ──
        if (gearUpButton != null)
        {
            // isShiftingUp tracks only the pressed highlight; the shift itself happens once per
            // left press, and holding the button does not repeat it.
            bool isShiftingUp = false;

            gearUpButton.RegisterCallback<MouseDownEvent>((evt) =>
            {
                if (evt.button == 0)
                {
                    isShiftingUp = true;
                    engineController?.ShiftGearUp();
                    gearUpButton.AddToClassList("active");
                }
            }, TrickleDown.TrickleDown);

            gearUpButton.RegisterCallback<MouseUpEvent>((evt) =>
            {
                // Releasing only clears the highlight; no engine call is made on release.
                if (evt.button == 0 && isShiftingUp)
                {
                    isShiftingUp = false;
                    gearUpButton.RemoveFromClassList("active");
                }
            }, TrickleDown.NoTrickleDown);

            gearUpButton.RegisterCallback<MouseLeaveEvent>((evt) =>
            {
                // Leaving while pressed clears the highlight, and the hover flag is cleared either
                // way.
                if (isShiftingUp)
                {
                    isShiftingUp = false;
                    gearUpButton.RemoveFromClassList("active");
                }
                gearUpButtonHovered = false;
            }, TrickleDown.NoTrickleDown);

            gearUpButton.RegisterCallback<MouseEnterEvent>((evt) =>
            {
                gearUpButtonHovered = true;
            }, TrickleDown.NoTrickleDown);

            gearUpButton.RegisterCallback<MouseOutEvent>((evt) =>
            {
                gearUpButtonHovered = false;
            }, TrickleDown.NoTrickleDown);
        }

        // ── Bottom bar: Gear Down ──
        if (gearDownButton != null)
        {
            // Mirrors the gear-up wiring with ShiftGearDown: one shift per left press, with the
            // local flag and class tracking only the highlight.
            bool isShiftingDown = false;

            gearDownButton.RegisterCallback<MouseDownEvent>((evt) =>
            {
                if (evt.button == 0)
                {
                    isShiftingDown = true;
                    engineController?.ShiftGearDown();
                    gearDownButton.AddToClassList("active");
                }
            }, TrickleDown.TrickleDown);

            gearDownButton.RegisterCallback<MouseUpEvent>((evt) =>
            {
                if (evt.button == 0 && isShiftingDown)
                {
                    isShiftingDown = false;
                    gearDownButton.RemoveFromClassList("active");
                }
            }, TrickleDown.NoTrickleDown);

            gearDownButton.RegisterCallback<MouseLeaveEvent>((evt) =>
            {
                if (isShiftingDown)
                {
                    isShiftingDown = false;
                    gearDownButton.RemoveFromClassList("active");
                }
                gearDownButtonHovered = false;
            }, TrickleDown.NoTrickleDown);

            gearDownButton.RegisterCallback<MouseEnterEvent>((evt) =>
            {
                gearDownButtonHovered = true;
            }, TrickleDown.NoTrickleDown);

            gearDownButton.RegisterCallback<MouseOutEvent>((evt) =>
            {
                gearDownButtonHovered = false;
            }, TrickleDown.NoTrickleDown);
        }

        // ── Right-click orbit on 3D viewport ──
        if (_viewport != null)
        {
            // Start orbit on right-click down
            _viewport.RegisterCallback<PointerDownEvent>((evt) =>
            {
                // Right button (1) starts orbiting only when a camera is set and no overlay page
                // is open, so right-clicks over a page do not turn the view.
                if (evt.button == 1 && orbitCamera != null && !IsPageOpen())
                {
                    orbitCamera.StartOrbit();
                }
            }, TrickleDown.NoTrickleDown);

            // Stop orbit on right-click up — use root so release outside viewport still works
            root.RegisterCallback<PointerUpEvent>((evt) =>
            {
                // StopOrbit is called for every right-button release under root, including when no
                // orbit was started.
                if (evt.button == 1 && orbitCamera != null)
                {
                    orbitCamera.StopOrbit();
                }
            }, TrickleDown.NoTrickleDown);
        }
    }

    // ──────────────────────────────────────────────
    //  Overlay Page Helpers
    // ──────────────────────────────────────────────

    bool IsPageOpen()
    {
        // A missing overlay counts as closed; otherwise the overlay is open whenever it lacks the
        // "hidden" class.
        return pagesOverlay != null && !pagesOverlay.ClassListContains("hidden");
    }

    // ──────────────────────────────────────────────
    //  Demo Mode — log cover + locked controls
    // ──────────────────────────────────────────────
    //
    // In demo builds the engine log is covered by a steel-coloured
    // button that reads "ACCESS THE LATEST WORK-IN-PROGRESS BUILD OF THE
    // SIMULATOR" + "Get the full game by supporting on Patreon". Clicking
    // the cover opens the Patreon page. The cover is parented under the log
    // container and the wiki button is brought in front of it.
    void InstallDemoLogCover()
    {
        // Does nothing outside demo mode or before root is assigned.
        if (!DemoMode.IsActive || root == null) return;

        var logContainer = root.Q<VisualElement>("engine-log-container");
        if (logContainer == null) return;
        // The named child lookup makes repeated calls add only one cover.
        if (logContainer.Q<Button>("demo-log-cover") != null) return;   // already added

        var steelOrange = new Color(0.878f, 0.659f, 0.322f, 1f);   // #E0A852
        var steelLabel  = new Color(0.890f, 0.878f, 0.820f, 1f);   // #E3E0D1
        var steelStroke = new Color(0.149f, 0.145f, 0.137f, 1f);   // #262522
        var steelHover  = new Color(0.204f, 0.200f, 0.188f, 1f);   // slightly lifted

        // The name given here is what the lookup above searches for; a click anywhere on the cover
        // calls DemoMode.OpenPatreon.
        var cover = new Button(() => DemoMode.OpenPatreon()) { name = "demo-log-cover" };
        cover.text = "";   // labels live on child Label elements below
        // Absolute position with all four offsets and margins at zero stretches the cover over the
        // whole log container.
        cover.style.position        = Position.Absolute;
        cover.style.left            = 0;
        cover.style.top             = 0;
        cover.style.right           = 0;
        cover.style.bottom          = 0;
        cover.style.marginLeft      = 0;
        cover.style.marginRight     = 0;
        cover.style.marginTop       = 0;
        cover.style.marginBottom    = 0;
        cover.style.paddingLeft     = 6;
        cover.style.paddingRight    = 6;
        cover.style.paddingTop      = 2;
        cover.style.paddingBottom   = 2;
        // A centred column stacks the two labels one above the other in the middle of the cover.
        cover.style.flexDirection   = FlexDirection.Column;
        cover.style.alignItems      = Align.Center;
        cover.style.justifyContent  = Justify.Center;
        cover.style.backgroundColor = steelStroke;
        cover.style.borderTopColor     = steelOrange;
        cover.style.borderBottomColor  = steelOrange;
        cover.style.borderLeftColor    = steelOrange;
        cover.style.borderRightColor   = steelOrange;
        cover.style.borderTopWidth     = 1f;
        cover.style.borderBottomWidth  = 1f;
        cover.style.borderLeftWidth    = 1f;
        cover.style.borderRightWidth   = 1f;
        cover.tooltip = "Support TELNENO on Patreon";

        var line1 = new Label("ACCESS THE LATEST WORK-IN-PROGRESS BUILD OF THE SIMULATOR");
        // Picking is ignored so the pointer over the text hits the cover itself, keeping the click
        // and hover handlers working across the whole area.
        line1.pickingMode               = PickingMode.Ignore;
        line1.style.color               = steelLabel;
        line1.style.fontSize            = 11;
        line1.style.unityFontStyleAndWeight = FontStyle.Bold;
        line1.style.unityTextAlign      = TextAnchor.MiddleCenter;
        // Normal white space lets the long headline wrap inside a narrow container instead of
        // running past its edges.
        line1.style.whiteSpace          = WhiteSpace.Normal;
        line1.style.marginLeft          = 0;
        line1.style.marginRight         = 0;
        line1.style.marginTop           = 0;
        line1.style.marginBottom        = 0;
        cover.Add(line1);

        var line2 = new Label("Get the full game by supporting on Patreon");
        line2.pickingMode               = PickingMode.Ignore;
        line2.style.color               = steelOrange;
        line2.style.fontSize            = 10;
        line2.style.unityTextAlign      = TextAnchor.MiddleCenter;
        line2.style.whiteSpace          = WhiteSpace.Normal;
        line2.style.marginLeft          = 0;
        line2.style.marginRight         = 0;
        line2.style.marginTop           = 2;
        line2.style.marginBottom        = 0;
        cover.Add(line2);

        // Hovering swaps the background to the lifted shade, and leaving restores the base colour.
        cover.RegisterCallback<MouseEnterEvent>(_ =>
        {
            cover.style.backgroundColor = steelHover;
        }, TrickleDown.NoTrickleDown);
        cover.RegisterCallback<MouseLeaveEvent>(_ =>
        {
            cover.style.backgroundColor = steelStroke;
        }, TrickleDown.NoTrickleDown);

        // Added as the last child, so it is drawn above the container's earlier children.
        logContainer.Add(cover);

        // Keep the wiki "?" on top of the cover so the manual is still reachable.
        var wikiBtn = logContainer.Q<Button>("wiki-help-button");
        // Skipped when the wiki button is not inside the log container.
        if (wikiBtn != null) wikiBtn.BringToFront();
    }

    // Disables the Patreon-perk UI in demo builds.
    void ApplyDemoLocks()
    {
        // Same guard as the cover: only demo mode with a root assigned.
        if (!DemoMode.IsActive || root == null) return;

        string[] lockedIds = { "enrichment-section",
                               "lambda-right-section",
                               "ignition-right-section",
                               "boost-page-content",
                               "boost-content",
                               "utility-button-2",
                               "utility-button-3" };
        // SetEnabled(false) on a container disables it together with all its descendants; ids with
        // no matching element are skipped.
        foreach (var id in lockedIds)
        {
            var el = root.Q<VisualElement>(id);
            if (el != null) el.SetEnabled(false);
        }

        // Boost trim arrows are disabled explicitly via their field references.
        if (boostTrimMinusBtn != null) boostTrimMinusBtn.SetEnabled(false);
        if (boostTrimPlusBtn != null) boostTrimPlusBtn.SetEnabled(false);
    }
}
