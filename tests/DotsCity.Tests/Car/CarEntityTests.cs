/*
 * Runs the Player's traffic scene for a set number of frames and checks the cars it makes. The
 * CarCity fixture registers the car pool, the initializers, the bootstrap and the sub-scene first,
 * then builds the roads. It exposes helpers that read car entities, hulls and wheels back from the
 * EntityManager. The tests cover runtime conversion of the car prefab, hulls taken from and
 * returned to the pool, wheel spin and steering, brake lamps, mono-physics driving, the traffic
 * cleaner and car colour. Every helper queries live state, so a result holds only for the frame in
 * which it was read.
 */
using System;
using System.Linq;
using DotsCity.Player;
using DotsCity.Tests.Road;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Core.Bootstrap;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Factory.Traffic;
using Rentanix.DotsCity.Simulation.Initialization;
using Rentanix.DotsCity.Simulation.Mono;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.Simulation.Traffic.Authoring;
using Rentanix.DotsCity.ThirdParty.DormeLin.Traffic.Component;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Scenes;
using Unity.Transforms;
using UnityEngine;
using Xunit;

namespace DotsCity.Tests.Car
{
    public class CarEntityTests
    {
        /// <summary>
        /// The Player's traffic scene: two crossing roads, the traffic settings with the car prefab
        /// (hybrid mono-physics cars converted at run time) in the sub-scene, the car pool and the
        /// traffic and pedestrian initializers.
        /// </summary>
        internal sealed class CarCity : IDisposable
        {
            /// <summary>
            /// The fixture owns this world, and Dispose releases it.
            /// </summary>
            public readonly CityWorld City = new CityWorld();

            /// <summary>
            /// The pool is made before the initializer that receives it, and the setup callback
            /// runs on the sub-scene's first TrafficSettings before the roads exist. The optional
            /// marks are passed on to road creation.
            /// </summary>
            public CarCity(int cars, Action<TrafficSettings> setup = null, System.Collections.Generic.List<(Rentanix.Gameplay.Road.TrafficNodeType, Vector3)> marks = null)
            {
                var pool = TrafficScene.CarPool();
                CityWorld.Add<TrafficInitializer>("Traffic Initializer", initializer => initializer.TrafficCarPoolGlobal = pool);
                CityWorld.Add<PedestrianInitializer>("Pedestrian Initializer", initializer => initializer.MinPedestrianCount = 0);
                CityWorld.Add<SceneBootstrapBase>("Bootstrap");
                CityWorld.Add<SubScene>("EntitySubScene", subScene =>
                {
                    TrafficScene.BuildSubScene(subScene.Content, cars);
                    TrafficScene.AddCarPrefab(subScene.Content);
                    // The true argument also finds inactive objects. If there are no
                    // TrafficSettings, indexing [0] throws.
                    setup?.Invoke(subScene.Content.GetComponentsInChildren<TrafficSettings>(true)[0]);
                });
                var (generator, _) = RoadScene.Build();
                // Two roads: one east-west along z = 10 from x = -90 to 110, and one north-south
                // along x = 10, crossing at (10, 0, 10).
                RoadScene.CreateRoads(generator, RoadGenerationTests.Roads(
                    new[] { new Vector3(-90, 0, 10), new Vector3(110, 0, 10) },
                    new[] { new Vector3(10, 0, -90), new Vector3(10, 0, 110) }), marks);
            }

            public EntityManager EntityManager => City.EntityManager;

            /// <summary>
            /// A fresh query copies the entities that carry TrafficTag at the moment of the call.
            /// Queries skip Prefab entities by default, so the converted prefab is not counted.
            /// </summary>
            public Entity[] Cars => EntityManager.CreateEntityQuery(ComponentType.ReadOnly<TrafficTag>()).ToEntityArray(Allocator.Temp).ToArray();

            public T Get<T>(Entity entity) where T : unmanaged, IComponentData => EntityManager.GetComponentData<T>(entity);

