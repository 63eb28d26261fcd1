/*
 * Bakes the distances a car keeps to cars ahead and on a target lane, and the rules for a car held
 * at a light node, into a persistent blob. The blob sits on an additional entity with no
 * transform.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    public class TrafficObstacleConfigAuthoring : MonoBehaviour
    {
        [SerializeField, Tooltip("Distance in metres between car centres kept from the car ahead when standing"), Range(3, 20)]
        private float maxDistanceToObstacle = 7;

        [SerializeField, Tooltip("Nearer its change point than this (metres), a car changing lane keeps the change-lane distance to cars on the target lane")]
        private float closeDistanceToChangeLanePoint = 8;

        [SerializeField, Tooltip("Distance in metres a car changing lane keeps to cars on the target lane near its change point and between change points")]
        private float maxDistanceToObstacleChangeLane = 10;

        [SerializeField, Tooltip("Seconds a car held at a light node waits before it takes another path there")]
        private float stuckTime = 30;

        [SerializeField, Tooltip("A car held at a light node may take a path of any traffic group")]
        private bool ignoreGroup;

        private class TrafficObstacleConfigAuthoringBaker : Baker<TrafficObstacleConfigAuthoring>
        {
            public override void Bake(TrafficObstacleConfigAuthoring authoring)
            {
                var entity = CreateAdditionalEntity(TransformUsageFlags.None);
                using var builder = new BlobBuilder(Allocator.Temp);
                ref var config = ref builder.ConstructRoot<TrafficObstacleConfig>();
                // Range(3, 20) only bounds the inspector slider; the value is copied as it is.
                config.MaxDistanceToObstacle = authoring.maxDistanceToObstacle;
                // These two distances stay in plain metres, not squared.
                config.CloseDistanceToChangeLanePoint = authoring.closeDistanceToChangeLanePoint;
                config.MaxDistanceToObstacleChangeLane = authoring.maxDistanceToObstacleChangeLane;
                // The wait is copied in seconds, 30 by default.
                config.StuckTime = authoring.stuckTime;
                config.IgnoreGroup = authoring.ignoreGroup;
                AddComponent(entity, new TrafficObstacleConfigReference { Config = builder.CreateBlobAssetReference<TrafficObstacleConfig>(Allocator.Persistent) });
            }
        }
    }
}
