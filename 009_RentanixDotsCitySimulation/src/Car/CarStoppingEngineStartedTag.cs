/*
 * Tag without data; adding or removing it changes the entity's archetype.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Car
{
    public struct CarStoppingEngineStartedTag : IComponentData
    {
    }
}
