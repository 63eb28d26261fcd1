/*
 * Enableable tag without data, so switching it on or off keeps the archetype.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Car
{
    public struct CarEngineStartedTag : IComponentData, IEnableableComponent
    {
    }
}
