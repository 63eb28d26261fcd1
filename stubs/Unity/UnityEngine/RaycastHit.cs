// Stand-in for UnityEngine.RaycastHit (Unity engine): a physics ray hit; default when nothing was hit.
namespace UnityEngine
{
    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public int colliderInstanceID { get; internal set; }

        public Collider collider => colliderInstanceID != 0 && PlayerLoopHost.objects.TryGetValue(colliderInstanceID, out var obj) ? obj as Collider : null;
    }
}
