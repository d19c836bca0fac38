/*
 * Refreshes the Fuel page and the idle-control panels from the engine controller's physics, ECU
 * and thermal manager, and writes the results into UI Toolkit labels, curve grids and buttons.
 * Update methods run on each refresh and only read state, apart from the toggle styling they set.
 * Bind methods attach click and value-changed handlers that write edits straight into the
 * EngineConfig returned by ecu.GetConfig(). Flags such as idlePanelBound, closedLoopToggleBound
 * and filmCompToggleBound, along with the grid's IsBound, let EnsureIdleControlBound be called
 * repeatedly until the ECU and its config exist. Coolant temperature comes from the thermal
 * manager when there is one, then from the config's ectCelsius, then from 90 °C, and that value
 * drives every temperature-axis tracker.
 */
using System.Collections.Generic;
using EngineSimulation.Physics;
using EngineSimulation.Physics.Calculators;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Lazily binds and refreshes the Fuel-page cards: VE grid, warmup curve, and the
/// enrichment visual bank (crank / after-start / cold / acceleration / wall film /
/// closed-loop status). Rebound when a new EngineConfig is discovered.
/// </summary>
public partial class EngineUIController : MonoBehaviour
{
    /// <summary>
    /// Updates the Fuel page: VE surface grid, live tracer, enrichment visual bank, warmup curve.
    /// </summary>
    void UpdateFuelPage()
    {
        // Nothing on the page is written until both physics and the ECU exist. The
        // null-conditional chain also covers a missing engineController.
        if (engineController?.physics == null || engineController?.ecu == null) return;

        EnginePhysics physics = engineController.physics;
        IECU ecu = engineController.ecu;
        EngineConfig cfg = ecu.GetConfig();
        // Runs on every refresh with the current config's VE table, which is null when there is no
        // config, before the tracer below is moved on the same grid.
        EnsureGridBound(veGridElement, cfg?.veTable);

        // ---- VE surface ----
        float load = TableLoadSignal(cfg?.veTable);
        if (veGridElement != null)
        {
            // The tracer sits at live RPM and the table's load signal, the same pair the table
            // readout samples below, so the marker and the number describe one point.
            veGridElement.UpdateTracer(physics.rpm, load);
        }

        if (veCurrentRPM != null)
        {
            veCurrentRPM.text = Inv(physics.rpm, 0);
        }
        if (veCurrentMAP != null)
        {
            // MAP is formatted through DisplayUnits as absolute pressure, while RPM above goes
            // through Inv with zero decimals.
            veCurrentMAP.text = DisplayUnits.Format(UnitQuantity.PressureAbs, physics.mapKPa);
        }

        // The table is only sampled when it passes IsValid; otherwise this label keeps whatever
        // text it last had.
        if (veCurrentVE != null && cfg?.veTable != null && cfg.veTable.IsValid())
        {
            // The tabled value uses the table's load signal. The "actual" figure below is computed
            // by VECalculator from the config, RPM and raw MAP, so the page can show both side by
            // side.
            float currentVE = cfg.veTable.Sample(physics.rpm, load);
            veCurrentVE.text = Inv(currentVE, 0) + "%";
        }

        if (veCurrentActual != null && cfg != null)
        {
            float actualVE = VECalculator.Calculate(cfg, physics.rpm, physics.mapKPa);
            veCurrentActual.text = Inv(actualVE, 0) + "%";
        }
        // Runs after the live readouts, for the VE grid's selection label.
        UpdateOpSelectionLabel(veGridElement, veOpSelection);

        // ---- Warmup curve ----
        if (warmupCurveElement != null)
        {
            // Fallback order for ECT: the thermal manager's reading, then the config's ectCelsius,
            // then 90 °C when there is no config. The later sections repeat the same expression.
            float tempC = engineController.thermalManager != null ? engineController.thermalManager.GetECT_C() : (cfg != null ? cfg.ectCelsius : 90f);
            // The indicator is placed along the warmup curve's X axis by coolant temperature.
            warmupCurveElement.UpdateIndicatorFromX(tempC);
        }
        if (warmupCurrentTemp != null)
        {
            float tempC = engineController.thermalManager != null ? engineController.thermalManager.GetECT_C() : (cfg != null ? cfg.ectCelsius : 90f);
            warmupCurrentTemp.text = "ECT: " + DisplayUnits.Format(UnitQuantity.Temperature, tempC);
        }
        if (warmupCurrentMult != null)
        {
            float enrichment = 1.0f;
            // Only PetrolECU and DieselECU expose warmupEnrichment. Any other ECU shows the
            // neutral 1.00x; a value of 1.35 shows as "Enrichment: 1.35x".
            if (ecu is PetrolECU petrol) enrichment = petrol.warmupEnrichment;
            else if (ecu is DieselECU diesel) enrichment = diesel.warmupEnrichment;
            warmupCurrentMult.text = $"Enrichment: {enrichment:F2}x";
        }

        // ---- Enrichment visual bank ----
        var engineControl = ecu as IEngineControl;
        // The module list comes from the ECU through IEngineControl. An ECU without that interface
        // gives null, and the whole visual bank is skipped.
        IReadOnlyList<IEnrichmentModule> modules = engineControl?.GetEnrichmentModules();
        if (modules != null)
        {
            // Coolant-dependent grids share one temperature: the thermal manager's
            // mass ECT when present, otherwise the config's fixed start temperature.
            float ectForGrids = engineController.thermalManager != null
                ? engineController.thermalManager.GetECT_C()
                : (cfg != null ? cfg.ectCelsius : 90f);

            // One snapshot is built from live values, so every module's IsActive and GetMultiplier
            // see the same inputs the page displays. wallFilmCompensated is true only for a
            // PetrolECU whose wall film model is enabled.
            var state = new EngineState
            {
                rpm = physics.rpm,
                mapKPa = physics.mapKPa,
                ectCelsius = ectForGrids,
                cranking = engineController.cranking,
                combustionEnabled = engineController.combustionEnabled,
                engineCaught = physics.EngineCaught,
                wallFilmCompensated = ecu is PetrolECU wet && wet.WallFilm.Enabled
            };

            // Modules are matched by concrete type. A module of any other type is iterated but
            // updates no card, and if two modules share a type, the later one's values overwrite
            // the earlier card.
            foreach (var module in modules)
            {
                // Respect module gating — reporting a multiplier for a module
                // that is gated off would claim a fuel correction nothing is
                // applying.
                bool active = module.IsActive(state);
                // A gated-off module reports 1.0, the neutral multiplier, instead of its own
                // value.
                float multiplier = active ? module.GetMultiplier(state) : 1f;

                if (module is CrankEnrichment)
                {
                    // The card is filled first; the flood checks below may then replace its status
                    // text.
                    UpdateEnrichmentCard(crankEnrichStatus, crankEnrichValue, active, multiplier);

                    // Clear flood indicator
                    if (crankEnrichStatus != null)
                    {
                        // Clear-flood takes priority over the flooded display. "CLEAR FLOOD"
                        // replaces the status text from UpdateEnrichmentCard and leaves its
                        // classes as that call set them.
                        bool clearFlood = ecu is PetrolECU petrol && petrol.clearFloodActive;
                        if (clearFlood)
                        {
                            crankEnrichStatus.text = "CLEAR FLOOD";
                        }
                        else if (physics.PlugWetness > 0.5f)
                        {
                            // Shown only when not clearing flood and plug wetness is strictly
                            // above 0.5, for example 0.62. Exactly 0.5 keeps the normal card text.
                            crankEnrichStatus.text = "FLOODED";
                            // Both normal classes are removed so the flooded style is the only one
                            // of the three on the label.
                            crankEnrichStatus.RemoveFromClassList("enrichment-inactive");
                            crankEnrichStatus.RemoveFromClassList("enrichment-active");
                            crankEnrichStatus.AddToClassList("enrichment-flooded");
                        }
                    }

                    // Cranking fuel sweeps vs coolant: tracker on this module's own curve
                    crankEnrichGrid?.UpdateTracker(ectForGrids);

                    if (crankEnrichECT != null)
                    {
                        // Shows the same ECT value that positioned the crank grid's tracker.
                        crankEnrichECT.text = "ECT: " + DisplayUnits.Format(UnitQuantity.Temperature, ectForGrids);
                    }
                }
                else if (module is AfterStartEnrichment aseModule)
                {
                    UpdateEnrichmentCard(aseEnrichStatus, aseEnrichValue, active, multiplier);

                    // Tracker on this module's own axes: ECT for the
                    // cold-start tail, post-start timer for the decay window.
                    aseEctGrid?.UpdateTracker(ectForGrids);
                    // The decay grid's X axis is seconds since start rather than temperature. A
                    // TimeSinceStart of 2.4 puts the tracker at 2.4 and the label below at "TIME:
                    // 2.4s".
                    aseDecayGrid?.UpdateTracker(aseModule.TimeSinceStart);

                    if (aseEnrichTime != null)
                    {
                        aseEnrichTime.text = $"TIME: {aseModule.TimeSinceStart:F1}s";
                    }
                }
                else if (module is ColdEnrichment)
                {
                    UpdateEnrichmentCard(coldEnrichStatus, coldEnrichValue, active, multiplier);

                    // Sweeps vs coolant along its own curve
                    coldEnrichGrid?.UpdateTracker(ectForGrids);

                    if (coldEnrichECT != null)
                    {
                        coldEnrichECT.text = "ECT: " + DisplayUnits.Format(UnitQuantity.Temperature, ectForGrids);
                    }
                }
                else if (module is AccelerationEnrichment accModule)
                {
                    UpdateEnrichmentCard(aeEnrichStatus, aeEnrichValue, active, multiplier);

                    // Same rate feeds both the ADD and DUR axes; ECT is its own.
                    float accRoc = engineControl != null ? engineControl.LastAccelEnrichROC : 0f;

                    // The rate comes from the same IEngineControl that supplied the modules, so it
                    // is non-null in this branch. One value positions both the ADD and DUR grids,
                    // while the ECT grid uses coolant temperature.
                    aeAddGrid?.UpdateTracker(accRoc);
                    aeDurGrid?.UpdateTracker(accRoc);
                    aeEctGrid?.UpdateTracker(ectForGrids);

                    if (aeEnrichRoc != null)
                    {
                        // Rate is formatted as a pressure rate through DisplayUnits; the ECT scale
                        // uses one decimal.
                        aeEnrichRoc.text = $"ACC ROC: {DisplayUnits.Format(UnitQuantity.PressureRate, accRoc)}  |  ECT×: {accModule.LastECTScale:F1}";
                    }
                    if (aePulseBar != null)
                    {
                        // Progress is scaled to a percent width, so 0.4 gives 40%. Values outside
                        // 0–1 pass through unscaled-by-clamp.
                        aePulseBar.style.width = Length.Percent(accModule.PulseProgress * 100f);
                    }
                }
            }
        }

        // ---- Wall film compensation card ----
        UpdateWallFilmCard((engineController.thermalManager != null ? engineController.thermalManager.GetECT_C() : (cfg != null ? cfg.ectCelsius : 90f)));

        // Total enrichment
        if (totalEnrichValue != null)
        {
            // Read directly from the ECU's totalEnrichmentMultiplier rather than computed from the
            // cards above, shown with two decimals.
            totalEnrichValue.text = $"{ecu.totalEnrichmentMultiplier:F2}x";
        }
    }

