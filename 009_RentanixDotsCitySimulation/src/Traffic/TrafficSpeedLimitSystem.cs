/*
 * Computes each non-wagon traffic car's current speed limit once per update. A parallel job starts
 * from the lane limit, or the shared default lane speed when the lane has none, and scales it by
 * the optional speeding rate. It then applies the driver's preference, caps it at the approach
 * speed when moving forward, and clamps it to the car's maximum speed. Because of
 * DisableAutoCreation, the system runs only when created explicitly.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.ThirdParty.DormeLin.Traffic.Component;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [BurstCompile]
    [UpdateInGroup(typeof(EarlyJobGroup))]
    [DisableAutoCreation]
    public partial struct TrafficSpeedLimitSystem : ISystem
    {
        private EntityQuery updateGroup;

        public void OnCreate(ref SystemState state)
        {
            // This query only gates updates; the job builds its own query from its Execute
            // parameters.
            updateGroup = SystemAPI.QueryBuilder().WithAll<SpeedComponent, TrafficApproachDataComponent, DriverBehaviourComponent>()
            .WithNone<TrafficWagonComponent>()
            .Build();

            state.RequireForUpdate(updateGroup);
            // The job reads this singleton, so the system waits until the settings blob exists.
            state.RequireForUpdate<TrafficCommonSettingsConfigBlobReference>();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var speedLimitJob = new SpeedLimitJob()
            {
                TrafficBehaviorComponentLookup = SystemAPI.GetComponentLookup<TrafficBehaviorComponent>(true),
                TrafficCommonSettings = SystemAPI.GetSingleton<TrafficCommonSettingsConfigBlobReference>()
            };

            // Each entity writes only its own SpeedComponent, so parallel scheduling needs no
            // extra synchronization.
            speedLimitJob.ScheduleParallel();
        }

        [WithNone(typeof(TrafficWagonComponent))]
        [BurstCompile]
        public partial struct SpeedLimitJob : IJobEntity
        {
            [ReadOnly]
            public ComponentLookup<TrafficBehaviorComponent> TrafficBehaviorComponentLookup;

            [ReadOnly]
            public TrafficCommonSettingsConfigBlobReference TrafficCommonSettings;

            void Execute(
                in Entity entity,
                ref SpeedComponent speedComponent,
                in TrafficApproachDataComponent trafficApproachData,
                in TrafficMovementComponent trafficMovementComponent,
                in DriverBehaviourComponent driverBehaviourComponent,
                in TrafficSettingsComponent trafficSettingsComponent)
            {
                // Current target speed restriction
                float targetRestriction;

                // Used only when the lane itself reports no positive limit.
                var defaultLaneSpeed = TrafficCommonSettings.Reference.Value.DefaultLaneSpeed;
                var laneSpeedLimit = speedComponent.LaneLimit;

                if (laneSpeedLimit > 0)
                {
                    // max lane speed
                    targetRestriction = laneSpeedLimit;
                }
                else if (defaultLaneSpeed > 0)
                {
                    targetRestriction = defaultLaneSpeed;

                    // Caches the default into the lane limit, but only when it was exactly zero; a
                    // negative limit is left as it is.
                    if (speedComponent.LaneLimit == 0)
                    {
                        speedComponent.LaneLimit = defaultLaneSpeed;
                    }
                }
                else
                {
                    targetRestriction = 0;
                }

                // Cars without a behavior component keep the unscaled restriction.
                if (TrafficBehaviorComponentLookup.TryGetComponent(entity, out var trafficBehaviorComponent))
                {
                    targetRestriction *= trafficBehaviorComponent.SpeedingRate;
                }

                var driverSpeedLimit = targetRestriction * driverBehaviourComponent.PreferredSpeedMultiplier;

                // Keeps the larger of the added minimum and the multiplied limit: restriction 12,
                // multiplier 1.1 and minimum 2 give 14 rather than 13.2.
                if (targetRestriction + driverBehaviourComponent.PreferredMinSpeeding > driverSpeedLimit)
                {
                    targetRestriction = targetRestriction + driverBehaviourComponent.PreferredMinSpeeding;
                }
                else
                {
                    targetRestriction = driverSpeedLimit;
                }

                // Apply approaching speed restriction
                if (trafficMovementComponent.CurrentMovementDirection > 0)
                {
                    var laneEndSpeedLimit = trafficApproachData.ApproachSpeed;

                    // An approach speed of -1 means no approach cap; otherwise only a lower value
                    // takes effect, such as 14 becoming 8.
                    if (laneEndSpeedLimit != -1 && targetRestriction > laneEndSpeedLimit)
                    {
                        targetRestriction = laneEndSpeedLimit;
                    }
                }

                // The car's own MaxSpeed has the final word; an approach of 8 with MaxSpeed 20
                // stays 8.
                speedComponent.CurrentLimit = math.min(targetRestriction, trafficSettingsComponent.MaxSpeed);
            }
        }
    }
}
