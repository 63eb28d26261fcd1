using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Road
{
    /// <summary>
    /// Enabled on a lane node with a light trigger while the trigger holds its lights switched.
    /// </summary>
    public struct LightTriggerEnabledTag : IComponentData, IEnableableComponent
    {
    }
}
