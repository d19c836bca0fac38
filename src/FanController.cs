/*
 * Each frame this moves the fan's speed toward full or zero, depending on the thermal manager's
 * FanActive flag, at rates set so a full spin-up takes spinUpTime seconds and a full coast-down
 * takes spinDownTime. The resulting RPM drives the spinning visual and scales the looping fan
 * sound, which plays only above 1 % of full speed.
 */
using UnityEngine;

public class FanController : MonoBehaviour
{
    [Header("References")]
    [Tooltip("Engine controller to read ThermalManager.FanActive")]
    public EngineController engineController;

    [Tooltip("SpinningPart component on the fan visual")]
    public SpinningPart spinningPart;

    [Tooltip("Optional AudioSource for fan sound (loop=true, assign clip manually)")]
    public AudioSource audioSource;

    [Header("Fan Settings")]
    [Tooltip("Fan RPM when fully spun up")]
    public float fanRPM = 2400f;

    [Tooltip("Seconds to reach full speed")]
    public float spinUpTime = 1.5f;

    [Tooltip("Seconds to coast to stop")]
    public float spinDownTime = 3f;

    [Header("Audio Settings")]
    [Tooltip("Maximum volume when fan is at full speed")]
    [Range(0f, 1f)]
    public float maxVolume = 0.3f;

    [Tooltip("Base pitch at full fan RPM")]
    public float basePitch = 1f;

    private float currentRPM;

    void Start()
    {
        if (engineController == null)
            engineController = FindFirstObjectByType<EngineController>();

        if (audioSource != null)
        {
            // The source is forced to loop and starts silent and stopped; UpdateAudio starts it
            // once the fan turns.
            audioSource.loop = true;
            audioSource.volume = 0f;
            audioSource.Stop();
        }
    }

    void Update()
    {
        bool fanOn = false;
        // With no engine controller or thermal manager, the fan counts as off and coasts to a
        // stop.
        if (engineController?.thermalManager != null)
            fanOn = engineController.thermalManager.FanActive;

        float targetRPM = fanOn ? fanRPM : 0f;
        float dt = Time.deltaTime;

        // Ramp RPM toward target
        if (currentRPM < targetRPM)
        {
            // Spin up
            float step = (spinUpTime > 0f) ? (fanRPM / spinUpTime) : (fanRPM * 100f);
            // The step is RPM per second: fanRPM 2400 over spinUpTime 1.5 gives 1600 RPM/s. A zero
            // or negative time uses 100 × fanRPM per second instead, reaching full speed in about
            // 0.01 s.
            currentRPM = Mathf.MoveTowards(currentRPM, targetRPM, step * dt);
        }
        else if (currentRPM > targetRPM)
        {
            // Spin down
            float step = (spinDownTime > 0f) ? (fanRPM / spinDownTime) : (fanRPM * 100f);
            // With the defaults this is 2400 / 3 = 800 RPM/s, so the coast from full speed lasts 3
            // s.
            currentRPM = Mathf.MoveTowards(currentRPM, targetRPM, step * dt);
        }

        if (spinningPart != null)
            spinningPart.UpdateRotation(currentRPM, dt);

        UpdateAudio();
    }

    void UpdateAudio()
    {
        if (audioSource == null)
            return;

        if (audioSource.clip == null)
            return;

        // At 1200 of 2400 RPM, ratio is 0.5, so volume is 0.15 and pitch is Lerp(0.5, 1, 0.5) =
        // 0.75.
        float ratio = (fanRPM > 0f) ? (currentRPM / fanRPM) : 0f;

        if (ratio > 0.01f)
        {
            if (!audioSource.isPlaying)
                audioSource.Play();

            audioSource.volume = ratio * maxVolume;
            audioSource.pitch = Mathf.Lerp(0.5f, basePitch, ratio);
        }
        else
        {
            if (audioSource.isPlaying)
                audioSource.Stop();

            audioSource.volume = 0f;
        }
    }
}
