/*
 * Drives the engine UI's page navigation and its live control panels for throttle, dynamometer and
 * cooling fan. ShowPage hides every page, reveals the named one, marks its tab and runs that
 * page's initializer, while HidePages closes the overlay. The Setup methods wire sliders and
 * buttons to the engine controller and keep UI-side copies of the dyno mode, target RPM, ramp rate
 * and fan mode flag, which both clicks and keyboard input change. Each frame, Update applies
 * keyboard input, keeps display units in step, then refreshes gauges, dyno readouts, fan state and
 * whichever tuning page is visible.
 */
using UnityEngine;
using UnityEngine.UIElements;
using System.Linq;

public partial class EngineUIController : MonoBehaviour
{
    /// <summary>
    /// Switches the overlay to one page by its element name; the name also picks the tab button and
    /// which page initializer runs.
    /// </summary>
    public void ShowPage(string pageName)
    {
        // In demo mode a request for the save or load page returns before anything changes, so the
        // overlay, tabs and CurrentPageName keep their current state.
        if (DemoMode.IsActive)
        {
            if (pageName == "save-page" || pageName == "load-page") return;  // blocked in demo: stays on current page
        }

        // Closes the dyno data popover first so it never stays floating over a newly opened page;
        // this is a no-op when it is already collapsed.
        CollapseDynoDataPanel();
        // Show the overlay and hide all pages
        if (pagesOverlay != null)
            pagesOverlay.RemoveFromClassList("hidden");
        // Every known page is hidden before the target is shown, so exactly one page is visible
        // even when the target was already open.
        if (setupPage != null)
            setupPage.AddToClassList("hidden");
        if (fuelPage != null)
            fuelPage.AddToClassList("hidden");
        if (ignitionTablePage != null)
            ignitionTablePage.AddToClassList("hidden");
        if (lambdaTablePage != null)
            lambdaTablePage.AddToClassList("hidden");
        if (boostPage != null)
            boostPage.AddToClassList("hidden");
        if (optionsPage != null)
            optionsPage.AddToClassList("hidden");
        if (exitPage != null)
            exitPage.AddToClassList("hidden");
        if (resetPage != null)
            resetPage.AddToClassList("hidden");
        if (savePage != null)
            savePage.AddToClassList("hidden");
        if (loadPage != null)
            loadPage.AddToClassList("hidden");

        // Show the selected page
        VisualElement activePage = root.Q<VisualElement>(pageName);
        // When no element matches pageName, the overlay stays open with all pages hidden.
        if (activePage != null)
            activePage.RemoveFromClassList("hidden");

        // CurrentPageName is null when the lookup failed, so callers can tell a real page from an
        // unknown name.
        CurrentPageName = activePage != null ? pageName : null;

        // Update tab states
        UpdateTabStates(pageName);

        // Initialize content for specific pages
        if (pageName == "fuel-page")
            InitializeFuelPageContent();

        // Initializers run after the page is unhidden, so each rebuilds its content against the
        // page that is now on screen.
        if (pageName == "lambda-table-page")
            InitializeLambdaPageContent();

        if (pageName == "ignition-table-page")
            InitializeIgnitionPageContent();

        if (pageName == "boost-page")
            InitializeBoostPageContent();

        // The options, save and load pages are only refreshed when their controllers exist; a
        // missing controller just leaves the page with its previous content.
        if (pageName == "options-page" && optionsPageController != null)
            optionsPageController.Initialize();

        if (pageName == "save-page" && saveLoadPageController != null)
            saveLoadPageController.RefreshSavePage();

        if (pageName == "load-page" && saveLoadPageController != null)
            saveLoadPageController.RefreshLoadPage();

        // Demo locks are applied last so they also cover any content the initializers above have
        // just rebuilt.
        ApplyDemoLocks();
    }
    /// <summary>
    /// Rebuild all tuning tables (fuel, lambda, ignition, boost) from the
    /// ECU's current config.
    /// </summary>
    public void RefreshTuningGrids()
    {
        // Each initializer is called regardless of which page is open, so hidden pages are also
        // brought up to date with the config.
        InitializeFuelPageContent();
        InitializeLambdaPageContent();
        InitializeIgnitionPageContent();
        InitializeBoostPageContent();
    }

