using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Weighted point cloud over a part's actual mesh surface, in PIVOT-LOCAL
/// space, tagged by the direction it faces.
///
/// <para>A part-local AABB approximates every part as one box. That treats the
/// block as a cuboid whose centre flames create, which is wrong for concave
/// parts: the intake plenum or exhaust manifold have bounds whose centre is
/// mostly air. This sampler is here so the things that follow the wall — the
/// head gasket cut sitting ON the joint, flames clamped to a manifold — land
/// on geometry that exists.</para>
///
/// <para>Samples are CPU-side only. No RenderTexture, no ReadPixels, no GPU
/// readback. Positions are a union over all renderers in the part's visual
/// root, weighted by each renderer's world-space bounding area so a tiny
/// bolt cannot steal half the samples from the block. Near-duplicate points
/// (coplanar overlaps of sibling meshes) are left in: a cluster where two
/// meshes meet is exactly the joint region we want flames to prefer, and
/// dedup would cost a spatial hash for no visible gain.</para>
/// </summary>
public static class DamageSurfaceSampler
{
    // --- sample budget by engine model quality level ----------------------

    /// <summary>Total sample budget per part, indexed by
    /// GameSettings.QualityLevel.</summary>
    private static readonly int[] SampleBudget = { 256, 384, 512, 512 };

    // --- working lists, reused between builds -----------------------------

    private static readonly List<Vector3> _pos = new List<Vector3>(1024);
    /// <summary>
    /// _pos, _nrm and _reg stay index-aligned: every sampling path adds exactly one entry to each.
    /// Because these are shared statics, Build cannot run on two parts at once or re-enter itself.
    /// </summary>
    private static readonly List<Vector3> _nrm = new List<Vector3>(1024);
    private static readonly List<byte> _reg = new List<byte>(1024);
    private static readonly List<Renderer> _renderers = new List<Renderer>(16);

    /// <summary>A cloud point is considered to belong to a neighbour seam if
    /// it lies within this distance of that neighbour's bounds.
    /// 2cm rather than zero because visual meshes almost never intersect their
    /// neighbours exactly.</summary>
    private const float SeamDistance_m = 0.02f;

    /// <summary>A surface is "bottom" if it both faces down and sits within
    /// this fraction of the part's height above its lowest point. 15% keeps a
    /// cylinder-head underside and a sump floor while excluding, say, a side
    /// that happens to face down.</summary>
    private const float BottomFraction = 0.15f;

    /// <summary>Dot product threshold for "this triangle faces this way".
    /// 0.6 is ~53° — wide enough to catch chamfers and the transition between
    /// a port and its cylindrical runner, narrow enough that a corner between
    /// two faces doesn't end up in both sets.</summary>
    private const float FacingThreshold = 0.6f;

