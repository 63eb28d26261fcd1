using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Train
{
    /// <summary>
    /// A train car: the locomotive or one of its wagons.
    /// </summary>
    public struct TrainTag : IComponentData
    {
    }
}
