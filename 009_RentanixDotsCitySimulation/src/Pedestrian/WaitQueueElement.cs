/*
 * Wait queue buffer entry: a pedestrian entity and whether it has been activated.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [InternalBufferCapacity(0)]
    public struct WaitQueueElement : IBufferElementData
    {
        public Entity PedestrianEntity;
        public bool Activated;
    }
}
