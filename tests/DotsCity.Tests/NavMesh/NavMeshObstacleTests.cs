using DotsCity.Player;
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
            using var city = new CityWorld();
            CityWorld.Add<SubScene>("EntitySubScene", subScene => LevelScene.AddNavMeshConfig(subScene.Content));
            var factory = LevelScene.AddNavMeshObstacleFactory();
            CityWorld.Add<LevelInitializer>("Level Initializer", level => level.NavMeshObstacleFactory = factory);
            CityWorld.Add<SceneBootstrapBase>("Bootstrap");
            var manager = city.EntityManager;
            // A traffic car as its prefab would carry an obstacle (car prefabs are not baked yet).
            var car = manager.CreateEntity(typeof(LocalToWorld), typeof(NavMeshObstacleLoadTag));
            manager.AddComponentData(car, LocalTransform.FromPositionRotation(new float3(10, 0, 0), quaternion.identity));
            manager.AddComponentData(car, new NavMeshObstacleData { Size = new float3(2, 1.5f, 4), Carve = true });

            // A car loads its obstacle at most every LoadFrequency (0.5 s) seconds, counted from the start.
            city.Frames(40);

            var obstacle = manager.GetComponentData<NavMeshObstacleData>(car).ObstacleEntity;
            Assert.NotEqual(Entity.Null, obstacle);
            Assert.False(manager.IsComponentEnabled<NavMeshObstacleLoadTag>(car));
            var navMeshObstacle = manager.GetComponentObject<Transform>(obstacle).GetComponent<NavMeshObstacle>();
            Assert.Equal(new Vector3(2.5f, 1.5f, 4.5f), navMeshObstacle.size);
            Assert.True(navMeshObstacle.carving);

            manager.SetComponentData(car, LocalTransform.FromPositionRotation(new float3(30, 0, 5), quaternion.identity));
            city.Frames(2);

            Assert.Equal(new float3(30, 0, 5), manager.GetComponentData<LocalTransform>(obstacle).Position);
        }
    }
}
