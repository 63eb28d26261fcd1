// Stand-in for the Unity player: the traffic part of the scene and what a person sees of the cars.
using System.IO;
using System.Linq;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Config;
using Rentanix.DotsCity.Simulation.Factory.Traffic;
using Rentanix.DotsCity.Simulation.Mono;
using Rentanix.DotsCity.Simulation.Npc.Authoring;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.Simulation.Traffic.Authoring;
using Rentanix.DotsCity.Simulation.Traffic.Obstacle;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

namespace DotsCity.Player
{
    public static class TrafficScene
    {
        private static Transform prefabs;

        /// <summary>
        /// The traffic settings of the sub-scene, with the scene's default values and this many cars:
        /// hybrid mono-physics cars converted at run time, that avoid each other (the simple or the advanced avoidance).
        /// </summary>
        public static void BuildSubScene(Transform content, int cars, bool advancedAvoidance = false)
        {
            var settings = new GameObject("Traffic Settings").AddComponent<TrafficSettings>();
            settings.transform.SetParent(content, false);
            settings.TrafficSpawnerConfig = ScriptableObject.CreateInstance<TrafficSpawnerConfig>();
            settings.TrafficSpawnerConfig.MaxCarsCount = cars;
            settings.TrafficSettingsConfig = ScriptableObject.CreateInstance<TrafficSettingsConfig>();
            settings.gameObject.AddComponent<TrafficObstacleConfigAuthoring>();
            settings.gameObject.AddComponent<TrafficDestinationConfigAuthoring>();
            settings.gameObject.AddComponent<TrafficNpcObstacleConfigAuthoring>();
            settings.gameObject.AddComponent<TrafficChangeLaneConfigAuthoring>();
            settings.gameObject.AddComponent<TrafficAntistuckConfigAuthoring>();
            settings.gameObject.AddComponent<TrafficRaycastConfigAuthoring>();
            settings.gameObject.AddComponent<Rentanix.DotsCity.Simulation.Road.Authoring.TrafficRoadOverlapConfigAuthoring>();
            SoundScene.AddNpcHashMap(settings.gameObject);
            settings.gameObject.AddComponent<TrafficRailConfigAuthoring>();
            settings.TrafficSettingsConfig.EntityType = Rentanix.DotsCity.Simulation.Traffic.EntityType.HybridEntityMonoPhysics;
            settings.TrafficSettingsConfig.EntityBakingType = EntityBakingType.Runtime;
            settings.TrafficSettingsConfig.AvoidanceSupport = true;
            RoadScene.SetField(settings.gameObject.AddComponent<TrafficCollisionConfigAuthoring>(), "avoidanceType",
                advancedAvoidance ? TrafficCollisionConfigAuthoring.AvoidanceType.Advanced : TrafficCollisionConfigAuthoring.AvoidanceType.Simple);
            settings.gameObject.AddComponent<TrafficAvoidanceConfigAuthoring>();
            settings.gameObject.AddComponent<TrafficCustomDestinationConfigAuthoring>();
        }

        /// <summary>
        /// The car prefab (model 0 unless given) in the sub-scene's traffic settings: hybrid mono-physics cars converted at run
        /// time, with the general settings the conversion reads (unless the sub-scene has them).
        /// </summary>
        public static void AddCarPrefab(Transform content, GameObject prefab = null)
        {
            var settings = content.GetComponentsInChildren<TrafficSettings>(true)[0];

            if (content.GetComponentsInChildren<CommonGeneralSettingsAuthoring>(true).Length == 0)
            {
                settings.gameObject.AddComponent<CommonGeneralSettingsAuthoring>();
            }

            if (content.GetComponentsInChildren<TrafficCollisionConfigAuthoring>(true).Length == 0)
            {
                settings.gameObject.AddComponent<TrafficCollisionConfigAuthoring>();
            }

            settings.CarPrefabs.Add(prefab ?? CarPrefab());
        }

