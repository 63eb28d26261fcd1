/*
 * Implements the ragdoll prefab provider with no prefabs: GetPrefabs returns null rather than an
 * empty list.
 */
namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    using System.Collections.Generic;
    using Unity.Transforms;
    using UnityEngine;

    public class DummyRagdollPrefabProvider : IPedestrianRagdollPrefabProvider
    {
        public List<PedestrianRagdoll> GetPrefabs()
        {
            return null;
        }
    }
}
