/*
 * Each update, gives every non-pooled cullable entity a cull state from its squared distance to
 * the single cull point and whether the camera sees its position, and switches its state tags only
 * when that state changes. OnCreate builds three queries. It lets the system run only when a cull
 * point, camera data, cullable entities and the cull config reference all exist. OnUpdate waits on
 * earlier jobs, reads the cull point position and view-projection matrix from singletons, and
 * passes them to a parallel job over the cull query.
 */
using Rentanix.Extensions;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine.Rendering;

namespace Rentanix.DotsCity.Core
{
    [UpdateInGroup(typeof(CullSimulationGroup))]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [BurstCompile]
    public partial struct CalcCameraCustomCullingPreinitSystem : ISystem
    {
        private EntityQuery cullPointGroup;
        private EntityQuery cameraDataGroup;
        private EntityQuery cullGroup;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            cullPointGroup = SystemAPI.QueryBuilder().WithAll<CullPointTag, LocalTransform>().Build();
            cameraDataGroup = SystemAPI.QueryBuilder().WithAll<CameraData>().Build();
            // The cull tags are required as present, not enabled, so entities whose tags are
            // currently disabled still match and the job can toggle them.
            cullGroup = SystemAPI.QueryBuilder().WithNone<PooledEventTag>().WithAllRW<CullStateComponent>().WithPresentRW<CulledEventTag, InPermittedRangeTag>().WithPresentRW<InViewOfCameraTag, PreInitInCameraTag>().WithAll<LocalTransform, CullCameraSharedConfig>().Build();

            state.RequireForUpdate(cullPointGroup);
            state.RequireForUpdate(cullGroup);
            state.RequireForUpdate(cameraDataGroup);
            state.RequireForUpdate<CullSystemConfigReference>();
        }

        [BurstCompile(DisableSafetyChecks = true)]
        public void OnUpdate(ref SystemState state)
        {
            // Waits for the jobs this system depends on before the singletons are read on the main
            // thread.
            state.Dependency.Complete();

            // GetSingleton expects exactly one matching entity, while RequireForUpdate only
            // guarantees at least one.
            var cullPointPosition = cullPointGroup.GetSingleton<LocalTransform>().Position;
            var viewProjectionMatrix = cameraDataGroup.GetSingleton<CameraData>().ViewProjectionMatrix;

            var calcCullJob = new CalcCullJob()
            {
                CullPointPosition = cullPointPosition,
                ViewProjectionMatrix = viewProjectionMatrix
            };

            // The job handle is stored back in state.Dependency so that later work waits for this
            // job.
            state.Dependency = calcCullJob.ScheduleParallel(cullGroup, state.Dependency);
        }

        [BurstCompile(DisableSafetyChecks = true)]
        public partial struct CalcCullJob : IJobEntity
        {
            [ReadOnly] public float3 CullPointPosition;
            [ReadOnly] public UnityEngine.Matrix4x4 ViewProjectionMatrix;

            private void Execute(
                ref CullStateComponent cullComponent,
                EnabledRefRW<CulledEventTag> culledTagRW,
                EnabledRefRW<InPermittedRangeTag> inPermittedRangeTagRW,
                EnabledRefRW<PreInitInCameraTag> preinitTagRW,
                EnabledRefRW<InViewOfCameraTag> inViewOfCameraTagRW,
                in CullCameraSharedConfig config,
                in LocalTransform transform
                )
            {
                float distanceSQ = 0;

                if (!config.IgnoreY)
                {
                    // Squared distances avoid a square root, so every config threshold is compared
                    // as a squared value.
                    distanceSQ = math.distancesq(transform.Position, CullPointPosition);
                }
                else
                {
                    distanceSQ = math.distancesq(transform.Position.Flat(), CullPointPosition.Flat());
                }

                bool visibleCamera = CullUtils.InViewOfCamera(ViewProjectionMatrix, transform.Position, config.ViewPortOffset);

                // Stays Culled if no threshold is met. Thresholds are checked nearest first and
                // the first match wins. For example, with VisibleDistanceSQ 100 and
                // PreinitDistanceSQ 400, a distance of 15 gives 225, which fails the first test
                // and yields PreInitInCamera.
                CullState calculatedState = CullState.Culled;

                if (visibleCamera)
                {
                    if (distanceSQ < config.VisibleDistanceSQ)
                    {
                        calculatedState = CullState.InViewOfCamera;
                    }
                    else
                    if (distanceSQ < config.PreinitDistanceSQ)
                    {
                        calculatedState = CullState.PreInitInCamera;
                    }
                    else
                    if (distanceSQ < config.MaxDistanceSQ)
                    {
                        calculatedState = CullState.CloseToCamera;
                    }
                }
                else
                {
                    // Special case. NPC isn't in the camera's FOV but, 
                    // is very close for example while watching from the falling roof, the head of the player is inside it.
                    // So, we have to instantly show all entities inside the BehindVisibleDistance zone. 

                    if (distanceSQ < config.BehindVisibleDistanceSQ)
                    {
                        // Entities outside the view use separate Behind* thresholds, so nearby
                        // unseen entities can still become visible or preinitialised.
                        calculatedState = CullState.InViewOfCamera;
                    }
                    else
                   if (distanceSQ < config.BehindPreinitDistanceSQ)
                    {
                        calculatedState = CullState.PreInitInCamera;
                    }
                    else
                   if (distanceSQ < config.BehindMaxDistanceSQ)
                    {
                        calculatedState = CullState.CloseToCamera;
                    }
                }

                // ChangeState runs only on a change, so the component and tags are left untouched
                // for entities whose state holds.
                if (cullComponent.State != calculatedState)
                {
                    CullStatePreinitUtils.ChangeState(calculatedState, ref cullComponent, ref culledTagRW, ref inPermittedRangeTagRW, ref preinitTagRW, ref inViewOfCameraTagRW);
                }
            }
        }
    }
}