    /// <summary>
    /// Idle control bindings are scene-scoped. When the ECU config is discovered
    /// later than InitializeUI, bind on a later frame.
    /// </summary>
    void EnsureIdleControlBound()
    {
        // Meant to be called repeatedly. Each part binds only while it is still unbound, so a
        // missing ECU or config just means another attempt on a later call.
        if (engineController?.ecu == null) return;

        // A binding attempt is made only while the grid reports itself unbound, and only for ECUs
        // implementing IEngineControl. If the target is null, BindColdIdleTable returns without
        // binding, and the next call tries again.
        if (coldIdleGrid != null && !coldIdleGrid.IsBound)
        {
            if (engineController.ecu is IEngineControl ctrl)
            {
                BindColdIdleTable(ctrl.GetColdIdleTarget());
            }
        }

        if (!closedLoopToggleBound)
        {
            // BindClosedLoopToggle sets closedLoopToggleBound itself, and only after subscribing,
            // so a return before that leaves it to be retried.
            BindClosedLoopToggle();
        }
        if (!idlePanelBound)
        {
            // BindIdlePanel sets idlePanelBound only at its end. This check is what keeps its
            // handlers from being added twice.
            BindIdlePanel();
        }
    }

    void UpdateIdleControlSection()
    {
        if (engineController?.ecu == null) return;

        EngineConfig cfg = engineController.ecu.GetConfig();
        // Same ECT fallback chain as the Fuel page, so idle trackers and fuel trackers agree.
        float ectForIdle = engineController.thermalManager != null
            ? engineController.thermalManager.GetECT_C()
            : (cfg != null ? cfg.ectCelsius : 90f);

        // The cold-idle target is taken from the engine controller, not from the ECU interface
        // used when binding the grid.
        ColdIdleTarget behavior = engineController.GetColdIdleTarget();
        coldIdleGrid?.UpdateTracker(ectForIdle);

        if (coldIdleCurrentECT != null)
        {
            coldIdleCurrentECT.text = "ECT: " + DisplayUnits.Format(UnitQuantity.Temperature, ectForIdle);
        }
        if (coldIdleCurrentRPM != null)
        {
            // A null target gives an offset of 0. With an offset of 150 and a current idle target
            // of 950, the label reads "Offset: +150 → 950 RPM".
            float offset = behavior?.GetOffsetRPM(ectForIdle) ?? 0f;
            coldIdleCurrentRPM.text = $"Offset: +{offset:F0} → {engineController.CurrentIdleTarget:F0} RPM";
        }

        // Both panels read the same live controller state; the strategy panel also gets the config
        // for its mode label.
        UpdateClosedLoopPanel();
        UpdateIdleStrategyPanel(cfg);
    }

