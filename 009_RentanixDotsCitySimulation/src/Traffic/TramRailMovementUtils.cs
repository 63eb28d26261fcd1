/*
 * Computes a tram's velocity and facing for one frame while it follows a rail segment. The travel
 * direction runs from the previous waypoint to the destination waypoint, flipped for backward
 * paths, or comes from the stored calculated rotation when no usable segment exists. When the tram
 * has no obstacle, the result is corrected: it is pushed back toward the rail line if it drifts
 * too far, and it is turned to face the travel direction.
 */
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.Extensions;
using Rentanix.Gameplay.Road;
using System.Runtime.CompilerServices;
using Unity.Mathematics;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    public static class TramRailMovementUtils
    {
        /// <summary>
        /// Both outputs are always assigned; newRotation keeps the transform's rotation when there
        /// is an obstacle or speed is at most 0.01.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void CalculateRailMovement(
            in TrafficPathComponent trafficPathComponent,
            in TrafficMovementComponent trafficMovementComponent,
            in TrafficSettingsComponent trafficSettingsComponent,
            in TrafficObstacleComponent trafficObstacleComponent,
            in SpeedComponent speedComponent,
            in Unity.Transforms.LocalTransform transform,
            in TrafficRailConfigReference trafficRailConfig,
            float deltaTime,
            bool customDestination,
            out float3 movingSpeedVector,
            out quaternion newRotation)
        {
            newRotation = transform.Rotation;

            float3 forward;

            var previousDestination = trafficPathComponent.PreviousDestination;

            var isReverse = trafficPathComponent.PathDirection == PathForwardType.Backward;

            // A NaN or zero previous destination counts as unset, so the segment starts at the
            // tram's own position instead.
            if (float.IsNaN(previousDestination.x) || previousDestination.Equals(float3.zero))
            {
                previousDestination = transform.Position;
            }

            // With a custom destination, or a zero-length segment whose normalized direction would
            // be zero, the stored calculated rotation supplies the direction.
            if (!customDestination && !previousDestination.IsEqual(trafficPathComponent.DestinationWayPoint))
            {
                forward = !isReverse ?
                    math.normalizesafe(trafficPathComponent.DestinationWayPoint - previousDestination) :
                    math.normalizesafe(previousDestination - trafficPathComponent.DestinationWayPoint);
            }
            else
            {
                forward = math.mul(trafficMovementComponent.CurrentCalculatedRotation, Vector3.forward);
            }

            // Uses signed Value, while the thresholds below use ValueAbs.
            movingSpeedVector = forward * speedComponent.Value;

            var currentPos = transform.Position;

            // Both the lateral correction and the rotation update are skipped entirely while an
            // obstacle is present.
            if (!trafficObstacleComponent.HasObstacle)
            {
                var speedValue = speedComponent.ValueAbs;

                if (speedValue > 0.1f)
                {
                    // Projects the current position onto the line through previousDestination
                    // along forward.
                    var lineCenter = VectorExtensions.NearestPointOnLine(previousDestination, (Vector3)forward, currentPos);

                    // A zero projection result is treated as no line and skipped.
                    if (lineCenter != Vector3.zero)
                    {
                        var dist = math.distance(lineCenter, currentPos);

                        // Example: with MaxDistanceToRailLine 0.2 and dist 0.5, LateralSpeed along
                        // the unit vector toward the line is added to the velocity.
                        if (dist > trafficRailConfig.Config.Value.MaxDistanceToRailLine)
                        {
                            var directionLineCenter = math.normalizesafe((float3)lineCenter - currentPos);

                            var distanceSpeed = directionLineCenter * trafficRailConfig.Config.Value.LateralSpeed;

                            movingSpeedVector += distanceSpeed;
                        }
                    }
                }

                // Lower threshold than the lateral check, so slow trams still turn.
                if (speedValue > 0.01f)
                {
                    quaternion rot = quaternion.LookRotation(forward, new float3(0, 1, 0));

                    bool smoothRotation = trafficSettingsComponent.AdditionalSettings.HasFlagUnsafe(TrafficAdditionalSettings.HasRailRotationLerp);

                    if (!smoothRotation)
                    {
                        newRotation = rot;
                    }
                    else
                    {
                        // Example: RotationLerpSpeed 5 and deltaTime 0.02 give t = 0.1, covering a
                        // tenth of the remaining angle this frame.
                        newRotation = math.slerp(transform.Rotation, rot, trafficRailConfig.Config.Value.RotationLerpSpeed * deltaTime);
                    }
                }
            }
        }
    }
}
