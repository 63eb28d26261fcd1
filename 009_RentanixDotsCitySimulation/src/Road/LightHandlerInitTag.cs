using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Road
{
    /// <summary>
    /// Enabled while a light handler waits to be bound by the systems that pick up new handlers.
    /// </summary>
    public struct LightHandlerInitTag : IComponentData, IEnableableComponent
    {
    }
}
