/*
 * Hides GPU-skinned entities that lack InViewOfCameraTag and DisableUnloadSkinTag by turning off
 * their MaterialMeshInfo and HasSkinTag enabled bits. OnCreate builds a query for those entities
 * so the system skips updates when none match. OnUpdate schedules a single-threaded job whose
 * attributes repeat the same filters and clears both bits on each matching entity.
 */
using Rentanix.AnimationBaker.Entities;
using Rentanix.DotsCity.Core;
using Unity.Burst;
using Unity.Entities;
using Unity.Rendering;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Disables the <b>MaterialMeshInfo</b> and <b>HasSkinTag</b> of GPU-skinned entities that are out of the camera view.
    /// </summary>
    [BurstCompile]
    [UpdateInGroup(typeof(LateEventGroup))]
    [DisableAutoTypeRegistration]
    [DisableAutoCreation]
    public partial struct UnloadGPUSkinSystem : ISystem
    {
        /// <summary>
        /// Used only to gate updates, since the job builds its own query from its attributes and
        /// parameters.
        /// </summary>
        private EntityQuery unloadQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            unloadQuery = state.GetEntityQuery
            (
                ComponentType.ReadWrite<HasSkinTag>(),
                ComponentType.ReadWrite<MaterialMeshInfo>(),
                ComponentType.ReadOnly<GPUSkinTag>(),
                ComponentType.Exclude<DisableUnloadSkinTag>(),
                ComponentType.Exclude<InViewOfCameraTag>()
            );

            state.RequireForUpdate(unloadQuery);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var job = new UnloadGPUSkinJob();
            job.Schedule();
        }

        [WithAll(typeof(GPUSkinTag))]
        [WithNone(typeof(InViewOfCameraTag), typeof(DisableUnloadSkinTag))]
        [BurstCompile]
        public partial struct UnloadGPUSkinJob : IJobEntity
        {
            private void Execute
            (
                EnabledRefRW<MaterialMeshInfo> materialMeshInfoRW,
                EnabledRefRW<HasSkinTag> hasSkinTagRW
            )
            {
                // Disabling MaterialMeshInfo stops the entity from being rendered.
                materialMeshInfoRW.ValueRW = false;
                hasSkinTagRW.ValueRW = false;
            }
        }
    }
}
