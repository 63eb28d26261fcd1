/*
 * Moves and turns each living pedestrian that is not under custom movement, custom locomotion or
 * collision handling, once per fixed step. The job aims at the nav agent's obstacle steering
 * target when navigation is enabled and steering around an obstacle, and at its destination
 * otherwise. It turns the pedestrian toward that point, either at once or smoothly, then moves it
 * forward. It can also ease its height toward the line between its previous and next path nodes.
 * The shared pedestrian settings singleton decides whether rotation is smoothed, smoothed only on
 * camera, and whether height is aligned.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Npc.Navigation;
using Rentanix.Extensions;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [BurstCompile]
    [UpdateInGroup(typeof(PedestrianFixedSimulationGroup))]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [RequireMatchingQueriesForUpdate]
    public partial struct PedestrianMovementSystem : ISystem
    {
        /// <summary>
        /// Flat distance to a steering target below which a navigating pedestrian is placed exactly
        /// on the target instead of stepping toward it.
        /// </summary>
        private const float MinDistanceToTargetForNavAgent = 0.12f;
        private const float RotationSpeedMultiplier = 2.5f;
        /// <summary>
        /// Dot-product window of ±0.2 around zero, meaning the target lies roughly to the side
        /// (about 78° to 102° from forward).
        /// </summary>
        private const float SideTargetDirectionDot = 0.2f;

        [WithNone(typeof(CustomMovementTag), typeof(CustomLocomotionTag), typeof(HasCollisionTag))]
        [WithAll(typeof(AliveTag))]
        [BurstCompile]
        partial struct MoveJob : IJobEntity
        {
            [ReadOnly]
            public ComponentLookup<InViewOfCameraTag> InViewOfCameraLookup;

            [ReadOnly, NativeDisableContainerSafetyRestriction]
            public ComponentLookup<EnabledNavigationTag> EnabledNavigationLookup;

            [ReadOnly, NativeDisableContainerSafetyRestriction]
            public ComponentLookup<LocalTransform> LocalTransformLookup;

            [ReadOnly]
            public PedestrianSettingsReference PedestrianSettingsReference;

            [ReadOnly]
            public float DeltaTime;

            void Execute(Entity entity, ref LocalTransform transform, in PedestrianMovementSettings movementSettings, in DestinationComponent destinationComponent, in DestinationDistanceComponent destinationDistanceComponent, in NavAgentSteeringComponent navAgentSteeringComponent, in NavAgentComponent navAgentComponent)
            {
                // Both the tag's presence and its enabled state are checked, and navigation only
                // counts while the agent is steering around an obstacle.
                var isNavigationEnabled = EnabledNavigationLookup.HasComponent(entity) && EnabledNavigationLookup.IsComponentEnabled(entity) && navAgentSteeringComponent.SteeringTarget == NavAgentSteeringTarget.Obstacle;
                var targetDestination = isNavigationEnabled ? navAgentSteeringComponent.SteeringTargetValue : destinationComponent.Value;

                var currentPosition = transform.Position;
                var normalizedDestinationVector = math.normalizesafe(targetDestination - currentPosition);
                var normalizedDestinationVectorFlat = normalizedDestinationVector.Flat();
                var identityQuaternion = quaternion.identity;
                var targetRotation = quaternion.LookRotationSafe(normalizedDestinationVectorFlat, new float3(0, 1, 0));
                var isRotationInterpolationAllowed = PedestrianSettingsReference.Config.Value.LerpRotation;

                // When smoothing is limited to visible pedestrians, entities whose in-view tag is
                // disabled snap to the target rotation.
                if (isRotationInterpolationAllowed && PedestrianSettingsReference.Config.Value.LerpRotationInView)
                {
                    isRotationInterpolationAllowed = InViewOfCameraLookup.IsComponentEnabled(entity);
                }

                if (isRotationInterpolationAllowed)
                {
                    var currentRotationSpeed = movementSettings.RotationSpeed * DeltaTime;

                    // Turning is boosted only near the destination, where a sideways target could
                    // otherwise be circled. For example, with a squared speed of 4 the threshold
                    // is 2, so within about 1.41 units.
                    if (destinationDistanceComponent.DestinationDistanceSQ < movementSettings.CurrentMovementSpeedSQ * 0.5f)
                    {
                        var dot = math.dot(transform.Forward(), normalizedDestinationVector);

                        if (dot >= -SideTargetDirectionDot && dot <= SideTargetDirectionDot)
                        {
                            // For example, a rotation speed of 5 at a DeltaTime of 0.02 gives a
                            // slerp factor of 0.1, raised to 0.25 here.
                            currentRotationSpeed *= RotationSpeedMultiplier;
                        }
                    }

                    identityQuaternion = math.slerp(transform.Rotation, targetRotation, currentRotationSpeed);
                }
                else
                {
                    identityQuaternion = targetRotation;
                }

                transform.Rotation = identityQuaternion;

                // Returns after the rotation is written, so stationary pedestrians still turn
                // toward their target.
                if (movementSettings.CurrentMovementSpeed <= 0f)
                    return;

                var movementOffset = movementSettings.CurrentMovementSpeed * DeltaTime;

                // Without navigation the step follows the current facing, so a lagging smoothed
                // rotation produces curved paths. A navigating agent heads straight at its
                // steering point.
                var direction = isNavigationEnabled ? normalizedDestinationVector : math.mul(identityQuaternion, new float3(0, 0, 1));
                // The facing rotation is built from a flattened vector, so this adds back the
                // vertical part of the destination direction.
                direction.y += normalizedDestinationVector.y;

                if (isNavigationEnabled)
                {
                    var distanceToTarget = math.distance(currentPosition.Flat(), targetDestination.Flat());

                    // Snaps onto the target when already within 0.12 or when this step would
                    // overshoot it. For example, with an offset of 0.03 and a distance of 0.5, it
                    // moves 0.03 along the direction.
                    if (distanceToTarget > MinDistanceToTargetForNavAgent)
                    {
                        if (distanceToTarget < movementOffset)
                        {
                            currentPosition = targetDestination;
                        }
                        else
                        {
                            currentPosition += direction * movementOffset;
                        }
                    }
                    else
                    {
                        currentPosition = targetDestination;
                    }
                }
                else
                {
                    currentPosition += direction * movementOffset;
                }

                if (PedestrianSettingsReference.Config.Value.AlignYAxis)
                {
                    // Height alignment runs only on path segments whose endpoints differ in height
                    // by more than 0.01. Both node entities must have a LocalTransform, otherwise
                    // the height is left unchanged.
                    if (math.abs(destinationComponent.Value.y - destinationComponent.PreviousDestination.y) > 0.01f)
                    {
                        if (LocalTransformLookup.TryGetComponent(destinationComponent.PreviuosDestinationNode, out var previousNode))
                        {
                            if (LocalTransformLookup.TryGetComponent(destinationComponent.DestinationNode, out var destinationNode))
                            {
                                var start = previousNode.Position;
                                var nextDestination = math.normalize(destinationNode.Position - start);
                                // The nearest point is taken from the position before this step's
                                // movement, on the line from the previous node toward the
                                // destination node.
                                var closestPoint = ((Vector3)start).NearestPointOnLine(nextDestination, transform.Position);
                                // Eases toward the line's height instead of setting it, at a rate
                                // of DeltaTime times the configured speed.
                                currentPosition.y = math.lerp(currentPosition.y, closestPoint.y, DeltaTime * PedestrianSettingsReference.Config.Value.YAxisLerpSpeed);
                            }
                        }
                    }
                }

                transform.Position = currentPosition;
            }
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Lookups are fetched read-only on every update, and the settings singleton must exist
            // exactly once for GetSingleton to succeed.
            var job = new MoveJob()
            {
                InViewOfCameraLookup = SystemAPI.GetComponentLookup<InViewOfCameraTag>(true),
                EnabledNavigationLookup = SystemAPI.GetComponentLookup<EnabledNavigationTag>(true),
                LocalTransformLookup = SystemAPI.GetComponentLookup<LocalTransform>(true),
                PedestrianSettingsReference = SystemAPI.GetSingleton<PedestrianSettingsReference>(),
                DeltaTime = state.WorldUnmanaged.Time.DeltaTime,
            };

            // Scheduled in parallel across matching entities, chained on the system's current
            // dependency.
            job.ScheduleParallel();
        }
    }
}
