using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Npc.Navigation
{
    /// <summary>
    /// The obstacle the agent steers around, where it stood when last seen, the end of the agent's
    /// way and when its target was last updated.
    /// </summary>
    public struct NavAgentComponent : IComponentData
    {
        public Entity ObstacleEntity;
        public float3 LastObstaclePos;
        public float3 PathEndPosition;
        public float LastUpdateTimestamp;
    }
}
