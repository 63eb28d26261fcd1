using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// The wheels of the car are switched off while it is out of view.
    /// </summary>
    public struct CullWheelTag : IComponentData
    {
    }
}
