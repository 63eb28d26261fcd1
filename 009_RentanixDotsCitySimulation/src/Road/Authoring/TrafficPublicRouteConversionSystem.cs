/*
 * Fills each public-transport route's fixed node buffer during baking, using lane and path data
 * produced by the node and path conversion systems. It first waits for the path conversion job.
 * For each route entity, it then walks the temporary baking node list in step with the
 * FixedRouteNodeElement buffer, using the same index for both. For each node it reads the scope's
 * baking data and picks a lane entity from the right or left lane list by direction and source
 * lane index. It may also copy that lane's rotation, and it stores the path key looked up from the
 * node system's instance-id map.
 */
using Rentanix.DotsCity.Simulation.TrafficPublic;
using Rentanix.DotsCity.Simulation.TrafficPublic.Authoring;
using Rentanix.Gameplay.Road;
using Rentanix.DotsCity.Core;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Road.Authoring
{
    [WorldSystemFilter(WorldSystemFilterFlags.BakingSystem)]
    [UpdateInGroup(typeof(BakingSystemGroup))]
    [UpdateAfter(typeof(TrafficPathConversionSystem))]
    [RequireMatchingQueriesForUpdate]
    public partial class TrafficPublicRouteConversionSystem : SystemBase
    {
        /// <summary>
        /// Fetched once in OnCreate. The node system supplies the instance-id-to-path-key map read
        /// in OnUpdate.
        /// </summary>
        TrafficNodeConversionSystem trafficNodeConversionSystem;
        TrafficPathConversionSystem trafficPathConversionSystem;

        protected override void OnCreate()
        {
            base.OnCreate();
            trafficNodeConversionSystem = World.GetExistingSystemManaged<TrafficNodeConversionSystem>();
            trafficPathConversionSystem = World.GetExistingSystemManaged<TrafficPathConversionSystem>();
        }

        protected override void OnUpdate()
        {
            // Completes the path conversion system's dependency so its results are finished before
            // this pass reads baking data.
            trafficPathConversionSystem.GetDependency().Complete();

            foreach (var routeData in SystemAPI.Query<DynamicBuffer<FixedRouteNodeElement>, TrafficPublicRouteTempBakingData>())
            {
                var dynamicRouteBuffer = routeData.Item1;
                var trafficPublicRouteTempBakingData = routeData.Item2;

                // The loop is bounded by RouteNodes, but the buffer is indexed with the same i, so
                // the buffer must hold at least as many elements.
                for (int i = 0; i < trafficPublicRouteTempBakingData.RouteNodes.Length; i++)
                {
                    var fixedRouteNodeElement = dynamicRouteBuffer[i];
                    var trafficPublicRouteNodeTempData = trafficPublicRouteTempBakingData.RouteNodes[i];

                    // Nodes whose scope entity lacks baking data are logged and skipped, leaving
                    // their buffer element untouched.
                    if (!EntityManager.HasComponent<TrafficNodeScopeBakingData>(trafficPublicRouteNodeTempData.TrafficNodeScopeEntity))
                    {
                        Debug.Log($"{nameof(TrafficPublicRouteConversionSystem)}. Converted path PathInstanceId {trafficPublicRouteNodeTempData.PathInstanceId} entity {trafficPublicRouteNodeTempData.TrafficNodeScopeEntity.Index} doesn't have TrafficNodeScope component{TrafficObjectFinderMessage.GetMessage()}");
                        continue;
                    }

                    var trafficNodeConversionData = EntityManager.GetComponentData<TrafficNodeScopeBakingData>(trafficPublicRouteNodeTempData.TrafficNodeScopeEntity);
                    var attachedTrafficNodeEntity = Entity.Null;

                    // A scope with a merge always takes the right lane list, even when the route
                    // runs in the other direction.
                    if (trafficPublicRouteNodeTempData.RightPathDirection || trafficNodeConversionData.HasMerge)
                    {
                        // SourceLaneIndex must be below the lane count. For example, with 2 lanes,
                        // index 2 fails this check, is logged, and the attached entity stays
                        // Entity.Null.
                        if (trafficNodeConversionData.RightLaneEntities.Length > trafficPublicRouteNodeTempData.SourceLaneIndex)
                            attachedTrafficNodeEntity = trafficNodeConversionData.RightLaneEntities[trafficPublicRouteNodeTempData.SourceLaneIndex].Entity;
                        else
                            Debug.Log($"{nameof(TrafficPublicRouteConversionSystem)} RightLaneEntity not found. LaneCount {trafficNodeConversionData.RightLaneEntities.Length} LaneIndex {trafficPublicRouteNodeTempData.SourceLaneIndex} TrafficNode InstanceId {trafficNodeConversionData.TrafficNodeInstanceId}{TrafficObjectFinderMessage.GetMessage()}");
                    }
                    else
                    {
                        if (trafficNodeConversionData.LeftLaneEntities.Length > trafficPublicRouteNodeTempData.SourceLaneIndex)
                            attachedTrafficNodeEntity = trafficNodeConversionData.LeftLaneEntities[trafficPublicRouteNodeTempData.SourceLaneIndex].Entity;
                        else
                            Debug.Log($"{nameof(TrafficPublicRouteConversionSystem)} LeftLaneEntity not found. LaneCount {trafficNodeConversionData.LeftLaneEntities.Length} LaneIndex {trafficPublicRouteNodeTempData.SourceLaneIndex} TrafficNode InstanceId {trafficNodeConversionData.TrafficNodeInstanceId}{TrafficObjectFinderMessage.GetMessage()}");
                    }

                    // Rotation is overwritten only when a lane was found and InitRotation is set;
                    // otherwise the element keeps its existing rotation.
                    if (attachedTrafficNodeEntity != Entity.Null && trafficPublicRouteNodeTempData.InitRotation)
                    {
                        var nodeRot = EntityManager.GetComponentData<LocalTransform>(attachedTrafficNodeEntity).Rotation;
                        fixedRouteNodeElement.Rotation = nodeRot;
                    }

                    // The path key is written even when no lane was found, so an element can carry
                    // a path key next to a null TrafficNodeEntity.
                    var lastPathKey = trafficNodeConversionSystem.InstanceIdToGlobalIndexPathMap[trafficPublicRouteNodeTempData.PathInstanceId];
                    fixedRouteNodeElement.TrafficNodeEntity = attachedTrafficNodeEntity;
                    fixedRouteNodeElement.PathKey = lastPathKey;

                    // The element is a struct copy, so it must be written back for the changes to
                    // persist in the buffer.
                    dynamicRouteBuffer[i] = fixedRouteNodeElement;
                }
            }
        }
    }
}
