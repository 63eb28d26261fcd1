/*
 * Identifies a road segment by its section index and a segment hash.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Road
{
    public struct SegmentComponent : IComponentData, IQueryTypeParameter
    {
        public int SectionIndex;
        public int SegmentHash;
    }
}
