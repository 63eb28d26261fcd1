/*
 * Buffer element wrapping one float value, with the default inline capacity.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Sound
{
    public struct FloatParameter : IBufferElementData
    {
        public float Value;
    }
}
