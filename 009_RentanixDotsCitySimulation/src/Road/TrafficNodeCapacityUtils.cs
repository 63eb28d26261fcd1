using Rentanix.DotsCity.Simulation.Traffic;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Road
{
    /// <summary>
    /// The car a node with a capacity (a parking place) holds.
    /// </summary>
    public static class TrafficNodeCapacityUtils
    {
        /// <summary>
        /// A car may link to a node without a limit, to a free node with slots, or to the node it holds.
        /// </summary>
        public static bool CanLinkNode(ref TrafficNodeCapacityComponent capacity, Entity entity)
        {
            return capacity.Capacity == -1 || AlreadyLinked(ref capacity, entity) || capacity.HasSlots() && !capacity.HasCar();
        }

        public static bool AlreadyLinked(ref TrafficNodeCapacityComponent capacity, Entity entity)
        {
            return capacity.CarEntity == entity;
        }

        /// <summary>
        /// Frees the node; with requestDriver the car it held waits for its driver (ParkingDriverRequestTag).
        /// </summary>
        public static void UnlinkNodeAndReqDriver(ref TrafficNodeCapacityComponent capacity, ref EntityCommandBuffer commandBuffer, bool requestDriver)
        {
            if (requestDriver && capacity.HasCar())
            {
                commandBuffer.AddComponent<ParkingDriverRequestTag>(capacity.CarEntity);
            }

            capacity.CarEntity = Entity.Null;
        }
    }
}
