using Rentanix.Gameplay.Road;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Settings of a pedestrian node. Enableable, so a full node can drop out of target picks.
    /// SumWeight is the running total of the connection weights (NodeConnectionDataElement).
    /// </summary>
    public struct NodeSettingsComponent : IComponentData, IEnableableComponent
    {
        public PedestrianNodeType NodeType;
        public NodeShapeType NodeShapeType;
        public float ChanceToSpawn;
        public float Weight;
        public float SumWeight;
        public float CustomAchieveDistance;
        public bool CanSpawnInView;
        public float MaxPathWidth;
        public float Height;
        /// <summary>
        /// 1 lets pedestrians aim at a random point of the node's shape.
        /// </summary>
        public int HasMovementRandomOffset;
    }
}
