using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Keeps a train car's rigidbody from being moved by TrainMonoMovementSystem.
    /// </summary>
    public struct TrafficMonoMovementDisabled : IComponentData
    {
    }
}
