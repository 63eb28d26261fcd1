using Rentanix.AnimationBaker.Entities;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Hybrid.Core;
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Rentanix.Extensions;
using Unity.Collections;
using Unity.Entities;
using Unity.Rendering;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Swaps a hybrid/GPU pedestrian out of view back to its GPU skin: its hybrid skin goes back to its pool, and its GPU
    /// skin plays the GPU animation of its animation state (or the one it has taken) from where the hybrid skin was.
    /// </summary>
    public partial struct HybridGPUUnloadJob : IJobEntity
    {
        public EntityCommandBuffer CommandBuffer;
        public AnimatorDataProviderSystem.Singleton AnimatorDataProvider;
        public CrowdSkinProviderSystem.Singleton CrowdSkinProvider;
        [ReadOnly] public ComponentLookup<CustomAnimatorStateTag> CustomAnimatorStateTagLookup;
        [ReadOnly] public ComponentLookup<TakenAnimationDataComponent> TakenAnimationDataLookup;
        public float Timestamp;

        private void Execute(Entity entity, Transform transform, ref SkinAnimatorData skinAnimatorData, ref PedestrianCommonSettings pedestrianCommonSettings, in AnimationStateComponent animationStateComponent)
        {
            pedestrianCommonSettings.LoadSkinTimestamp = Timestamp;

            skinAnimatorData.CurrentAnimationHash = TakenAnimationDataLookup.TryGetComponent(entity, out var taken) ? taken.AnimationHash : AnimatorDataProvider.GetGPUHash(animationStateComponent.AnimationState);
            skinAnimatorData.StartAnimationTime = animationStateComponent.StartTime;

            transform.gameObject.ReturnToPool();

            CommandBuffer.RemoveComponent<Transform>(entity);
            CommandBuffer.RemoveComponent<Animator>(entity);
            CommandBuffer.SetComponentEnabled<HybridLegacySkinTag>(entity, false);
            CommandBuffer.SetComponentEnabled<CopyTransformToGameObject>(entity, false);
            CommandBuffer.SetComponentEnabled<GPUSkinTag>(entity, true);
            CommandBuffer.SetComponentEnabled<MaterialMeshInfo>(entity, true);
            CommandBuffer.SetSharedComponent(entity, new WorldEntitySharedType(EntityWorldType.PureEntity));
        }
    }
}
