/*
 * Bakes a road debugger. Each inspector Lane becomes a TrafficRoadDebuggerLaneData with its
 * TrafficNode resolved to an entity, and the lane list is stored in a baking-data component. The
 * entity also receives an empty DebugRoadLaneElement buffer and the info, init and cleanup
 * components.
 */
using Rentanix.Gameplay.Road;
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Debug
{
    /// <summary>
    /// A road debugger in the road scene: lanes of scene traffic nodes on which the spawn debugger
    /// puts cars, to watch the traffic there.
    /// </summary>
    public class TrafficRoadDebuggerAuthoring : MonoBehaviour
    {
        /// <summary>
        /// Inspector settings for one lane; NormalizedPathPosition is a fraction of the path,
        /// limited to 0 to 1.
        /// </summary>
        [Serializable]
        public class Lane
        {
            public TrafficNode TrafficNode;
            public bool External;
            public int LaneIndex;
            public bool IdleCar;
            public bool SpawnOnce = true;
            public float SpawnDelay = 1f;
            public int SpawnCarModel = -1;
            [Range(0, 1)] public float NormalizedPathPosition;
            public int LocalPathIndex;
        }

        public List<Lane> Lanes = new List<Lane>();

        private class TrafficRoadDebuggerAuthoringBaker : Baker<TrafficRoadDebuggerAuthoring>
        {
            public override void Bake(TrafficRoadDebuggerAuthoring authoring)
            {
                // TransformUsageFlags.None means the debugger entity gets no transform.
                var entity = GetEntity(TransformUsageFlags.None);
                // One entry per lane in list order, so an empty list gives an empty array.
                var lanes = new NativeArray<TrafficRoadDebuggerLaneData>(authoring.Lanes.Count, Allocator.Temp);

                for (int i = 0; i < lanes.Length; i++)
                {
                    var lane = authoring.Lanes[i];
                    // GetEntity on the lane's TrafficNode turns the scene reference into an entity
                    // and makes this bake depend on that node.
                    lanes[i] = new TrafficRoadDebuggerLaneData
                    {
                        NodeScopeEntity = GetEntity(lane.TrafficNode, TransformUsageFlags.None),
                        External = lane.External,
                        LaneIndex = lane.LaneIndex,
                        IdleCar = lane.IdleCar,
                        SpawnOnce = lane.SpawnOnce,
                        SpawnDelay = lane.SpawnDelay,
                        SpawnCarModel = lane.SpawnCarModel,
                        NormalizedPathPosition = lane.NormalizedPathPosition,
                        LocalPathIndex = lane.LocalPathIndex,
                    };
                }

                AddComponent(entity, new TrafficRoadDebuggerInfoBakingData { DataOfLanes = lanes });
                // The lane buffer starts empty here.
                AddBuffer<DebugRoadLaneElement>(entity);
                AddComponent<TrafficRoadDebuggerInfo>(entity);
                AddComponent<TrafficRoadDebuggerInit>(entity);
                AddComponent<TrafficRoadDebuggerCleanup>(entity);
            }
        }
    }
}
