using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Added while an area trigger acts on the entity.
    /// </summary>
    public struct HasImpactTriggerTag : IComponentData
    {
    }
}
