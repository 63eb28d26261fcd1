/*
 * Bakes what a car does without a path, and the distances for finishing a custom route and for
 * retaking a path near the previous node, into a persistent blob. The blob sits on an additional
 * entity with no transform.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    public class TrafficDestinationConfigAuthoring : MonoBehaviour
    {
        [SerializeField, Tooltip("What a car does with no path to take: idle, or go back to the pool")]
        private NoDestinationReactType noDestinationReact = NoDestinationReactType.Idle;

        [SerializeField, Tooltip("How close a car on a custom route comes to its end point to complete it")]
        private float minDistanceToTargetRouteNode = 2f;

        [SerializeField, Tooltip("Within this distance (metres) of the lane node it passed before, a held car may take another path from there")]
        private float maxDistanceFromPreviousLight = 10f;

        private class TrafficDestinationConfigAuthoringBaker : Baker<TrafficDestinationConfigAuthoring>
        {
            public override void Bake(TrafficDestinationConfigAuthoring authoring)
            {
                var entity = CreateAdditionalEntity(TransformUsageFlags.None);
                using var builder = new BlobBuilder(Allocator.Temp);
                ref var config = ref builder.ConstructRoot<TrafficDestinationConfig>();
                config.NoDestinationReact = authoring.noDestinationReact;
                // This distance is kept in plain metres, while the next one is squared. Each must
                // be compared with the matching kind of distance.
                config.MinDistanceToTargetRouteNode = authoring.minDistanceToTargetRouteNode;
                // Squared here: the default 10 m is stored as 100.
                config.MaxDistanceFromPreviousLightSQ = authoring.maxDistanceFromPreviousLight * authoring.maxDistanceFromPreviousLight;
                AddComponent(entity, new TrafficDestinationConfigReference { Config = builder.CreateBlobAssetReference<TrafficDestinationConfig>(Allocator.Persistent) });
            }
        }
    }
}
