/*
 * For each vehicle tagged for accurate alignment, turns it to match the rotation of the traffic
 * node it is at and, when configured, moves it onto that node's position; it then releases the
 * vehicle. OnUpdate gathers delta time and the stop-engine, parking and road config singletons
 * into one CarAlignmentJob. The job holds the car braked and steps it toward the node's transform
 * each update until angle and distance thresholds are met. Nodes whose type is not flagged as
 * linked finish at once. On finishing, the job records its changes through the end-simulation
 * command buffer: it removes the tag, then either enables the trigger-node tag or stops the
 * engine, and zeroes the velocities.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Road;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [UpdateInGroup(typeof(TrafficFixedUpdateGroup))]
    [DisableAutoTypeRegistration]
    [DisableAutoCreation]
    [BurstCompile]
    public partial struct TrafficAlignmentAtNodeSystem : ISystem
    {
        private EntityQuery updateQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            updateQuery = SystemAPI.QueryBuilder().WithAll<TrafficAccurateAligmentCustomMovementTag>().Build();
            // Keeps the system idle while no entity carries the alignment tag.
            state.RequireForUpdate(updateQuery);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Stays false when there is no stop-engine config singleton, so the engine-stop branch
            // cannot be taken.
            var hasStoppingEngine = false;

            if (SystemAPI.HasSingleton<CarStopEngineConfigReference>())
            {
                var stopEngineConfigReference = SystemAPI.GetSingleton<CarStopEngineConfigReference>();
                hasStoppingEngine = stopEngineConfigReference.Config.Value.HasStopEngine;
            }

            // Changes are recorded here and take effect only when the end-simulation system plays
            // the buffer back.
            var commandBuffer = SystemAPI.GetSingleton<EndSimulationEntityCommandBufferSystem.Singleton>().CreateCommandBuffer(state.WorldUnmanaged);
            var trafficParkingConfigReference = SystemAPI.GetSingleton<TrafficParkingConfigReference>();
            var trafficRoadConfigReference = SystemAPI.GetSingleton<TrafficRoadConfigReference>();
            float deltaTime = state.WorldUnmanaged.Time.DeltaTime;

            var job = new CarAlignmentJob()
            {
                CommandBuffer = commandBuffer,
                WorldTransformLookup = SystemAPI.GetComponentLookup<LocalToWorld>(isReadOnly: true),
                InViewOfCameraLookup = SystemAPI.GetComponentLookup<InViewOfCameraTag>(isReadOnly: true),
                TrafficNodeSettingsLookup = SystemAPI.GetComponentLookup<TrafficNodeSettingsComponent>(isReadOnly: true),
                PhysicsVelocityLookup = SystemAPI.GetComponentLookup<PhysicsVelocity>(isReadOnly: true),
                TrafficParkingConfigReference = trafficParkingConfigReference,
                TrafficRoadConfigReference = trafficRoadConfigReference,
                DeltaTime = deltaTime,
                HasStoppingEngine = hasStoppingEngine
            };

            // Schedule runs the job on a single thread, which fits the plain, non-parallel command
            // buffer it writes to.
            state.Dependency = job.Schedule(state.Dependency);
        }

        [WithAll(typeof(TrafficAccurateAligmentCustomMovementTag))]
        [BurstCompile]
        public partial struct CarAlignmentJob : IJobEntity
        {
            public EntityCommandBuffer CommandBuffer;

            [ReadOnly]
            public ComponentLookup<LocalToWorld> WorldTransformLookup;

            [ReadOnly]
            public ComponentLookup<TrafficNodeSettingsComponent> TrafficNodeSettingsLookup;

            [ReadOnly]
            public ComponentLookup<InViewOfCameraTag> InViewOfCameraLookup;

            [ReadOnly]
            public ComponentLookup<PhysicsVelocity> PhysicsVelocityLookup;

            [ReadOnly]
            public TrafficParkingConfigReference TrafficParkingConfigReference;

            [ReadOnly]
            public TrafficRoadConfigReference TrafficRoadConfigReference;

            [ReadOnly]
            public float DeltaTime;

            [ReadOnly]
            public bool HasStoppingEngine;

            private void Execute(Entity entity,
                ref TrafficMovementComponent trafficMovementComponent,
                ref SpeedComponent speedComponent,
                ref VehicleInputReader trafficInputComponent,
                ref LocalTransform transform,
                in TrafficDestinationComponent destinationComponent)
            {
                // The current node is preferred. The destination node is used only when the
                // current one has no node settings.
                Entity targetEntity = Entity.Null;

                if (TrafficNodeSettingsLookup.HasComponent(destinationComponent.CurrentNode))
                {
                    targetEntity = destinationComponent.CurrentNode;
                }
                else if (TrafficNodeSettingsLookup.HasComponent(destinationComponent.DestinationNode))
                {
                    targetEntity = destinationComponent.DestinationNode;
                }

                // With neither node usable, nothing is changed and the tag stays, so the entity is
                // tried again on the next update.
                if (targetEntity == Entity.Null)
                {
                    return;
                }

                var trafficNodeSettings = TrafficNodeSettingsLookup[targetEntity];

                var isParkingNode = trafficNodeSettings.TrafficNodeType == Gameplay.Road.TrafficNodeType.ParkingPoint;
                // A bitwise test of this node's type flag against the configured mask of linked
                // node types.
                var isLinkedNode = (TrafficRoadConfigReference.Config.Value.LinkedNodeFlags & trafficNodeSettings.TrafficNodeTypeFlag) != 0;
                // Stays true for non-linked nodes, so they complete on the first pass without any
                // alignment.
                var isCompleted = true;

                if (isLinkedNode)
                {
                    bool isCompletedPrecisly = true;
                    isCompleted = false;
                    // The car is braked with zero velocities and speed while it aligns, so other
                    // movement cannot fight the correction.
                    trafficMovementComponent.AngularVelocity = default;
                    trafficMovementComponent.LinearVelocity = default;
                    trafficInputComponent = VehicleInputReader.GetBrake();
                    speedComponent.Value = 0;
                    quaternion targetRotation = WorldTransformLookup[targetEntity].Rotation;
                    var targetPosition = WorldTransformLookup[targetEntity].Position;

                    // The blend factor is RotationSpeed times DeltaTime. For example, 5 × 0.02 =
                    // 0.1, so each update covers about a tenth of the remaining angle. Because the
                    // car only nears the target, a CompleteAngle threshold is needed.
                    var newRotation = math.slerp(transform.Rotation, targetRotation, TrafficParkingConfigReference.Config.Value.RotationSpeed * DeltaTime);

                    if (TrafficParkingConfigReference.Config.Value.PrecisePosition)
                    {
                        var speed = TrafficParkingConfigReference.Config.Value.MovementSpeed * DeltaTime;

                        // The position uses the same per-update fraction, MovementSpeed times
                        // DeltaTime, toward the node position.
                        var currentPosition = math.lerp(transform.Position, targetPosition, speed);
                        transform.Position = currentPosition;
                        // Comparing squared distance with a squared threshold avoids a square
                        // root.
                        isCompletedPrecisly = math.distancesq(currentPosition, targetPosition) <= TrafficParkingConfigReference.Config.Value.AchieveDistanceSQ;

                        if (!isCompletedPrecisly)
                        {
                            // Speed is set to the lerp fraction, not to a distance per second.
                            speedComponent.Value = speed;
                        }
                    }

                    transform.Rotation = newRotation;
                    // Keeps the movement component's rotation equal to the rotation just applied
                    // to the transform.
                    trafficMovementComponent.CurrentCalculatedRotation = newRotation;

                    // Quaternion.Angle returns degrees. With PrecisePosition off,
                    // isCompletedPrecisly stays true, so only the angle decides completion.
                    if (Quaternion.Angle(targetRotation, newRotation) < TrafficParkingConfigReference.Config.Value.CompleteAngle
                        && isCompletedPrecisly)
                    {
                        isCompleted = true;
                    }
                }

                if (isCompleted)
                {
                    var isInViewOfCamera = InViewOfCameraLookup.IsComponentEnabled(entity);

                    CommandBuffer.RemoveComponent<TrafficAccurateAligmentCustomMovementTag>(entity);

                    // The engine is stopped only when all three hold: stop-engine is enabled, the
                    // car is in camera view and the node is a parking point. In every other case
                    // the trigger-node tag is enabled.
                    if (!HasStoppingEngine || !isInViewOfCamera || !isParkingNode)
                    {
                        CommandBuffer.SetComponentEnabled<TrafficEnteredTriggerNodeTag>(entity, true);
                    }
                    else
                    {
                        InteractCarUtils.StopEngine(ref CommandBuffer, entity, false);
                    }

                    // PhysicsVelocity is reset only on entities that have it.
                    if (PhysicsVelocityLookup.HasComponent(entity))
                    {
                        CommandBuffer.SetComponent(entity, new PhysicsVelocity());
                    }

                    CommandBuffer.SetComponent(entity, new VelocityComponent());
                }
            }
        }
    }
}
