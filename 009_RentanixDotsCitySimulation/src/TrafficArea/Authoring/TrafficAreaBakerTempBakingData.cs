using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.TrafficArea.Authoring
{
    /// <summary>
    /// Baking: the traffic node scopes of an area by role and, in the order Default, Enter, Queue,
    /// Exit, which of their lanes each role takes; the segment whose section the area joins.
    /// </summary>
    [TemporaryBakingType]
    public struct TrafficAreaBakerTempBakingData : IComponentData, IQueryTypeParameter
    {
        public NativeArray<Entity> DefaultNodes;
        public NativeArray<Entity> EnterNodes;
        public NativeArray<Entity> QueueNodes;
        public NativeArray<Entity> ExitNodes;
        public NativeArray<TrafficAreaAuthoring.NodePlaceType> PlaceNodeTypes;
        public Entity RelatedSegment;
    }
}
