// Stand-in for DestinationPoint (A* Pathfinding Project): where an agent is headed.
using Unity.Entities;
using Unity.Mathematics;

namespace Pathfinding.ECS
{
    public struct DestinationPoint : IComponentData
    {
        public float3 destination;
    }
}
