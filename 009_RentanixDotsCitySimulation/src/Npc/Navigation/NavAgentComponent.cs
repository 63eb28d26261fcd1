using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Npc.Navigation
{
    /// <summary>
    /// The obstacle the agent steers around.
    /// </summary>
    public struct NavAgentComponent : IComponentData
    {
        public Entity ObstacleEntity;
    }
}
