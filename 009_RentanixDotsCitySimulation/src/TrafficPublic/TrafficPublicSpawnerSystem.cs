/*
 * Keeps public-transport routes stocked with vehicles. Each update collects the positions of
 * vehicles already bound to a route, keeps the route nodes that are loaded, initialized and free,
 * and spaces new spawns apart per route. Spawns are queued as requests and run only after both
 * queries finish: each goes through TrafficSpawnerSystem, becomes a fixed-route vehicle, and
 * raises its route's vehicle count. A spawned flag and a one-second timer throttle refills after
 * the first pass, while ForceSpawn sets a node index that skips the timer for one update and is
 * then cleared.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.Traffic;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Simulation.TrafficPublic
{
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [UpdateInGroup(typeof(SpawnerGroup))]
    public partial class TrafficPublicSpawnerSystem : SystemBase
    {
        /// <summary>
        /// Does the actual vehicle creation; this system only chooses where, and then turns the
        /// result into a route vehicle.
        /// </summary>
        private TrafficSpawnerSystem trafficSpawner;
        private EntityQuery updateQuery;
        /// <summary>
        /// Elapsed time before which no timed refill runs; set to one second after the last update
        /// that got past the throttle.
        /// </summary>
        private float spawnTime;
        /// <summary>
        /// Route node index for a pending forced spawn; -1 means none is pending.
        /// </summary>
        private int nextSpawnIndex = -1;

        /// <summary>
        /// Spawns collected during the queries and run afterwards; the bool is the forced flag
        /// passed on to the spawner.
        /// </summary>
        private List<(TrafficSpawnParams, RouteTempEntitySettingsComponent, bool)> spawnRequests = new List<(TrafficSpawnParams, RouteTempEntitySettingsComponent, bool)>();

        private EntityArchetype routeSettingsArchetype;

        /// <summary>
        /// False until the first full pass, which may fill every route up to capacity at once.
        /// </summary>
        private bool spawned;

        [Preserve]
        public TrafficPublicSpawnerSystem()
        {
        }

        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();

            trafficSpawner = World.GetOrCreateSystemManaged<TrafficSpawnerSystem>();

            routeSettingsArchetype = EntityManager.CreateArchetype(
                typeof(RouteTempEntitySettingsComponent)
            );

            updateQuery = GetEntityQuery(ComponentType.ReadOnly<TrafficPublicRouteCapacityComponent>());

            // The system updates only when at least one route has a capacity component and the
            // path graph singleton exists.
            RequireForUpdate(updateQuery);
            RequireForUpdate<PathGraphSystem.Singleton>();
        }

        /// <summary>
        /// Fills each public route up to its MaxVehicleCount: at first all at once, then a vehicle a
        /// second, on available route nodes at least PreferredIntervalDistance from the route's
        /// vehicles; a forced spawn puts one on that route node of each route, full or not, and reports it
        /// (TrafficSpawnerCallbackSystem). The
        /// vehicle keeps its route (TrafficFixedRouteLinkComponent) and follows it from that node; a tram
        /// moves on rails (TrafficCustomLocomotion).
        /// </summary>
        protected override void OnUpdate()
        {
            var now = (float)SystemAPI.Time.ElapsedTime;

            // Stops only if all three hold, so a ForceSpawn call runs on the next update even
            // inside the one-second wait.
            if (spawned && now < spawnTime && nextSpawnIndex < 0)
            {
                return;
            }

            var cullStateLookup = GetComponentLookup<CullStateComponent>(true);
            var availableLookup = GetComponentLookup<TrafficNodeAvailableComponent>(true);
            // Covers every poolable route vehicle. New spawns are appended while scanning, so
            // spacing also holds between vehicles queued in the same update.
            var vehicles = new List<(Entity route, float3 position)>();

            foreach (var (link, transform) in SystemAPI.Query<RefRO<TrafficFixedRouteLinkComponent>, RefRO<LocalTransform>>().WithAll<PoolableTag>())
            {
                vehicles.Add((link.ValueRO.RouteEntity, transform.ValueRO.Position));
            }

            foreach (var (settings, capacity, nodes, routeEntity) in SystemAPI.Query<RefRO<TrafficPublicRouteSettings>, RefRO<TrafficPublicRouteCapacityComponent>, DynamicBuffer<FixedRouteNodeElement>>().WithEntityAccess())
            {
                // Foreach iteration variables are read-only, so the buffer handle is copied to a
                // local to pass it by ref and write back node flags.
                var routeNodes = nodes;

                for (int i = 0; i < routeNodes.Length; i++)
                {
                    var node = routeNodes[i];
                    // A node counts only if its entity exists and has
                    // TrafficNodeAvailableComponent. GetAvailableNodes relies on this before
                    // reading that component through the lookup.
                    node.IsAvailable = EntityManager.Exists(node.TrafficNodeEntity) && availableLookup.HasComponent(node.TrafficNodeEntity);
                    routeNodes[i] = node;
                }

                var available = GetAvailableNodes(ref routeNodes, in cullStateLookup, in availableLookup);
                // A forced spawn allows one vehicle per route whatever the count. Otherwise, for
                // example, MaxVehicleCount 5 with 2 vehicles gives 3; at or over capacity the
                // value is zero or negative and the loop below adds nothing.
                var free = nextSpawnIndex >= 0 ? 1 : settings.ValueRO.MaxVehicleCount - capacity.ValueRO.CurrentVehicleCount;

                // After the first pass a timed refill adds at most one vehicle per route, so 3
                // becomes 1.
                if (spawned && nextSpawnIndex < 0)
                {
                    free = math.min(free, 1);
                }

                for (int i = 0; i < available.Length && free > 0; i++)
                {
                    var node = available[i];

                    // Forced spawns accept only the requested node index and skip the spacing
                    // test; timed spawns skip nodes too close to a vehicle on the same route.
                    if (nextSpawnIndex >= 0 ? node.Index != nextSpawnIndex : IsTaken(vehicles, routeEntity, node.Position, settings.ValueRO.PreferredIntervalDistanceSQ))
                    {
                        continue;
                    }

                    vehicles.Add((routeEntity, node.Position));
                    free--;
                    // TargetWaypointIndex is clamped to at least 1, so a stored 0 becomes 1.
                    spawnRequests.Add((new TrafficSpawnParams
                    {
                        NodeEntity = node.TrafficNodeEntity,
                        GlobalPathIndex = routeNodes[node.Index].PathKey,
                        Position = node.Position,
                        Rotation = node.Rotation,
                        TargetWaypointIndex = math.max(routeNodes[node.Index].CustomLocalTargetWaypointIndex, 1),
                    }, new RouteTempEntitySettingsComponent
                    {
                        RouteEntity = routeEntity,
                        RouteNodeIndex = node.Index,
                        IgnoreCamera = settings.ValueRO.IgnoreCamera,
                    }, nextSpawnIndex >= 0));
                }
            }

            // Spawning and adding components change entity structure, which cannot happen while a
            // SystemAPI.Query foreach is iterating, hence this separate loop.
            foreach (var (spawnParams, routeSettings, forced) in spawnRequests)
            {
                var vehicle = trafficSpawner.Spawn(spawnParams, forced, EntityManager.GetComponentData<TrafficPublicRouteSettings>(routeSettings.RouteEntity).VehicleModel);
                var routeLength = EntityManager.GetBuffer<FixedRouteNodeElement>(routeSettings.RouteEntity).Length;
                var capacity = EntityManager.GetComponentData<TrafficPublicRouteCapacityComponent>(routeSettings.RouteEntity);
                // The count is raised here as each vehicle is made, so the next update's free
                // calculation sees it.
                capacity.CurrentVehicleCount++;
                EntityManager.SetComponentData(routeSettings.RouteEntity, capacity);
                EntityManager.AddComponent<PoolableTag>(vehicle);
                EntityManager.AddComponentData(vehicle, new TrafficFixedRouteLinkComponent { RouteEntity = routeSettings.RouteEntity });
                EntityManager.AddComponentData(vehicle, new TrafficFixedRouteComponent { RouteEntity = routeSettings.RouteEntity, RouteNodeIndex = routeSettings.RouteNodeIndex, RouteLength = routeLength });
                EntityManager.AddComponent<TrafficFixedRouteTag>(vehicle);
                // Switches the vehicle from default traffic to following the fixed route from
                // RouteNodeIndex.
                EntityManager.SetComponentEnabled<TrafficFixedRouteTag>(vehicle, true);
                EntityManager.SetComponentEnabled<TrafficDefaultTag>(vehicle, false);

                if (EntityManager.GetComponentData<TrafficPublicRouteSettings>(routeSettings.RouteEntity).TrafficPublicType == TrafficPublicType.Tram)
                {
                    EntityManager.AddComponent<TrafficCustomLocomotion>(vehicle);
                }

                // Added only when absent, since adding a component the entity already has would be
                // redundant.
                if (!EntityManager.HasComponent<Car.CarCapacityComponent>(vehicle))
                {
                    EntityManager.AddComponent<Car.CarCapacityComponent>(vehicle);
                }
            }

            // Resetting nextSpawnIndex means a forced spawn is served once even if its node was
            // unavailable on every route.
            spawned = true;
            spawnTime = now + 1f;
            nextSpawnIndex = -1;
            spawnRequests.Clear();
        }

        /// <summary>
        /// Linear scan over every tracked vehicle; compares squared distances, so a 10-unit
        /// interval is stored as 100.
        /// </summary>
        private static bool IsTaken(List<(Entity route, float3 position)> vehicles, Entity routeEntity, float3 position, float intervalDistanceSQ)
        {
            foreach (var vehicle in vehicles)
            {
                if (vehicle.route == routeEntity && math.distancesq(vehicle.position, position) < intervalDistanceSQ)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only records the index; the spawn happens in the next OnUpdate, applied to every route
        /// that has that node available.
        /// </summary>
        public void ForceSpawn(int index)
        {
            nextSpawnIndex = index;
        }

        /// <summary>
        /// Keeps the node's index in the route buffer so the spawn can read PathKey and the
        /// waypoint index back from it.
        /// </summary>
        private struct RouteNode
        {
            public int Index;
            public Entity TrafficNodeEntity;
            public float3 Position;
            public quaternion Rotation;

            public RouteNode(int index, FixedRouteNodeElement fixedRouteNode)
            {
                Index = index;
                TrafficNodeEntity = fixedRouteNode.TrafficNodeEntity;
                Position = fixedRouteNode.Position;
                Rotation = fixedRouteNode.Rotation;
            }
        }

        private NativeList<RouteNode> GetAvailableNodes(ref DynamicBuffer<FixedRouteNodeElement> nodes, in ComponentLookup<CullStateComponent> cullStateComponentLookup, in ComponentLookup<TrafficNodeAvailableComponent> trafficNodeAvailableComponentLookup)
        {
            // Temp allocation, valid only within the current frame.
            NativeList<RouteNode> nodesAvailable = new NativeList<RouteNode>(Allocator.Temp);

            for (int i = 0; i < nodes.Length; i++)
            {
                if (nodes[i].IsAvailable && !nodes[i].IsChangeLaneNode)
                {
                    // Nodes with no cull state are skipped, as are nodes whose cull state is still
                    // Uninitialized.
                    if (cullStateComponentLookup.HasComponent(nodes[i].TrafficNodeEntity))
                    {
                        bool uninitialized = cullStateComponentLookup[nodes[i].TrafficNodeEntity].State == CullState.Uninitialized;
                        // Safe to index directly because IsAvailable was set only for nodes that
                        // have this component.
                        bool nodeAvailable = trafficNodeAvailableComponentLookup[nodes[i].TrafficNodeEntity].IsAvailable;

                        if (!uninitialized & nodeAvailable)
                        {
                            nodesAvailable.Add(new RouteNode(i, nodes[i]));
                        }
                    }
                }
            }

            return nodesAvailable;
        }
    }
}
