/*
 * Bakes the avoidance settings into a blob asset and attaches it, through
 * TrafficAvoidanceConfigReference, to an extra entity without a transform.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    public class TrafficAvoidanceConfigAuthoring : MonoBehaviour
    {
        [SerializeField, Tooltip("Of two cars on different paths that block each other, one backs off")]
        private bool resolveCyclicObstacle = true;

        [SerializeField, Tooltip("Metres from its back-off point at which a car has reached it")]
        private float customAchieveDistance = 0.5f;

        private class TrafficAvoidanceConfigAuthoringBaker : Baker<TrafficAvoidanceConfigAuthoring>
        {
            public override void Bake(TrafficAvoidanceConfigAuthoring authoring)
            {
                var entity = CreateAdditionalEntity(TransformUsageFlags.None);
                // Only the builder is temporary; the blob created from it is Persistent and
                // outlives the using scope.
                using var builder = new BlobBuilder(Allocator.Temp);
                ref var config = ref builder.ConstructRoot<TrafficAvoidanceConfig>();
                config.ResolveCyclicObstacle = authoring.resolveCyclicObstacle;
                config.CustomAchieveDistance = authoring.customAchieveDistance;
                AddComponent(entity, new TrafficAvoidanceConfigReference { Config = builder.CreateBlobAssetReference<TrafficAvoidanceConfig>(Allocator.Persistent) });
            }
        }
    }
}
