/*
 * Pushes each entity's sound volume and pitch onto its Unity audio source behaviour on the main
 * thread. OnCreate builds a query so the system runs only while some entity has the cache,
 * behaviour and volume components. OnUpdate visits entities whose SoundVolume changed and forwards
 * only values that differ from the cached ones.
 */
using Rentanix.DotsCity.Core.Sound;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Sound
{
    [UpdateInGroup(typeof(MainThreadInitGroup))]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    public partial class UnitySoundEntityVolumeSystem : SystemBase
    {
        private EntityQuery updateQuery;

        protected override void OnCreate()
        {
            base.OnCreate();

            updateQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadWrite<SoundCacheVolume>(),
                    ComponentType.ReadOnly<AudioSourceBehaviour>(),
                    ComponentType.ReadOnly<SoundVolume>(),
                },
            });

            // If no entity matches the query, OnUpdate is skipped entirely.
            RequireForUpdate(updateQuery);
        }

        protected override void OnUpdate()
        {
            // The change filter works per chunk, so unchanged entities that share a changed chunk
            // still arrive here, and the cache comparisons below drop them.
            foreach (var (audioSourceBehaviour, cacheSoundInfo, soundVolume) in SystemAPI.Query<SystemAPI.ManagedAPI.UnityEngineComponent<AudioSourceBehaviour>, RefRW<SoundCacheVolume>, SoundVolume>()
                .WithChangeFilter<SoundVolume>())
            {
                if (cacheSoundInfo.ValueRO.PreviousVolume != soundVolume.Volume)
                {
                    // Storing the value in the cache means a later frame with the same volume
                    // makes no further SetVolume call.
                    cacheSoundInfo.ValueRW.PreviousVolume = soundVolume.Volume;
                    audioSourceBehaviour.Value.SetVolume(soundVolume.Volume);
                }

                if (cacheSoundInfo.ValueRO.PreviousPitch != soundVolume.Pitch)
                {
                    cacheSoundInfo.ValueRW.PreviousPitch = soundVolume.Pitch;
                    audioSourceBehaviour.Value.SetPitch(soundVolume.Pitch);
                }
            }
        }
    }
}
