using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// The lane nodes of the car's path: CurrentNode where it started, DestinationNode where it
    /// ends, and the node and path it takes next (-1 when it has no next path yet); Destination: the
    /// point it heads for off its path, the change point of a lane change; PathConnectionType: what
    /// the path ends at; PreviousNode: the lane node it passed before CurrentNode.
    /// </summary>
    public struct TrafficDestinationComponent : IComponentData
    {
        public float3 Destination;
        public Rentanix.Gameplay.Road.PathConnectionType PathConnectionType;
        public Entity CurrentNode;
        public Entity PreviousNode;
        public Entity DestinationNode;
        public Entity NextDestinationNode;
        public int NextGlobalPathIndex;
        public float DistanceToEndOfPath;
        public float DistanceToWaypoint;
    }
}
