using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.Gameplay.Road;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [DisableAutoCreation]
    [UpdateInGroup(typeof(LateEventGroup))]
    [BurstCompile]
    public partial struct TrafficCullStuckedSystem : ISystem
    {
        private EntityQuery trafficGroup;

        [BurstCompile]
        void ISystem.OnCreate(ref SystemState state)
        {
            trafficGroup = SystemAPI.QueryBuilder()
                .WithNone<CulledEventTag>()
                .WithAbsent<TrafficPathfindingSystem.PathRequest>()
                .WithDisabled<PooledEventTag>()
                .WithAll<HasDriverTag, TrafficStuckInfoComponent>()
                .Build();

            state.RequireForUpdate(trafficGroup);
        }

        [BurstCompile]
        void ISystem.OnUpdate(ref SystemState state)
        {
            var cullStuckedJob = new CullStuckedJob
            {
                InViewOfCameraLookup = SystemAPI.GetComponentLookup<InViewOfCameraTag>(true),
                TrafficNoTargetLookup = SystemAPI.GetComponentLookup<TrafficNoTargetTag>(true),
                TrafficAntistuckConfigReference = SystemAPI.GetSingleton<TrafficAntistuckConfigReference>(),
                CurrentTimestamp = (float)SystemAPI.Time.ElapsedTime,
                UserSpawnedVehicleLookup = SystemAPI.GetComponentLookup<global::DotsCity.Scripts.GameFlow.DotsCity.ThirdParty.DormeLin.UserSpawnedVehicleTag>(true),
            };

            // Each entity writes only its own components; other entities are only read, through
            // read-only lookups.
            cullStuckedJob.ScheduleParallel();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static void SaveTimestamp(ref TrafficStuckInfoComponent trafficStuckInfoComponent, float currentTimestamp, float remainDistance, in TrafficAntistuckConfigReference trafficAntistuckConfigReference)
        {
            // At zero remaining distance the saved distance and time stay unchanged. A
            // SavedTimestamp of 0 means no time was ever saved, so the check below keeps
            // re-arming.
            if (remainDistance == 0)
                return;

            trafficStuckInfoComponent.SavedRemainDistance = remainDistance;

            // Waits 1 s per 5 units of remaining distance, capped at ObstacleStuckTime. With
            // ObstacleStuckTime 10 and 20 units left, the saved time is now + 4. Culling then
            // needs 10 more seconds, so 14 s in all; the total always lies between
            // ObstacleStuckTime and twice that.
            var calculatedTime = remainDistance / 5f;
            var time = math.clamp(calculatedTime, 0f, trafficAntistuckConfigReference.Config.Value.ObstacleStuckTime);

            trafficStuckInfoComponent.SavedTimestamp = currentTimestamp + time;
        }

        [WithNone(typeof(CulledEventTag), typeof(TrafficPlayerControlTag))]
        [WithDisabled(typeof(PooledEventTag))]
        [WithAll(typeof(TrafficTag), typeof(HasDriverTag))]
        [BurstCompile]
        public partial struct CullStuckedJob : IJobEntity
        {
            [ReadOnly]
            public ComponentLookup<Rentanix.DotsCity.Core.InViewOfCameraTag> InViewOfCameraLookup;

            [ReadOnly]
            public ComponentLookup<Rentanix.DotsCity.Simulation.Traffic.TrafficNoTargetTag> TrafficNoTargetLookup;

            [ReadOnly]
            public TrafficAntistuckConfigReference TrafficAntistuckConfigReference;

            [ReadOnly]
            public float CurrentTimestamp;

            [ReadOnly]
            public ComponentLookup<global::DotsCity.Scripts.GameFlow.DotsCity.ThirdParty.DormeLin.UserSpawnedVehicleTag> UserSpawnedVehicleLookup;

            private void Execute(Entity entity, ref TrafficStuckInfoComponent trafficStuckInfoComponent, EnabledRefRW<Rentanix.DotsCity.Core.PooledEventTag> pooledEventTagRW, in TrafficObstacleComponent carObstacleComponent, in TrafficDestinationComponent destinationComponent, in TrafficLightDataComponent trafficLightDataComponent)
            {
                var remainDistance = destinationComponent.DistanceToEndOfPath;
                var hasCollider = carObstacleComponent.HasObstacle || TrafficNoTargetLookup.HasComponent(entity);

                // User-spawned vehicles never count as blocked, so this job never culls them.
                hasCollider &= !UserSpawnedVehicleLookup.HasComponent(entity);

                var hasRedLight = trafficLightDataComponent.LightStateOfTargetNode == LightState.Red || trafficLightDataComponent.LightStateOfTargetNode == LightState.Warning;

                // The timer only runs while the car is blocked and its target node shows Red or
                // Warning. Any other frame re-arms it from the current distance.
                if (!hasCollider || !hasRedLight || trafficStuckInfoComponent.SavedTimestamp == 0)
                {
                    SaveTimestamp(ref trafficStuckInfoComponent, CurrentTimestamp, remainDistance, TrafficAntistuckConfigReference);
                    return;
                }

                // This is positive when the distance to the end of the path has shrunk since the
                // last save.
                var movedDistance = trafficStuckInfoComponent.SavedRemainDistance - remainDistance;
                var distanceThreshold = TrafficAntistuckConfigReference.Config.Value.StuckDistanceDiff;

                var isHasDistance = movedDistance > distanceThreshold;

                // Enough progress re-arms the timer, so only a car that stays put for the whole
                // window is culled.
                if (isHasDistance)
                {
                    SaveTimestamp(ref trafficStuckInfoComponent, CurrentTimestamp, remainDistance, TrafficAntistuckConfigReference);
                    return;
                }

                // With CullOutOfTheCameraOnly set, cars in camera view are kept however long they
                // wait.
                var filterCulling = !TrafficAntistuckConfigReference.Config.Value.CullOutOfTheCameraOnly || !InViewOfCameraLookup.IsComponentEnabled(entity);
                var saveTimestamp = CurrentTimestamp - trafficStuckInfoComponent.SavedTimestamp > TrafficAntistuckConfigReference.Config.Value.ObstacleStuckTime;

                if (filterCulling && saveTimestamp)
                {
                    PoolEntityUtils.DestroyEntity(ref pooledEventTagRW);
                }

                return;
            }
        }
    }
}
