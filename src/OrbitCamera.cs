using UnityEngine;

/// <summary>
/// Orbits the camera around a target with right-click drag and mouse scroll zoom.
///
/// Geometry/machinery clipping is handled here rather than with physics colliders. The occluders
/// are given as plain Transforms and tested as oriented boxes sized from their renderer bounds,
/// so no scene prep is needed, and child parts are walked down automatically.
///
/// Attach to the camera GameObject and assign the OrbitTarget inspector field.
/// </summary>
public class OrbitCamera : MonoBehaviour
{
    public enum BlockerResponse
    {
        /// <summary>
        /// Obstacles are solid walls: the camera holds its distance and slides around
        /// the outside of them. Nothing ever moves toward the pivot.
        /// </summary>
        SlideAround,

        /// <summary>
        /// Classic third-person occlusion: the camera dives toward the pivot to get
        /// clear of an obstacle, then pulls back out when there is room again.
        /// </summary>
        PullIn,
    }

    [Header("Target")]
    [SerializeField] public Transform orbitTarget;

    [Header("Orbit Settings")]
    [SerializeField] private float mouseSensitivity = 0.25f;
    [SerializeField] private float scrollSensitivity = 0.5f;
    [SerializeField] private float pitchMin = -25f; // slightly below horizon
    [SerializeField] private float pitchMax = 75f;
    [SerializeField] private float distanceMin = 0.5f;
    [SerializeField] private float distanceMax = 5f;

    [Header("Clipping Avoidance")]
    [Tooltip("Stop the camera from passing through the listed blockers.")]
    [SerializeField] private bool avoidClipping = true;
    [Tooltip("SlideAround: blockers are solid walls, the camera goes around the outside of them. " +
             "PullIn: classic third-person occlusion, the camera dives toward the pivot instead.")]
    [SerializeField] private BlockerResponse response = BlockerResponse.SlideAround;
    [Tooltip("Optional: also block against real physics colliders on these layers. " +
             "Leave as Nothing if the scene has no colliders.")]
    [SerializeField] private LayerMask blockerLayers = 0;
    [Tooltip("Thickness of the probe. Should be at least the camera's near-plane corner radius " +
             "so geometry never pokes through the near plane.")]
    [SerializeField] private float collisionRadius = 0.15f;
    [Tooltip("Grow the probe automatically so it always covers the near-plane corners. " +
             "With a 0.3 near clip at 60° FOV that is ~0.46 m, so lower the camera's near clip " +
             "(0.05 is plenty) if the camera keeps too much clearance.")]
    [SerializeField] private bool matchNearPlane = true;
    [Tooltip("Extra gap kept between the camera and the blocking surface.")]
    [SerializeField] private float collisionPadding = 0.05f;
    [Tooltip("Objects the camera must not pass through (dyno, radiator, walls...). " +
             "Renderer bounds are used, so no colliders are needed. Children are included.")]
    [SerializeField] private Transform[] blockers;
    [Tooltip("Smooths the collision correction so the camera doesn't pop when it slips past a " +
             "box corner. Keep small — the camera can clip for this long.")]
    [SerializeField] private float correctionSmoothTime = 0.06f;

    [Header("Pull In Response Only")]
    [Tooltip("Closest the camera may be pulled to the pivot when squeezed.")]
    [SerializeField] private float collisionDistanceMin = 0.25f;
    [Tooltip("How fast the camera returns to the desired distance once clear (m/s). " +
             "Pulling in is always instant.")]
    [SerializeField] private float returnSpeed = 4f;

    private float _yaw;
    private float _pitch;
    private float _distance;
    private float _appliedDistance;
    private bool _isOrbiting;

    // The occluders as oriented boxes around whatever mesh they render. Bounds are local,
    // so an assembly can move or rotate without this going stale.
    private struct BlockerBox
    {
        public Transform t;
        public Vector3 center;
        public Vector3 extents;
    }

    private readonly System.Collections.Generic.List<BlockerBox> _boxes = new System.Collections.Generic.List<BlockerBox>();
    private static readonly Collider[] _overlapBuffer = new Collider[8];

    private Vector3 _correction;
    private Vector3 _correctionVel;
    private Camera _camera;

