using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Level.Props
{
    /// <summary>
    /// A prop that holds light frames (a traffic light), which go dark when it is damaged.
    /// </summary>
    public struct LightPropTag : IComponentData
    {
    }
}
