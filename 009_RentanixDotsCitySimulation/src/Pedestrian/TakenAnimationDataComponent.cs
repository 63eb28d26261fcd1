using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// A GPU animation the pedestrian has taken over (by its hash), which it keeps playing when it goes back to its GPU skin.
    /// </summary>
    public struct TakenAnimationDataComponent : IComponentData
    {
        public int AnimationHash;
    }
}
