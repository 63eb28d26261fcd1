using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Train
{
    /// <summary>
    /// The locomotive of a train, whose speed TrainSpeedSystem keeps.
    /// </summary>
    public struct TrainParentTag : IComponentData
    {
    }
}