        /// <summary>
        /// The parking settings beside the traffic settings: cars align with a parking point, stop their
        /// engine and stay 3 to 6 s; the car models' shared data (unless the sub-scene has them) for the
        /// driver starting the car again.
        /// </summary>
        public static void AddParking(Transform content)
        {
            var settings = content.GetComponentsInChildren<TrafficSettings>(true)[0].gameObject;
            var parking = settings.AddComponent<TrafficParkingConfigAuthoring>();
            RoadScene.SetField(parking, "aligmentAtNode", true);
            RoadScene.SetField(parking, "idleDuration", new Vector2(3, 6));
            settings.AddComponent<Rentanix.DotsCity.Simulation.Road.Authoring.TrafficRoadConfigAuthoring>();
            settings.AddComponent<Rentanix.DotsCity.Simulation.Car.Authoring.CarEngineConfigAuthoring>();

            if (content.GetComponentsInChildren<VehicleDataHolder>(true).Length == 0)
            {
                var vehicles = ScriptableObject.CreateInstance<VehicleDataCollection>();
                vehicles.VehicleDataList.Add(new VehicleData { ID = 0 });
                settings.AddComponent<VehicleDataHolder>().SetConfig(vehicles);
            }
        }

        /// <summary>
        /// The cars become pure entities of the custom physics, their wheels driven by the wheel model.
        /// </summary>
        public static void UseCustomPhysics(Transform content)
        {
            var settings = content.GetComponentsInChildren<TrafficSettings>(true)[0];
            settings.TrafficSettingsConfig.EntityType = Rentanix.DotsCity.Simulation.Traffic.EntityType.PureEntityCustomPhysics;
        }

        /// <summary>
        /// The car prefab carries the game's vehicle settings (SimpleVehicleController), as a physics-driven car's prefab
        /// does, so the car gets its steering input.
        /// </summary>
        public static void AddVehicleSettings(Transform content)
        {
            content.GetComponentsInChildren<TrafficSettings>(true)[0].CarPrefabs[0].AddComponent<SimpleVehicleController>();
        }

        /// <summary>A prefab asset (kept under an inactive holder, outside the scenes).</summary>
        internal static GameObject Asset(string name)
        {
            if (prefabs == null)
            {
                prefabs = new GameObject("Prefabs").transform;
                prefabs.gameObject.SetActive(false);
            }

            var asset = new GameObject(name);
            asset.transform.SetParent(prefabs, false);
            return asset;
        }

        private static GameObject Child(GameObject parent, string name, Vector3 position)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            child.transform.localPosition = position;
            return child;
        }

        /// <summary>Car model 0: four wheels (the front two steer) and an entity hull with its body mesh.</summary>
        private static GameObject CarPrefab()
        {
            var car = Asset("Car");
            var authoring = car.AddComponent<TrafficCarEntityAuthoring>();

            foreach (var z in new[] { 1.4f, -1.4f })
            {
                foreach (var x in new[] { -0.8f, 0.8f })
                {
                    var wheel = Child(car, "Wheel", new Vector3(x, 0.35f, z));
                    authoring.Wheels.Add(wheel.transform);
                    if (z > 0) authoring.SteeringWheels.Add(wheel.transform);
                }
            }

            var hull = Child(car, "Hull", Vector3.zero);
            Child(hull, "Body", new Vector3(0, 0.75f, 0)).AddComponent<MeshRenderer>();
            authoring.Hull = hull.transform;
            return car;
        }

        /// <summary>
        /// The scene's car pool, with the hull GameObject of car model 0: its body collider, its lamps, shown by its light
        /// adapter, and the mono-physics adapter that binds it to its car (physics off: the car places it).
        /// </summary>
        public static TrafficCarPoolGlobal CarPool()
        {
            var hull = Asset("Car Hull");
            hull.AddComponent<Rigidbody>();
            var body = hull.AddComponent<BoxCollider>();
            body.center = new Vector3(0, 0.75f, 0);
            body.size = new Vector3(2f, 1.5f, 4.5f);
            hull.AddComponent<PhysicsSwitcher>();
            hull.AddComponent<TrafficHybridInputControl>();
            var lights = hull.AddComponent<CarLightEntityAdapter>();

            foreach (var (field, name) in new[] { ("leftBlinkers", "Left Blinker"), ("rightBlinkers", "Right Blinker"), ("brakingLights", "Brake Light"), ("reverseLights", "Reverse Light") })
            {
                RoadScene.SetField(lights, field, new System.Collections.Generic.List<GameObject> { Child(hull, name, Vector3.zero) });
            }

            var adapter = hull.AddComponent<CarEntityAdapter>();
            RoadScene.SetField(adapter, "carLightBase", lights);
            RoadScene.SetField(adapter, "cullPhysics", false);

            return CityPlayer.AddInactive<TrafficCarPoolGlobal>("Car Pool", pool => pool.HullPrefabs.Add(new TrafficCarPoolGlobal.HullPrefab
            {
                EntityType = Rentanix.DotsCity.Simulation.Traffic.EntityType.HybridEntityMonoPhysics,
                CarModel = 0,
                Prefab = hull,
            }));
        }

