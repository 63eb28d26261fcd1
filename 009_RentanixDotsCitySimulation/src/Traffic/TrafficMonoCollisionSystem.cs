/*
 * Detects traffic cars that keep throttle applied but barely move, and turns them into back-out
 * manoeuvres by sending requests to TrafficAvoidanceEventPlaybackSystem through its event queue.
 * Each update schedules one parallel job over driven traffic cars. The job opens a timing window
 * with a saved time and x/z position, then measures how far the car has moved since. If the car
 * stays under a distance threshold for longer than a configured duration, it is marked as
 * avoiding, collisions are ignored for it and a reverse target is queued. Cars already avoiding
 * are skipped until their custom destination is passed; then a removal event is queued and a
 * cooldown starts.
 */
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;

using Rentanix.DotsCity.Simulation.Car;
using Rentanix.Gameplay.Road;
using Rentanix.DotsCity.Simulation.TrafficArea;
using Rentanix.DotsCity.Core;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [UpdateInGroup(typeof(PreEarlyJobGroup))]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [BurstCompile]
    public partial struct TrafficMonoCollisionSystem : ISystem
    {
        /// <summary>
        /// Cars with a driver and stuck info; the system updates only while this query matches at
        /// least one entity.
        /// </summary>
        private EntityQuery trafficGroup;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            this.trafficGroup = SystemAPI.QueryBuilder().WithAll<HasDriverTag, TrafficMonoStuckInfoComponent>().Build();
            state.RequireForUpdate(trafficGroup);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // The event queue lives on the playback system's singleton, and this system only
            // writes to it, so no component changes are applied here.
            var singleton = SystemAPI.GetSingleton<TrafficAvoidanceEventPlaybackSystem.Singleton>();

            var startAvoidanceJob = new StartAvoidanceJob()
            {
                EventQueue = singleton.EventQueue.AsParallelWriter(),
                TrafficCollisionConfigReference = SystemAPI.GetSingleton<TrafficCollisionConfigReference>(),
                TrafficAreaAlignedTagLookup = SystemAPI.GetComponentLookup<TrafficAreaAlignedTag>(true),
                TrafficCustomDestinationComponentLookup = SystemAPI.GetComponentLookup<TrafficCustomDestinationComponent>(true),
                CurrentTimestamp = (float)state.WorldUnmanaged.Time.ElapsedTime
            };

            state.Dependency = startAvoidanceJob.ScheduleParallel(state.Dependency);
        }
        
        [WithNone(typeof(TrafficPlayerControlTag), typeof(TrafficInitTag), typeof(TrafficCustomMovementTag))]
        [WithAll(typeof(TrafficTag), typeof(HasDriverTag))]
        [BurstCompile]
        public partial struct StartAvoidanceJob : IJobEntity
        {
            /// <summary>
            /// Safety checks are disabled for this queue so the parallel job can write to it; each
            /// enqueue becomes a request handled by the playback system.
            /// </summary>
            [NativeDisableContainerSafetyRestriction] public UnsafeQueue<TrafficAvoidanceEventPlaybackSystem.AvoidanceEventData>.ParallelWriter EventQueue;
            [ReadOnly] public TrafficCollisionConfigReference TrafficCollisionConfigReference;
            [ReadOnly] public ComponentLookup<TrafficAreaAlignedTag> TrafficAreaAlignedTagLookup;
            [ReadOnly] public ComponentLookup<TrafficCustomDestinationComponent> TrafficCustomDestinationComponentLookup;
            /// <summary>
            /// Elapsed world time taken at schedule time; every timestamp stored in the stuck info
            /// uses this clock.
            /// </summary>
            [ReadOnly] public float CurrentTimestamp;

            private void Execute(Entity entity, ref TrafficMonoStuckInfoComponent trafficMonoStuckInfoComponent, ref TrafficObstacleComponent trafficObstacleComponent,
                ref TrafficPathComponent trafficPathComponent, in BoundsComponent boundsComponent, in VehicleInputReader vehicleInputReader, in TrafficDestinationComponent destinationComponent, in LocalTransform transform)
            {
                var isCustomMovementProp = false;

                // The manoeuvre counts as finished only when the car is in a non-default state and
                // its custom destination reports Passed; a car without that component never
                // finishes here.
                if (trafficMonoStuckInfoComponent.State != AvoidanceState.Default && TrafficCustomDestinationComponentLookup.TryGetComponent(entity, out var customDestinationComponent) && customDestinationComponent.Passed)
                {
                    isCustomMovementProp = true;
                }

                // Cars already reversing skip stuck detection entirely, and they leave this state
                // only through the branch below.
                if (trafficMonoStuckInfoComponent.State == AvoidanceState.CollisionAvoidance)
                {
                    if (isCustomMovementProp)
                    {
                        trafficMonoStuckInfoComponent.State = AvoidanceState.Default;
                        // Starts the cooldown, so the car cannot be flagged as stuck again until
                        // PostActivationDelay has elapsed.
                        IgnoreCollisionAvoidance(ref trafficMonoStuckInfoComponent);

                        EventQueue.Enqueue(new TrafficAvoidanceEventPlaybackSystem.AvoidanceEventData
                        {
                            Entity = entity,
                            EventType = TrafficAvoidanceEventPlaybackSystem.EventType.RemoveComponent,
                        });
                    }

                    return;
                }

                var checkManeuver = false;
                // released stays true unless the car is inside the stuck window but has not yet
                // waited long enough, so a car with zero throttle always counts as released.
                var released = true;

                var isAlignedCar = TrafficAreaAlignedTagLookup.HasComponent(entity);

                if (vehicleInputReader.Throttle != 0f)
                {
                    // Opens a timing window only if none is running.
                    ResetTimings(ref trafficMonoStuckInfoComponent, transform, CurrentTimestamp);

                    // Squared horizontal distance since the window opened; SavedPosition.y holds
                    // the world z coordinate.
                    var delta = (transform.Position.x - trafficMonoStuckInfoComponent.SavedPosition.x) * (transform.Position.x - trafficMonoStuckInfoComponent.SavedPosition.x)
                                + (transform.Position.z - trafficMonoStuckInfoComponent.SavedPosition.y) * (transform.Position.z - trafficMonoStuckInfoComponent.SavedPosition.y);

                    // Aligned cars use a fixed squared threshold of 0.04, which means less than
                    // 0.2 units of travel, and they wait 3 seconds longer than the configured
                    // duration.
                    var stuckDistanceSQ = !isAlignedCar ? TrafficCollisionConfigReference.Config.Value.StuckDistanceSQ : 0.04f;
                    var checkDuration = !isAlignedCar ? TrafficCollisionConfigReference.Config.Value.StuckDuration : TrafficCollisionConfigReference.Config.Value.StuckDuration + 3f;

                    // Cars within 3 units of the end of their path are never treated as stuck.
                    // Example: with StuckDuration 2 and an aligned car whose window opened at 10,
                    // the car still waits at 14 (4 is not greater than 5) and triggers at 15.1.
                    if (delta < stuckDistanceSQ && destinationComponent.DistanceToEndOfPath > 3)
                    {
                        if (CurrentTimestamp - trafficMonoStuckInfoComponent.SavedTimestamp > checkDuration)
                        {
                            checkManeuver = true;
                        }
                        else
                        {
                            released = false;
                        }
                    }
                }

                // While the cooldown runs, an open window is neither reset nor acted on.
                if (trafficMonoStuckInfoComponent.NextTime > CurrentTimestamp)
                    return;

                // Setting the timestamp back to 0 closes the window, so the next throttled frame
                // opens a fresh one. This happens after a trigger and whenever the car moved or
                // stopped accelerating.
                if ((released || checkManeuver) && trafficMonoStuckInfoComponent.SavedTimestamp != 0f)
                {
                    trafficMonoStuckInfoComponent.SavedPosition = new float2(transform.Position.x, transform.Position.z);
                    trafficMonoStuckInfoComponent.SavedTimestamp = 0f;
                }

                if (checkManeuver)
                {
                    trafficMonoStuckInfoComponent.State = AvoidanceState.CollisionAvoidance;

                    // A car on a Forward path backs up; otherwise it moves ahead along its facing.
                    var reverseDirection = trafficPathComponent.PathDirection == PathForwardType.Forward;

                    var multiplier = reverseDirection ? 1 : -1;
                    var position = transform.Position;
                    // The distance is Extents.z plus Extents.x plus DefaultReverseDistance;
                    // extents of 2 and 1 with a distance of 3 place the target 6 units away.
                    var delta = (boundsComponent.Extents.z + boundsComponent.Extents.x + TrafficCollisionConfigReference.Config.Value.DefaultReverseDistance) * multiplier;

                    // On a forward path the multiplier is 1 and the target lies behind the car.
                    // Otherwise it lies ahead along Forward.
                    var savedDestination = position - delta * transform.Forward();
                    var boundsPoint = reverseDirection ? VehicleBoundsPoint.BackwardPoint : VehicleBoundsPoint.ForwardPoint;

                    // Collision obstacles are ignored for this car during the manoeuvre.
                    trafficObstacleComponent.IgnoreType = IgnoreType.Collision;

                    // No EventType is set, so the event carries that field's default value along
                    // with the reverse target, the bounds point to measure from and the custom
                    // duration.
                    EventQueue.Enqueue(new TrafficAvoidanceEventPlaybackSystem.AvoidanceEventData
                    {
                        Entity = entity,
                        Destination = savedDestination,
                        VehicleBoundsPoint = boundsPoint,
                        ReverseMovement = reverseDirection,
                        CustomProcess = true,
                        CustomDuration = TrafficCollisionConfigReference.Config.Value.DefaultReverseDuration,
                    });
                }
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void IgnoreCollisionAvoidance(ref TrafficMonoStuckInfoComponent trafficMonoStuckInfoComponent)
            {
                // This is the cooldown end time; Execute returns before any stuck handling while
                // CurrentTimestamp is below it.
                trafficMonoStuckInfoComponent.NextTime = CurrentTimestamp + TrafficCollisionConfigReference.Config.Value.PostActivationDelay;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static void ResetTimings(ref TrafficMonoStuckInfoComponent trafficMonoStuckInfoComponent, in LocalTransform transform, float time, bool force = false)
            {
                // A SavedTimestamp of 0 means no window is open. force reopens a window
                // regardless, but the call in Execute leaves it false.
                if (trafficMonoStuckInfoComponent.SavedTimestamp == 0f | force)
                {
                    trafficMonoStuckInfoComponent.SavedTimestamp = time;
                    trafficMonoStuckInfoComponent.SavedPosition = new float2(transform.Position.x, transform.Position.z);
                }
            }
        }
    }
}
