// Stand-in for Unity.Physics (Unity engine): just what this project calls.
namespace Unity.Physics
{
    public struct CollisionFilter
    {
        public uint BelongsTo;
        public uint CollidesWith;
        public int GroupIndex;

        public static CollisionFilter Default => new CollisionFilter { BelongsTo = ~0u, CollidesWith = ~0u };

        /// <summary>A shared positive group always collides, a shared negative one never; otherwise each must collide with what the other belongs to.</summary>
        internal static bool IsCollisionEnabled(CollisionFilter a, CollisionFilter b)
        {
            if (a.GroupIndex > 0 && a.GroupIndex == b.GroupIndex) return true;
            if (a.GroupIndex < 0 && a.GroupIndex == b.GroupIndex) return false;
            return (a.BelongsTo & b.CollidesWith) != 0 && (a.CollidesWith & b.BelongsTo) != 0;
        }
    }
}
