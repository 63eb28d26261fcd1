using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// The side the car turns to next: -1 left, 1 right, 0 straight.
    /// </summary>
    public struct TrafficTargetDirectionComponent : IComponentData
    {
        public int Direction;
    }
}
