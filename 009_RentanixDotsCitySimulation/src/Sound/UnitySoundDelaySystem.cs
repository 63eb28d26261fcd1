/*
 * Plays each entity's audio source after a per-entity delay. The first pass that finds a zero
 * finish timestamp sets it to elapsed time plus duration. Once world time reaches that timestamp,
 * the sound plays and the delay component is removed, so the entity leaves the query.
 */
using Rentanix.DotsCity.Core.Sound;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Simulation.Sound
{
    [UpdateInGroup(typeof(StructuralSystemGroup))]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    public partial class UnitySoundDelaySystem : BeginSimulationSystemBase
    {
        EntityQuery updateQuery;

        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();

            var queryBuilder = new EntityQueryBuilder(Allocator.Temp)
            .WithAllRW<SoundDelayData>()
            .WithAll<AudioSourceBehaviour>();

            updateQuery = queryBuilder.Build(this);

            // The system skips updates while no entity has both components.
            RequireForUpdate(updateQuery);
        }

        [Preserve]
        protected override void OnUpdate()
        {
            var time = (float)CheckedStateRef.WorldUnmanaged.Time.ElapsedTime;

            var ecb = GetCommandBuffer();

            foreach (var (audioSource, delayData, entity) in SystemAPI.Query<SystemAPI.ManagedAPI.UnityEngineComponent<AudioSourceBehaviour>, RefRW<SoundDelayData>>().WithEntityAccess())
            {
                // Zero means unset. At time 10 with Duration 2 this becomes 12, and playback waits
                // until then. Duration 0 plays in this same pass.
                if (delayData.ValueRO.FinishTimestamp == 0)
                {
                    delayData.ValueRW.FinishTimestamp = time + delayData.ValueRO.Duration;
                }

                if (delayData.ValueRO.FinishTimestamp <= time)
                {
                    audioSource.Value.Play();
                    // The removal goes through the command buffer because structural changes are
                    // not allowed while the query is being iterated.
                    ecb.RemoveComponent<SoundDelayData>(entity);
                }
            }

            AddCommandBufferForProducer();
        }
    }
}
