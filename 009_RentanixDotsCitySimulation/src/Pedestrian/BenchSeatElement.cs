using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// A seat of a bench node: the pedestrian that holds it, or Entity.Null when it is free.
    /// </summary>
    public struct BenchSeatElement : IBufferElementData
    {
        public Entity SeatedEntity;
    }
}