    /// <summary>
    /// Only the overlay is hidden here; the pages keep their own classes, and the next ShowPage
    /// call hides them again before showing its target.
    /// </summary>
    public void HidePages()
    {
        // Clearing the name before hiding keeps CurrentPageName null whenever the overlay is
        // closed.
        CurrentPageName = null;
        if (pagesOverlay != null)
            pagesOverlay.AddToClassList("hidden");

        // Clear active state from all tabs
        ClearTabStates();
    }

    /// <summary>
    /// Marks the tab whose button name follows from the page name.
    /// </summary>
    private void UpdateTabStates(string activePage)
    {
        ClearTabStates();

        // The button name is derived by swapping the suffix, for example "fuel-page" becomes
        // "fuel-button"; a page with no matching button simply leaves no tab active.
        string tabButtonName = activePage.Replace("-page", "-button");
        Button activeButton = root.Q<Button>(tabButtonName);
        activeButton?.AddToClassList("active");
    }

    /// <summary>
    /// Removes the active class from the tab buttons listed here; null buttons are skipped.
    /// </summary>
    private void ClearTabStates()
    {
        setupButton?.RemoveFromClassList("active");
        fuelButton?.RemoveFromClassList("active");
        ignitionTableButton?.RemoveFromClassList("active");
        lambdaTableButton?.RemoveFromClassList("active");
        optionsButton?.RemoveFromClassList("active");
    }

