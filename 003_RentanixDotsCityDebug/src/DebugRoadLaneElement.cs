using Unity.Entities;

namespace Rentanix.DotsCity.Debug
{
    /// <summary>
    /// A debugged lane: its lane node and the car the spawn debugger puts on the node's local path
    /// LocalPathIndex, at NormalizedPathPosition (0 at the path start, 1 at its end), every
    /// SpawnDelay seconds or once.
    /// </summary>
    public struct DebugRoadLaneElement : IBufferElementData
    {
        public bool IdleCar;
        public bool SpawnOnce;
        public float SpawnDelay;
        public int SpawnCarModel;
        public float NormalizedPathPosition;
        public Entity TrafficNodeEntity;
        public int LocalPathIndex;
    }
}