        /// <summary>
        /// Hulls driven by their own physics while in view (SimpleVehicleController, from the car's input), on a ground box
        /// whose top is at y = 0.
        /// </summary>
        public static void UseHullPhysics(TrafficCarPoolGlobal pool)
        {
            var hull = pool.HullPrefabs[0].Prefab;
            RoadScene.SetField(hull.GetComponent<CarEntityAdapter>(), "cullPhysics", true);
            hull.GetComponent<Rigidbody>().mass = 1200f;
            hull.AddComponent<SimpleVehicleController>().groundLayers = 1;
            CityPlayer.AddInactive<BoxCollider>("Ground", ground =>
            {
                ground.size = new Vector3(1000f, 1f, 1000f);
                ground.center = new Vector3(0f, -0.5f, 0f);
            });
        }

        /// <summary>How many cars drive, wait behind an obstacle, a light or a crossing pedestrian, or idle, each car's lane, place, speed and lane change, and the pedestrians colliding with a car.</summary>
        public static void Print(TextWriter output, World world)
        {
            var entityManager = world.EntityManager;
            var all = entityManager.CreateEntityQuery(typeof(TrafficTag)).ToEntityArray(Allocator.Temp).ToArray();
            var cars = all.Where(c => !entityManager.HasComponent<PooledEventTag>(c) || !entityManager.IsComponentEnabled<PooledEventTag>(c)).ToArray();
            var idle = cars.Count(c => entityManager.IsComponentEnabled<TrafficIdleTag>(c));
            var waiting = cars.Count(c => !entityManager.IsComponentEnabled<TrafficIdleTag>(c) && (entityManager.GetComponentData<TrafficObstacleComponent>(c).HasObstacle || entityManager.GetComponentData<TrafficNpcObstacleComponent>(c).HasObstacle));
            output.WriteLine($"  cars: {cars.Length}, driving {cars.Length - idle - waiting}, waiting {waiting}, idle {idle}, in the pool {all.Length - cars.Length}");

            foreach (var car in cars)
            {
                var obstacle = entityManager.GetComponentData<TrafficObstacleComponent>(car).ObstacleEntity;
                var obstacleType = entityManager.GetComponentData<TrafficObstacleComponent>(car).ObstacleType;
                var reason = obstacle == Entity.Null ? "" : !entityManager.HasComponent<TrafficTag>(obstacle) ? " at a light"
                    : obstacleType == ObstacleType.Intersect_2_TargetCarCloseToIntersectPoint || obstacleType == ObstacleType.Intersect_3_OtherHasPriority ? $" for car {obstacle.Index} crossing ({obstacleType})" : $" behind car {obstacle.Index}";
                reason += entityManager.GetComponentData<TrafficNpcObstacleComponent>(car).HasObstacle ? " for a pedestrian" : "";
                var cast = entityManager.HasComponent<TrafficRaycastObstacleComponent>(car) ? entityManager.GetComponentData<TrafficRaycastObstacleComponent>(car) : default;
                reason += cast.HasObstacle ? $" (cast hits {(cast.ObstacleEntity == Entity.Null ? "a collider" : $"entity {cast.ObstacleEntity.Index}")} {cast.Distance:0.0} m ahead)" : "";
                reason += entityManager.IsComponentEnabled<TrafficChangingLaneEventTag>(car) ? $" changing to path {entityManager.GetComponentData<TrafficChangeLaneComponent>(car).TargetPathGlobalIndex}" : "";
                reason += Parking(entityManager, car);
                reason += entityManager.HasComponent<TrafficMonoStuckInfoComponent>(car) && entityManager.GetComponentData<TrafficMonoStuckInfoComponent>(car).State != AvoidanceState.Default ? ", backing off a collision" : "";
                reason += entityManager.HasComponent<TrafficAvoidanceComponent>(car) ? $", avoidance {entityManager.GetComponentData<TrafficAvoidanceComponent>(car).State}" : "";
                reason += entityManager.HasComponent<TrafficCustomDestinationComponent>(car) ? $" to {(Vector3)entityManager.GetComponentData<TrafficCustomDestinationComponent>(car).Destination}" : "";
                output.WriteLine($"  car {car.Index} on path {entityManager.GetComponentData<TrafficPathComponent>(car).CurrentGlobalPathIndex} at {(Vector3)entityManager.GetComponentData<LocalTransform>(car).Position} {entityManager.GetComponentData<SpeedComponent>(car).Value * 3.6f:0} km/h{reason}{(entityManager.IsComponentEnabled<TrafficIdleTag>(car) ? " idle" : "")}");
                PrintBody(output, entityManager, car);
            }

            foreach (var pedestrian in entityManager.CreateEntityQuery(typeof(HasCollisionTag)).ToEntityArray(Allocator.Temp))
            {
                if (entityManager.IsComponentEnabled<HasCollisionTag>(pedestrian))
                {
                    output.WriteLine($"  pedestrian {pedestrian.Index} collides with the car at {(Vector3)entityManager.GetComponentData<CollisionComponent>(pedestrian).CollidablePosition}");
                }
            }
        }