    /// <summary>
    /// Sample <paramref name="part"/>'s mesh surface into part-local space
    /// (expressed relative to <paramref name="pivot"/>).
    /// <para>
    /// <paramref name="neighbours"/> is the other parts, used only to classify
    /// which samples sit on a joint; pass null if only the downward-facing test
    /// is wanted. Returns an <em>empty</em> cloud if the part has no renderers,
    /// no mesh, or a degenerate mesh — callers must fall back to the AABB.
    /// </para>
    /// </summary>
    public static SurfacePointCloud Build(string hostKey, GameObject part, Transform pivot,
                                          Dictionary<string, Bounds> neighbours)
    {
        // Starts with empty arrays and zero counts, so an early return still gives IsEmpty == true
        // and PickPoint returns false.
        SurfacePointCloud cloud = new SurfacePointCloud();
        cloud.hostKey = hostKey;
        if (part == null || pivot == null) return cloud;

        // Clamped so an out-of-range quality level reuses the nearest budget instead of indexing
        // past the table.
        int quality = Mathf.Clamp(GameSettings.QualityLevel, 0, SampleBudget.Length - 1);
        int totalBudget = SampleBudget[quality];

        _pos.Clear();
        _nrm.Clear();
        _reg.Clear();
        _renderers.Clear();
        CollectRenderers(part.transform, _renderers);
        if (_renderers.Count == 0) return cloud;

        // Pivot-local <- world inverse, computed once per part: samples are
        // stored in the pivot's frame because the pivot is what moves.
        Matrix4x4 worldToPivot = pivot.worldToLocalMatrix;

        // Proportional allocation: a 2cc valve cover and a 12L block must
        // not both get 64 points. Proportional by world-space bounding area;
        // renderers under the minimum still get a floor so their silhouette
        // exists at all.
        const int MinPerRenderer = 8;
        // A fresh array per build; it follows _renderers.Count, which changes from part to part.
        float[] areas = new float[_renderers.Count];
        float totalArea = 0f;
        for (int i = 0; i < _renderers.Count; i++)
        {
            areas[i] = ApproximateArea(_renderers[i]);
            totalArea += areas[i];
        }
        // If every renderer has zero extent, each share is 0 and every renderer gets only
        // MinPerRenderer points.
        if (totalArea <= 0f) totalArea = 1f;

        bool usedFallback = false;
        for (int r = 0; r < _renderers.Count; r++)
        {
            // The floor can push the total over budget. With a budget of 256 and shares of 90%, 9%
            // and 1%, the counts are 230, 23 and max(8, 3) = 8, which gives 261.
            int samples = Mathf.Max(MinPerRenderer,
                Mathf.RoundToInt(totalBudget * (areas[r] / totalArea)));
            usedFallback |= SampleRenderer(_renderers[r], worldToPivot, samples);
        }
        cloud.usedBoundsFallback = usedFallback;

        // Reached only when every renderer was given zero samples; the cloud is then left empty
        // and hasOutlet stays false.
        if (_pos.Count == 0) return cloud;

        // Bounds from samples, not the whole-part AABB: an Exclude subtree can
        // be large and wrongly inflate the cloud hull.
        Bounds b = new Bounds(_pos[0], Vector3.zero);
        for (int i = 1; i < _pos.Count; i++) b.Encapsulate(_pos[i]);
        cloud.bounds = b;

        // Order matters. Hints must run after Classify so they override it. Sorting must follow
        // both, because it freezes the regions. The derived outlet reads the sorted arrays.
        Classify(b, neighbours);
        ApplyHints(part.transform, worldToPivot);
        SortByRegion(cloud);
        ResolveOutlet(cloud, part.transform, worldToPivot, neighbours);
        cloud.authoredAnchors = CollectAuthoredAnchors(part.transform, worldToPivot);

        return cloud;
    }

    /// <summary>
    /// Pivot-local bounds of the visible geometry: transform all renderer
    /// bounds by the inverse pivot and encapsulate. It encloses the sampler's
    /// cloud bounds (which come from sampled surface points and are therefore
    /// slightly smaller).
    /// </summary>
    public static bool TryGetPivotBounds(GameObject part, Transform pivot, out Bounds bounds)
    {
        bounds = default(Bounds);
        if (part == null || pivot == null) return false;

        // A local list rather than _renderers, so this can be called without disturbing a Build's
        // working state.
        List<Renderer> list = new List<Renderer>();
        CollectRenderers(part.transform, list);
        if (list.Count == 0) return false;

        Matrix4x4 worldToPivot = pivot.worldToLocalMatrix;
        bool have = false;
        for (int i = 0; i < list.Count; i++)
        {
            Bounds wb = list[i].bounds;
            Vector3 c = wb.center;
            Vector3 e = wb.extents;
            // All eight corners are transformed, because a rotated pivot can turn any corner into
            // an extreme; transforming only the min and max corners would undersize the box.
            for (int ox = 0; ox < 8; ox++)
            {
                Vector3 corner = new Vector3(
                    c.x + ((ox & 1) == 0 ? -e.x : e.x),
                    c.y + ((ox & 2) == 0 ? -e.y : e.y),
                    c.z + ((ox & 4) == 0 ? -e.z : e.z));
                Vector3 lc = worldToPivot.MultiplyPoint3x4(corner);
                if (!have) { bounds = new Bounds(lc, Vector3.zero); have = true; }
                else bounds.Encapsulate(lc);
            }
        }
        return have;
    }

