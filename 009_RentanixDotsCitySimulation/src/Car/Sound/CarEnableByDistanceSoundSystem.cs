/*
 * Turns each driven, on-screen car's HasSoundTag on or off depending on how close it is to the
 * single cull point, compared by squared distance against a shared config value. When a car leaves
 * range, the job enables PooledEventTag on the car's sound entity, clears the car's reference to
 * it and disables the tag.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Sound;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Car.Sound
{
    [UpdateInGroup(typeof(PreEarlyJobGroup))]
    [BurstCompile, DisableAutoTypeRegistration, DisableAutoCreation]
    public partial struct CarEnableByDistanceSoundSystem : ISystem
    {
        private EntityQuery cullPointGroup;
        private EntityQuery enableSoundQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            cullPointGroup = SystemAPI.QueryBuilder().WithAll<CullPointTag, LocalTransform>().Build();
            // WithPresent matches cars whose HasSoundTag is disabled too, so out-of-range cars can
            // be switched back on.
            enableSoundQuery = SystemAPI.QueryBuilder().WithPresent<HasSoundTag>().WithAll<InViewOfCameraTag, HasDriverTag, CarSoundData>().Build();
            state.RequireForUpdate(cullPointGroup);
            state.RequireForUpdate(enableSoundQuery);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // GetSingleton throws unless exactly one entity matches, so one cull point and one
            // sound config must exist.
            var job = new EnableSoundJob()
            {
                CullPointPosition = cullPointGroup.GetSingleton<LocalTransform>().Position,
                PooledEventTagLookup = SystemAPI.GetComponentLookup<PooledEventTag>(),
                CarSoundCommonConfigReference = SystemAPI.GetSingleton<CarSoundCommonConfigReference>(),
            };

            // Scheduled as a single job rather than in parallel, since the lookup writes to sound
            // entities other than the one being iterated.
            state.Dependency = job.Schedule(state.Dependency);
        }

        [WithAll(typeof(InViewOfCameraTag), typeof(HasDriverTag))]
        [WithPresent(typeof(HasSoundTag))]
        [BurstCompile]
        public partial struct EnableSoundJob : IJobEntity
        {
            public ComponentLookup<PooledEventTag> PooledEventTagLookup;

            [ReadOnly]
            public float3 CullPointPosition;

            [ReadOnly]
            public CarSoundCommonConfigReference CarSoundCommonConfigReference;

            void Execute(ref CarSoundData carSoundData, EnabledRefRW<HasSoundTag> hasSoundTagRW, in LocalTransform transform)
            {
                // Cars still waiting for initialization keep their current tag state.
                if (carSoundData.WaitForInit)
                {
                    return;
                }
                // Squared values skip the square root: with EnableDistanceSq 400, a car 19 units
                // away is in range; at exactly 20 it is not.
                var result = math.distancesq(transform.Position, CullPointPosition) < CarSoundCommonConfigReference.Config.Value.EnableDistanceSq;

                // Writes happen only when the state flips.
                if (hasSoundTagRW.ValueRO != result)
                {
                    if (!result)
                    {                        
                        if (carSoundData.SoundEntity != Entity.Null)
                        {
                            PooledEventTagLookup.SetComponentEnabled(carSoundData.SoundEntity, true);
                            // Clearing the reference stops a later pass from enabling
                            // PooledEventTag on the same entity again.
                            carSoundData.SoundEntity = Entity.Null;
                        }

                        hasSoundTagRW.ValueRW = false;
                        return;
                    }

                    hasSoundTagRW.ValueRW = true;
                }
            }
        }
    }
}
