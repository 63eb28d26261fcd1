using Unity.Entities;

namespace Rentanix.DotsCity.Events
{
    /// <summary>
    /// Enabled when the pedestrian has passed a trigger node.
    /// </summary>
    public struct TriggerNodeTag : IComponentData, IEnableableComponent
    {
    }
}
