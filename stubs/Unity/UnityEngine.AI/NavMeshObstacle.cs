// Stand-in for UnityEngine.AI.NavMeshObstacle (Unity engine): keeps its shape and carving settings; there is no NavMesh to carve.
namespace UnityEngine.AI
{
    public sealed class NavMeshObstacle : Behaviour
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public bool carving { get; set; }
        public float carvingMoveThreshold { get; set; } = 0.1f;
        public float carvingTimeToStationary { get; set; } = 0.5f;
        public bool carveOnlyStationary { get; set; } = true;
    }
}
