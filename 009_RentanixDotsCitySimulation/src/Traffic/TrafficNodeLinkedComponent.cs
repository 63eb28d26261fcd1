using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// The node (a parking place) the car is linked to while it stays there.
    /// </summary>
    public struct TrafficNodeLinkedComponent : IComponentData
    {
        public Entity LinkedPlace;
    }
}
