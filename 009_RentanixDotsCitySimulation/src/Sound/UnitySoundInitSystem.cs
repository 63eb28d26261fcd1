/*
 * Gives sound entities an audio source once a sound service is supplied. Until Initialize is
 * called, the system stays disabled. Each update, one-shot entities play at their position and are
 * destroyed. Other entities get a source from the service with the entity's volume and pitch. The
 * source and its Transform are then attached as managed components. Entities the service cannot
 * serve are destroyed through the command buffer.
 */
namespace Rentanix.DotsCity.Simulation.Sound
{
    using Rentanix.DotsCity.Core.Sound;
    using Rentanix.DotsCity.Simulation.Sound;
    using System.Collections.Generic;
    using Unity.Entities;
    using Unity.Transforms;
    using UnityEngine;

    [UpdateInGroup(typeof(InitGroup))]
    public partial class UnitySoundInitSystem : BeginInitSystemBase
    {
        private BuiltInSoundService soundService;

        /// <summary>
        /// Holds pending attachments so they can be made after the query loop ends rather than
        /// during iteration; it is emptied at the end of each update.
        /// </summary>
        private List<(Entity, AudioSourceBehaviour)> initList = new();
        private EntityQuery updateQuery;

        protected override void OnCreate()
        {
            base.OnCreate();

            updateQuery = SystemAPI.QueryBuilder().WithNone<AudioSourceBehaviour>()
               .WithAll<SoundComponent>()
               .Build();

            RequireForUpdate(updateQuery);

            // OnUpdate reads soundService, so the system only runs after Initialize has set it.
            Enabled = false;
        }

        protected override void OnUpdate()
        {
            var ecb = GetCommandBuffer();

            foreach (var (soundVolume, soundComponent, localTransform, entity) in SystemAPI.Query<SoundVolume, SoundComponent, LocalTransform>()
                .WithNone<AudioSourceBehaviour>()
                .WithEntityAccess())
            {
                if (EntityManager.HasComponent<OneShot>(entity))
                {
                    soundService.PlayOneShot(soundComponent.Id, localTransform.Position);
                    // The destroy is deferred through the command buffer, so iteration can
                    // continue.
                    ecb.DestroyEntity(entity);
                    continue;
                }

                bool loop = EntityManager.HasComponent<LoopSoundData>(entity);
                // The second argument is true when the entity has no LoopSoundData.
                var audioSource = soundService.GetSound(soundComponent.Id, !loop);

                if (audioSource != null)
                {
                    initList.Add((entity, audioSource));
                    audioSource.SetVolume(soundVolume.Volume);
                    audioSource.SetPitch(soundVolume.Pitch);
                }
                else
                {
                    // A null source means the sound cannot be set up, so the entity is removed.
                    ecb.DestroyEntity(entity);
                }
            }

            // Structural changes are made here, after the foreach, so they do not happen
            // mid-iteration.
            for (int i = 0; i < initList.Count; i++)
            {
                EntityManager.AddComponentObject(initList[i].Item1, initList[i].Item2);
                // Attaching the Transform too makes the entity's managed components hold both the
                // behaviour and its Transform.
                EntityManager.AddComponentObject(initList[i].Item1, initList[i].Item2.Transform);
            }

            initList.Clear();
            AddCommandBufferForProducer();
        }

        public void Initialize(BuiltInSoundService soundService)
        {
            this.soundService = soundService;
            Enabled = true;
        }
    }
}
