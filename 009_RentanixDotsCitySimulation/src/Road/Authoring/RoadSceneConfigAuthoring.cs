using Rentanix.DotsCity.Core;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Road.Authoring
{
    /// <summary>
    /// The settings of a road scene, beside its segments in the entity sub-scene: the cull
    /// components of baked nodes, and the road statistics the node baking counts into.
    /// </summary>
    public class RoadSceneConfigAuthoring : MonoBehaviour
    {
        [SerializeField] private CullStateList trafficNodeStateList;
        [SerializeField] private CullStateList pedestrianNodeStateList;

        private class RoadSceneConfigAuthoringBaker : Baker<RoadSceneConfigAuthoring>
        {
            public override void Bake(RoadSceneConfigAuthoring authoring)
            {
                var entity = GetEntity(TransformUsageFlags.None);
                AddComponent(entity, new RoadStatConfig());

                using var builder = new BlobBuilder(Allocator.Temp);
                ref var config = ref builder.ConstructRoot<CitySpawnConfig>();
                config.TrafficNodeStateList = authoring.trafficNodeStateList;
                config.PedestrianNodeStateList = authoring.pedestrianNodeStateList;
                AddComponent(entity, new CitySpawnConfigReference { Config = builder.CreateBlobAssetReference<CitySpawnConfig>(Allocator.Persistent) });
            }
        }
    }
}