    void BindIdlePanel()
    {
        // Returns before subscribing anything if the config or the mode button is missing.
        // idlePanelBound then stays false, so EnsureIdleControlBound calls again later.
        if (engineController?.ecu?.GetConfig() == null || idleModeToggleBtn == null) return;

        idleModeToggleBtn.clicked += () =>
        {
            // Each handler fetches the config when the event fires rather than capturing it at
            // bind time, so edits land on whatever config the ECU holds then.
            EngineConfig cfg = engineController?.ecu?.GetConfig();
            if (cfg == null) return;
            cfg.idleClosedLoopEnabled = !cfg.idleClosedLoopEnabled;
            RefreshIdleModeVisuals(cfg);
        };

        idleTargetField?.RegisterValueChangedCallback(evt =>
        {
            EngineConfig cfg = engineController?.ecu?.GetConfig();
            if (cfg == null) return;
            // Only the stored value is clamped to 0–10000; this handler does not rewrite the
            // field.
            cfg.idleTargetRPM = Mathf.Clamp(evt.newValue, 0, 10000);
        });

        idleKpField?.RegisterValueChangedCallback(evt =>
        {
            EngineConfig cfg = engineController?.ecu?.GetConfig();
            // Proportional gain is limited to 0–0.05, integral to 0–0.01 and derivative to 0–0.005
            // in the handlers below.
            if (cfg != null) cfg.idleKp = Mathf.Clamp(evt.newValue, 0f, 0.05f);
        });
        idleKiField?.RegisterValueChangedCallback(evt =>
        {
            EngineConfig cfg = engineController?.ecu?.GetConfig();
            if (cfg != null) cfg.idleKi = Mathf.Clamp(evt.newValue, 0f, 0.01f);
        });
        idleKdField?.RegisterValueChangedCallback(evt =>
        {
            EngineConfig cfg = engineController?.ecu?.GetConfig();
            if (cfg != null) cfg.idleKd = Mathf.Clamp(evt.newValue, 0f, 0.005f);
        });
        idleIntClampField?.RegisterValueChangedCallback(evt =>
        {
            EngineConfig cfg = engineController?.ecu?.GetConfig();
            // The integral clamp has a nonzero floor of 0.01 and a ceiling of 0.5.
            if (cfg != null) cfg.idleIntegralClamp = Mathf.Clamp(evt.newValue, 0.01f, 0.5f);
        });

        if (idleAutoGainsBtn != null)
        {
            idleAutoGainsBtn.clicked += () =>
            {
                EngineConfig cfg = engineController?.ecu?.GetConfig();
                if (cfg == null) return;
                float kp, ki, kd;
                // The computed gains are stored as returned and pushed to the fields with
                // SetValueWithoutNotify. The field callbacks above therefore do not fire, and
                // their clamps are not applied to these values.
                IdleController.ComputeAutoGains(cfg, out kp, out ki, out kd);
                cfg.idleKp = kp;
                cfg.idleKi = ki;
                cfg.idleKd = kd;
                idleKpField?.SetValueWithoutNotify(kp);
                idleKiField?.SetValueWithoutNotify(ki);
                idleKdField?.SetValueWithoutNotify(kd);
            };
        }

        idleOpenAirSlider?.RegisterValueChangedCallback(evt =>
        {
            EngineConfig cfg = engineController?.ecu?.GetConfig();
            if (cfg == null) return;
            // The slider works in percent while the config stores a fraction, so 12.5 on the
            // slider stores 0.125.
            cfg.idleOpenLoopAirflow = evt.newValue / 100f;
            if (idleOpenAirValue != null)
                idleOpenAirValue.text = $"{evt.newValue:F1}%";
        });

        if (idleAntiStallBtn != null)
        {
            idleAntiStallBtn.clicked += () =>
            {
                EngineConfig cfg = engineController?.ecu?.GetConfig();
                if (cfg == null) return;
                cfg.idleAntiStallEnabled = !cfg.idleAntiStallEnabled;
                // The button text and classes are refreshed from the new config value right after
                // the flip.
                RefreshIdleAntiStallVisuals(cfg);
            };
        }

        // ---- Rev limiter + DFCO — mirror config onto the live manager ----
        revLimiterField?.RegisterValueChangedCallback(evt =>
        {
            EngineConfig cfg = engineController?.ecu?.GetConfig();
            if (cfg == null) return;
            // Out-of-range input is clamped and written back without notify, so no second callback
            // fires. Entering 25000 stores 20000 and shows 20000.
            int clamped = Mathf.Clamp(evt.newValue, 0, 20000);
            if (clamped != evt.newValue) revLimiterField.SetValueWithoutNotify(clamped);
            cfg.revLimiterRPM = clamped;
            // The table grid mirrors the rev sensor; keep its top edge in step
            // with the configured ceiling.
            engineController?.engineManager?.RefreshTableAxes();
        });

        revLimiterSoftBandField?.RegisterValueChangedCallback(evt =>
        {
            EngineConfig cfg = engineController?.ecu?.GetConfig();
            if (cfg == null) return;
            // The soft band is limited to 0–1500 RPM, with the same write-back as the limiter
            // field.
            int clamped = Mathf.Clamp(evt.newValue, 0, 1500);
            if (clamped != evt.newValue) revLimiterSoftBandField.SetValueWithoutNotify(clamped);
            cfg.revLimiterSoftBandRPM = clamped;
        });

        dfcoDelayField?.RegisterValueChangedCallback(evt =>
        {
            EngineConfig cfg = engineController?.ecu?.GetConfig();
            if (cfg == null) return;
            int clamped = Mathf.Clamp(evt.newValue, 0, 3000);
            if (clamped != evt.newValue) dfcoDelayField.SetValueWithoutNotify(clamped);
            // The field is in milliseconds and the config in seconds. 250 stores 0.25; 5000 is
            // clamped to 3000 and stores 3.0.
            cfg.dfcoDelay_s = clamped / 1000f;
        });

        if (revLimiterCutModeBtn != null)
        {
            revLimiterCutModeBtn.clicked += () =>
            {
                EngineConfig cfg = engineController?.ecu?.GetConfig();
                if (cfg == null) return;
                // Alternates between two modes. Any mode other than Spark becomes Spark on the
                // next click.
                cfg.revLimiterCutMode = cfg.revLimiterCutMode == LimiterCutMode.Spark
                    ? LimiterCutMode.Fuel : LimiterCutMode.Spark;
                RefreshRevLimiterPanel();
            };
        }

        // Fields are filled from the config after the handlers are attached, using
        // SetValueWithoutNotify, so none of them run. The flag is set last, only when this point
        // is reached.
        RefreshIdlePanelValues();
        idlePanelBound = true;
    }

