using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    public class TrafficObstacleConfigAuthoring : MonoBehaviour
    {
        [SerializeField, Tooltip("Distance in metres between car centres kept from the car ahead when standing"), Range(3, 20)]
        private float maxDistanceToObstacle = 7;

        private class TrafficObstacleConfigAuthoringBaker : Baker<TrafficObstacleConfigAuthoring>
        {
            public override void Bake(TrafficObstacleConfigAuthoring authoring)
            {
                var entity = CreateAdditionalEntity(TransformUsageFlags.None);
                using var builder = new BlobBuilder(Allocator.Temp);
                builder.ConstructRoot<TrafficObstacleConfig>().MaxDistanceToObstacle = authoring.maxDistanceToObstacle;
                AddComponent(entity, new TrafficObstacleConfigReference { Config = builder.CreateBlobAssetReference<TrafficObstacleConfig>(Allocator.Persistent) });
            }
        }
    }
}