    /// <summary>
    /// Wires the throttle slider so its value, read as a percentage, becomes the engine's
    /// driverDemand fraction.
    /// </summary>
    private void SetupThrottleSlider()
    {
        if (throttleSlider != null)
        {
            // Starting at zero matches an unpressed throttle; non-focusable keeps keyboard keys
            // going to the W/S handling instead of the slider.
            throttleSlider.value = 0f;
            throttleSlider.focusable = false;
            throttleSlider.RegisterValueChangedCallback(evt =>
            {
                if (engineController != null)
                {
                    // Dividing by 100 maps the percent value to 0–1, for example 40 on the slider
                    // sets driverDemand to 0.4.
                    engineController.driverDemand = evt.newValue / 100f;
                }
            });
        }
    }
    /// <summary>
    /// Wires every dyno control once; each handler pushes its value to the engine controller and
    /// then updates its own label, so UI and simulation stay in step.
    /// </summary>
    private void SetupDynoControls()
    {
        if (dynoExcitationSlider != null)
        {
            dynoExcitationSlider.value = 0f;
            dynoExcitationSlider.focusable = false;

            dynoExcitationSlider.RegisterValueChangedCallback(evt =>
            {
                // Excitation is sent as a fraction, for example 25 on the slider becomes 0.25.
                if (engineController != null)
                    engineController.SetDynoExcitation(evt.newValue / 100f);

                if (dynoExcitationPercent != null)
                    dynoExcitationPercent.text = $"{evt.newValue:F0}%";
            });
        }

        // All three mode buttons go through SwitchDynoMode so the highlight, visible sub-panel and
        // simulation mode change together.
        if (dynoModeManual != null)
            dynoModeManual.clicked += () => SwitchDynoMode(DynoSimulation.DynoControlMode.Manual);

        if (dynoModeRPM != null)
            dynoModeRPM.clicked += () => SwitchDynoMode(DynoSimulation.DynoControlMode.RPMHold);

        if (dynoModeRamp != null)
            dynoModeRamp.clicked += () => SwitchDynoMode(DynoSimulation.DynoControlMode.Ramp);

        if (dynoRPMUp != null)
        {
            dynoRPMUp.clicked += () =>
            {
                // Each click moves the target by 100 RPM within 500 and MaxDynoTargetRPM(); at
                // 500, a click down clamps back to 500, so repeated clicks cannot go below it.
                dynoTargetRPM_value = Mathf.Clamp(dynoTargetRPM_value + 100f, 500f, MaxDynoTargetRPM());
                engineController?.SetDynoTargetRPM(dynoTargetRPM_value);
                if (dynoTargetRPMValue != null)
                    dynoTargetRPMValue.text = $"{dynoTargetRPM_value:F0}";
            };
        }

        if (dynoRPMDown != null)
        {
            dynoRPMDown.clicked += () =>
            {
                dynoTargetRPM_value = Mathf.Clamp(dynoTargetRPM_value - 100f, 500f, MaxDynoTargetRPM());
                engineController?.SetDynoTargetRPM(dynoTargetRPM_value);
                if (dynoTargetRPMValue != null)
                    dynoTargetRPMValue.text = $"{dynoTargetRPM_value:F0}";
            };
        }

        if (dynoRampUp != null)
        {
            dynoRampUp.clicked += () =>
            {
                // The ramp rate moves in steps of 50 within 50 to 5000; from 5000 a click up stays
                // at 5000.
                dynoRampRate_value = Mathf.Clamp(dynoRampRate_value + 50f, 50f, 5000f);
                engineController?.SetDynoRampRate(dynoRampRate_value);
                if (dynoRampRateValue != null)
                    dynoRampRateValue.text = $"{dynoRampRate_value:F0}";
            };
        }

        if (dynoRampDown != null)
        {
            dynoRampDown.clicked += () =>
            {
                dynoRampRate_value = Mathf.Clamp(dynoRampRate_value - 50f, 50f, 5000f);
                engineController?.SetDynoRampRate(dynoRampRate_value);
                if (dynoRampRateValue != null)
                    dynoRampRateValue.text = $"{dynoRampRate_value:F0}";
            };
        }

        if (dynoRampStart != null)
        {
            dynoRampStart.clicked += () =>
            {
                // Does nothing until the drivetrain and its dyno exist.
                if (engineController?.drivetrain?.dyno == null) return;

                // The toggle reads rampActive from the simulation rather than the button text, so
                // a ramp that ended on its own is not stopped a second time; UpdateDynoLiveData
                // resets the label in that case.
                if (engineController.drivetrain.dyno.rampActive)
                {
                    engineController.StopDynoRamp();
                    dynoRampStart.text = "GO";
                    dynoRampStart.RemoveFromClassList("ramp-active");
                }
                else
                {
                    engineController.StartDynoRamp();
                    dynoRampStart.text = "STOP";
                    dynoRampStart.AddToClassList("ramp-active");
                }
            };
        }

        if (dynoEstop != null)
        {
            dynoEstop.clicked += () =>
            {
                if (engineController?.drivetrain?.dyno == null) return;
                // The emergency cut is a toggle: the new state is the inverse of the dyno's
                // current emergencyBrakeCut, and the button text and class follow it.
                bool newState = !engineController.drivetrain.dyno.emergencyBrakeCut;
                engineController.SetDynoEmergencyCut(newState);

                if (newState)
                {
                    dynoEstop.AddToClassList("estop-active");
                    dynoEstop.text = "CUT!";
                }
                else
                {
                    dynoEstop.RemoveFromClassList("estop-active");
                    dynoEstop.text = "CUT";
                }
            };
        }

        if (dynoRoadLoad != null)
        {
            dynoRoadLoad.clicked += () =>
            {
                // Road load is toggled from the dyno's own roadLoadEnabled flag, so the label
                // always reflects the state that was just requested.
                DynoSimulation dyn = engineController?.drivetrain?.dyno;
                if (dyn == null) return;
                bool newState = !dyn.roadLoadEnabled;
                engineController.SetDynoRoadLoad(newState);
                dynoRoadLoad.text = newState ? "ROAD ON" : "ROAD OFF";
            };
        }

        if (dynoReset != null)
        {
            dynoReset.clicked += () =>
            {
                // After the engine controller resets the dyno, the excitation, cut and ramp
                // controls are returned to their idle look.
                engineController?.ResetDyno();

                // SetValueWithoutNotify keeps the slider callback from firing, so the reset does
                // not send a further excitation value to the engine controller.
                if (dynoExcitationSlider != null)
                    dynoExcitationSlider.SetValueWithoutNotify(0f);
                if (dynoExcitationPercent != null)
                    dynoExcitationPercent.text = "0%";

                if (dynoEstop != null)
                {
                    dynoEstop.RemoveFromClassList("estop-active");
                    dynoEstop.text = "CUT";
                }

                if (dynoRampStart != null)
                {
                    dynoRampStart.text = "GO";
                    dynoRampStart.RemoveFromClassList("ramp-active");
                }
            };
        }

        if (dynoDataToggle != null)
        {
            dynoDataToggle.clicked += ToggleDynoDataPanel;
        }

        // Starting in Manual sets the simulation mode and shows only the manual sub-panel before
        // the user touches anything.
        SwitchDynoMode(DynoSimulation.DynoControlMode.Manual);

        // Run last so every dyno button, plus both sliders, stops taking keyboard focus, leaving
        // Q/A and W/S to the per-frame handlers.
        SetDynoControlsNonFocusable();
    }

