using System.Collections.Generic;
using UnityEngine;

// A named stitching point on a moving part.
//
// The pipe end rides this transform rigidly; the pipe contributes no offset, so the
// aligned-on-the-block geometry survives untouched.
//
// One socket per bank end for V-configs (Coolant_Upper_L, Coolant_Lower_R, ...) — never bank
// averaged.
[DisallowMultipleComponent]
public class PipeSocket : MonoBehaviour
{
    [Tooltip("Unique ID a FlexiblePipe binds to, e.g. 'Coolant_Upper_Engine'. Case-insensitive.")]
    public string socketId = "";

    [Tooltip("How far (metres) the pipe leaves the flange before it is allowed to bend. " +
             "Roughly the length of the rigid neck. Larger = stiffer exit, less able to fold.")]
    [Range(0.005f, 0.5f)]
    public float tangentLength = 0.06f;

    [Tooltip("Informational only: marks this socket as living on the moving engine block. " +
             "Used by the validator to warn about pipes with two static ends.")]
    public bool isEngineSide = true;

    void OnEnable()
    {
        // Registration can fail on a blank id; the flag keeps OnDisable from removing a different
        // socket's entry.
        _registered = PipeSocketRegistry.Register(this);
    }

    void OnDisable()
    {
        if (_registered)
            PipeSocketRegistry.Unregister(this);
        _registered = false;
    }

    bool _registered;
}

// Resolves socket IDs to PipeSocket components.
//
// Keyed by a case-insensitive id. Built on enable rather than at scene load so prefabs can
// place sockets anywhere in the hierarchy at any time.
public static class PipeSocketRegistry
{
    /// <summary>
    /// OrdinalIgnoreCase makes 'coolant_upper' and 'Coolant_Upper' the same key.
    /// </summary>
    static readonly Dictionary<string, PipeSocket> _sockets =
        new Dictionary<string, PipeSocket>(32, System.StringComparer.OrdinalIgnoreCase);

    // Entering play mode without a domain reload would otherwise leak the previous session's
    // sockets into the new one.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetOnLoad() => _sockets.Clear();

    public static IReadOnlyDictionary<string, PipeSocket> All => _sockets;

    public static bool Register(PipeSocket socket)
    {
        if (socket == null)
            return false;

        if (string.IsNullOrWhiteSpace(socket.socketId))
        {
            Debug.LogWarning($"[PipeSocketRegistry] Socket on '{Path(socket.transform)}' has no socketId — ignored.", socket);
            return false;
        }

        // Last enabled wins; the warning only fires when a live, different socket already owns the
        // id.
        if (_sockets.TryGetValue(socket.socketId, out var existing) && existing != null && existing != socket)
        {
            Debug.LogWarning(
                $"[PipeSocketRegistry] Duplicate socketId '{socket.socketId}'. " +
                $"'{Path(socket.transform)}' replaces '{Path(existing.transform)}'.",
                socket);
        }

        _sockets[socket.socketId] = socket;
        return true;
    }

    public static void Unregister(PipeSocket socket)
    {
        if (socket == null || string.IsNullOrWhiteSpace(socket.socketId))
            return;

        // Only remove if it is still the one registered under that id. A slot component can be
        // rebuilt and disabled after its replacement has already registered, and we must not
        // wipe the replacement out on the way down.
        if (_sockets.TryGetValue(socket.socketId, out var current) && current == socket)
            _sockets.Remove(socket.socketId);
    }

    public static bool TryGet(string socketId, out PipeSocket socket)
    {
        socket = null;

        if (string.IsNullOrWhiteSpace(socketId))
            return false;

        // A Unity object that was destroyed compares equal to null here, so the stale entry is
        // dropped on lookup.
        if (!_sockets.TryGetValue(socketId, out socket))
            return false;

        // Destroyed object still occupying the id (a slot rebuilt without disabling). Treat as gone.
        if (socket == null)
        {
            _sockets.Remove(socketId);
            return false;
        }

        return true;
    }

    static string Path(Transform t)
    {
        // Builds a root-first path such as 'Engine/Block/Socket' for warnings only; it walks the
        // hierarchy on every call.
        var sb = new System.Text.StringBuilder(t.name);
        while (t.parent != null)
        {
            t = t.parent;
            sb.Insert(0, t.name + "/");
        }
        return sb.ToString();
    }
}
