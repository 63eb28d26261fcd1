/*
 * Drives trains that are moved through a Unity Rigidbody rather than by ECS transforms. For each
 * matching train, it copies the body's pose into the entity's LocalTransform. It then gets the
 * next pose from TrainMovementUtils, using the path graph, the rail config and the entity's path,
 * destination, settings and speed, and moves the body there. Because auto-creation is disabled, it
 * runs only once it is added to a world explicitly.
 */
namespace Rentanix.DotsCity.Simulation.Train
{
    using Rentanix.DotsCity.Core;
    using Rentanix.DotsCity.Simulation.Car;
    using Rentanix.DotsCity.Simulation.Road;
    using Rentanix.DotsCity.Simulation.Traffic;
    using Unity.Burst;
    using Unity.Entities;
    using Unity.Mathematics;
    using Unity.Transforms;
    using UnityEngine;
    using static Unity.Entities.SystemAPI.ManagedAPI;

    [BurstCompile]
    [UpdateInGroup(typeof(BeforePhysXFixedStepGroup))]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    public partial struct TrainMonoMovementSystem : ISystem
    {
        private EntityQuery updateQuery;
        private SystemHandle movementSystem;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            // The system does not update until the path graph singleton exists.
            state.RequireForUpdate<PathGraphSystem.Singleton>();

            // The handle is kept so OnUpdate can finish that system's scheduled jobs before
            // reading traffic data on the main thread.
            movementSystem = state.WorldUnmanaged.GetExistingUnmanagedSystem<TrafficProcessMovementDataSystem>();

            updateQuery = SystemAPI.QueryBuilder().WithAll<TrafficCustomMovementTag, AliveTag, TrainTag, TrafficPathComponent, SpeedComponent, TrafficDestinationComponent, TrafficSettingsComponent>().WithAllRW<Rigidbody>().WithNone<TrafficMonoMovementDisabled>()
            .Build();

            // This query only decides whether the system updates; the loop below uses its own
            // query.
            state.RequireForUpdate(updateQuery);
        }

        /// <summary>
        /// Not Burst-compiled, since it works with managed Rigidbody objects.
        /// </summary>
        public void OnUpdate(ref SystemState state)
        {
            state.WorldUnmanaged.ResolveSystemStateRef(movementSystem).Dependency.Complete();

            var networkData = SystemAPI.GetSingleton<PathGraphSystem.Singleton>();
            var trainConfigReference = SystemAPI.GetSingleton<TrafficRailConfigReference>();
            var deltaTime = state.WorldUnmanaged.Time.DeltaTime;

            foreach (var (trafficMonoRef, pathRO, speedRO, destRO, settingsRO, transformRW) in SystemAPI.Query<UnityEngineComponent<Rigidbody>, RefRO<TrafficPathComponent>, RefRO<SpeedComponent>, RefRO<TrafficDestinationComponent>,
                RefRO<TrafficSettingsComponent>, RefRW<LocalTransform>>()
                .WithAll<TrafficCustomMovementTag, TrainTag, TrainComponent>()
                .WithAll<TrafficPathComponent, TrafficMovementComponent, TrafficSettingsComponent, TrafficObstacleComponent, SpeedComponent, TrafficDestinationComponent>()
                .WithNone<TrafficMonoMovementDisabled>())
            {
                var rigidbody = trafficMonoRef.Value;

                var transform = rigidbody.transform;
                // Built from the GameObject's world position and rotation with unit scale, and
                // also passed to the calculation as the current pose.
                var localTransform = LocalTransform.FromPositionRotation(transform.position, transform.rotation);
                // The entity takes the body's pose.
                transformRW.ValueRW.Position = localTransform.Position;
                transformRW.ValueRW.Rotation = localTransform.Rotation;
                var pathData = pathRO.ValueRO;
                var speedData = speedRO.ValueRO;
                var destData = destRO.ValueRO;
                var settingsData = settingsRO.ValueRO;

                TrainMovementUtils.Calculate(networkData, pathData, destData, settingsData, speedData, localTransform, trainConfigReference, deltaTime, out float3 nextPosition, out quaternion nextRotation);

                // Height comes from the body, not the calculation: if Calculate returns y = 2.3
                // while the body is at y = 1.0, the train is moved at 1.0.
                nextPosition.y = transform.position.y;

                rigidbody.Move(nextPosition, nextRotation);
            }
        }
    }
}
