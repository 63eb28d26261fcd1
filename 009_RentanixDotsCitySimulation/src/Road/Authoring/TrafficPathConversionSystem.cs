/*
 * Builds the single path graph blob of the baked scene. Each path of every traffic node scope is
 * written into the slot of its global index from the node conversion's map, with options, a
 * parallel key, its lane index and a copied range of the scope's route nodes. The finished blob is
 * then put on a new entity.
 */
using System;
using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Road.Authoring
{
    /// <summary>
    /// Bakes the paths of the scene traffic nodes, under the global indexes the node conversion
    /// gave them, into the path graph (PathGraphReference) that PathGraphSystem loads at run time.
    /// </summary>
    [WorldSystemFilter(WorldSystemFilterFlags.BakingSystem)]
    [UpdateInGroup(typeof(BakingSystemGroup))]
    [UpdateAfter(typeof(TrafficNodeConversionSystem))]
    public partial class TrafficPathConversionSystem : SimpleSystemBase
    {
        private TrafficNodeConversionSystem trafficNodeConversionSystem;

        protected override void OnCreate()
        {
            base.OnCreate();
            // Kept to read its InstanceIdToGlobalIndexPathMap; UpdateAfter makes that system run
            // before this one in the baking group.
            trafficNodeConversionSystem = World.GetOrCreateSystemManaged<TrafficNodeConversionSystem>();
            RequireForUpdate<TrafficNodeScopeBakingData>();
        }

        protected override void OnUpdate()
        {
            var pathIndexes = trafficNodeConversionSystem.InstanceIdToGlobalIndexPathMap;
            var builder = new BlobBuilder(Allocator.Temp);
            ref var graph = ref builder.ConstructRoot<PathBlobDataGraph>();
            // There is one slot per map entry, so each path lands at its own global index whatever
            // order the scopes arrive in.
            var paths = builder.Allocate(ref graph.Paths, pathIndexes.Count);

            foreach (var scope in SystemAPI.Query<TrafficNodeScopeBakingData>())
            {
                // A crossroad with exactly two node scopes gives its paths no options; one with
                // one, three or more scopes marks them EnterOfCrossroad.
                var options = EntityManager.GetComponentData<CrossroadBakingData>(scope.CrossroadEntity).TrafficNodeScopes.Length != 2 ? PathOptions.EnterOfCrossroad : PathOptions.None;

                for (int i = 0; i < scope.Paths.Length; i++)
                {
                    var path = scope.Paths[i];
                    ref var pathData = ref paths[pathIndexes[path.InstanceId]];
                    pathData.Options = options;
                    // The | 1 sets the lowest bit, so the key is always odd and never zero,
                    // whatever the hash of node, direction and connected node.
                    pathData.ParallelKey = HashCode.Combine(scope.TrafficNodeInstanceId, path.InversedConnection, path.ConnectedNodeInstanceId) | 1;
                    pathData.LaneIndex = path.LaneIndex;
                    // The range runs from MinPathWaypointIndex up to but not including
                    // MaxPathWaypointIndex: with 3 and 7, entries 3, 4, 5 and 6 of the scope's
                    // RouteNodes are copied.
                    var routeNodes = builder.Allocate(ref pathData.RouteNodes, path.MaxPathWaypointIndex - path.MinPathWaypointIndex);

                    for (int j = 0; j < routeNodes.Length; j++)
                    {
                        routeNodes[j] = scope.RouteNodes[path.MinPathWaypointIndex + j];
                    }
                }
            }

            var graphEntity = EntityManager.CreateEntity();
            EntityManager.AddComponentData(graphEntity, new PathGraphReference { Graph = builder.CreateBlobAssetReference<PathBlobDataGraph>(Allocator.Persistent) });
            // Dispose comes only after CreateBlobAssetReference has built the persistent blob from
            // the builder's temporary memory.
            builder.Dispose();
        }
    }
}
