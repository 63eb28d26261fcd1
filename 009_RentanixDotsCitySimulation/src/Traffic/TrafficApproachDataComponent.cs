using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// ApproachSpeed caps the speed while approaching the lane end; -1 for no cap.
    /// </summary>
    public struct TrafficApproachDataComponent : IComponentData
    {
        public ApproachType ApproachType;
        public float ApproachSpeed;
    }
}
