using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// A wagon of a train, in order from the locomotive.
    /// </summary>
    public struct TrafficWagonElement : IBufferElementData
    {
        public Entity Entity;
    }
}
