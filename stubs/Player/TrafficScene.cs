// Stand-in for the Unity player: the traffic part of the scene and what a person sees of the cars.
using System.IO;
using System.Linq;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Npc.Authoring;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.Simulation.Traffic.Authoring;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

namespace DotsCity.Player
{
    public static class TrafficScene
    {
        /// <summary>The traffic settings of the sub-scene, with the scene's default values and this many cars.</summary>
        public static void BuildSubScene(Transform content, int cars)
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
            var npc = ScriptableObject.CreateInstance<NpcCommonSettingsConfig>();
            RoadScene.SetField(npc, "registerHashmap", true);
            RoadScene.SetField(settings.gameObject.AddComponent<NpcCommonConfigAuthoring>(), "npcCommonSettingsConfig", npc);
        }

        /// <summary>How many cars drive, wait behind an obstacle, a light or a crossing pedestrian, or idle, and each car's lane, place and speed.</summary>
        public static void Print(TextWriter output, World world)
        {
            var entityManager = world.EntityManager;
            var all = entityManager.CreateEntityQuery(typeof(TrafficTag)).ToEntityArray(Allocator.Temp).ToArray();
            var cars = all.Where(c => !entityManager.IsComponentEnabled<PooledEventTag>(c)).ToArray();
            var idle = cars.Count(c => entityManager.IsComponentEnabled<TrafficIdleTag>(c));
            var waiting = cars.Count(c => !entityManager.IsComponentEnabled<TrafficIdleTag>(c) && (entityManager.GetComponentData<TrafficObstacleComponent>(c).HasObstacle || entityManager.GetComponentData<TrafficNpcObstacleComponent>(c).HasObstacle));
            output.WriteLine($"  cars: {cars.Length}, driving {cars.Length - idle - waiting}, waiting {waiting}, idle {idle}, in the pool {all.Length - cars.Length}");

            foreach (var car in cars)
            {
                var obstacle = entityManager.GetComponentData<TrafficObstacleComponent>(car).ObstacleEntity;
                var reason = obstacle == Entity.Null ? "" : entityManager.HasComponent<TrafficTag>(obstacle) ? $" behind car {obstacle.Index}" : " at a light";
                reason += entityManager.GetComponentData<TrafficNpcObstacleComponent>(car).HasObstacle ? " for a pedestrian" : "";
                reason += entityManager.IsComponentEnabled<TrafficChangingLaneEventTag>(car) ? $" changing to path {entityManager.GetComponentData<TrafficChangeLaneComponent>(car).TargetPathGlobalIndex}" : "";
                output.WriteLine($"  car {car.Index} on path {entityManager.GetComponentData<TrafficPathComponent>(car).CurrentGlobalPathIndex} at {(Vector3)entityManager.GetComponentData<LocalTransform>(car).Position} {entityManager.GetComponentData<SpeedComponent>(car).Value * 3.6f:0} km/h{reason}{(entityManager.IsComponentEnabled<TrafficIdleTag>(car) ? " idle" : "")}");
            }
        }
    }
}
