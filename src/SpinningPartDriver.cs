/*
 * Each frame, reads engine RPM and dyno RPM from an EngineController and passes them, with the
 * frame delta, to two lists of SpinningPart components: the engine list refilled by
 * RebuildSpinnerList and the dyno list set in the inspector.
 */
using UnityEngine;
using System.Collections.Generic;

public class SpinningPartDriver : MonoBehaviour
{
    public EngineController engineController;
    [Tooltip("SpinningPart components on the Dyno stand — drag drum spinner here.")]
    public List<SpinningPart> dynoSpinners = new List<SpinningPart>();
    internal List<SpinningPart> _engineSpinners = new List<SpinningPart>();

    void Start()
    {
        if (engineController == null)
            engineController = FindFirstObjectByType<EngineController>();
    }

    // Public entry point for the assembly system: clears and refills the engine spinner list
    // from a freshly instantiated assembly root.
    public void RebuildSpinnerList(Transform engineBlockRoot)
    {
        _engineSpinners.Clear();
        // Passing true includes inactive children, so spinners under disabled objects are still
        // registered.
        if (engineBlockRoot != null)
            _engineSpinners.AddRange(
                engineBlockRoot.GetComponentsInChildren<SpinningPart>(true));

        Debug.Log($"[SpinningPartDriver] {_engineSpinners.Count} engine spinners registered.");
    }

    void Update()
    {
        // Until physics exists, no spinner is updated, so parts neither turn nor change blur.
        if (engineController == null || engineController.physics == null) return;

        float engineRPM = engineController.physics.rpm;
        float dt        = Time.deltaTime;

        Drive(_engineSpinners, engineRPM, dt);
        // A missing drivetrain or dyno drives dyno spinners at 0 RPM, so they stop turning.
        Drive(dynoSpinners,    engineController.drivetrain?.dyno?.dynoRPM ?? 0f, dt);
    }

    static void Drive(List<SpinningPart> spinners, float rpm, float dt)
    {
        // Walking backwards lets RemoveAt drop a destroyed entry without skipping the next one.
        for (int i = spinners.Count - 1; i >= 0; i--)   // reverse: safe removal
        {
            var spinner = spinners[i];
            if (spinner == null) { spinners.RemoveAt(i); continue; }
            spinner.UpdateRotation(rpm, dt);
        }
    }
}