    /// <summary>
    /// Wires the fan buttons to the thermal manager; fanAutoMode is the UI's own record of the mode
    /// and drives the button styling.
    /// </summary>
    private void SetupFanControls()
    {
        if (fanAutoBtn != null)
        {
            fanAutoBtn.focusable = false;
            fanAutoBtn.clicked += () =>
            {
                if (engineController?.thermalManager == null) return;
                // The local flag and the thermal manager are set together so UpdateFanModeButtons
                // sees the new mode.
                fanAutoMode = true;
                engineController.thermalManager.SetFanAutoMode(true);
                UpdateFanModeButtons();
            };
        }

        if (fanManualBtn != null)
        {
            fanManualBtn.focusable = false;
            fanManualBtn.clicked += () =>
            {
                if (engineController?.thermalManager == null) return;

                // The first click from auto enters manual with the fan off; later clicks while in
                // manual toggle the fan, based on ManualFanOn from the thermal manager.
                if (fanAutoMode)
                {
                    // Switching from auto to manual — turn off by default
                    fanAutoMode = false;
                    engineController.thermalManager.SetFanAutoMode(false);
                    engineController.thermalManager.SetManualFan(false);
                }
                else
                {
                    // Already in manual mode — toggle on/off
                    bool newState = !engineController.thermalManager.ManualFanOn;
                    engineController.thermalManager.SetManualFan(newState);
                }

                UpdateFanModeButtons();
            };
        }

        if (fanThresholdUp != null)
        {
            fanThresholdUp.focusable = false;
            fanThresholdUp.clicked += () =>
            {
                if (engineController?.thermalManager == null) return;
                // The threshold is read from the thermal manager, stepped by +1 through
                // DisplayUnits.Nudge for temperature, and written back in °C.
                float fanOnTempC = DisplayUnits.Nudge(UnitQuantity.Temperature,   // stored °C
                                                       engineController.thermalManager.FanOnTemp, +1);
                engineController.thermalManager.SetFanOnTemp(fanOnTempC);
                UpdateFanThresholdLabel();
            };
        }

        if (fanThresholdDown != null)
        {
            fanThresholdDown.focusable = false;
            fanThresholdDown.clicked += () =>
            {
                if (engineController?.thermalManager == null) return;
                // Same as the up button with a step of -1.
                float fanOnTempC = DisplayUnits.Nudge(UnitQuantity.Temperature,   // stored °C
                                                       engineController.thermalManager.FanOnTemp, -1);
                engineController.thermalManager.SetFanOnTemp(fanOnTempC);
                UpdateFanThresholdLabel();
            };
        }

        // Runs once at setup so the buttons and label reflect the thermal manager's state before
        // the first click.
        UpdateFanModeButtons();
        UpdateFanThresholdLabel();
    }

    /// <summary>
    /// Styles the two fan buttons: the one for the current mode is enabled, the other gets the
    /// disabled class.
    /// </summary>
    private void UpdateFanModeButtons()
    {
        if (fanAutoBtn != null)
        {
            if (fanAutoMode)
            {
                fanAutoBtn.AddToClassList("fan-mode-active");
                fanAutoBtn.RemoveFromClassList("fan-disabled");
            }
            else
            {
                fanAutoBtn.RemoveFromClassList("fan-mode-active");
                fanAutoBtn.AddToClassList("fan-disabled");
            }
        }

        if (fanManualBtn != null)
        {
            if (!fanAutoMode)
            {
                fanManualBtn.RemoveFromClassList("fan-disabled");
                // In manual mode the manual button is highlighted only while ManualFanOn is true;
                // a missing thermal manager counts as off.
                if (engineController?.thermalManager?.ManualFanOn == true)
                    fanManualBtn.AddToClassList("fan-mode-active");
                else
                    fanManualBtn.RemoveFromClassList("fan-mode-active");
            }
            else
            {
                // In auto mode the manual button is both disabled and unhighlighted.
                fanManualBtn.AddToClassList("fan-disabled");
                fanManualBtn.RemoveFromClassList("fan-mode-active");
            }
        }
    }

