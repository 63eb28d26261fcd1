/*
 * Plain struct, not an ECS component, that holds one integer animation hash.
 */
using Rentanix.DotsCity.Simulation.Pedestrian.State;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public struct GPUAnimationDataComponent
    {
        public int AnimationHash;
    }
}
