using System;
using System.Linq;
using DotsCity.Player;
using DotsCity.Tests.Road;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Core.Bootstrap;
using Rentanix.DotsCity.Simulation.Car;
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
        private sealed class CarCity : IDisposable
        {
            public readonly CityWorld City = new CityWorld();

            public CarCity(int cars, Action<TrafficSettings> setup = null)
            {
                var pool = TrafficScene.CarPool();
                CityWorld.Add<TrafficInitializer>("Traffic Initializer", initializer => initializer.TrafficCarPoolGlobal = pool);
                CityWorld.Add<PedestrianInitializer>("Pedestrian Initializer", initializer => initializer.MinPedestrianCount = 0);
                CityWorld.Add<SceneBootstrapBase>("Bootstrap");
                CityWorld.Add<SubScene>("EntitySubScene", subScene =>
                {
                    TrafficScene.BuildSubScene(subScene.Content, cars);
                    setup?.Invoke(subScene.Content.GetComponentsInChildren<TrafficSettings>(true)[0]);
                });
                var (generator, _) = RoadScene.Build();
                generator.CreateRoads(RoadGenerationTests.Roads(
                    new[] { new Vector3(-90, 0, 10), new Vector3(110, 0, 10) },
                    new[] { new Vector3(10, 0, -90), new Vector3(10, 0, 110) }));
            }

            public EntityManager EntityManager => City.EntityManager;

            public Entity[] Cars => EntityManager.CreateEntityQuery(ComponentType.ReadOnly<TrafficTag>()).ToEntityArray(Allocator.Temp).ToArray();

            public T Get<T>(Entity entity) where T : unmanaged, IComponentData => EntityManager.GetComponentData<T>(entity);

            public GameObject Hull(Entity car) => EntityManager.HasComponent<Transform>(car) ? EntityManager.GetComponentObject<Transform>(car).gameObject : null;

            public Entity[] Wheels(Entity car) => EntityManager.GetBuffer<VehicleWheel>(car).AsNativeArray().ToArray().Select(wheel => wheel.WheelEntity).ToArray();

            public void FramesUntil(Func<bool> done, int max = 1200)
            {
                for (int i = 0; i < max && !done(); i++) City.Frames(1);
                Assert.True(done());
            }

            public void Dispose() => City.Dispose();
        }

        [Fact]
        public void TrafficCleanerTakesEveryCarOut()
        {
            using var city = new CarCity(4);
            city.FramesUntil(() => city.Cars.Length == 4);

            city.City.World.GetExistingSystemManaged<TrafficCleanerSystem>().Clear();
            city.City.Frames(2);

            Assert.All(city.Cars, car => Assert.True(city.EntityManager.IsComponentEnabled<PooledEventTag>(car)));
            Assert.All(city.Cars, car => Assert.Null(city.Hull(car)));
        }
    }
}