    private void UpdateFanThresholdLabel()
    {
        if (fanThresholdValue == null) return;
        // Falls back to 95 °C for display when there is no thermal manager.
        float tempC = engineController?.thermalManager?.FanOnTemp
                      ?? 95f;
        fanThresholdValue.text = DisplayUnits.Format(UnitQuantity.Temperature, tempC);
    }

    /// <summary>
    /// Per-frame mirror of whether the fan is running, shown through the status dot and the ON/OFF
    /// label.
    /// </summary>
    private void UpdateFanState()
    {
        if (engineController?.thermalManager == null) return;

        bool isActive = engineController.thermalManager.FanActive;

        if (fanStatusDot != null)
        {
            if (isActive)
                fanStatusDot.AddToClassList("fan-active");
            else
                fanStatusDot.RemoveFromClassList("fan-active");
        }

        if (fanStatusLabel != null)
        {
            fanStatusLabel.text = isActive ? "ON" : "OFF";
            if (isActive)
                fanStatusLabel.AddToClassList("fan-active");
            else
                fanStatusLabel.RemoveFromClassList("fan-active");
        }

        // Sync button enabled/disabled state (handles auto↔manual changes)
        if (!fanAutoMode)
        {
            // Only in manual mode does the manual button's highlight depend on ManualFanOn, so the
            // buttons are re-synced each frame just then.
            UpdateFanModeButtons();
        }
    }

    /// <summary>
    /// Takes keyboard focus off every dyno button and both sliders; null entries in the array are
    /// skipped.
    /// </summary>
    private void SetDynoControlsNonFocusable()
    {
        Button[] dynoButtons = {
        dynoDataToggle, dynoModeManual, dynoModeRPM, dynoModeRamp,
        dynoRPMUp, dynoRPMDown, dynoRampUp, dynoRampDown, dynoRampStart,
        dynoEstop, dynoReset, dynoRoadLoad
    };

        foreach (Button btn in dynoButtons)
        {
            if (btn != null) btn.focusable = false;
        }

        if (dynoExcitationSlider != null) dynoExcitationSlider.focusable = false;
        if (throttleSlider != null) throttleSlider.focusable = false;
    }

    /// <summary>
    /// Flips the popover between expanded and collapsed based on dynoDataExpanded.
    /// </summary>
    private void ToggleDynoDataPanel()
    {
        if (dynoDataExpanded)
            CollapseDynoDataPanel();
        else
            ExpandDynoDataPanel();
    }

    /// <summary>
    /// Shows the popover and points the toggle arrow down; nothing happens when there is no popover
    /// element.
    /// </summary>
    private void ExpandDynoDataPanel()
    {
        if (dynoDataPopover == null) return;

        dynoDataExpanded = true;
        dynoDataPopover.RemoveFromClassList("hidden");
        dynoDataToggle?.AddToClassList("expanded");

        if (dynoDataToggle != null)
            dynoDataToggle.text = "▼";

        // Positioning is deferred to a scheduled callback, so it runs after the now-visible
        // popover has been through layout and has a height.
        dynoDataPopover.schedule.Execute(() => PositionDynoPopover()).StartingIn(0);
    }

    private void CollapseDynoDataPanel()
    {
        // Returns early when already collapsed, which makes the call from ShowPage a no-op.
        if (!dynoDataExpanded) return;

        dynoDataExpanded = false;
        dynoDataPopover?.AddToClassList("hidden");
        dynoDataToggle?.RemoveFromClassList("expanded");

        if (dynoDataToggle != null)
            dynoDataToggle.text = "▲";
    }

