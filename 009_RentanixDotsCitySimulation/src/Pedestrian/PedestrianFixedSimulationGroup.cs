using Unity.Entities;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Pedestrian movement, stepped with the fixed simulation step.
    /// </summary>
    [UpdateInGroup(typeof(FixedStepGroup))]
    public class PedestrianFixedSimulationGroup : ComponentSystemGroup
    {
        [Preserve]
        public PedestrianFixedSimulationGroup()
        {
        }
    }
}
