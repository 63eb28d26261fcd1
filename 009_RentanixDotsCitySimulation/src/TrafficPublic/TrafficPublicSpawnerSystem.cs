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
        private TrafficSpawnerSystem trafficSpawner;
        private EntityQuery updateQuery;
        private float spawnTime;
        /// <summary>
        /// Starts at -1 and changes here only through ForceSpawn.
        /// </summary>
        private int nextSpawnIndex = -1;

        private List<(TrafficSpawnParams, RouteTempEntitySettingsComponent, bool)> spawnRequests = new List<(TrafficSpawnParams, RouteTempEntitySettingsComponent, bool)>();

        private EntityArchetype routeSettingsArchetype;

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

            // The system stays idle until a route capacity entity and the path graph singleton
            // both exist.
            RequireForUpdate(updateQuery);
            RequireForUpdate<PathGraphSystem.Singleton>();
        }

        public void ForceSpawn(int index)
        {
            nextSpawnIndex = index;
        }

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
            // Temp allocation: the returned list belongs to the caller and lasts only for the
            // current frame.
            NativeList<RouteNode> nodesAvailable = new NativeList<RouteNode>(Allocator.Temp);

            for (int i = 0; i < nodes.Length; i++)
            {
                // Change-lane nodes are never offered as spawn points, even when flagged
                // available.
                if (nodes[i].IsAvailable && !nodes[i].IsChangeLaneNode)
                {
                    // Nodes whose entity has no cull state are skipped, so only nodes tracked by
                    // culling can become spawn points.
                    if (cullStateComponentLookup.HasComponent(nodes[i].TrafficNodeEntity))
                    {
                        bool uninitialized = cullStateComponentLookup[nodes[i].TrafficNodeEntity].State == CullState.Uninitialized;
                        // Reached only when a cull state exists; the lookup indexer expects that
                        // entity to also carry TrafficNodeAvailableComponent.
                        bool nodeAvailable = trafficNodeAvailableComponentLookup[nodes[i].TrafficNodeEntity].IsAvailable;

                        if (!uninitialized & nodeAvailable)
                        {
                            // Index keeps the node's position in the route buffer, not its
                            // position in this filtered list.
                            nodesAvailable.Add(new RouteNode(i, nodes[i]));
                        }
                    }
                }
            }

            return nodesAvailable;
        }
    }
}
