/*
 * Decides what happens when a pedestrian reaches its destination node, based on that node's
 * PedestrianNodeType. Several node types hand off to ProcessDefaultNodeSystem.Process, which
 * receives the destination and next-state components by reference: the plain, crosswalk and
 * trigger types, plus Seat, Parking and PublicTraffic when their feature flag in the general
 * settings is off. The other types queue a tag or component on the command buffer, enable a tag,
 * or destroy the pedestrian through the pool, and then disable HasTargetTag. Those structural
 * changes wait for command buffer playback, while the HasTargetTag change is written immediately
 * through the enabled reference.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Events;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using System.Runtime.CompilerServices;
using Unity.Entities;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public static class SelectAchievedTargetUtils
    {
        /// <summary>
        /// Lookups, configs and the timestamp are only read or forwarded here. Apart from the
        /// swap-back, any change to destinationComponent or nextStateComponent comes from
        /// ProcessDefaultNodeSystem.Process.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ProcessAchievedTarget(ref EntityCommandBuffer commandBuffer, in BufferLookup<NodeConnectionDataElement> nodeConnectionBufferLookup, in ComponentLookup<NodeSettingsComponent> nodeSettingsLookup,
                                                 in ComponentLookup<NodeCapacityComponent> nodeCapacityLookup, in ComponentLookup<NodeLightSettingsComponent> nodeLightSettingsComponentLookup,
                                                 in ComponentLookup<LightHandlerComponent> lightHandlerLookup, in ComponentLookup<LocalToWorld> worldTransformLookup, in DestinationConfigReference destinationConfigReference, in PedestrianGeneralSettingsReference pedestrianGeneralSettingsReference, in float timestamp,
                                                 Entity pedestrianEntity, ref DestinationComponent destinationComponent, ref NextStateComponent nextStateComponent, ref EnabledRefRW<HasTargetTag> hasTargetTagRW, in LocalToWorld worldTransform)
        {
            // Stays true for node types that hand the pedestrian to another handler or remove it;
            // every default-processing branch sets it false, so HasTargetTag stays enabled.
            bool updateNeighbour = true;

            var activeEntity = destinationComponent.DestinationNode;

            // A destination without NodeSettingsComponent cannot be classified, so the destination
            // is swapped back and the method returns before HasTargetTag is touched.
            if (!nodeSettingsLookup.HasComponent(activeEntity))
            {
                // Happens when we try to swap an old (destroyed) destination.
                destinationComponent = destinationComponent.SwapBack();
                return;
            }

            var nodeType = nodeSettingsLookup[activeEntity].NodeType;

            switch (nodeType)
            {
                case Gameplay.Road.PedestrianNodeType.None:
                    {
                        // Plain node: the default processing runs and the pedestrian keeps its
                        // target tag.
                        updateNeighbour = false;

                        ProcessDefaultNodeSystem.Process(nodeConnectionBufferLookup, nodeSettingsLookup,
                                                         nodeCapacityLookup, nodeLightSettingsComponentLookup, lightHandlerLookup,
                                                         worldTransformLookup, destinationConfigReference, timestamp,
                                                         pedestrianEntity, ref destinationComponent, ref nextStateComponent, worldTransform);
                    }
                    break;
                case Gameplay.Road.PedestrianNodeType.Destruction:
                    {
                        // Destruction is only queued, so the entity still exists for the rest of
                        // this call, and HasTargetTag is still disabled below.
                        PoolEntityUtils.DestroyEntity(ref commandBuffer, pedestrianEntity);
                    }
                    break;
                case Gameplay.Road.PedestrianNodeType.Seat:
                    {
                        var config = pedestrianGeneralSettingsReference.Config;

                        // With bench support on, the seat is handed over through
                        // ProcessEnterSeatNodeTag; with it off, the seat behaves like a plain
                        // node.
                        if (config.Value.BenchSystemSupport)
                        {
                            commandBuffer.AddComponent<ProcessEnterSeatNodeTag>(pedestrianEntity);
                        }
                        else
                        {
                            updateNeighbour = false;

                            ProcessDefaultNodeSystem.Process(nodeConnectionBufferLookup, nodeSettingsLookup,
                                                             nodeCapacityLookup, nodeLightSettingsComponentLookup, lightHandlerLookup,
                                                             worldTransformLookup, destinationConfigReference, timestamp,
                                                             pedestrianEntity, ref destinationComponent, ref nextStateComponent, worldTransform);
                        }
                    }
                    break;
                case Gameplay.Road.PedestrianNodeType.Idle:
                    {
                        // Enables the idle state and records the node the pedestrian idles at;
                        // both the tag enable and the component add wait for playback.
                        commandBuffer.SetComponentEnabled<IdleTag>(pedestrianEntity, true);
                        commandBuffer.AddComponent(pedestrianEntity, new IdleTimeComponent() { IdleNode = activeEntity });
                    }
                    break;
                case Gameplay.Road.PedestrianNodeType.Parking:
                    {
                        var config = pedestrianGeneralSettingsReference.Config;

                        // With parking support on, the pedestrian is tagged for car-parking entry;
                        // otherwise the node is treated as a plain one.
                        if (config.Value.ParkingSupport)
                        {
                            commandBuffer.AddComponent<ProcessEnterCarParkingNodeTag>(pedestrianEntity);
                        }
                        else
                        {
                            updateNeighbour = false;

                            ProcessDefaultNodeSystem.Process(nodeConnectionBufferLookup, nodeSettingsLookup,
                                                             nodeCapacityLookup, nodeLightSettingsComponentLookup, lightHandlerLookup,
                                                             worldTransformLookup, destinationConfigReference, timestamp,
                                                             pedestrianEntity, ref destinationComponent, ref nextStateComponent, worldTransform);
                        }
                    }
                    break;
                case Gameplay.Road.PedestrianNodeType.Crosswalk:
                    {
                        // Crosswalks use the default processing, which is the path that receives
                        // the light settings and light handler lookups.
                        updateNeighbour = false;

                        ProcessDefaultNodeSystem.Process(nodeConnectionBufferLookup, nodeSettingsLookup,
                                                        nodeCapacityLookup, nodeLightSettingsComponentLookup, lightHandlerLookup,
                                                        worldTransformLookup, destinationConfigReference, timestamp,
                                                        pedestrianEntity, ref destinationComponent, ref nextStateComponent, worldTransform);
                    }
                    break;
                case Gameplay.Road.PedestrianNodeType.PublicTraffic:
                    {
                        var config = pedestrianGeneralSettingsReference.Config;

                        // With public traffic support on, the pedestrian is tagged for station
                        // entry; otherwise the node is treated as a plain one.
                        if (config.Value.TrafficPublicSupport)
                        {
                            commandBuffer.AddComponent<ProcessEnterTrafficStationNodeTag>(pedestrianEntity);
                        }
                        else
                        {
                            updateNeighbour = false;

                            ProcessDefaultNodeSystem.Process(nodeConnectionBufferLookup, nodeSettingsLookup,
                                                             nodeCapacityLookup, nodeLightSettingsComponentLookup, lightHandlerLookup,
                                                             worldTransformLookup, destinationConfigReference, timestamp,
                                                             pedestrianEntity, ref destinationComponent, ref nextStateComponent, worldTransform);
                        }
                    }
                    break;
                case Gameplay.Road.PedestrianNodeType.PublicTraffic_Leave:
                    {
                        // Unlike the PublicTraffic case, no feature flag is checked here, so the
                        // entry tag is always added.
                        commandBuffer.AddComponent<ProcessEnterTrafficEntryNodeTag>(pedestrianEntity);
                    }
                    break;
                case Gameplay.Road.PedestrianNodeType.TriggerSingle:
                    {
                        // The TriggerNodeTag enable is deferred, while the default processing runs
                        // immediately in this call; TriggerSingle and TriggerLoop are handled
                        // identically here.
                        commandBuffer.SetComponentEnabled<TriggerNodeTag>(pedestrianEntity, true);
                        updateNeighbour = false;

                        ProcessDefaultNodeSystem.Process(nodeConnectionBufferLookup, nodeSettingsLookup,
                                                         nodeCapacityLookup, nodeLightSettingsComponentLookup, lightHandlerLookup,
                                                         worldTransformLookup, destinationConfigReference, timestamp,
                                                         pedestrianEntity, ref destinationComponent, ref nextStateComponent, worldTransform);
                    }
                    break;
                case Gameplay.Road.PedestrianNodeType.TriggerLoop:
                    {
                        commandBuffer.SetComponentEnabled<TriggerNodeTag>(pedestrianEntity, true);
                        updateNeighbour = false;

                        ProcessDefaultNodeSystem.Process(nodeConnectionBufferLookup, nodeSettingsLookup,
                               nodeCapacityLookup, nodeLightSettingsComponentLookup, lightHandlerLookup,
                               worldTransformLookup, destinationConfigReference, timestamp,
                               pedestrianEntity, ref destinationComponent, ref nextStateComponent, worldTransform);
                    }
                    break;
                // Unknown node types take no action but still reach the HasTargetTag disable
                // below.
                default:
                    break;
            }

            if (updateNeighbour)
            {
                // Written directly through the enabled reference, so it takes effect without
                // waiting for command buffer playback.
                hasTargetTagRW.ValueRW = false;
            }
        }
    }
}
