using UnityEngine;
using System.Runtime.InteropServices;

/// <summary>
/// Runtime cursor speed driver.
///
/// When the cursor-speed setting differs from 1.00x it scales OS cursor
/// movement by warping the cursor with SetCursorPos by the extra distance.
/// While the window lacks focus, the cursor is locked, or the player is
/// dragging the view (right mouse button held), the OS cursor is left alone.
/// </summary>
public class CursorSpeedController : MonoBehaviour
{
    private static CursorSpeedController _instance;

    public static void EnsureExists()
    {
        // Singleton that survives scene loads; calling again is harmless.
        if (_instance != null) return;
        var go = new GameObject("CursorSpeedController");
        DontDestroyOnLoad(go);
        _instance = go.AddComponent<CursorSpeedController>();
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int x, y; }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT p);

    [DllImport("user32.dll")]
    private static extern bool SetCursorPos(int x, int y);

    private bool _hasLast;
    private POINT _last;
    // Sub-pixel remainder so repeated small deltas still
    // accumulate into proper movement instead of rounding to zero forever.
    private Vector2 _remainder;

    private void Update()
    {
        float speed = GameSettings.CursorSpeed;

        // Leave the OS cursor entirely alone while the window lacks focus,
        // while the cursor is locked, while dragging the view, or at neutral speed.
        if (!Application.isFocused
            || Cursor.lockState != CursorLockMode.None
            || Input.GetMouseButton(1)
            || Mathf.Abs(speed - 1f) < 0.01f)
        {
            _hasLast = false;
            _remainder = Vector2.zero;
            return;
        }

        if (!GetCursorPos(out POINT cur)) return;

        if (_hasLast)
        {
            // Adds only the extra share of the move; at speed 1.5 a 10 px move adds 5 px more, and
            // at 0.5 it pulls back 5 px.
            _remainder.x += (cur.x - _last.x) * (speed - 1f);
            _remainder.y += (cur.y - _last.y) * (speed - 1f);

            // Truncation toward zero keeps the sign, so negative remainders carry over just like
            // positive ones.
            int dx = (int)_remainder.x;
            int dy = (int)_remainder.y;
            if (dx != 0 || dy != 0)
            {
                _remainder.x -= dx;
                _remainder.y -= dy;
                cur.x += dx;
                cur.y += dy;
                SetCursorPos(cur.x, cur.y);
                if (GetCursorPos(out POINT actual)) cur = actual;
            }
        }

        // Stores the warped position, so the next frame measures only the user's new movement and
        // not the warp itself.
        _last = cur;
        _hasLast = true;
    }
}
