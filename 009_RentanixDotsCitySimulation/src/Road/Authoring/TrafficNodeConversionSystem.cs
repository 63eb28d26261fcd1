/*
 * Works in three passes. The first indexes scopes by traffic node instance ID and writes merged
 * lanes back, the second stamps lanes crossroad by crossroad, and the third numbers the paths.
 * NodeIndex and the path map are reset at the start of every update, so a re-bake counts from
 * zero. Lane data is written directly through EntityManager, while cull components are queued and
 * played back before paths are added.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Core.Authoring;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Road.Authoring
{
    /// <summary>
    /// Completes the baked lane nodes of the scene traffic nodes: a merged node takes its
    /// partner's lanes crosswise; lanes get their crossroad index, the light of their node (right
    /// lanes) and the cull components, whose start state the cull state baking sets. Then every
    /// path gets its global index in scope order and is listed in its source lane's
    /// PathConnectionElement buffer; TrafficPathConversionSystem bakes the paths themselves.
    /// </summary>
    [WorldSystemFilter(WorldSystemFilterFlags.BakingSystem)]
    [UpdateInGroup(typeof(BakingSystemGroup))]
    [UpdateBefore(typeof(CullStateBakingSystem))]
    public partial class TrafficNodeConversionSystem : SimpleSystemBase
    {
        /// <summary>
        /// The number of lane nodes converted; 0 until the nodes are converted.
        /// </summary>
        public int NodeIndex { get; private set; }

        /// <summary>
        /// The global path index of each scene path, by the path's instance ID.
        /// </summary>
        public Dictionary<int, int> InstanceIdToGlobalIndexPathMap { get; } = new Dictionary<int, int>();

        protected override void OnCreate()
        {
            base.OnCreate();
            RequireForUpdate<TrafficNodeScopeBakingData>();
            RequireForUpdate<CitySpawnConfigReference>();
        }

        protected override void OnUpdate()
        {
            NodeIndex = 0;
            InstanceIdToGlobalIndexPathMap.Clear();

            // AddPaths uses this to find the scope of a path's connected node.
            var scopes = new Dictionary<int, Entity>();

            foreach (var (scope, entity) in SystemAPI.Query<TrafficNodeScopeBakingData>().WithEntityAccess())
            {
                scopes[scope.TrafficNodeInstanceId] = entity;

                if (scope.HasMerge)
                {
                    // scope is a copy, so the swapped lanes must be written back. The partner is
                    // read as it stands at this point in the loop.
                    var partner = EntityManager.GetComponentData<TrafficNodeScopeBakingData>(scope.MergeScopeEntity);
                    var merged = scope;
                    merged.RightLaneEntities = partner.LeftLaneEntities;
                    merged.LeftLaneEntities = partner.RightLaneEntities;
                    EntityManager.SetComponentData(entity, merged);
                }
            }

            // The component set added to every lane of an unmerged scope.
            var cullComponents = SystemAPI.GetSingleton<CitySpawnConfigReference>().Config.Value.TrafficNodeStateList.GetComponentSet();
            var ecb = new EntityCommandBuffer(Allocator.Temp);
            var crossroadIndex = 0;

            foreach (var crossroad in SystemAPI.Query<CrossroadBakingData>())
            {
                for (int i = 0; i < crossroad.TrafficNodeScopes.Length; i++)
                {
                    var scope = EntityManager.GetComponentData<TrafficNodeScopeBakingData>(crossroad.TrafficNodeScopes[i]);
                    var lightEntity = scope.LightEntity != Entity.Null ? EntityManager.GetEntity(scope.LightEntity) : Entity.Null;

                    // Left lanes never receive a light. Right lanes get the scope's light when it
                    // has one and otherwise keep the LightEntity they already hold.
                    SetNode(ref ecb, scope.LeftLaneEntities, crossroadIndex, Entity.Null, scope.HasMerge, cullComponents);
                    SetNode(ref ecb, scope.RightLaneEntities, crossroadIndex, lightEntity, scope.HasMerge, cullComponents);
                }

                // Crossroads are counted in query order, so all lanes of one crossroad share an
                // index. For example, lanes of the third crossroad get 2.
                crossroadIndex++;
            }

            ecb.Playback(EntityManager);
            ecb.Dispose();

            AddPaths(scopes);

            // RoadStatConfig is optional. When it is present, its node total is set to the count
            // of unmerged lanes.
            if (SystemAPI.TryGetSingleton<RoadStatConfig>(out var roadStat))
            {
                roadStat.TrafficNodeTotal = NodeIndex;
                SystemAPI.SetSingleton(roadStat);
            }
        }

        private void SetNode(ref EntityCommandBuffer ecb, NativeArray<TrafficNodeTempData> lanes, int crossroadIndex, Entity lightEntity, bool merged, ComponentTypeSet cullComponents)
        {
            for (int i = 0; i < lanes.Length; i++)
            {
                var lane = lanes[i].Entity;
                var node = EntityManager.GetComponentData<TrafficNodeComponent>(lane);
                node.CrossRoadIndex = crossroadIndex;

                if (lightEntity != Entity.Null)
                {
                    node.LightEntity = lightEntity;
                }

                EntityManager.SetComponentData(lane, node);

                // After the swap above, a merged scope holds its partner's lane entities. Its
                // lanes therefore get no cull components and are not counted.
                if (!merged)
                {
                    ecb.AddComponent(lane, cullComponents);
                    NodeIndex++;
                }
            }
        }

        private void AddPaths(Dictionary<int, Entity> scopes)
        {
            var globalPathIndex = 0;

            foreach (var scope in SystemAPI.Query<TrafficNodeScopeBakingData>())
            {
                for (int i = 0; i < scope.Paths.Length; i++)
                {
                    var path = scope.Paths[i];
                    var external = path.InversedConnection;
                    // Every connected node instance ID must belong to a scope, or the dictionary
                    // lookup throws.
                    var connectedScope = EntityManager.GetComponentData<TrafficNodeScopeBakingData>(scopes[path.ConnectedNodeInstanceId]);
                    // The source lane comes from the side chosen by InversedConnection, and the
                    // connected lane comes from the opposite side.
                    var source = scope.GetLaneEntities(external)[path.LaneIndex].Entity;
                    var connected = connectedScope.GetLaneEntities(!external)[path.ConnectedLaneIndex].Entity;

                    // The source lane must already carry a PathConnectionElement buffer.
                    EntityManager.GetBuffer<PathConnectionElement>(source).Add(new PathConnectionElement { GlobalPathIndex = globalPathIndex, ConnectedNodeEntity = connected });
                    InstanceIdToGlobalIndexPathMap[path.InstanceId] = globalPathIndex;
                    // Indices start at 0 and run in query order across all scopes. A scope with
                    // three paths followed by one with two gives 0 to 2, then 3 and 4.
                    globalPathIndex++;
                }
            }
        }
    }
}
