/*
 * Moves GameObject Transforms smoothly between two stored entity poses on presentation frames. It
 * measures how far the current frame lies past the latest traffic fixed step, as a fraction of
 * that step, then blends the previous and current pose by that fraction and writes the result onto
 * the linked Transform. The entity list and the transform access array both come from the same
 * query, and the job pairs them by index.
 */
using Rentanix.Extensions;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Jobs;

namespace Rentanix.DotsCity.Hybrid.Core
{
    [UpdateInGroup(typeof(PresentationSystemGroup))]
    [BurstCompile]
    public partial struct InterpolateTransformToGameObjectNoPhysicsSystem : ISystem
    {
        private EntityQuery m_Query;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            m_Query = SystemAPI.QueryBuilder()
                .WithPresent<CopyTransformToGameObject>()
                .WithAll<InterpolateTransformDataNoPhysics>()
                .WithAllRW<Transform>().Build();

            state.RequireForUpdate(m_Query);
            state.RequireForUpdate<MostRecentTrafficFixedTime>();
        }

        public void OnUpdate(ref SystemState state)
        {
            var fixedRateData = SystemAPI.QueryBuilder().WithAll<MostRecentTrafficFixedTime>().WithOptions(EntityQueryOptions.IncludeSystems).Build().GetSingleton<MostRecentTrafficFixedTime>();
            var worldTime = state.WorldUnmanaged.Time;
            var timeSinceFixedUpdate = (float)(worldTime.ElapsedTime - fixedRateData.ElapsedTime);
            var deltaTime = fixedRateData.DeltaTime;

            // Example: with a 0.02 s step and 0.005 s elapsed since it, alpha is 0.25; anything
            // past a full step clamps to 1. A near-zero step skips the division and snaps straight
            // to the current pose.
            float alpha = deltaTime > 1e-6f ? math.saturate(timeSinceFixedUpdate / deltaTime) : 1.0f;

            // The entities are gathered asynchronously, and the job is scheduled on entitiesHandle
            // so it reads them only once the list is filled.
            var entities = m_Query.ToEntityListAsync(Allocator.TempJob, state.Dependency, out var entitiesHandle);

            state.Dependency = new InterpJob()
            {
                Alpha = alpha,
                Entities = entities,
                CopyLookup = SystemAPI.GetComponentLookup<CopyTransformToGameObject>(true),
                HybridPhysicsTagLookup = SystemAPI.GetComponentLookup<HybridPhysicsObjectTag>(true),
                InterpLookup = SystemAPI.GetComponentLookup<InterpolateTransformDataNoPhysics>(true)
            }.Schedule(m_Query.GetTransformAccessArray(), entitiesHandle);

            // The list is freed only after the job scheduled above completes.
            entities.Dispose(state.Dependency);
        }

        [BurstCompile]
        private struct InterpJob : IJobParallelForTransform
        {
            public float Alpha;

            [ReadOnly]
            public NativeList<Entity> Entities;

            [ReadOnly]
            public ComponentLookup<CopyTransformToGameObject> CopyLookup;

            [ReadOnly]
            public ComponentLookup<HybridPhysicsObjectTag> HybridPhysicsTagLookup;

            [ReadOnly]
            public ComponentLookup<InterpolateTransformDataNoPhysics> InterpLookup;

            public void Execute(int index, TransformAccess transform)
            {
                var entity = Entities[index];

                // The query also matches entities whose CopyTransformToGameObject is disabled;
                // those are skipped here and their Transform is left as it is.
                if (!CopyLookup.IsComponentEnabled(entity))
                    return;

                var interpData = InterpLookup[entity];

                var interpPosition = math.lerp(interpData.PreviousPosition, interpData.CurrentPosition, Alpha);
                var interpRotation = math.slerp(interpData.PreviousRotation, interpData.CurrentRotation, Alpha);

                if (HybridPhysicsTagLookup.HasComponent(entity))
                {
                    // For hybrid physics objects the GameObject keeps its own height, so only X/Z
                    // position and rotation are interpolated.
                    interpPosition.y = transform.position.y;
                }

                transform.position = new Vector3(interpPosition.x, interpPosition.y, interpPosition.z);
                transform.rotation = new Quaternion(interpRotation.value.x, interpRotation.value.y, interpRotation.value.z, interpRotation.value.w);
            }
        }
    }
}