    /// <summary>
    /// Places the popover above the dyno control box, spanning from the throttle box's left edge to
    /// the control box's right edge.
    /// </summary>
    private void PositionDynoPopover()
    {
        if (dynoDataPopover == null || dynoControlBox == null || root == null) return;

        Rect dynoControlWorld = dynoControlBox.worldBound;
        Rect rootWorld = root.worldBound;

        float popoverH = dynoDataPopover.resolvedStyle.height;
        // Until layout gives the popover a real height, it retries every 16 ms instead of placing
        // it with a NaN or zero height.
        if (float.IsNaN(popoverH) || popoverH <= 0)
        {
            dynoDataPopover.schedule.Execute(() => PositionDynoPopover()).StartingIn(16);
            return;
        }

        // Without a throttle box, the popover starts at the control box's left edge.
        float popoverX = throttleBox != null ? throttleBox.worldBound.x : dynoControlWorld.x;

        // World positions are turned into root-relative offsets. For example, with the root at x 0
        // and y 0, throttle box at x 20, control box right edge at 300, top at 500 and a popover
        // height of 120, left is 20, width is 280 and top is 500 − 120 − 8 = 372, leaving an 8 px
        // gap.
        float newLeft = popoverX - rootWorld.x;
        float popoverW = dynoControlWorld.xMax - rootWorld.x - newLeft;
        float newTop = dynoControlWorld.y - rootWorld.y - popoverH - 8f;

        dynoDataPopover.style.left = newLeft;
        dynoDataPopover.style.top = newTop;
        dynoDataPopover.style.width = popoverW;
    }

    /// <summary>
    /// Records the mode, tells the simulation, then clears every mode highlight and sub-panel
    /// before showing the chosen one, so only one is ever active.
    /// </summary>
    private void SwitchDynoMode(DynoSimulation.DynoControlMode mode)
    {
        currentDynoMode = mode;
        engineController?.SetDynoMode(mode);

        dynoModeManual?.RemoveFromClassList("dyno-mode-active");
        dynoModeRPM?.RemoveFromClassList("dyno-mode-active");
        dynoModeRamp?.RemoveFromClassList("dyno-mode-active");

        dynoManualControls?.AddToClassList("hidden");
        dynoRPMControls?.AddToClassList("hidden");
        dynoRampControls?.AddToClassList("hidden");

        switch (mode)
        {
            case DynoSimulation.DynoControlMode.Manual:
                dynoModeManual?.AddToClassList("dyno-mode-active");
                dynoManualControls?.RemoveFromClassList("hidden");
                break;

            case DynoSimulation.DynoControlMode.RPMHold:
                dynoModeRPM?.AddToClassList("dyno-mode-active");
                dynoRPMControls?.RemoveFromClassList("hidden");
                // Entering RPM hold resends the stored target so the simulation and label match
                // the UI's value rather than any earlier one.
                engineController?.SetDynoTargetRPM(dynoTargetRPM_value);
                if (dynoTargetRPMValue != null)
                    dynoTargetRPMValue.text = $"{dynoTargetRPM_value:F0}";
                break;

            case DynoSimulation.DynoControlMode.Ramp:
                dynoModeRamp?.AddToClassList("dyno-mode-active");
                dynoRampControls?.RemoveFromClassList("hidden");
                // Entering ramp mode likewise resends the stored rate and resets the start button
                // to its idle state.
                engineController?.SetDynoRampRate(dynoRampRate_value);
                if (dynoRampRateValue != null)
                    dynoRampRateValue.text = $"{dynoRampRate_value:F0}";
                if (dynoRampStart != null)
                {
                    dynoRampStart.text = "GO";
                    dynoRampStart.RemoveFromClassList("ramp-active");
                }
                break;
        }
    }