    /// <summary>Effective probe radius, including the near-plane match if requested.</summary>
    private float ProbeRadius
    {
        get
        {
            float r = collisionRadius;
            if (matchNearPlane)
            {
                if (_camera == null) _camera = GetComponent<Camera>();
                if (_camera != null && !_camera.orthographic)
                {
                    // Corners of the near plane, measured from the eye on the axis.
                    float n = _camera.nearClipPlane;
                    float half = n * Mathf.Tan(_camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
                    float halfW = half * _camera.aspect;
                    // Distance from the eye to a near-plane corner: for a 0.3 near clip at 60° FOV
                    // and 16:9, half ≈ 0.173, halfW ≈ 0.308, corner ≈ 0.46.
                    float corner = Mathf.Sqrt(n * n + half * half + halfW * halfW);
                    if (corner > r) r = corner;
                }
            }
            // Padding is added after the near-plane match so it is always kept on top of whichever
            // radius wins.
            return r + collisionPadding;
        }
    }

    private void Start()
    {
        if (orbitTarget == null) return;
        Vector3 offset = transform.position - orbitTarget.position;
        _distance = offset.magnitude;
        // Seed yaw/pitch from however the camera is already placed, so the first
        // frame doesn't snap to a different angle.
        _pitch = Mathf.Asin(Mathf.Clamp(offset.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
        // Atan2 of the negated offset gives the yaw whose backward vector points from pivot to
        // camera, matching the Euler(pitch, yaw) * back used when positioning.
        _yaw = Mathf.Atan2(-offset.x, -offset.z) * Mathf.Rad2Deg;
        _appliedDistance = _distance;
        CacheBlockers();
        UpdateCameraPosition();
    }

    private void Update()
    {
        if (orbitTarget == null) return;

        // Releasing the button off-screen or after a focus loss would otherwise
        // leave the camera stuck in orbit mode.
        if (_isOrbiting && !Input.GetMouseButton(1)) _isOrbiting = false;

        // Scroll wheel zooms
        float scroll = Input.GetAxis("Mouse ScrollWheel");
        if (scroll != 0f)
        {
            // The wheel axis reports small fractions per notch, so the factor of 10 turns one
            // notch into about half a metre at the default scroll sensitivity of 0.5; the clamp
            // keeps the distance within [distanceMin, distanceMax].
            _distance -= scroll * scrollSensitivity * 10f;
            _distance = Mathf.Clamp(_distance, distanceMin, distanceMax);
        }

        // Right-click hold orbits — only while the button is physically held.
        if (_isOrbiting)
        {
            // The global setting is floored at 0.05 so a zero or negative value cannot freeze or
            // reverse the orbit.
            float sens = mouseSensitivity * Mathf.Max(0.05f, GameSettings.MouseSensitivity);
            float ySign = GameSettings.InvertY ? -1f : 1f;
            _yaw += Input.GetAxis("Mouse X") * sens * 100f * Time.deltaTime;
            // Subtracted so that moving the mouse up tilts the view down onto the target; InvertY
            // flips that sign.
            _pitch -= Input.GetAxis("Mouse Y") * sens * ySign * 100f * Time.deltaTime;
            _pitch = Mathf.Clamp(_pitch, pitchMin, pitchMax);
        }

        UpdateCameraPosition();
    }

    private void UpdateCameraPosition()
    {
        Vector3 direction = Quaternion.Euler(_pitch, _yaw, 0f) * Vector3.back;
        Vector3 pivot = orbitTarget.position;
        Vector3 position;

        if (!avoidClipping)
        {
            _appliedDistance = _distance;
            _correction = Vector3.zero;
            position = pivot + direction * _distance;
        }
        else if (response == BlockerResponse.PullIn)
        {
            // Classic occlusion: stand the camera down toward the pivot until it gets
            // clear of the obstacle, then let it ease back out when there is room.
            _correction = Vector3.zero;
            float safe = ResolveDistance(pivot, direction, _distance);
            // Moving closer happens the same frame so geometry never sits between pivot and
            // camera; only the way back out is rate-limited.
            if (safe < _appliedDistance)
                _appliedDistance = safe; // pull in instantly
            else
                _appliedDistance = Mathf.MoveTowards(_appliedDistance, safe, returnSpeed * Time.deltaTime);
            position = pivot + direction * _appliedDistance;
        }
        else
        {
            // Wall response: hold the desired distance at all times. A surface is pushed out
            // when the search point sits inside it, and excursions are smoothed so the camera
            // glides over corners instead of snapping as it clears them.
            _appliedDistance = _distance;
            Vector3 point = pivot + direction * _distance;
            Vector3 target = ResolvePosition(point) - point;
            // With a zero smooth time the raw push-out is used directly, which can pop at box
            // corners.
            _correction = correctionSmoothTime > 0f
                ? Vector3.SmoothDamp(_correction, target, ref _correctionVel, correctionSmoothTime)
                : target;
            // The smoothed value lags behind, which could leave the camera parked inside a
            // wall, so the eased point is pushed out once more before it is used.
            position = ResolvePosition(point + _correction);
            // Storing the post-resolve offset keeps the next frame's smoothing starting from where
            // the camera really ended up.
            _correction = position - point;
        }

        transform.position = position;
        transform.LookAt(pivot, Vector3.up);
    }

    /// <summary>
    /// Pushes a space point out of every blocker the probe sphere overlaps — the boxes
    /// first, then the optional physics layers. No direction is assumed: the point leaves
    /// along whatever face it is closest to, so it ends up on the box boundary wherever it
    /// approached from.
    /// </summary>
    private Vector3 ResolvePosition(Vector3 point)
    {
        float r = ProbeRadius;
        // Pushing out of one box can move the point into another, so passes repeat until nothing
        // moves, capped at four to bound the cost per frame.
        for (int pass = 0; pass < 4; pass++)
        {
            bool moved = false;
            for (int i = 0; i < _boxes.Count; i++)
            {
                if (_boxes[i].t == null) continue;
                if (PushOutOfBox(_boxes[i], r, ref point)) moved = true;
            }
            // Optional physics colliders are pushed out of too, so the camera goes around
            // them just like a declared mesh.
            if (blockerLayers.value != 0 && PushOutOfColliders(r, ref point)) moved = true;
            if (!moved) break;
        }
        return point;
    }

    /// <summary>
    /// Public hook for geometry that does not exist yet when the camera starts. Re-walks every
    /// blocker Transform and rebuilds the cached boxes from whatever renderers are live now.
    /// </summary>
    public void RefreshBlockers()
    {
        CacheBlockers();
    }

    private static bool PushOutOfBox(BlockerBox box, float radius, ref Vector3 point)
    {
        Transform t = box.t;
        Vector3 local = t.worldToLocalMatrix.MultiplyPoint3x4(point);
        // Scale is folded in (as in RayBoxDistance) so the object may be squashed or stretched.
        Vector3 ls = t.lossyScale;
        // Scale is floored at 1e-5 so a zero-scaled axis cannot divide the radius by zero.
        float sx = Mathf.Max(1e-5f, Mathf.Abs(ls.x));
        float sy = Mathf.Max(1e-5f, Mathf.Abs(ls.y));
        float sz = Mathf.Max(1e-5f, Mathf.Abs(ls.z));
        // The radius is expressed in local units per axis so the probe stays a world-size margin
        // on a non-uniformly scaled box.
        Vector3 half = box.extents + new Vector3(radius / sx, radius / sy, radius / sz);

        Vector3 rel = local - box.center;
        float ox = (half.x - Mathf.Abs(rel.x)) * sx; // overlaps, measured in world units
        if (ox <= 0f) return false;
        float oy = (half.y - Mathf.Abs(rel.y)) * sy;
        if (oy <= 0f) return false;
        float oz = (half.z - Mathf.Abs(rel.z)) * sz;
        if (oz <= 0f) return false;

        // The axis with the smallest world-unit overlap is the cheapest exit, so the point leaves
        // by the nearest face.
        int axis = (ox < oy) ? ((ox < oz) ? 0 : 2) : ((oy < oz) ? 1 : 2);
        // A point exactly on the centre plane is sent to the positive side.
        float sign = rel[axis] >= 0f ? 1f : -1f;
        local[axis] = box.center[axis] + sign * half[axis];
        point = t.localToWorldMatrix.MultiplyPoint3x4(local);
        return true;
    }

    private bool PushOutOfColliders(float radius, ref Vector3 point)
    {
        // The buffer holds eight results; any further overlaps in the same pass are not seen.
        int n = Physics.OverlapSphereNonAlloc(point, radius, _overlapBuffer, blockerLayers,
            QueryTriggerInteraction.Ignore);
        bool pushed = false;
        for (int i = 0; i < n; i++)
        {
            Collider c = _overlapBuffer[i];
            if (c == null) continue;
            Vector3 closest = c.ClosestPoint(point);
            Vector3 delta = point - closest;
            float d = delta.magnitude;
            if (d > 1e-4f)
            {
                // Colliders whose surface is already at least one radius away are left alone even
                // though the sphere query returned them.
                if (d >= radius) continue;
                // Moves the point along the surface normal direction until it is exactly one probe
                // radius from the closest surface point.
                point = closest + delta * (radius / d);
            }
            else
            {
                // Point is deep inside (ClosestPoint returned it unchanged) — push it out along
                // the centre-to-point direction, past the radius of the collider's bounds.
                Vector3 outward = point - c.bounds.center;
                // When the point coincides with the bounds centre there is no direction to push
                // along, so straight up is used.
                if (outward.sqrMagnitude < 1e-8f) outward = Vector3.up;
                point = c.bounds.center + outward.normalized * (c.bounds.extents.magnitude + radius);
            }
            pushed = true;
        }
        return pushed;
    }

    /// <summary>
    /// Smallest distance along dir (<= desired) at which a sphere of the collision radius
    /// centred on the camera would first encounter geometry, floored at collisionDistanceMin.
    /// </summary>
    private float ResolveDistance(Vector3 pivot, Vector3 dir, float desired)
    {
        float nearest = desired;
        float r = ProbeRadius;
        // Boxes first, then the optional physics layers.
        for (int i = 0; i < _boxes.Count; i++)
        {
            BlockerBox b = _boxes[i];
            if (b.t == null) continue;
            if (!RayBoxDistance(b, pivot, dir, nearest, r, out float d)) continue;
            if (d < nearest) nearest = d;
        }
        // The cast length is the nearest box hit so far, so a collider is only reported if it is
        // closer than every box.
        if (blockerLayers.value != 0 && Physics.SphereCast(pivot, r, dir, out RaycastHit hit,
                                                            nearest, blockerLayers, QueryTriggerInteraction.Ignore))
        {
            nearest = Mathf.Min(nearest, hit.distance);
        }
        // No hit closer than the desired distance means the full distance is used without the
        // minimum floor.
        if (nearest >= desired) return desired;
        // Hits closer than collisionDistanceMin still leave the camera at that minimum, so it may
        // sit inside a very near obstacle.
        return Mathf.Clamp(nearest, collisionDistanceMin, desired);
    }

    /// <summary>
    /// Distance along a world-space ray at which it first enters a world-space box (slab
    /// method, run in the box's own space). A zero-length direction over an axis simply
    /// checks that the origin's coordinate sits inside the slab. maxDistance is inclusive
    /// so a surface exactly at the current distance still counts as a hit.
    /// </summary>
    private static bool RayBoxDistance(BlockerBox box, Vector3 origin, Vector3 dir,
                                       float maxDistance, float radius, out float distance)
    {
        distance = 0f;
        Transform t = box.t;
        Matrix4x4 world2Local = t.worldToLocalMatrix;
        Vector3 lo = world2Local.MultiplyPoint3x4(origin);
        Vector3 ld = world2Local.MultiplyVector(dir);

        // Scale is folded in rather than required to be unit, so a squashed or stretched
        // occluder still blocks at its real world size.
        Vector3 ls = t.lossyScale;
        Vector3 grow = new Vector3(radius / Mathf.Max(1e-5f, Mathf.Abs(ls.x)),
                                   radius / Mathf.Max(1e-5f, Mathf.Abs(ls.y)),
                                   radius / Mathf.Max(1e-5f, Mathf.Abs(ls.z)));
        Vector3 boxMin = (box.center - box.extents) - grow;
        Vector3 boxMax = (box.center + box.extents) + grow;

        float t0 = 0f;
        float t1 = maxDistance;
        for (int axis = 0; axis < 3; axis++)
        {
            float d = ld[axis];
            if (Mathf.Abs(d) < 1e-8f)
            {
                // Ray is parallel to this slab: a miss unless the origin is inside it.
                if (lo[axis] < boxMin[axis] || lo[axis] > boxMax[axis]) return false;
                continue;
            }
            float inv = 1f / d;
            float ta = (boxMin[axis] - lo[axis]) * inv;
            float tb = (boxMax[axis] - lo[axis]) * inv;
            // Swapping makes ta the entry and tb the exit for rays travelling in the negative
            // direction of this axis.
            if (ta > tb) { float tmp = ta; ta = tb; tb = tmp; }
            if (ta > t0) t0 = ta;
            if (tb < t1) t1 = tb;
            // An empty interval means the ray leaves one slab before entering another, so the box
            // is missed within maxDistance.
            if (t0 > t1) return false;
        }
        // The local ray is the world ray mapped through the same matrix, so its parameter
        // equals the world hit distance along the unit world direction.
        distance = t0;
        return true;
    }

    private void CacheBlockers()
    {
        _boxes.Clear();
        if (blockers == null) return;
        foreach (Transform root in blockers)
        {
            if (root == null) continue;
            // Inactive children are skipped, so parts enabled later need RefreshBlockers to start
            // blocking.
            Renderer[] rs = root.GetComponentsInChildren<Renderer>(includeInactive: false);
            for (int i = 0; i < rs.Length; i++)
            {
                Renderer r = rs[i];
                // Labels, particles and trails carry bounds but occupy nothing worth blocking on.
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                Bounds b = r.localBounds;
                // Renderers with empty bounds would add a degenerate box that can never be
                // overlapped.
                if (b.extents.sqrMagnitude <= 0f) continue;
                // Stored against the renderer's own transform, since localBounds are in that
                // transform's space.
                _boxes.Add(new BlockerBox { t = r.transform, center = b.center, extents = b.extents });
            }
        }
    }

    /// <summary>Live-toggle the mouse-look drag (e.g. while a panel is open).</summary>
    public void StartOrbit() => _isOrbiting = true;
    public void StopOrbit()  => _isOrbiting = false;
}
