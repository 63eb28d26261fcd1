using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian.State
{
    /// <summary>
    /// Enabled while the pedestrian waits for its stand-up animation to leave the bench.
    /// </summary>
    public struct BenchWaitForExitTag : IComponentData, IEnableableComponent
    {
    }
}