    /// <summary>
    /// Per-frame copy of dyno readings into the labels; it returns early until the dyno and the
    /// engine physics both exist.
    /// </summary>
    private void UpdateDynoLiveData()
    {
        if (engineController?.drivetrain?.dyno == null || engineController?.physics == null) return;

        DynoSimulation dyn = engineController.drivetrain.dyno;

        if (dynoBrakeTorque != null)
            dynoBrakeTorque.text = DisplayUnits.Format(UnitQuantity.Torque, dyn.brakeTorque_Nm);

        if (dynoEngineTorque != null)
            dynoEngineTorque.text = DisplayUnits.Format(UnitQuantity.Torque, dyn.measuredTorque_Nm);

        if (dynoNetTorque != null)
        {
            // Net torque is measured engine torque minus the brake load seen at the engine, for
            // example 300 − 250 gives 50 N·m.
            float net = dyn.measuredTorque_Nm - dyn.brakeLoadAtEngine_Nm;
            dynoNetTorque.text = DisplayUnits.Format(UnitQuantity.Torque, net);
        }

        if (dynoShaftRPM != null)
            dynoShaftRPM.text = $"{dyn.dynoRPM:F0}";

        if (dynoPowerKW != null)
            dynoPowerKW.text = DisplayUnits.Format(UnitQuantity.Power, dyn.measuredPower_kW);

        if (dynoHeatLevel != null)
        {
            dynoHeatLevel.text = DisplayUnits.Format(UnitQuantity.Temperature, dyn.brakeTemp_C);
            // Brake temperature takes one of three colours: one above derateStartTemp_C, one above
            // 75% of it, and one below; with a derate start of 400 °C the middle tier starts above
            // 300 °C.
            if (dyn.brakeTemp_C > dyn.derateStartTemp_C)
                dynoHeatLevel.style.color = new StyleColor(new Color(0.839f, 0.271f, 0.255f));
            else if (dyn.brakeTemp_C > dyn.derateStartTemp_C * 0.75f)
                dynoHeatLevel.style.color = new StyleColor(new Color(0.878f, 0.659f, 0.322f));
            else
                dynoHeatLevel.style.color = new StyleColor(new Color(0.89f, 0.878f, 0.820f));
        }

        if (dynoModeStatus != null)
            dynoModeStatus.text = dyn.GetControlModeDescription();

        if (dynoRampStart != null && currentDynoMode == DynoSimulation.DynoControlMode.Ramp)
        {
            // When the simulation ends a ramp by itself, the start button goes back to GO here,
            // because its click handler only changes the label when clicked.
            if (!dyn.rampActive && dynoRampStart.ClassListContains("ramp-active"))
            {
                dynoRampStart.text = "GO";
                dynoRampStart.RemoveFromClassList("ramp-active");
            }
        }

        // Outside manual mode the simulation sets the excitation, so the slider and percent label
        // follow it without firing the slider callback.
        if (currentDynoMode != DynoSimulation.DynoControlMode.Manual)
        {
            if (dynoExcitationSlider != null)
                dynoExcitationSlider.SetValueWithoutNotify(dyn.excitation * 100f);
            if (dynoExcitationPercent != null)
                dynoExcitationPercent.text = $"{dyn.excitation * 100f:F0}%";
        }
    }

    /// <summary>
    /// Per-frame loop. Keyboard input runs first so this frame's displays include it, and unit
    /// settings are updated before any formatted text is built.
    /// </summary>
    void Update()
    {
        HandleKeyboardThrottle();
        HandleKeyboardDyno();

        // Keep display-unit conversions in step with the loaded tune's stoich AFR.
        EngineConfig cfg = engineController?.ecu?.GetConfig();
        // The stoich AFR comes from the loaded config each frame, so display conversions follow a
        // newly loaded tune.
        if (cfg != null) DisplayUnits.StoichAFR = cfg.stoichAFR;

        // Refresh unit-bearing editor text when the display unit changes.
        if (_unitsRevision != DisplayUnits.Revision)
        {
            // The revision is stored before the callback runs, so OnDisplayUnitsChanged runs once
            // for each change in DisplayUnits.Revision.
            _unitsRevision = DisplayUnits.Revision;
            OnDisplayUnitsChanged();
        }

        if (engineController != null)
        {
            UpdateEngineInfo();
            UpdateValues();
            UpdateTemperatures();
            UpdateDyno();
            UpdateEngineState();
            UpdateWarningIcons();
            UpdateRPMGauge();
            UpdateBoostGauge();
            UpdateThrottleDisplay();
            UpdateGear();
            UpdateLiveDynoGraph();
            UpdateDynoLiveData();
            UpdateFanState();

            EnsureIdleControlBound();
            UpdateIdleControlSection();

            // Only the tuning page that is currently visible is refreshed, leaving hidden pages
            // untouched each frame.
            if (fuelPage != null && !fuelPage.ClassListContains("hidden"))
            {
                UpdateFuelPage();
            }

            if (lambdaTablePage != null && !lambdaTablePage.ClassListContains("hidden"))
            {
                UpdateLambdaPage();
            }

            if (ignitionTablePage != null && !ignitionTablePage.ClassListContains("hidden"))
            {
                UpdateIgnitionPage();
            }

            if (boostPage != null && !boostPage.ClassListContains("hidden"))
            {
                UpdateBoostPage();
            }
        }
    }
    /// <summary>
    /// Moves the slider to match driverDemand set elsewhere; Clamp01 keeps the shown value within
    /// 0–100, and no notify means the slider does not write back to driverDemand.
    /// </summary>
    public void SyncThrottleSlider()
    {
        if (throttleSlider == null || engineController == null) return;
        throttleSlider.SetValueWithoutNotify(
            Mathf.Clamp01(engineController.driverDemand) * 100f);
    }

