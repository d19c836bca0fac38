/*
 * Shakes the object it sits on by a Perlin-noise offset whose size follows a decaying trauma value
 * raised by AddTrauma. Each LateUpdate first takes back last frame's offset when nothing else
 * moved the transform, then applies a fresh offset, so shake does not build up in the base
 * position.
 */
using UnityEngine;

public class DamageCameraShake : MonoBehaviour
{
    [Tooltip("World-space shake amplitude (meters) at full trauma")]
    public float maxAmplitude = 0.06f;

    [Tooltip("Trauma decay per second")]
    public float decayPerSecond = 0.9f;

    [Tooltip("Perlin noise frequency of the shake")]
    public float frequency = 22f;

    private float _trauma;
    private float _seedX;
    private float _seedY;
    private float _seedZ;

    private Vector3 _appliedOffset;
    private Vector3 _posAfterApply;
    private bool _hasApplied;

    public void AddTrauma(float amount)
    {
        _trauma = Mathf.Clamp01(_trauma + amount);
    }

    private void Awake()
    {
        _seedX = Random.Range(0f, 100f);
        _seedY = Random.Range(0f, 100f);
        _seedZ = Random.Range(0f, 100f);
    }

    private void LateUpdate()
    {
        Vector3 currentPos = transform.position;

        // If the position still equals what was set last frame, the old offset is subtracted. If
        // another script wrote a new position, that position is taken as the base unchanged.
        if (_hasApplied)
        {
            float diff = (transform.position - _posAfterApply).sqrMagnitude;
            if (diff < 1e-10f)
            {
                currentPos = currentPos - _appliedOffset;
            }
        }
        _hasApplied = false;

        if (_trauma <= 0.001f)
        {
            transform.position = currentPos;
            _trauma = 0f;
            return;
        }

        // Squaring trauma makes weak shakes fade fast: trauma 0.5 gives 0.25 × 0.06 = 0.015 m.
        // Noise minus 0.5, times twice the amplitude, spans roughly ±amplitude per axis.
        float amplitude = maxAmplitude * _trauma * _trauma;
        float t = Time.time * frequency;
        Vector3 offset = new Vector3(
            Mathf.PerlinNoise(_seedX, t) - 0.5f,
            Mathf.PerlinNoise(_seedY, t) - 0.5f,
            Mathf.PerlinNoise(_seedZ, t) - 0.5f) * (2f * amplitude);

        transform.position = currentPos + offset;
        _appliedOffset = offset;
        _posAfterApply = transform.position;
        _hasApplied = true;

        // Linear decay: at 0.9 per second, full trauma drops below the 0.001 cutoff in about 1.1
        // s.
        _trauma = Mathf.Max(0f, _trauma - decayPerSecond * Time.deltaTime);
    }
}
