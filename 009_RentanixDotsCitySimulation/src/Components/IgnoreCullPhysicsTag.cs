using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Components
{
    /// <summary>
    /// An entity whose physics stay on when it is culled, as a train's cars, so the train keeps together.
    /// </summary>
    public struct IgnoreCullPhysicsTag : IComponentData
    {
    }
}