    // --- renderer gathering ------------------------------------------------

    private static void CollectRenderers(Transform root, List<Renderer> outList)
    {
        // Passing false skips inactive objects, and disabled renderers are skipped below, so
        // hidden geometry supplies no points.
        MeshRenderer[] all = root.GetComponentsInChildren<MeshRenderer>(false);
        for (int i = 0; i < all.Length; i++)
        {
            MeshRenderer r = all[i];
            if (r == null) continue;
            if (!r.enabled) continue;
            // Each renderer walks its ancestor chain, which costs O(depth) per renderer.
            if (IsExcluded(r.transform, root)) continue;
            outList.Add(r);
        }
    }

    /// <summary>True for a name starting with "ExhaustSmoke".</summary>
    public static bool IsExhaustSmokeName(string name)
    {
        return name != null && name.StartsWith("ExhaustSmoke", StringComparison.Ordinal);
    }

    /// <summary>First emitter child of a component root, or null. Used where
    /// only the origin is needed (the old AABB path).</summary>
    public static Transform FindExhaustSmoke(Transform root)
    {
        if (root == null) return null;
        // Only direct children are searched; a deeper ExhaustSmoke object is excluded from
        // sampling but is not used as an outlet.
        for (int i = 0; i < root.childCount; i++)
        {
            Transform ch = root.GetChild(i);
            if (IsExhaustSmokeName(ch.name)) return ch;
        }
        return null;
    }

    /// <summary>True if <paramref name="t"/> or an ancestor up to
    /// <paramref name="root"/> must not supply surface points: smoke emitters,
    /// fragments, spinning parts and Exclude hints.</summary>
    private static bool IsExcluded(Transform t, Transform root)
    {
        for (Transform cur = t; cur != null; cur = cur.parent)
        {
            if (IsExhaustSmokeName(cur.name)) return true;
            if (cur.name == "DamageSmoke") return true;
            if (cur.name == "Fragments") return true;
            if (cur.GetComponent<SpinningPart>() != null) return true;
            DamageSurfaceHint hint = cur.GetComponent<DamageSurfaceHint>();
            if (hint != null && hint.kind == DamageSurfaceHint.Kind.Exclude) return true;
            // The walk stops at root, so names or hints above the part never exclude it.
            if (cur == root) break;
        }
        return false;
    }

    private static float ApproximateArea(Renderer r)
    {
        // The world AABB grows with rotation, so the same mesh can be weighted differently at
        // different orientations.
        Vector3 e = r.bounds.extents;
        // Surface area of the AABB. Deliberately an overestimate: it weights
        // renderers by bounding box, not by their true mesh area.
        return 8f * (e.x * e.y + e.y * e.z + e.z * e.x);
    }

