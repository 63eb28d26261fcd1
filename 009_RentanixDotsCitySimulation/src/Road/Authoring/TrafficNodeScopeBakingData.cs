using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Road.Authoring
{
    /// <summary>
    /// Temporary baking type on the entity of a scene traffic node: its lane node entities, right
    /// (cars leave the segment) and left (cars enter it), lane 0 first, and the paths that start
    /// at them. A merged node (HasMerge) owns no lanes: TrafficNodeConversionSystem hands it its
    /// partner's lanes crosswise.
    /// </summary>
    [TemporaryBakingType]
    public struct TrafficNodeScopeBakingData : IComponentData, IQueryTypeParameter
    {
        public int TrafficNodeInstanceId;
        public Entity CrossroadEntity;
        /// <summary>
        /// The scene light handler ruling the right lanes, or Entity.Null.
        /// </summary>
        public Entity LightEntity;
        public int CrossWalkIndex;

        public bool HasMerge;
        public Entity MergeScopeEntity;

        public NativeArray<TrafficNodeTempData> RightLaneEntities;
        public NativeArray<TrafficNodeTempData> LeftLaneEntities;

        /// <summary>
        /// The node's paths, right lanes' first; their waypoints are ranges of RouteNodes.
        /// </summary>
        public NativeArray<PathTempSettingsData> Paths;
        public NativeArray<RouteNodeData> RouteNodes;

        public NativeArray<TrafficNodeTempData> GetLaneEntities(bool external) => external ? LeftLaneEntities : RightLaneEntities;

        /// <summary>
        /// The lanes where cars enter the node's crossroad: the right lanes, or the left ones of a
        /// node that has none (the end of a one-way road).
        /// </summary>
        public NativeArray<TrafficNodeTempData> GetMainLaneEntities() => RightLaneEntities.Length > 0 ? RightLaneEntities : LeftLaneEntities;

        /// <summary>
        /// The main lanes that exist in the world being baked.
        /// </summary>
        public NativeList<TrafficNodeTempData> GetCurrentLaneEntities(EntityManager entityManager)
        {
            var mainLanes = GetMainLaneEntities();
            var lanes = new NativeList<TrafficNodeTempData>(mainLanes.Length, Allocator.Temp);

            for (int i = 0; i < mainLanes.Length; i++)
            {
                if (entityManager.Exists(mainLanes[i].Entity))
                {
                    lanes.Add(mainLanes[i]);
                }
            }

            return lanes;
        }
    }
}
