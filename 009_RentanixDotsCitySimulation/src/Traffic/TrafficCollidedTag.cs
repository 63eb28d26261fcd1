/*
 * Plain tag with no data; adding or removing it changes the entity's archetype.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    public struct TrafficCollidedTag : IComponentData
    {
    }
}
