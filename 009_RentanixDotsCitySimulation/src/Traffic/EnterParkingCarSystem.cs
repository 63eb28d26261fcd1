/*
 * Turns parked cars whose driver has requested to leave into cars that are driving again. Each
 * update, a job runs on the main thread over every car with a pending parking request. For each
 * car it triggers the enter-car behaviour and sound, then clears the car's parking idle state.
 * Structural removals are recorded in a command buffer owned by the begin-simulation system.
 */
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Sound;
using Rentanix.DotsCity.Core;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [BurstCompile]
    [UpdateInGroup(typeof(MainThreadEventGroup))]
    [DisableAutoTypeRegistration]
    [DisableAutoCreation]
    public partial struct EnterParkingCarSystem : ISystem
    {
        EntityQuery carQuery;

        public void OnCreate(ref SystemState state)
        {
            // Present rather than All on the enableable idle tag matches cars whether that tag is
            // on or off, so Execute can still write to it.
            carQuery = new EntityQueryBuilder(Allocator.Temp)
                .WithAllRW<TrafficStateComponent>()
                .WithPresentRW<TrafficIdleTag>()
                .WithAll<ParkingDriverRequestTag, CarModelComponent, LocalTransform>()
                .Build(ref state);

            // With no pending requests the update is skipped entirely.
            state.RequireForUpdate(carQuery);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var hasIgnition = false;
            EnterCarJob job;

            // The ignition config is optional; without it HasIgnition stays false and no ignition
            // is requested.
            if (SystemAPI.TryGetSingleton<CarIgnitionConfigReference>(out var ignitionConfig))
            {
                hasIgnition = ignitionConfig.Config.Value.HasIgnition;
            }

            // The command buffer, sound queue and car shared config singletons are required, since
            // GetSingleton throws when one is absent.
            job = new EnterCarJob
            {
                CommandBuffer = SystemAPI.GetSingleton<BeginSimulationEntityCommandBufferSystem.Singleton>().CreateCommandBuffer(state.WorldUnmanaged),
                SoundEventQueue = SystemAPI.GetSingleton<SoundEventPlaybackSystem.Singleton>(),
                InViewOfCameraLookup = SystemAPI.GetComponentLookup<InViewOfCameraTag>(true),
                CarSharedDataConfigReference = SystemAPI.GetSingleton<CarSharedDataConfigReference>(),
                HasIgnition = hasIgnition
            };

            // Run executes synchronously on the main thread, so the command buffer and sound queue
            // need no job dependencies.
            job.Run(carQuery);
        }

        [WithAll(typeof(ParkingDriverRequestTag))]
        [BurstCompile]
        public partial struct EnterCarJob : IJobEntity
        {
            public EntityCommandBuffer CommandBuffer;

            public SoundEventPlaybackSystem.Singleton SoundEventQueue;
            [ReadOnly] public ComponentLookup<InViewOfCameraTag> InViewOfCameraLookup;
            [ReadOnly] public CarSharedDataConfigReference CarSharedDataConfigReference;
            [ReadOnly] public bool HasIgnition;

            private void Execute(Entity entity, ref TrafficStateComponent trafficStateComponent,
                EnabledRefRW<TrafficIdleTag> trafficIdleTagRW,
                in CarModelComponent carModelComponent, in LocalTransform transform)
            {
                var inCameraEnabled = InViewOfCameraLookup.IsComponentEnabled(entity);
                // Ignition plays only when configured and the car is on camera; e.g. HasIgnition
                // true but off-screen gives false.
                var playIgnition = HasIgnition && inCameraEnabled;

                var carSharedConfigBlob = CarSharedDataConfigReference.Config;

                InteractCarUtils.EnterCar(ref CommandBuffer, ref carSharedConfigBlob, ref SoundEventQueue, entity, inCameraEnabled, playIgnition, carModelComponent.Value, transform.Position);

                // Only the Parking flag is removed.
                trafficStateComponent.RemoveIdleState(ref trafficIdleTagRW, TrafficIdleState.Parking);
                CommandBuffer.RemoveComponent<TrafficNodeLinkedComponent>(entity);
                // Once the buffer plays back, the car no longer matches the query, so each request
                // is handled once.
                CommandBuffer.RemoveComponent<ParkingDriverRequestTag>(entity);
            }
        }
    }
}
