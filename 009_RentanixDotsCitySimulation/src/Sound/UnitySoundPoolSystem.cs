using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Core.Sound;
using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Sound
{
    /// <summary>
    /// Hands the audio source of each pooled sound entity (PooledEventTag enabled) back to its pool
    /// and destroys the entity.
    /// </summary>
    [DisableAutoCreation]
    [UpdateInGroup(typeof(MainThreadEventPlaybackGroup))]
    public partial class UnitySoundPoolSystem : SystemBase
    {
        protected override void OnUpdate()
        {
            var commandBuffer = new EntityCommandBuffer(Allocator.Temp);

            foreach (var (audioSource, entity) in SystemAPI.Query<SystemAPI.ManagedAPI.UnityEngineComponent<AudioSourceBehaviour>>().WithAll<PooledEventTag>().WithEntityAccess())
            {
                audioSource.Value.Release();
                commandBuffer.DestroyEntity(entity);
            }

            commandBuffer.Playback(EntityManager);
            commandBuffer.Dispose();
        }
    }
}
