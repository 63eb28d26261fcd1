/*
 * Bakes the area in front of a car where pedestrians are checked into a persistent blob on an
 * additional entity with no transform. Speeds are converted to m/s and the check distance is
 * squared, while the other values pass through unchanged.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    public class TrafficNpcObstacleConfigAuthoring : MonoBehaviour
    {
        [SerializeField, Tooltip("Width in metres added on each side of the car to the checked area")]
        private float sideOffsetX = 0.3f;

        [SerializeField, Tooltip("Where the area starts, in half lengths of the car ahead of its centre")]
        private float rateOffsetZ = 1f;

        [SerializeField, Tooltip("Length of the area in metres")]
        private float squareLength = 6f;

        [SerializeField, Tooltip("Only pedestrians closer than this many metres are checked")]
        private float checkDistance = 12f;

        [SerializeField, Tooltip("The area grows with the speed")]
        private bool dynamicSpeedArea = true;

        [SerializeField, Tooltip("From the first speed to the second (km/h) the area grows to twice its length")]
        private Vector2 minMaxSpeedArea = new Vector2(20, 60);

        [SerializeField, Tooltip("Height difference in metres above which a pedestrian is ignored")]
        private float maxYDiff = 2f;

        private class TrafficNpcObstacleConfigAuthoringBaker : Baker<TrafficNpcObstacleConfigAuthoring>
        {
            public override void Bake(TrafficNpcObstacleConfigAuthoring authoring)
            {
                var entity = CreateAdditionalEntity(TransformUsageFlags.None);
                using var builder = new BlobBuilder(Allocator.Temp);
                ref var config = ref builder.ConstructRoot<TrafficNpcObstacleConfig>();
                // The offsets and the length are copied unchanged. RateOffsetZ stays a multiple of
                // the car's half length, not metres.
                config.SideOffsetX = authoring.sideOffsetX;
                config.RateOffsetZ = authoring.rateOffsetZ;
                config.SquareLength = authoring.squareLength;
                // Squared: the default 12 m is stored as 144, for comparison with squared
                // distances.
                config.CheckDistanceSQ = authoring.checkDistance * authoring.checkDistance;
                config.DynamicSpeedArea = authoring.dynamicSpeedArea;
                // Both speeds are converted from km/h to m/s: the defaults of 20 and 60 become
                // about 5.56 and 16.67.
                config.MinMaxSpeedArea = new float2(authoring.minMaxSpeedArea.x / 3.6f, authoring.minMaxSpeedArea.y / 3.6f);
                // The height limit stays plain, not squared.
                config.MaxYDiff = authoring.maxYDiff;
                AddComponent(entity, new TrafficNpcObstacleConfigReference { Config = builder.CreateBlobAssetReference<TrafficNpcObstacleConfig>(Allocator.Persistent) });
            }
        }
    }
}
