using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One sample set for one damageable part, in that part's pivot-local space.
/// </summary>
public sealed class SurfacePointCloud
{
    /// <summary>Key of the host, for logs.</summary>
    public string hostKey;
    /// <summary>Bounds of <see cref="positions"/>. May differ from the part's
    /// AABB if the renderers stick out, and is what most damage queries want.</summary>
    public Bounds bounds;

    /// <summary>Exhaust outlet resolved from an Outlet hint, an existing
    /// ExhaustSmoke child, or the sample farthest from the head centre.
    /// <see cref="hasOutlet"/> says whether it should be trusted.</summary>
    public Vector3 outletPos;
    /// <summary>
    /// Keeps a usable unit direction even when hasOutlet is false.
    /// </summary>
    public Vector3 outletDir = Vector3.forward;
    /// <summary><c>false</c> if there was neither a hint, an emitter child
    /// nor any sample to derive the outlet from.</summary>
    public bool hasOutlet;

    /// <summary>Written when a renderer contributed no valid geometry and
    /// fell back to its AABB faces.</summary>
    public bool usedBoundsFallback;

    // --- samples, sorted by region -----------------------------------------

    public Vector3[] positions = new Vector3[0];
    public Vector3[] normals = new Vector3[0];
    /// <summary>
    /// Both arrays are indexed by (int)SurfaceRegion and must match the region count used when the
    /// cloud is sorted. Region r occupies positions[regionStart[r] .. regionStart[r] +
    /// regionCount[r]).
    /// </summary>
    public readonly int[] regionStart = new int[8];
    public readonly int[] regionCount = new int[8];

    // --- authored anchors -------------------------------------------------

    /// <summary>Hotspot positions keyed by lower-case component key
    /// (block/head/intake/exhaust/radiator/turbo/supercharger/gearbox/
    /// clutch/starter). A child named "FX_exhaust" overrides the built-in
    /// rule for the exhaust component.</summary>
    public Dictionary<string, Vector3> authoredAnchors;

    /// <summary>True if the cloud has no points at all (degenerate mesh).</summary>
    public bool IsEmpty { get { return positions.Length == 0; } }

    /// <summary>Pick a point in a region, uniformly from its samples if it has
    /// any, else from the side region, else from the whole cloud.</summary>
    public bool PickPoint(SurfaceRegion region, out Vector3 pos, out Vector3 normal)
    {
        // If the requested region is empty, index 0 is tried next. If that is empty too, the pick
        // is made from the whole cloud.
        int region_index = (int)region;
        if (regionCount[region_index] == 0) region_index = 0;

        if (regionCount[region_index] == 0)
        {
            // Completely empty cloud (degenerate mesh).
            if (IsEmpty) { pos = Vector3.zero; normal = Vector3.up; return false; }
            // The cloud is not empty but region 0 is, so any point is used.
            int idx = UnityEngine.Random.Range(0, positions.Length);
            pos = positions[idx];
            normal = normals[idx];
            return true;
        }

        int i = regionStart[region_index] + UnityEngine.Random.Range(0, regionCount[region_index]);
        pos = positions[i];
        normal = normals[i];
        return true;
    }

    /// <summary>Mean position of samples in a region; falls back to Bounds.center.</summary>
    public Vector3 RegionCentre(SurfaceRegion region)
    {
        int i = (int)region;
        // An empty region gives the bounds centre, which can be in open air for a concave part.
        if (regionCount[i] == 0) return bounds.center;

        Vector3 sum = Vector3.zero;
        for (int j = regionStart[i]; j < regionStart[i] + regionCount[i]; j++)
            sum += positions[j];
        return sum / regionCount[i];
    }

    /// <summary>
    /// Where component-local particle systems should emit a hotspot flame for
    /// <paramref name="componentKey"/>. Authored anchors win; otherwise the
    /// flame goes at the centroid of the relevant seam set (e.g. the seam to
    /// the block for the head, which is roughly where a real head gasket hole
    /// lets the burn out from).
    /// </summary>
    public Vector3 PickHotspot(string componentKey)
    {
        // Lookup is case-sensitive against lower-case stored keys, so componentKey must be
        // lower-case to hit an FX_ anchor.
        if (authoredAnchors != null && authoredAnchors.TryGetValue(componentKey, out Vector3 authored))
            return authored;

        switch (componentKey)
        {
            case "head":
                // Combustion chamber lives in the head: burn here reads as a
                // genuine internal breach rather than a spray aimed at the bore.
                return RegionCentre(SurfaceRegion.SeamToBlock);
            case "intake":
            case "exhaust":
                // A manifold leak is a crack near the port face on the head.
                return RegionCentre(SurfaceRegion.SeamToHead);
            case "gearbox":
            case "clutch":
            case "starter":
                // These bolt onto the block, so the point closest to the block seam is taken and
                // moved onto a real Side sample.
                return NearestSidePoint(RegionCentre(SurfaceRegion.SeamToBlock));
            case "radiator":
                return RegionCentre(SurfaceRegion.Bottom);
            default:
                // Block, turbo, supercharger, etc: the side sample nearest to
                // a point slightly above the bounds centre.
                return NearestSidePoint(bounds.center + Vector3.up * (bounds.extents.y * 0.15f));
        }
    }

    private Vector3 NearestSidePoint(Vector3 target)
    {
        const int side = (int)SurfaceRegion.Side;
        // With no Side samples, the target itself comes back, which may not lie on the surface.
        if (regionCount[side] == 0) return target;
        float best = float.MaxValue;
        Vector3 result = positions[regionStart[side]];
        for (int i = regionStart[side]; i < regionStart[side] + regionCount[side]; i++)
        {
            float d = (positions[i] - target).sqrMagnitude;
            if (d < best) { best = d; result = positions[i]; }
        }
        return result;
    }
}
