using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Enabled on a spawned car until TrafficSpawnerCallbackSystem has reported it; HashID is the
    /// spawn's customInitIndex, the caller's id of the car.
    /// </summary>
    public struct TrafficSpawnCallbackTag : IComponentData, IEnableableComponent
    {
        public int HashID;
    }
}