    /// <summary>Sample one renderer into the part-local working list. Returns
    /// true if it had to fall back to AABB faces (missing/unreadable mesh).
    /// Every returned point is tagged with SurfaceRegion.Side; the Classify
    /// pass after this overwrites regions for joint/bottom/top hits.</summary>
    private static bool SampleRenderer(Renderer r, Matrix4x4 worldToPivot, int count)
    {
        MeshFilter mf = r.GetComponent<MeshFilter>();
        Mesh mesh = mf != null ? mf.sharedMesh : null;
        if (mesh == null || !mesh.isReadable)
        {
            if (mesh != null && !mesh.isReadable)
                Debug.LogWarning("[DamageSurface] Mesh '" + mesh.name + "' on '" + r.name + "' is not readable — damage effects will emit from its bounding box instead of its surface. Run EngineSim/Damage/Reimport Engine Models (Readable) to fix.");
            SampleBoundsBox(r, worldToPivot, count);
            return true;
        }

        // Renderer-local -> pivot: the mesh's own local space, transformed by
        // the renderer's world matrix, then by world->pivot.
        Matrix4x4 rendererToPivot = worldToPivot * r.localToWorldMatrix;
        // Normals need the inverse transpose.
        Matrix4x4 normalMatrix = rendererToPivot.inverse.transpose;

        Vector3[] verts = mesh.vertices;
        Vector3[] normals = mesh.normals;
        int[] tris = mesh.triangles;
        if (tris.Length < 3)
        {
            SampleBoundsBox(r, worldToPivot, count);
            return true;
        }

        // Normals whose count does not match the vertices are ignored, and face normals are used
        // instead.
        bool haveNormals = normals != null && normals.Length == verts.Length;
        int triCount = tris.Length / 3;

        // Area-weighted triangle pick: accumulate cumulative area, binary
        // search.
        float[] cdf = new float[triCount];
        float sum = 0f;
        // Triangle areas are taken in mesh-local space, so non-uniform renderer scale is not
        // reflected in the weighting.
        for (int t = 0; t < triCount; t++)
        {
            Vector3 a = verts[tris[t * 3]];
            Vector3 b = verts[tris[t * 3 + 1]];
            Vector3 c = verts[tris[t * 3 + 2]];
            sum += Vector3.Cross(b - a, c - a).magnitude * 0.5f;
            cdf[t] = sum;
        }
        if (sum <= 0f)
        {
            // Degenerate mesh: every triangle has zero area.
            SampleBoundsBox(r, worldToPivot, count);
            return true;
        }

        for (int i = 0; i < count; i++)
        {
            // Random.value can return exactly 1, which gives value == sum; UpperBound then returns
            // the last triangle, so the index stays in range.
            int t = UpperBound(cdf, UnityEngine.Random.value * sum);
            int ia = tris[t * 3];
            int ib = tris[t * 3 + 1];
            int ic = tris[t * 3 + 2];

            // Uniform barycentric sample.
            float u = UnityEngine.Random.value, v = UnityEngine.Random.value;
            // Folding the point back across the diagonal keeps it inside the triangle without
            // rejection sampling, so density stays uniform.
            if (u + v > 1f) { u = 1f - u; v = 1f - v; }
            float w = 1f - u - v;

            Vector3 posLocal = verts[ia] * w + verts[ib] * u + verts[ic] * v;
            Vector3 normLocal;
            if (haveNormals)
                normLocal = normals[ia] * w + normals[ib] * u + normals[ic] * v;
            else
                normLocal = Vector3.Cross(verts[ib] - verts[ia], verts[ic] - verts[ia]);

            _pos.Add(rendererToPivot.MultiplyPoint3x4(posLocal));
            Vector3 n = normalMatrix.MultiplyVector(normLocal);
            // A zero-length normal, from a degenerate triangle or normals that cancel out, is
            // replaced by up instead of being normalised to NaN.
            _nrm.Add(n.sqrMagnitude > 1e-8f ? n.normalized : Vector3.up);
            _reg.Add((byte)SurfaceRegion.Side);
        }
        return false;
    }

    /// <summary>Uniform sample of the six faces of a renderer's world AABB,
    /// transformed into pivot space. Face and u/v are chosen in world AABB
    /// coordinates; only the final position and normal go through the
    /// world->pivot transform.</summary>
    private static void SampleBoundsBox(Renderer r, Matrix4x4 worldToPivot, int count)
    {
        Bounds wb = r.bounds; // world AABB; approximate, but only a fallback.
        Vector3 c = wb.center;
        Vector3 e = wb.extents;
        for (int i = 0; i < count; i++)
        {
            // Each face gets an equal share of points regardless of its size.
            int face = UnityEngine.Random.Range(0, 6);
            float u = UnityEngine.Random.Range(-1f, 1f);
            float v = UnityEngine.Random.Range(-1f, 1f);
            Vector3 p, n;
            switch (face)
            {
                case 0: p = new Vector3(c.x + e.x, c.y + u * e.y, c.z + v * e.z); n = Vector3.right; break;
                case 1: p = new Vector3(c.x - e.x, c.y + u * e.y, c.z + v * e.z); n = Vector3.left; break;
                case 2: p = new Vector3(c.x + u * e.x, c.y + e.y, c.z + v * e.z); n = Vector3.up; break;
                case 3: p = new Vector3(c.x + u * e.x, c.y - e.y, c.z + v * e.z); n = Vector3.down; break;
                case 4: p = new Vector3(c.x + u * e.x, c.y + v * e.y, c.z + e.z); n = Vector3.forward; break;
                default: p = new Vector3(c.x + u * e.x, c.y + v * e.y, c.z - e.z); n = Vector3.back; break;
            }
            _pos.Add(worldToPivot.MultiplyPoint3x4(p));
            // MultiplyVector here has no inverse transpose, unlike the mesh path.
            _nrm.Add(worldToPivot.MultiplyVector(n).normalized);
            _reg.Add((byte)SurfaceRegion.Side);
        }
    }

