using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Road
{
    /// <summary>
    /// A light handler whose state is forced from outside: the phase cycle leaves it alone.
    /// </summary>
    public struct LightHandlerOverrideStateTag : IComponentData
    {
    }
}
