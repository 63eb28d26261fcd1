// Stand-in for AgentMovementPlane (A* Pathfinding Project): the plane an agent moves in.
using Pathfinding.Util;
using Unity.Entities;
using Unity.Mathematics;

namespace Pathfinding.ECS
{
    public struct AgentMovementPlane : IComponentData
    {
        public NativeMovementPlane value;

        public AgentMovementPlane(quaternion rotation)
        {
            value = new NativeMovementPlane(rotation);
        }
    }
}