    /// <summary>
    /// Returns the first index with cdf &gt;= value. Zero-area triangles repeat the previous cdf
    /// value, so they are never chosen unless value lands exactly on that total. cdf must not be
    /// empty; the tris.Length &lt; 3 check guarantees at least one entry.
    /// </summary>
    private static int UpperBound(float[] cdf, float value)
    {
        int lo = 0, hi = cdf.Length - 1;
        while (lo < hi)
        {
            int mid = (lo + hi) >> 1;
            if (cdf[mid] < value) lo = mid + 1; else hi = mid;
        }
        return lo;
    }

    // --- classification ----------------------------------------------------

    /// <summary>
    /// Tags every point in the working lists with a SurfaceRegion.
    /// Order matters: a joint sample on the top of the block (which can be
    /// common, e.g. the intake's bottom face resting on the head's top) is a
    /// joint, not a Top cap — the flame belongs on the seam, not over it.
    /// </summary>
    private static void Classify(Bounds b, Dictionary<string, Bounds> neighbours)
    {
        // With cloud min y 0 and height 0.4, bottomY = 0.06, so only down-facing points in the
        // lowest 6cm count as Bottom.
        float bottomY = b.min.y + b.size.y * BottomFraction;
        float seamSq = SeamDistance_m * SeamDistance_m;

        for (int i = 0; i < _pos.Count; i++)
        {
            Vector3 p = _pos[i];
            Vector3 n = _nrm[i];
            byte region = (byte)SurfaceRegion.Side;

            // 1. Seam: neighbour bounds within tolerance, in dictionary
            //    iteration order. First hit wins.
            if (neighbours != null)
            {
                foreach (KeyValuePair<string, Bounds> kv in neighbours)
                {
                    // Neighbour bounds must already be in this part's pivot-local space, because
                    // the points are. Bounds.SqrDistance is 0 inside the box, so points buried in
                    // a neighbour also count.
                    if (kv.Value.SqrDistance(p) > seamSq) continue;
                    SurfaceRegion seam = SeamRegionFor(kv.Key);
                    // An unrecognised key does not stop the search; a later known neighbour can
                    // still claim the point.
                    if (seam == SurfaceRegion.Side) continue; // unknown key
                    region = (byte)seam;
                    break;
                }
            }

            // 2. Bottom: faces down AND is near the bottom. The height test
            //    keeps downward-facing faces higher up out of this set.
            if (region == (byte)SurfaceRegion.Side
                && n.y < -FacingThreshold && p.y <= bottomY)
            {
                region = (byte)SurfaceRegion.Bottom;
            }

            // 3. Top: faces up. Lower priority than seam.
            else if (region == (byte)SurfaceRegion.Side && n.y > FacingThreshold)
            {
                region = (byte)SurfaceRegion.Top;
            }

            _reg[i] = region;
        }
    }

    /// <summary>Which SurfaceRegion a neighbour key corresponds to. Keys are
    /// lower-case; anything else (brake, clutch, starter, or a typo) is
    /// <see cref="SurfaceRegion.Side"/> and <see cref="Classify"/> leaves it
    /// alone.</summary>
    public static SurfaceRegion SeamRegionFor(string neighbourKey)
    {
        switch (neighbourKey)
        {
            case "block":    return SurfaceRegion.SeamToBlock;
            case "head":     return SurfaceRegion.SeamToHead;
            case "intake":   return SurfaceRegion.SeamToIntake;
            case "exhaust":  return SurfaceRegion.SeamToExhaust;
            case "gearbox":  return SurfaceRegion.SeamToGearbox;
            default:         return SurfaceRegion.Side;
        }
    }

