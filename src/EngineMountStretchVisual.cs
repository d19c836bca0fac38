using UnityEngine;

/// <summary>
/// Pure visual: scales a cylinder mesh along one axis to span the gap between
/// two anchor Transforms, so it always looks like the two pieces are joined.
///
/// When the engine block root is available, the block anchor is carried along
/// with the rocking block before the stretch is measured.
/// </summary>
public class EngineMountStretchVisual : MonoBehaviour
{
    public enum StretchAxis { X, Y, Z }

    public Transform blockAnchor;
    public Transform standAnchor;

    public Transform rubberMesh;

    [Tooltip("Which local axis runs along the length of the rubber cylinder mesh.")]
    public StretchAxis primaryAxis = StretchAxis.Y;

    [Tooltip("How much the two secondary axes follow the stretch. 0 = primary only, 1 = uniform. Try 0.2-0.3.")]
    [Range(0f, 1f)]
    public float secondaryScaleInfluence = 0.25f;

    [HideInInspector]
    public EngineVisualManager visualManager;

    private float _restLength;
    private Vector3 _restScale;
    // The engine rocks as a unit on EngineBlockRoot. So that the block anchor
    // travels WITH the block, each frame its world position is re-derived from
    // its captured local offset on the block root.
    private Vector3 _blockAnchorLocalOffset;
    private bool _offsetCaptured;

    private void Start()
    {
        if (rubberMesh != null)
        {
            // Captured once; later frames scale relative to this, so the mesh must hold its rest
            // scale at Start.
            _restScale = rubberMesh.localScale;
        }
    }

    private void LateUpdate()
    {
        if (blockAnchor == null || standAnchor == null || rubberMesh == null) return;

        Transform blockRoot = visualManager?.EngineBlockRoot;
        if (blockRoot != null)
        {
            if (!_offsetCaptured)
            {
                // Both the offset and rest length are taken on the first frame the block root
                // exists, before any rocking, so the block must sit at rest then.
                _blockAnchorLocalOffset = blockRoot.InverseTransformPoint(blockAnchor.position);
                _restLength = Vector3.Distance(blockAnchor.position, standAnchor.position);
                // A near-zero gap would blow up the stretch factor; 0.1 is used as the rest length
                // instead.
                if (_restLength < 0.001f) _restLength = 0.1f;
                _offsetCaptured = true;
            }

            // Follow the rolling block.
            blockAnchor.position = blockRoot.TransformPoint(_blockAnchorLocalOffset);
        }
        else if (!_offsetCaptured)
        {
            _restLength = Vector3.Distance(blockAnchor.position, standAnchor.position);
            if (_restLength < 0.001f) _restLength = 0.1f;
            _offsetCaptured = true;
        }

        Vector3 standPos = standAnchor.position;
        Vector3 blockPos = blockAnchor.position;

        float factor = Vector3.Distance(standPos, blockPos) / _restLength;

        // Primary axis follows the stretch fully; the other two are damped toward
        // 1, so the mesh grows like a rubber band instead of going rigid.
        float secondary = 1f + (factor - 1f) * secondaryScaleInfluence;

        float sx = (primaryAxis == StretchAxis.X) ? factor : secondary;
        float sy = (primaryAxis == StretchAxis.Y) ? factor : secondary;
        float sz = (primaryAxis == StretchAxis.Z) ? factor : secondary;

        rubberMesh.localScale = new Vector3(
            _restScale.x * sx,
            _restScale.y * sy,
            _restScale.z * sz);

        // Restore the anchor positions read this frame.
        standAnchor.position = standPos;
        blockAnchor.position = blockPos;
    }
}
