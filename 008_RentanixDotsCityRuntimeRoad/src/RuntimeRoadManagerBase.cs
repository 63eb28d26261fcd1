/*
 * Rebuilds road and traffic data at runtime against the default ECS world: it builds entity
 * archetypes for traffic nodes, pedestrian nodes and traffic lights, waits for the path graph,
 * node resolver and path hash map singletons, then runs the overridable Warmup step twice. After
 * Init turns true, subclasses use the protected helpers to retire cars and pedestrians tied to
 * removed paths and to create light entities. Most entity changes go through a caller-supplied
 * EntityCommandBuffer, so they take effect only when that buffer is played back. Awake must run
 * before InitRoutine, because the coroutine polls the queries that Awake creates.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.Simulation.Traffic.Authoring;
using Rentanix.DotsCity.Simulation.Traffic.Obstacle;
using Rentanix.DotsCity.Simulation.Pedestrian;
using System.Collections;
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using UnityEngine;
using Rentanix.DotsCity.Simulation.Level.Streaming;
using Unity.Transforms;
using Rentanix.Gameplay.Road;
using System.Collections.Generic;
using Rentanix.Attributes;
using Rentanix.DotsCity.Simulation.Road.Authoring;
using System.Linq;

using ThirdParty = global::DotsCity.Scripts.GameFlow.DotsCity.ThirdParty;
using Rentanix.Extensions;

namespace Rentanix.DotsCity.RuntimeRoad
{
    /// <summary>
    /// Nothing here starts InitRoutine, so a subclass has to run it as a coroutine and should wait
    /// for Init before relying on graph, nodeResolver or PathHashMap.
    /// </summary>
    public abstract class RuntimeRoadManagerBase : MonoBehaviourBase
    {
        /// <summary>
        /// Becomes true only after both warmup passes in InitRoutine have finished.
        /// </summary>
        public bool Init { get; private set; }
        public TrafficNodeResolverSystem.RuntimePathDataRef nodeResolver { get; private set; }
        public TrafficObstacleSystem.Singleton CarHashMap
        {
            get
            {
                // The system handle is looked up on every access, so each read returns the current
                // singleton value rather than a cached copy.
                var trafficObstacleSystem = World.DefaultGameObjectInjectionWorld.Unmanaged.GetExistingUnmanagedSystem<TrafficObstacleSystem>();

                if (EntityManager.HasComponent<TrafficObstacleSystem.Singleton>(trafficObstacleSystem))
                {
                    return EntityManager.GetComponentData<TrafficObstacleSystem.Singleton>(trafficObstacleSystem);
                }

                // A default singleton whose hash map reports IsCreated as false, which is why
                // every caller checks IsCreated before iterating.
                return default;
            }
        }

        public PedestrianPathHashMapSystem.Singleton PedestrianHashMap
        {
            get
            {
                var pedestrianHashMapSystem = World.DefaultGameObjectInjectionWorld.Unmanaged.GetExistingUnmanagedSystem<PedestrianPathHashMapSystem>();

                if (EntityManager.HasComponent<PedestrianPathHashMapSystem.Singleton>(pedestrianHashMapSystem))
                {
                    return EntityManager.GetComponentData<PedestrianPathHashMapSystem.Singleton>(pedestrianHashMapSystem);
                }

                return default;
            }
        }

        public TrafficNextPathHashMapSystem.Singleton TrafficNextMap
        {
            get
            {
                var trafficNextMapSystem = World.DefaultGameObjectInjectionWorld.Unmanaged.GetExistingUnmanagedSystem<TrafficNextPathHashMapSystem>();

                if (EntityManager.HasComponent<TrafficNextPathHashMapSystem.Singleton>(trafficNextMapSystem))
                {
                    return EntityManager.GetComponentData<TrafficNextPathHashMapSystem.Singleton>(trafficNextMapSystem);
                }

                return default;
            }
        }

        /// <summary>
        /// Resolves the default world's EntityManager on every access; nothing here caches it.
        /// </summary>
        protected EntityManager EntityManager => World.DefaultGameObjectInjectionWorld.EntityManager;

        protected bool WarmupComplete { get; set; }
        /// <summary>
        /// Stays false during the first warmup pass and becomes true for the second pass, and only
        /// when a PathHashMapSystem exists, so UpdatePathHashmapRef does nothing until then.
        /// </summary>
        protected bool RegisterPathHashMap { get; private set; }
        protected RefRW<PathHashMapSystem.Singleton> PathHashMap { get; private set; }

        protected EntityArchetype TrafficNodeArchetype { get; private set; }
        protected EntityArchetype PedestrianNodeArchetype { get; private set; }
        protected EntityArchetype TrafficLightArchetype { get; private set; }

        EntityQuery graphQuery;
        EntityQuery nodeResolverQuery;

        Entity graphEntity;
        SystemHandle pathHashMapSystem;

        /// <summary>
        /// A value copy of the graph singleton; edits to it reach the world only when SaveGraph
        /// writes it back.
        /// </summary>
        protected PathGraphSystem.Singleton graph;

        /// <summary>
        /// Subclasses that override Awake must call this base version, since InitRoutine polls
        /// these queries and the node helpers need the archetypes.
        /// </summary>
        protected virtual void Awake()
        {
            CreateArchetypes();

            graphQuery = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<PathGraphSystem.Singleton>());
            nodeResolverQuery = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<TrafficNodeResolverSystem.RuntimePathDataRef>());
        }

        protected IEnumerator InitRoutine()
        {
            // Polls once per frame until both the node resolver and the path graph singletons
            // exist; if either never appears, the coroutine never advances.
            while (true)
            {
                // Setup commands finished.
                if (nodeResolverQuery.CalculateEntityCount() != 0 && graphQuery.CalculateEntityCount() != 0)
                {
                    break;
                }

                yield return null;
            }

            graphEntity = graphQuery.GetSingletonEntity();
            graph = graphQuery.GetSingleton<PathGraphSystem.Singleton>();
            nodeResolver = nodeResolverQuery.GetSingleton<TrafficNodeResolverSystem.RuntimePathDataRef>();

            // Returns SystemHandle.Null when the world has no PathHashMapSystem, in which case the
            // wait for its singleton and hash map registration are both skipped.
            pathHashMapSystem = GetHashmapSystem();

            // Wait until Pathfinding system will initialize the hashmap.
            if (pathHashMapSystem != SystemHandle.Null)
            {
                while (true)
                {
                    if (EntityManager.HasComponent<PathHashMapSystem.Singleton>(pathHashMapSystem))
                    {
                        break;
                    }

                    yield return null;
                }
            }

            Warmup();

            // The base Warmup sets the flag synchronously; an override may leave it false and set
            // it later, for example from a job or another coroutine.
            yield return new WaitWhile(() => !WarmupComplete);

            if (pathHashMapSystem != SystemHandle.Null)
            {
                RegisterPathHashMap = true;
            }

            // WarmupComplete is cleared before the second pass so this wait resumes only once
            // the second warmup has finished.
            WarmupComplete = false;
            // Second pass, now with RegisterPathHashMap possibly true, so an override can also
            // update the pathfinding hash map this time.
            Warmup();

            yield return new WaitWhile(() => !WarmupComplete);

            Init = true;
        }

        protected virtual void Warmup()
        {
            WarmupComplete = true;
        }

        /// <summary>
        /// Clears the caller's reusable list first, fills it with the nodes connected to
        /// sourceEntity, then handles every (source, connected) pair with the overload below. The
        /// key order is source then connected, so only records stored under that direction are
        /// found.
        /// </summary>
        protected void DestroyPedestrian(ref EntityCommandBuffer commandBuffer, Entity sourceEntity, ref NativeList<Entity> connectedEntities, bool destroyEntityImmediate = false)
        {
            connectedEntities.Clear();
            PedestrianNodeEntityUtils.GetConnectedEntities(EntityManager, sourceEntity, ref connectedEntities);

            for (int i = 0; i < connectedEntities.Length; i++)
            {
                var connectedEntity = connectedEntities[i];
                DestroyPedestrian(ref commandBuffer, sourceEntity, connectedEntity, destroyEntityImmediate);
            }
        }

        protected void DestroyPedestrian(ref EntityCommandBuffer commandBuffer, Entity sourceNodeEntity, Entity connectedNodeEntity, bool destroyEntityImmediate = false)
        {
            var pedestrianHashMap = PedestrianHashMap.HashMap;

            // Returns without changes when the pedestrian singleton is missing, because the
            // property then yields a default, uncreated map.
            if (!pedestrianHashMap.IsCreated)
                return;

            var entityPair = new EntityPair(sourceNodeEntity, connectedNodeEntity);

            // The map can hold several pedestrians under one node pair; the do/while walks every
            // value stored for this key.
            bool hashFound = pedestrianHashMap.TryGetFirstValue(entityPair, out var temp, out var iterator);

            if (hashFound)
            {
                do
                {
                    // Entries without PooledEventTag are left untouched. Deferred mode enables the
                    // tag through the buffer, while immediate mode queues a destroy and does not
                    // return any GameObject to a pool.
                    if (EntityManager.HasComponent<PooledEventTag>(temp.Entity))
                    {
                        if (!destroyEntityImmediate)
                        {
                            commandBuffer.SetComponentEnabled<PooledEventTag>(temp.Entity, true);
                        }
                        else
                        {
                            commandBuffer.DestroyEntity(temp.Entity);
                        }
                    }

                } while (pedestrianHashMap.TryGetNextValue(out temp, ref iterator));
            }
        }

        /// <summary>
        /// Returns early when the next-path map is missing; otherwise it clears next-destination
        /// choices for each listed path index.
        /// </summary>
        protected void UnselectPaths(ref EntityCommandBuffer commandBuffer, NativeList<int> destroyPaths, NativeHashSet<Entity> ignoreEntities = default)
        {
            var trafficNextMap = TrafficNextMap.HashMap;

            if (!trafficNextMap.IsCreated)
                return;

            for (int i = 0; i < destroyPaths.Length; i++)
            {
                var pathIndex = destroyPaths[i];
                UnselectPath(ref commandBuffer, pathIndex, ignoreEntities);
            }
        }

        /// <summary>
        /// Every vehicle recorded as having chosen pathIndex as its next path gets
        /// NextDestinationNode set to Entity.Null and NextGlobalPathIndex set to -1 through the
        /// buffer. Entities in ignoreEntities keep their choice. A default set is not created, so
        /// with no set passed nobody is skipped.
        /// </summary>
        protected void UnselectPath(ref EntityCommandBuffer commandBuffer, int pathIndex, NativeHashSet<Entity> ignoreEntities = default)
        {
            var nextMap = TrafficNextMap;

            if (nextMap.HashMap.TryGetFirstValue(pathIndex, out var nextRecord, out var nextIterator))
            {
                do
                {
                    if (EntityManager.HasComponent<TrafficDestinationComponent>(nextRecord.Entity))
                    {
                        if (!ignoreEntities.IsCreated || !ignoreEntities.Contains(nextRecord.Entity))
                        {
                            // Reads the current component immediately and writes the modified copy
                            // through the buffer, so a later write to the same component before
                            // playback would replace this one.
                            var destination = EntityManager.GetComponentData<TrafficDestinationComponent>(nextRecord.Entity);

                            destination.NextDestinationNode = Entity.Null;
                            destination.NextGlobalPathIndex = -1;

                            commandBuffer.SetComponent<TrafficDestinationComponent>(nextRecord.Entity, destination);
                        }
                    }

                    nextMap = TrafficNextMap;
                }
                while (nextMap.HashMap.TryGetNextValue(out nextRecord, ref nextIterator));
            }
        }

        /// <summary>
        /// For each path index it can first clear vehicles' next-path selections, then retires
        /// every car recorded on that path. Nothing happens when the car hash map is missing.
        /// </summary>
        protected void DestroyTraffic(ref EntityCommandBuffer commandBuffer, NativeList<int> destroyPaths, bool uncludeUnselection = true, bool immediate = false)
        {
            var carHashMap = CarHashMap.CarHashMap;

            if (!carHashMap.IsCreated)
                return;

            for (int i = 0; i < destroyPaths.Length; i++)
            {
                var pathIndex = destroyPaths[i];

                if (uncludeUnselection)
                {
                    UnselectPath(ref commandBuffer, pathIndex);
                }

                var carHashFound = carHashMap.TryGetFirstValue(pathIndex, out var carHashData, out var iterator);

                if (carHashFound)
                {
                    do
                    {
                        // Only cars carrying PooledEventTag are touched. Deferred mode enables
                        // that tag, while immediate mode hands any linked GameObject to the pool
                        // right away and queues the entity destroy.
                        if (EntityManager.HasComponent<PooledEventTag>(carHashData.Entity))
                        {
                            if (!immediate)
                            {
                                commandBuffer.SetComponentEnabled<PooledEventTag>(carHashData.Entity, true);
                            }
                            else
                            {
                                // The GameObject is pooled now but the entity is destroyed only at
                                // playback, so the entity briefly outlives its Transform's object.
                                if (EntityManager.HasComponent<Transform>(carHashData.Entity))
                                {
                                    var component = EntityManager.GetComponentObject<Transform>(carHashData.Entity);
                                    ObjectPoolHelper.ReturnToPool(component.gameObject);
                                }

                                commandBuffer.DestroyEntity(carHashData.Entity);
                            }
                        }

                    } while (carHashMap.TryGetNextValue(out carHashData, ref iterator));
                }
            }
        }

        /// <summary>
        /// Collects entities instead of issuing commands, so the caller decides when and how to
        /// destroy them. The hash sets drop duplicates when one car appears under several paths.
        /// </summary>
        protected void DestroyTrafficRecord(NativeList<int> destroyPaths, ref NativeHashSet<Entity> destroyEntities, ref NativeHashSet<Entity> affectedUserEntities)
        {

            for (int i = 0; i < destroyPaths.Length; i++)
            {
                DestroyTrafficRecord(destroyPaths[i], ref destroyEntities, ref affectedUserEntities);
            }
        }

        protected void DestroyTrafficRecord(int pathIndex, ref NativeHashSet<Entity> destroyEntities, ref NativeHashSet<Entity> affectedUserEntities)
        {

            var carHashMap = CarHashMap.CarHashMap;

            if (!carHashMap.IsCreated)
                return;

            var carHashFound = carHashMap.TryGetFirstValue(pathIndex, out var carHashData, out var iterator);

            if (carHashFound)
            {
                do
                {
                    // A user-spawned vehicle is only reported in affectedUserEntities and never
                    // queued for destruction, even if it also carries PooledEventTag, because this
                    // check comes first.
                    if (EntityManager.HasComponent<global::DotsCity.Scripts.GameFlow.DotsCity.ThirdParty.DormeLin.UserSpawnedVehicleTag>(carHashData.Entity))
                    {
                        affectedUserEntities.Add(carHashData.Entity);
                    }
                    else if (EntityManager.HasComponent<PooledEventTag>(carHashData.Entity))
                    {
                        // Pooled cars have their GameObject returned to the pool immediately,
                        // while the entity is only added to destroyEntities. Cars with neither tag
                        // are ignored.
                        if (EntityManager.HasComponent<Transform>(carHashData.Entity))
                        {
                            var component = EntityManager.GetComponentObject<Transform>(carHashData.Entity);
                            ObjectPoolHelper.ReturnToPool(component.gameObject);
                        }

                        destroyEntities.Add(carHashData.Entity);
                    }

                } while (carHashMap.TryGetNextValue(out carHashData, ref iterator));
            }
        }

        /// <summary>
        /// The entity is created directly, not through the buffer, so the returned Entity is real
        /// and usable at once. Its state list, cycle and ID are filled in only when commandBuffer
        /// plays back.
        /// </summary>
        protected Entity CreateLightEntity(ref EntityCommandBuffer commandBuffer, List<LightStateInfo> lightStates, int crossroadIndex, int crossroadID, int localLightIndex) {
            var lightEntity = EntityManager.CreateEntity(TrafficLightArchetype);

            SetLightSettings(lightEntity, ref commandBuffer, lightStates, crossroadIndex, crossroadID, localLightIndex);

            return lightEntity;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected static void SetLightSettings(Entity lightEntity, ref EntityCommandBuffer commandBuffer, List<LightStateInfo> lightStates, int crossroadIndex, int crossroadID, int localLightIndex)
        {
            float cycleDuration = 0;
            
            for (int j = 0; j < lightStates.Count; j++)
            {
                var lightState = lightStates[j];

                // AppendToBuffer and SetComponent need the buffer and components to exist at
                // playback; TrafficLightArchetype includes all of them.
                commandBuffer.AppendToBuffer(lightEntity, new LightHandlerStateElement
                {
                    LightState = lightState.LightState,
                    Duration = lightState.Duration
                });

                cycleDuration += lightState.Duration;
            }

            commandBuffer.SetComponent(lightEntity, new LightHandlerComponent
            {
                CycleDuration = cycleDuration,
                CrossRoadIndex = crossroadIndex
            });

            var lightHandlerID = crossroadID + localLightIndex;

            commandBuffer.SetComponent(lightEntity, new LightHandlerID()
            {
                Value = lightHandlerID
            });
        }

        /// <summary>
        /// Writes the locally edited graph copy back to the singleton entity. It is skipped while
        /// graph is not created, for example before InitRoutine has fetched it.
        /// </summary>
        protected void SaveGraph()
        {
            if (!graph.IsCreated())
                return;

            EntityManager.SetComponentData<PathGraphSystem.Singleton>(graphEntity, graph);
        }

        /// <summary>
        /// RefRW gives direct write access to the singleton; it is refreshed on each call and left
        /// unchanged until RegisterPathHashMap has been set.
        /// </summary>
        protected void UpdatePathHashmapRef()
        {
            if (!RegisterPathHashMap)
                return;

            PathHashMap = World.DefaultGameObjectInjectionWorld.EntityManager.GetComponentDataRW<PathHashMapSystem.Singleton>(pathHashMapSystem);
        }

        private SystemHandle GetHashmapSystem()
        {
            return World.DefaultGameObjectInjectionWorld.GetExistingSystem(typeof(PathHashMapSystem));
        }

        private void CreateArchetypes()
        {
            // Temp allocations live only for this call; both containers are disposed at the end.
            var types = new NativeList<ComponentType>(Allocator.Temp);
            types.Add(typeof(TrafficNodeComponent));
            types.Add(typeof(TrafficNodeAvailableComponent));
            types.Add(typeof(TrafficNodeSettingsComponent));
            types.Add(typeof(TrafficNodeCapacityComponent));
            types.Add(typeof(TrafficNodeAvailableTag));
            types.Add(typeof(LocalToWorld));
            types.Add(typeof(LocalTransform));
            
            types.Add(typeof(PathConnectionElement));
            
            // The cull component set is copied into an array once and appended to both node
            // archetypes, so traffic and pedestrian nodes carry the same culling components.
            var componentSet = global::Rentanix.DotsCity.Core.CullComponentsExtension.GetComponentSet();
            var array = new NativeArray<ComponentType>(componentSet.Length, Allocator.Temp);

            for (int i = 0; i < componentSet.Length; i++)
            {
                array[i] = componentSet.GetComponentType(i);
            }

            types.AddRange(array);

            TrafficNodeArchetype = EntityManager.CreateArchetype(types.AsArray());
            // The list is cleared and reused for the next archetype; AsArray is only a view, and
            // CreateArchetype has already consumed it.
            types.Clear();

            types.Add(typeof(NodeCapacityComponent));
            types.Add(typeof(NodeLightSettingsComponent));
            types.Add(typeof(NodeSettingsComponent));
            types.Add(typeof(NodeConnectionDataElement));
            types.Add(typeof(LocalTransform));
            types.Add(typeof(LocalToWorld));

            types.AddRange(array);

            PedestrianNodeArchetype = EntityManager.CreateArchetype(types.AsArray());
            types.Clear();

            types.Add(typeof(LightHandlerInitTag));
            types.Add(typeof(LightHandlerStateUpdateTag));
            types.Add(typeof(LightHandlerComponent));
            types.Add(typeof(LightHandlerID));
            types.Add(typeof(LightHandlerStateElement));
            
            // Light entities get no transform or cull components, unlike the node archetypes.
            TrafficLightArchetype = EntityManager.CreateArchetype(types.AsArray());
            
            types.Dispose();
            array.Dispose();
        }
    }
}
