// Stand-in for UnityEngine.MeshCollider (Unity engine): the stand-in has no mesh data, so it is hit by nothing.
namespace UnityEngine
{
    public class MeshCollider : Collider
    {
        public bool convex { get; set; }
    }
}
