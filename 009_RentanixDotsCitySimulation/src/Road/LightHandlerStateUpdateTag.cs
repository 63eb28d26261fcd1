using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Road
{
    /// <summary>
    /// Enabled when a light handler or frame has a state change to report.
    /// </summary>
    public struct LightHandlerStateUpdateTag : IComponentData, IEnableableComponent
    {
    }
}
