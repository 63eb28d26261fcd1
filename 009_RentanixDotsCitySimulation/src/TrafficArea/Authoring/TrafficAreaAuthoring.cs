/*
 * Bakes a GameObject's traffic-area settings into one ECS entity. The baker gives the entity a
 * TrafficAreaComponent with the two queue limits, empty buffers for enter nodes, queue nodes and
 * the enter car queue, and four tag components. It then attaches TrafficAreaBakerTempBakingData,
 * which carries the authored node lists as entity arrays plus the lane choices and the related
 * road segment. Every array there is allocated with Allocator.Persistent, so it stays allocated
 * until something disposes it.
 */
using System.Collections.Generic;
using Rentanix.Gameplay.Road;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.TrafficArea.Authoring
{
    /// <summary>
    /// A traffic area (a car park, a station yard): the traffic nodes where cars enter, queue to
    /// enter, and leave it, and how many cars may queue before its enter nodes close.
    /// </summary>
    public class TrafficAreaAuthoring : MonoBehaviour
    {
        public enum NodePlaceType
        {
            Default,
            ForceRightLane,
            ForceLeftLane,
        }

        [SerializeField] private int maxEntryQueueCount = 3;
        [SerializeField] private int maxSkipOrderCount;
        [SerializeField] private RoadSegment relatedSegment;
        [SerializeField] private List<TrafficNode> defaultNodes = new List<TrafficNode>();
        [SerializeField] private List<TrafficNode> enterNodes = new List<TrafficNode>();
        [SerializeField] private List<TrafficNode> queueNodes = new List<TrafficNode>();
        [SerializeField] private List<TrafficNode> exitNodes = new List<TrafficNode>();

        /// <summary>
        /// This array is indexed to match the four node lists. It is copied whole into a persistent
        /// NativeArray, so resizing it in the Inspector changes the baked length too.
        /// </summary>
        [SerializeField, Tooltip("Lanes taken from the Default, Enter, Queue and Exit nodes")]
        private NodePlaceType[] placeNodeTypes = new NodePlaceType[4];

        private class TrafficAreaAuthoringBaker : Baker<TrafficAreaAuthoring>
        {
            public override void Bake(TrafficAreaAuthoring authoring)
            {
                // Dynamic usage gives the baked entity transform components that may change at
                // runtime.
                var entity = GetEntity(TransformUsageFlags.Dynamic);

                AddComponent(entity, new TrafficAreaComponent
                {
                    MaxEntryQueueCount = authoring.maxEntryQueueCount,
                    MaxSkipOrderCount = authoring.maxSkipOrderCount,
                });

                // All three buffers start empty; this baker never fills them.
                AddBuffer<TrafficAreaEnterNodeElement>(entity);
                AddBuffer<TrafficAreaQueueNodeElement>(entity);
                AddBuffer<TrafficAreaEnterCarQueueElement>(entity);
                AddComponent<TrafficAreaProcessingEnterQueueTag>(entity);
                AddComponent<TrafficAreaProcessingExitQueueTag>(entity);
                AddComponent<TrafficAreaUpdateLockStateTag>(entity);
                AddComponent<TrafficAreaCarObserverEnabledTag>(entity);

                // A missing related segment bakes as Entity.Null instead of failing.
                AddComponent(entity, new TrafficAreaBakerTempBakingData
                {
                    DefaultNodes = GetEntities(authoring.defaultNodes),
                    EnterNodes = GetEntities(authoring.enterNodes),
                    QueueNodes = GetEntities(authoring.queueNodes),
                    ExitNodes = GetEntities(authoring.exitNodes),
                    PlaceNodeTypes = new NativeArray<NodePlaceType>(authoring.placeNodeTypes, Allocator.Persistent),
                    RelatedSegment = authoring.relatedSegment ? GetEntity(authoring.relatedSegment, TransformUsageFlags.Dynamic) : Entity.Null,
                });
            }

            /// <summary>
            /// Returns one entity per list slot, in order. An empty slot becomes Entity.Null, so
            /// indices stay aligned with the authored list. An empty list gives a zero-length
            /// array, and every call allocates a new persistent array.
            /// </summary>
            private NativeArray<Entity> GetEntities(List<TrafficNode> nodes)
            {
                var entities = new NativeArray<Entity>(nodes.Count, Allocator.Persistent);

                for (int i = 0; i < nodes.Count; i++)
                {
                    entities[i] = nodes[i] ? GetEntity(nodes[i], TransformUsageFlags.Dynamic) : Entity.Null;
                }

                return entities;
            }
        }
    }
}