    private static void ApplyHints(Transform root, Matrix4x4 worldToPivot)
    {
        // Passing true includes hints on inactive objects.
        DamageSurfaceHint[] hints = root.GetComponentsInChildren<DamageSurfaceHint>(true);
        if (hints.Length == 0) return;

        for (int h = 0; h < hints.Length; h++)
        {
            DamageSurfaceHint hint = hints[h];
            if (hint.kind != DamageSurfaceHint.Kind.Seam
                && hint.kind != DamageSurfaceHint.Kind.Drip) continue;

            // A Seam hint with an unrecognised neighbourKey maps to Side and so resets every point
            // in its radius to Side.
            SurfaceRegion region = (hint.kind == DamageSurfaceHint.Kind.Drip)
                ? SurfaceRegion.Bottom
                : SeamRegionFor(hint.neighbourKey);

            Vector3 center = worldToPivot.MultiplyPoint3x4(hint.transform.position);
            // r now holds the squared radius, for comparison with sqrMagnitude.
            float r = Mathf.Max(0.005f, hint.radius_m); r *= r;

            for (int i = 0; i < _pos.Count; i++)
            {
                if ((_pos[i] - center).sqrMagnitude > r) continue;
                _reg[i] = (byte)region;
            }
        }
    }

    /// <summary>Pack the working lists into a cloud sorted by region, with
    /// per-region counts and start indices computed once (O(R)) rather than
    /// counted on every query.</summary>
    private static void SortByRegion(SurfacePointCloud cloud)
    {
        int total = _pos.Count;
        // The count must match the region arrays on SurfacePointCloud, and every SurfaceRegion
        // value must be below 8, or the indexing below goes out of range.
        int regions = 8;

        // This relies on a fresh cloud with zeroed counts; running it twice on the same cloud
        // would double them.
        for (int i = 0; i < total; i++) cloud.regionCount[_reg[i]]++;
        int running = 0;
        for (int r = 0; r < regions; r++)
        {
            cloud.regionStart[r] = running;
            running += cloud.regionCount[r];
        }

        Vector3[] sortedPos = new Vector3[total];
        Vector3[] sortedNrm = new Vector3[total];
        int[] fill = new int[regions];
        // A counting sort, O(n), which keeps the original order within each region.
        for (int i = 0; i < total; i++)
        {
            int r = _reg[i];
            int dst = cloud.regionStart[r] + fill[r]++;
            sortedPos[dst] = _pos[i];
            sortedNrm[dst] = _nrm[i];
        }

        cloud.positions = sortedPos;
        cloud.normals = sortedNrm;
    }

    /// <summary>
    /// Resolve <see cref="SurfacePointCloud.outletPos"/>.
    /// Precedence: authored <c>DamageSurfaceHint.Kind.Outlet</c> →
    /// an existing <c>ExhaustSmoke*</c> child (the imported emitter) →
    /// farthest point from head centre (else bounds centre).
    /// </summary>
    private static void ResolveOutlet(SurfacePointCloud cloud, Transform root,
                                      Matrix4x4 worldToPivot,
                                      Dictionary<string, Bounds> neighbours)
    {
        // The first Outlet hint in hierarchy order wins, including one on an inactive object.
        DamageSurfaceHint[] hints = root.GetComponentsInChildren<DamageSurfaceHint>(true);
        for (int h = 0; h < hints.Length; h++)
        {
            if (hints[h].kind != DamageSurfaceHint.Kind.Outlet) continue;
            cloud.outletPos = worldToPivot.MultiplyPoint3x4(hints[h].transform.position);
            cloud.outletDir = worldToPivot.MultiplyVector(hints[h].transform.forward).normalized;
            cloud.hasOutlet = true;
            return;
        }

        Transform smoke = FindExhaustSmoke(root);
        if (smoke != null)
        {
            cloud.outletPos = worldToPivot.MultiplyPoint3x4(smoke.position);
            // The emitter's own shape rotation is used rather than its transform forward, so smoke
            // follows the direction the particles were set up to leave in.
            cloud.outletDir = worldToPivot.MultiplyVector(
                AuthoredEmitDirection(smoke)).normalized;
            cloud.hasOutlet = true;
            return;
        }

        if (cloud.positions.Length == 0) return;

        // Anchor to the head when known: exhaust pipes attach downstream of
        // the cylinder head, so the head's bounds centre is a better pivot
        // than the cloud's own centre.
        Vector3 anchor = cloud.bounds.center;
        Bounds headB;
        if (neighbours != null && neighbours.TryGetValue("head", out headB))
            anchor = headB.center;

        // Starting at -1 lets even a zero distance replace it, so bestIdx always names a real
        // point.
        float bestSq = -1f;
        int bestIdx = 0;
        for (int i = 0; i < cloud.positions.Length; i++)
        {
            float d = (cloud.positions[i] - anchor).sqrMagnitude;
            if (d > bestSq) { bestSq = d; bestIdx = i; }
        }
        Vector3 dir = cloud.positions[bestIdx] - anchor;
        if (dir.sqrMagnitude < 1e-6f) dir = Vector3.forward;

        cloud.outletPos = cloud.positions[bestIdx];
        // The outward direction from the anchor is blended with the surface normal, so the plume
        // leaves the surface instead of running along it. The blend needs both to be unit length.
        cloud.outletDir = (dir.normalized + cloud.normals[bestIdx]).normalized;
        cloud.hasOutlet = true;
    }

