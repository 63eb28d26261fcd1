using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    public class TrafficCollisionConfigAuthoring : MonoBehaviour
    {
        private class TrafficCollisionConfigAuthoringBaker : Baker<TrafficCollisionConfigAuthoring>
        {
            public override void Bake(TrafficCollisionConfigAuthoring authoring)
            {
                var entity = CreateAdditionalEntity(TransformUsageFlags.None);
                using var builder = new BlobBuilder(Allocator.Temp);
                builder.ConstructRoot<TrafficCollisionConfig>();
                AddComponent(entity, new TrafficCollisionConfigReference { Config = builder.CreateBlobAssetReference<TrafficCollisionConfig>(Allocator.Persistent) });
            }
        }
    }
}
