using Rentanix.AnimationBaker.Entities;
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Unity.Burst;
using Unity.Entities;
using Unity.Rendering;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Loads a pedestrian's GPU skin: its render bounds from the crowd skins, its mesh drawn and its skin marked loaded,
    /// and its movement state flagged so its animation is chosen again. With ForceDisableUpdate (a pedestrian shown by
    /// its hybrid skin) the GPU skin and its mesh stay off.
    /// </summary>
    [BurstCompile]
    public partial struct LoadSkinBoundsJob : IJobEntity
    {
        public CrowdSkinProviderSystem.Singleton CrowdSkinProvider;
        public float Timestamp;
        public bool ForceDisableUpdate;

        private void Execute(ref SkinAnimatorData skinAnimatorData, ref RenderBounds renderBounds, EnabledRefRW<GPUSkinTag> gpuSkinTagRW, EnabledRefRW<HasSkinTag> hasSkinTagRW,
            EnabledRefRW<MaterialMeshInfo> materialMeshInfoRW, EnabledRefRW<MovementStateChangedEventTag> movementStateChangedEventTagRW)
        {
            renderBounds.Value = CrowdSkinProvider.GetBounds(skinAnimatorData.SkinIndex);
            skinAnimatorData.StartAnimationTime = Timestamp;
            hasSkinTagRW.ValueRW = true;
            movementStateChangedEventTagRW.ValueRW = true;
            materialMeshInfoRW.ValueRW = !ForceDisableUpdate;
            gpuSkinTagRW.ValueRW = !ForceDisableUpdate;
        }
    }
}
