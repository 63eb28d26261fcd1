/*
 * Each update reads the single cull point position and the camera view-projection matrix, then
 * runs a parallel job over the cull query that sorts every entity into one of three cull states.
 * Only when an entity's state changes is the new state handed to CullStateUtils.ChangeState,
 * together with the three enableable tags. Ranges come from each entity's shared
 * CullCameraSharedConfig, so entities with different configs are judged against different
 * distances.
 */
using Rentanix.Extensions;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Core
{
    /// <summary>
    /// The cull state of entities without a pre-init state (no PreInitInCameraTag): in view of the
    /// camera, close to it, or culled, by their distance from the cull point and whether the camera
    /// sees them.
    /// </summary>
    [UpdateInGroup(typeof(CullSimulationGroup))]
    [BurstCompile]
    public partial struct CalcCullingSystem : ISystem
    {
        private EntityQuery cullPointGroup;
        private EntityQuery cameraDataGroup;
        private EntityQuery cullGroup;

        public void OnCreate(ref SystemState state)
        {
            cullPointGroup = SystemAPI.QueryBuilder().WithAll<CullPointTag, LocalTransform>().Build();
            cameraDataGroup = SystemAPI.QueryBuilder().WithAll<CameraData>().Build();
            // WithNone skips entities whose PooledEventTag is enabled, and WithAbsent leaves out
            // any entity that carries PreInitInCameraTag at all. WithPresentRW matches the tags
            // whether enabled or not, so the job can flip their enabled bits.
            cullGroup = SystemAPI.QueryBuilder().WithNone<PooledEventTag>().WithAbsent<PreInitInCameraTag>().WithAllRW<CullStateComponent>().WithPresentRW<CulledEventTag, InPermittedRangeTag>().WithPresentRW<InViewOfCameraTag>().WithAll<LocalTransform, CullCameraSharedConfig>().Build();

            // The system runs only when all three queries match, and the two singleton reads in
            // OnUpdate need exactly one cull point and one camera data entity.
            state.RequireForUpdate(cullPointGroup);
            state.RequireForUpdate(cameraDataGroup);
            state.RequireForUpdate(cullGroup);
        }

        public void OnUpdate(ref SystemState state)
        {
            state.Dependency = new CalcCullJob
            {
                CullPointPosition = cullPointGroup.GetSingleton<LocalTransform>().Position,
                ViewProjectionMatrix = cameraDataGroup.GetSingleton<CameraData>().ViewProjectionMatrix,
            }.ScheduleParallel(cullGroup, state.Dependency);
        }

        [BurstCompile]
        public partial struct CalcCullJob : IJobEntity
        {
            [ReadOnly] public float3 CullPointPosition;
            [ReadOnly] public UnityEngine.Matrix4x4 ViewProjectionMatrix;

            private void Execute(
                ref CullStateComponent cullComponent,
                EnabledRefRW<CulledEventTag> culledTagRW,
                EnabledRefRW<InPermittedRangeTag> inPermittedRangeTagRW,
                EnabledRefRW<InViewOfCameraTag> inViewOfCameraTagRW,
                in CullCameraSharedConfig config,
                in LocalTransform transform)
            {
                // Distances stay squared, which saves a square root per entity; the config ranges
                // are squared at authoring time so the two can be compared directly.
                var distanceSQ = config.IgnoreY
                    ? math.distancesq(transform.Position.Flat(), CullPointPosition.Flat())
                    : math.distancesq(transform.Position, CullPointPosition);

                bool visibleCamera = CullUtils.InViewOfCamera(ViewProjectionMatrix, transform.Position, config.ViewPortOffset);
                // Entities the camera does not see use the behind ranges; the preinit ranges are
                // not read here.
                var visibleDistanceSQ = visibleCamera ? config.VisibleDistanceSQ : config.BehindVisibleDistanceSQ;
                var maxDistanceSQ = visibleCamera ? config.MaxDistanceSQ : config.BehindMaxDistanceSQ;

                // Example: with ranges 10000 and 40000 (100 m and 200 m), an entity 150 m away
                // gives 22500, which is not below 10000 but is below 40000, so CloseToCamera. At
                // exactly 200 m it is Culled, because both tests are strict.
                var calculatedState = distanceSQ < visibleDistanceSQ ? CullState.InViewOfCamera : distanceSQ < maxDistanceSQ ? CullState.CloseToCamera : CullState.Culled;

                if (cullComponent.State != calculatedState)
                {
                    CullStateUtils.ChangeState(calculatedState, ref cullComponent, ref culledTagRW, ref inPermittedRangeTagRW, ref inViewOfCameraTagRW);
                }
            }
        }
    }
}
