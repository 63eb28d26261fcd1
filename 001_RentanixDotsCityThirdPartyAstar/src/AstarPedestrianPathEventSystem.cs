/*
 * Copies a finished A* path into a pedestrian's node buffer and, when the path starts elsewhere,
 * retargets the pedestrian to the path's first node.
 */
using Rentanix.DotsCity.Simulation.Pedestrian;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.ThirdParty.Astar
{
    [UpdateInGroup(typeof(MainThreadEventPlaybackGroup))]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    public partial class AstarPedestrianPathEventSystem : AstarPathEventSystemBase
    {
        [Preserve]
        public AstarPedestrianPathEventSystem()
        {
        }

        /// <summary>
        /// Each path node is mapped back to its entity through astarGraph, so Initialize must have
        /// run before any path completes.
        /// </summary>
        protected override void PathOnCompleteInternal(Pathfinding.Path path, Entity entity, in ComponentLookup<LocalTransform> localTransformLookup)
        {
            var pathBuffer = GetBufferLookup<NodeSequenceElement>()[entity];
            var destinationComponent = GetComponentLookup<DestinationComponent>()[entity];
            pathBuffer.Clear();

            for (int i = 0; i < path.path.Count; i++)
            {
                var tmpEntity = astarGraph.GetEntity(path.path[i]);
                pathBuffer.Add(new NodeSequenceElement { Entity = tmpEntity });
            }

            // pathBuffer[0] is read, so a path must hold at least one node. If the first node
            // differs from the destination, the current destination, node and light move into the
            // Previous fields first.
            if (pathBuffer[0].Entity != destinationComponent.DestinationNode)
            {
                destinationComponent.PreviousDestination = destinationComponent.Value;
                destinationComponent.PreviuosDestinationNode = destinationComponent.DestinationNode;
                destinationComponent.PreviousLightEntity = destinationComponent.DestinationLightEntity;

                destinationComponent.DestinationNode = pathBuffer[0].Entity;
                destinationComponent.Value = localTransformLookup[pathBuffer[0].Entity].Position;

                // destinationComponent is a copy, so the change takes effect only when it is
                // written back here.
                GetComponentLookup<DestinationComponent>()[entity] = destinationComponent;
            }
        }
    }
}