    /// <summary>Writes the rev limiter / DFCO config values back onto the panel.</summary>
    void RefreshRevLimiterPanel()
    {
        EngineConfig cfg = engineController?.ecu?.GetConfig();
        if (cfg == null) return;
        revLimiterField?.SetValueWithoutNotify(Mathf.RoundToInt(cfg.revLimiterRPM));
        revLimiterSoftBandField?.SetValueWithoutNotify(Mathf.RoundToInt(cfg.revLimiterSoftBandRPM));
        // Seconds are converted back to whole milliseconds, so 0.25 shows as 250.
        dfcoDelayField?.SetValueWithoutNotify(Mathf.RoundToInt(cfg.dfcoDelay_s * 1000f));
        if (revLimiterCutModeBtn != null)
            revLimiterCutModeBtn.text = cfg.revLimiterCutMode == LimiterCutMode.Spark ? "SPARK" : "FUEL";
    }

    void RefreshIdlePanelValues()
    {
        EngineConfig cfg = engineController?.ecu?.GetConfig();
        if (cfg == null) return;

        idleTargetField?.SetValueWithoutNotify(Mathf.RoundToInt(cfg.idleTargetRPM));
        idleKpField?.SetValueWithoutNotify(cfg.idleKp);
        idleKiField?.SetValueWithoutNotify(cfg.idleKi);
        idleKdField?.SetValueWithoutNotify(cfg.idleKd);
        idleIntClampField?.SetValueWithoutNotify(cfg.idleIntegralClamp);
        // The stored fraction is turned back into percent for the slider and its label, so 0.125
        // shows as 12.5%.
        idleOpenAirSlider?.SetValueWithoutNotify(cfg.idleOpenLoopAirflow * 100f);

        if (idleOpenAirValue != null)
        {
            idleOpenAirValue.text = $"{cfg.idleOpenLoopAirflow * 100f:F1}%";
        }

        RefreshIdleModeVisuals(cfg);
        RefreshIdleAntiStallVisuals(cfg);
        RefreshRevLimiterPanel();
    }

