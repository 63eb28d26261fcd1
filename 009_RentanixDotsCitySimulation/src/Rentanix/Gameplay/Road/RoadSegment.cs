using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.Road.Authoring;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.Gameplay.Road
{
    /// <summary>
    /// A road segment in the scene (a straight road or a crossroad): its traffic nodes with their
    /// lanes, paths and lights under its crossroad, and its pedestrian nodes.
    /// </summary>
    [RequireComponent(typeof(TrafficLightCrossroad))]
    public class RoadSegment : MonoBehaviour
    {
        public List<PedestrianNode> PedestrianNodes = new List<PedestrianNode>();
        public int SectionIndex;

        public TrafficLightCrossroad TrafficLightCrossroad => GetComponent<TrafficLightCrossroad>();

        /// <summary>
        /// Bakes the segment entity: its section, the node lists the baking systems fill, the
        /// crossroad's node scopes and, for a lit crossroad, its light handlers with their phases.
        /// </summary>
        private class RoadSegmentBaker : Baker<RoadSegment>
        {
            public override void Bake(RoadSegment authoring)
            {
                var entity = GetEntity(TransformUsageFlags.None);
                var crossroad = authoring.TrafficLightCrossroad;
                var position = authoring.transform.position;

                AddComponent(entity, new SegmentComponent { SectionIndex = authoring.SectionIndex, SegmentHash = authoring.GetInstanceID() });
                AddBuffer<SegmentTrafficNodeData>(entity);
                AddBuffer<SegmentPedestrianNodeData>(entity);

                var scopes = new NativeArray<Entity>(crossroad.TrafficNodes.Count, Allocator.Temp);

                for (int i = 0; i < scopes.Length; i++)
                {
                    scopes[i] = GetEntity(crossroad.TrafficNodes[i], TransformUsageFlags.None);
                }

                AddComponent(entity, new CrossroadBakingData
                {
                    InstanceId = authoring.GetInstanceID(),
                    Position = position,
                    PositionHash = position.GetHashCode(),
                    SectionIndex = authoring.SectionIndex,
                    TrafficNodeScopes = scopes,
                });

                if (crossroad.LightHandlers.Count == 0)
                {
                    return;
                }

                var handlers = new NativeArray<TrafficLightHandlerTempData>(crossroad.LightHandlers.Count, Allocator.Temp);
                var states = new List<LightStateInfo>();

                for (int i = 0; i < handlers.Length; i++)
                {
                    var handler = crossroad.LightHandlers[i];
                    handlers[i] = new TrafficLightHandlerTempData { Entity = GetEntity(handler, TransformUsageFlags.None), LightStateCount = handler.LightStates.Count, HandlerIndex = i };
                    states.AddRange(handler.LightStates);
                }

                AddComponent(entity, new LightCrossroadBakingData
                {
                    UniqueID = crossroad.UniqueID,
                    LightHandlerEntities = handlers,
                    LightStates = new NativeArray<LightStateInfo>(states.ToArray(), Allocator.Temp),
                });
            }
        }
    }
}