    private void HandleKeyboardThrottle()
    {
        if (engineController == null) return;
        // While the free camera is active, the W and S keys are left to it.
        if (FreeCameraController.IsActive) return;

        float change = 0f;
        // W takes priority over S. For example, with a rate of 50 per second and a 0.02 s frame,
        // change is 1, so a demand of 0.5 becomes 51% and then 0.51.
        if (Input.GetKey(KeyCode.W)) change = Time.deltaTime * GameSettings.ThrottleChangeRate;
        else if (Input.GetKey(KeyCode.S)) change = -Time.deltaTime * GameSettings.ThrottleChangeRate;

        // Tiny changes are skipped, so the slider is only written while a key is held.
        if (Mathf.Abs(change) > 0.001f)
        {
            float newValue = Mathf.Clamp(engineController.driverDemand * 100f + change, 0f, 100f);
            engineController.driverDemand = newValue / 100f;
            if (throttleSlider != null)
                throttleSlider.SetValueWithoutNotify(newValue);
        }
    }

    /// <summary>
    /// Q and A adjust whatever the current dyno mode controls, scaled by LoadChangeRate and the
    /// frame time.
    /// </summary>
    private void HandleKeyboardDyno()
    {
        if (engineController == null) return;
        if (FreeCameraController.IsActive) return;

        float change = 0f;
        if (Input.GetKey(KeyCode.Q)) change = Time.deltaTime * GameSettings.LoadChangeRate;
        else if (Input.GetKey(KeyCode.A)) change = -Time.deltaTime * GameSettings.LoadChangeRate;

        if (Mathf.Abs(change) < 0.001f) return;

        // Dyno load control for the current mode.
        switch (currentDynoMode)
        {
            case DynoSimulation.DynoControlMode.Manual:
                // In manual mode the slider value is the base, or 0 without a slider; the result
                // is clamped to 0–100 and sent as a fraction.
                float newManual = Mathf.Clamp((dynoExcitationSlider?.value ?? 0f) + change, 0f, 100f);
                engineController.SetDynoExcitation(newManual / 100f);
                if (dynoExcitationSlider != null)
                    dynoExcitationSlider.SetValueWithoutNotify(newManual);
                if (dynoExcitationPercent != null)
                    dynoExcitationPercent.text = $"{newManual:F0}%";
                break;

            case DynoSimulation.DynoControlMode.RPMHold:
                // In RPM hold the change is doubled and clamped to 500 up to MaxDynoTargetRPM(),
                // for example a change of 10 raises 3000 to 3020.
                dynoTargetRPM_value = Mathf.Clamp(dynoTargetRPM_value + change * 2f, 500f, MaxDynoTargetRPM());
                engineController.SetDynoTargetRPM(dynoTargetRPM_value);
                if (dynoTargetRPMValue != null)
                    dynoTargetRPMValue.text = $"{dynoTargetRPM_value:F0}";
                break;

            case DynoSimulation.DynoControlMode.Ramp:
                // In ramp mode the change is applied as-is and clamped to the same 50 to 5000
                // range as the buttons.
                dynoRampRate_value = Mathf.Clamp(dynoRampRate_value + change, 50f, 5000f);
                engineController.SetDynoRampRate(dynoRampRate_value);
                if (dynoRampRateValue != null)
                    dynoRampRateValue.text = $"{dynoRampRate_value:F0}";
                break;
        }
    }

    /// <summary>
    /// Only the damage overlay is updated here, from the health values, and only when a damage
    /// component exists.
    /// </summary>
    private void UpdateEngineInfo()
    {
        if (engineController?.damage != null)
        {
            UpdateDamageOverlay(engineController.damage.GetHealthValues());
        }
    }
}
