/*
 * Buffer of light frame entities using the default inline capacity.
 */
using Unity.Entities;
using IBufferElementData = Unity.Entities.IBufferElementData;

namespace Rentanix.DotsCity.Simulation.Road
{
    public struct LightFrameEntityHolderElement : IBufferElementData
    {
        public Entity FrameEntity;
    }
}
