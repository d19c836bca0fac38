/*
 * Ctrl+Shift+Alt+M toggles a free-fly camera, and Escape leaves it. Enter saves the camera pose
 * and cursor state, disables the orbit rig and hides every visible UIDocument root; Exit restores
 * each of these. While active, Update runs HandleLook and then HandleMovement on unscaled time.
 * Look eases toward a mouse-set target angle while the right button is held, and movement eases
 * toward a key-commanded velocity, kept within a sphere around the orbit target.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

[DisallowMultipleComponent]
public class FreeCameraController : MonoBehaviour
{
    /// <summary>
    /// Static, so it is shared by every instance; Enter sets it last and Exit clears it first.
    /// </summary>
    public static bool IsActive { get; private set; }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() => IsActive = false;

    [Header("References")]
    [Tooltip("Orbit rig to suspend while flying. Found automatically when left empty.")]
    [SerializeField] private OrbitCamera orbitCamera;
    [Tooltip("Transform to fly. Defaults to this object's transform.")]
    [SerializeField] private Transform cameraTransform;

    [Header("Look")]
    [SerializeField] private float lookSensitivity = 3.0f;
    [Tooltip("Higher = snappier aim. The look lands on the same angle either way, it just gets there sooner.")]
    [SerializeField] private float lookSmoothing = 22f;
    [SerializeField] private float pitchMin = -89f;
    [SerializeField] private float pitchMax = 89f;

    [Header("Movement")]
    [Tooltip("Base fly speed in m/s. The engine bay is only a couple of metres across, so keep this small.")]
    [SerializeField] private float moveSpeed = 1.2f;
    [SerializeField] private float moveSpeedMin = 0.15f;
    [SerializeField] private float moveSpeedMax = 12f;
    [SerializeField] private float boostMultiplier = 4f;
    [SerializeField] private float slowMultiplier = 0.25f;
    [Tooltip("Seconds to reach the commanded velocity. This is what makes the fly feel smooth.")]
    [SerializeField] private float accelerationTime = 0.14f;
    [SerializeField] private float scrollSpeedStep = 0.3f; // fraction per wheel notch

    [Header("Bounds")]
    [Tooltip("Furthest the camera may drift from the orbit pivot, so the engine is never lost.")]
    [SerializeField] private float maxRangeFromPivot = 25f;

    private float _yaw, _pitch;
    /// <summary>
    /// Mouse input changes only these targets; _yaw and _pitch ease toward them in HandleLook.
    /// </summary>
    private float _targetYaw, _targetPitch;   // where the mouse asked the camera to look
    private Vector3 _velocity;
    private Vector3 _velocityRef;             // SmoothDamp state
    private float _speed;
    private bool _looking;                     // right mouse held

    /// <summary>
    /// The cursor and pose snapshot taken by Enter. Exit restores it, and HandleLook uses it to
    /// restore the cursor when the right button is released.
    /// </summary>
    private bool _orbitWasEnabled;
    private Vector3 _savedPosition;
    private Quaternion _savedRotation;
    private CursorLockMode _savedCursorLock;
    private bool _savedCursorVisible;

    /// <summary>
    /// Holds only the roots this component hid, so ShowUI never reveals roots that were already
    /// hidden.
    /// </summary>
    private readonly List<VisualElement> _hiddenRoots = new List<VisualElement>();

    // --- public -----------------------------------------------------------
    public static FreeCameraController EnsureExists(OrbitCamera orbit)
    {
        // Inactive controllers count too. Otherwise one is added to the orbit rig's object, or
        // else to the main camera's; with neither, the result is null.
        var existing = FindFirstObjectByType<FreeCameraController>(FindObjectsInactive.Include);
        if (existing != null) return existing;

        GameObject host = orbit != null ? orbit.gameObject :
                          Camera.main != null ? Camera.main.gameObject : null;
        if (host == null) return null;

        var ctrl = host.AddComponent<FreeCameraController>();
        if (orbit != null) ctrl.orbitCamera = orbit;
        return ctrl;
    }

    // --- unity ------------------------------------------------------------
    void Awake()
    {
        if (cameraTransform == null) cameraTransform = transform;
        if (orbitCamera == null) orbitCamera = GetComponent<OrbitCamera>();
        if (orbitCamera == null) orbitCamera = FindFirstObjectByType<OrbitCamera>();
        _speed = moveSpeed;
    }

    void OnDisable()
    {
        // Disabling the component mid-flight still restores the camera, cursor, UI and orbit rig.
        if (IsActive) Exit();
    }

    void Update()
    {
        // Each flag is true when either the left or the right key is held.
        bool bothCtrls  = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        bool bothShifts = Input.GetKey(KeyCode.LeftShift)   || Input.GetKey(KeyCode.RightShift);
        bool bothAlts   = Input.GetKey(KeyCode.LeftAlt)     || Input.GetKey(KeyCode.RightAlt);

        // Only the combo toggles — no bare M anywhere, or the shortcut fires while you're just playing.
        if (bothCtrls && bothShifts && bothAlts && Input.GetKeyDown(KeyCode.M))
        {
            if (IsActive) Exit(); else Enter();
            // The toggle frame does no look or movement, so the held Ctrl and Shift don't leak
            // into speed changes.
            return;
        }

        if (!IsActive) return;

        if (Input.GetKeyDown(KeyCode.Escape)) { Exit(); return; }

        // unscaledDeltaTime: engine bay slow-mo must not turn the camera into a treacle.
        float dt = Time.unscaledDeltaTime;
        HandleLook(dt);
        HandleMovement(dt, bothShifts, bothCtrls);
    }

    // --- enter / exit -----------------------------------------------------
    private void Enter()
    {
        if (cameraTransform == null) cameraTransform = transform;

        _savedPosition = cameraTransform.position;
        _savedRotation = cameraTransform.rotation;

        Vector3 euler = cameraTransform.rotation.eulerAngles;
        _targetYaw = _yaw = euler.y;
        // Euler x comes back in 0..360: 350 becomes −10, and 30 stays 30, so the ±89 clamp works
        // on a signed angle.
        float raw = euler.x > 180f ? euler.x - 360f : euler.x;
        _targetPitch = _pitch = Mathf.Clamp(raw, pitchMin, pitchMax);
        _velocity = Vector3.zero;
        _velocityRef = Vector3.zero;
        // Speed resets on each entry, so scroll-wheel changes last only one session.
        _speed = Mathf.Clamp(moveSpeed, moveSpeedMin, moveSpeedMax);
        _looking = false;

        if (orbitCamera != null)
        {
            _orbitWasEnabled = orbitCamera.enabled;
            orbitCamera.StopOrbit(); // freeze smoothing so the orbit doesn't yank the camera back this frame
            orbitCamera.enabled = false;
        }

        _savedCursorLock = Cursor.lockState;
        _savedCursorVisible = Cursor.visible;

        HideUI();
        IsActive = true;
        // Cursor stays free until right-drag — locking on entry would block picking a panel to dismiss it.
    }

    private void Exit()
    {
        IsActive = false;
        ShowUI();

        Cursor.lockState = _savedCursorLock;
        Cursor.visible = _savedCursorVisible;
        _looking = false;

        if (cameraTransform != null)
        {
            // The saved pose comes back, so flying never leaves the orbit view displaced.
            cameraTransform.position = _savedPosition;
            cameraTransform.rotation = _savedRotation;
        }

        // The rig is re-enabled only if it was enabled before entry.
        if (orbitCamera != null && _orbitWasEnabled)
            orbitCamera.enabled = true;
    }

    // --- look -------------------------------------------------------------
    private void HandleLook(float dt)
    {
        if (Input.GetMouseButtonDown(1))
        {
            _looking = true;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }
        else if (_looking && !Input.GetMouseButton(1))
        {
            _looking = false;
            Cursor.lockState = _savedCursorLock;
            Cursor.visible = _savedCursorVisible;
        }

        if (_looking)
        {
            // The floor of 0.05 keeps some look response even when the settings sensitivity is
            // zero.
            float sens = lookSensitivity * Mathf.Max(0.05f, GameSettings.MouseSensitivity);
            float dx = Input.GetAxisRaw("Mouse X") * sens;
            float dy = Input.GetAxisRaw("Mouse Y") * sens * (GameSettings.InvertY ? -1f : 1f);
            _targetYaw += dx;
            // Subtracting dy makes upward mouse motion lower Euler x, which tilts the view up;
            // clamping the target keeps pitch within the limits.
            _targetPitch = Mathf.Clamp(_targetPitch - dy, pitchMin, pitchMax);
        }

        // Ease towards the mouse-demanded angle. Exponential smoothing, so it's
        // framerate independent.
        float blend = 1f - Mathf.Exp(-lookSmoothing * dt);
        // With lookSmoothing 22 at 60 fps, blend = 1 − e^−0.367 ≈ 0.31 per frame. LerpAngle takes
        // the short way round for the unbounded yaw; pitch stays within the clamp range, so a
        // plain Lerp is enough.
        _yaw   = Mathf.LerpAngle(_yaw, _targetYaw, blend);
        _pitch = Mathf.Lerp(_pitch, _targetPitch, blend);

        cameraTransform.rotation = Quaternion.Euler(_pitch, _yaw, 0f);
    }

    // --- move -------------------------------------------------------------
    private void HandleMovement(float dt, bool shift, bool ctrl)
    {
        float scroll = Input.GetAxis("Mouse ScrollWheel");
        if (Mathf.Abs(scroll) > 0.0001f)
        {
            // Only the wheel direction counts: each notch multiplies speed by 1.3 or 0.7 at step
            // 0.3, so 1.2 goes to 1.56, within the min and max limits.
            _speed = Mathf.Clamp(_speed * (1f + Mathf.Sign(scroll) * scrollSpeedStep),
                                 moveSpeedMin, moveSpeedMax);
        }

        Vector3 forward = cameraTransform.forward;
        Vector3 right = cameraTransform.right;

        Vector3 wish = Vector3.zero;
        if (Input.GetMouseButton(0)) wish += forward;
        if (Input.GetKey(KeyCode.W))  wish += forward;
        if (Input.GetKey(KeyCode.S))  wish -= forward;
        if (Input.GetKey(KeyCode.D))  wish += right;
        if (Input.GetKey(KeyCode.A))  wish -= right;
        if (Input.GetKey(KeyCode.E) || Input.GetKey(KeyCode.Space)) wish += Vector3.up;
        if (Input.GetKey(KeyCode.Q))  wish -= Vector3.up;
        // A single key keeps length 1, while W+D (squared length 2) or W plus the left button is
        // cut back to length 1.
        if (wish.sqrMagnitude > 1f) wish.Normalize();

        float speed = _speed;
        // Holding both gives 4 × 0.25 = 1, the base speed.
        if (shift) speed *= boostMultiplier;
        if (ctrl)  speed *= slowMultiplier;

        // The smoothing time passed to SmoothDamp is floored at 0.001 s, so a zero
        // accelerationTime still eases the velocity.
        Vector3 goal = wish * speed;

        // Approach the commanded velocity instead of snapping to it. releasing a key just lets
        // go, and the camera carries on a little and dies out.
        _velocity = Vector3.SmoothDamp(_velocity, goal, ref _velocityRef,
                                       Mathf.Max(0.001f, accelerationTime),
                                       Mathf.Infinity, dt);

        Vector3 pos = cameraTransform.position + _velocity * dt;
        Vector3 pivot = PivotPosition();
        Vector3 offset = pos - pivot;
        // A step that would end 30 m from the pivot is pulled back onto the 25 m sphere along the
        // same direction.
        if (offset.magnitude > maxRangeFromPivot)
        {
            Vector3 n = offset.normalized;
            pos = pivot + n * maxRangeFromPivot;
            // Don't keep accumulating speed at a wall and explode against it.
            _velocity -= n * Mathf.Max(0f, Vector3.Dot(_velocity, n));
        }

        cameraTransform.position = pos;
    }

    private Vector3 PivotPosition()
    {
        if (orbitCamera != null && orbitCamera.orbitTarget != null)
            return orbitCamera.orbitTarget.position;
        // With no orbit target, the bounds are centred on the pose saved at entry.
        return _savedPosition;
    }

    // --- ui -----------------------------------------------------------
    private void HideUI()
    {
        _hiddenRoots.Clear();
        var docs = FindObjectsByType<UIDocument>(FindObjectsSortMode.None);
        foreach (var doc in docs)
        {
            var root = doc != null ? doc.rootVisualElement : null;
            if (root == null) continue;
            // Roots already hidden stay out of the list, so they stay hidden after exit.
            if (root.resolvedStyle.display == DisplayStyle.None) continue;

            // drop focus before hiding, so a hidden element doesn't keep holding it
            root.focusController?.focusedElement?.Blur();

            root.style.display = DisplayStyle.None;
            _hiddenRoots.Add(root);
        }
    }

    private void ShowUI()
    {
        foreach (var root in _hiddenRoots)
            if (root != null) root.style.display = DisplayStyle.Flex;
        _hiddenRoots.Clear();
    }
}
