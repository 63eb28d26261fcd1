/*
 * Gives each newly spawned traffic car that lacks one a DriverBehaviourComponent holding four
 * behaviour flags and a random preferred-speed multiplier. OnCreate makes one entity that carries
 * both the counter state and the config, then builds the query of cars still missing a behaviour.
 * Each update schedules DriverBehaviorAssignmentJob over that query and waits for it to finish. It
 * then advances the shared counter by the number of cars processed and plays back the queued
 * component additions. Because each flag depends on the counter plus the car's index in the query,
 * the pattern continues across frames instead of restarting each time.
 */
using Unity.Entities;
using Unity.Collections;
using Unity.Burst;
using Unity.Mathematics;
using Rentanix.DotsCity.ThirdParty.DormeLin.Traffic.Component;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.Simulation.Car;
using UnityEngine;

namespace Rentanix.DotsCity.ThirdParty.DormeLin.Traffic.System
{
    /// <summary>
    /// Creates the driver behaviour config entity and assigns driver behaviours
    /// to traffic cars that do not have one yet.
    /// </summary>
    [UpdateInGroup(typeof(EarlyJobGroup))]
    [BurstCompile]
    public partial struct DriverBehaviourInitializationSystem : ISystem
    {
        /// <summary>
        /// Matches cars that have a SpeedComponent but no behaviour, wagon or user-spawned tag, so
        /// a car drops out of this query once it gets its component.
        /// </summary>
        private EntityQuery _uninitializedQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            // 1. Create the config and state singleton
            var configEntity = state.EntityManager.CreateEntity();
            state.EntityManager.AddComponentData(configEntity, new DriverBehaviourState { GlobalCounterIndex = 0 });
            var config = new DriverBehaviourConfigComponent
            {
                DrunkEvery = 10,         DrunkRandomModulo = 0,
                SpeederEvery = 10,       SpeederRandomModulo = 1,
                TailgaterEvery = 10,     TailgaterRandomModulo = 2,
                PhoneUserEvery = 10,     PhoneUserRandomModulo = 3
            };
            state.EntityManager.AddComponentData(configEntity, config);

            // 2. Setup Entity Query
            _uninitializedQuery = SystemAPI.QueryBuilder()
                .WithNone<DriverBehaviourComponent, TrafficWagonComponent, global::DotsCity.Scripts.GameFlow.DotsCity.ThirdParty.DormeLin.UserSpawnedVehicleTag>()
                .WithAll<SpeedComponent>()
                .Build();

            // Requiring the query means the system only runs on frames where at least one car is
            // still uninitialised.
            state.RequireForUpdate(_uninitializedQuery);
            state.RequireForUpdate<TrafficTag>();
            state.RequireForUpdate<DriverBehaviourConfigComponent>();
            state.RequireForUpdate<DriverBehaviourState>();
        }

        // Not Burst-compiled: the seed comes from the managed UnityEngine.Random.
        public void OnUpdate(ref SystemState state)
        {
            var ECB = new EntityCommandBuffer(Allocator.TempJob);

            // This is counted before the job runs, so it equals the number of cars the job will
            // tag and can advance the counter afterwards.
            int entityCount = _uninitializedQuery.CalculateEntityCount();

            // Retrieve the settings singleton
            var config = SystemAPI.GetSingleton<DriverBehaviourConfigComponent>();
            var behaviorSingleton = SystemAPI.GetSingletonRW<DriverBehaviourState>();

            var job = new DriverBehaviorAssignmentJob
            {
                ECB = ECB.AsParallelWriter(),
                GlobalCounterIndex = behaviorSingleton.ValueRO.GlobalCounterIndex,
                configComponent = config,
                RandomSeed = (uint)UnityEngine.Random.Range(1, int.MaxValue)
            };

            state.Dependency = job.ScheduleParallel(_uninitializedQuery, state.Dependency);
            // Completing here lets the counter update and the ECB playback happen in the same
            // frame, after the job has written all its commands.
            state.Dependency.Complete();

            // Increment the spawn counter
            behaviorSingleton.ValueRW.GlobalCounterIndex += entityCount;

            ECB.Playback(state.EntityManager);
            ECB.Dispose();
        }
    }

    [WithNone(typeof(DriverBehaviourComponent), typeof(global::DotsCity.Scripts.GameFlow.DotsCity.ThirdParty.DormeLin.UserSpawnedVehicleTag))]
    [BurstCompile]
    partial struct DriverBehaviorAssignmentJob : IJobEntity
    {
        public int GlobalCounterIndex;
        public EntityCommandBuffer.ParallelWriter ECB;
        [ReadOnly] public DriverBehaviourConfigComponent configComponent;
        public uint RandomSeed;

        [BurstCompile]
        private void Execute(Entity entity, [EntityIndexInQuery] int index)
        {
            // With the default config every Every value is 10 and the modulos differ, so a car
            // gets at most one flag: a counter of 20 and an index of 1 give 21 % 10 = 1, which
            // makes a speeder only.
            bool isDrunk = (GlobalCounterIndex + index) % configComponent.DrunkEvery == configComponent.DrunkRandomModulo;
            bool isSpeeder = (GlobalCounterIndex + index) % configComponent.SpeederEvery == configComponent.SpeederRandomModulo;
            bool isTailgater = (GlobalCounterIndex + index) % configComponent.TailgaterEvery == configComponent.TailgaterRandomModulo;
            bool isPhoneUser = (GlobalCounterIndex + index) % configComponent.PhoneUserEvery == configComponent.PhoneUserRandomModulo;

            // Stable and independent per-entity speed multiplier seed
            uint seed = HashCombine(RandomSeed, (uint)index);
            seed = HashCombine(seed, (uint)GlobalCounterIndex);
            var random = new Unity.Mathematics.Random(seed);

            // Gives a multiplier from 0.7 up to but not including 1.5.
            float speedMultiplier = random.NextFloat(0.7f, 1.5f);

            ECB.AddComponent(index, entity, new DriverBehaviourComponent
            {
                IsDrunk = isDrunk,
                IsSpeeder = isSpeeder,
                IsTailgater = isTailgater,
                IsPhoneUser = isPhoneUser,
                PreferredSpeedMultiplier = speedMultiplier,
                PreferredMinSpeeding = 0
            });
        }

        // Mixes a value into a hash seed
        [BurstCompile]
        internal static uint HashCombine(uint seed, uint value)
        {
            unchecked
            {
                const uint prime = 0x01000193; // 16777619
                // An xor and a multiply come first, then alternating shift-add and shift-xor steps
                // spread each input bit across the result, and all arithmetic wraps at 32 bits.
                uint a = (seed ^ value) * prime ^ 2166136261u;
                var b = a + (a << 13);
                var c = b ^ (b >> 7);
                var d = c + (c << 3);
                var e = d ^ (d >> 17);
                return e + (e << 5);
            }
        }
    }
}
