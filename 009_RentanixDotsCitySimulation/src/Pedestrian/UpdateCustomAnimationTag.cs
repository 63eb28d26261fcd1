using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Enabled when the pedestrian's custom animation (AnimationStateComponent.NewAnimationState) is to be played.
    /// </summary>
    public struct UpdateCustomAnimationTag : IComponentData, IEnableableComponent
    {
    }
}
