// Stand-in for the Unity engine API (UnityEngine.Collider): a shapeless collider at its transform.
namespace UnityEngine
{
    public class Collider : Component
    {
        /// <summary>World bounds: an empty box at the transform's position.</summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    }
}
