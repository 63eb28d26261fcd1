/*
 * Bakes a traffic car: tags and bounds on the car entity, plus baking-only side entities with its
 * model id and, when an IVehicleSettingsProvider is present, converted speed and steering limits.
 * The hull and each of its mesh renderers become their own entities, and each wheel becomes an
 * entity listed in a VehicleWheel buffer with its default data. CarModelBakingSystem later reads
 * the CarModelBakingData entity and sets CarModelComponent on the car.
 */
using System.Collections.Generic;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Car.Authoring;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    /// <summary>
    /// A traffic car prefab: its model, bounds and wheels. Baked into a car prefab entity that
    /// TrafficEntityBakingSystem (sub-scene baking) or TrafficEntityRuntimeConversionSystem (run
    /// time) turns into a simulation car, as the traffic settings' EntityBakingType says.
    /// </summary>
    public class TrafficCarEntityAuthoring : MonoBehaviour
    {
        [Tooltip("ID of the car's entry in the vehicle collection")]
        [SerializeField] private int carModel;

        [SerializeField] private Vector3 boundsCenter = new Vector3(0, 0.75f, 0);
        [SerializeField] private Vector3 boundsSize = new Vector3(2f, 1.5f, 4.5f);

        [Tooltip("The car's entity hull: a child whose mesh renderers show the car's colour")]
        [SerializeField] private Transform hull;

        [Tooltip("Wheel spin: degrees turned per fixed step at 1 m/s are 1 / WheelBase")]
        [SerializeField] private float wheelBase = 0.6f;
        [SerializeField] private List<Transform> wheels = new List<Transform>();
        /// <summary>
        /// Only entries that are also in wheels have an effect, because the bake loop walks wheels
        /// alone.
        /// </summary>
        [SerializeField] private List<Transform> steeringWheels = new List<Transform>();

        public int CarModel { get => carModel; set => carModel = value; }
        public Transform Hull { get => hull; set => hull = value; }
        public List<Transform> Wheels => wheels;
        public List<Transform> SteeringWheels => steeringWheels;

        private class TrafficCarEntityAuthoringBaker : Baker<TrafficCarEntityAuthoring>
        {
            public override void Bake(TrafficCarEntityAuthoring authoring)
            {
                var entity = GetEntity(TransformUsageFlags.Dynamic);

                AddComponent<TrafficTag>(entity);
                AddComponent<TrafficEntityBakingTag>(entity);
                AddComponent<TrafficEntityEditorBakingTag>(entity);
                AddComponent(entity, new TrafficSettingsComponent());
                // Extents are half the size: the default 2 × 1.5 × 4.5 box gives extents 1, 0.75
                // and 2.25 around the centre.
                AddComponent(entity, new BoundsComponent { Center = authoring.boundsCenter, Extents = authoring.boundsSize / 2 });

                // The true argument makes this a baking-only entity, so it is left out of the
                // baked result once baking systems have read it.
                var modelEntity = CreateAdditionalEntity(TransformUsageFlags.None, true);
                AddComponent(modelEntity, new CarModelBakingData { VehicleEntity = entity, CarModel = authoring.carModel });

                // The baker's GetComponent also registers a dependency on that component. It
                // returns null when the GameObject has none, and then no custom settings entity is
                // made.
                var vehicleSettings = GetComponent<IVehicleSettingsProvider>();

                if (vehicleSettings != null)
                {
                    // MaxSpeed is divided by 3.6, turning km/h into m/s (90 gives 25), and the
                    // steering angle is turned from degrees into radians.
                    var settingsEntity = CreateAdditionalEntity(TransformUsageFlags.None, true);
                    AddComponent(settingsEntity, new CustomSettingsBakingData
                    {
                        VehicleEntity = entity,
                        MaxCarSpeed = vehicleSettings.MaxSpeed / 3.6f,
                        MaxSteeringAngle = math.radians(vehicleSettings.MaxSteeringAngle),
                    });
                }

                if (authoring.hull != null)
                {
                    AddComponent<CarRelatedHullComponent>(entity);
                    // Asking for an entity with Dynamic usage bakes the hull as its own entity
                    // with a transform. The loop below does the same for every mesh renderer under
                    // it, inactive ones included.
                    GetEntity(authoring.hull, TransformUsageFlags.Dynamic);

                    foreach (var mesh in authoring.hull.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        GetEntity(mesh, TransformUsageFlags.Dynamic);
                    }
                }

                // A car without wheels gets no VehicleWheel buffer at all.
                if (authoring.wheels.Count == 0)
                {
                    return;
                }

                AddBuffer<VehicleWheel>(entity);

                foreach (var wheel in authoring.wheels)
                {
                    // Each wheel becomes its own Dynamic entity, listed in the car's buffer and
                    // linked back to the car through DefaultWheelData.
                    var wheelEntity = GetEntity(wheel, TransformUsageFlags.Dynamic);
                    AppendToBuffer(entity, new VehicleWheel { WheelEntity = wheelEntity });

                    AddComponent<WheelHandlingTag>(wheelEntity);
                    AddComponent(wheelEntity, new DefaultWheelData
                    {
                        VehicleEntity = entity,
                        InitialRotation = wheel.localRotation,
                        WheelBase = authoring.wheelBase,
                        Steering = authoring.steeringWheels.Contains(wheel),
                        // A wheel turned to face backwards spins the other way round its axle.
                        InverseValue = (sbyte)(Vector3.Dot(wheel.localRotation * Vector3.forward, Vector3.forward) < 0 ? -1 : 1),
                    });
                }
            }
        }
    }
}