    /// <summary>Closed/open loop selection gating PID vs open-loop fields.</summary>
    void RefreshIdleModeVisuals(EngineConfig cfg)
    {
        // Every piece of mode styling and row gating below follows this one flag.
        bool closedLoop = cfg.idleClosedLoopEnabled;
        if (idleModeStatus != null)
        {
            idleModeStatus.text = closedLoop ? "CLOSED LOOP" : "OPEN LOOP";
            // EnableInClassList sets one class of each pair and clears the other, so exactly one
            // of them is on.
            idleModeStatus.EnableInClassList("enrichment-active", closedLoop);
            idleModeStatus.EnableInClassList("enrichment-warn", !closedLoop);
        }

        if (idleModeToggleBtn != null)
        {
            idleModeToggleBtn.text = closedLoop ? "CLOSED LOOP" : "OPEN LOOP";
            idleModeToggleBtn.EnableInClassList("cl-toggle-enabled", closedLoop);
            idleModeToggleBtn.EnableInClassList("cl-toggle-disabled", !closedLoop);
        }

        // PID and extras rows accept input only in closed loop, and the open-loop airflow row only
        // in open loop.
        idlePidRow?.SetEnabled(closedLoop);
        idleExtrasRow?.SetEnabled(closedLoop);
        idleOpenAirRow?.SetEnabled(!closedLoop);
    }

