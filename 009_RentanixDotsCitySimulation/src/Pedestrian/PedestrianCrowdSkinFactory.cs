/*
 * Exposes the crowd skin factory as the pedestrian ragdoll and skin count providers, giving null
 * prefabs when CharacterAnimationContainer is null.
 */
namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    using System.Collections.Generic;
    using Rentanix.AnimationBaker;

    public class PedestrianCrowdSkinFactory : CrowdSkinFactory, IPedestrianRagdollPrefabProvider, IPedestrianSkinInfoProvider
    {
        public List<PedestrianRagdoll> GetPrefabs()
        {
            return CharacterAnimationContainer?.GetRagdollPrefabs<PedestrianRagdoll>();
        }
        int IPedestrianSkinInfoProvider.SkinCount => SkinCount;
    }
}
