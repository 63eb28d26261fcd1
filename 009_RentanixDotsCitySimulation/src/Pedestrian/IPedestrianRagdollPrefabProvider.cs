/*
 * Contract that hands out the list of available PedestrianRagdoll prefabs.
 */
using System.Collections.Generic;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public interface IPedestrianRagdollPrefabProvider
    {
        List<PedestrianRagdoll> GetPrefabs();
    }
}
