using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// The node a pedestrian walks to and the node it comes from, with the points it walks between.
    /// </summary>
    public struct DestinationComponent : IComponentData
    {
        public Entity DestinationNode;
        public Entity PreviuosDestinationNode;
        public float3 Value;
        public float3 PreviousDestination;
        /// <summary>
        /// The light handler the pedestrian waits for before crossing to DestinationNode, or Entity.Null.
        /// </summary>
        public Entity DestinationLightEntity;
        public Entity PreviousLightEntity;
        /// <summary>
        /// Squared reach radius of this destination; 0 uses DestinationConfig.AchieveDistanceSQ.
        /// </summary>
        public float CustomAchieveDistanceSQ;

        public void SetCustomAchieveDistance(float achieveDistance)
        {
            CustomAchieveDistanceSQ = achieveDistance * achieveDistance;
        }

        /// <summary>
        /// Turns back along the same way: the previous node and point become the destination.
        /// </summary>
        public DestinationComponent SwapBack()
        {
            var swapped = this;
            swapped.DestinationNode = PreviuosDestinationNode;
            swapped.PreviuosDestinationNode = DestinationNode;
            swapped.Value = PreviousDestination;
            swapped.PreviousDestination = Value;
            swapped.CustomAchieveDistanceSQ = 0;
            return swapped;
        }
    }
}
