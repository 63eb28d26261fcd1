/*
 * Tracks a traffic node's free slots, its linked pedestrian node and the car occupying it.
 */
namespace Rentanix.DotsCity.Simulation.Road
{
    using Unity.Entities;

    public struct TrafficNodeCapacityComponent : IComponentData
    {
        public int Capacity;
        public Entity PedestrianNodeEntity;
        public Entity CarEntity;

        public bool HasCar() => CarEntity != Entity.Null;

        public bool HasSlots()
        {
            // A capacity of -1 means unlimited; 0 or any other negative value means no free slot.
            return Capacity == -1 || Capacity > 0;
        }
    }
}