    void RefreshIdleAntiStallVisuals(EngineConfig cfg)
    {
        if (idleAntiStallBtn == null) return;
        idleAntiStallBtn.text = cfg.idleAntiStallEnabled ? "ON" : "OFF";
        idleAntiStallBtn.EnableInClassList("cl-toggle-enabled", cfg.idleAntiStallEnabled);
        idleAntiStallBtn.EnableInClassList("cl-toggle-disabled", !cfg.idleAntiStallEnabled);
    }

    /// <summary>Live target/actual/correction/state readout for the idle controller.</summary>
    void UpdateIdleStrategyPanel(EngineConfig cfg)
    {
        if (engineController == null || cfg == null) return;

        if (idleLiveTarget != null)
        {
            // This is the same CurrentIdleTarget shown in the cold-idle offset label.
            idleLiveTarget.text = $"{engineController.CurrentIdleTarget:F0}";
        }
        if (idleLiveActual != null)
        {
            float rpm = engineController.physics != null ? engineController.physics.rpm : 0f;
            idleLiveActual.text = $"{rpm:F0}";
        }
        if (idleLiveCorr != null)
        {
            // Base airflow plus correction, as a percent; 0.08 + 0.015 shows as 9.5%.
            float corrPct = (engineController.IdleAirflowBase + engineController.IdleAirflowCorrection) * 100f;
            idleLiveCorr.text = $"{corrPct:F1}%";
        }
        if (idleLiveState != null)
        {
            // DFCO overrides the loop mode in the state label.
            if (engineController.isDFCOActive)
            {
                idleLiveState.text = "DFCO";
            }
            else
            {
                idleLiveState.text = cfg.idleClosedLoopEnabled ? "CLOSED" : "OPEN";
            }
        }
    }