            /// <summary>
            /// Returns null while the car has no managed Transform, that is, while no hull is bound
            /// to it.
            /// </summary>
            public GameObject Hull(Entity car) => EntityManager.HasComponent<Transform>(car) ? EntityManager.GetComponentObject<Transform>(car).gameObject : null;

            /// <summary>
            /// Reads the car's VehicleWheel buffer and throws if the car has none.
            /// </summary>
            public Entity[] Wheels(Entity car) => EntityManager.GetBuffer<VehicleWheel>(car).AsNativeArray().ToArray().Select(wheel => wheel.WheelEntity).ToArray();

            /// <summary>
            /// Tests the condition before every frame and stops early once it holds. After max
            /// frames, 1200 by default, the final assert fails the test.
            /// </summary>
            public void FramesUntil(Func<bool> done, int max = 1200)
            {
                for (int i = 0; i < max && !done(); i++) City.Frames(1);
                Assert.True(done());
            }

            public void Dispose() => City.Dispose();
        }

        [Fact]
        public void CarPrefabIsConvertedAtRunTimeAndTheSpawnerMakesCarsOfIt()
        {
            using var city = new CarCity(3, settings =>
            {
                var prefab = settings.CarPrefabs[0];
                // The 36 set here reads back as a TrafficSettingsComponent MaxSpeed of 10, which
                // is 36 divided by 3.6.
                prefab.AddComponent<SimpleVehicleController>().maxSpeed = 36;
                prefab.AddComponent<TrafficCarNpcObstacleOverride>();
            });
            city.FramesUntil(() => city.Cars.Length == 3);

            // IncludePrefab is needed to see the single converted car prefab that the spawner
            // instantiates.
            var prefabs = new EntityQueryBuilder(Allocator.Temp).WithAll<TrafficTag, Prefab>().WithOptions(EntityQueryOptions.IncludePrefab).Build(city.EntityManager).ToEntityArray(Allocator.Temp).ToArray();
            var prefab = Assert.Single(prefabs);
            Assert.True(city.EntityManager.HasComponent<TrafficPathComponent>(prefab));

            foreach (var car in city.Cars)
            {
                Assert.Equal(0, city.Get<CarModelComponent>(car).Value);
                Assert.Equal(new Vector3(1f, 0.75f, 2.25f), city.Get<BoundsComponent>(car).Extents);
                Assert.Equal(10f, city.Get<TrafficSettingsComponent>(car).MaxSpeed, 3);
                Assert.Equal(2f, city.Get<TrafficNpcObstacleComponent>(car).Offset);
                Assert.Equal(Rentanix.DotsCity.Simulation.Traffic.EntityType.HybridEntityMonoPhysics, city.Get<CarLoadHullTag>(car).TrafficEntityType);
                // Each car has four distinct wheel entities of its own, none of them a prefab.
                Assert.Equal(4, city.Wheels(car).Distinct().Count());
                Assert.DoesNotContain(city.Wheels(car), wheel => city.EntityManager.HasComponent<Prefab>(wheel));
            }
        }

        [Fact]
        public void EachCarTakesAHullFromThePoolThatFollowsItAndGivesItBackWhenPooled()
        {
            using var city = new CarCity(3);
            // Waits until all three cars exist and each has a hull, then runs 60 frames so the
            // cars drive before positions are compared.
            city.FramesUntil(() => city.Cars.Length == 3 && city.Cars.All(car => city.Hull(car) != null));
            city.City.Frames(60);

            var hulls = city.Cars.Select(city.Hull).ToArray();
            Assert.Equal(3, hulls.Distinct().Count());
            // Each hull stays within 1.5 units of its car's entity position.
            Assert.All(city.Cars, car => Assert.True(Vector3.Distance(city.Hull(car).transform.position, city.Get<LocalTransform>(car).Position) < 1.5f));
            Assert.All(hulls, hull => Assert.IsType<CarEntityAdapter>(hull.GetComponent<PhysicsHybridEntityAdapter>()));

            var pooled = city.Cars[0];
            // Enabling PooledEventTag returns the car to the pool. Two frames later its hull is
            // unbound and deactivated.
            city.EntityManager.SetComponentEnabled<PooledEventTag>(pooled, true);
            city.City.Frames(2);

            Assert.Null(city.Hull(pooled));
            Assert.False(hulls[0].activeSelf);
        }

