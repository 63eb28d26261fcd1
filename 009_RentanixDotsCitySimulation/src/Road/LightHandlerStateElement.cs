/*
 * Buffer of light states, each with its duration, stored outside the chunk.
 */
using Rentanix.Gameplay.Road;
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Road
{
    [InternalBufferCapacity(0)]
    public struct LightHandlerStateElement : IBufferElementData
    {
        public LightState LightState;
        public float Duration;
    }
}