    void BindColdIdleTable(ColdIdleTarget target)
    {
        if (target == null || coldIdleGrid == null)
        {
            return;
        }

        // The grid shows the target's DisplayCurve. The provider below re-fetches the target from
        // the controller each time it is asked, rather than holding this instance.
        coldIdleGrid.BindCurve(target.DisplayCurve);
        coldIdleGrid.SetLiveTargetProvider(() => engineController?.GetColdIdleTarget());
    }

    // ---- Wall film compensation card ----

    /// <summary>Grids are scene elements; bind the three film curves on a later frame if late.</summary>
    void BindWallFilmCard()
    {
        // Only a PetrolECU carries a wall film model. Any other ECU gives null, which skips the
        // curve binding.
        WallFilmCompensation wall = (engineController?.ecu as PetrolECU)?.WallFilm;
        if (wall != null)
        {
            filmXGrid?.BindCurve(wall.FractionCurve, 0.01f, 0f, 0.95f, "F2");
            filmTauGrid?.BindCurve(wall.TauCurve, 0.05f, 0.02f, 3f, "F2");
            filmPuddleGrid?.BindCurve(wall.CrankPuddleCurve, 0.01f, 0f, 1f, "F2");
        }

        if (filmCompToggleBtn == null) return;
        // Without a wall film model the button is disabled and styled as off.
        filmCompToggleBtn.SetEnabled(wall != null);
        UpdateToggleButton(filmCompToggleBtn, wall != null && wall.Enabled);

        // The click handler is subscribed once, while the enabled state and styling above are
        // refreshed on every call.
        if (!filmCompToggleBound)
        {
            filmCompToggleBtn.clicked += () =>
            {
                // The wall film model is looked up at click time, so the toggle acts on the
                // current ECU's model.
                WallFilmCompensation current = (engineController?.ecu as PetrolECU)?.WallFilm;
                if (current == null) return;
                current.Enabled = !current.Enabled;
                UpdateToggleButton(filmCompToggleBtn, current.Enabled);
            };
            filmCompToggleBound = true;
        }
    }

    void UpdateWallFilmCard(float ectNowForFilm)
    {
        WallFilmCompensation wall = (engineController?.ecu as PetrolECU)?.WallFilm;
        if (wall == null) return;

        UpdateToggleButton(filmCompToggleBtn, wall.Enabled);

        // Counts as active only when enabled and the multiplier is more than 0.005 from 1. So
        // 1.004 is "STEADY", 1.03 "WETTING" and 0.97 "DRYING".
        bool active = wall.Enabled && Mathf.Abs(wall.LastMultiplier - 1f) > 0.005f;
        if (filmCompStatus != null)
        {
            filmCompStatus.text = !wall.Enabled ? "OFF" : !active ? "STEADY" : (wall.LastMultiplier > 1f ? "WETTING" : "DRYING");
            // All three status classes are cleared first, so the flooded style from the crank card
            // logic never lingers here.
            filmCompStatus.RemoveFromClassList("enrichment-active");
            filmCompStatus.RemoveFromClassList("enrichment-inactive");
            filmCompStatus.RemoveFromClassList("enrichment-flooded");
            filmCompStatus.AddToClassList(active ? "enrichment-active" : "enrichment-inactive");
        }
        if (filmCompValue != null)
        {
            filmCompValue.text = $"{wall.LastMultiplier:F2}x";
        }
        if (filmCompFilm != null)
        {
            // Film mass is stored in grams and shown in milligrams, so 0.0123 g shows as 12 mg.
            filmCompFilm.text = $"FILM: {wall.FilmEstimate_g * 1000f:F0} mg  |  X {wall.LastFraction:F2}  TAU {wall.LastTau:F2}s";
        }

        // All three film curves are indexed by coolant temperature, passed in by UpdateFuelPage.
        filmXGrid?.UpdateTracker(ectNowForFilm);
        filmTauGrid?.UpdateTracker(ectNowForFilm);
        filmPuddleGrid?.UpdateTracker(ectNowForFilm);
    }

