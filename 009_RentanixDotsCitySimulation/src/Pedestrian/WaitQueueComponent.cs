/*
 * Queue state holding the last active timestamp and a count of activated entries.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public struct WaitQueueComponent : IComponentData, IQueryTypeParameter
    {
        public float LastActiveTimeStamp;
        public int ActivatedCount;
    }
}
