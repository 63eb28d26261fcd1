using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Enabled while the pedestrian has its hybrid GameObject shape.
    /// </summary>
    public struct HybridShapeTag : IComponentData, IEnableableComponent
    {
    }
}
