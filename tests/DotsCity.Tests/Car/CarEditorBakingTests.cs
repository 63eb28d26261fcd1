/*
 * Checks that a car object placed straight into the entity sub-scene, with sub-scene baking
 * selected, is baked with the components the scene configs ask for. The trigger-node config is
 * switched on, collision uses the advanced avoidance type with stuck-collision avoidance, and an
 * empty pedestrian prefab set is supplied. The trigger-node tag tells the placed car apart from
 * the spawner's cars, and the obstacle tag must be present but disabled.
 */
using System.Linq;
using DotsCity.Player;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Events;
using Rentanix.DotsCity.Events.Authoring;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Pedestrian.Authoring;
using Rentanix.DotsCity.Simulation.Traffic;
using UnityEngine;
using Xunit;

namespace DotsCity.Tests.Car
{
    public class CarEditorBakingTests
    {
        [Fact]
        public void ACarPlacedInTheSubSceneIsBakedWithTheTriggerNodeAndStuckObstacleTagsTheSceneConfigsAskFor()
        {
            using var city = new CarEntityTests.CarCity(2, settings =>
            {
                settings.TrafficSettingsConfig.EntityBakingType = EntityBakingType.SubSceneBaking;
                var pedestrians = ScriptableObject.CreateInstance<PedestrianPrefabEntityData>();
                // An empty dictionary is enough for the pedestrian settings to bake with no
                // pedestrian prefabs.
                RoadScene.SetField(pedestrians, "pedestrianEntityPrefabData", new PedestrianPrefabEntityData.PedestrianEntityPrefabDataDictionary());
                RoadScene.SetField(settings.gameObject.AddComponent<PedestrianSettingsAuthoring>(), "prefabData", pedestrians);
                RoadScene.SetField(settings.gameObject.AddComponent<TriggerNodeConfigAuthoring>(), "isActivated", true);
                var collision = settings.GetComponent<TrafficCollisionConfigAuthoring>();
                RoadScene.SetField(collision, "avoidanceType", TrafficCollisionConfigAuthoring.AvoidanceType.Advanced);
                RoadScene.SetField(collision, "avoidStuckedCollision", true);
                // The copy goes in as a sibling of the settings object, so it is baked as part of
                // the sub-scene.
                UnityEngine.Object.Instantiate(settings.CarPrefabs[0], settings.transform.parent);
            });
            city.City.Frames(2);

            // The car placed in the sub-scene, not the car prefab the spawner takes.
            var placed = Assert.Single(city.Cars, car => city.EntityManager.HasComponent<TriggerNodeTag>(car));
            Assert.True(city.EntityManager.HasComponent<TrafficObstacleTag>(placed));
            Assert.False(city.EntityManager.IsComponentEnabled<TrafficObstacleTag>(placed));
        }
    }
}
