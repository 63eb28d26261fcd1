using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public static class PedestrianCheckTrafficLightUtils
    {
        /// <summary>
        /// The state of a pedestrian going on from a node without a light handler: crossing when its
        /// previous and destination nodes are the two ends of one crosswalk, else walking on.
        /// </summary>
        public static ActionState GetCrossingState(in ComponentLookup<NodeLightSettingsComponent> nodeLightSettingsLookup, in DestinationComponent destinationComponent)
        {
            if (nodeLightSettingsLookup.TryGetComponent(destinationComponent.PreviuosDestinationNode, out var source) &&
                nodeLightSettingsLookup.TryGetComponent(destinationComponent.DestinationNode, out var destination) &&
                source.IsCrosswalk(destination))
            {
                return ActionState.CrossingTheRoad;
            }

            return ActionState.MovingToNextTargetPoint;
        }
    }
}