    /// <summary>World direction an emitter points along: its local +Z,
    /// rotated by the particle shape module's rotation when that module is
    /// enabled. Falls back to the transform's forward.</summary>
    public static Vector3 AuthoredEmitDirection(Transform emitter)
    {
        Vector3 local = Vector3.forward;
        ParticleSystem ps = emitter.GetComponent<ParticleSystem>();
        if (ps != null)
        {
            ParticleSystem.ShapeModule shape = ps.shape;
            if (shape.enabled)
                local = Quaternion.Euler(shape.rotation) * Vector3.forward;
        }

        Vector3 w = emitter.TransformDirection(local);
        // A zero-scale transform collapses the direction, so forward is used in its place.
        return w.sqrMagnitude > 1e-8f ? w.normalized : emitter.forward;
    }

    /// <summary>Hotspot positions keyed by component key. Every Transform
    /// under the root whose name starts with "FX_" supplies the rest of its
    /// name as the key. Each <see cref="DamageSurfaceHint"/> of kind Hotspot
    /// also supplies one, keyed by its "FX_" name or else by its
    /// <c>neighbourKey</c>.</summary>
    private static Dictionary<string, Vector3> CollectAuthoredAnchors(
        Transform root, Matrix4x4 worldToPivot)
    {
        Dictionary<string, Vector3> result = null;
        Transform[] all = root.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < all.Length; i++)
        {
            string name = all[i].name;
            if (!name.StartsWith("FX_", StringComparison.Ordinal)) continue;
            // A bare "FX_" has no key and is skipped.
            if (name.Length <= 3) continue;
            // Keys are lower-cased, and a repeated key keeps the last position in hierarchy order.
            string key = name.Substring(3).ToLowerInvariant();
            if (result == null) result = new Dictionary<string, Vector3>();
            result[key] = worldToPivot.MultiplyPoint3x4(all[i].position);
        }

        // Hint anchors are written after name anchors, so a Hotspot hint overrides an "FX_" object
        // with the same key. The neighbourKey fallback is not lower-cased.
        DamageSurfaceHint[] hints = root.GetComponentsInChildren<DamageSurfaceHint>(true);
        for (int i = 0; i < hints.Length; i++)
        {
            if (hints[i].kind != DamageSurfaceHint.Kind.Hotspot) continue;
            string key = hints[i].name.StartsWith("FX_", StringComparison.Ordinal)
                ? hints[i].name.Substring(3).ToLowerInvariant()
                : hints[i].neighbourKey;
            if (result == null) result = new Dictionary<string, Vector3>();
            result[key] = worldToPivot.MultiplyPoint3x4(hints[i].transform.position);
        }

        // Null, not empty, when nothing was authored; readers must null-check.
        return result;
    }
}
