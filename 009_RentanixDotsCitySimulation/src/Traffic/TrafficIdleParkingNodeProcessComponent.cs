using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// A parked car's stay: Activated once its leaving time (DeactivateTimestamp, elapsed seconds)
    /// is drawn.
    /// </summary>
    public struct TrafficIdleParkingNodeProcessComponent : IComponentData
    {
        public bool Activated;
        public float DeactivateTimestamp;
    }
}
