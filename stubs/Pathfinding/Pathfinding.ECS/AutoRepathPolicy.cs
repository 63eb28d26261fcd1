// Stand-in for Pathfinding.ECS.AutoRepathPolicy (A* Pathfinding Project): when an agent recalculates its path.
using Unity.Entities;
using Unity.Mathematics;

namespace Pathfinding.ECS
{
    public struct AutoRepathPolicy : IComponentData
    {
        public Pathfinding.AutoRepathPolicy.Mode mode;

        private float3 lastDestination;
        private float lastRepathTime;

        /// <summary>Remembers the destination and time of the path request just made.</summary>
        public void OnScheduledPathRecalculation(float3 destination, float time)
        {
            lastDestination = destination;
            lastRepathTime = time;
        }
    }
}
