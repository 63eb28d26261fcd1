/*
 * Handles a traffic vehicle reaching its current target and places its next waypoint. When the
 * target is a node, ProcessAchievedTarget reads the node's type and capacity and reacts by type:
 * parking, aligning, destroying, idling or firing triggers. It sets enabled-tag flags on the
 * vehicle directly and queues other changes on the command buffer. Unless the vehicle was
 * destroyed, it finally raises a switch-target-node request so a later system picks the next node.
 * SetTarget and the lateral helpers shift a new waypoint sideways from the travel direction by the
 * path's lateral offset.
 */
using Rentanix.DotsCity.Simulation.Road;
using Unity.Entities;
using UnityEngine;
using Unity.Mathematics;
using Rentanix.DotsCity.Simulation.TrafficArea;
using Rentanix.DotsCity.Events;
using Rentanix.DotsCity.Core;
using System.Runtime.CompilerServices;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    public static class TrafficTargetUtils
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ProcessAchievedTarget
            (
                ref EntityCommandBuffer commandBuffer,
                Entity entity,
                ref TrafficDestinationComponent destinationComponent,
                ref TrafficStateComponent trafficStateComponent,
                ref EnabledRefRW<TrafficEnteredTriggerNodeTag> trafficEnteredTriggerNodeTagRW,
                ref EnabledRefRW<TrafficEnteringTriggerNodeTag> trafficEnteringTriggerNodeTagRW,
                ref EnabledRefRW<TrafficSwitchTargetNodeRequestTag> trafficSwitchTargetNodeRequestTagRW,
                ref EnabledRefRW<TrafficIdleTag> trafficIdleTagRW,
                in ComponentLookup<TrafficNodeSettingsComponent> spawnPointSettingsLookup,
                in ComponentLookup<TrafficNodeCapacityComponent> trafficNodeCapacityLookup,
                in ComponentLookup<TrafficAreaNode> trafficAreaNodeLookup,
                in TrafficParkingConfigReference parkingConfig,
                bool lockAligment = false
            )
        {
            // Starts true, so a switch request is raised in every case that does not clear it.
            // That includes a non-node connection, a null current node and a full node. Only the
            // Helicopter branch clears it.
            bool dirty = true;

            if (destinationComponent.PathConnectionType == Gameplay.Road.PathConnectionType.Node)
            {
                Entity targetNodeEntity = destinationComponent.CurrentNode;

                if (targetNodeEntity != Entity.Null)
                {
                    var spawnPointSettings = spawnPointSettingsLookup[targetNodeEntity];
                    var tripPointCapacity = trafficNodeCapacityLookup[targetNodeEntity];

                    // Both lookups are read by indexer, so the node must carry settings and
                    // capacity components. The capacity check decides whether parking and
                    // round-platform nodes can take this vehicle.
                    bool canApproachTarget = TrafficNodeCapacityUtils.CanLinkNode(ref tripPointCapacity, entity);

                    switch ((Gameplay.Road.TrafficNodeType)spawnPointSettings.TrafficNodeType)
                    {
                        case Gameplay.Road.TrafficNodeType.ParkingPoint:
                            {
                                if (canApproachTarget)
                                {
                                    trafficStateComponent.AddIdleState(ref trafficIdleTagRW, TrafficIdleState.Parking);

                                    var config = parkingConfig.Config;

                                    // Without alignment at the node, the vehicle is marked as
                                    // already entered. With alignment, it is marked as entering
                                    // only if it is not yet linked to the node, and it gets a
                                    // custom movement tag for precise alignment.
                                    if (!config.Value.AligmentAtNode)
                                    {
                                        trafficEnteredTriggerNodeTagRW.ValueRW = true;
                                    }
                                    else
                                    {
                                        if (!TrafficNodeCapacityUtils.AlreadyLinked(ref tripPointCapacity, entity))
                                        {
                                            trafficEnteringTriggerNodeTagRW.ValueRW = true;
                                        }

                                        commandBuffer.AddComponent<TrafficAccurateAligmentCustomMovementTag>(entity);
                                    }
                                }
                                else
                                {
                                    dirty = true;
                                }
                            }
                            break;
                        case Gameplay.Road.TrafficNodeType.RoundPlatform:
                            {
                                if (canApproachTarget)
                                {
                                    var config = parkingConfig.Config;

                                    // lockAligment skips alignment for round platforms even when
                                    // the config asks for it. Parking points ignore this flag.
                                    if (!config.Value.AligmentAtNode || lockAligment)
                                    {
                                        trafficEnteredTriggerNodeTagRW.ValueRW = true;
                                    }
                                    else
                                    {
                                        if (!TrafficNodeCapacityUtils.AlreadyLinked(ref tripPointCapacity, entity))
                                        {
                                            trafficEnteringTriggerNodeTagRW.ValueRW = true;
                                            // The entering tag is enabled both on the live enabled
                                            // reference and through the command buffer, so it is
                                            // also set when the buffer plays back.
                                            commandBuffer.SetComponentEnabled<TrafficEnteringTriggerNodeTag>(entity, true);
                                        }

                                        commandBuffer.AddComponent<TrafficAccurateAligmentCustomMovementTag>(entity);
                                    }
                                }
                                else
                                {
                                    dirty = true;
                                }
                            }
                            break;
                        // Reaching a helicopter node returns the vehicle to the pool. The switch
                        // request is suppressed because the entity is being removed.
                        case Gameplay.Road.TrafficNodeType.Helicopter:
                            {
                                dirty = false;
                                PoolEntityUtils.DestroyEntity(ref commandBuffer, entity);
                            }
                            break;
                        case Gameplay.Road.TrafficNodeType.IdlePoint:
                            {
                                commandBuffer.AddComponent<TrafficIdleNodeProcessComponent>(entity);
                            }
                            break;
                        // The light trigger is enabled on the node, not on the vehicle, and the
                        // node is bound to this vehicle as the trigger source.
                        case Gameplay.Road.TrafficNodeType.Trigger:
                            {
                                commandBuffer.SetComponentEnabled<LightTriggerEnabledTag>(targetNodeEntity, true);

                                commandBuffer.SetComponent(targetNodeEntity, new LightTriggerBinding()
                                {
                                    TriggerEntity = entity
                                });
                            }
                            break;
                        // SwitchAlign and VisualObstacle nodes both enable the event trigger tag
                        // on the vehicle itself.
                        case Gameplay.Road.TrafficNodeType.SwitchAlign:
                            {
                                commandBuffer.SetComponentEnabled<DotsCity.Events.TriggerNodeTag>(entity, true);
                            }
                            break;
                        case Gameplay.Road.TrafficNodeType.VisualObstacle:
                            {
                                commandBuffer.SetComponentEnabled<DotsCity.Events.TriggerNodeTag>(entity, true);
                            }
                            break;
                        default:
                            break;
                    }

                    // This runs after the type switch and for any node type, including helicopter
                    // nodes whose vehicle is being destroyed. It records the vehicle as the entry
                    // of the area node and flags the node for processing.
                    if (trafficAreaNodeLookup.HasComponent(targetNodeEntity))
                    {
                        commandBuffer.SetComponent(targetNodeEntity, new TrafficAreaEntryNodeComponent()
                        {
                            TrafficEntity = entity
                        });

                        commandBuffer.SetComponentEnabled<TrafficAreaProcessEnteredNodeTag>(targetNodeEntity, true);
                    }
                }
            }

            // The request is raised even when the vehicle just began parking, idling or aligning.
            if (dirty)
            {
                trafficSwitchTargetNodeRequestTagRW.ValueRW = true;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetTarget(ref TrafficPathComponent trafficPathComponent, float3 sourceNodePos, float3 newTargetWaypoint)
        {
            trafficPathComponent.DestinationWayPoint = newTargetWaypoint;

            // Only a positive offset shifts the waypoint. A zero or negative offset keeps the raw
            // waypoint.
            if (trafficPathComponent.LateralOffset > 0)
            {
                trafficPathComponent.DestinationWayPoint = GetLateralPoint(sourceNodePos, newTargetWaypoint, trafficPathComponent.LateralOffset);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetLateralPoint(float3 srcPos, float3 dstPos, float lateralOffset)
        {
            // If source and destination coincide, normalizing the zero vector yields NaN
            // components, which the next method checks for.
            var dir = math.normalize((dstPos - srcPos));

            return GetLateralPointWithDirection(dstPos, dir, lateralOffset);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetLateralPointWithDirection(float3 dstPos, float3 dir, float lateralOffset)
        {
            // A NaN direction returns the destination unshifted. Otherwise the offset is applied
            // along the cross of direction and world up. For example, direction (0,0,1) gives
            // (-1,0,0), so destination (10,0,10) with offset 2 becomes (8,0,10).
            if (!math.isnan(dir.x))
            {
                var latDir = math.cross(dir, math.up());

                return dstPos + latDir * lateralOffset;
            }

            return dstPos;
        }
    }
}
