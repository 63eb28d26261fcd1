/*
 * Gives NavMeshObstacle objects to vehicle entities that have an enabled NavMeshObstacleLoadTag.
 * The system starts disabled until Initialize supplies the factory. It then runs only while a
 * NavMeshObstacle prefab entity and a load tag exist. Each update, LoadNavmesh throttles each
 * vehicle, configures an obstacle from its NavMeshObstacleData and queues the vehicle. After the
 * queries, OnUpdate instantiates one prefab obstacle entity per queued vehicle and links the two
 * both ways through ObstacleEntity and EntityTrackerComponent. It also attaches the obstacle's
 * Transform as a managed component.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Traffic;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine.AI;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.NavMesh
{
    [UpdateInGroup(typeof(MainThreadInitGroup))]
    [DisableAutoTypeRegistration]
    [DisableAutoCreation]
    public partial class NavMeshObstacleLoader : EndInitSystemBase
    {
        /// <summary>
        /// Vehicle entities with their NavMeshObstacle transforms, collected in the query loops;
        /// the obstacle entities are created and attached once the loops finish; emptied every update.
        /// </summary>
        private List<(Entity, UnityEngine.Transform)> entities = new List<(Entity, UnityEngine.Transform)>();

        private NavMeshObstacleFactory navMeshObstacleFactory;
        private EntityQuery prefabQuery;

        private Entity prefabEntity;

        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();

            // IncludePrefab is required because entities carrying Prefab are left out of queries
            // by default.
            prefabQuery = new EntityQueryBuilder(Unity.Collections.Allocator.Temp)
                .WithAll<NavMeshObstaclePrefabTag, Prefab>()
                .WithOptions(EntityQueryOptions.IncludePrefab)
                .Build(EntityManager);

            RequireForUpdate(prefabQuery);

            RequireForUpdate<NavMeshObstacleLoadTag>();
            // Stays off until Initialize runs, since LoadNavmesh calls navMeshObstacleFactory.Get
            // and would fail on a null factory.
            Enabled = false;
        }

        [Preserve]
        protected override void OnStartRunning()
        {
            base.OnStartRunning();

            // GetSingletonEntity throws unless exactly one prefab matches. It is resolved once
            // here and reused by every update.
            prefabEntity = prefabQuery.GetSingletonEntity();
        }

        [Preserve]
        protected override void OnUpdate()
        {
            var currentTime = (float)CheckedStateRef.WorldUnmanaged.Time.ElapsedTime;
            var commandBuffer = GetCommandBuffer();

            var navMeshLoaderConfigReference = SystemAPI.GetSingleton<TrafficNavMeshLoaderConfigReference>();

            // In this mode, vehicles that carry InPermittedRangeTag are skipped; otherwise every
            // tagged vehicle is visited.
            if (navMeshLoaderConfigReference.Config.Value.LoadOnlyInView)
            {
                foreach (var (navMeshObstacleData, transform, entity) 
                    
                    in SystemAPI.Query<RefRW<NavMeshObstacleData>, LocalTransform>()
                    .WithAll<NavMeshObstacleLoadTag>()
                    .WithNone<InPermittedRangeTag>()
                    .WithEntityAccess())
                {
                    LoadNavmesh(ref commandBuffer, entity, ref navMeshObstacleData.ValueRW, transform, navMeshLoaderConfigReference, currentTime);
                }
            }
            else
            {
                foreach (var (navMeshObstacleData, transform, entity) 
                    
                    in SystemAPI.Query<RefRW<NavMeshObstacleData>, LocalTransform>()
                    .WithAll<NavMeshObstacleLoadTag>()
                    .WithEntityAccess())
                {
                    LoadNavmesh(ref commandBuffer, entity, ref navMeshObstacleData.ValueRW, transform, navMeshLoaderConfigReference, currentTime);
                }
            }

            // The obstacle entity is instantiated and the managed transform is added after both loops rather than inside them.
            for (int i = 0; i < entities.Count; i++)
            {
                var vehicleEntity = entities[i].Item1;
                // Instantiate is a structural change, which is not allowed while iterating
                // SystemAPI.Query, so it happens here instead.
                var entityObstacle = EntityManager.Instantiate(prefabEntity);
                var vehicleTransform = EntityManager.GetComponentData<LocalTransform>(vehicleEntity);

                // The data is re-read and written straight through EntityManager. This keeps the
                // LoadTime set in the loop and makes ObstacleEntity visible at once, without
                // waiting for playback.
                var obstacleData = EntityManager.GetComponentData<NavMeshObstacleData>(vehicleEntity);
                obstacleData.ObstacleEntity = entityObstacle;
                EntityManager.SetComponentData(vehicleEntity, obstacleData);

                // The obstacle starts at the vehicle's current pose; these two components are
                // applied only when the command buffer plays back.
                commandBuffer.SetComponent(entityObstacle, LocalTransform.FromPositionRotation(vehicleTransform.Position, vehicleTransform.Rotation));

                commandBuffer.SetComponent(entityObstacle, new EntityTrackerComponent
                {
                    LinkedEntity = vehicleEntity,
                    TrackOnlyInView = navMeshLoaderConfigReference.Config.Value.LoadOnlyInView
                });

                // Attaches the managed Transform immediately, rather than through the command
                // buffer.
                EntityManager.AddComponentObject(entityObstacle, entities[i].Item2);
            }

            // Emptied so the next update does not instantiate obstacles for these vehicles again.
            entities.Clear();

            AddCommandBufferForProducer();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void LoadNavmesh(ref EntityCommandBuffer commandBuffer, Entity entity, 
            ref NavMeshObstacleData navMeshObstacleData, in LocalTransform transform, 
            in TrafficNavMeshLoaderConfigReference navMeshLoaderConfig, float currentTime)
        {
            // Throttles attempts. For example, with LoadFrequency 0.5 and LoadTime 10, the vehicle
            // is skipped at 10.3 and proceeds at 10.5.
            var deltaTime = currentTime - navMeshObstacleData.LoadTime;

            if (deltaTime < navMeshLoaderConfig.Config.Value.LoadFrequency)
            {
                return;
            }

            // A vehicle already linked to an obstacle is skipped, but its load tag stays enabled,
            // so it is visited again on later updates.
            if (navMeshObstacleData.ObstacleEntity != Entity.Null)
            {
                return;
            }

            // Stamped before configuring, so the next attempt waits a full LoadFrequency.
            navMeshObstacleData.LoadTime = currentTime;

            var navMeshObstacle = navMeshObstacleFactory.Get();

            navMeshObstacle.center = navMeshObstacleData.Center;

            var offset = navMeshLoaderConfig.Config.Value.SizeOffset;

            // Only width and depth grow. For example, Size (2, 1.5, 4) with offset 0.5 gives (2.5,
            // 1.5, 4.5).
            navMeshObstacle.size = new UnityEngine.Vector3(
                navMeshObstacleData.Size.x + offset,
                navMeshObstacleData.Size.y,
                navMeshObstacleData.Size.z + offset);

            navMeshObstacle.carving = navMeshObstacleData.Carve;
            navMeshObstacle.carvingMoveThreshold = navMeshObstacleData.MoveThreshold;
            navMeshObstacle.carvingTimeToStationary = navMeshObstacleData.TimeToStationary;
            navMeshObstacle.carveOnlyStationary = navMeshObstacleData.CarveOnlyStationary;

            // The obstacle entity is instantiated after the query loops, so the real entity can be
            // stored in ObstacleEntity.
            entities.Add((entity, navMeshObstacle.transform));

            // Disabling the enableable tag drops the vehicle from both queries once the buffer
            // plays back.
            commandBuffer.SetComponentEnabled<NavMeshObstacleLoadTag>(entity, false);
        }

        /// <summary>
        /// Must be called before the system can run: it stores the factory and turns the system on.
        /// </summary>
        public void Initialize(NavMeshObstacleFactory navMeshObstacleFactory)
        {
            this.navMeshObstacleFactory = navMeshObstacleFactory;
            Enabled = true;
        }
    }
}
