/*
 * Scene component whose baker turns the avoidance and stuck-handling settings into one
 * TrafficCollisionConfig blob. Baking creates an extra entity with no transform and adds a
 * TrafficCollisionConfigReference to it. Every field is copied unchanged except the stuck
 * distance, which is squared. Distances are in metres and times in seconds, as the tooltips give
 * them.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    public class TrafficCollisionConfigAuthoring : MonoBehaviour
    {
        /// <summary>
        /// Simple: of two cars that block each other, one backs off (TrafficAvoidanceSystem).
        /// Advanced: cars also go round obstacles, change lane or back off when stuck (TrafficAdvancedAvoidanceSystem).
        /// </summary>
        public enum AvoidanceType
        {
            Simple,
            Advanced,
        }

        /// <summary>
        /// Simple by default; copied as the blob's AvoidanceType.
        /// </summary>
        [SerializeField] private AvoidanceType avoidanceType = AvoidanceType.Simple;

        [SerializeField, Tooltip("Cars stuck against each other carry an obstacle tag that others go round (advanced avoidance)")]
        private bool avoidStuckedCollision = true;

        /// <summary>
        /// Only its square reaches the blob, so the default 0.5 becomes 0.25 in StuckDistanceSQ.
        /// </summary>
        [SerializeField, Tooltip("A car trying to drive that moves less than this (metres) within the stuck duration is stuck")]
        private float stuckDistance = 0.5f;

        [SerializeField, Tooltip("Seconds a car may stay within the stuck distance")]
        private float stuckDuration = 5f;

        [SerializeField, Tooltip("Seconds after an avoidance before a car can start another")]
        private float postActivationDelay = 2f;

        /// <summary>
        /// The two default reverse fields and the three reverseOnStuck fields are each copied to
        /// the blob field of the same name.
        /// </summary>
        [SerializeField, Tooltip("Metres a stuck car backs off beyond its half length and half width")]
        private float defaultReverseDistance = 2f;

        [SerializeField, Tooltip("Seconds a stuck car backs off at most")]
        private float defaultReverseDuration = 4f;

        [SerializeField, Tooltip("A cast hit farther than this (metres) is left to the avoidance")]
        private float reverseDistanceToObstacle = 2f;

        [SerializeField, Tooltip("Nearer an obstacle than this (metres), a car backs off before going round it")]
        private float maxDistanceToObstacle = 1.5f;

        [SerializeField, Tooltip("Metres a car backs off from an obstacle it is too near")]
        private float reverseOnStuckDistance = 2f;

        [SerializeField, Tooltip("Metres from that point at which the back-off is done")]
        private float reverseOnStuckAchieve = 0.5f;

        [SerializeField, Tooltip("Seconds that back-off takes at most")]
        private float reverseOnStuckDuration = 3f;

        [SerializeField, Tooltip("Within this distance (metres) of the path end, a car goes round an obstacle only while its light says stop")]
        private float distanceToEndCheckLight = 15f;

        [SerializeField, Tooltip("Seconds a car waits for a player in its way before going round")]
        private float playerWaitDuration = 2f;

        [SerializeField, Tooltip("A car waits for a player only when the player overlaps its lane by more than this on both sides (metres)")]
        private float playerMinOverlap = 0.5f;

        /// <summary>
        /// The lateral fields, maxRetryCount and the three return fields are all copied unchanged,
        /// keeping their tooltip units.
        /// </summary>
        [SerializeField, Tooltip("Metres between lanes left out of the room for a lane change")]
        private float laneGapLateral = 0.5f;

        [SerializeField, Tooltip("A car changes lane round an obstacle that overlaps its lane by at least this (metres)")]
        private float minOffsetToChangeLane = 0.5f;

        [SerializeField, Tooltip("Metres kept beside an obstacle when going round it")]
        private float lateralAvoidanceOffset = 0.5f;

        [SerializeField, Tooltip("Metres from the point beside the obstacle at which it is reached")]
        private float lateralAvoidanceAchieveDistance = 1.5f;

        [SerializeField, Tooltip("Metres the point beside the obstacle moves out on each retry")]
        private float lateralRetryOffset = 1f;

        /// <summary>
        /// An int copied unchanged; 0 is the value the tooltip gives for no limit.
        /// </summary>
        [SerializeField, Tooltip("Retries before the obstacle is gone round on the other side (0: no limit)")]
        private int maxRetryCount = 3;

        [SerializeField, Tooltip("Metres ahead of a car that failed to get back to its lane where it tries again")]
        private float returnRetryDistance = 5f;

        [SerializeField, Tooltip("Metres past the obstacle along the lane where a car gets back to it")]
        private float returnTargetPathDistance = 8f;

        [SerializeField, Tooltip("Metres from the lane point at which a car is back")]
        private float returnTargetAchieveDistance = 1.5f;

        /// <summary>
        /// Runs once for each TrafficCollisionConfigAuthoring in a baked scene.
        /// </summary>
        private class TrafficCollisionConfigAuthoringBaker : Baker<TrafficCollisionConfigAuthoring>
        {
            public override void Bake(TrafficCollisionConfigAuthoring authoring)
            {
                // With TransformUsageFlags.None, the config entity gets no transform components.
                // Two authoring components would create two such entities, and GetSingleton on the
                // reference needs exactly one.
                var entity = CreateAdditionalEntity(TransformUsageFlags.None);
                // The builder is Temp and is disposed when Bake returns; the blob it creates is
                // Persistent and outlives it.
                using var builder = new BlobBuilder(Allocator.Temp);
                ref var config = ref builder.ConstructRoot<TrafficCollisionConfig>();
                config.AvoidanceType = authoring.avoidanceType;
                config.AvoidStuckedCollision = authoring.avoidStuckedCollision;
                config.StuckDistanceSQ = authoring.stuckDistance * authoring.stuckDistance;
                config.StuckDuration = authoring.stuckDuration;
                config.PostActivationDelay = authoring.postActivationDelay;
                config.DefaultReverseDistance = authoring.defaultReverseDistance;
                config.DefaultReverseDuration = authoring.defaultReverseDuration;
                config.ReverseDistanceToObstacle = authoring.reverseDistanceToObstacle;
                config.MaxDistanceToObstacle = authoring.maxDistanceToObstacle;
                config.ReverseOnStuckDistance = authoring.reverseOnStuckDistance;
                config.ReverseOnStuckAchieve = authoring.reverseOnStuckAchieve;
                config.ReverseOnStuckDuration = authoring.reverseOnStuckDuration;
                config.DistanceToEndCheckLight = authoring.distanceToEndCheckLight;
                config.PlayerWaitDuration = authoring.playerWaitDuration;
                config.PlayerMinOverlap = authoring.playerMinOverlap;
                config.LaneGapLateral = authoring.laneGapLateral;
                config.MinOffsetToChangeLane = authoring.minOffsetToChangeLane;
                config.LateralAvoidanceOffset = authoring.lateralAvoidanceOffset;
                config.LateralAvoidanceAchieveDistance = authoring.lateralAvoidanceAchieveDistance;
                config.LateralRetryOffset = authoring.lateralRetryOffset;
                config.MaxRetryCount = authoring.maxRetryCount;
                config.ReturnRetryDistance = authoring.returnRetryDistance;
                config.ReturnTargetPathDistance = authoring.returnTargetPathDistance;
                config.ReturnTargetAchieveDistance = authoring.returnTargetAchieveDistance;
                // The whole config is this single blob, and its reference is the only component
                // the extra entity gets.
                AddComponent(entity, new TrafficCollisionConfigReference { Config = builder.CreateBlobAssetReference<TrafficCollisionConfig>(Allocator.Persistent) });
            }
        }
    }
}
