/*
 * Keeps traffic car entities and their UnityEngine car objects in step each frame. While a car's
 * physics is fully enabled, the car object is the source: its velocity, speed and pose are copied
 * into the entity, and the entity's input is handed to it. While physics is disabled, the entity
 * pose drives the object through the pose stored in MonoAdapterComponent, which is either snapped
 * or smoothed. Clearing the Synced flag forces the next disabled-physics update to snap.
 */
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [UpdateInGroup(typeof(MonoSyncGroup))]
    [RequireMatchingQueriesForUpdate]
    [DisableAutoCreation]
    public partial class TrafficHybridMonoSyncSystem : SystemBase
    {
        /// <summary>
        /// Scaled by delta time to get the blend fraction: at dt = 1/60 each frame moves about
        /// 0.167 of the way to the entity pose.
        /// </summary>
        private const int InterpolateSpeed = 10;

        [Preserve]
        protected override void OnUpdate()
        {
            float dt = CheckedStateRef.WorldUnmanaged.Time.DeltaTime;
            // Read-only lookup, indexed only for cars that have a light.
            var lightLookup = GetComponentLookup<VehicleLightComponent>(true);

            foreach (var (carEntityAdapter, ltwRW, speedRW, velocity, monoAdapterComponent, vehicleInput, cullStateComponent, entity) in SystemAPI.Query<
               SystemAPI.ManagedAPI.UnityEngineComponent<CarEntityAdapter>, RefRW<LocalTransform>, RefRW<SpeedComponent>, RefRW<VelocityComponent>, RefRW<MonoAdapterComponent>,
               VehicleInputReader, CullStateComponent>().WithEntityAccess())
            {
                var vehicle = carEntityAdapter.Value;

                if (vehicle.CurrentPhysicsState == PhysicsHybridEntityAdapter.PhysicsState.FullEnabled)
                {
                    velocity.ValueRW.Value = vehicle.Velocity;
                    // Speed is the length of the object's velocity, so the two entity values stay
                    // consistent.
                    speedRW.ValueRW.Value = vehicle.Velocity.magnitude;
                    ltwRW.ValueRW.Position = vehicle.Transform.position;
                    ltwRW.ValueRW.Rotation = vehicle.Transform.rotation;

                    vehicle.UpdateInput(vehicleInput);
                }
                else if (vehicle.CurrentPhysicsState == PhysicsHybridEntityAdapter.PhysicsState.Disabled)
                {
                    var synced = monoAdapterComponent.ValueRO.Synced;

                    // Interpolation runs only once an earlier update has snapped and set Synced.
                    if (synced && monoAdapterComponent.ValueRO.Interpolate)
                    {
                        monoAdapterComponent.ValueRW.Position = math.lerp(monoAdapterComponent.ValueRO.Position, ltwRW.ValueRO.Position, dt * InterpolateSpeed);
                        monoAdapterComponent.ValueRW.Rotation = math.slerp(monoAdapterComponent.ValueRO.Rotation, ltwRW.ValueRO.Rotation, dt * InterpolateSpeed);
                    }
                    else
                    {
                        if (!synced)
                        {
                            monoAdapterComponent.ValueRW.Synced = true;
                        }

                        monoAdapterComponent.ValueRW.Position = ltwRW.ValueRO.Position;
                        monoAdapterComponent.ValueRW.Rotation = ltwRW.ValueRO.Rotation;
                    }

                    // The object takes the stored pose rather than the entity pose, so smoothing
                    // is visible.
                    vehicle.Transform.SetPositionAndRotation(monoAdapterComponent.ValueRO.Position, monoAdapterComponent.ValueRO.Rotation);
                }

                // A true result clears Synced, so the next disabled-physics update snaps instead
                // of blending.
                if (vehicle.CheckCullState(cullStateComponent.State))
                {
                    monoAdapterComponent.ValueRW.Synced = false;
                }

                if (vehicle.CarLight != null)
                {
                    var vehicleLightComponent = lightLookup[entity];
                    vehicle.CarLight.UpdateState(vehicleLightComponent);
                }
            }
        }
    }
}
