using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.Debug
{
    /// <summary>
    /// One lane of a road debugger: the lane (by its node's scope entity, side and index) and the
    /// car the spawn debugger puts on the lane's local path LocalPathIndex.
    /// </summary>
    public struct TrafficRoadDebuggerLaneData
    {
        public Entity NodeScopeEntity;
        public bool External;
        public int LaneIndex;
        public bool IdleCar;
        public bool SpawnOnce;
        public float SpawnDelay;
        public int SpawnCarModel;
        public float NormalizedPathPosition;
        public int LocalPathIndex;
    }

    /// <summary>
    /// Temporary baking type: the debugger's lanes, resolved to lane nodes by
    /// TrafficRoadDebuggerBakingSystem.
    /// </summary>
    [TemporaryBakingType]
    public struct TrafficRoadDebuggerInfoBakingData : IComponentData
    {
        public NativeArray<TrafficRoadDebuggerLaneData> DataOfLanes;
    }
}
