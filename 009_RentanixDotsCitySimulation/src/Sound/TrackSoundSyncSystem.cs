/*
 * Two systems copy entity world positions onto Unity audio source transforms. Untracked sound
 * entities follow their own LocalToWorld during MainThreadInitGroup, while entities with
 * TrackSoundComponent follow their target entity's LocalToWorld during MonoSyncGroup. Both opt out
 * of automatic creation, so they run only once created explicitly.
 */
using System.Runtime.CompilerServices;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Core.Sound;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Simulation.Sound
{
    /// <summary>
    /// Syncs localToWorld for all managed game objects to the transform in the hybrid entity.
    /// </summary>
    [DisableAutoTypeRegistration]
    [DisableAutoCreationAttribute]
    [UpdateInGroup(typeof(MainThreadInitGroup))]
    public partial class UnitySoundSyncPositionSystem : SystemBase
    {
        EntityQuery updateQuery;

        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();

            // Excluding TrackSoundComponent keeps this system and the tracking system below from
            // writing the same audio transform.
            updateQuery = new EntityQueryBuilder(Allocator.Temp)
                .WithNone<TrackSoundComponent>()
                .WithAll<AudioSourceBehaviour>()
                .Build(this);

            // OnUpdate is skipped entirely while no entity matches the query.
            RequireForUpdate(updateQuery);
        }

        [Preserve]
        protected override void OnUpdate()
        {
            // The loop also requires LocalToWorld, so matching entities without it are silently
            // skipped.
            foreach (var (audioSourceBehaviour, localToWorld) in SystemAPI.Query<SystemAPI.ManagedAPI.UnityEngineComponent<AudioSourceBehaviour>, LocalToWorld>().WithNone<TrackSoundComponent>())
            {
                audioSourceBehaviour.Value.Transform.position = localToWorld.Position;
            }
        }
    }

    [DisableAutoTypeRegistration]
    [DisableAutoCreationAttribute]
    [UpdateInGroup(typeof(MonoSyncGroup))]
    public partial class UnitySoundTrackTargetEntitySystem : SystemBase
    {
        EntityQuery updateQuery;

        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();

            updateQuery = new EntityQueryBuilder(Allocator.Temp)
               .WithAll<AudioSourceBehaviour, TrackSoundComponent>()
               .Build(this);

            RequireForUpdate(updateQuery);

        }

        [Preserve]
        protected override void OnUpdate()
        {
            // Read-only lookup, rebuilt every update, used to read target positions.
            var localTransformForAll = GetComponentLookup<LocalToWorld>(true);
            var disableEventLookup = GetComponentLookup<PooledEventTag>();

            // The discarded LocalTransform element only restricts the loop to sound entities that
            // have one.
            foreach (var (audioSourceBehaviour, track, _, entity) in SystemAPI.Query<SystemAPI.ManagedAPI.UnityEngineComponent<AudioSourceBehaviour>, TrackSoundComponent, LocalTransform>().WithEntityAccess())
            {
                // This is false when the target no longer exists or lacks LocalToWorld.
                if (localTransformForAll.HasComponent(track.TargetEntity))
                {
                    var position = localTransformForAll[track.TargetEntity].Position;
                    audioSourceBehaviour.Value.Transform.position = position;
                }
                else
                {
                    // Enables PooledEventTag on the sound entity itself, not the target; the audio
                    // keeps its last position.
                    disableEventLookup.SetComponentEnabled(entity, true);
                }
            }
        }
    }
}
