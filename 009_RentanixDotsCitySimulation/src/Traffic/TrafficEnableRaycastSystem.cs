/*
 * Decides on each update which driven traffic cars get TrafficRaycastTag enabled. OnCreate builds
 * the target query once, from the general settings and the detection mode, and shares a target set
 * through a Singleton. OnUpdate clears that set and refills it from the query. It enables the tag
 * on a car when casting is always on, or when the car is near a target and is not a target itself.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Chooses which cars cast ahead for obstacles this step (TrafficRaycastTag on): with
    /// DetectObstacleMode.RaycastOnly every driven car, whatever its cast hits; otherwise the cars
    /// within MaxRayLength of a raycast target (TrafficRaycastObstacleTargetQueryProvider: the
    /// custom raycast targets, and collided cars without avoidance support), whose hits on those
    /// targets alone count (Singleton.HasEntity).
    /// </summary>
    [UpdateInGroup(typeof(RaycastGroup), OrderFirst = true)]
    [DisableAutoCreation]
    [BurstCompile]
    public partial struct TrafficEnableRaycastSystem : ISystem
    {
        public struct Singleton : IComponentData
        {
            /// <summary>
            /// This is the same set as the system's field, so HasEntity sees what the current
            /// update filled in.
            /// </summary>
            internal NativeHashSet<Entity> Targets;

            public bool HasEntity(Entity entity) => Targets.Contains(entity);
        }

        private NativeHashSet<Entity> targets;
        private EntityQuery targetQuery;
        private bool hasCustomTargets;

        public static bool RaycastAlways(in TrafficCommonSettingsConfigBlobReference config) => config.Reference.Value.DetectObstacleMode == DetectObstacleMode.RaycastOnly;

        public void OnCreate(ref SystemState state)
        {
            targets = new NativeHashSet<Entity>(64, Allocator.Persistent);
            state.EntityManager.AddComponentData(state.SystemHandle, new Singleton { Targets = targets });
            var generalSettingsQuery = state.EntityManager.CreateEntityQuery(ComponentType.ReadOnly<TrafficGeneralSettingsReference>());

            // Without TrafficGeneralSettingsReference at creation, hasCustomTargets stays false
            // and only RaycastOnly mode ever enables the tag; the query is never rebuilt later.
            if (generalSettingsQuery.TryGetSingleton<TrafficGeneralSettingsReference>(out var general))
            {
                var mode = SystemAPI.GetSingleton<TrafficCommonSettingsConfigBlobReference>().Reference.Value.DetectObstacleMode;
                targetQuery = TrafficRaycastObstacleTargetQueryProvider.GetTargetQuery(state.EntityManager, in general, mode, out hasCustomTargets);
            }

            state.RequireForUpdate<TrafficCommonSettingsConfigBlobReference>();
            state.RequireForUpdate<RaycastConfigReference>();
        }

        public void OnDestroy(ref SystemState state)
        {
            targets.Dispose();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Cleared first so the set holds only this update's targets.
            targets.Clear();
            var always = RaycastAlways(SystemAPI.GetSingleton<TrafficCommonSettingsConfigBlobReference>());
            var targetPositions = new NativeList<float3>(Allocator.Temp);

            if (hasCustomTargets)
            {
                var entities = targetQuery.ToEntityArray(Allocator.Temp);
                var transforms = targetQuery.ToComponentDataArray<LocalToWorld>(Allocator.Temp);

                for (int i = 0; i < entities.Length; i++)
                {
                    targets.Add(entities[i]);
                    targetPositions.Add(transforms[i].Position);
                }
            }

            // Squared range is compared with squared distance: with a MaxRayLengthSQ of 400, a car
            // 15 m (225) from a target casts, and one 25 m (625) away does not.
            var rangeSQ = SystemAPI.GetSingleton<RaycastConfigReference>().Config.Value.MaxRayLengthSQ;

            // WithPresent includes cars whose tag is disabled, so the tag can be switched on as
            // well as off.
            foreach (var (transform, raycastTag, entity) in SystemAPI.Query<RefRO<LocalToWorld>, EnabledRefRW<TrafficRaycastTag>>().WithAll<TrafficTag, HasDriverTag>().WithPresent<TrafficRaycastTag>().WithEntityAccess())
            {
                var cast = always;

                for (int i = 0; i < targetPositions.Length && !cast; i++)
                {
                    // Stops at the first target in range. A car that is itself a target is never
                    // enabled here by range alone.
                    cast = math.distancesq(transform.ValueRO.Position, targetPositions[i]) < rangeSQ && !targets.Contains(entity);
                }

                raycastTag.ValueRW = cast;
            }
        }
    }
}