        [Fact]
        public void WheelsSpinWithTheSpeedSteerInTurnsAndStopWhileTheCarIsOutOfView()
        {
            using var city = new CarCity(4);
            var steered = false;
            city.FramesUntil(() =>
            {
                // Spinning about the wheel's x axis leaves that axis in place, so a nonzero z on
                // the rotated x axis means the wheel is yawed. The flag latches once some car
                // steers by more than 0.05 and exactly two of its wheels are yawed.
                steered = steered || city.Cars.Any(car => math.abs(city.Get<TrafficMovementComponent>(car).SteeringAngle) > 0.05f
                    && city.Wheels(car).Count(wheel => math.abs(math.rotate(city.Get<LocalTransform>(wheel).Rotation, new float3(1, 0, 0)).z) > 0.01f) == 2);
                return steered;
            });

            var car = city.Cars.First(c => city.Get<SpeedComponent>(c).Value > 1);
            // A car moving faster than 1 is picked, so its wheel must turn within a single frame.
            var wheel = city.Wheels(car)[2];
            var before = city.Get<LocalTransform>(wheel).Rotation;
            city.City.Frames(1);
            Assert.NotEqual(before, city.Get<LocalTransform>(wheel).Rotation);

            // Out of view (the cull state the camera culling sets): its wheels stop turning.
            city.EntityManager.SetComponentEnabled<InViewOfCameraTag>(car, false);
            city.City.Frames(2);
            // Two frames after the car leaves view, TrafficWheelsEnabledTag is disabled, and the
            // wheel's rotation then stays the same for two more frames.
            Assert.False(city.EntityManager.IsComponentEnabled<TrafficWheelsEnabledTag>(car));
            before = city.Get<LocalTransform>(wheel).Rotation;
            city.City.Frames(2);
            Assert.Equal(before, city.Get<LocalTransform>(wheel).Rotation);

            city.EntityManager.SetComponentEnabled<InViewOfCameraTag>(car, true);
            city.City.Frames(2);
            Assert.True(city.EntityManager.IsComponentEnabled<TrafficWheelsEnabledTag>(car));
            // Back in view, the wheels tag is enabled again and every wheel has WheelHandlingTag
            // enabled.
            Assert.All(city.Wheels(car), w => Assert.True(city.EntityManager.IsComponentEnabled<WheelHandlingTag>(w)));
        }

        [Fact]
        public void HullLampsFollowTheCarsLightState()
        {
            using var city = new CarCity(6);
            // Up to 2400 frames are allowed, until hulled cars include both a braking and a
            // non-braking one.
            city.FramesUntil(() =>
            {
                var hulled = city.Cars.Where(car => city.Hull(car) != null).ToArray();
                return hulled.Any(car => city.Get<VehicleLightComponent>(car).Braking) && hulled.Any(car => !city.Get<VehicleLightComponent>(car).Braking);
            }, 2400);

            // The hulls show the light state at the start of the next frame.
            var states = city.Cars.Where(car => city.Hull(car) != null).ToDictionary(car => car, car => city.Get<VehicleLightComponent>(car).Braking);
            city.City.Frames(1);

            Assert.Contains(true, states.Values);
            Assert.Contains(false, states.Values);
            foreach (var (car, state) in states)
            {
                // Each hull's "Brake Light" child is active exactly when its car was braking in
                // the state recorded before the frame.
                Assert.Equal(state, city.Hull(car).transform.Find("Brake Light").gameObject.activeSelf);
            }
        }

