/*
 * Points a light frame entity at its related handler entity.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Road
{
    public struct LightFrameHandlerEntityComponent : IComponentData, IQueryTypeParameter
    {
        public Entity RelatedEntityHandler;
    }
}
