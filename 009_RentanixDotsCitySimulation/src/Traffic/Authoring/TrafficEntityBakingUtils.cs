/*
 * Bake runs once per car entity during baking, using settings blobs that are already built. It
 * queues almost every change on the command buffer, but reads the prefab's existing components
 * straight from the entity manager. Because the changes are queued, those reads see the entity as
 * it was before this call, not the components added here. BakeCustomPhysics runs inside Bake and
 * receives the settings Bake has just merged.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Hybrid.Core;
using Rentanix.DotsCity.NavMesh;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Car.Custom;
using Rentanix.DotsCity.Simulation.Car.Sound;
using Rentanix.DotsCity.Simulation.Config;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;

namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    /// <summary>
    /// Turns a car prefab entity into a simulation car: the driving state, tags and settings every
    /// traffic car has, starting in view of the camera, and, by the entity type of the traffic
    /// settings, its hull request (hybrid types), mono-physics sync data (and stuck check, with the collision
    /// config's AvoidStuckedCollision) or physics collider.
    /// </summary>
    public static class TrafficEntityBakingUtils
    {
        /// <summary>
        /// One structural change adds every traffic component and tag at once. Bake then switches
        /// off a chosen subset of the tags. Tags outside that subset, such as TrafficTag and
        /// TrafficInitTag, stay as added.
        /// </summary>
        private static readonly ComponentTypeSet CarSet = new ComponentTypeSet(
            typeof(TrafficTag), typeof(HasDriverTag), typeof(CarEngineStartedTag), typeof(AliveTag), typeof(PooledEventTag), typeof(TrafficInitTag),
            typeof(TrafficIdleTag), typeof(TrafficSwitchTargetNodeRequestTag), typeof(TrafficNextTrafficNodeRequestTag), typeof(TrafficBackwardMovementTag),
            typeof(TrafficSpawnCallbackTag), typeof(VehicleInputReader), typeof(SpeedComponent), typeof(TrafficPathComponent), typeof(TrafficDestinationComponent),
            typeof(TrafficStateComponent), typeof(TrafficMovementComponent), typeof(TrafficApproachDataComponent), typeof(TrafficObstacleComponent),
            typeof(TrafficTargetDirectionComponent), typeof(VehicleLightComponent), typeof(VelocityComponent), typeof(TrafficRotationSpeedComponent), typeof(TrafficChangeLaneComponent), typeof(TrafficChangingLaneEventTag),
            typeof(CarSoundData), typeof(HasSoundTag), typeof(TrafficEnteringTriggerNodeTag), typeof(TrafficEnteredTriggerNodeTag));

        /// <summary>
        /// The entity type in the common settings blob decides which of the later hybrid, mono,
        /// custom-physics and collider steps run. For example, PureEntityNoPhysics gets none of
        /// them, only the shared components, the obstacle component and the NavMesh data.
        /// </summary>
        public static void Bake(
            ref EntityCommandBuffer commandBuffer,
            ref EntityManager entityManager,
            Entity entity,
            TrafficCommonSettingsConfigBlobReference trafficCommonSettingsConfigBlobReference,
            TrafficSettingsConfigBlobReference trafficSettingsConfigBlobReference,
            TrafficGeneralSettingsReference trafficGeneralSettingsReference,
            TrafficRailConfigReference trafficRailConfigReference,
            TrafficCollisionConfigReference trafficCollisionConfigReference,
            PedestrianGeneralSettingsReference pedestrianGeneralSettingsReference,
            PedestrianSettingsReference pedestrianSettingsReference,
            GeneralCoreSettingsDataReference generalCoreSettingsDataReference,
            CommonGeneralSettingsReference commonGeneralSettingsReference)
        {
            // Taken by ref so the blob struct is read in place instead of copied.
            ref var settings = ref trafficSettingsConfigBlobReference.Reference.Value;
            var entityType = trafficCommonSettingsConfigBlobReference.Reference.Value.EntityType;

            // This must come before the SetComponent calls below. The buffer plays back in order,
            // and setting a component the entity lacks would fail at playback.
            commandBuffer.AddComponent(entity, CarSet);
            commandBuffer.AddComponent(entity, CullComponentsExtension.GetComponentSet());
            // A new car starts as in view of the camera, with the culled-event and permitted-range
            // tags switched off.
            commandBuffer.SetComponent(entity, new CullStateComponent { State = CullState.InViewOfCamera });
            commandBuffer.SetComponentEnabled<CulledEventTag>(entity, false);
            commandBuffer.SetComponentEnabled<InPermittedRangeTag>(entity, false);

            // Settings of the car's own controller (TrafficCustomSettingsBakingSystem) are kept;
            // what it leaves unset comes from the traffic settings.
            var trafficSettings = entityManager.HasComponent<TrafficSettingsComponent>(entity) ? entityManager.GetComponentData<TrafficSettingsComponent>(entity) : default;

            // Zero means the car's controller left the top speed unset, so the traffic setting
            // fills it in. A controller value of 80 stays 80.
            if (trafficSettings.MaxSpeed == 0)
            {
                trafficSettings.MaxSpeed = settings.MaxCarSpeed;
            }

            // Unlike the max speed, acceleration and brake power always take the traffic settings'
            // values, whatever the controller held.
            trafficSettings.Acceleration = settings.Acceleration;
            trafficSettings.BrakePower = settings.BrakePower;
            // This one call writes the merged settings whether or not the prefab already had the
            // component.
            commandBuffer.AddComponent(entity, trafficSettings);
            // The approach speed starts at -1 rather than the default 0.
            commandBuffer.SetComponent(entity, new TrafficApproachDataComponent { ApproachSpeed = -1 });

            // Checked through the entity manager, so a component the prefab already has keeps its
            // values.
            if (!entityManager.HasComponent<TrafficNpcObstacleComponent>(entity))
            {
                commandBuffer.AddComponent<TrafficNpcObstacleComponent>(entity);
            }

            // These enableable tags came in with CarSet and start switched off on every new car.
            foreach (var tag in new[] { ComponentType.ReadWrite<PooledEventTag>(), ComponentType.ReadWrite<TrafficIdleTag>(), ComponentType.ReadWrite<TrafficSwitchTargetNodeRequestTag>(),
                ComponentType.ReadWrite<TrafficNextTrafficNodeRequestTag>(), ComponentType.ReadWrite<TrafficBackwardMovementTag>(), ComponentType.ReadWrite<TrafficSpawnCallbackTag>(),
                ComponentType.ReadWrite<TrafficChangingLaneEventTag>(), ComponentType.ReadWrite<HasSoundTag>(), ComponentType.ReadWrite<TrafficEnteringTriggerNodeTag>(),
                ComponentType.ReadWrite<TrafficEnteredTriggerNodeTag>() })
            {
                commandBuffer.SetComponentEnabled(entity, tag, false);
            }

            // Only prefabs with a VehicleWheel buffer get the wheel tags. A car without wheels
            // also skips the custom-physics step later on.
            if (entityManager.HasBuffer<VehicleWheel>(entity))
            {
                commandBuffer.AddComponent<TrafficWheelsEnabledTag>(entity);
                commandBuffer.AddComponent<CullWheelTag>(entity);
            }

            if (entityManager.HasComponent<BoundsComponent>(entity))
            {
                var bounds = entityManager.GetComponentData<BoundsComponent>(entity);
                // Doubling the half extents gives the full box size: extents of (1, 0.75, 2.2)
                // make a 2 x 1.5 x 4.4 obstacle.
                commandBuffer.AddComponent(entity, new NavMeshObstacleData { Center = bounds.Center, Size = bounds.Extents * 2, Carve = true });
                commandBuffer.AddComponent<NavMeshObstacleLoadTag>(entity);
            }

            // Exactly these three types count as hybrid, and only they get the hull request below.
            var hybrid = entityType == EntityType.HybridEntitySimplePhysics || entityType == EntityType.HybridEntityCustomPhysics || entityType == EntityType.HybridEntityMonoPhysics;

            if (hybrid)
            {
                commandBuffer.AddComponent(entity, new CarLoadHullTag { TrafficEntityType = entityType });
            }

            // Mono physics gets MonoAdapterComponent instead of the transform copy. It is also
            // excluded from the physics collider further down.
            if (entityType == EntityType.HybridEntityMonoPhysics)
            {
                commandBuffer.AddComponent(entity, new MonoAdapterComponent { Interpolate = true });

                // The stuck-info component is added only when the collision config's
                // AvoidStuckedCollision is set.
                if (trafficCollisionConfigReference.Config.Value.AvoidStuckedCollision)
                {
                    commandBuffer.AddComponent<TrafficMonoStuckInfoComponent>(entity);
                }
            }
            else if (hybrid)
            {
                // The other hybrid types get the transform copy added but switched off.
                commandBuffer.AddComponent<CopyTransformToGameObject>(entity);
                commandBuffer.SetComponentEnabled<CopyTransformToGameObject>(entity, false);
            }

            // Custom physics also needs a VehicleWheel buffer. Without one, the car gets no wheel
            // model, engine or mass. The settings passed in are the merged ones, so a max speed
            // set by the controller reaches the engine.
            if ((entityType == EntityType.HybridEntityCustomPhysics || entityType == EntityType.PureEntityCustomPhysics) && entityManager.HasBuffer<VehicleWheel>(entity))
            {
                BakeCustomPhysics(ref commandBuffer, ref entityManager, entity, trafficSettings);
            }

            // Every type except PureEntityNoPhysics and mono physics gets a box collider, but only
            // if it has bounds.
            if (entityType != EntityType.PureEntityNoPhysics && entityType != EntityType.HybridEntityMonoPhysics && entityManager.HasComponent<BoundsComponent>(entity))
            {
                var bounds = entityManager.GetComponentData<BoundsComponent>(entity);
                // The box uses the full bounds size and an identity rotation, so it stays aligned
                // with the car's local axes.
                commandBuffer.AddComponent(entity, new PhysicsCollider
                {
                    Value = Unity.Physics.BoxCollider.Create(new BoxGeometry { Center = bounds.Center, Orientation = quaternion.identity, Size = bounds.Size })
                });
            }
        }

        /// <summary>Suspension travel of a custom-physics car's wheels below their mounts, in metres.</summary>
        private const float SuspensionLength = 0.2f;

        /// <summary>
        /// A car of the custom physics (unit mass: torques are per kilogram) drives its wheels by the
        /// wheel model instead of the simple spin: each wheel, as tall as its height on the car, hangs
        /// on its suspension; all wheels share the drive and brake, the steering wheels steer and the
        /// others hold the handbrake; the engine gives the car its acceleration from standstill and
        /// reaches its top rpm at the car's top speed.
        /// </summary>
        private static void BakeCustomPhysics(ref EntityCommandBuffer commandBuffer, ref EntityManager entityManager, Entity entity, TrafficSettingsComponent settings)
        {
            // The array views the prefab's wheel buffer and is only read within this method.
            var wheels = entityManager.GetBuffer<VehicleWheel>(entity).AsNativeArray();
            // After the loop, radius holds the last wheel's value, and the engine numbers are
            // computed from it.
            var radius = 0f;

            foreach (var vehicleWheel in wheels)
            {
                var wheel = vehicleWheel.WheelEntity;
                var transform = entityManager.GetComponentData<Unity.Transforms.LocalTransform>(wheel);
                var wheelData = entityManager.GetComponentData<DefaultWheelData>(wheel);
                // A wheel's height above the car's pivot is used as its radius, with a floor of
                // 0.01 m. A wheel at y = 0.35 gets radius 0.35, and one at or below the pivot gets
                // 0.01.
                radius = math.max(transform.Position.y, 0.01f);
                // Brake power times radius gives a torque per unit mass, split evenly over the
                // wheels. Brake power 8, radius 0.35 and four wheels give 0.7 per wheel.
                var torque = settings.BrakePower * radius / wheels.Length;

                // DefaultWheelData was already read above. Removing it at playback replaces the
                // simple spin data with the wheel model.
                commandBuffer.RemoveComponent<DefaultWheelData>(wheel);
                commandBuffer.AddComponent(wheel, new Wheel { Radius = radius, SuspensionLength = SuspensionLength });
                // The origin is raised by the suspension length and keeps the prefab rotation: a
                // wheel at y 0.35 gets its origin at y 0.55.
                commandBuffer.AddComponent(wheel, new WheelOrigin { Value = new RigidTransform(transform.Rotation, transform.Position + math.up() * SuspensionLength), InversionValue = wheelData.InverseValue });
                // Steering wheels get the car's max steer angle and no handbrake; the other wheels
                // get zero steering and the full handbrake torque. Every wheel takes an equal
                // drive share, which is 0.25 on a four-wheeled car.
                commandBuffer.AddComponent(wheel, new WheelControllable
                {
                    MaxSteeringAngle = wheelData.Steering ? settings.MaxSteerAngle : 0,
                    DriveRate = 1f / wheels.Length,
                    BrakeRate = torque,
                    HandbrakeRate = wheelData.Steering ? 0 : torque,
                });
                // Input, contact and output are added with default values.
                commandBuffer.AddComponent<WheelInput>(wheel);
                commandBuffer.AddComponent<WheelContact>(wheel);
                commandBuffer.AddComponent<WheelOutput>(wheel);
            }

            // The top rpm is fixed, and the gear ratio below makes it match the car's top speed.
            const float maxRpm = 6000f;
            // Multiplying by 2π/60 turns rpm into rad/s, so 6000 rpm is about 628.3 rad/s. With
            // radius 0.35 and top speed 20, the ratio is 628.3 × 0.35 / 20 ≈ 11.0. The top speed
            // is floored at 0.1 so the division never sees zero.
            var gearRatio = maxRpm * 2f * math.PI / 60f * radius / math.max(settings.MaxSpeed, 0.1f);
            // MaxTorque = acceleration × radius / gear ratio, so at unit mass full torque gives
            // the set acceleration. Acceleration 5 with the numbers above gives 5 × 0.35 / 11.0 ≈
            // 0.16.
            commandBuffer.AddComponent(entity, new VehicleEngine { MaxRpm = maxRpm, GearRatio = gearRatio, MaxTorque = settings.Acceleration * radius / gearRatio });
            commandBuffer.AddComponent<VehicleInput>(entity);
            commandBuffer.AddComponent<VehicleOutput>(entity);
            // An inverse mass of 1 is a mass of 1 kg, the unit mass the torques above assume.
            commandBuffer.AddComponent(entity, new PhysicsMass { InverseMass = 1 });
            // World index 0 puts the car in the default physics world.
            commandBuffer.AddSharedComponent(entity, new PhysicsWorldIndex(0));
        }
    }
}