        [Fact]
        public void MonoPhysicsHullDrivesItsCarWhileInViewAndFollowsItOtherwise()
        {
            using var city = new CarCity(2);
            // cullPhysics is set on the pooled hull prefab before any car spawns, so every hull
            // taken from the pool carries it.
            var hullPrefab = UnityEngine.Object.FindObjectsOfType<TrafficCarPoolGlobal>(true)[0].HullPrefabs[0].Prefab;
            RoadScene.SetField(hullPrefab.GetComponent<CarEntityAdapter>(), "cullPhysics", true);
            city.FramesUntil(() => city.Cars.Length == 2 && city.Cars.All(car => city.Hull(car) != null));
            city.City.Frames(2);

            // In view the hull's own physics drives: the car takes the hull's place and the hull the car's input.
            var car = city.Cars[0];
            var hull = city.Hull(car);
            Assert.Equal(PhysicsHybridEntityAdapter.PhysicsState.FullEnabled, hull.GetComponent<CarEntityAdapter>().CurrentPhysicsState);
            // Moving the hull places the car within 1 unit of the new point after one frame, and
            // the hull's throttle matches the car's input to two decimal places.
            hull.transform.position = new Vector3(5, 0, 40);
            city.City.Frames(1);
            Assert.True(math.distance(city.Get<LocalTransform>(car).Position, new float3(5, 0, 40)) < 1f);
            Assert.Equal(city.Get<VehicleInputReader>(car).Throttle, hull.GetComponent<TrafficHybridInputControl>().Throttle, 2);

            // Out of view the physics is off and the hull follows the car.
            city.EntityManager.SetComponentData(car, new CullStateComponent { State = CullState.CloseToCamera });
            city.City.Frames(30);
            Assert.Equal(PhysicsHybridEntityAdapter.PhysicsState.Disabled, hull.GetComponent<CarEntityAdapter>().CurrentPhysicsState);
            Assert.True(Vector3.Distance(hull.transform.position, city.Get<LocalTransform>(car).Position) < 1f);
        }

        [Fact]
        public void TrafficCleanerTakesEveryCarOut()
        {
            using var city = new CarCity(4);
            city.FramesUntil(() => city.Cars.Length == 4 && city.Cars.All(car => city.Hull(car) != null));

            // Clear is called on the existing system, and two frames later every car is pooled and
            // has no hull.
            city.City.World.GetExistingSystemManaged<TrafficCleanerSystem>().Clear();
            city.City.Frames(2);

            Assert.All(city.Cars, car => Assert.True(city.EntityManager.IsComponentEnabled<PooledEventTag>(car)));
            Assert.All(city.Cars, car => Assert.Null(city.Hull(car)));
        }

        [Fact]
        public void CarColourReachesTheMeshesOfItsHull()
        {
            using var city = new CarCity(2);
            city.FramesUntil(() => city.Cars.Length == 2);
            var car = city.Cars[0];
            // The colour is picked from the car's position, and adding CarColor is what triggers
            // propagation.
            var colour = TrafficCarColorPicker.Pick(city.Get<LocalTransform>(car).Position, 7);
            city.EntityManager.AddComponentData(car, new CarColor { Value = colour });
            city.City.Frames(2);

            // Among the car's children, the hull entity is the one with children of its own. Its
            // single child is the body mesh that must receive the colour.
            var hull = city.EntityManager.GetBuffer<Child>(car).AsNativeArray().ToArray().Select(child => child.Value).Single(child => city.EntityManager.HasBuffer<Child>(child));
            var body = Assert.Single(city.EntityManager.GetBuffer<Child>(hull).AsNativeArray().ToArray());
            Assert.Equal(colour, city.Get<CarColor>(body.Value).Value);
            // CarColorPropagatedTag on the car marks that propagation has run.
            Assert.True(city.EntityManager.HasComponent<CarColorPropagatedTag>(car));
        }
    }
}
