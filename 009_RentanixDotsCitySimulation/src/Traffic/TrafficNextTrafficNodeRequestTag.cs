/*
 * Enableable request tag on every spawned car, switched off at spawn.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    public struct TrafficNextTrafficNodeRequestTag : IComponentData, IEnableableComponent
    {
    }
}