        /// <summary>What a car does at a parking point: aligning, parked (engine off, when it leaves), its driver getting in.</summary>
        private static string Parking(EntityManager entityManager, Entity car)
        {
            var node = entityManager.GetComponentData<TrafficDestinationComponent>(car).CurrentNode.Index;
            var engine = entityManager.HasComponent<CarEngineStartedTag>(car) ? "" : ", engine off";

            if (entityManager.HasComponent<TrafficAccurateAligmentCustomMovementTag>(car))
            {
                return $" aligning at parking node {node}";
            }

            if (entityManager.HasComponent<ParkingDriverRequestTag>(car))
            {
                return $" leaving parking node {node}, the driver starts the car";
            }

            if (entityManager.HasComponent<TrafficIdleParkingNodeProcessComponent>(car))
            {
                var stay = entityManager.GetComponentData<TrafficIdleParkingNodeProcessComponent>(car);
                return $" parked at node {node}{engine}{(stay.Activated ? $", leaves at {stay.DeactivateTimestamp:0.0} s" : "")}";
            }

            return entityManager.HasComponent<TrafficNodeLinkedComponent>(car) ? $" parked at node {node}{engine}, waiting for its driver" : "";
        }

        /// <summary>A car made from a car prefab: its model, its hull's place and lit lamps, and each wheel's steering and spin.</summary>
        private static void PrintBody(TextWriter output, EntityManager entityManager, Entity car)
        {
            if (!entityManager.HasComponent<CarModelComponent>(car))
            {
                return;
            }

            var line = $"    model {entityManager.GetComponentData<CarModelComponent>(car).Value}";

            if (entityManager.HasComponent<Transform>(car))
            {
                var hull = entityManager.GetComponentObject<Transform>(car);
                var lit = hull.GetComponentsInChildren<Transform>().Where(lamp => lamp != hull).Select(lamp => lamp.gameObject.name.ToLowerInvariant());
                line += $", hull at {hull.position}, lit: {(lit.Any() ? string.Join(", ", lit) : "none")}";
            }

            if (entityManager.HasBuffer<VehicleWheel>(car))
            {
                var wheels = entityManager.GetBuffer<VehicleWheel>(car).AsNativeArray().ToArray().Select(wheel =>
                {
                    var rotation = entityManager.GetComponentData<LocalTransform>(wheel.WheelEntity).Rotation;
                    var right = Unity.Mathematics.math.mul(rotation, new Unity.Mathematics.float3(1, 0, 0));
                    var steer = System.MathF.Atan2(-right.z, right.x);
                    var up = Unity.Mathematics.math.mul(Unity.Mathematics.math.mul(Unity.Mathematics.quaternion.RotateY(-steer), rotation), new Unity.Mathematics.float3(0, 1, 0));
                    return $"steer {steer * 180 / System.MathF.PI:0} spin {System.MathF.Atan2(up.z, up.y) * 180 / System.MathF.PI:0}";
                });
                line += $", wheels: {string.Join("; ", wheels)}";
            }

            output.WriteLine(line);
        }
    }
}