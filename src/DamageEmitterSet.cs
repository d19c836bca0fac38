/*
 * Holds a fixed set of particle channels for one damaged host. Each channel picks spawn points
 * from a region of a SurfacePointCloud and emits smoke, steam, drips or sparks through a
 * DamageParticleBus. Set, Silence and SilenceAll configure channels by Slot. Tick advances each
 * channel by dt and turns its rate into whole emissions through a fractional accumulator, stopping
 * when the bus reports no budget. EmitOne converts the picked local point and normal to world
 * space with the pivot before handing them to the bus.
 */
using UnityEngine;

public sealed class DamageEmitterSet
{
    public enum Kind : byte { Smoke, Steam, Drip, Spark }

    /// <summary>
    /// Count is not a real slot; it sizes the channels array, so new slots must go before it.
    /// </summary>
    public enum Slot
    {
        Primary,
        Secondary,
        Steam,
        Drip,
        Plume,
        Count
    }

    public struct Channel
    {
        public SurfaceRegion region;
        public Kind kind;
        public float rate;
        /// <summary>
        /// Fraction of a pending particle carried between ticks; Set leaves it untouched.
        /// </summary>
        public float accumulator;
        public Color color;
        public float speed;
        public float buoyancy;
        public float size;
        public float life;
        public bool active;
    }

    public SurfacePointCloud cloud;
    public string hostKey;

    public readonly Channel[] channels = new Channel[(int)Slot.Count];

    public DamageEmitterSet(string hostKey, SurfacePointCloud cloud)
    {
        this.hostKey = hostKey;
        this.cloud = cloud;
    }

    public void Set(Slot slot, SurfaceRegion region, Kind kind, float rate, Color color, float speed, float buoyancy, float size, float life)
    {
        int idx = (int)slot;
        channels[idx].region = region;
        channels[idx].kind = kind;
        channels[idx].rate = Mathf.Max(0f, rate);
        channels[idx].color = color;
        channels[idx].speed = speed;
        channels[idx].buoyancy = buoyancy;
        channels[idx].size = size;
        channels[idx].life = life;
        // Only a positive rate activates the channel; a negative rate is stored as 0, but region
        // and appearance are still recorded.
        channels[idx].active = rate > 0f;
    }

    /// <summary>
    /// Unlike SilenceAll this keeps the accumulator, which Tick then shrinks by 10% per call.
    /// </summary>
    public void Silence(Slot slot)
    {
        int idx = (int)slot;
        channels[idx].rate = 0f;
        channels[idx].active = false;
    }

    public void SilenceAll()
    {
        for (int i = 0; i < channels.Length; i++)
        {
            channels[i].rate = 0f;
            channels[i].accumulator = 0f;
            channels[i].active = false;
        }
    }

    public void Tick(float dt, DamageParticleBus bus, Transform pivot)
    {
        if (bus == null || pivot == null || cloud == null || cloud.IsEmpty)
        {
            return;
        }

        for (int i = 0; i < channels.Length; i++)
        {
            // Idle channels bleed their leftover fraction by 10% each tick instead of dropping it
            // at once.
            if (!channels[i].active || channels[i].rate <= 0f)
            {
                channels[i].accumulator *= 0.9f;
                continue;
            }

            // Example: rate 30 per second at dt 0.05 adds 1.5, which emits one particle now and
            // carries 0.5 forward.
            channels[i].accumulator += channels[i].rate * dt;
            while (channels[i].accumulator >= 1f)
            {
                if (bus.FrameBudgetRemaining <= 0)
                {
                    // With the bus out of budget, backlog is capped at one pending particle, so a
                    // starved channel does not burst once budget returns.
                    channels[i].accumulator = Mathf.Min(channels[i].accumulator, 1f);
                    break;
                }

                channels[i].accumulator -= 1f;
                EmitOne(ref channels[i], bus, pivot);
            }
        }
    }

    private void EmitOne(ref Channel ch, DamageParticleBus bus, Transform pivot)
    {
        // No point in the region drops this emission; the accumulator was already decremented, so
        // it is not retried.
        if (!cloud.PickPoint(ch.region, out Vector3 localPoint, out Vector3 localNormal))
        {
            return;
        }

        // A 1 cm random jitter keeps repeated picks of the same surface point from stacking
        // exactly.
        Vector3 worldPos = pivot.TransformPoint(localPoint) + Random.insideUnitSphere * 0.01f;
        Vector3 worldDir = pivot.TransformDirection(localNormal);

        switch (ch.kind)
        {
            // default shares the smoke branch, so a Kind value outside the four named ones emits
            // smoke.
            case Kind.Smoke:
            default:
            {
                Vector3 vel = worldDir * ch.speed + Vector3.up * ch.buoyancy + Random.insideUnitSphere * 0.04f;
                bus.EmitDamageSmoke(worldPos, vel, ch.color, ch.size, ch.life);
                break;
            }

            case Kind.Steam:
            {
                Vector3 vel = worldDir * ch.speed + Vector3.up * ch.buoyancy + Random.insideUnitSphere * 0.05f;
                bus.EmitSteam(worldPos, vel, ch.color, ch.size, ch.life);
                break;
            }

            case Kind.Drip:
            {
                // Drips take no velocity from the channel; speed and buoyancy are unused for them.
                bus.EmitDrip(worldPos, ch.color, ch.size, ch.life);
                break;
            }

            case Kind.Spark:
            {
                // Sparks ignore buoyancy, and their random spread is 40% of their speed.
                Vector3 velocity = worldDir * ch.speed + Random.insideUnitSphere * (ch.speed * 0.4f);
                bus.EmitSpark(worldPos, velocity, ch.size, ch.life);
                break;
            }
        }
    }
}
