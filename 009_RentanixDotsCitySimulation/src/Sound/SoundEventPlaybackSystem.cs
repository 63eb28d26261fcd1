/*
 * Turns queued one-shot sound requests into sound entities. Callers read the Singleton component
 * from the system's entity and call PlayOneShot, which enqueues into the same NativeQueue the
 * system owns. Each OnUpdate drains the whole queue on the main thread and creates one entity per
 * request, at full volume and at the requested position.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Sound
{
    /// <summary>
    /// Plays the one-shot sounds that jobs queue through its singleton: each becomes a OneShot sound
    /// entity, which UnitySoundInitSystem plays at its place.
    /// </summary>
    [UpdateInGroup(typeof(MainThreadEventPlaybackGroup))]
    public partial struct SoundEventPlaybackSystem : ISystem
    {
        public struct Singleton : IComponentData
        {
            internal NativeQueue<OneShotEvent> Events;

            public void PlayOneShot(int soundId, float3 position)
            {
                Events.Enqueue(new OneShotEvent { SoundId = soundId, Position = position });
            }
        }

        internal struct OneShotEvent
        {
            public int SoundId;
            public float3 Position;
        }

        private NativeQueue<OneShotEvent> events;

        public void OnCreate(ref SystemState state)
        {
            events = new NativeQueue<OneShotEvent>(Allocator.Persistent);
            // The component holds a copy of the queue handle, so enqueues made through it land in
            // events.
            state.EntityManager.AddComponentData(state.SystemHandle, new Singleton { Events = events });
        }

        public void OnDestroy(ref SystemState state)
        {
            events.Dispose();
        }

        public void OnUpdate(ref SystemState state)
        {
            // Drains everything queued since the last update, so no request waits more than one
            // update.
            while (events.Count > 0)
            {
                var oneShot = events.Dequeue();
                var entity = state.EntityManager.CreateEntity(typeof(SoundComponent), typeof(SoundVolume), typeof(LocalTransform), typeof(OneShot));
                state.EntityManager.SetComponentData(entity, new SoundComponent { Id = oneShot.SoundId });
                state.EntityManager.SetComponentData(entity, new SoundVolume { Volume = 1, Pitch = 1 });
                // The sound entity takes its position from the request and no rotation.
                state.EntityManager.SetComponentData(entity, LocalTransform.FromPositionRotation(oneShot.Position, quaternion.identity));
            }
        }
    }
}
