using DotsCity.Player;
using DotsCity.Tests.Car;
using Rentanix.DotsCity.Core.Bootstrap;
using Rentanix.DotsCity.NavMesh;
using Rentanix.DotsCity.Simulation.Initialization;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Scenes;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace DotsCity.Tests.NavMesh
{
    public class NavMeshObstacleTests
    {
        [Fact]
        public void ACarGetsAPooledNavMeshObstacleThatFollowsIt()
        {
            using var city = new CarEntityTests.CarCity(1, settings => LevelScene.AddNavMeshConfig(settings.transform.parent));
            var factory = LevelScene.AddNavMeshObstacleFactory();
            CityWorld.Add<LevelInitializer>("Level Initializer", level => level.NavMeshObstacleFactory = factory);
            city.FramesUntil(() => city.Cars.Length == 1);
            var car = city.Cars[0];

            // The converted car loads its obstacle at most every LoadFrequency (0.5 s) seconds, counted from the start.
            city.FramesUntil(() => city.Get<NavMeshObstacleData>(car).ObstacleEntity != Entity.Null, 60);
            city.City.Frames(30);

            var obstacle = city.Get<NavMeshObstacleData>(car).ObstacleEntity;
            Assert.False(city.EntityManager.IsComponentEnabled<NavMeshObstacleLoadTag>(car));
            var navMeshObstacle = city.EntityManager.GetComponentObject<Transform>(obstacle).GetComponent<NavMeshObstacle>();
            // The car's bounds (2, 1.5, 4.5) with the 0.5 margin on width and length.
            Assert.Equal(new Vector3(2.5f, 1.5f, 5f), navMeshObstacle.size);
            Assert.True(navMeshObstacle.carving);
            Assert.True(math.distance(city.Get<LocalTransform>(obstacle).Position, city.Get<LocalTransform>(car).Position) < 0.5f);

            // With every car's obstacle loaded the loader stops; a car spawned later starts it again and gets its own obstacle
            // (the obstacles, copies of the prefab, are not taken for it).
            CityWorld.Add<Rentanix.DotsCity.Simulation.Traffic.Authoring.TrafficSpawnerSettingsAuthoring>("Traffic Spawner Settings").ChangeDensity(2, false, null, 0);
            city.FramesUntil(() => city.Cars.Length == 2);
            var second = city.Cars[0] == car ? city.Cars[1] : city.Cars[0];
            city.FramesUntil(() => city.Get<NavMeshObstacleData>(second).ObstacleEntity != Entity.Null, 60);
            Assert.NotEqual(obstacle, city.Get<NavMeshObstacleData>(second).ObstacleEntity);
        }
    }
}