    void UpdateToggleButton(Button btn, bool enabled)
    {
        if (btn == null) return;
        btn.text = enabled ? "ENABLED" : "DISABLED";
        // The opposite class is removed before the matching one is added, leaving exactly one
        // toggle class on the button.
        btn.RemoveFromClassList(enabled ? "cl-toggle-disabled" : "cl-toggle-enabled");
        btn.AddToClassList(enabled ? "cl-toggle-enabled" : "cl-toggle-disabled");
    }

    /// <summary>Binds the closed-loop toggle (idempotent).</summary>
    void BindClosedLoopToggle()
    {
        if (closedLoopToggleBtn == null || engineController?.ecu == null) return;

        // The button reflects the ECU's current flag even when the click handler was already
        // attached on an earlier call.
        UpdateClosedLoopButton(engineController.ecu.closedLoopEnabled);

        // Only a PetrolECU can be toggled. Other ECUs still show their state, but the button is
        // disabled.
        closedLoopToggleBtn.SetEnabled(engineController.ecu is PetrolECU);

        if (!closedLoopToggleBound)
        {
            closedLoopToggleBtn.clicked += () =>
            {
                if (engineController?.ecu == null) return;
                // The flag is flipped on the ECU itself, not on the config, and the button is
                // restyled from the new value.
                engineController.ecu.closedLoopEnabled = !engineController.ecu.closedLoopEnabled;
                UpdateClosedLoopButton(engineController.ecu.closedLoopEnabled);
            };
            closedLoopToggleBound = true;
        }
    }

    void UpdateClosedLoopButton(bool enabled)
    {
        if (closedLoopToggleBtn == null) return;
        if (enabled)
        {
            closedLoopToggleBtn.text = "ENABLED";
            closedLoopToggleBtn.RemoveFromClassList("cl-toggle-disabled");
            closedLoopToggleBtn.AddToClassList("cl-toggle-enabled");
        }
        else
        {
            closedLoopToggleBtn.text = "DISABLED";
            closedLoopToggleBtn.RemoveFromClassList("cl-toggle-enabled");
            closedLoopToggleBtn.AddToClassList("cl-toggle-disabled");
        }
    }

    /// <summary>Live idle closed-loop readout: target/actual/IAC/STFT and state class.</summary>
    void UpdateClosedLoopPanel()
    {
        if (closedLoopStatusLabel == null || engineController?.ecu == null) return;
        IECU ecu = engineController.ecu;
        EnginePhysics phys = engineController.physics;

        // DescribeClosedLoop supplies the state text and CSS class; its third output is not used
        // here.
        DescribeClosedLoop(ecu, false, out string stateText, out string stateClass, out _);
        closedLoopStatusLabel.text = stateText;
        // SetClassExclusive receives the ClosedLoopClasses set and the class chosen for this
        // state.
        SetClassExclusive(closedLoopStatusLabel, ClosedLoopClasses, stateClass);

        if (clTargetRpm != null)
            clTargetRpm.text = $"{engineController.CurrentIdleTarget:F0}";

        if (clActualRpm != null)
            clActualRpm.text = phys != null ? $"{phys.rpm:F0}" : "0";

        if (clIac != null)
        {
            float iacPercent = (engineController.IdleAirflowBase + engineController.IdleAirflowCorrection) * 100f;
            clIac.text = $"{iacPercent:F1}%";
        }

        // Diesel has no fuel trim — match the standby panel's N/A + frozen
        // treatment rather than showing a meaningless ±0.0% that looks like
        // a real (silent) trim value.
        if (clStft != null)
        {
            // A DieselECU shows "N/A" with the frozen style instead of a trim value.
            if (ecu is DieselECU)
            {
                clStft.text = "N/A";
                clStft.AddToClassList("cl-live-value-frozen");
            }
            else
            {
                float stftPercent = ecu.shortTermFuelTrim * 100f;
                // A sign is added for zero and positive values. A trim of 0.02 shows "+2.0%", and
                // -0.034 shows "-3.4%".
                clStft.text = stftPercent >= 0f ? $"+{stftPercent:F1}%" : $"{stftPercent:F1}%";

                // The value is styled frozen whenever the ECU is not actively in closed loop, even
                // though the last trim is still displayed.
                if (ecu.closedLoopActive)
                    clStft.RemoveFromClassList("cl-live-value-frozen");
                else
                    clStft.AddToClassList("cl-live-value-frozen");
            }
        }
    }
}
