/*
 * Wraps one integer identifier for a light handler entity.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Road
{
    public struct LightHandlerID : IComponentData, IQueryTypeParameter
    {
        public int Value;
    }
}
