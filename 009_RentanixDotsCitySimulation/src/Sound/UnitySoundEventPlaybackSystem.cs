/*
 * Replays pending sound requests on Unity audio sources from the main thread. Each update visits
 * only chunks whose SoundEventComponent changed. It maps the requested event onto the entity's
 * AudioSourceBehaviour and then resets the request to Default, so each request runs once.
 */
namespace Rentanix.DotsCity.Simulation.Sound
{
    using Rentanix.DotsCity.Core.Sound;
    using Rentanix.DotsCity.Simulation.Sound;
    using Unity.Entities;

    [UpdateInGroup(typeof(MainThreadEventPlaybackGroup))]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    public partial class UnitySoundEventPlaybackSystem : SystemBase
    {
        /// <summary>
        /// Matches entities that have both a writable SoundEventComponent and an
        /// AudioSourceBehaviour; the system is skipped while none exist.
        /// </summary>
        private EntityQuery updateQuery;

        protected override void OnCreate()
        {
            base.OnCreate();

            updateQuery = SystemAPI.QueryBuilder().WithAllRW<SoundEventComponent>()
                .WithAll<AudioSourceBehaviour>()
                .Build();

            RequireForUpdate(updateQuery);
        }

        protected override void OnUpdate()
        {
            foreach (var (audioSourceBehaviour, soundEventComponent) in SystemAPI.Query<SystemAPI.ManagedAPI.UnityEngineComponent<AudioSourceBehaviour>, RefRW<SoundEventComponent>>()
                .WithChangeFilter<SoundEventComponent>())
            {
                // Default means nothing is pending, so the entity is left untouched.
                if (soundEventComponent.ValueRO.NewEvent == SoundEventType.Default)
                {
                    continue;
                }

                // Event values other than these three do nothing here but are still cleared below.
                switch (soundEventComponent.ValueRO.NewEvent)
                {
                    case SoundEventType.Stop:
                        audioSourceBehaviour.Value.Stop();
                        break;
                    case SoundEventType.StopFadeout:
                        audioSourceBehaviour.Value.StopFadeout();
                        break;
                    case SoundEventType.Play:
                        audioSourceBehaviour.Value.Replay();
                        break;
                }

                // Clearing the request stops the same event from replaying on later updates.
                soundEventComponent.ValueRW.NewEvent = SoundEventType.Default;
            }
        }
    }
}
